namespace LogTrawler.Sources;

/// <summary>
/// The Database Mail log (msdb.dbo.sysmail_log) as records: warning (2) and error (3) events - a failed
/// notification is itself worth alerting on (success lines (1) are skipped as noise).
/// Checkpoint: highest delivered log_id + ceiling, stable ordering. Only rows logged at/after the source's
/// start are read. Needs read access to msdb.dbo.sysmail_log. Deliberately reads the table, not the view
/// sysmail_event_log, which would need sysadmin to show every mail.
/// </summary>
internal sealed class DatabaseMailStream : SqlStream {
    internal const string ReadQuery = "DatabaseMail.Read";
    public override SqlStreams Id => SqlStreams.DatabaseMail;

    public override string RequiredPermission(SqlServerInfo info)
        => "SELECT on msdb.dbo.sysmail_log (or db_datareader in msdb; the script Grant_LogTrawler_SqlReadAccess.sql grants just these). The view sysmail_event_log would need sysadmin to show every mail";

    private const string MaxIdSql = "SELECT MAX(log_id) AS max_id FROM msdb.dbo.sysmail_log";

    private const string Sql = """

        SELECT TOP (@max) l.log_id, l.event_type, l.log_date, l.description, l.process_id, l.mailitem_id, l.account_id
        FROM msdb.dbo.sysmail_log AS l
        WHERE l.log_id > @after AND l.log_id <= @maxid AND l.event_type >= 2 AND l.log_date >= @since
        ORDER BY l.log_id
        """;

    public override async Task<SqlStreamResult> ReadAsync(SqlStreamContext ctx, string? checkpointJson, int max, CancellationToken ct) {
        IdCheckpoint? cp = ParseCp<IdCheckpoint>(checkpointJson);
        IdCursor.Page page = await IdCursor.ReadAsync(ctx, ReadQuery, Sql, MaxIdSql, cp?.Id ?? 0, max, "log_id", r => Map(ctx, r), ct);
        return new SqlStreamResult(page.Records, page.LastId > (cp?.Id ?? 0) ? Ser(new IdCheckpoint { Id = page.LastId }) : null, page.More);
    }

    /// <summary>
    /// Only event types 2 and 3 reach this mapper because of the query filter; a null type counts
    /// as 3 and so as an error.
    /// </summary>
    internal static LogRecord Map(SqlStreamContext ctx, SqlRow r) {
        int eventType = r.Int("event_type") ?? 3;
        LogSeverity level = eventType == 2 ? LogSeverity.Warning : LogSeverity.Error;
        DateTime? ts = r.Time("log_date");
        string desc = (r.Str("description") ?? "").Trim();
        long? mailItem = r.Long("mailitem_id");
        // The mail item is named only when its id is above zero.
        string body = "Database Mail " + (level == LogSeverity.Warning ? "warning" : "error") + (mailItem is > 0 ? $" (mail item {mailItem})" : "") + ": " + desc;
        string raw = $"log_id={r.Long("log_id")}; event_type={eventType}; log_date={ts:yyyy-MM-dd HH:mm:ss}; process_id={r.Long("process_id")}; mailitem_id={mailItem}; account_id={r.Long("account_id")}; description={desc}";
        // A row with no log_date is stamped with the current time.
        return ctx.Record("DatabaseMail", ts.HasValue ? ctx.Info.ToUtc(ts.Value) : ctx.NowUtc, level, body, raw, keyPart: "mail|" + r.Long("log_id"));
    }
}
