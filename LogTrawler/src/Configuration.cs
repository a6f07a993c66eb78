using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace LogTrawler;

// --- The settings ---------------------------------------------------------

/// <summary>LogTrawler_Settings — LogTrawler.json is reloaded when it changes.
/// </summary>
public sealed class LogTrawlerConfig
{
    /// <summary>
    /// Bound as text; the name is not checked against Serilog levels anywhere here.
    /// </summary>
    public string LogLevel { get; set; } = "Information";

    /// <summary>Ship the product's own logs to Community Humio.
    /// </summary>
    public bool HumioEnabled { get; set; } = true;

    /// <summary>The Humio INGEST token. Leave it empty to use the built-in one.
    /// The LOGTRAWLER_HUMIO_TOKEN environment variable beats anything set here.
    /// Treat it like a password when it is in the file.
    /// </summary>
    public string HumioIngestToken { get; set; } = "";

    /// <summary>Where the collected events live; empty means ProgramData\LogTrawler\Store.</summary>
    public string DataFolder { get; set; } = "";

    /// <summary>Events older than this are pruned.</summary>
    public int RetentionDays { get; set; } = 30;

    /// <summary>How often to read a source that does not set its own interval.</summary>
    public int DefaultPollSeconds { get; set; } = 300;

    public int MaxConcurrentSources { get; set; } = 4;
    public int BatchSize { get; set; } = 1000;
    public bool FullTextSearch { get; set; } = true;

    /// <summary>Where the events come from.</summary>
    public List<SourceConfig> Sources { get; set; } = new();

    public List<AlertRule> AlertRules { get; set; } = new();
}

/// <summary>One place to read from. Only the block matching Kind is used.</summary>
public sealed class SourceConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>"EventLog", "FileShare" or "SqlServer".</summary>
    public string Kind { get; set; } = SourceKinds.EventLog;

    public bool Enabled { get; set; } = true;
    /// <summary>Where it comes from: left empty, the machine behind the source.
    /// Set it to group sources yourself.</summary>
    public string Host { get; set; } = "";
    /// <summary>
    /// Validation allows 0 or at least 5; anything from 1 to 4 is rejected.
    /// </summary>
    public int PollSeconds { get; set; }   // 0 = DefaultPollSeconds
    public EventLogSettings EventLog { get; set; } = new();
    public FileSourceSettings Files { get; set; } = new();
    public SqlServerSettings Sql { get; set; } = new();
}

public sealed class EventLogSettings
{
    /// <summary>Empty or "." is this computer; anything else is read over the network.</summary>
    public string Machine { get; set; } = "";
    public string Channel { get; set; } = "Application";
    public int InitialLookbackHours { get; set; } = 24;
    /// <summary>Only for a machine the service account cannot log into.</summary>
    public string UserName { get; set; } = "";
    /// <summary>
    /// Holds the CredentialProtector output (base64), never the plain password.
    /// </summary>
    public string PasswordProtected { get; set; } = "";
}

/// <summary>Text files: logs other software writes and event logs that were exported.</summary>
public sealed class FileSourceSettings
{
    public List<string> Paths { get; set; } = new();   // wildcards and folders allowed
    public FileFormat Format { get; set; }
    /// <summary>Optional: the file's own name for the level field. Empty is fine.</summary>
    public string LevelField { get; set; } = "";
    /// <summary>Only when Format is Pattern: the regular expression, with a named
    /// group called time, level or message.
    /// </summary>
    public string Pattern { get; set; } = "";
    /// <summary>The file's own name for the time field.</summary>
    public string TimeField { get; set; } = "";
    /// <summary>The file's own name for the message field.</summary>
    public string MessageField { get; set; } = "";
    /// <summary>CSV only: the .NET date format of the time column.</summary>
    public string TimeFormat { get; set; } = "";
    /// <summary>CSV only: how the columns are separated. Empty for the default; one character, or "tab" for tab-separated.</summary>
    public string Delimiter { get; set; } = "";
    /// <summary>Generic only: how a new entry starts.</summary>
    public string LineStartRegex { get; set; } = "";
    /// <summary>Generic only: how long to wait for an entry's later lines before it is saved anyway.</summary>
    public int IdleFlushSeconds { get; set; } = 5;
    /// <summary>Whose time the times in the file are: false (the default) is the time on the computer the file came from, true is already UTC.</summary>
    public bool AssumeUtc { get; set; }
    public int InitialLookbackHours { get; set; } = 24;
    /// <summary>A pre-defined format these settings follow.</summary>
    public string Preset { get; set; } = "";
}

