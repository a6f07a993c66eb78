/*
 * Supplies the SQL Server Audit pieces of a BlockFileStream. ResolvePatternAsync checks the
 * configured file pattern. FirstRunFileAsync can pick a starting file when a look-back is set.
 * BuildQuery builds each read from the pattern plus an optional file name and offset. The result
 * columns named by FileColumn and OffsetColumn carry that position. Identity builds a key string
 * per row, and MapRow turns each row into a LogRecord with a readable message and a raw key=value
 * dump.
 */
using System.Text.RegularExpressions;

namespace LogTrawler.Sources;

/// <summary>
/// The SQL Server Audit files (*.sqlaudit), read with sys.fn_get_audit_file, so SQL Server does the binary decoding. The pattern needs a *
/// (a bare folder is rejected by SQL Server). Level comes from the succeeded column (succeeded = 1 -> Information, 0 -> Warning).
/// </summary>
internal sealed class AuditFilesStream : BlockFileStream
{
    /// <summary>
    /// These names label the SqlQuery objects built below: ReadQuery for BuildQuery and
    /// CurrentFileQuery for the status lookup in FirstRunFileAsync.
    /// </summary>
    internal const string ReadQuery = "Audit.Read";
    internal const string CurrentFileQuery = "Audit.CurrentFile";
    /// <summary>
    /// Returns the current file of each audit that has one; audits without a file path are filtered
    /// out.
    /// </summary>
    private const string CurrentFileSql = "SELECT audit_file_path FROM sys.dm_server_audit_status WHERE audit_file_path IS NOT NULL";

    public override SqlStreams Id => SqlStreams.AuditFiles;
    /// <summary>
    /// These must match column names selected in BuildQuery, since the position is read back from
    /// the result rows.
    /// </summary>
    protected override string FileColumn => "file_name";
    protected override string OffsetColumn => "audit_file_offset";

    public override string RequiredPermission(SqlServerInfo info)
    {
        // Below major version 16 the text asks for CONTROL SERVER; from 16 on it asks for the
        // narrower VIEW SERVER SECURITY AUDIT.
        return info.Major < 16
            ? "CONTROL SERVER on the server (sys.fn_get_audit_file), and the audit folder must be readable by the SQL Server service"
            : "VIEW SERVER SECURITY AUDIT on the server (sys.fn_get_audit_file), and the audit folder must be readable by the SQL Server service";
    }

    protected override Task<string> ResolvePatternAsync(SqlStreamContext ctx, CancellationToken ct)
    {
        // Trimming makes a whitespace-only setting count as missing.
        string? pattern = ctx.Settings.AuditPath?.Trim();
        if (string.IsNullOrEmpty(pattern)) throw new SourceException(SourceErrorKind.Other,
            "AuditFiles is switched on but no audit file path is set. Set the audit file pattern as the SQL Server sees it, e.g. D:\\Audit\\ServerAudit_*.sqlaudit.", null);
        // Only the presence of a '*' somewhere is checked, so D:\Audit\* also passes.
        if (!pattern.Contains('*')) throw new SourceException(SourceErrorKind.Other,
            "The audit path needs a file name pattern with a * (for example D:\\Audit\\ServerAudit_*.sqlaudit); a bare folder is rejected by SQL Server.", null);
        return Task.FromResult(pattern!);
    }

    protected override SqlQuery BuildQuery(SqlStreamContext ctx, string pattern, string? file, long? offset, int maxRows)
    {
        // The client columns are added only from major version 14 up; on older servers the query
        // leaves them out.
        string clientCols = ctx.Info.Major >= 14 ? ", client_ip, application_name, host_name" : "";
        // There are three call shapes: no file reads every matching file from the start, a file
        // without offset starts at that file, and file plus offset resumes inside it, e.g.
        // (@pattern, @file, @offset).
        string fileArgs = file == null ? "NULL, NULL" : offset == null ? "@file, NULL" : "@file, @offset";
        string sql = "SELECT event_time, sequence_number, action_id, succeeded, session_id, server_principal_name, database_principal_name, " +
                     "target_server_principal_name, target_database_principal_name, server_instance_name, database_name, schema_name, object_name, " +
                     "statement, additional_information, class_type, file_name, audit_file_offset" + clientCols +
                     " FROM sys.fn_get_audit_file(@pattern, " + fileArgs + ")";
        // Only the parameters whose placeholders appear in fileArgs are passed, so each branch
        // mirrors the one above.
        IReadOnlyDictionary<string, object?> p = file == null ? SqlQuery.P(("pattern", pattern))
            : offset == null ? SqlQuery.P(("pattern", pattern), ("file", file))
            : SqlQuery.P(("pattern", pattern), ("file", file), ("offset", offset.Value));
        return new(ReadQuery, sql, p, maxRows);
    }

