/*
 * Holds the catalog of file-log presets and the rules for applying them. Two private arrays, the
 * general formats in declared order and the named app presets, are joined once at type
 * initialization into All, with the named ones sorted by label ignoring case, so All[0] is always
 * the first general entry, Generic. Find turns a stored format and preset key into one entry of
 * All, and Effective uses that entry to fill the blank text fields of a user's FileSourceSettings.
 * IsW3c and IsCsv group formats by the reader that parses them, and UserOrPreset is the per-field
 * merge rule Effective applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LogTrawler.Sources;

/// <summary>
/// Presets for the file source: a format plus, where one format cannot tell two apps apart, a named
/// pattern. Fields left null by a preset keep the user's own values, so a preset is a starting
/// point, not a straitjacket.
/// </summary>
public static class FileFormatCatalog
{
    /// <summary>Preset whose key is its format name.</summary>
    private static FileFormatInfo F(FileFormat f, string label, string path = null, string note = null) =>
        new(f.ToString(), f, label, path, note);
    /// <summary>
    /// Resolve a preset for a stored format + preset key. An unknown key falls back to the first
    /// entry whose format matches, so settings written by an older version keep working.
    /// </summary>
    public static FileFormatInfo Find(FileFormat format, string preset = null)
    {
        // The key is matched ignoring case, but the format must also be equal, so a key only
        // counts when it is stored with its own format. For example, "JAVA" with
        // FileFormat.Pattern finds the java entry, while "java" with FileFormat.Csv finds nothing
        // here. A null, empty or blank preset skips the search entirely. Because FirstOrDefault
        // walks All in order, general entries are checked before named ones. Among named ones,
        // label order decides which of two equal key and format pairs would win.
        var hit = !string.IsNullOrWhiteSpace(preset)
            ? All.FirstOrDefault(i => i.Key.Equals(preset, StringComparison.OrdinalIgnoreCase) && i.Format == format)
            : null;
        // The fallback compares the key with the format name exactly, case included, and does not
        // look at the Format property. That picks the entry built by F for the format, or one
        // whose own key equals the name, like "CmTrace". For example, FileFormat.Pattern with an
        // unknown key "gone" resolves to the general "Pattern" entry. If no key equals the format
        // name, the result is All[0], the Generic entry. The caller still gets an entry, though it
        // may be of another format.
        return hit ?? All.FirstOrDefault(i => i.Key == format.ToString()) ?? All[0];
    }

    /// <summary>
    /// Settings the reader and the dialog should use: the stored values with the preset's non-null
    /// parts filled in. Filling only the blanks means a user who overrides one regex keeps the
    /// preset's timezone rule.
    /// </summary>
    public static FileSourceSettings Effective(FileSourceSettings s)
    {
        // With no preset, the caller gets back the very object it passed, not a copy. Its text
        // fields are left as stored, nulls included, because the "" normalisation below only
        // happens when a preset applies. Code that changes the result therefore changes the stored
        // settings in this case. In the preset case it does not, because a new object is returned.
        if (string.IsNullOrWhiteSpace(s.Preset)) return s;
        // Find never returns null, because it ends at All[0]. That means info can be a general entry
        // that was reached through the fallback rather than the stored key.
        var info = Find(s.Format, s.Preset);
        // IsPreset is read from the resolved entry, which after a fallback may be the format's own
        // entry rather than the one for the stored key. When it is false, the stored object is
        // returned unchanged, exactly as when no preset is stored. Preset is carried over as
        // stored on both paths, so an unknown key stays in the settings and goes through the same
        // fallback on every later call.
        if (!info.IsPreset) return s;
        // From here a new object is always built. Paths, Format, LineStartRegex, Delimiter and the
        // timing values are copied from the user as they stand; the preset's path is not filled
        // in. AssumeUtc is an OR, so a preset with Utc set forces UTC and the user cannot turn it
        // off, while a user's true always survives. The five text fields go through UserOrPreset, so they
        // are never null in the result: when both the user's value and the preset's are blank the
        // field becomes "". For example, stored java settings with an empty Pattern and TimeField
        // "when" come out with the java regex and TimeField "when".
        return new FileSourceSettings
        {
            Paths = s.Paths, Format = s.Format, LineStartRegex = s.LineStartRegex,
            IdleFlushSeconds = s.IdleFlushSeconds, InitialLookbackHours = s.InitialLookbackHours,
            AssumeUtc = s.AssumeUtc || info.Utc, Delimiter = s.Delimiter,
            Preset = s.Preset,
            Pattern = UserOrPreset(s.Pattern, info.Pattern), TimeFormat = UserOrPreset(s.TimeFormat, info.TimeFormat),
            TimeField = UserOrPreset(s.TimeField, info.TimeField), LevelField = UserOrPreset(s.LevelField, info.LevelField),
            MessageField = UserOrPreset(s.MessageField, info.MessageField)
        };
    }

    /// <summary>Formats read as W3C extended logs (a '#Fields:' header and space separated values).</summary>
    public static bool IsW3c(FileFormat f) =>
        f == FileFormat.IisW3c || f is FileFormat.W3c or FileFormat.HttpErr or FileFormat.WindowsFirewall;

    /// <summary>Formats read as delimited files with a header row.</summary>
    public static bool IsCsv(FileFormat f) => f is FileFormat.Csv or FileFormat.DhcpServer;

    /// <summary>Values the user typed win; an empty field takes the preset's value.</summary>
    internal static string UserOrPreset(string user, string preset) => string.IsNullOrWhiteSpace(user) ? (preset ?? "") : user;

    /// <summary>
    /// General formats, shown first in the log-format picker.
    /// </summary>
    private static readonly FileFormatInfo[] General = new[]
    {
        F(FileFormat.Generic, "Generic text",
            note: "One entry per line, or entries that start with the 'Entry starts with' pattern. A leading ISO time and a level word are picked up."),
        F(FileFormat.Pattern, "Custom pattern (regular expression)",
            note: "Describe the first line of an entry with named groups: (?<time>...) (?<level>...) (?<message>...), optionally (?<channel>...) (?<eventid>...). Lines that do not match belong to the entry above."),
        F(FileFormat.JsonLines, "JSON lines (one JSON object per line)",
            note: "Time, level and message are found by their usual names; set the field names below if yours differ (a.b reads a nested field). A record without a message (a JSON access log) shows the request."),
        F(FileFormat.Csv, "CSV / delimited with a header row",
            note: "The header row names the columns (a '#Fields:' header works too). Time, level and message columns are found by their usual names or the field names below; other columns are shown as name=value."),
        F(FileFormat.Logfmt, "logfmt (key=value pairs)",
            note: "time=\"...\" level=error msg=\"...\" per line; the other keys are kept in the message."),
        F(FileFormat.Syslog, "Syslog (RFC 3164 / 5424)",
            note: "Files written by a syslog server or appliance. The severity comes from <PRI> when present, otherwise from level words."),
        F(FileFormat.W3c, "W3C extended log (other)",
            note: "Any log with a '#Fields:' header and space separated values. Every field is shown as name=value."),
        F(FileFormat.AccessLog, "Web access log (Common / Combined)",
            note: "10.0.0.1 - user [05/Nov/2026:12:00:00 +0000] \"GET / HTTP/1.1\" 200 512 ... 5xx is an error, 4xx a warning; extra fields are kept."),
    };

    /// <summary>
    /// Entries built by F take the format name as key; the rest carry their own short key. Many
    /// share one format and differ only in the Pattern, TimeFormat, field names or Utc set in their
    /// initializers, which Effective merges into blank user fields. For example, "nginx-error"
    /// stored with FileFormat.Pattern and a blank TimeFormat comes out with "yyyy/MM/dd HH:mm:ss",
    /// and "iis-ftp" stored with FileFormat.W3c comes out with AssumeUtc true. Static fields
    /// initialize in textual order, so General and Named must stay above All, whose initializer
    /// reads both.
    /// </summary>
    private static readonly FileFormatInfo[] Named = new[]
    {
        // App logging.
        F(FileFormat.SerilogText, "App: Serilog text",
            note: "2026-11-05 12:00:00.000 -08:00 [ERR] message, followed by exception lines."),
        F(FileFormat.Clef, "App: Serilog compact JSON (CLEF)",
            note: "{\"@t\":\"...\",\"@l\":\"Error\",\"@mt\":\"...\"} per line."),
        F(FileFormat.NLogText, "App: NLog text (default layout)",
            note: "2026-11-05 12:00:00.1234|ERROR|Logger|message (the logger becomes the channel)."),
        new FileFormatInfo("nlog-json", FileFormat.JsonLines, "App: NLog JSON", null,
            "NLog's JsonLayout: time, level, message, logger."),
        F(FileFormat.Log4NetText, "App: log4net text",
            note: "2026-11-05 12:00:00,123 [12] ERROR Logger - message (the logger becomes the channel)."),
        new FileFormatInfo("aspnetcore-json", FileFormat.JsonLines, "App: ASP.NET Core JSON console / Kestrel", null,
            "{\"Timestamp\":\"...\",\"LogLevel\":\"Error\",\"Category\":\"...\",\"Message\":\"...\"}"),
        new FileFormatInfo("java", FileFormat.Pattern, "App: Java log4j / Logback", null,
            "2026-11-05 12:00:00,123 ERROR [main] com.example.App - message, with stack traces.")
        {
            Pattern = @"^(?<time>\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}[,.]\d{3})\s+(?:\[[^\]]*\]\s+)?(?<level>TRACE|DEBUG|INFO|WARN|WARNING|ERROR|FATAL)\s+(?:\[[^\]]*\]\s+)?(?<channel>\S+)\s*[-:]\s?(?<message>.*)$"
        },
        new FileFormatInfo("spring-boot", FileFormat.Pattern, "App: Java Spring Boot", null,
            "2026-11-05T12:00:00.123+01:00  INFO 1234 --- [main] c.e.App : message")
        {
            Pattern = @"^(?<time>\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}:\d{2}\.\d{3}(?:Z|[+-]\d{2}:\d{2})?)\s+(?<level>[A-Z]+)\s+\d+\s+---\s+(?:\[[^\]]*\]\s+)*(?<channel>\S+)\s*:\s?(?<message>.*)$"
        },
        new FileFormatInfo("python", FileFormat.Pattern, "App: Python logging", null,
            "2026-11-05 12:00:00,123 - name - ERROR - message (the common asctime layout), with tracebacks.")
        {
            Pattern = @"^(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2},\d{3})\s+-\s+(?<channel>.+?)\s+-\s+(?<level>[A-Z]+)\s+-\s+(?<message>.*)$"
        },
        new FileFormatInfo("php", FileFormat.Pattern, "App: PHP error log", null,
            "[05-Nov-2026 12:00:00 UTC] PHP Warning:  message in /var/www/x.php on line 3")
        {
            Pattern = @"^\[(?<time>\d{2}-[A-Za-z]{3}-\d{4} \d{2}:\d{2}:\d{2})(?: [^\]]+)?\]\s+(?:PHP\s+)?(?:(?<level>Fatal error|Parse error|Warning|Notice|Deprecated|Error|Catchable fatal error):\s+)?(?<message>.*)$",
            TimeFormat = "dd-MMM-yyyy HH:mm:ss"
        },
        new FileFormatInfo("pino", FileFormat.JsonLines, "App: Node.js pino / bunyan / winston", null,
            "JSON lines; numeric levels (30 info, 40 warn, 50 error) and epoch times are understood."),

        // Web servers and gateways.
        new FileFormatInfo("apache-error", FileFormat.Pattern, "Web: Apache error log",
            @"\\server\c$\Apache24\logs\error.log",
            "[Wed Nov 05 12:00:00.123456 2026] [core:error] [pid 1234:tid 5678] [client 10.0.0.1:5000] AH00126: message")
        {
            Pattern = @"^\[(?<time>[A-Z][a-z]{2} [A-Z][a-z]{2} \d{2} \d{2}:\d{2}:\d{2}(?:\.\d+)? \d{4})\] \[(?:(?<channel>[^:\]]+):)?(?<level>[a-z]+\d?)\](?: \[pid [^\]]*\])?(?: \[client [^\]]*\])?\s?(?<message>.*)$",
            TimeFormat = "ddd MMM dd HH:mm:ss.ffffff yyyy"
        },
        new FileFormatInfo("apache-access", FileFormat.AccessLog, "Web: Apache access log",
            @"\\server\c$\Apache24\logs\access.log", "Common or Combined Log Format."),
        new FileFormatInfo("nginx-error", FileFormat.Pattern, "Web: nginx error log", null,
            "2026/11/05 12:00:00 [error] 1234#5678: *1 message, client: 10.0.0.1, server: example.com")
        {
            Pattern = @"^(?<time>\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}) \[(?<level>[a-z]+)\] (?<channel>\d+#\d+): (?<message>.*)$",
            TimeFormat = "yyyy/MM/dd HH:mm:ss"
        },
        new FileFormatInfo("nginx-access", FileFormat.AccessLog, "Web: nginx access log", null,
            "The default 'combined' log_format. A JSON log_format reads with 'JSON lines'."),
        new FileFormatInfo("traefik-log", FileFormat.Logfmt, "Web: Traefik log (v2)", null,
            "time=\"...\" level=error msg=\"...\" (the default 'common' format). For Traefik v3 pick 'Web: Traefik log (v3 text)'; a JSON log reads with 'JSON lines'."),
        new FileFormatInfo("traefik-v3", FileFormat.Generic, "Web: Traefik log (v3 text)", null,
            "2026-11-05T12:00:00Z ERR message key=value: the time and the level (ERR, WRN, INF, DBG) are picked up."),
        new FileFormatInfo("traefik-access", FileFormat.AccessLog, "Web: Traefik access log", null,
            "Common Log Format with Traefik's extras (request count, router, service URL, duration); the router becomes the channel. A JSON access log reads with 'Web: Traefik access log (JSON)'."),
        new FileFormatInfo("traefik-access-json", FileFormat.JsonLines, "Web: Traefik access log (JSON)", null,
            "StartUTC, RequestMethod, RequestPath, DownstreamStatus, ClientHost, RouterName, Duration.")
        {
            TimeField = "StartUTC,time"
        },
        new FileFormatInfo("caddy", FileFormat.JsonLines, "Web: Caddy (JSON)", null,
            "Caddy's default JSON logs (ts, level, logger, msg; access logs with request/status).")
        {
            TimeField = "ts"
        },
        new FileFormatInfo("haproxy", FileFormat.Syslog, "Web: HAProxy (syslog file)", null,
            "HAProxy logs through syslog; point this at the file your syslog server writes."),
        F(FileFormat.IisW3c, "Web: IIS W3C log", "\\\\server\\c$\\inetpub\\logs\\LogFiles\\W3SVC*\\u_ex*.log",
            "Times are UTC. 5xx is an error, 4xx a warning."),
        new FileFormatInfo("iis-ftp", FileFormat.W3c, "Web: IIS FTP log",
            @"\\server\c$\inetpub\logs\LogFiles\FTPSVC*\u_ex*.log", "W3C fields shown as name=value. Times are UTC.")
        {
            Utc = true
        },
        new FileFormatInfo("iis-smtp", FileFormat.W3c, "Web: IIS SMTP log",
            @"\\server\c$\Windows\System32\LogFiles\SMTPSVC*\ex*.log", "W3C fields shown as name=value. Times are UTC.")
        {
            Utc = true
        },
        F(FileFormat.HttpErr, "Web: HTTP.sys error log (HTTPERR)", @"\\server\c$\Windows\System32\LogFiles\HTTPERR\httperr*.log",
            "Requests HTTP.sys rejected before IIS saw them (timeouts, bad requests, app pool down). Times are UTC."),

        // SQL Server family.
        F(FileFormat.SqlErrorLog, "SQL Server: error log (ERRORLOG)", @"\\server\c$\Program Files\Microsoft SQL Server\MSSQL*\MSSQL\Log\ERRORLOG*",
            "UTF-16, rotates (ERRORLOG becomes ERRORLOG.1 ...); LogTrawler follows the rotation. The SQL Server source reads the same log without a share."),
        F(FileFormat.SqlAgentLog, "SQL Server: Agent log (SQLAGENT.OUT)", @"\\server\c$\Program Files\Microsoft SQL Server\MSSQL*\MSSQL\Log\SQLAGENT.*",
            "UTF-16, rotates like the error log."),
        new FileFormatInfo("sql-fulltext", FileFormat.SqlErrorLog, "SQL Server: full-text log (SQLFT*.LOG)",
            @"\\server\c$\Program Files\Microsoft SQL Server\MSSQL*\MSSQL\Log\SQLFT*.LOG", "Full-text crawl logs, same layout as the error log."),
        F(FileFormat.SsrsLog, "SQL Server: Reporting Services log", @"\\server\c$\Program Files\Microsoft SQL Server Reporting Services\SSRS\LogFiles\ReportServerService_*.log",
            "SSRS 2017 and later; older versions log under ...\\MSRS1x.<instance>\\Reporting Services\\LogFiles. Power BI Report Server: ...\\PBIRS\\LogFiles."),
        F(FileFormat.SsasLog, "SQL Server: Analysis Services log (msmdsrv.log)", @"\\server\c$\Program Files\Microsoft SQL Server\MSAS*\OLAP\Log\msmdsrv.log",
            "Type 3 is an error, 2 a warning. Times are the server's local time."),
        F(FileFormat.SqlSetupLog, "SQL Server: setup log (Detail.txt)", @"\\server\c$\Program Files\Microsoft SQL Server\*\Setup Bootstrap\Log\**\Detail.txt",
            "Installs, patches and CUs: failures and their reasons."),
        new FileFormatInfo("ssis-text", FileFormat.Csv, "SQL Server: SSIS text file log", null,
            "The SSIS 'Text file' log provider (#Fields: event,computer,operator,source,...): OnError is an error, OnWarning a warning.")
        {
            TimeField = "starttime", LevelField = "event", MessageField = "message"
        },

        // Databases.
        new FileFormatInfo("postgresql", FileFormat.Pattern, "Database: PostgreSQL log", null,
            "2026-11-05 12:00:00.123 UTC [1234] ERROR:  message (log_line_prefix '%m [%p] ', the default). Times are read as written; tick UTC if the log is in UTC.")
        {
            Pattern = @"^(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(?:\.\d+)?)(?: [A-Z]{2,5}| [+-]\d{2})? \[(?<channel>\d+)\](?:\s+\S+@\S+)?\s+(?<level>[A-Z]+\d?):\s+(?<message>.*)$"
        },
        new FileFormatInfo("mysql", FileFormat.Pattern, "Database: MySQL / MariaDB error log", null,
            "2026-11-05T12:00:00.123456Z 0 [Warning] [MY-010068] [Server] message")
        {
            Pattern = @"^(?<time>\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}:\d{2}(?:\.\d+)?Z?)\s+(?:\d+\s+)?\[(?<level>[A-Za-z]+)\](?:\s+\[MY-(?<eventid>\d+)\])?(?:\s+\[(?<channel>[^\]]+)\])?\s+(?<message>.*)$"
        },
        new FileFormatInfo("mongodb", FileFormat.JsonLines, "Database: MongoDB (4.4+ JSON log)", null,
            "{\"t\":{\"$date\":\"...\"},\"s\":\"E\",\"c\":\"NETWORK\",\"msg\":\"...\"}")
        {
            TimeField = "t.$date", LevelField = "s"
        },
        new FileFormatInfo("redis", FileFormat.Pattern, "Database: Redis log", null,
            "1234:M 05 Nov 2026 12:00:00.123 # message  (# warning, * notice, - verbose, . debug)")
        {
            Pattern = @"^(?<channel>\d+:[A-Z]) (?<time>\d{2} [A-Z][a-z]{2} \d{4} \d{2}:\d{2}:\d{2}\.\d{3}) (?<level>[.\-*#]) (?<message>.*)$",
            TimeFormat = "dd MMM yyyy HH:mm:ss.fff"
        },
        new FileFormatInfo("elasticsearch", FileFormat.JsonLines, "Database: Elasticsearch / OpenSearch (JSON)", null,
            "ECS JSON logs: @timestamp, log.level, message, log.logger."),

        // Windows servers.
        F(FileFormat.WindowsFirewall, "Windows: Firewall log (pfirewall.log)", @"\\server\c$\Windows\System32\LogFiles\Firewall\pfirewall.log*",
            "Logging must be switched on in the firewall profile. Times are the server's local time. DROP is a warning."),
        F(FileFormat.DhcpServer, "Windows: DHCP Server audit log", @"\\server\c$\Windows\System32\dhcp\DhcpSrvLog-*.log",
            "Leases, renewals, conflicts and exhausted scopes. Times are the server's local time."),
        new FileFormatInfo("cbs", FileFormat.Pattern, "Windows: CBS log (servicing, updates, SFC)",
            @"\\server\c$\Windows\Logs\CBS\CBS.log",
            "2026-11-05 12:00:00, Info  CBS  message")
        {
            Pattern = @"^(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}),\s+(?<level>[A-Za-z]+)\s+(?<channel>\S+)\s+(?<message>.*)$"
        },
        new FileFormatInfo("dism", FileFormat.Pattern, "Windows: DISM log",
            @"\\server\c$\Windows\Logs\DISM\dism.log", "2026-11-05 12:00:00, Info  DISM  message")
        {
            Pattern = @"^(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}),\s+(?<level>[A-Za-z]+)\s+(?<channel>\S+)\s+(?<message>.*)$"
        },
        new FileFormatInfo("panther", FileFormat.Pattern, "Windows: setup / upgrade log (Panther setupact.log)",
            @"\\server\c$\Windows\Panther\setupact.log",
            "In-place upgrades and feature updates; setuperr.log in the same folder holds only the errors.")
        {
            Pattern = @"^(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}),\s+(?<level>[A-Za-z]+)\s+(?:\[[^\]]*\]\s+)?(?<channel>\S+)\s+(?<message>.*)$"
        },
        new FileFormatInfo("windowsupdate", FileFormat.Pattern, "Windows: WindowsUpdate.log", null,
            "Windows 10/Server 2016 and later keep this as ETW: run Get-WindowsUpdateLog on the server to write the text file, then point here.")
        {
            Pattern = @"^(?<time>\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}\.\d+)\s+\d+\s+\d+\s+(?<channel>\S+)\s+(?<message>.*)$",
            TimeFormat = "yyyy/MM/dd HH:mm:ss.fffffff"
        },
        new FileFormatInfo("netlogon", FileFormat.Pattern, "Windows: Netlogon log (domain controllers)",
            @"\\server\c$\Windows\debug\netlogon.log",
            "Needs Netlogon debug logging (nltest /dbflag). The log has no year: the current one is used.")
        {
            Pattern = @"^(?<time>\d{2}/\d{2} \d{2}:\d{2}:\d{2}) \[(?<channel>[A-Z_]+)\](?: \[\d+\])? (?<message>.*)$",
            TimeFormat = "MM/dd HH:mm:ss"
        },
        new FileFormatInfo("dns-debug", FileFormat.Pattern, "Windows: DNS Server debug log",
            @"\\server\c$\Windows\System32\dns\dns.log",
            "Needs debug logging in the DNS Manager. The time is the server's local time in its own date format (US shown).")
        {
            Pattern = @"^(?<time>\d{1,2}/\d{1,2}/\d{4} \d{1,2}:\d{2}:\d{2}(?: [AP]M)?) (?<thread>[0-9A-F]+) (?<channel>[A-Z]+)\s+(?<message>.*)$"
        },
        new FileFormatInfo("defender", FileFormat.Generic, "Windows: Defender support log (MPLog)",
            @"\\server\c$\ProgramData\Microsoft\Windows Defender\Support\MPLog-*.log",
            "Scans, detections, signature updates. UTF-16; each line starts with a UTC time.")
        {
            Utc = true
        },
        new FileFormatInfo("robocopy", FileFormat.Generic, "Windows: Robocopy log", null,
            "Lines carry no time: the file's time is used. Errors (ERROR nnn) are picked up as errors."),
        new FileFormatInfo("CmTrace", FileFormat.CmTrace, "Windows: ConfigMgr / Intune / CMTrace log",
            @"\\server\c$\Windows\CCM\Logs\*.log",
            "<![LOG[...]LOG]!> lines: Configuration Manager client and site logs, Intune Management Extension (C:\\ProgramData\\Microsoft\\IntuneManagementExtension\\Logs), MDT. type 3 is an error, 2 a warning."),

        // Other common ones.
        new FileFormatInfo("veeam", FileFormat.Pattern, "Backup: Veeam log",
            @"\\server\c$\ProgramData\Veeam\Backup\*.log", "[05.11.2026 12:00:00.123] <01> Info  message")
        {
            Pattern = @"^\[(?<time>\d{2}\.\d{2}\.\d{4} \d{2}:\d{2}:\d{2}(?:\.\d+)?)\]\s+<(?<channel>\d+)>\s+(?<level>[A-Za-z]+)\s+(?<message>.*)$",
            TimeFormat = "dd.MM.yyyy HH:mm:ss.fff"
        },
        new FileFormatInfo("exchange-tracking", FileFormat.Csv, "Mail: Exchange message tracking log",
            @"\\server\c$\Program Files\Microsoft\Exchange Server\V15\TransportRoles\Logs\MessageTracking\MSGTRK*.LOG",
            "#Fields header, comma separated; times are UTC.")
        {
            TimeField = "date-time", MessageField = "event-id", Utc = true
        },
        new FileFormatInfo("docker", FileFormat.JsonLines, "Container: Docker json-file log",
            @"\\server\c$\ProgramData\docker\containers\*\*-json.log",
            "{\"log\":\"...\",\"stream\":\"stderr\",\"time\":\"...\"}: stderr lines are warnings unless the text says more."),
        new FileFormatInfo("kubernetes", FileFormat.Pattern, "Container: Kubernetes / containerd (CRI) log", null,
            "2026-11-05T12:00:00.123456789Z stderr F message (/var/log/containers/*.log)")
        {
            Pattern = @"^(?<time>\d{4}-\d{2}-\d{2}T\S+) (?<channel>stdout|stderr) [FP] (?<message>.*)$"
        },
        new FileFormatInfo("azdo-agent", FileFormat.Pattern, "DevOps: Azure Pipelines agent log (_diag)",
            @"\\server\c$\agent\_diag\*.log",
            "[2026-11-05 12:00:00Z INFO JobRunner] message: Agent_*.log and Worker_*.log of a self-hosted agent.")
        {
            Pattern = @"^\[(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}Z) (?<level>[A-Z]+) (?<channel>[^\]]+)\] (?<message>.*)$"
        },
    };

    /// <summary>
    /// Everything the log-format picker shows: general formats first (the ones most sources use),
    /// then the named apps and products in alphabetical order.
    /// </summary>
    public static IReadOnlyList<FileFormatInfo> All { get; } =
        General.Concat(Named.OrderBy(i => i.Label, StringComparer.OrdinalIgnoreCase)).ToList();
}
