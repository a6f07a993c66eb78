using System.Globalization;

namespace LogTrawler.Sources;

/// <summary>
/// SQL Agent job run history outcomes (msdb.dbo.sysjobhistory + sysjobs) as records. The checkpoint is the
/// highest delivered history row (instance_id) plus the ceiling: job history rows are only written when a
/// job STEP (or the job) finishes, so it is exhaustive without lookback - every row, including intermediate
/// ones, is its own delivered row. A record is stamped with the run's start plus its duration (the finish
/// time) in UTC, or with the current time when the row has no run date. Needs read access to those msdb
/// tables. Job outcomes land as Information/Warning/Error depending on the run status.
/// </summary>
internal sealed class AgentJobHistoryStream : SqlStream {
    internal const string ReadQuery = "AgentJobHistory.Read";
    public override SqlStreams Id => SqlStreams.AgentJobHistory;
    public override bool NeedsAgent => true;

    public override string RequiredPermission(SqlServerInfo info)
        => "SELECT on msdb.dbo.sysjobhistory and msdb.dbo.sysjobs (or db_datareader in msdb; the script Grant_LogTrawler_SqlReadAccess.sql grants just these)";

    private const string MaxIdSql = "SELECT MAX(instance_id) AS max_id FROM msdb.dbo.sysjobhistory";

    private const string Sql = """

        SELECT TOP (@max) h.instance_id, h.job_id, j.name AS job_name, h.step_id, h.step_name, h.sql_message_id, h.sql_severity, h.message,
               h.run_status, h.run_date, h.run_time, h.run_duration, h.retries_attempted, h.server
        FROM msdb.dbo.sysjobhistory AS h
        LEFT JOIN msdb.dbo.sysjobs AS j ON j.job_id = h.job_id
        WHERE h.instance_id > @after AND h.instance_id <= @maxid AND (h.run_date = 0 OR h.run_date >= CONVERT(int, CONVERT(char(8), @since, 112)))
        ORDER BY h.instance_id
        """;

    /// <summary>
    /// Each page reads only rows above the checkpoint id and at or below the current
    /// MAX(instance_id), so rows inserted while a page is being read wait for the next call.
    /// </summary>
    public override async Task<SqlStreamResult> ReadAsync(SqlStreamContext ctx, string? checkpointJson, int max, CancellationToken ct) {
        IdCheckpoint? cp = ParseCp<IdCheckpoint>(checkpointJson);
        // Fresh source: only job rows that finished at/after the source's create time (instance_id alone
        // would replay every run since SQL Server was installed).
        DateTime? sinceUtc = cp is null ? ctx.SinceUtc : null;
        IdCursor.Page page = await IdCursor.ReadAsync(ctx, ReadQuery, Sql, MaxIdSql, cp?.Id ?? 0, max, "instance_id", r => Map(ctx, r, sinceUtc), ct);
        // The checkpoint is written only when the last id moved past the stored one; a page that
        // delivered nothing returns null so the old checkpoint stays.
        return new SqlStreamResult(page.Records, page.LastId > (cp?.Id ?? 0) ? Ser(new IdCheckpoint { Id = page.LastId }) : null, page.More);
    }

    /// <summary>msdb's YYYYMMDD + HHMMSS packing as a datetime (Unspecified); null for the (normal) never-ran 0.</summary>
    internal static DateTime? AgentDateTime(long? date, long? time) {
        // A run_date of zero or below means the row has no run date; the caller then stamps it
        // with the current time instead.
        if (date is null or <= 0) return null;
        long d = date.Value;
        long t = time ?? 0;
        try {
            // Packed digits split by division, e.g. 20240315 gives 2024, 03, 15 and 134501 gives
            // 13:45:01.
            return new DateTime((int)(d / 10000), (int)(d / 100 % 100), (int)(d % 100),
                                (int)(t / 10000), (int)(t / 100 % 100), (int)(t % 100));
        }
        catch (ArgumentOutOfRangeException) {
            // Out-of-range parts such as month 13 fall back to null, so the row is still mapped
            // with the current time rather than dropping the page.
            return null; // a mangled row is still a row
        }
    }

    /// <summary>run_duration is packed HHMMSS the same way (no date part).</summary>
    internal static TimeSpan AgentDuration(long? hhmmss) {
        long t = hhmmss ?? 0;
        // The hour part is not capped at 24, so a run of 25 hours (250000) becomes a TimeSpan of 1
        // day 1 hour instead of failing.
        return new TimeSpan((int)(t / 10000), (int)(t / 100 % 100), (int)(t % 100));
    }

    internal static (string Word, LogSeverity Level) Status(int? runStatus) => runStatus switch {
        0 => ("failed", LogSeverity.Error),
        1 => ("succeeded", LogSeverity.Information),
        2 => ("is being retried", LogSeverity.Warning),
        3 => ("was canceled", LogSeverity.Warning),
        4 => ("is in progress", LogSeverity.Information),
        _ => ("finished with an unknown status", LogSeverity.Unknown),
    };

    internal static LogRecord? Map(SqlStreamContext ctx, SqlRow r, DateTime? sinceUtc) {
        DateTime? started = AgentDateTime(r.Long("run_date"), r.Long("run_time"));
        TimeSpan duration = AgentDuration(r.Long("run_duration"));
        // The finish time is start plus duration, e.g. 13:45:01 plus 00:02:30 gives 13:47:31 local
        // server time, which is then converted to UTC.
        DateTime tsUtc = started.HasValue ? ctx.Info.ToUtc(started.Value + duration) : ctx.NowUtc;
        // Rows without a date are never dropped here, because their stamp is the current time and
        // would always pass the since filter.
        if (sinceUtc is { } since && started is not null && tsUtc < since) return null;
        string job = r.Str("job_name") ?? r.Str("job_id") ?? "?";
        int step = r.Int("step_id") ?? 0;
        var (status, level) = Status(r.Int("run_status"));
        string what = step == 0 ? $"Job '{job}' {status}" : $"Job '{job}' step {step} '{r.Str("step_name")}' {status}";
        // The hh:mm:ss format wraps at 24 hours, so a run of 25 hours prints as 01:00:00.
        if (duration > TimeSpan.Zero) what += $" after {duration:hh\\:mm\\:ss}";
        if (r.Int("retries_attempted") is > 0) what += $", {r.Int("retries_attempted")} retries";
        string? message = r.Str("message")?.Trim();  // outcome/error text - nvarchar(4000) padded on the wire
        string body = string.IsNullOrEmpty(message) ? what : what + ": " + message;
        long? errorId = r.Long("sql_message_id");  // ERROR_NUMBER() of a failed step;
                                                   // 0 on success steps - passed on as no message id
        string raw = $"instance_id={r.Long("instance_id")}; job_id={r.Str("job_id")}; job={job}; step_id={step}; step={r.Str("step_name")}; run_status={r.Int("run_status")}; " +
                     $"started={(started is { } s ? s.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "?")}; duration={duration:hh\\:mm\\:ss}; " +
                     $"sql_message_id={errorId}; sql_severity={r.Int("sql_severity")}; server={r.Str("server")}; message={message}";
        // Success steps carry sql_message_id 0, which is passed on as no message id.
        return ctx.Record("AgentJobHistory", tsUtc, level, body, raw, keyPart: "job|" + r.Long("instance_id"), channel: job, eventId: errorId > 0 ? errorId : null);
    }
}
