using LogTrawler.Sources;
using LogTrawler.Store;
using Serilog;

namespace LogTrawler.Collection;

public sealed class SourceCollector
{
    //Number of batches a single poll is allowed to read before yielding -
    //a source that has fallen far behind must not monopolise the service.
    public const int MaxBatchesPerPoll = 200;

    private readonly ILogStore _store;
    private readonly ICheckpointStore _checkpoints;
    private readonly Func<DateTime> _clock;

    public SourceCollector(ILogStore store, ICheckpointStore checkpoints, Func<DateTime>? clock = null)
    {
        _store = store;
        _checkpoints = checkpoints;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    //Reads everything a source has to say, honouring its checkpoint, and stores
    //the records that are within the retention cut-off. Records that are
    //already too old (a backlog beyond retention, a garbage date, a source that
    //was down for a week) are dropped rather than stored.
    //Backends never throw past here - a SourceException carries the outcome.
    public async Task<PollResult> PollAsync(ILogSource source, int batchSize, int retentionDays, CancellationToken ct)
    {
        var read = 0;
        var stored = 0;
        var skipped = 0;
        var warnings = new List<string>();
        var streams = new List<StreamStatus>();
        var moved = false;

        try
        {
            for (var round = 0; round < MaxBatchesPerPoll; round++)
            {
                ct.ThrowIfCancellationRequested();

                // The checkpoint is reloaded every round, so each batch resumes from the cursor
                // the previous round just saved.
                var batch = await source.ReadAsync(_checkpoints.Load(source.SourceId), batchSize, ct);
                // Deduplicates against warnings already gathered in this poll, so a backend that
                // repeats the same warning every batch reports it once.
                warnings.AddRange(batch.Warnings.Where(w => !warnings.Contains(w)));
                MergeStreams(streams, batch.Streams);

                // The cut-off is recomputed each batch from the injected clock and works in whole
                // days. A retentionDays of zero or less still keeps one day. With the clock at
                // 2:00 on day 10 and retentionDays 3, anything dated day 7 or later is kept.
                var cutoff = _clock().Date.AddDays(-Math.Max(1, retentionDays));
                var fresh = batch.Records.Where(r => r.TimeUtc.Date >= cutoff).ToList();
                // Read counts every record the backend returned. Skipped counts those dated before
                // the cut-off, so read minus skipped is what was offered to the store.
                read += batch.Records.Count;
                skipped += batch.Records.Count - fresh.Count;

                if (fresh.Count > 0)
                    stored += await _store.AppendAsync(fresh, ct);

                //Only advance the cursor once the batch is stored - a crash
                //between the two re-reads the batch.
                if (batch.NextCheckpoint is not null)
                {
                    _checkpoints.Save(source.SourceId, batch.NextCheckpoint);
                    moved = true;
                }

                // A source that still has more when MaxBatchesPerPoll is reached simply stops
                // here. The rest is picked up on the next poll from the saved checkpoint.
                if (!batch.HasMore)
                    break;
            }

            return new PollResult(read, stored, skipped, warnings, null, moved, streams);
        }
        catch (SourceException ex)
        {
            return new PollResult(read, stored, skipped, warnings, ex, moved, streams);
        }
        catch (OperationCanceledException)
        {
            // Cancellation must reach the caller rather than being turned into a failed poll
            // result, so it is rethrown before the catch-all below.
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Source {SourceId} failed unexpectedly", source.SourceId);
            // Unexpected exceptions are wrapped as SourceErrorKind.Other. The counts gathered
            // before the failure, and whether the checkpoint moved, are still reported.
            return new PollResult(read, stored, skipped, warnings, new SourceException(SourceErrorKind.Other, ex.Message, ex), moved, streams);
        }
    }

    //Folds a batch's per-stream results into the running totals for the poll.
    //A Pending answer keeps the state and message already recorded.
    private static void MergeStreams(List<StreamStatus> into, IReadOnlyList<StreamStatus> batch)
    {
        foreach (var s in batch)
        {
            var existing = into.FirstOrDefault(x => x.Stream == s.Stream);
            if (existing is null)
            {
                into.Add(new StreamStatus
                {
                    Stream = s.Stream, State = s.State, Message = s.Message, LastOkUtc = s.LastOkUtc, RecordsLastPoll = s.RecordsLastPoll
                });
            }
            else
            {
                // A stream matches on its Stream value only. RecordsLastPoll adds up across every
                // batch of the same poll.
                existing.State = s.State == SourceStates.Pending ? existing.State : s.State;
                existing.Message = s.State == SourceStates.Pending ? existing.Message : s.Message;
                existing.LastOkUtc = s.LastOkUtc ?? existing.LastOkUtc;
                existing.RecordsLastPoll += s.RecordsLastPoll;
            }
        }
    }
}
