using System.Globalization;
using System.Text.RegularExpressions;

namespace LogTrawler.Sources;

// ============================================================================
// SqlLogParsing — pure parsing for SQL Server error-log and agent-log text.
//
// Everything here is deliberately side-effect free and connection-free: error
// log severity interpretation, the agent severity marks, and the two log-entry
// parsers. Keeping them pure is what makes them testable without standing up a
// database.
// ============================================================================

public static class SqlLogParsing
{
    // --- error log ------------------------------------------------------------------------

    /// <summary>
    /// Anything closer together than this and from the same process is read as one operation:
    /// an <c>Error: N, Severity: S</c> line and the message that follows it are paired only
    /// when they fall inside this window.
    /// </summary>
    private static readonly TimeSpan CarryWindow = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A line that starts a new log entry in the classic ERRORLOG text. Entries are prefixed
    /// with a stamp carrying fractional seconds, and continuation lines never are — which is
    /// what makes folding them into one entry possible at all.
    /// </summary>
    public static readonly Regex ErrorLogLineStart = new(
        @"^\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}\.\d{2,3}\s",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A line that starts a new entry in the classic SQLAGENT.OUT text. Every entry begins
    /// <c>&lt;date&gt; - &lt;mark&gt; …</c>, and lines that do not carry this prefix are
    /// continuations of the entry above them.
    /// </summary>
    public static readonly Regex AgentLogLineStart = new(
        @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\s+-\s+\S",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // ERRORLOG: "2024-05-01 12:00:00.12 spid51   message". The process column is the first
    // whitespace-free token after the timestamp.
    private static readonly Regex ErrorLogEntry = new(
        @"^(?<ts>\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(?:\.\d+)?)\s+(?<proc>\S+)(?:\s+(?<msg>.*))?$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    // SQLAGENT.OUT: "2024-05-01 12:00:00 - ! [298] SQLServerAgent terminated (normally)".
    // The "[num] " prefix is optional — not every agent line carries the source id.
    private static readonly Regex AgentEntry = new(
        @"^(?<ts>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\s+-\s+(?<mark>\S)\s+(?:\[(?<id>\d+)\]\s*)?(?<msg>.*)$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    // An agent message that carries its own id in front of the text.
    private static readonly Regex AgentIdPrefix = new(
        @"^\s*\[(?<id>\d+)\]\s*(?<msg>.*)$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    // The "Error: N, Severity: S, State: T" description line.
    private static readonly Regex ErrorLine = new(
        @"^\s*Error:\s*(?<n>\d+),\s*Severity:\s*(?<s>\d+),\s*State:\s*(?<st>\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Routine startup and operational chatter that would otherwise match the warning/error
    // patterns below; it is kept at Information.
    private static readonly Regex Noisy = new(
        @"^\s*(Starting up database|Recovery (of database|is complete|completed)|Server process ID is|System Manufacturer|System Model|Authentication mode is|Logging SQL Server messages in file|Registry startup parameters|Command Line Startup Parameters|SQL Server detected \d+ sockets|Setting database option|Resource governor reconfiguration|FILESTREAM:|Service Broker manager has started|The error log has been reinitialized|Clearing tempdb database|Default collation|UTC adjustment|\(c\)|All rights reserved|Server is listening on|Server local connection provider is ready|Using (conventional|locked) memory|Node configuration|Software Usage Metrics|CLR version|Database .* is (now )?(online|starting|recovering)|Parallel redo|SQL Trace ID|The SQL Server Network Interface|Dedicated admin connection support|SQL Server is now ready|Large Page|Microsoft SQL Server \d|Copyright|Using dynamic lock allocation|Perfmon counters|Common language runtime|Machine Learning Services|Polybase|Query Store|Starting up|Date format|Server name is|Detected \d+ MB of RAM|Initializing)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Checked after the noise filter and before the error and warning patterns, so a crash line
    /// that also says "failed" still reads as Critical.
    /// </summary>
    private static readonly Regex CriticalText = new(
        @"fatal exception|SQL Server is terminating|BEGIN STACK DUMP|Stack Dump being sent|terminating this process",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Checked only after CriticalText, so an I/O error or corruption message outranks the generic
    /// failure words in WarningText.
    /// </summary>
    private static readonly Regex ErrorText = new(
        @"I/O error|consistency-based|operating system error|corrupt|Assertion|Access violation|Non-yielding Scheduler",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The weakest of the three text patterns and checked last; \b keeps "failed" from matching
    /// inside a longer word.
    /// </summary>
    private static readonly Regex WarningText = new(
        @"\bfailed\b|\bfailure\b|could not|cannot|unable to|timed out|timeout|deadlock|paged out|longer than \d+ seconds|insufficient|low (disk|memory)|out of memory|\bdenied\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps a SQL Server message severity to a log level. 17 and above mean the server itself hit
    /// a problem; 20 and above are fatal enough to take the connection (or the instance) down.
    /// </summary>
    public static LogSeverity FromSqlSeverity(int severity)
        => severity >= 20 ? LogSeverity.Critical
         : severity >= 17 ? LogSeverity.Error
         : severity >= 11 ? LogSeverity.Warning
         : LogSeverity.Information;

    /// <summary>
    /// Interprets one error-log entry. Returns what it read (the error number when the text carried
    /// one) and, for an <c>Error: N, Severity: S</c> line, a new carry to pass to the next call so
    /// the message that follows from the same process can be given that error's number and severity.
    /// </summary>
    public static SqlErrInterpretation Interpret(DateTime localTime, string proc, string text, SqlErrCarry? carry)
    {
        // A carry only counts within two seconds either way of the current entry; an older one is
        // dropped before anything else so a stale severity never colours an unrelated message.
        // With a carry at 12:00:00.50, an entry at 12:00:03.00 is 2.5 s later and clears it.
        if (carry is not null &&
            (localTime.Ticks - carry.Ticks > CarryWindow.Ticks || localTime.Ticks < carry.Ticks - CarryWindow.Ticks))
            carry = null;

        // An "Error: N, Severity: S" line always starts a fresh carry, replacing any previous one
        // even from another process.
        var m = ErrorLine.Match(text);
        if (m.Success)
        {
            // \d+ lets through digit runs too long for long or int; Parse then throws rather than
            // returning a level.
            var num = long.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture);
            var sev = int.Parse(m.Groups["s"].Value, CultureInfo.InvariantCulture);
            return new SqlErrInterpretation(FromSqlSeverity(sev), num,
                new SqlErrCarry { Num = num, Sev = sev, Proc = proc, Ticks = localTime.Ticks });
        }

        // The line after an Error line takes that error's number and severity only when it comes
        // from the same process, compared case-insensitively. The carry is consumed here, because
        // null is returned as the new carry.
        if (carry is not null && string.Equals(carry.Proc, proc, StringComparison.OrdinalIgnoreCase))
            return new SqlErrInterpretation(FromSqlSeverity(carry.Sev), carry.Num, null);

        // An unrelated line passes the existing carry along, so a line from another process
        // between the pair does not break it.
        return new SqlErrInterpretation(ClassifyText(text), null, carry);
    }

    /// <summary>
    /// Order matters: noise is ruled out first, then the most severe match wins. Empty or
    /// whitespace-only text is Information.
    /// </summary>
    public static LogSeverity ClassifyText(string text)
    {
        // Startup chatter is tested first so wording such as "Recovery is complete" never reaches
        // the warning patterns.
        if (string.IsNullOrWhiteSpace(text) || Noisy.IsMatch(text)) return LogSeverity.Information;
        if (CriticalText.IsMatch(text)) return LogSeverity.Critical;
        if (ErrorText.IsMatch(text)) return LogSeverity.Error;
        if (WarningText.IsMatch(text)) return LogSeverity.Warning;
        return LogSeverity.Information;
    }

    /// <summary>
    /// Parses one assembled ERRORLOG entry (a header plus its continuation lines) into a
    /// <see cref="ParsedEntry"/>. <paramref name="entry"/> may span several lines, and the
    /// trailing detail is kept in the message.
    /// </summary>
    public static ParsedEntry ParseErrorLogEntry(string entry, bool assumeUtc, ref SqlErrCarry? carry)
    {
        // Leading whitespace is trimmed so the ^-anchored pattern still matches an entry assembled
        // with indentation.
        var m = ErrorLogEntry.Match(entry.TrimStart());
        if (!m.Success)
        {
            // Text without an error-log header still yields an entry, tagged with this provider.
            var fallback = LogNormalizer.ParseGeneric(entry, assumeUtc);
            fallback.Provider = "SqlErrorLog";
            return fallback;
        }

        var tsText = m.Groups["ts"].Value;
        var proc = m.Groups["proc"].Value;
        // With Singleline the message captures every continuation line; a header with no message
        // gives an empty string.
        var text = m.Groups["msg"].Success ? m.Groups["msg"].Value.TrimEnd() : "";

        // ts is the stored timestamp and honours assumeUtc. The local value below is used only to
        // measure the carry window.
        var ts = LogNormalizer.ParseTimestamp(tsText, assumeUtc);
        // Error-log timestamps are always server-local; interpreting them never needs assumeUtc.
        var local = DateTime.TryParse(tsText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : DateTime.MinValue;

        // The caller's carry is replaced by whatever this entry leaves, so entries must be passed
        // in log order for pairing to work.
        var interpreted = Interpret(local, proc, text, carry);
        carry = interpreted.Carry;

        return new ParsedEntry(ts, interpreted.Level, text, "SqlErrorLog", interpreted.EventId, proc);
    }

    // --- SQL Agent log --------------------------------------------------------------------

    /// <summary>
    /// SQL Agent marks severity in the entry rather than writing an Error/Severity pair:
    /// <c>!</c> is an error, <c>+</c> a warning. Anything else is informational.
    /// </summary>
    public static LogSeverity AgentLevelFromMark(char mark) => mark switch
    {
        '!' => LogSeverity.Error,
        '+' => LogSeverity.Warning,
        _ => LogSeverity.Information,
    };

    /// <summary>Numeric severity code: 1 error, 2 warning, anything else information.</summary>
    public static LogSeverity AgentLevelFromCode(int code) => code switch
    {
        1 => LogSeverity.Error,
        2 => LogSeverity.Warning,
        _ => LogSeverity.Information,
    };

    /// <summary>
    /// Splits a leading <c>[num]</c> source id off an agent message. Returns the id (if any) and
    /// the rest of the text, so the id is not left sitting in front of the message.
    /// </summary>
    public static (long? Id, string Text) SplitAgentId(string? text)
    {
        // A null message is treated as empty, which gives back no id and empty text.
        var m = AgentIdPrefix.Match(text ?? "");
        // NumberStyles.None accepts digits only; an id too large for long fails TryParse and the
        // whole text, brackets included, is returned unchanged.
        if (m.Success && long.TryParse(m.Groups["id"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            return (id, m.Groups["msg"].Value.TrimEnd());
        return (null, (text ?? "").TrimEnd());
    }

    /// <summary>
    /// Parses one assembled SQLAGENT.OUT entry. A mark other than <c>!</c> or <c>+</c> is
    /// treated as information.
    /// </summary>
    public static ParsedEntry ParseAgentLogEntry(string entry, bool assumeUtc)
    {
        // A non-matching entry falls back to generic parsing, as the error-log parser does.
        var m = AgentEntry.Match(entry.TrimStart());
        if (!m.Success)
        {
            var fallback = LogNormalizer.ParseGeneric(entry, assumeUtc);
            fallback.Provider = "SqlAgentLog";
            return fallback;
        }

        // An id that overflows long is dropped to null and the message is still kept.
        long? id = m.Groups["id"].Success && long.TryParse(m.Groups["id"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var v)
            ? v : null;
        // The mark group is a single \S, so index 0 always exists when the match succeeded.
        var mark = m.Groups["mark"].Value[0];
        var ts = LogNormalizer.ParseTimestamp(m.Groups["ts"].Value, assumeUtc);

        return new ParsedEntry(
            TimeUtc: ts,
            Level: AgentLevelFromMark(mark),
            Message: m.Groups["msg"].Value.TrimEnd(),
            Provider: "SqlAgentLog",
            EventId: id,
            Channel: null);
    }
}
