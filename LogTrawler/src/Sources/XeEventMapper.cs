/*
 * Turns one parsed Extended Events event into a log record. Map lowercases the event name and
 * picks a case in its switch, which sets the severity, message, database and error number. It then
 * passes them, along with the caller's stream, raw XML and key part, to ctx.Record. A null return
 * means the event is dropped. Names with no case of their own get a severity from Classify, which
 * matches substrings of the name, and Short flattens SQL text before it goes into a message.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace LogTrawler.Sources;

/// <summary>
/// Turns one Extended Events event (<see cref="XeEvent"/>) into a log record: its severity, message, database and error number.
///
/// Two details that are easy to mistake for bugs:
/// - wait_info fires twice per long wait (opcode Begin when it starts, End when it finishes), so
///   a Begin row would double-count every wait.
/// - sp_server_diagnostics_component_result fires repeatedly for as long as a component's state
///   persists; 'clean' and 'unknown' rows are skipped.
/// </summary>
internal static class XeEventMapper
{
    /// <summary>
    /// Returns either null, for a skipped row, or whatever ctx.Record builds, so callers must
    /// handle both.
    /// </summary>
    public static LogRecord? Map(SqlStreamContext ctx, string stream, string session,
        XeEvent ev, string rawXml, string keyPart)
    {
        var name = ev.Name;
        // An event without a timestamp is pinned to NowUtc so it stays in the poll window.
        var time = ev.TimeUtc == DateTime.MinValue ? ctx.NowUtc : ev.TimeUtc;
        string message;
        var raw = rawXml;
        var severity = LogSeverity.Information;
        long? errorNumber = null;
        // database_name wins over database_id, and an empty string counts as absent. Only
        // database_id 7 gives "db 7", and neither gives null. The availability cases below replace
        // this value with the group name.
        var database = ev.Action("database_name") is { Length: > 0 } dbName ? dbName
            : ev.Action("database_id") is { Length: > 0 } dbId ? "db " + dbId : null;

        switch (name.ToLowerInvariant())
        {
            case "xml_deadlock_report":
            case "database_xml_deadlock_report":
            {
                var graph = DeadlockSummary.Find(ev);
                message = graph == null
                    ? "Deadlock (no graph in the event)" : DeadlockSummary.Build(graph);
                // Keep the graph rather than the (much heavier) wrapper event.
                if (graph != null) raw = graph.ToString(SaveOptions.DisableFormatting);
                severity = LogSeverity.Error;
                // 1205 is SQL Server's deadlock error number. It is set even when no graph was
                // found.
                errorNumber = 1205;
                break;
            }
            case "error_reported":
            {
                var number = ev.Long("error_number");
                // A missing severity becomes 0 before it goes to SqlLogParsing.FromSqlSeverity.
                var sev = (int)(ev.Long("severity") ?? 0);
                severity = SqlLogParsing.FromSqlSeverity(sev);
                errorNumber = number;
                message = $"Error {number} (severity {sev}, state {ev.Value("state")}): " +
                          (ev.Value("message") ?? "").Trim();
                break;
            }
            case "wait_info":
            case "wait_info_external":
            {
                // Begin would count every wait twice; only the End carries the duration.
                if (string.Equals(ev.Text("opcode"), "Begin", StringComparison.OrdinalIgnoreCase))
                    return null;
                severity = LogSeverity.Warning;
                var sql = ev.Action("sql_text")?.Trim();
                // Missing duration fields print as blanks. The SQL text is flattened and cut to
                // 200 characters by Short.
                message = $"Long wait {ev.Text("wait_type")}: {ev.Long("duration")} ms " +
                          $"(max {ev.Long("max_duration")} ms, " +
                          $"signal {ev.Long("signal_duration")} ms), " +
                          $"session {ev.Action("session_id")}" +
                          (string.IsNullOrEmpty(sql) ? "" : ": " + Short(sql!, 200));
                break;
            }
            case "sp_server_diagnostics_component_result":
            {
                var state = ev.Text("state")?.ToLowerInvariant();
                // The state is lowercased first, so "CLEAN" is skipped too. Any kept state other
                // than "error", such as "warning", becomes Warning.
                if (state is null or "clean" or "unknown") return null;
                severity = state == "error" ? LogSeverity.Error : LogSeverity.Warning;
                message = $"Server diagnostics: component {ev.Text("component")} is {state}";
                break;
            }
            case "availability_replica_state_change":
            {
                var current = ev.Text("current_state") ?? "?";
                // These are substring tests, so "RESOLVING_NORMAL" or "PENDING_FAILOVER" gives
                // Warning.
                severity = current.Contains("RESOLVING", StringComparison.OrdinalIgnoreCase)
                           || current.Contains("NOT_AVAILABLE", StringComparison.OrdinalIgnoreCase)
                           || current.Contains("PENDING", StringComparison.OrdinalIgnoreCase)
                    ? LogSeverity.Warning : LogSeverity.Information;
                message = $"Availability replica '{ev.Text("availability_replica_name")}' of " +
                          $"group '{ev.Text("availability_group_name")}': " +
                          $"{ev.Text("previous_state")} -> {current}";
                // The group name replaces the database found from the actions, even when the group
                // name is null.
                database = ev.Text("availability_group_name");
                break;
            }
            case "availability_group_lease_expired":
                severity = LogSeverity.Error;
                message = "Availability group lease expired for " +
                          $"'{ev.Text("availability_group_name")}': the primary lost its " +
                          "lease with the cluster. " + ev.Summarize(6);
                database = ev.Text("availability_group_name");
                break;
            case "availability_replica_manager_state_change":
            {
                var current = ev.Text("current_state") ?? "?";
                // For example, "OFFLINE" gives Warning, while "ONLINE" stays Information.
                severity = current.Contains("FAIL", StringComparison.OrdinalIgnoreCase)
                           || current.Contains("OFFLINE", StringComparison.OrdinalIgnoreCase)
                    ? LogSeverity.Warning : LogSeverity.Information;
                message = $"Availability replica manager state changed to {current}";
                break;
            }
            default:
            {
                // When Summarize returns nothing, the message is only the event name.
                var detail = ev.Summarize(8);
                severity = Classify(name);
                message = string.IsNullOrEmpty(detail) ? name : name + ": " + detail;
                break;
            }
        }

        // Time is the event's own timestamp, or NowUtc when the event had none.
        return ctx.Record(stream, time, severity, message, raw, keyPart, database, errorNumber);
    }

    /// <summary>
    /// Default severity by event name, for events without a dedicated mapping above.
    /// </summary>
    private static LogSeverity Classify(string name)
    {
        var n = name.ToLowerInvariant();
        // The error-level substrings are checked before the warning ones, so a name matching both
        // lists is an Error.
        if (n.Contains("non_yield") || n.Contains("stalled_dispatcher") || n.Contains("oom")
            || n.Contains("clr_virtual_alloc") || n.Contains("clr_allocation"))
            return LogSeverity.Error;
        // && binds tighter than ||, so "failover" only cancels the "fail" test.
        // "failover_completed" falls through to Information, but "failover_error" is still a
        // Warning through "error".
        if (n.StartsWith("connectivity_") || n.StartsWith("security_error") || n.Contains("fail")
            && !n.Contains("failover") || n.Contains("error") || n.Contains("expired")
            || n.Contains("fault") || n.Contains("disconnect") || n.Contains("offline")
            || n.Contains("suspend") || n.Contains("blocked"))
            return LogSeverity.Warning;
        return LogSeverity.Information;
    }

    private static string Short(string text, int max)
    {
        // Every run of whitespace, newlines included, becomes one space. Only text longer than max
        // is cut, and adding "..." makes the result max+3 characters.
        var oneLine = Regex.Replace(text, @"\s+", " ");
        return oneLine.Length <= max ? oneLine : oneLine[..max] + "...";
    }
}