public sealed class SqlServerSettings
{
    public string Instance { get; set; } = "";
    public SqlAuthMode Auth { get; set; }
    public string UserName { get; set; } = "";
    public string PasswordProtected { get; set; } = "";
    public bool Encrypt { get; set; }
    public bool TrustServerCertificate { get; set; } = true;
    public int ConnectTimeoutSeconds { get; set; } = 15;
    public int CommandTimeoutSeconds { get; set; } = 60;
    /// <summary>Connect with read-only application intent (for a replica).</summary>
    public bool ReadOnlyIntent { get; set; }
    /// <summary>
    /// Default is three streams; validation rejects 0 or any bit outside <see cref="SqlStreams.All"/>.
    /// </summary>
    public SqlStreams Streams { get; set; } = SqlStreams.ErrorLog | SqlStreams.AgentErrorLog | SqlStreams.AgentJobHistory;
    public int InitialLookbackHours { get; set; } = 24;
    /// <summary>AuditFiles only: the audit files, with a * for the rollover number (D:\Audit\Server_*.sqlaudit).</summary>
    public string AuditPath { get; set; } = "";
    /// <summary>ErrorLog: how many old archives besides the current error log to read on each pass (0 to 99).</summary>
    public int MaxErrorLogArchives { get; set; } = 6;
    /// <summary>ErrorLog: read the error log file itself.</summary>
    public bool ReadErrorLogFile { get; set; } = true;
    /// <summary>Error log file: where the instance writes it — left empty, derived from the error log path.</summary>
    public string ErrorLogFolder { get; set; } = "";
}

public sealed class AlertRule
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>Empty means all sources.</summary>
    public List<string> SourceIds { get; set; } = new();
    public LogSeverity MinLevel { get; set; } = LogSeverity.Error;
    public string MatchText { get; set; } = "";
    /// <summary>Fire when at least this many matching events arrive within the window.</summary>
    public int Threshold { get; set; } = 1;
    public int WindowMinutes { get; set; } = 5;
    public int CooldownMinutes { get; set; } = 60;
}

public static class LogTrawlerConfigDefaults
{
    /// <summary>The factory settings: the two local Windows event logs.</summary>
    public static LogTrawlerConfig Create()
    {
        // Kept apart from the file so LiveConfig can serve these before the first successful bind.
        var config = new LogTrawlerConfig();
        foreach (var channel in new[] { "Application", "System" })
        {
            config.Sources.Add(new SourceConfig
            {
                Id = "local-" + channel.ToLowerInvariant(),
                Name = "This computer - " + channel,
                Kind = SourceKinds.EventLog,
                EventLog = { Channel = channel }
            });
        }
        return config;
    }
}

// --- Loading and watching the file ----------------------------------------

/// <summary>Reloads LogTrawler_Settings when LogTrawler.json changes, and keeps
/// the last good settings when the file cannot be parsed or bound.
/// </summary>
public sealed class LiveConfig
{
    private readonly IConfigurationRoot _root;
    /// <summary>
    /// Starts from the factory settings, so Current never returns null even when the first bind
    /// fails.
    /// </summary>
    private LogTrawlerConfig _lastGood = LogTrawlerConfigDefaults.Create();

    public LiveConfig(string? path = null)
    {
        path ??= AppPaths.ConfigFilePath;
        // Runs before the builder so a fresh install has a file to watch; if writing fails,
        // Optional keeps the build working.
        ConfigLoader.EnsureDefaultConfig(path);
        _root = new ConfigurationBuilder()
            .SetBasePath(Path.GetDirectoryName(path)!)
            .AddJsonFile(source =>
            {
                source.Path = Path.GetFileName(path);
                source.Optional = true;
                source.ReloadOnChange = true;
                // Must follow setting Path, because the file provider is resolved from the base
                // path plus that path.
                source.ResolveFileProvider();
                source.OnLoadException = ctx =>
                {
                    Log.Error(ctx.Exception, "LogTrawler.json could not be parsed; keeping the previous settings");
                    // Without Ignore the reload exception would propagate; with it the root keeps
                    // its previous data.
                    ctx.Ignore = true;   // keep serving the last good values
                };
            }).Build();
    }

