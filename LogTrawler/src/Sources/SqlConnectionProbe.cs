/*
 * Probes a SQL Server connection once and reports whether it connects, what the server is, and
 * whether this login could read each configured stream. RunAsync links the caller's token to a
 * timeout and rejects a blank instance. Through one runner it then reads the server properties,
 * checks that the server is supported, and asks for the Agent service state. It then hands off to
 * CheckStreamsAsync. That method reads the login's server permissions and error-log rights once.
 * It judges each stream either in its own error-log branch, through Judge, or with live msdb reads
 * in CheckMsdbAsync. Each outcome caught in RunAsync, including cancellation and timeout, is
 * written into the one SqlProbeResult it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LogTrawler.Sources;

/// <summary>
/// Tests a SQL Server connection the way someone about to add one wants to know about it: does it
/// connect, what is it, and for each stream would it be readable. A probe connects, reads the
/// server properties, asks what this login is allowed to do, and stops.
///
/// Run it on a background thread: it blocks for up to its timeout.
/// </summary>
public static class SqlConnectionProbe
{
    /// <summary>
    /// Names passed with each SqlQuery, next to the SQL text it carries.
    /// </summary>
    internal const string PermissionsQuery = "Probe.ServerPermissions";
    internal const string ErrorLogRightsQuery = "Probe.ErrorLogRights";
    internal const string AgentServiceQuery = "Probe.AgentService";

    /// <summary>
    /// fn_my_permissions with NULL and SERVER lists the server-scope permissions this login holds,
    /// one name per row. Has looks these names up.
    /// </summary>
    private const string PermissionsSql =
        "SELECT permission_name AS PermissionName FROM sys.fn_my_permissions(NULL, N'SERVER')";

    /// <summary>
    /// Each column is wrapped in ISNULL(..., 0) and cast to int, so the row reads as plain 0/1
    /// flags even when a function returns NULL.
    /// </summary>
    private const string ErrorLogRightsSql =
        "SELECT CAST(ISNULL(HAS_PERMS_BY_NAME(N'master.sys.xp_readerrorlog', N'OBJECT', N'EXE' + N'CUTE'), 0) AS int) AS ExecXpReadErrorLog, " +
        "CAST(ISNULL(IS_SRVROLEMEMBER(N'sysadmin'), 0) AS int) AS IsSysadmin, " +
        "CAST(ISNULL(IS_SRVROLEMEMBER(N'securityadmin'), 0) AS int) AS IsSecurityAdmin";

    /// <summary>
    /// When no row matches, AgentTextAsync reports the Agent as not installed.
    /// </summary>
    private const string AgentServiceSql =
        "SELECT servicename AS ServiceName, status_desc AS StatusDesc " +
        "FROM sys.dm_server_services WHERE servicename LIKE N'SQL Server Agent%'";

    /// <summary>
    /// Builds one name per msdb table, for example "backupset" gives "Probe.backupset".
    /// </summary>
    internal static string TableQuery(string table) => "Probe." + table;

    public static async Task<SqlProbeResult> RunAsync(SqlServerSettings settings,
        ISqlQueryRunnerFactory factory, TimeSpan timeout, CancellationToken cancel)
    {
        var result = new SqlProbeResult();
        // The linked source fires on either the caller's cancel or the timeout. Stopped later
        // tells the two apart by looking only at the caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        cts.CancelAfter(timeout);

        try
        {
            if (string.IsNullOrWhiteSpace(settings.Instance))
            {
                result.Failure = "Enter the SQL Server instance first.";
                return result;
            }

            using (var runner = factory.Create(settings))
            {
                // The server properties are read as one row. UtcOffsetMinutes and ServerNow come
                // from the server's clock, not this machine's.
                var rows = await runner.QueryAsync(new SqlQuery("Server.Info",
                        "\r\nSELECT CAST(SERVERPROPERTY('MachineName') AS nvarchar(128)) AS MachineName," +
                        "\r\n       CAST(SERVERPROPERTY('InstanceName') AS nvarchar(128)) AS InstanceName," +
                        "\r\n       CAST(SERVERPROPERTY('ProductMajorVersion') AS nvarchar(20)) AS ProductMajorVersion," +
                        "\r\n       CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)) AS ProductVersion," +
                        "\r\n       CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS Edition," +
                        "\r\n       CAST(SERVERPROPERTY('EngineEdition') AS int) AS EngineEdition," +
                        "\r\n       CAST(ISNULL(SERVERPROPERTY('IsHadrEnabled'), 0) AS int) AS IsHadrEnabled," +
                        "\r\n       CAST(SERVERPROPERTY('ErrorLogFileName') AS nvarchar(260)) AS ErrorLogFileName," +
                        "\r\n       DATEPART(TZOFFSET, SYSDATETIMEOFFSET()) AS UtcOffsetMinutes," +
                        "\r\n       GETDATE() AS ServerNow", null), cts.Token)
                    .ConfigureAwait(false);
                if (rows.Count == 0) { result.Failure = "The server returned no version information."; return result; }

                var info = SqlServerInfo.FromRow(rows[0]);
                // Connected is set before CheckSupported and the later queries run. A failure
                // after this point goes through Fail, which clears it again.
                result.Connected = true;
                result.Server = info.HostName;
                result.Version = info.Version;
                result.Edition = info.Edition;
                SqlServerSource.CheckSupported(info);
                result.AgentText = await AgentTextAsync(runner, info, cts.Token).ConfigureAwait(false);
                await CheckStreamsAsync(runner, info, settings, result, cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            Stopped(result, cancel);
        }
        catch (SourceException e)
        {
            // Any error raised after the linked token has fired is reported as cancelled or timed
            // out, not as a failure.
            if (cts.IsCancellationRequested) { Stopped(result, cancel); return result; }
            Fail(result, e.Message, e.Kind);
        }
        catch (Exception e)
        {
            if (cts.IsCancellationRequested) { Stopped(result, cancel); return result; }
            // Other exceptions keep their type name in the message, are passed through
            // SqlErrorMapper.Scrub, and are classed as Other.
            Fail(result, SqlErrorMapper.Scrub(e.GetType().Name + ": " + e.Message), SourceErrorKind.Other);
        }
        return result;
    }

    // Distinguishes "you pressed Cancel" from a real timeout.
    private static void Stopped(SqlProbeResult r, CancellationToken userCancel)
    {
        // If the caller's token is not cancelled, the linked token can only have fired through
        // CancelAfter, so this counts as a timeout.
        if (userCancel.IsCancellationRequested) r.Cancelled = true;
        else r.TimedOut = true;
    }

    /// <summary>Connected-but-unusable must not look like a connected, empty instance.</summary>
    private static void Fail(SqlProbeResult r, string message, SourceErrorKind kind)
    {
        r.Failure = message;
        r.FailureKind = kind;
        if (r.Connected) r.Connected = false;
    }

    private static async Task<string> AgentTextAsync(ISqlQueryRunner runner, SqlServerInfo info, CancellationToken ct)
    {
        // Express is answered without a query.
        if (info.IsExpress) return "not installed (Express editions have no SQL Server Agent)";
        try
        {
            var rows = await runner.QueryAsync(new SqlQuery(AgentServiceQuery, AgentServiceSql, null), ct)
                .ConfigureAwait(false);
            if (rows.Count == 0) return "not installed";
            var status = rows[0].Str("StatusDesc");
            // A non-blank StatusDesc is lowercased, so "Running" becomes "running". A blank one
            // reads as "installed".
            return string.IsNullOrWhiteSpace(status) ? "installed" : status!.ToLowerInvariant();
        }
        catch (SourceException ex) when (ex.Kind != SourceErrorKind.Unreachable)
        {
            return "unknown (telling needs VIEW SERVER STATE" + (info.Major >= 16 ? " or VIEW SERVER PERFORMANCE STATE" : "") + ")";
        }
    }

    private static async Task CheckStreamsAsync(ISqlQueryRunner runner, SqlServerInfo info,
        SqlServerSettings settings, SqlProbeResult result, CancellationToken ct)
    {
        var streams = SqlServerSource.BuildStreams(settings.Streams);
        // With no streams to judge, neither permission query runs.
        if (streams.Count == 0) return;

        // Stays null if the permission query fails. Has then returns false and Judge reports
        // Unknown instead of Denied.
        HashSet<string>? perms = null;
        try
        {
            var rows = await runner.QueryAsync(new SqlQuery(PermissionsQuery, PermissionsSql, null), ct).ConfigureAwait(false);
            // Names are compared case-insensitively, and a null name is stored as an empty string.
            perms = new HashSet<string>(rows.Select(r => r.Str("PermissionName") ?? ""), StringComparer.OrdinalIgnoreCase);
        }
        catch (SourceException ex) when (ex.Kind != SourceErrorKind.Unreachable)
        {
            // Could not read our own permissions. Streams judged by them report Unknown.
        }

        // If the rights query fails or returns no row, all three flags stay false. The error-log
        // branch then falls back to the permission names.
        var execXp = false; var sysadmin = false; var securityAdmin = false;
        try
        {
            var rows = await runner.QueryAsync(new SqlQuery(ErrorLogRightsQuery, ErrorLogRightsSql, null), ct).ConfigureAwait(false);
            if (rows.Count > 0)
            {
                execXp = rows[0].Bool("ExecXpReadErrorLog");
                sysadmin = rows[0].Bool("IsSysadmin");
                securityAdmin = rows[0].Bool("IsSecurityAdmin");
            }
        }
        catch (SourceException ex) when (ex.Kind != SourceErrorKind.Unreachable)
        {
        }

        foreach (var stream in streams)
        {
            // Checked on every stream, because most branches complete without awaiting anything.
            ct.ThrowIfCancellationRequested();
            // A stream that UnavailableReason rules out for this server or these settings is
            // Skipped with that reason before any permission test.
            var whyNot = stream.UnavailableReason(info, settings);
            if (whyNot != null) { result.Streams.Add(new SqlProbeStream(stream.Id, SqlProbeState.Skipped, whyNot)); continue; }

            switch (stream.Id)
            {
                case SqlStreams.ErrorLog:
                case SqlStreams.AgentErrorLog:
                    // Order matters here. A sysadmin or EXECUTE flag gives Available even when
                    // perms is null, so Unknown is reported only after both grant tests have
                    // failed.
                    if (sysadmin || execXp || Has(perms, "VIEW ANY ERROR LOG"))
                    { result.Streams.Add(new SqlProbeStream(stream.Id, SqlProbeState.Available, "can read through xp_readerrorlog")); break; }
                    if (securityAdmin || Has(perms, "VIEW SERVER STATE"))
                    { result.Streams.Add(new SqlProbeStream(stream.Id, SqlProbeState.Limited,
                        "xp_readerrorlog is not allowed; sp_readerrorlog will be used, which cannot filter by time, " +
                        "so the whole log is read on every poll")); break; }
                    if (perms == null) { result.Streams.Add(new SqlProbeStream(stream.Id, SqlProbeState.Unknown, "could not read this login's permissions")); break; }
                    // The permission named as missing depends on the version: from Major 16 up it
                    // is VIEW ANY ERROR LOG.
                    result.Streams.Add(new SqlProbeStream(stream.Id, SqlProbeState.Denied, "this login cannot read the error log.",
                        info.Major >= 16 ? "VIEW ANY ERROR LOG" : "VIEW SERVER STATE (or EXECUTE on xp_readerrorlog)"));
                    break;

                case SqlStreams.DefaultTrace:
                    Judge(result, stream.Id, perms, Has(perms, "ALTER TRACE"), "ALTER TRACE");
                    break;

                case SqlStreams.SystemHealth:
                case SqlStreams.AlwaysOnHealth:
                    // Either permission name counts as held, as does CONTROL SERVER through Has.
                    Judge(result, stream.Id, perms, Has(perms, "VIEW SERVER STATE", "VIEW SERVER PERFORMANCE STATE"),
                        info.Major >= 16 ? "VIEW SERVER PERFORMANCE STATE" : "VIEW SERVER STATE");
                    break;

                case SqlStreams.AuditFiles:
                    // The audit folder itself is not checked: the SQL Server service account is the
                    // one that must be able to read it.
                    if (string.IsNullOrWhiteSpace(settings.AuditPath))
                    {
                        result.Streams.Add(new SqlProbeStream(stream.Id, SqlProbeState.Skipped, "no audit file path is set"));
                    }
                    else
                    {
                        // Only the needed text changes with the version. Holding the permission is
                        // always tested as VIEW SERVER SECURITY AUDIT, or CONTROL SERVER through
                        // Has.
                        var needed = info.Major >= 16 ? "VIEW SERVER SECURITY AUDIT" : "CONTROL SERVER";
                        Judge(result, stream.Id, perms, Has(perms, "VIEW SERVER SECURITY AUDIT"), needed,
                            "the audit folder itself is not checked: " +
                            "the SQL Server service account must be able to read it");
                    }
                    break;

                default:
                    // Every other stream id goes to CheckMsdbAsync, which reports Unknown for any
                    // id missing from MsdbTables.
                    await CheckMsdbAsync(runner, stream, result, ct).ConfigureAwait(false);
                    break;
            }
        }
    }

    /// <summary>
    /// A null perms always gives Unknown whatever ok says, because Has returns false on null and
    /// that would otherwise read as Denied.
    /// </summary>
    private static void Judge(SqlProbeResult result, SqlStreams id, HashSet<string>? perms, bool ok, string needed, string? note = null)
    {
        if (perms == null) { result.Streams.Add(new SqlProbeStream(id, SqlProbeState.Unknown, "could not read this login's permissions")); return; }
        if (ok) result.Streams.Add(new SqlProbeStream(id, SqlProbeState.Available, note ?? "permission present"));
        else result.Streams.Add(new SqlProbeStream(id, SqlProbeState.Denied, "this login lacks the permission.", needed));
    }

    /// <summary>
    /// The msdb tables each stream must be able to read. They are tried in order, and the first one
    /// that fails decides the result.
    /// </summary>
    private static readonly Dictionary<SqlStreams, string[]> MsdbTables = new()
    {
        [SqlStreams.AgentJobHistory]  = new[] { "sysjobhistory", "sysjobs" },
        [SqlStreams.BackupHistory]    = new[] { "backupset", "backupmediafamily", "restorehistory" },
        [SqlStreams.DatabaseMail]     = new[] { "sysmail_log" },
        [SqlStreams.SsisLog]          = new[] { "sysssislog" },
    };

    private static async Task CheckMsdbAsync(ISqlQueryRunner runner, SqlStream stream, SqlProbeResult result, CancellationToken ct)
    {
        if (!MsdbTables.TryGetValue(stream.Id, out var tables)) { result.Streams.Add(new SqlProbeStream(stream.Id, SqlProbeState.Unknown, "no check is defined for this stream")); return; }
        foreach (var table in tables)
        {
            try
            {
                // At most one row is read and then discarded. Only whether the read succeeds
                // matters.
                await runner.QueryAsync(new SqlQuery(TableQuery(table), "SELECT TOP (1) 1 AS Probe FROM msdb.dbo." + table, null, 1), ct)
                    .ConfigureAwait(false);
            }
            // Permission is decided by what comes back, not by sys.fn_my_permissions.
            catch (SourceException ex) when (ex.Kind == SourceErrorKind.AccessDenied)
            { result.Streams.Add(new SqlProbeStream(stream.Id, SqlProbeState.Denied, $"cannot read msdb.dbo.{table}.", $"SELECT on msdb.dbo.{table}")); return; }
            catch (SourceException ex) when (ex.Kind == SourceErrorKind.NotFound)
            { result.Streams.Add(new SqlProbeStream(stream.Id, SqlProbeState.Skipped, $"msdb.dbo.{table} does not exist on this server")); return; }
            // A timeout or another error is not a denial.
            catch (SourceException ex) when (ex.Kind is SourceErrorKind.Other or SourceErrorKind.Timeout)
            { result.Streams.Add(new SqlProbeStream(stream.Id, SqlProbeState.Error, ex.Message)); return; }
        }
        // Reached only when every table read succeeded. A SourceException of another kind, such as
        // Unreachable, or any other exception, escapes to RunAsync.
        result.Streams.Add(new SqlProbeStream(stream.Id, SqlProbeState.Available, "can read the msdb tables it needs"));
    }

    // CONTROL SERVER implies every server permission. Null means the permissions could not be
    // read; a name is then reported as not held.
    private static bool Has(HashSet<string>? perms, params string[] names)
        => perms != null && (perms.Contains("CONTROL SERVER") || names.Any(perms.Contains));
}
