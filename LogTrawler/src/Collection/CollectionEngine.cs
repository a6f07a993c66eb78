/*
 * Polls every enabled configured source on its own schedule and keeps a per-source status that
 * callers read through Snapshot or BuildStatus. RunDueAsync first prunes sources that are no
 * longer configured and picks the due ones under the lock. It then polls those in parallel,
 * limited by a semaphore. Each PollOneAsync claims the source id, reuses or rebuilds its backend
 * through GetSource, and hands it to SourceCollector. Record then folds the result into the status
 * and sets the next due time. All five collections are shared across concurrent polls and are
 * touched only while holding _lock.
 */
using System.Text.Json;
using LogTrawler.Sources;
using LogTrawler.Store;
using Serilog;

namespace LogTrawler.Collection;

//Runs every enabled source on its own schedule and keeps a snapshot of how
//each one is doing.
public sealed class CollectionEngine
{
    /// <summary>
    /// Upper bound for the failure backoff, however many consecutive failures pile up.
    /// </summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(10);

    private readonly SourceCollector _collector;
    private readonly ICheckpointStore _checkpoints;
    private readonly Func<SourceConfig, ILogSource> _factory;
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// Guards _status, _nextDue, _sources and _running, which the parallel polls read and write at
    /// the same time.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, SourceStatus> _status = new();
    private readonly Dictionary<string, DateTime> _nextDue = new();
    /// <summary>
    /// The cached backend per source id, paired with the serialized config it was built from.
    /// </summary>
    private readonly Dictionary<string, (string Json, ILogSource Source)> _sources = new();
    /// <summary>
    /// Ids with a poll in flight, so one source never runs twice at once.
    /// </summary>
    private readonly HashSet<string> _running = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public CollectionEngine(ILogStore store, ICheckpointStore checkpoints, Func<SourceConfig, ILogSource> factory, Func<DateTime>? clock = null)
    {
        _checkpoints = checkpoints;
        _factory = factory;
        // The same clock goes to the collector, so retention cut-offs and status times use one
        // time base.
        _clock = clock ?? (() => DateTime.UtcNow);
        _collector = new SourceCollector(store, checkpoints, _clock);
    }

