using System.Text.Json;

namespace LogTrawler.Sources;

/// <summary>
/// Collector for a Windows Event Log channel (Application, System, Security, or any *.evtx path).
/// </summary>
/// <remarks>
/// Two non-obvious constraints drive the design:
/// <list type="bullet">
/// <item>Record ids are per-channel-file and monotonic, but a <c>wevtutil cl</c> (or a max-size wrap)
/// restarts them. A checkpoint naming "record 900" means nothing against a log that now holds three
/// fresh records — every query returns nothing and the source goes silent forever. Detection:
/// <c>NewestRecordId &lt; checkpoint</c> means the log was replaced.</item>
/// <item>Wrapping is the other way round: ids keep increasing but the oldest were overwritten. Compare
/// <c>OldestRecordId</c> against <c>LastRecordId + 1</c> and warn loudly — this is the classic way to
/// lose events on a small Security log that is left unattended.</item>
/// </list>
/// </remarks>
public sealed class EventLogSource : ILogSource
{
    /// <summary>
    /// Compact output keeps the stored checkpoint string short; the same options are used both ways
    /// so a written checkpoint reads back unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly SourceConfig _config;
    private readonly IEventLogBackendFactory _factory;
    private readonly Func<DateTime> _clock;

    public EventLogSource(SourceConfig config, IEventLogBackendFactory factory, Func<DateTime>? clock = null)
    {
        _config = config;
        _factory = factory;
        // The clock is injectable so lookback windows and gap timestamps can be pinned in tests;
        // the default is UTC to match the UTC record times.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public string SourceId => _config.Id;
    public string Name => _config.Name;
    public string Kind => SourceKinds.EventLog;

    /// <summary>
    /// Blank, loopback names and this machine's own name all count as local, so each spelling maps
    /// to the same checkpoint key and session kind.
    /// </summary>
    public static bool IsLocal(string? machine) =>
        string.IsNullOrWhiteSpace(machine)
        || machine.Trim() is "." or "localhost" or "127.0.0.1" or "::1"
        || machine.Trim().Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Remote names are lower-cased so "HOST" and "host" share one checkpoint; every local spelling
    /// collapses to ".".
    /// </summary>
    private string MachineKey => IsLocal(_config.EventLog.Machine) ? "." : _config.EventLog.Machine.Trim().ToLowerInvariant();

    public Task<SourceBatch> ReadAsync(string? checkpoint, int maxRecords, CancellationToken ct) =>
        // Everything below is synchronous .NET API; Task.Run keeps the scheduler's timing independent
        // of how long a remote query takes to turn around.
        Task.Run(() => Read(checkpoint, maxRecords, ct), ct);

    public Task<SourceTestResult> TestAsync(CancellationToken ct) => Task.Run(() =>
    {
        try
        {
            using var backend = _factory.Create(_config.EventLog);
            var info = backend.GetInfo(_config.EventLog.Channel);
            return new SourceTestResult(true, info.RecordCount is { } n
                ? $"Connected. '{_config.EventLog.Channel}' holds {n:N0} events."
                : $"Connected. '{_config.EventLog.Channel}' is readable.");
        }
        catch (SourceException ex)
        {
            // Mapped source errors already carry a readable message, so the test reports it as-is.
            return new SourceTestResult(false, ex.Message);
        }
        catch (Exception ex)
        {
            // Any other failure is also reported as a failed test rather than thrown, so a test
            // call always returns a result.
            return new SourceTestResult(false, ex.Message);
        }
    }, ct);

    private SourceBatch Read(string? checkpointJson, int maxRecords, CancellationToken ct)
    {
        var settings = _config.EventLog;
        var channel = settings.Channel.Trim();
        var now = _clock();

        var cp = Deserialize(checkpointJson);
        // Belongs to a different log (or host): an id cannot be compared across sources, so reset.
        if (cp != null && (cp.Machine != MachineKey || !string.Equals(cp.Channel, channel, StringComparison.OrdinalIgnoreCase)))
            cp = null;

        using var backend = _factory.Create(settings);
        ct.ThrowIfCancellationRequested();

        var info = backend.GetInfo(channel);

        var warnings = new List<LogRecord>();
        long? afterId = null;
        DateTime? since = null;

        // A LastRecordId of 0 means nothing was collected, so such a checkpoint is treated like no
        // checkpoint and falls to the lookback window.
        if (cp is { LastRecordId: > 0 })
        {
            afterId = cp.LastRecordId;

            if (info.NewestRecordId is { } newest && newest < afterId)
            {
                // The channel file was recreated (wevtutil cl, or the rollover was detected). Ids
                // restart at 1 and the query below would match nothing until the log refilled.
                warnings.Add(Gap(channel, cp,
                    $"The log '{channel}' on {DisplayMachine()} was cleared (record ids restarted: newest is {newest}, "
                    + $"last collected was {afterId}). Events written after the last collected one and before the clear "
                    + "were not collected. Collection restarted from the beginning of the log."));
                // Clearing afterId makes the read start from the oldest record still in the log;
                // the lookback window is not applied here.
                afterId = null;
            }
            else if (info.OldestRecordId is { } oldest && oldest > afterId + 1)
            {
                // Monotonic but the oldest is ahead of where we stopped: the middle was overwritten.
                warnings.Add(Gap(channel, cp,
                    $"The log '{channel}' on {DisplayMachine()} wrapped around: events {afterId + 1} to "
                    + $"{oldest - 1} were overwritten before they could be collected "
                    + "(the log is too small for its volume, or collection was stopped for too long)."));
                // Keep afterId: collection carries on from the oldest record still present.
            }
        }
        else if (settings.InitialLookbackHours > 0)
        {
            // No usable checkpoint: look back a bounded window only.
            since = now.AddHours(-settings.InitialLookbackHours);
        }

        // Warnings share the batch size with data, but at least one event is always requested even
        // if warnings fill the budget.
        var budget = Math.Max(1, maxRecords - warnings.Count);
        // 'after' takes precedence: feeding both filters would make the query empty the moment the
        // cutoff passes, exactly when there is *more* to read.
        var raw = backend.Read(channel, afterId, afterId != null ? null : since, budget, out var more);

        // Warnings go first so they precede the events they explain.
        var records = new List<LogRecord>(warnings);
        records.AddRange(raw.Select(e => ToRecord(e, channel)));

        // A checkpoint only ever advances with data actually consumed: a sync that read nothing must
        // return the checkpoint unchanged, or it would appear to walk backwards on re-clear.
        string? next = null;
        // The checkpoint follows the last raw event, which is the newest because the backend reads
        // oldest first.
        if (raw.Count > 0)
        {
            var last = raw[^1];
            next = Serialize(new EventLogCheckpoint { Machine = MachineKey, Channel = channel, LastRecordId = last.RecordId, LastTimeTicks = last.TimeUtc.Ticks });
        }
        else if (records.Count > 0)
        {
            // Only gap warnings, no data: drop the record id so the next pass starts afresh instead of
            // re-asking for records that no longer exist.
            next = Serialize(new EventLogCheckpoint { Machine = MachineKey, Channel = channel, LastRecordId = 0, LastTimeTicks = cp?.LastTimeTicks ?? 0 });
        }

        // A null NextCheckpoint means nothing was read; per the comment above, the caller keeps
        // its previous checkpoint.
        return new SourceBatch { Records = records, NextCheckpoint = next, HasMore = more };
    }

    private string DisplayMachine() => IsLocal(_config.EventLog.Machine) ? Environment.MachineName : _config.EventLog.Machine.Trim();

    /// <summary>
    /// A configured Host overrides everything; otherwise a remote source uses its configured
    /// machine name, and only a local source trusts the name on the event.
    /// </summary>
    private string HostOf(string? machine)
    {
        if (!string.IsNullOrWhiteSpace(_config.Host))
            return _config.Host.Trim();
        if (!IsLocal(_config.EventLog.Machine))
            return _config.EventLog.Machine.Trim();
        return string.IsNullOrWhiteSpace(machine) ? Environment.MachineName : machine;
    }

    /// <summary>
    /// The key includes the time so that a record id reused after a clear does not collide with an
    /// earlier record.
    /// </summary>
    private LogRecord ToRecord(RawEvent e, string channel) => new()
    {
        TimeUtc = e.TimeUtc,
        SourceId = _config.Id,
        Host = HostOf(e.Machine),
        Level = LogNormalizer.FromEventLevel(e.Level, e.Keywords),
        // No description could be rendered: fall back to a synthetic line.
        Message = string.IsNullOrWhiteSpace(e.Message)
            ? $"Event {e.EventId} from {e.Provider ?? "unknown provider"} (no description available)"
            : e.Message.Trim(),
        RawText = e.Xml,
        Channel = channel,
        EventId = e.EventId,
        Provider = e.Provider,
        // Record ids are per channel: the source id and the time keep the key unique across sources
        // and across a log that restarted its ids.
        Key = $"{_config.Id}|{channel}|{e.RecordId}|{e.TimeUtc.Ticks}",
    };

    /// <summary>
    /// A gap/wrap event keys on the boundary, not on a fresh id: re-running must not duplicate the
    /// warning, and a *new* gap later must still be distinguishable (different boundary → different key).
    /// </summary>
    private LogRecord Gap(string channel, EventLogCheckpoint cp, string message) => new()
    {
        // Time it at the last event we actually have, so it sorts next to the data it explains.
        TimeUtc = cp.LastTimeTicks > 0 ? new DateTime(cp.LastTimeTicks, DateTimeKind.Utc).AddMilliseconds(1) : _clock(),
        SourceId = _config.Id,
        Host = HostOf(null),
        Level = LogSeverity.Warning,
        Message = message,
        RawText = message,
        Channel = channel,
        Provider = "LogTrawler",
        Key = $"{_config.Id}|{channel}|gap|{cp.LastRecordId}|{cp.LastTimeTicks}",
    };

    /// <summary>
    /// A missing or unparsable checkpoint yields null, which restarts collection instead of failing
    /// the source.
    /// </summary>
    private static EventLogCheckpoint? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<EventLogCheckpoint>(json, Json); }
        catch (JsonException) { return null; }
    }

    private static string Serialize(EventLogCheckpoint cp) => JsonSerializer.Serialize(cp, Json);
}
