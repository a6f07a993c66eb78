/*
 * Reads the server's default trace. ReadAsync looks up the current trace file in sys.traces and
 * compares it with the saved DefaultTraceCheckpoint to skip calls that have nothing new. Otherwise
 * it walks the numbered rollover files from the resume file up to the current one. ReadFileAsync
 * queries one file past a sequence number and appends mapped rows to a single shared list until
 * max is reached. The returned checkpoint stores the file number and last sequence, and the event
 * count and last event time once the read has caught up.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LogTrawler.Sources;

// The default trace, read through sys.traces and sys.fn_trace_gettable.
internal sealed class DefaultTraceCheckpoint
{
    public int V { get; set; } = 1;
    /// <summary>
    /// S is the last EventSequence read in file F; the default -1 makes ReadAsync treat the
    /// checkpoint as a first run.
    /// </summary>
    public long S { get; set; } = -1;
    public long F { get; set; }
    /// <summary>
    /// Ec and Le hold event_count and last_event_time ticks, saved only after a read that finished
    /// on the current file.
    /// </summary>
    public long? Ec { get; set; }
    public long? Le { get; set; }
}

internal sealed class DefaultTraceStream : SqlStream
{
    internal const string PathQuery = "DefaultTrace.Path";
    internal const string ReadQuery = "DefaultTrace.Read";
    /// <summary>
    /// The path returned here is the file the default trace is writing now.
    /// </summary>
    private const string PathSql = "SELECT TOP (1) t.path, t.event_count, t.last_event_time FROM sys.traces AS t WHERE t.is_default = 1";

    private const string ReadSql = @"
SELECT TOP (@max) t.EventSequence, t.StartTime, t.EventClass, e.name AS EventName, c.name AS CategoryName, t.EventSubClass, t.DatabaseName, t.ObjectName,
       t.ObjectType, t.TextData, t.LoginName, t.HostName, t.ApplicationName, t.SPID, t.Error, t.Success, t.TargetLoginName, t.TargetUserName, t.RoleName, t.IsSystem
FROM sys.fn_trace_gettable(@path, 1) AS t
LEFT JOIN sys.trace_events AS e ON e.trace_event_id = t.EventClass
LEFT JOIN sys.trace_categories AS c ON c.category_id = e.category_id
WHERE t.EventSequence > @after AND (t.StartTime IS NULL OR t.StartTime >= @since)
ORDER BY t.EventSequence";

    public override SqlStreams Id => SqlStreams.DefaultTrace;
    public override TimeSpan MinInterval => SlowStreamInterval;

    public override string RequiredPermission(SqlServerInfo info) => "ALTER TRACE on the server (sys.traces and sys.fn_trace_gettable)";

    /// <summary>
    /// Reads on from the saved file and sequence through the rollover files up to the current one
    /// (log_12.trc, log_13.trc ...). The default trace keeps five files, so the first read starts
    /// four files back, and a resume never further back than that. The current file's event count
    /// and last event time say when there is nothing new.
    /// </summary>
    public override async Task<SqlStreamResult> ReadAsync(SqlStreamContext ctx, string? checkpointJson, int max, CancellationToken ct)
    {
        // A null result from ParseCp gives a new checkpoint with S = -1, i.e. a first run.
        var cp = ParseCp<DefaultTraceCheckpoint>(checkpointJson) ?? new DefaultTraceCheckpoint();
        var trace = (await ctx.QueryAsync(new SqlQuery(PathQuery, PathSql), ct)).FirstOrDefault();
        var path = trace?.Str("path");
        if (string.IsNullOrEmpty(path))
            throw new SqlStreamSkippedException("the default trace is not running (the 'default trace enabled' option is off)");
        // Ticks are used so the value compares directly with the saved Le.
        long? count = trace!.Long("event_count"), last = trace.Time("last_event_time")?.Ticks;
        var m = FileName.Match(path);
        // For ...\log_13.trc this gives 13; a path without a number before .trc gives 0.
        long current = m.Success ? long.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture) : 0;
        // When nothing has changed the call returns no records, a null checkpoint and no more
        // data; a null event_count never takes this path.
        if (cp.S >= 0 && cp.F == current && count is not null && cp.Ec == count && cp.Le == last)
            return new(new List<LogRecord>(), null, false);

        // A file number below the saved one means the trace started over.
        bool fresh = cp.S < 0 || cp.F > current;
        // Five files are kept, so with current 13 the oldest is 9, never below 1; an unparsed name
        // reads only the path itself.
        long oldest = m.Success ? Math.Max(1, current - 4) : current;
        // Example: saved F = 7, S = 500, current 13 resumes at file 9 with sequence 0, since 7 and
        // 8 are gone; saved F = 13 resumes at 13 after 500.
        long file = fresh ? oldest : Math.Max(cp.F, oldest), seq = !fresh && file == cp.F ? cp.S : 0;
        // The look-back applies to the first read only.
        var since = fresh ? ctx.SinceLocalOrMin() : SqlStreamContext.SqlMin;
        List<LogRecord> records = new();
        bool more = false;
        for (long k = file; k <= current; k++)
        {
            // The check comes before each file, so a full batch stops without another query and
            // reports more.
            if (records.Count >= max) { more = true; break; }
            // The name is rebuilt from the parsed parts, e.g. prefix ...\log_ plus 11 plus .trc.
            var name = m.Success ? m.Groups["prefix"].Value + k.ToString(CultureInfo.InvariantCulture) + m.Groups["ext"].Value : path!;
            FileRead read;
            try
            {
                // A later file starts its own sequence after a restart, so it is read from its start.
                read = await ReadFileAsync(ctx, name, k, k == file ? seq : 0, max - records.Count, since, records, ct);
            }
            // An older rollover file may be gone already: its events are lost, the next file is read.
            catch (SourceException e) when (k < current && e.Kind is SourceErrorKind.Other or SourceErrorKind.NotFound)
            {
                // The filter leaves out the current file, so a failure there still propagates.
                continue;
            }
            (file, seq) = (k, read.Seq);
            if (read.More) { more = true; break; }
        }
        // The count and time are saved only when done, so the next call can take the early return.
        bool done = !more && file == current;
        var next = Ser(new DefaultTraceCheckpoint { S = seq, F = file, Ec = done ? count : null, Le = done ? last : null });
        // A checkpoint string equal to the incoming one is returned as null.
        return new(records, next == checkpointJson ? null : next, more);
    }

    /// <summary>
    /// Seq is the highest sequence seen in the file, and More says rows were left over.
    /// </summary>
    private sealed record FileRead(long Seq, bool More);
    /// <summary>
    /// The lazy prefix lets n take all trailing digits, e.g. log_123.trc splits into log_, 123 and
    /// .trc.
    /// </summary>
    private static readonly Regex FileName = new(@"^(?<prefix>.*?)(?<n>\d+)(?<ext>\.trc)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private async Task<FileRead> ReadFileAsync(SqlStreamContext ctx, string path, long fileNumber, long after, int room, DateTime since, List<LogRecord> into, CancellationToken ct)
    {
        SqlRows rows = await ctx.QueryAsync(new SqlQuery(ReadQuery, ReadSql,
            SqlQuery.P(("path", path), ("after", after), ("max", room + 1), ("since", since))), ct);
        // One row beyond room means more data remains; only room rows are mapped.
        bool more = rows.Count > room;
        // Starting from the after value keeps the position when the file returns no rows.
        long seq = after;
        foreach (SqlRow r in rows.Take(room))
        {
            if (r.Long("EventSequence") is long s && s > seq) seq = s;
            into.Add(Map(ctx, r, fileNumber));
        }

        return new(seq, more);
    }

    internal static LogRecord Map(SqlStreamContext ctx, SqlRow r, long fileNumber)
    {
        long seq = r.Long("EventSequence") ?? 0;
        string eventName = r.Str("EventName") ?? $"EventClass {r.Long("EventClass")}";
        string? db = r.Str("DatabaseName");
        string? obj = r.Str("ObjectName");
        string? login = r.Str("LoginName");
        // Only events whose name starts with Audit and that have an explicit false Success count
        // as failed.
        bool failed = r.Has("Success") && r["Success"] != null && !r.Bool("Success") && (r.Str("EventName") ?? "").StartsWith("Audit", StringComparison.OrdinalIgnoreCase);
        bool hasError = r.Long("Error") is > 0;
        // Warning: warning, auto-shrink and login-failed events, failed audit events and rows that carry an error.
        LogSeverity severity = LogSeverity.Information;
        if (hasError || failed || eventName.Contains("Warning", StringComparison.OrdinalIgnoreCase)
            || eventName.Contains("Auto Shrink", StringComparison.OrdinalIgnoreCase)
            || eventName.Contains("Login Failed", StringComparison.OrdinalIgnoreCase))
            severity = LogSeverity.Warning;
        // An Exception event becomes Error even when a Warning rule also matched.
        if (eventName.Contains("Exception", StringComparison.OrdinalIgnoreCase))
            severity = LogSeverity.Error;

        List<string> parts = [eventName];
        if (!string.IsNullOrEmpty(obj)) parts.Add($"'{obj}'");
        if (!string.IsNullOrEmpty(db)) parts.Add($"in database {db}");
        if (!string.IsNullOrEmpty(r.Str("TargetLoginName"))) parts.Add("target login " + r.Str("TargetLoginName"));
        if (!string.IsNullOrEmpty(r.Str("TargetUserName"))) parts.Add("target user " + r.Str("TargetUserName"));
        if (!string.IsNullOrEmpty(r.Str("RoleName"))) parts.Add("role " + r.Str("RoleName"));
        if (!string.IsNullOrEmpty(login)) parts.Add("by " + login + (string.IsNullOrEmpty(r.Str("HostName")) ? "" : "@" + r.Str("HostName")));
        if (failed) parts.Add("(failed)");
        string? text = r.Str("TextData")?.Trim();
        // TextData over 600 characters is cut and gets "...".
        string message = string.Join(" ", parts) + (string.IsNullOrEmpty(text) ? "" : ": " + (text!.Length > 600 ? text[..600] + "..." : text));
        DateTime? start = r.Time("StartTime");
        string raw = $"file={fileNumber}; EventSequence={seq}; EventClass={r.Long("EventClass")}; {eventName}; category={r.Str("CategoryName")}; subclass={r.Long("EventSubClass")}; " +
                     $"database={db}; object={obj}; objecttype={r.Long("ObjectType")}; login={login}; host={r.Str("HostName")}; app={r.Str("ApplicationName")}; " +
                     $"spid={r.Long("SPID")}; error={r.Long("Error")}; success={r.Str("Success")}; text={text}";
        // StartTime goes through ctx.Info.ToUtc, and the key file|sequence, e.g. 13|4521,
        // identifies the row.
        return ctx.Record("DefaultTrace", start == null ? ctx.NowUtc : ctx.Info.ToUtc(start.Value), severity, message, raw,
            $"{fileNumber}|{seq}", db, r.Long("EventClass"));
    }
}
