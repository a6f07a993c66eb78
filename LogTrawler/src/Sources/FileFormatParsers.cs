using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LogTrawler.Sources;

/// <summary>Additional built-in formats and the pattern/JSON-field machinery. These are things a Windows DBA with
/// logs keeps hitting: NLog, log4net, generic JSON, custom-pattern apps, IIS W3C, firewall logs, RFC 3164/5424
/// syslog, CSV performance-counter dumps.</summary>
public static class FileFormatParsers
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    // ---------- Format detection helpers ----------

    /// <summary>True when the line starts a new entry in the named pattern format (rest are continuation lines).</summary>
    public static readonly Regex NLogLineStart = new(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(?:\.\d+)?\|", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex Log4NetLineStart = new(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}[,.]\d{3}\s", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex SsrsLineStart = new(@"^[^!\s]+![^!]*![^!]*!\d{2}/\d{2}/\d{4}-\d{2}:\d{2}:\d{2}::", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex SsasLineStart = new(@"^\(\d{1,2}/\d{1,2}/\d{4} \d{1,2}:\d{2}:\d{2}(?: [AP]M)?\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex SetupLineStart = new(@"^\(\d{2}\) \d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} ", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Compiles a user-supplied pattern, or null if it is empty/invalid — never throws.</summary>
    public static Regex? CompilePattern(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return null;
        try { return new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout); }
        catch (ArgumentException) { return null; }
    }

    // ---------- Common value parsing ----------

    private static readonly Regex TooManyFractionDigits = new(@"(\.\d{7})\d+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly string[] CommonFormats =
    {
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss,FFF",
        "yyyy/MM/dd HH:mm:ss.FFFFFFF", "MM/dd/yyyy HH:mm:ss", "M/d/yyyy h:mm:ss tt", "M/d/yyyy H:mm:ss",
        "MM/dd/yy HH:mm:ss", "dd.MM.yyyy HH:mm:ss", "MM/dd/yyyy-HH:mm:ss",
        "dd/MMM/yyyy:HH:mm:ss zzz", "yyyyMMddTHHmmss", "yyyyMMdd HHmmss", "ddd MMM dd HH:mm:ss yyyy",
        "ddd MMM dd HH:mm:ss.ffffff yyyy",
    };

    /// <summary>Parses a timestamp given an explicit format, falling back to the library's formats. Epoch numbers
    /// (seconds, milliseconds) are accepted too.</summary>
    public static DateTime? ParseTime(string text, bool assumeUtc, string? format = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // .NET's custom formats cap fractional seconds at 7 digits, so trim the extra digits before parsing.
        var s = TooManyFractionDigits.Replace(text.Trim(), "$1");
        var style = (assumeUtc ? DateTimeStyles.AssumeUniversal : DateTimeStyles.AssumeLocal) | DateTimeStyles.AllowWhiteSpaces;
        if (!string.IsNullOrWhiteSpace(format) &&
            DateTimeOffset.TryParseExact(s, format.Trim(), CultureInfo.InvariantCulture, style, out var custom))
            return custom.UtcDateTime;

        if (LogNormalizer.ParseTimestamp(s, assumeUtc) is DateTime d) return d;
        if (DateTimeOffset.TryParseExact(s, CommonFormats, CultureInfo.InvariantCulture, style, out var dto))
            return dto.UtcDateTime;

        // Epoch seconds or milliseconds as a bare number.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var epoch) && epoch > 0)
        {
            if (epoch is > 978_307_200 and < 4_102_444_800) return DateTime.UnixEpoch.AddTicks((long)(epoch * TimeSpan.TicksPerSecond)); // seconds
            if (epoch is > 978_307_200_000 and < 4_102_444_800_000) return DateTime.UnixEpoch.AddTicks((long)(epoch * TimeSpan.TicksPerMillisecond)); // ms
        }
        return null;
    }

    /// <summary>Maps textual or numeric severity values (Serilog/NLog/log4j/Logback words, Bunyan/Pino numbers) onto LogSeverity.</summary>
    public static LogSeverity ParseLevelValue(string? text)
    {
        var word = LogNormalizer.ParseLevel(text);
        if (word != LogSeverity.Unknown || text is null) return word;

        var raw = text.Trim();
        switch (raw.ToLowerInvariant())
        {
            case "panic" or "f" or "c": return LogSeverity.Critical;
            case "e" or "onerror" or "ontaskfailed": return LogSeverity.Error;
            case "w" or "onwarning" or "#" or "deprecated": return LogSeverity.Warning;
            case "i" or "*" or "oninformation" or "log" or "hint" or "detail" or "onprogress" or "statement" or "context":
                return LogSeverity.Information;
            case "d" or "." or "-" or "d1" or "d2" or "d3" or "d4" or "d5" or "debug1" or "debug2" or "debug3" or "debug4" or "debug5":
                return LogSeverity.Debug;
        }

        // Another tool's tag ("Health", "Auth", "Security", "Success") next to the real severity word.
        if (raw.Contains(' '))
            foreach (var part in raw.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var sev = LogNormalizer.ParseLevel(part);
                if (sev != LogSeverity.Unknown) return sev;
            }
        if (raw.StartsWith("trace", StringComparison.OrdinalIgnoreCase)) return LogSeverity.Trace;

        // Bunyan and Pino write the level as a number; 10/20/30/40/50/60 are the fixed values.
        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var num))
            return num switch { >= 60 => LogSeverity.Critical, >= 50 => LogSeverity.Error, >= 40 => LogSeverity.Warning,
                                >= 30 => LogSeverity.Information, >= 20 => LogSeverity.Debug, >= 10 => LogSeverity.Trace, _ => LogSeverity.Unknown };
        return LogSeverity.Unknown;
    }

    /// <summary>Takes the first line of an entry, re-attaching further lines (stack traces) below it.</summary>
    private static string WithRest(string first, string entry)
    {
        var nl = entry.IndexOf('\n');
        return nl < 0 ? first : first + "\n" + entry[(nl + 1)..].TrimEnd();
    }

    private static string FirstLine(string entry)
    {
        var nl = entry.IndexOf('\n');
        return (nl < 0 ? entry : entry[..nl]).TrimEnd('\r');
    }

    // ---------- NLog default layout: 2024-06-10 08:15:32.1234|Error|Logger|Message ----------

    private static readonly Regex NLogLine = new(
        @"^(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(?:\.\d+)?)\|(?<level>[A-Za-z]+)\|(?<channel>[^|]*)\|(?<message>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    // ---------- log4net PatternLayout: 2024-06-10 08:15:32,123 [Thread1] Level Logger - Message ----------

    private static readonly Regex Log4NetLine = new(
        @"^(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}[,.]\d{3})\s+(?:\[(?<thread>[^\]]*)\]\s+)?(?<level>[A-Z]+)\s+(?<channel>\S+)\s+(?:\[[^\]]*\]\s+)?-\s?(?<message>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    public static ParsedEntry ParseNLog(string entry, bool assumeUtc) => ParsePattern(entry, NLogLine, assumeUtc, null);
    public static ParsedEntry ParseLog4Net(string entry, bool assumeUtc) => ParsePattern(entry, Log4NetLine, assumeUtc, null);

    public static ParsedEntry ParsePattern(string entry, Regex? pattern, bool assumeUtc, string? timeFormat)
    {
        if (pattern is null) return LogNormalizer.ParseGeneric(entry, assumeUtc);
        Match m;
        try { m = pattern.Match(FirstLine(entry)); }
        catch (RegexMatchTimeoutException) { return LogNormalizer.ParseGeneric(entry, assumeUtc); }
        if (!m.Success) return LogNormalizer.ParseGeneric(entry, assumeUtc);

        var ts = ParseTime(G("time") ?? "", assumeUtc, timeFormat);
        var level = ParseLevelValue(G("level"));
        var message = G("message") ?? G("msg") ?? FirstLine(entry);
        long? eventId = long.TryParse(G("eventid"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;
        if (level == LogSeverity.Unknown) level = LogNormalizer.ParseGeneric(FirstLine(entry), assumeUtc).Level;
        return new ParsedEntry(ts, level, WithRest(message, entry).TrimEnd(), EventId: eventId, Channel: G("channel"));

        string? G(string name) => m.Groups[name] is { Success: true } g ? g.Value : null;
    }

    // ---------- JSON application logging ----------

    // Field-name candidates, in precedence order, for common emitters. The file source also lets the user
    // name fields explicitly; those win.
    private static readonly string[] TimeNames = { "@t", "@timestamp", "timestamp", "Timestamp", "time", "Time", "ts", "date", "datetime", "DateTime", "eventTime", "logged", "t" };
    private static readonly string[] LevelNames = { "@l", "level", "Level", "severity", "Severity", "lvl", "loglevel", "logLevel", "LogLevel", "log.level", "levelname", "priority" };
    private static readonly string[] MessageNames = { "@m", "message", "Message", "msg", "RenderedMessage", "log", "text", "Text", "@mt", "MessageTemplate" };
    private static readonly string[] ExceptionNames = { "@x", "exception", "Exception", "error", "err", "stack", "stack_trace", "error.stack_trace" };
    private static readonly string[] ChannelNames = { "logger", "Logger", "SourceContext", "category", "Category", "name", "log.logger" };

    /// <summary><paramref name="configured"/> accepts a single field, a comma-separated list ("app.status,status"), or blank.
    /// Returns the first non-blank value among the listed names and then the defaults, or null when none is present.</summary>
    private static string? First(JsonElement root, string? configured, string[] names)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            foreach (var path in configured.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
                if (Text(Get(root, path)) is { } v && !string.IsNullOrWhiteSpace(v))
                    return v;
        }
        foreach (var name in names)
            if (Text(Get(root, name)) is { } v && !string.IsNullOrWhiteSpace(v)) return v;
        return null;
    }

    public static ParsedEntry ParseJsonLine(string line, FileSourceSettings s)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return LogNormalizer.ParseGeneric(line, s.AssumeUtc);

            var ts = ParseTime(First(root, s.TimeField, TimeNames), s.AssumeUtc, s.TimeFormat);
            var rawLevel = First(root, s.LevelField, LevelNames);
            var level = ParseLevelValue(rawLevel);
            if (level == LogSeverity.Unknown && Text(Get(root, "stream")) == "stderr")
                level = LogSeverity.Warning; // container runtimes stamp the stream, not the level
            if (level == LogSeverity.Unknown && rawLevel is null && root.TryGetProperty("@t", out _))
                level = LogSeverity.Information; // Serilog always carries an event time
            var message = First(root, s.MessageField, MessageNames)?.TrimEnd();
            if (message is null && JsonAccessSummary(root) is { } access)
            {
                message = access.Summary;
                if (level == LogSeverity.Unknown) level = access.Level;
            }
            message ??= line;
            var exception = First(root, "", ExceptionNames);
            if (exception is { Length: > 0 } && !message.Contains(exception, StringComparison.Ordinal)) message += "\n" + exception;

            return new ParsedEntry(ts, level, message, Channel: First(root, "", ChannelNames));
        }
        catch (JsonException)
        {
            return LogNormalizer.ParseGeneric(line, s.AssumeUtc);
        }
    }

    /// <summary>Read-only Get over a JsonElement by a dot-separated path, returning null at any missing step.</summary>
    private static JsonElement? Get(JsonElement root, string path)
    {
        // Dot-joining loses the shape of the document: a literal key that contains a dot can never come back out
        // once the path is split. The object is asked for its own member by that exact name first, spelling and
        // case exact, and only if there is no such member does the path mean a walk down the nesting.
        if (root.TryGetProperty(path, out var whole)) return whole;
        var cur = root;
        foreach (var part in path.Split('.'))
        {
            if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(part, out var next))
                return null;
            cur = next;
        }
        return cur;
    }

    /// <summary>A scalar is taken at face value; the raw JSON text of anything nested is kept, rather than killing
    /// the whole entry because reading it as a string would throw.</summary>
    private static string? Text(JsonElement? e) => e is null ? null : e.Value.ValueKind switch
    {
        JsonValueKind.String => e.Value.GetString(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.Object or JsonValueKind.Array => e.Value.GetRawText(),
        _ => e.Value.ToString(),
    };

    // ---------- Flat key=value text (logfmt-style, assorted custom emitters) ----------

    private static readonly Regex LogfmtPair = new(@"(?<k>[A-Za-z_][\w.\-]*)=(?:""(?<q>(?:[^""\\]|\\.)*)""|(?<v>\S*))",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    public static List<KeyValuePair<string, string>> LogfmtPairs(string line)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        try
        {
            foreach (Match m in LogfmtPair.Matches(line))
            {
                // A backslash that is no escape (a Windows path) keeps the value as written.
                var quoted = m.Groups["q"].Value.Replace("\\\"", "\"");
                try { quoted = Regex.Unescape(quoted); } catch (ArgumentException) { }
                pairs.Add(new KeyValuePair<string, string>(m.Groups["k"].Value, m.Groups["q"].Success ? quoted : m.Groups["v"].Value));
            }
        }
        catch (RegexMatchTimeoutException) { }
        return pairs;
    }

    public static ParsedEntry ParseLogfmt(string line, FileSourceSettings s)
    {
        var trimmed = line.TrimEnd('\r');
        var pairs = LogfmtPairs(trimmed);
        if (pairs.Count < 2) return LogNormalizer.ParseGeneric(trimmed, s.AssumeUtc);

        string[] timeNames = { "time", "ts", "t", "timestamp", "@timestamp" };
        string[] levelNames = { "level", "lvl", "severity", "loglevel" };
        string[] messageNames = { "msg", "message", "m" };
        var ts = ParseTime(Get(s.TimeField, timeNames), s.AssumeUtc, s.TimeFormat);
        var level = ParseLevelValue(Get(s.LevelField, levelNames));
        var message = Get(s.MessageField, messageNames);

        var used = new HashSet<string>(timeNames.Concat(levelNames).Concat(messageNames), StringComparer.OrdinalIgnoreCase);
        var rest = string.Join(" ", pairs.Where(p => !used.Contains(p.Key))
            .Select(p => p.Value.Contains(' ') ? $"{p.Key}=\"{p.Value}\"" : $"{p.Key}={p.Value}"));
        var summary = message is null ? rest : rest.Length > 0 ? message + "  " + rest : message;
        var channel = Get("", new[] { "logger", "component", "providerName", "module", "caller" });
        return new ParsedEntry(ts, level == LogSeverity.Unknown ? LogSeverity.Information : level, summary, Channel: channel);

        // The value of the first configured key present, or of the first default key when none is configured.
        string? Get(string? configured, params string[] names)
        {
            foreach (var name in string.IsNullOrWhiteSpace(configured) ? names : configured.Split(',').Select(n => n.Trim()))
                foreach (var pair in pairs)
                    if (pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
                        return pair.Value;
            return null;
        }
    }

    internal static bool ListsColumn(string configured, string column) => configured.Split(',').Select(n => n.Trim()).Contains(column, StringComparer.OrdinalIgnoreCase);

    // ---------- CSV, with header detection ----------

    private static readonly string[] CsvTimeNames = { "timestamp", "date-time", "datetime", "@timestamp", "time", "date", "logged", "eventtime" };
    private static readonly string[] CsvLevelNames = { "level", "severity", "loglevel", "priority", "type" };
    private static readonly string[] CsvMessageNames = { "message", "msg", "description", "text", "details", "event" };

    /// <summary>True when a line looks like a CSV header row rather than data: a "#Fields:" directive, or a
    /// non-comment line with at least two cells, one of which names a time column.</summary>
    public static bool LooksLikeCsvHeader(string line, string configuredDelimiter)
    {
        var trimmed = line.Trim();
        if (trimmed.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.StartsWith('#') || trimmed.Length == 0) return false;
        var delim = Delimiter(trimmed, configuredDelimiter);
        var cells = SplitCsv(trimmed, delim).Select(c => c.Trim().ToLowerInvariant()).ToList();
        if (cells.Count < 2) return false;
        // A real header names a time column; data rows carry the values, not these names.
        return cells.Any(c => c is "date" or "time" or "timestamp" or "date-time" or "date/time"
            or "starttime" or "eventtime" or "datetime" or "log_time" or "@timestamp" or "time_stamp" or "logged" or "created" or "logtime");
    }

    public static char Delimiter(string header, string configured)
    {
        var cfg = configured.Trim();
        if (cfg.Equals("tab", StringComparison.OrdinalIgnoreCase) || cfg == "\\t") return '\t';
        if (cfg.Length == 1) return cfg[0];
        var h = header.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase) ? header[8..] : header;
        // Pick whichever candidate appears most often.
        return new[] { ',', '\t', ';', '|' }.OrderByDescending(d => h.Count(ch => ch == d)).First();
    }

    /// <summary>RFC 4180-ish split with quoted fields and doubled quotes.</summary>
    public static List<string> SplitCsv(string line, char delimiter)
    {
        var cells = new List<string>();
        var cur = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cur.Append(ch);
            }
            else if (ch == '"' && cur.Length == 0) quoted = true;
            else if (ch == delimiter) { cells.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        cells.Add(cur.ToString());
        return cells;
    }

    public static string[] CsvColumns(string header, string configuredDelimiter)
    {
        var delim = Delimiter(header, configuredDelimiter);
        var h = header.Trim();
        if (h.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase)) h = h[8..].Trim();
        return SplitCsv(h, delim).Select(c => c.Trim()).ToArray();
    }

    public static ParsedEntry ParseCsvLine(string line, string header, FileSourceSettings s)
    {
        var columns = CsvColumns(header, s.Delimiter);
        if (columns.Length < 2) return LogNormalizer.ParseGeneric(line, s.AssumeUtc);
        var values = SplitCsv(line.TrimEnd('\r'), Delimiter(header, s.Delimiter));

        string? Col(string name)
        {
            var idx = Array.FindIndex(columns, c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
            return idx >= 0 && idx < values.Count && values[idx].Trim().Length is > 0 ? values[idx].Trim() : null;
        }
        // The first configured field that names an existing column, or the first built-in name that is one.
        // Configured names are deliberate and always win over the guesses below.
        string? Pick(string configured, string[] names)
        {
            if (!string.IsNullOrWhiteSpace(configured))
                return configured.Split(',').Select(n => n.Trim()).Select(Col).FirstOrDefault(v => v is not null);
            return names.Select(Col).FirstOrDefault(v => v is not null);
        }

        DateTime? ts = null;
        if (!string.IsNullOrWhiteSpace(s.TimeField))
            ts = ParseTime(Pick(s.TimeField, CsvTimeNames), s.AssumeUtc, s.TimeFormat);
        else if (Col("date") is { } date && Col("time") is { } time)
            ts = ParseTime(date + " " + time, s.AssumeUtc, s.TimeFormat);
        else
            ts = ParseTime(Pick("", CsvTimeNames), s.AssumeUtc, s.TimeFormat);

        var level = ParseLevelValue(Pick(s.LevelField, CsvLevelNames));
        var message = Pick(s.MessageField, CsvMessageNames);
        var assignments = string.Join(", ", columns
            .Select((c, i) => (Name: c, Value: i < values.Count ? values[i].Trim() : ""))
            .Where(x => x.Value.Length > 0 && x.Value != "-" && !LooksLikeTimeOrLevelOrMessage(x.Name)) // time/level/message are already the row's own fields
            .Select(x => x.Name + "=" + x.Value));
        message = message is null ? assignments : assignments.Length > 0 ? message + " (" + assignments + ")" : message;

        return new ParsedEntry(ts, level == LogSeverity.Unknown ? LogSeverity.Information : level, message);

        // Columns carrying the configured/default time, level, and message fields are already the row's own values,
        // so exclude them from the "name=value" tail to avoid repeating them.
        bool LooksLikeTimeOrLevelOrMessage(string column)
        {
            var c = column.ToLowerInvariant();
            return c is "date" or "time" || CsvTimeNames.Contains(c) || CsvLevelNames.Contains(c) || CsvMessageNames.Contains(c)
                || ListsColumn(s.TimeField, column) || ListsColumn(s.LevelField, column) || ListsColumn(s.MessageField, column);
        }
    }

    // ---------- Windows DHCP server text log (fixed schema, headered CSV) ----------

    public static LogSeverity DhcpLevel(int id) => id switch
    {
        >= 50 and <= 64 => LogSeverity.Warning,
        14 or 31 => LogSeverity.Error,
        2 or 4 or 13 or 15 or 17 or 18 or 20 or 23 or 33 => LogSeverity.Warning,
        _ => LogSeverity.Information,
    };

    public static ParsedEntry ParseDhcpLine(string line, string header, FileSourceSettings s)
    {
        var e = ParseCsvLine(line, header, s);
        var columns = CsvColumns(header, s.Delimiter);
        var values = SplitCsv(line, Delimiter(header, s.Delimiter));
        var idIdx = Array.FindIndex(columns, c => c.Equals("ID", StringComparison.OrdinalIgnoreCase));
        if (idIdx >= 0 && idIdx < values.Count && int.TryParse(values[idIdx].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        {
            e.Level = DhcpLevel(id);
            e.EventId = id;
            e.Provider = "DHCP Server";
        }
        return e;
    }

    // ---------- IIS W3C extended log ----------

    public static ParsedEntry ParseW3cGeneric(string line, string[] fields, bool assumeUtc)
    {
        var values = line.TrimEnd('\r').Split(' ');
        var ts = W3cTime(fields, values, assumeUtc);
        var cells = fields.Select((f, i) => new KeyValuePair<string, string>(f, i < values.Length ? values[i] : "-"))
            .Where(p => p.Value != "-" && p.Value.Length > 0 && p.Key is not "date" and not "time");
        var level = W3cValue(fields, values, "sc-status") is { } sc && int.TryParse(sc, NumberStyles.None, CultureInfo.InvariantCulture, out var code)
            ? code >= 500 ? LogSeverity.Error : code >= 400 ? LogSeverity.Warning : LogSeverity.Information
            : LogSeverity.Information;
        return new ParsedEntry(ts, level, string.Join(" ", cells.Select(p => p.Key + "=" + p.Value)));
    }

    public static ParsedEntry ParseFirewall(string line, string[] fields, bool assumeUtc)
    {
        var values = line.TrimEnd('\r').Split(' ');
        string V(string name) => W3cValue(fields, values, name) ?? "-";
        var action = V("action");
        var message = $"{action} {V("protocol")} {V("src-ip")}:{V("src-port")} -> {V("dst-ip")}:{V("dst-port")} {V("path")}"
            .Replace(":-", "").Trim();
        if (W3cValue(fields, values, "info") is { } info) message += " " + info;
        var level = action.Equals("DROP", StringComparison.OrdinalIgnoreCase) ? LogSeverity.Warning : LogSeverity.Information;
        return new ParsedEntry(W3cTime(fields, values, assumeUtc), level, message, Provider: "Windows Firewall",
            EventId: null, Channel: V("protocol") == "-" ? null : V("protocol"));
    }

    // ---------- HTTP.sys error log (HTTPERR) ----------

    public static ParsedEntry ParseHttpErr(string line, string[] fields)
    {
        // HTTP.sys writes its timestamps in UTC.
        var values = line.TrimEnd('\r').Split(' ');
        var status = Get("sc-status");
        var reason = Get("s-reason") ?? "";
        var message = new StringBuilder();
        if (Get("cs-method") is { } method) message.Append(method).Append(' ');
        if (Get("cs-uri") is { } uri) message.Append(uri).Append(' ');
        if (status is not null) message.Append(status).Append(' ');
        message.Append(reason);                        // the reason phrase, e.g. General_Failure
        if (Get("c-ip") is { } ip) message.Append(" from ").Append(ip);
        if (Get("s-queuename") is { } queueName) message.Append(" (").Append(queueName).Append(')');

        // Internal timer timeouts are not what a DBA is looking for at 3am.
        var level = reason.StartsWith("Timer_", StringComparison.OrdinalIgnoreCase) ? LogSeverity.Information
            : int.TryParse(status, NumberStyles.None, CultureInfo.InvariantCulture, out var code) && code >= 500
                ? LogSeverity.Error : LogSeverity.Warning;
        return new ParsedEntry(W3cTime(fields, values, assumeUtc: true), level, message.ToString().Trim(), Provider: "HTTP.sys",
            EventId: null, Channel: reason.Length > 0 ? reason : null);

        string? Get(string name) => W3cValue(fields, values, name);
    }

    private static string? W3cValue(string[] fields, string[] values, string name)
    {
        var idx = Array.FindIndex(fields, f => f.Equals(name, StringComparison.OrdinalIgnoreCase));
        return idx >= 0 && idx < values.Length && values[idx] != "-" ? values[idx] : null;
    }

    private static DateTime? W3cTime(string[] fields, string[] values, bool assumeUtc)
    {
        var date = W3cValue(fields, values, "date");
        var time = W3cValue(fields, values, "time");
        if (date is null || time is null) return null;
        return LogNormalizer.ParseTimestamp(date + "T" + time, assumeUtc);
    }

    // ---------- RFC 5424 and RFC 3164 syslog ----------

    private static readonly Regex Syslog5424 = new(
        // <PRI>VERSION TIMESTAMP HOSTNAME APP-NAME PROCID MSGID STRUCTURED-DATA [MSG]
        @"^(?:<(?<pri>\d{1,3})>)?1 (?<time>\S+) (?<host>\S+) (?<app>\S+) (?<proc>\S+) (?<msgid>\S+) (?<sd>-|(?:\[[^\]]*\])+)\s?(?<msg>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    private static readonly Regex Syslog3164 = new(
        // <PRI>Mmm dd hh:mm:ss HOSTNAME tag[pid]: message   (also accepts an RFC 3339 timestamp)
        @"^(?:<(?<pri>\d{1,3})>)?(?<time>[A-Z][a-z]{2} [ \d]\d \d{2}:\d{2}:\d{2}|\d{4}-\d{2}-\d{2}T\S+) (?<host>\S+) (?<tag>[^:\[\s]+)(?:\[(?<pid>[^\]]*)\])?:?\s?(?<msg>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    private static readonly Regex SyslogCritical = new(@"\b(emerg|emergency|alert|panic|crit|critical|fatal)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SyslogError = new(@"\b(err|error|errors)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SyslogWarning = new(@"\b(warn|warning|fail|failed|failure|denied|refused|invalid|timeout|timed out)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The words that give away a severity for a plain message with no PRI and nothing to look it up in.</summary>
    internal static LogSeverity SyslogWords(string message)
        => SyslogCritical.IsMatch(message) ? LogSeverity.Critical
         : SyslogError.IsMatch(message) ? LogSeverity.Error
         : SyslogWarning.IsMatch(message) ? LogSeverity.Warning
         : LogSeverity.Information;

    /// <summary>syslog severity 0..7 onto LogSeverity.</summary>
    public static LogSeverity SyslogSeverity(int severity) => severity switch
    {
        <= 2 => LogSeverity.Critical,
        3 => LogSeverity.Error,
        4 => LogSeverity.Warning,
        5 or 6 => LogSeverity.Information,
        _ => LogSeverity.Debug,
    };

    public static ParsedEntry ParseSyslog(string line, bool assumeUtc, DateTime nowUtc)
    {
        var l = line.TrimEnd('\r');
        Match m;
        try { m = Syslog5424.Match(l); if (!m.Success) m = Syslog3164.Match(l); }
        catch (RegexMatchTimeoutException) { return LogNormalizer.ParseGeneric(l, assumeUtc); }
        if (!m.Success) return LogNormalizer.ParseGeneric(l, assumeUtc);

        var message = m.Groups["msg"].Value;
        var severity = m.Groups["pri"].Success && int.TryParse(m.Groups["pri"].Value, out var pri) ? SyslogSeverity(pri % 8) : LogSeverity.Unknown;
        if (severity == LogSeverity.Unknown) severity = LogNormalizer.ParseGeneric(message, assumeUtc).Level;
        if (severity == LogSeverity.Unknown) severity = SyslogWords(message);

        var t = m.Groups["time"].Value;
        DateTime? ts;
        if (char.IsDigit(t[0]))
            ts = LogNormalizer.ParseTimestamp(t, assumeUtc); // RFC 5424
        else
        {
            // RFC 3164 has no year and no zone. Use the current year, rolling back if that lands in the
            // future (a December message read in January).
            var style = assumeUtc ? DateTimeStyles.AssumeUniversal : DateTimeStyles.AssumeLocal;
            DateTimeOffset dto = default;
            ts = null;
            for (var year = nowUtc.Year; year >= nowUtc.Year - 4 && ts is null; year--)
                if (DateTimeOffset.TryParseExact($"{year} {t.Replace("  ", " 0")}", "yyyy MMM dd HH:mm:ss",
                        CultureInfo.InvariantCulture, style, out dto)
                    && (dto.UtcDateTime <= nowUtc.AddDays(1) || year < nowUtc.Year))
                    ts = dto.UtcDateTime;
        }

        var app = m.Groups["app"].Success ? m.Groups["app"].Value : m.Groups["tag"].Value;
        var host = m.Groups["host"].Value;
        return new ParsedEntry(ts, severity, message.TrimEnd(),
            Provider: "syslog",
            Channel: string.IsNullOrEmpty(app) || app == "-" ? host : host + "/" + app);
    }

    // ---------- Common access logs (NCSA, and IIS's exported variant) ----------

    // host ident user [timestamp] "request" status bytes ["referer" "agent"]
    private static readonly Regex AccessLine = new(
        @"^(?<host>\S+) (?<ident>\S+) (?<user>\S+) \[(?<time>[^\]]+)\] ""(?<request>[^""]*)"" (?<status>\d{3}|-) (?<bytes>\d+|-)(?: ""(?<referer>[^""]*)"" ""(?<agent>[^""]*)"")?(?<extra>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    public static ParsedEntry ParseAccessLog(string line, bool assumeUtc)
    {
        var l = line.TrimEnd('\r');
        Match m;
        try { m = AccessLine.Match(l); }
        catch (RegexMatchTimeoutException) { return LogNormalizer.ParseGeneric(l, assumeUtc); }
        if (!m.Success) return LogNormalizer.ParseGeneric(l, assumeUtc);

        var style = assumeUtc ? DateTimeStyles.AssumeUniversal : DateTimeStyles.AssumeLocal;
        DateTime? ts = DateTimeOffset.TryParseExact(m.Groups["time"].Value, new[] { "dd/MMM/yyyy:HH:mm:ss zzz", "dd/MMM/yyyy:HH:mm:ss" },
            CultureInfo.InvariantCulture, style, out var dto) ? dto.UtcDateTime : null;

        var status = m.Groups["status"].Value;
        var level = int.TryParse(status, NumberStyles.None, CultureInfo.InvariantCulture, out var code)
            ? code >= 500 ? LogSeverity.Error : code >= 400 ? LogSeverity.Warning : LogSeverity.Information
            : LogSeverity.Information;
        var message = new StringBuilder(m.Groups["request"].Value + " " + status);
        if (m.Groups["bytes"].Value is not ("-" or "") and var bytes) message.Append(' ').Append(bytes).Append(" bytes");
        message.Append(" from ").Append(m.Groups["host"].Value);
        if (m.Groups["user"].Value is not ("-" or "") and var user) message.Append(" (").Append(user).Append(')');

        // Anything after the fixed fields is kept; the first quoted value after the user agent (Traefik's router),
        // else the user agent, names the client.
        var extra = m.Groups["extra"].Value.Trim();
        var kept = l.Substring(m.Groups["bytes"].Index + m.Groups["bytes"].Length).Trim();
        if (kept.Length > 0) message.Append("  ").Append(kept);
        string? agent = m.Groups["agent"].Value is not ("-" or "") and var userAgent ? userAgent : null;
        var quoted = Regex.Matches(extra, "\"([^\"]*)\"").Cast<Match>().Select(q => q.Groups[1].Value).ToList();
        if (quoted.Count > 0 && quoted[0] is not "-") agent = quoted[0];

        return new ParsedEntry(ts, level, message.ToString(), Provider: "access log",
            EventId: code > 0 ? code : null, Channel: agent);
    }

    /// <summary>A JSON access record flattened into a one-line request summary with a level taken from its status,
    /// or null when it carries no method, path, or status.</summary>
    internal static (string? Summary, LogSeverity Level)? JsonAccessSummary(JsonElement root)
    {
        string? F(params string[] names) => names.Select(n => Text(Get(root, n))).FirstOrDefault(v => !string.IsNullOrEmpty(v));
        var method = F("RequestMethod", "request_method", "method", "request.method", "httpRequest.requestMethod");
        var path = F("RequestPath", "request_uri", "uri", "path", "request.uri", "httpRequest.requestUrl");
        var status = F("DownstreamStatus", "OriginStatus", "status", "status_code", "response.status", "httpRequest.status");
        if (method is null && path is null && status is null) return null;

        var message = new StringBuilder($"{method} {path} {status}".Trim());
        if (F("ClientHost", "remote_addr", "client_ip", "request.remote_ip", "httpRequest.remoteIp") is { } client)
            message.Append(" from ").Append(client);
        if (F("RouterName", "upstream", "ServiceName") is { } router) message.Append(" via ").Append(router);
        if (F("Duration", "request_time", "duration") is { } duration) message.Append(" in ").Append(duration);

        var level = int.TryParse(status, NumberStyles.None, CultureInfo.InvariantCulture, out var code)
            ? code >= 500 ? LogSeverity.Error : code >= 400 ? LogSeverity.Warning : LogSeverity.Information
            : LogSeverity.Information;
        return (message.ToString(), level);
    }

    // ---------- Configuration Manager trace (CMTrace) ----------
    // <![LOG[message]LOG]!><time="12:00:00.0000000+000" date="1-1-2026" component="CAgentComponent" context="" type="1" thread="1" file="agent.cpp:123">

    public static readonly Regex CmTraceLineStart = new(@"^<!\[LOG\[", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex CmTraceEntry = new(
        @"<!\[LOG\[(?<msg>.*?)\]LOG\]!><time=""(?<time>[^""]*)""\s+date=""(?<date>[^""]*)""\s+component=""(?<comp>[^""]*)""(?:[^>]*?\btype=""(?<type>\d)"")?",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant, RegexTimeout);

    public static ParsedEntry ParseCmTrace(string entry, bool assumeUtc)
    {
        Match m;
        try { m = CmTraceEntry.Match(entry); } catch (RegexMatchTimeoutException) { return LogNormalizer.ParseGeneric(entry, assumeUtc); }
        if (!m.Success) return LogNormalizer.ParseGeneric(entry, assumeUtc);

        DateTime? ts = null;
        var time = m.Groups["time"].Value;
        // Trailing +/- is a bias in minutes rather than part of the time of day.
        var bias = 0;
        var biasAt = time.LastIndexOfAny(new[] { '+', '-' });
        if (biasAt > 0)
        {
            int.TryParse(time[biasAt..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out bias);
            time = time[..biasAt];
        }
        if (DateTime.TryParseExact(m.Groups["date"].Value + " " + time, new[] { "MM-dd-yyyy HH:mm:ss.FFFFFFF", "M-d-yyyy H:mm:ss.FFFFFFF" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            ts = biasAt > 0 ? DateTime.SpecifyKind(local.AddMinutes(bias), DateTimeKind.Utc) : ParseTime(local.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture), assumeUtc);

        var level = m.Groups["type"].Value switch { "3" => LogSeverity.Error, "2" => LogSeverity.Warning, _ => LogSeverity.Information };
        return new ParsedEntry(ts, level, m.Groups["msg"].Value.TrimEnd(), Provider: "CMTrace", EventId: null, Channel: m.Groups["comp"].Value);
    }

    // ---------- SQL Server Reporting Services ----------
    // rsserver.log: ReportServer!DefaultDomain_13!11dc!11/28/2024-12:53:40:: e ERROR: <message>

    private static readonly Regex SsrsLine = new(
        @"^(?<component>[^!]+)!(?<thread>[^!]*)!(?<tid>[^!]*)!(?<time>\d{2}/\d{2}/\d{4}-\d{2}:\d{2}:\d{2})::\s*(?<lv>[a-z])\s+(?<level>[A-Za-z]+):\s?(?<msg>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    public static ParsedEntry ParseSsrs(string entry, bool assumeUtc)
    {
        Match m;
        try { m = SsrsLine.Match(FirstLine(entry)); } catch (RegexMatchTimeoutException) { return LogNormalizer.ParseGeneric(entry, assumeUtc); }
        if (!m.Success) return LogNormalizer.ParseGeneric(entry, assumeUtc);
        var level = m.Groups["lv"].Value switch { "e" => LogSeverity.Error, "w" => LogSeverity.Warning, "v" => LogSeverity.Trace, _ => LogSeverity.Information };
        return new ParsedEntry(ParseTime(m.Groups["time"].Value, assumeUtc, "MM/dd/yyyy-HH:mm:ss"), level,
            WithRest(m.Groups["msg"].Value, entry), Provider: "Reporting Services", Channel: m.Groups["component"].Value);
    }

    // ---------- SQL Server Analysis Services ----------
    // msmdsrv.log: (4/24/2025 8:53:37 AM) Message: <message> (Source: MSOLAP$DEFAULT, Type: 3, Category: 3, Event ID: 0xC10F0006)

    private static readonly Regex SsasLine = new(
        @"^\((?<time>[^)]+)\)\s+Message:\s?(?<msg>.*?)(?:\s*\(Source:\s*(?<src>.*?),\s*Type:\s*(?<type>\d+),\s*Category:\s*(?<cat>\d+),\s*Event ID:\s*(?<id>0x[0-9A-Fa-f]+|\d+)\))?\s*$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant, RegexTimeout);

    public static ParsedEntry ParseSsas(string entry, bool assumeUtc)
    {
        Match m;
        try { m = SsasLine.Match(entry.TrimEnd()); } catch (RegexMatchTimeoutException) { return LogNormalizer.ParseGeneric(entry, assumeUtc); }
        if (!m.Success) return LogNormalizer.ParseGeneric(entry, assumeUtc);
        var level = m.Groups["type"].Value switch { "3" => LogSeverity.Error, "2" => LogSeverity.Warning, _ => LogSeverity.Information };
        long? id = null;
        var rawId = m.Groups["id"].Value;
        if (rawId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            long.TryParse(rawId[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)) id = h;
        else if (long.TryParse(rawId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d)) id = d;
        return new ParsedEntry(ParseTime(m.Groups["time"].Value, assumeUtc), level, m.Groups["msg"].Value.Trim(),
            Provider: "Analysis Services", EventId: id, Channel: m.Groups["cat"].Success ? "category " + m.Groups["cat"].Value : null);
    }

    // ---------- SQL Server Setup bootstrap ----------
    // SqlSetup0.log: (02) 2025-04-24 08:46:22 Slp:RequestToRunProcessContinueWhileEngineWaits: ...

    private static readonly Regex SetupLine = new(
        @"^\((?<thread>\d{2})\) (?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}) (?<channel>[^:]+):\s?(?<msg>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    private static readonly Regex SetupError = new(@"\b(error|exception|failed|failure|fatal)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SetupZeroErrors = new(@"error code: 0\b|\b0 error", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SetupWarning = new(@"\b(warning|warn|retry|retrying|reboot required|restart required)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static ParsedEntry ParseSqlSetup(string entry, bool assumeUtc)
    {
        Match m;
        try { m = SetupLine.Match(FirstLine(entry)); } catch (RegexMatchTimeoutException) { return LogNormalizer.ParseGeneric(entry, assumeUtc); }
        if (!m.Success) return LogNormalizer.ParseGeneric(entry, assumeUtc);
        var msg = WithRest(m.Groups["msg"].Value, entry);
        // "error code: 0" is how Setup reports success; match the word "error" and then rule out the zero forms.
        var body = m.Groups["msg"].Value;
        var level = SetupError.IsMatch(body) && !SetupZeroErrors.IsMatch(body)
            ? LogSeverity.Error : SetupWarning.IsMatch(body) ? LogSeverity.Warning : LogSeverity.Information;
        return new ParsedEntry(ParseTime(m.Groups["time"].Value, assumeUtc), level, msg, Provider: "SQL Server Setup",
            EventId: null, Channel: m.Groups["channel"].Value.Trim());
    }
}