    // First run with a look-back configured: start from the newest active audit file that matches the pattern.
    protected override async Task<string?> FirstRunFileAsync(SqlStreamContext ctx, string pattern, CancellationToken ct)
    {
        // Without a positive look-back no starting file is chosen and null is returned.
        if (ctx.Settings.InitialLookbackHours <= 0) return null;
        // A NotFound or AccessDenied error from the status query yields null instead of failing
        // the read; other errors propagate.
        try
        {
            SqlRows rows = await ctx.QueryAsync(new(CurrentFileQuery, CurrentFileSql), ct);
            // The pattern is escaped, then the escaped '*' becomes '.*', anchored and
            // case-insensitive, so D:\Audit\ServerAudit_*.sqlaudit matches
            // D:\Audit\ServerAudit_X.sqlaudit; matching is capped at 250 ms.
            Regex rx = new("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
            // Among matching paths, the last in case-insensitive ordinal order is taken; no match
            // gives null.
            return rows.Select(r => r.Str("audit_file_path")).Where(f => !string.IsNullOrEmpty(f) && rx.IsMatch(f!))
                .OrderBy(f => f!, StringComparer.OrdinalIgnoreCase).LastOrDefault();
        }
        catch (SourceException ex) when (ex.Kind == SourceErrorKind.NotFound || ex.Kind == SourceErrorKind.AccessDenied) { return null; }
    }

    /// <summary>
    /// Null fields print as empty text, so two rows differing only in null versus empty give the
    /// same key.
    /// </summary>
    protected override string Identity(SqlRow row) =>
        $"{row.Str("event_time")}|{row.Long("sequence_number")}|{row.Str("action_id")}|{row.Long("session_id")}|{row.Str("server_principal_name")}|{row.Str("object_name")}|{row.Str("statement")}";

    // Short audit action codes -> readable actions. Unknown codes pass through unchanged.
    internal static string ActionName(string id) => (id ?? "").Trim().ToUpperInvariant() switch
    {
        "LGIS" => "Login succeeded", "LGIF" => "Login failed", "LGO" => "Logout",
        "SL" => "SELECT", "IN" => "INSERT", "UP" => "UPDATE", "DL" => "DELETE", "EX" => "EXECUTE", "RF" => "REFERENCES", "CR" => "CREATE", "DR" => "DROP", "AL" => "ALTER",
        "GR" => "GRANT", "RV" => "REVOKE", "DN" => "DENY", "BA" => "BACKUP", "BAL" => "BACKUP LOG", "RS" => "RESTORE",
        "AUSC" => "Audit session changed", "AUSS" => "Audit started", "AUSP" => "Audit stopped", "SVSD" => "Server shutdown", "SVSR" => "Server restart",
        "DBCC" => "DBCC", "IMP" => "IMPERSONATE", "TO" => "TAKE OWNERSHIP", "" => "Audit event", var other => other
    };

    protected override LogRecord MapRow(SqlStreamContext ctx, SqlRow row, string keyPart, out DateTime? eventUtc)
    {
        DateTime? t = row.Time("event_time");
        // SpecifyKind only relabels the value as UTC; it does not shift it.
        eventUtc = t == null ? null : DateTime.SpecifyKind(t.Value, DateTimeKind.Utc);
        string actionId = row.Str("action_id") ?? "";
        // A missing or null succeeded column counts as success, so only an explicit 0 gives
        // Warning.
        bool succeeded = !row.Has("succeeded") || row["succeeded"] == null || row.Bool("succeeded");
        string? login = row.Str("server_principal_name");
        // Empty parts are dropped before joining, e.g. database Sales, no schema, object Orders
        // gives Sales.Orders.
        string target = string.Join(".", new[] { row.Str("database_name"), row.Str("schema_name"), row.Str("object_name") }.Where(s => !string.IsNullOrEmpty(s)));
        string? stmt = row.Str("statement")?.Trim();
        LogSeverity lvl = succeeded ? LogSeverity.Information : LogSeverity.Warning;
        string action = ActionName(actionId);
        // The (failed) suffix is skipped when the action text already says failed, so LGIF stays
        // "Login failed". Example: SL, succeeded 0, target Sales.dbo.Orders, login app gives
        // "SELECT (failed) on Sales.dbo.Orders by app". Statements over 600 characters are cut and
        // get "...".
        string message = action + (succeeded || action.Contains("failed", StringComparison.OrdinalIgnoreCase) ? "" : " (failed)")
            + (string.IsNullOrEmpty(target) ? "" : " on " + target)
            + (string.IsNullOrEmpty(login) ? "" : " by " + login)
            + (string.IsNullOrEmpty(row.Str("host_name")) ? "" : " from " + row.Str("host_name"))
            + (string.IsNullOrEmpty(stmt) ? "" : ": " + (stmt!.Length > 600 ? stmt[..600] + "..." : stmt));
        // The raw text keeps the full trimmed statement, unlike the message.
        string raw = $"event_time={row.Str("event_time")}; sequence_number={row.Long("sequence_number")}; action_id={actionId}; succeeded={row.Str("succeeded")}; " +
                     $"session_id={row.Long("session_id")}; server_principal={login}; database_principal={row.Str("database_principal_name")}; " +
                     $"target_login={row.Str("target_server_principal_name")}; target_user={row.Str("target_database_principal_name")}; " +
                     $"instance={row.Str("server_instance_name")}; database={row.Str("database_name")}; schema={row.Str("schema_name")}; object={row.Str("object_name")}; " +
                     $"class_type={row.Str("class_type")}; client_ip={row.Str("client_ip")}; application={row.Str("application_name")}; host={row.Str("host_name")}; " +
                     $"statement={stmt}; additional={row.Str("additional_information")}";
        // A row without event_time is stamped with the context's current UTC time.
        return ctx.Record(Name, eventUtc ?? ctx.NowUtc, lvl, message, raw, keyPart, row.Str("database_name"));
    }
}