    public LogTrawlerConfig Current
    {
        get
        {
            try
            {
                // Binds again on every read, so callers see a reload at once but pay for the
                // binding on each access.
                _lastGood = ConfigLoader.Bind(_root.GetSection(AppPaths.SettingsSection));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "LogTrawler.json could not be bound; keeping the previous settings");
            }
            return _lastGood;
        }
    }
}

public static class ConfigLoader
{
    /// <summary>
    /// A missing section binds to null and turns into all-default settings, not the factory
    /// sources.
    /// </summary>
    public static LogTrawlerConfig Bind(IConfigurationSection section) =>
        section.Get<LogTrawlerConfig>() ?? new LogTrawlerConfig();

    public static void EnsureDefaultConfig(string path)
    {
        // An existing file is never overwritten, even when it is empty or broken.
        if (File.Exists(path)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, Serialize(LogTrawlerConfigDefaults.Create()));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            Log.Warning(ex, "Could not write the default config to {Path}", path);
        }
    }

    public static string Serialize(LogTrawlerConfig config) =>
        JsonSerializer.Serialize(
            new Dictionary<string, LogTrawlerConfig> { [AppPaths.SettingsSection] = config },
            JsonStore.Options);

    /// <summary>Saves LogTrawler.json atomically. LiveConfig picks the change up.
    ///
    /// Overwrites LogTrawler.json, so anything not carried over in the settings
    /// is lost.
    /// </summary>
    public static void Save(LogTrawlerConfig config, string? path = null)
    {
        path ??= AppPaths.ConfigFilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The process id in the temp name keeps the service and the dashboard from writing the
        // same temp file.
        var temp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temp, Serialize(config));
        // The move replaces the file in one step, so the watcher never reads a half-written file.
        File.Move(temp, path, overwrite: true);
    }

    public static LogTrawlerConfig Parse(string json)
    {
        // Goes through the configuration binder, not System.Text.Json, so pasted text binds
        // exactly as the live file would.
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
        var config = new ConfigurationBuilder().AddJsonStream(stream).Build();
        return Bind(config.GetSection(AppPaths.SettingsSection));
    }
}

