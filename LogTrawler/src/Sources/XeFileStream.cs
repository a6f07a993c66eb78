namespace LogTrawler.Sources;

// ============================================================================
// XeFileStream — a stream of SQL Server events in an Extended Events *.xel file.
//
// system_health and AlwaysOn_health write files named <session>_*.xel, so the
// folder is read off the session's running event_file target rather than
// assumed, falling back to the error log's folder. fn_xe_file_target_read_file
// returns the events with file_name and file_offset attached, which is exactly
// a checkpoint: on a later cycle everything up to that offset has been read
// and the rest is new.
// ============================================================================

internal sealed class XeFileStream(bool alwaysOn) : BlockFileStream
{
    /// <summary>
    /// Query names that identify these statements apart from their SQL text.
    /// </summary>
    internal const string PathQuery = "Xe.Path";
    internal const string ReadQuery = "Xe.Read";
    private const string PathSql = """

        SELECT TOP (1) CAST(t.target_data AS xml).value(N'(EventFileTarget/File/@name)[1]', N'nvarchar(260)') AS file_name
        FROM sys.dm_xe_session_targets AS t
        JOIN sys.dm_xe_sessions AS s ON s.address = t.event_session_address
        WHERE s.name = @session AND t.target_name = N'event_file'
        """;

    private readonly bool _alwaysOn = alwaysOn;
    private readonly string _session = alwaysOn ? "AlwaysOn_health" : "system_health";
    /// <summary>
    /// The AlwaysOn session gets no event filter and returns every event; system_health is limited
    /// to the list below.
    /// </summary>
    private readonly string[] _events = alwaysOn ? [] : SystemHealthEvents;

    public override SqlStreams Id => _alwaysOn ? SqlStreams.AlwaysOnHealth : SqlStreams.SystemHealth;
    protected override string FileColumn => "file_name";
    protected override string OffsetColumn => "file_offset";

    /// <summary>
    /// The permission text depends on the major version: below 16 it names VIEW SERVER STATE and
    /// warns about CONTROL SERVER, from 16 on it names VIEW SERVER PERFORMANCE STATE.
    /// </summary>
    public override string RequiredPermission(SqlServerInfo info)
        => info.Major < 16
            ? "VIEW SERVER STATE on the server (sys.fn_xe_file_target_read_file, sys.dm_xe_sessions); on SQL Server 2012 and 2014 this function may need CONTROL SERVER"
            : "VIEW SERVER PERFORMANCE STATE (or VIEW SERVER STATE) on the server (sys.fn_xe_file_target_read_file, sys.dm_xe_sessions)";

    /// <summary>
    /// The AlwaysOn stream is unavailable without HADR; any other case defers to the base rule.
    /// </summary>
    public override string? UnavailableReason(SqlServerInfo info, SqlServerSettings settings)
        => _alwaysOn && !info.IsHadrEnabled
            ? "Always On availability groups are not enabled on this instance"
            : base.UnavailableReason(info, settings);

    protected override async Task<string> ResolvePatternAsync(SqlStreamContext ctx, CancellationToken ct)
    {
        // The folder the session's event_file target is writing to; failing that, the
        // folder the error log lives in.
        var dir = DirectoryOf((await ctx.QueryAsync(new SqlQuery(PathQuery, PathSql,
            SqlQuery.P(("session", _session)), MaxRows: 0), ct)).FirstOrDefault()?.Str("file_name"))
                  ?? DirectoryOf(ctx.Info.ErrorLogFileName);
        // Both lookups came back without a folder, so the stream is skipped rather than reading
        // with a bare file pattern.
        if (dir is null)
            throw new SqlStreamSkippedException(
                $"The {_session} session has no running event_file target and the Log folder is unknown.");
        // The wildcard picks up every rollover file of the session, e.g. "system_health*.xel".
        return Combine(dir, $"{_session}*.xel");
    }

    protected override SqlQuery BuildQuery(SqlStreamContext ctx, string pattern, string? file, long? offset, int maxRows)
    {
        // Event names are written straight into the SQL; they come only from the constant list in
        // this class.
        var events = _events.Length == 0
            ? ""
            : $" WHERE object_name IN ({string.Join(", ", _events.Select(e => "N'" + e + "'"))})";
        // With no position the function is given NULLs and reads every matching file from the
        // start; with one it resumes after that file and offset.
        var readParameters = file is null ? "NULL, NULL" : "@file, @offset";
        // A file with no offset resumes from offset 0.
        offset ??= 0;

        var sql = $"SELECT object_name, event_data, file_name, file_offset FROM sys.fn_xe_file_target_read_file(@pattern, NULL, {readParameters}){events}";
        IReadOnlyDictionary<string, object?> parameters = file is null
            ? SqlQuery.P(("pattern", pattern))
            : SqlQuery.P(("pattern", pattern), ("file", file!), ("offset", offset));

        return new SqlQuery(ReadQuery, sql, parameters, maxRows);
    }

    /// <summary>
    /// Rows at the same offset are told apart by their whole event XML, so two identical payloads
    /// at one offset share a key part.
    /// </summary>
    protected override string Identity(SqlRow row)
        => row.Str("event_data") ?? "";

    protected override LogRecord? MapRow(SqlStreamContext ctx, SqlRow row, string keyPart, out DateTime? eventUtc)
    {
        var payload = row.Str("event_data");
        var evt = XeEvent.TryParse(payload);
        if (evt is null)
        {
            // An unreadable event is stored raw rather than dropped.
            eventUtc = null;
            var name = row.Str("object_name") ?? "event";
            // Stamped with the collector's current time because the event's own time could not be
            // read; eventUtc stays null so this row does not move the newest-event mark.
            return ctx.Record(Name, ctx.NowUtc, LogSeverity.Information, $"{name} (the event XML could not be read)",
                payload ?? "", keyPart);
        }

        // A parsed event whose time is DateTime.MinValue is treated as having no time.
        eventUtc = evt.TimeUtc == DateTime.MinValue ? null : evt.TimeUtc;
        return XeEventMapper.Map(ctx, Name, _session, evt, payload, keyPart);
    }

    /// <summary>
    /// On a first read the usual cause of failure is that no file matches the pattern, so the
    /// stream is skipped with this reason.
    /// </summary>
    protected override string? SkipReasonOnFirstReadFailure(SourceException ex, string pattern)
        => $"No {_session} event files were found at {pattern} (the session may be stopped or write to another folder)";

    /// <summary>
    /// Only these events are read from system_health; any other event the session writes is
    /// filtered out in the query.
    /// </summary>
    private static readonly string[] SystemHealthEvents =
    [
        // The ones an analyst acts on.
        "xml_deadlock_report", "database_xml_deadlock_report", "error_reported", "wait_info",
        "wait_info_external", "scheduler_monitor_non_yielding_ring_buffer_recorded",
        "scheduler_monitor_non_yielding_iocp_ring_buffer_recorded",
        "scheduler_monitor_non_yielding_rm_ring_buffer_recorded",
        "scheduler_monitor_stalled_dispatcher_ring_buffer_recorded",
        "scheduler_monitor_system_health_ring_buffer_recorded",
        "memory_broker_ring_buffer_recorded", "memory_node_oom_ring_buffer_recorded",
        "connectivity_ring_buffer_recorded", "security_error_ring_buffer_recorded",
        "sp_server_diagnostics_component_result", "clr_virtual_alloc_failure", "clr_allocation_failure"
    ];
}
