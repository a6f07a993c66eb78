namespace LogTrawler;

/// <summary>
/// Unknown comes first so that a default or uninitialised value means Unknown, not Trace.
/// </summary>
public enum LogSeverity { Unknown, Trace, Debug, Information, Warning, Error, Critical }

public static class SourceKinds
{
    public const string EventLog = "EventLog";
    public const string FileShare = "FileShare";
    public const string SqlServer = "SqlServer";
}

public enum FileFormat
{
    Generic,
    IisW3c,      // IIS web logs: "#Fields:" directive + space-delimited rows
    SerilogText,
    Clef,        // Serilog CLEF newline-delimited JSON
    SqlErrorLog,
    SqlAgentLog,
    JsonLines,
    Pattern,
    NLogText,
    Log4NetText,
    Csv,
    DhcpServer,
    W3c,
    WindowsFirewall,
    HttpErr,
    Syslog,
    SsrsLog,
    SsasLog,
    SqlSetupLog,
    /// <summary>
    /// logfmt — <c>key=value</c> pairs joined by spaces.
    /// </summary>
    Logfmt,
    /// <summary>Combined Log Format / Extended Log Format web access logs (Apache + nginx default).</summary>
    AccessLog,
    /// <summary>MECM / ccmexec CMTrace text logs — <c>&lt;![LOG[msg]LOG]!&gt;&lt;time=… type=1 thread=… component=…&gt;</c>.</summary>
    CmTrace,
}

public static class RecordLimits
{
    /// <summary>
    /// Message text is capped lower than the raw line.
    /// </summary>
    public const int MaxMessageChars = 16_000;
    public const int MaxRawChars = 32_000;
}

public enum SqlAuthMode
{
    Windows,
    SqlLogin,
}

public static class SqlLogDefaults
{
    /// <summary>
    /// UNC glob whose MSSQL* folder matches any instance, and whose trailing * also matches rotated
    /// files such as ERRORLOG.1.
    /// </summary>
    public const string ErrorLogGlob = "\\\\server\\c$\\Program Files\\Microsoft SQL Server\\MSSQL*\\MSSQL\\Log\\ERRORLOG*";
    public const string AgentLogGlob = "\\\\server\\c$\\Program Files\\Microsoft SQL Server\\MSSQL*\\MSSQL\\Log\\SQLAGENT.*";
}

/// <summary>
/// Every stream is its own power of two, so the values can be combined with bitwise OR.
/// </summary>
[Flags]
public enum SqlStreams
{
    None = 0,
    ErrorLog = 1,
    AgentErrorLog = 2,
    AgentJobHistory = 4,
    BackupHistory = 8,
    DatabaseMail = 16,
    DefaultTrace = 32,
    SystemHealth = 64,
    AlwaysOnHealth = 128,
    AuditFiles = 256,
    SsisLog = 512,
    /// <summary>
    /// Sum of the ten streams, 1 through 512. A new stream needs the next power of two, and this
    /// value must grow to match.
    /// </summary>
    All = 1023,
}