public static class ConfigValidator
{
    /// <summary>Only the blocks matching Kind are validated — a dormant file share keeps no
    /// path and cannot break a SQL Server source.
    /// </summary>
    public static List<string> Validate(LogTrawlerConfig c)
    {
        var errors = new List<string>();
        if (c.RetentionDays < 1) errors.Add("Retention must be at least 1 day.");
        if (c.DefaultPollSeconds < 5) errors.Add("The default poll interval must be at least 5 seconds.");
        if (c.MaxConcurrentSources is < 1 or > 64) errors.Add("Concurrent sources must be between 1 and 64.");
        if (c.BatchSize is < 10 or > 100_000) errors.Add("Batch size must be between 10 and 100000.");
        // A relative folder would resolve against the process's working directory, so only fully
        // qualified paths pass.
        if (!string.IsNullOrWhiteSpace(c.DataFolder) && !Path.IsPathFullyQualified(c.DataFolder.Trim()))
            errors.Add("The data folder must be a full path (for example D:\\LogTrawlerData).");

        // Ids are compared ignoring case, so "Local-App" and "local-app" count as duplicates.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in c.Sources)
        {
            // Falls back to the id so messages still name the source when Name is blank.
            var label = string.IsNullOrWhiteSpace(source.Name) ? source.Id : source.Name;
            if (string.IsNullOrWhiteSpace(source.Id)) errors.Add($"A source ('{label}') has no id.");
            else if (!ids.Add(source.Id)) errors.Add($"Two sources share the id '{source.Id}'.");
            if (string.IsNullOrWhiteSpace(source.Name)) errors.Add($"Source '{source.Id}' has no name.");
            if (source.PollSeconds is < 0 or (> 0 and < 5)) errors.Add($"'{label}': the poll interval must be 0 (default) or at least 5 seconds.");

            switch (source.Kind)
            {
                case SourceKinds.EventLog:
                    if (string.IsNullOrWhiteSpace(source.EventLog.Channel)) errors.Add($"'{label}' has no Event Log channel.");
                    if (source.EventLog.InitialLookbackHours < 0) errors.Add($"'{label}': the lookback cannot be negative.");
                    break;

                case SourceKinds.FileShare:
                    // A list with only blank entries counts as having no path.
                    if (source.Files.Paths.Count == 0 || source.Files.Paths.All(string.IsNullOrWhiteSpace))
                        errors.Add($"'{label}' has no file path.");
                    if (source.Files.IdleFlushSeconds < 1) errors.Add($"'{label}': the idle flush time must be at least 1 second.");
                    if (source.Files.Format == FileFormat.Generic && !string.IsNullOrWhiteSpace(source.Files.LineStartRegex))
                    {
                        try { _ = new System.Text.RegularExpressions.Regex(source.Files.LineStartRegex); }
                        catch (ArgumentException) { errors.Add($"'{label}': the line-start pattern is not a valid regular expression."); }
                    }
                    // The preset may supply the pattern, so the checks below use the effective
                    // settings, not the raw Pattern field.
                    var files = LogTrawler.Sources.FileFormatCatalog.Effective(source.Files);
                    if (source.Files.Format == FileFormat.Pattern)
                    {
                        if (string.IsNullOrWhiteSpace(files.Pattern))
                            errors.Add($"'{label}': the Custom pattern format needs a pattern.");
                        else
                        {
                            try
                            {
                                var regex = new System.Text.RegularExpressions.Regex(files.Pattern);
                                // "msg" is also accepted even though the message names only time,
                                // level and message.
                                if (!regex.GetGroupNames().Any(g => g == "message" || g == "msg" || g == "time" || g == "level"))
                                    errors.Add($"'{label}': the pattern needs at least one named group: (?<time>...), (?<level>...) or (?<message>...).");
                            }
                            catch (ArgumentException)
                            {
                                errors.Add($"'{label}': the pattern is not a valid regular expression.");
                            }
                        }
                    }
                    // Trimmed before the check, so " ; " passes as a single character.
                    if (!string.IsNullOrWhiteSpace(source.Files.Delimiter)
                        && source.Files.Delimiter.Trim().Length != 1
                        && !source.Files.Delimiter.Trim().Equals("tab", StringComparison.OrdinalIgnoreCase))
                        errors.Add($"'{label}': the delimiter must be one character, or the word tab.");
                    break;

                case SourceKinds.SqlServer:
                    var sql = source.Sql;
                    if (string.IsNullOrWhiteSpace(sql.Instance)) errors.Add($"'{label}' has no SQL Server instance.");
                    if (sql.Auth == SqlAuthMode.SqlLogin && string.IsNullOrWhiteSpace(sql.UserName))
                        errors.Add($"'{label}': a SQL login needs a user name.");
                    if (sql.Auth == SqlAuthMode.SqlLogin && string.IsNullOrEmpty(sql.PasswordProtected))
                        errors.Add($"'{label}': a SQL login needs a password.");
                    if (sql.Streams == 0 || (sql.Streams & ~SqlStreams.All) != 0)
                        errors.Add($"'{label}': pick at least one valid SQL Server stream.");
                    if (sql.Streams.HasFlag(SqlStreams.AuditFiles) && string.IsNullOrWhiteSpace(sql.AuditPath))
                        errors.Add($"'{label}': the AuditFiles stream needs the audit file path (with a * in the file name).");
                    if (sql.Streams.HasFlag(SqlStreams.AuditFiles)
                        && !string.IsNullOrWhiteSpace(sql.AuditPath) && !sql.AuditPath.Contains('*'))
                        errors.Add($"'{label}': the audit path needs a file name pattern with a * (for example D:\\Audit\\Server_*.sqlaudit).");
                    // these streams scan whole files on the server every pass
                    if (source.PollSeconds is >= 5 and < 300 && (sql.Streams & ~(SqlStreams.ErrorLog | SqlStreams.AgentErrorLog | SqlStreams.DefaultTrace)) == 0 && sql.Streams != 0)
                        errors.Add($"'{label}': only the error log and default trace streams are ticked, which are read at most every 5 minutes (they scan whole files on the server). Set the poll interval to 0 or at least 300 seconds.");
                    if (sql.InitialLookbackHours < 0) errors.Add($"'{label}': the lookback cannot be negative.");
                    if (sql.ConnectTimeoutSeconds is < 1 or > 300) errors.Add($"'{label}': the connect timeout must be between 1 and 300 seconds.");
                    if (sql.CommandTimeoutSeconds is < 1 or > 3600) errors.Add($"'{label}': the command timeout must be between 1 and 3600 seconds.");
                    if (sql.MaxErrorLogArchives is < 0 or > 99)
                        errors.Add($"'{label}': the number of error log archives must be between 0 and 99.");
                    break;

                default:
                    errors.Add($"'{label}' has an unknown kind '{source.Kind}'.");
                    break;
            }
        }
        return errors;
    }
}
