using System;

namespace LogTrawler;

/// <summary>One event, whatever the source was.
///
/// Identified by (SourceId, Key), so re-reading an overlapping window
/// cannot add duplicates.
/// </summary>
public sealed class LogRecord
{
    /// <summary>
    /// Not part of the identity; duplicates are recognised by SourceId together with Key.
    /// </summary>
    public long Id { get; set; }

    /// <summary>When it happened, in UTC.</summary>
    public DateTime TimeUtc { get; set; }
    public string SourceId { get; set; } = "";
    public string Host { get; set; } = "";
    public LogSeverity Level { get; set; }
    public string Channel { get; set; }
    /// <summary>The Windows Event ID, when there is one.</summary>
    public long? EventId { get; set; }
    public string Provider { get; set; }
    public string Message { get; set; } = "";
    /// <summary>What was actually read: the event XML, a SQL row as XML, or the log line.</summary>
    public string RawText { get; set; } = "";
    /// <summary>Where it came from: a file path, or a SQL error log and line.</summary>
    public string FilePath { get; set; }
    public long? Offset { get; set; }
    /// <summary>How the same event is recognised if the source is read twice.</summary>
    public string Key { get; set; } = "";
}
