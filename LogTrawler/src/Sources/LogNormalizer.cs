using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LogTrawler.Sources
{
    /// <summary>One normalized log entry.</summary>
    public record struct ParsedEntry(
        DateTime? TimeUtc,
        LogSeverity Level,
        string Message,
        string? Provider = null,
        long? EventId = null,
        string? Channel = null);

    /// <summary>Per-format parsing. Pure: no logging-system, config, or UI dependencies.</summary>
    public static class LogNormalizer
    {
        // ---- level helpers ----

        /// <summary>
        /// Maps an event record Level byte
        /// (LogAlways=0, Critical=1, Error=2, Warning=3, Informational=4, Verbose=5).
        /// Keywords: the audit-failure (0x8010_0000_0000_0000) / audit-success
        /// (0x8020_0000_0000_0000) bits override the level → Warning / Information respectively.
        /// </summary>
        public static LogSeverity FromEventLevel(int? level, long? keywords = default)
        {
            if (keywords is long k)
            {
                // The full two-bit mask is compared, so both the high bit and the audit bit must
                // be set; audit failure is tested first and wins if both audit bits are present.
                if ((k & unchecked((long)0x8010_0000_0000_0000UL)) == unchecked((long)0x8010_0000_0000_0000UL)) return LogSeverity.Warning;      // AuditFailure
                if ((k & unchecked((long)0x8020_0000_0000_0000UL)) == unchecked((long)0x8020_0000_0000_0000UL)) return LogSeverity.Information;   // AuditSuccess
            }
            return level switch
            {
                1 => LogSeverity.Critical,    // Critical
                2 => LogSeverity.Error,       // Error
                3 => LogSeverity.Warning,     // Warning
                4 => LogSeverity.Information, // Informational
                5 => LogSeverity.Trace,       // Verbose
                0 => LogSeverity.Information, // LogAlways
                _ => LogSeverity.Unknown
            };
        }

        /// <summary>Level words from mainstream logging formats, ASP.NET ("warn"), Serilog/NLog ("inf", "wrn", "ftl", "trc"), syslog words ("notice", "emerg"). Case-insensitive, invariant. Anything else -> Unknown.</summary>
        public static LogSeverity ParseLevel(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return LogSeverity.Unknown;
            return text.Trim().ToLowerInvariant() switch
            {
                "trace" or "finer" or "trc" or "vrb" or "verbose" or "finest"
                    => LogSeverity.Trace,
                "debug" or "dbg" or "dbug" or "fine"
                    => LogSeverity.Debug,
                "inf" or "info" or "information" or "success" or "notice"
                    => LogSeverity.Information,
                "warn" or "warning" or "wrn"
                    => LogSeverity.Warning,
                "error" or "err" or "failure" or "severe" or "fail"
                    => LogSeverity.Error,
                "critical" or "crit" or "fatal" or "ftl" or "alert" or "emergency" or "emerg"
                    => LogSeverity.Critical,
                _ => LogSeverity.Unknown
            };
        }

        /// <summary>
        /// Invariant DateTimeOffset parse with optional assume-UTC for naive timestamps
        /// (no zone designator present). Returns UTC. Null when unparseable.
        /// </summary>
        public static DateTime? ParseTimestamp(string? text, bool assumeUtc)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Every comma is replaced, not just the fractional separator, so a timestamp written
            // with commas elsewhere may no longer parse and returns null.
            var t = text.Trim().Replace(',', '.'); // "2024-01-01 10:00:00,123" (log4j style) -> invariant decimal point

            // AssumeLocal makes a naive timestamp take the machine's time zone; an explicit offset
            // in the text overrides either style.
            DateTimeStyles styles = assumeUtc ? DateTimeStyles.AssumeUniversal : DateTimeStyles.AssumeLocal;
            if (DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, styles, out var dto))
                return dto.UtcDateTime;

            return null;
        }

        // ------------------------------------------------------------------
        // Format parsers
        // ------------------------------------------------------------------

        static readonly Regex LeadingTimestamp = new(
            @"^\s*[\[\(]?(?<ts>\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}:\d{2}(?:[.,]\d+)?(?:\s?(?:Z|[+-]\d{2}:?\d{2}))?)[\]\)]?",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        static readonly Regex LevelToken = new(
            @"\[(?<b>[A-Za-z]{3,11})\]|\b(?<u>TRACE|VERBOSE|DEBUG|INFORMATION|INFO|WARNING|WARN|ERROR|FATAL|CRITICAL|TRC|VRB|DBG|INF|WRN|ERR|FTL)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Best-effort generic text-log parse: finds an ISO-8601-like leading timestamp, scans
        /// the first 120 chars of the first line for a level word (bracketed or uppercase token).
        /// The whole entry is the message — multi-line continuations (stack traces) ride along untouched.
        /// </summary>
        public static ParsedEntry ParseGeneric(string entry, bool assumeUtc)
        {
            DateTime? ts = null;

            var newlineAt = entry.IndexOf('\n');
            var head = newlineAt < 0 ? entry : entry.Substring(0, newlineAt);
            var msg = head;

            var m = LeadingTimestamp.Match(head);
            if (m.Success)
            {
                ts = ParseTimestamp(m.Groups["ts"].Value, assumeUtc);
                // The message cut skips the timestamp and any closing bracket, so the level search
                // starts right after it.
                msg = head.Substring(m.Length);
            }

            var level = LogSeverity.Unknown;
            // Only the first 120 characters of the first line are searched, so a level word later
            // in a long message is ignored.
            var window = msg.Length > 120 ? msg.Substring(0, 120) : msg;
            foreach (Match lm in LevelToken.Matches(window))
            {
                var lvl = ParseLevel(lm.Groups["b"].Success ? lm.Groups["b"].Value : lm.Groups["u"].Value);
                // The first token that maps to a known severity wins; bracketed words such as
                // [main] return Unknown and are skipped.
                if (lvl != LogSeverity.Unknown) { level = lvl; break; }
            }

            // The returned message is the whole entry including the timestamp, not the trimmed
            // head used for level detection.
            return new ParsedEntry(ts, level, entry.TrimEnd());
        }

        static readonly Regex SerilogLine = new(
            @"^(?<ts>\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}:\d{2}(?:[.,]\d+)?(?:\s?(?:Z|[+-]\d{2}:?\d{2}))?)\s+\[(?<lvl>[A-Za-z]{3,11})\]\s?(?<msg>.*)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Serilog text: "2024-01-15 09:00:01.123 +11:00 [INF] message{newline}exception".
        /// Anything that doesn't match falls through to the generic parser.
        /// </summary>
        public static ParsedEntry ParseSerilogText(string entry, bool assumeUtc)
        {
            var newlineAt = entry.IndexOf('\n');
            // The carriage return is stripped before matching because the regex anchors at $, and
            // a trailing \r would break the match on CRLF files.
            var head = (newlineAt < 0 ? entry : entry.Substring(0, newlineAt)).TrimEnd('\r');
            var m = SerilogLine.Match(head);
            if (!m.Success) return ParseGeneric(entry, assumeUtc);

            var msg = m.Groups["msg"].Value;
            // Continuation lines (typically the exception) are appended after a single newline so
            // multi-line entries stay one message.
            if (newlineAt >= 0) msg += "\n" + entry.Substring(newlineAt + 1).TrimEnd();

            return new ParsedEntry(
                ParseTimestamp(m.Groups["ts"].Value, assumeUtc),
                ParseLevel(m.Groups["lvl"].Value),
                msg.TrimEnd());
        }

        /// <summary>
        /// Serilog CLEF (one JSON object per line): "@t" timestamp, "@l" level,
        /// "@m" pre-rendered message. A missing "@m" is re-rendered from the "@mt" template
        /// by replacing each simple {Name} hole with the corresponding top-level property
        /// (the "{@d}"/"{$d}" destructure hints and ":format"/",alignment" suffixes are stripped).
        /// </summary>
        public static ParsedEntry ParseClef(string line, bool assumeUtc)
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return ParseGeneric(line, assumeUtc);

                DateTime? ts = null;
                if (root.TryGetProperty("@t", out var tEl) && tEl.ValueKind == JsonValueKind.String)
                    ts = ParseTimestamp(tEl.GetString(), assumeUtc);
                else if (root.TryGetProperty("Timestamp", out var tEl2) && tEl2.ValueKind == JsonValueKind.String)
                    ts = ParseTimestamp(tEl2.GetString(), assumeUtc);

                // CLEF omits @l for Information events, so a missing level defaults to Information
                // instead of Unknown.
                var level = LogSeverity.Information;
                if (root.TryGetProperty("@l", out var lEl) && lEl.ValueKind == JsonValueKind.String)
                    level = ParseLevel(lEl.GetString());
                else if (root.TryGetProperty("Level", out var lEl2) && lEl2.ValueKind == JsonValueKind.String)
                    level = ParseLevel(lEl2.GetString());

                string msg;
                if (root.TryGetProperty("@m", out var mEl) && mEl.ValueKind == JsonValueKind.String)
                    msg = mEl.GetString() ?? "";
                else if (root.TryGetProperty("RenderedMessage", out var rEl) && rEl.ValueKind == JsonValueKind.String)
                    msg = rEl.GetString() ?? "";
                else if (root.TryGetProperty("@mt", out var tplEl) && tplEl.ValueKind == JsonValueKind.String)
                    msg = RenderTemplate(tplEl.GetString() ?? "", root);
                else
                    msg = line;

                // The exception text is appended only when non-blank, so an empty @x adds no stray
                // newline.
                if (root.TryGetProperty("@x", out var xEl) && xEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(xEl.GetString()))
                    msg += "\n" + xEl.GetString();

                return new ParsedEntry(ts, level, msg);
            }
            catch (JsonException)
            {
                // A line that is not valid JSON, such as a plain text line in a mixed file, falls
                // back to the generic parser.
                return ParseGeneric(line, assumeUtc);
            }
        }

        static readonly Regex TemplateHole = new(
            @"\{@?\$?(?<name>[A-Za-z0-9_]+)(?:[:,][^}]*)?\}", RegexOptions.Compiled);

        /// <summary>
        /// Best-effort render of a Serilog message template against CLEF's top-level
        /// properties: "{User}" -> "alice". Holes with no matching property are left as-is.
        /// </summary>
        static string RenderTemplate(string template, JsonElement root)
        {
            return TemplateHole.Replace(template, hole =>
            {
                var name = hole.Groups["name"].Value;
                if (!root.TryGetProperty(name, out var el)) return hole.Value;
                // Non-string values use their raw JSON text, so a number renders as 42 and an
                // object as its JSON.
                if (el.ValueKind != JsonValueKind.String) return el.ToString();
                return el.GetString() ?? "";
            });
        }

        /// <summary>
        /// Splits a W3C "#Fields:" directive line ("#Fields: date time c-ip ...") into its
        /// column names. A line without the directive prefix is split as-is.
        /// </summary>
        public static string[] ParseW3cFields(string directiveLine)
        {
            var dir = directiveLine.Trim();
            if (dir.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase)) dir = dir.Substring("#Fields:".Length);
            return dir.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Parses one data row of a W3C extended log, with the column layout given by the
        /// #Fields: directive. The sc-status class sets the level (5xx Error, 4xx Warning,
        /// otherwise Information).
        /// </summary>
        public static ParsedEntry ParseW3cLine(string line, string[] fields)
        {
            // Splitting on single spaces relies on W3C encoding spaces inside fields as '+'; empty
            // columns from double spaces would shift positions.
            string[] values = line.TrimEnd('\r').Split(' ');

            string? field(string name)
            {
                var idx = System.Array.IndexOf(fields, name);
                // "-" is the W3C placeholder for an absent value and is treated as missing.
                return idx >= 0 && idx < values.Length && values[idx] != "-" ? values[idx] : null;
            }

            DateTime? ts = null;
            var date = field("date");
            var time = field("time");
            if (date != null && time != null)
                ts = ParseTimestamp(date + "T" + time + "Z", assumeUtc: true);

            var method = field("cs-method");
            var stem = field("cs-uri-stem");
            var query = field("cs-uri-query");
            var status = field("sc-status");
            var timeTaken = field("time-taken");
            var ip = field("c-ip");

            var level = LogSeverity.Information;
            // NumberStyles.None rejects signs and whitespace; a non-numeric status keeps
            // Information. Example: 503 gives Error, 404 Warning, 302 Information.
            if (status != null && int.TryParse(status, NumberStyles.None, CultureInfo.InvariantCulture, out var code))
                level = code >= 500 ? LogSeverity.Error : code >= 400 ? LogSeverity.Warning : LogSeverity.Information;

            var sb = new StringBuilder();
            if (method != null) sb.Append(method).Append(' ');
            if (stem != null) sb.Append(stem);
            if (query != null) sb.Append('?').Append(query);
            if (status != null) sb.Append(' ').Append(status);
            // time-taken is appended with an "ms" suffix, so 1500 renders as "1500ms".
            if (timeTaken != null) sb.Append(' ').Append(timeTaken).Append("ms");
            if (ip != null) sb.Append(" from ").Append(ip);

            // When none of the known columns are present the raw row becomes the message.
            var msg = sb.Length > 0 ? sb.ToString().Trim() : line.TrimEnd();
            return new ParsedEntry(ts, level, msg);
        }

        // ------------------------------------------------------------------
        // Small helpers
        // ------------------------------------------------------------------

        public static string Truncate(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // The suffix is added after max characters, so the result can be longer than max by
            // the suffix length.
            return text.Length <= max ? text : text.Substring(0, max) + "... [truncated]";
        }

        public static string ShortHash(string text)
        {
            // Only the first 8 hash bytes are kept, giving 16 lowercase hex characters.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 8).ToLowerInvariant();
        }
    }
}