    public IReadOnlyList<SourceStatus> Snapshot()
    {
        // Copies are taken under the lock, then sorted by name case-insensitively.
        lock (_lock)
            return _status.Values.Select(Copy).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    //Deep copy so callers can use the snapshot without holding the lock.
    private static SourceStatus Copy(SourceStatus s) => new()
    {
        SourceId = s.SourceId,
        Name = s.Name,
        Kind = s.Kind,
        State = s.State,
        LastPollUtc = s.LastPollUtc,
        LastSuccessUtc = s.LastSuccessUtc,
        LastNewDataUtc = s.LastNewDataUtc,
        LastCheckpointUtc = s.LastCheckpointUtc,
        LastError = s.LastError,
        ErrorKind = s.ErrorKind,
        Warnings = new List<string>(s.Warnings),
        RecordsTotal = s.RecordsTotal,
        RecordsLastPoll = s.RecordsLastPoll,
        ConsecutiveFailures = s.ConsecutiveFailures,
        Streams = s.Streams.Select(x => new StreamStatus
        {
            Stream = x.Stream, State = x.State, Message = x.Message, LastOkUtc = x.LastOkUtc, RecordsLastPoll = x.RecordsLastPoll, RecordsTotal = x.RecordsTotal
        }).ToList(),
    };

    //Unlicensed: nothing is polled.
    public async Task<bool> RunIfLicensedAsync(LogTrawlerConfig config, bool licensed, bool force, CancellationToken ct, ISet<string>? forceOnly = null)
    {
        // An unlicensed call returns before RunDueAsync, so statuses and due times stay as they
        // were.
        if (!licensed)
            return false;

        await RunDueAsync(config, force, ct, forceOnly);
        return true;
    }

    //Sources are polled independently and in parallel: one slow or down source
    //never stands between the others and their schedule.
    public async Task RunDueAsync(LogTrawlerConfig config, bool force, CancellationToken ct, ISet<string>? forceOnly = null)
    {
        // Read once, so every source in this round is compared against the same instant.
        var now = _clock();
        var due = new List<SourceConfig>();

        lock (_lock)
        {
            // Any id still tracked but absent from the config loses its status, its due time and
            // its cached backend.
            var ids = config.Sources.Select(s => s.Id).ToHashSet();
            foreach (var key in _status.Keys.Where(k => !ids.Contains(k)).ToList())
            {
                _status.Remove(key);
                _nextDue.Remove(key);
                _sources.Remove(key);
            }

            foreach (var source in config.Sources)
            {
                // Creates the status on first sight of a source.
                var status = StatusFor(source);
                status.Name = source.Name;
                status.Kind = source.Kind;

                if (!source.Enabled)
                {
                    // A disabled source keeps its status and due time but is never added to the
                    // due list.
                    status.State = SourceStates.Disabled;
                    continue;
                }

                // A source that was just re-enabled shows Pending until its first poll is
                // recorded.
                if (status.State == SourceStates.Disabled)
                    status.State = SourceStates.Pending;

                // A poll from an earlier round is still running for this source.
                if (_running.Contains(source.Id))
                    continue;
                // A source is due when force is set, when forceOnly contains its id (matched by
                // that set's own comparer), when it has no due time yet, or when its due time is
                // not after now. For example, a due time of 10:05 with now at 10:04 skips it.
                if (!force && forceOnly?.Contains(source.Id) != true && _nextDue.TryGetValue(source.Id, out var when) && when > now)
                    continue;

                due.Add(source);
            }
        }

        // Math.Max keeps at least one slot when MaxConcurrentSources is zero or negative.
        using var gate = new SemaphoreSlim(Math.Max(1, config.MaxConcurrentSources));
        await Task.WhenAll(due.Select(async s =>
        {
            // Waiting sits outside the try, so a cancelled wait never releases a slot it did not
            // take.
            await gate.WaitAsync(ct);
            try { await PollOneAsync(s, config, ct); }
            finally { gate.Release(); }
        }));
    }

    private SourceStatus StatusFor(SourceConfig s)
    {
        if (!_status.TryGetValue(s.Id, out var status))
        {
            status = new SourceStatus
            {
                SourceId = s.Id,
                Name = s.Name,
                Kind = s.Kind,
                LastCheckpointUtc = _checkpoints.LastSavedUtc(s.Id),
            };
            _status[s.Id] = status;
        }

        return status;
    }

    private async Task PollOneAsync(SourceConfig cfg, LogTrawlerConfig global, CancellationToken ct)
    {
        lock (_lock)
        {
            // Checked again because a concurrent RunDueAsync may have claimed the id after this
            // round's check. Returning before the try keeps the finally from removing the other
            // poll's claim.
            if (!_running.Add(cfg.Id))
                return;
        }

        try
        {
            ILogSource source;
            try
            {
                source = GetSource(cfg);
            }
            catch (Exception ex)
            {
                // A backend that cannot be built is recorded like any source error, so it gets the
                // same error state and backoff.
                Record(cfg, global, new PollResult(0, 0, 0, Array.Empty<string>()
                    , new SourceException(SourceErrorKind.Other, ex.Message, ex), false, null));
                return;
            }

            // Cancellation thrown from here skips Record, leaving the status untouched, while the
            // finally still releases the claim.
            var r = await _collector.PollAsync(source, global.BatchSize, global.RetentionDays, ct);
            Record(cfg, global, r);
        }
        finally
        {
            lock (_lock) _running.Remove(cfg.Id);
        }
    }

    //One backend instance per source config, recreated when the config changes
    //(credentials rotated, path corrected) - backends may hold connection state.
    private ILogSource GetSource(SourceConfig cfg)
    {
        // Any change to any serialized config property yields a new fingerprint and therefore a
        // new backend.
        var fingerprint = JsonSerializer.Serialize(cfg, Json);
        lock (_lock)
        {
            if (_sources.TryGetValue(cfg.Id, out var cached) && cached.Json == fingerprint)
                return cached.Source;

            // The factory runs inside the lock, and its result replaces whatever backend was
            // cached for this id.
            var source = _factory(cfg);
            _sources[cfg.Id] = (fingerprint, source);
            return source;
        }
    }

    private void Record(SourceConfig cfg, LogTrawlerConfig global, PollResult r)
    {
        var now = _clock();

        lock (_lock)
        {
            var status = StatusFor(cfg);
            status.LastPollUtc = now;
            status.RecordsLastPoll = r.Stored;
            // Running total across polls. For example, 40 stored before plus 5 now gives 45.
            status.RecordsTotal += r.Stored;
            // Warnings are replaced on every poll, not accumulated.
            status.Warnings = r.Warnings.ToList();
            if (r.Streams is { Count: > 0 })
            {
                //Totals and the last good time carry over from the previous
                //answer for the same stream.
                var previous = status.Streams.ToDictionary(s => s.Stream);
                // Streams missing from this answer are dropped. A kept stream's total adds this
                // poll to its old total, and LastOkUtc falls back to the previous value when the
                // new one is null.
                status.Streams = r.Streams.Select(s => new StreamStatus
                {
                    Stream = s.Stream,
                    State = s.State,
                    Message = s.Message,
                    LastOkUtc = s.LastOkUtc ?? (previous.TryGetValue(s.Stream, out var x) ? x.LastOkUtc : null),
                    RecordsLastPoll = s.RecordsLastPoll,
                    RecordsTotal = (previous.TryGetValue(s.Stream, out var old) ? old.RecordsTotal : 0) + s.RecordsLastPoll,
                }).ToList();
            }
            else if (r.Error is not null && status.Streams.Count > 0)
            {
                //The source failed before its tracker was consulted this round (a
                //bad query, a connection drop, a missing path). Keep the last known
                //state but stop claiming it is healthy - the source error above
                //explains why nothing was read.
                foreach (var stream in status.Streams.Where(s => s.State == SourceStates.Ok))
                    stream.Message = "Not read: the source failed (see the source error).";
            }
            if (r.Stored > 0)
                status.LastNewDataUtc = now;
            if (r.CheckpointMoved)
                status.LastCheckpointUtc = _checkpoints.LastSavedUtc(cfg.Id) ?? now;

            // The source's own PollSeconds applies only when positive. Otherwise the global
            // default is used.
            var interval = TimeSpan.FromSeconds(cfg.PollSeconds > 0 ? cfg.PollSeconds : global.DefaultPollSeconds);

            if (r.Error is { } error)
            {
                status.State = SourceStates.Error;
                status.LastError = error.Message;
                status.ErrorKind = error.Kind;
                status.ConsecutiveFailures++;

                //Back off a failing source so a dead server does not get hammered,
                //but never past the maximum - it still recovers within minutes.
                var backoff = TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, interval.Ticks * (1L << Math.Min(status.ConsecutiveFailures, 6))));
                _nextDue[cfg.Id] = now + backoff;
                Log.Warning("Source {Name} ({SourceKind}) failed: {ErrorKind}: {Message}", cfg.Name, cfg.Kind, error.Kind, error.Message);
            }
            else
            {
                // A poll that succeeded but produced warnings shows Warning rather than Ok.
                status.State = r.Warnings.Count > 0 ? SourceStates.Warning : SourceStates.Ok;
                status.LastSuccessUtc = now;
                status.LastError = null;
                status.ErrorKind = null;
                status.ConsecutiveFailures = 0;
                // Success resets the schedule to the plain interval from now.
                _nextDue[cfg.Id] = now + interval;
                if (r.Stored > 0)
                    Log.Information("Source {Name}: stored {Stored} new record(s)", cfg.Name, r.Stored);
            }
        }
    }

    /// <summary>
    /// Snapshot takes the lock briefly, so the report holds copies. The process id is that of the
    /// current process.
    /// </summary>
    public StatusFile BuildStatus(string version, bool licensed, string license, DateTime? lastRetentionUtc, int retentionDeleted)
        => new()
        {
            GeneratedUtc = _clock(),
            Version = version,
            ServiceProcessId = Environment.ProcessId,
            Licensed = licensed,
            License = license,
            LastRetentionUtc = lastRetentionUtc,
            RetentionDeletedLastRun = retentionDeleted,
            Sources = Snapshot().ToList(),
        };
}
