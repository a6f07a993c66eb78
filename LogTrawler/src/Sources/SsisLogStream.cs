namespace LogTrawler.Sources;

/// <summary>
/// SSIS package/task failures (OnWarning - warning level, OnError and OnTaskFailed - error) that the
/// package wrote into msdb.dbo.sysssislog through the SQL Server log provider. A package that failed BEFORE
/// its logging initialised leaves nothing here. Checkpoint: highest delivered id + ceiling, stable ordering.
/// Only rows started at/after the source's start are read. Needs read access to msdb.dbo.sysssislog.
/// </summary>
internal sealed class SsisLogStream : SqlStream {
    internal const string ReadQuery = "SsisLog.Read";
    public override SqlStreams Id => SqlStreams.SsisLog;

    public override string RequiredPermission(SqlServerInfo info)
        => "SELECT on msdb.dbo.sysssislog (or db_datareader in msdb; the script Grant_LogTrawler_SqlReadAccess.sql grants just these)";

    private const string MaxIdSql = "SELECT MAX(id) AS max_id FROM msdb.dbo.sysssislog";

    private const string Sql = """

        SELECT TOP (@max) s.id, s.[event] AS event_name, s.computer, s.operator, s.[source], s.executionid, s.starttime, s.datacode, s.message
        FROM msdb.dbo.sysssislog AS s
        WHERE s.id > @after AND s.id <= @maxid AND s.[event] IN (N'OnError', N'OnWarning', N'OnTaskFailed') AND s.starttime >= @since
        ORDER BY s.id
        """;

    public override async Task<SqlStreamResult> ReadAsync(SqlStreamContext ctx, string? checkpointJson, int max, CancellationToken ct) {
        IdCheckpoint? cp = ParseCp<IdCheckpoint>(checkpointJson);
        IdCursor.Page page = await IdCursor.ReadAsync(ctx, ReadQuery, Sql, MaxIdSql, cp?.Id ?? 0, max, "id", r => Map(ctx, r), ct);
        return new SqlStreamResult(page.Records, page.LastId > (cp?.Id ?? 0) ? Ser(new IdCheckpoint { Id = page.LastId }) : null, page.More);
    }

    /// <summary>
    /// The query only returns OnError, OnWarning and OnTaskFailed, so anything but OnWarning lands
    /// as Error.
    /// </summary>
    internal static LogRecord Map(SqlStreamContext ctx, SqlRow r) {
        string eventName = r.Str("event_name") ?? "";
        LogSeverity level = eventName.Equals("OnWarning", StringComparison.OrdinalIgnoreCase) ? LogSeverity.Warning : LogSeverity.Error;
        DateTime? ts = r.Time("starttime");
        string? source = r.Str("source");
        string message = (r.Str("message") ?? "").Trim();
        long? datacode = r.Long("datacode");
        string body = $"{eventName} in '{source}': {message}";
        string raw = $"id={r.Long("id")}; event={eventName}; computer={r.Str("computer")}; operator={r.Str("operator")}; source={source}; executionid={r.Str("executionid")}; " +
                     $"starttime={ts:yyyy-MM-dd HH:mm:ss}; datacode={datacode}; message={message}";
        // A datacode of 0 is passed on as no message id; null datacode also stays null.
        return ctx.Record("SsisLog", ts.HasValue ? ctx.Info.ToUtc(ts.Value) : ctx.NowUtc, level, body, raw,
            keyPart: "ssis|" + r.Long("id"), channel: source, eventId: datacode is 0 ? null : datacode);
    }
}
