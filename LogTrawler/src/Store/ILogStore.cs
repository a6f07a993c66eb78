/*
 * Declares the log store contract and the types it exchanges. Records go in through AppendAsync,
 * come back a page at a time through SearchAsync with a LogFilter, and leave through the zip and
 * CSV exports. StoreValues lists the source ids and providers found in a time range. StoreInfo
 * gives the store's folder, day-file count, size, record count and oldest and newest times.
 */
namespace LogTrawler.Store;

public interface ILogStore : IDisposable
{
    bool CanWrite { get; }
    Task<int> AppendAsync(IReadOnlyList<LogRecord> records, CancellationToken ct = default);
    Task<LogPage> SearchAsync(LogFilter filter, CancellationToken ct = default);
    Task<StoreValues> GetValuesAsync(DateTime? fromUtc, DateTime? toUtc, CancellationToken ct = default);
    Task<StoreInfo> GetInfoAsync(CancellationToken ct = default);
    /// <summary>
    /// The current time is passed in rather than read inside, so the caller fixes the cutoff and
    /// tests can repeat it exactly.
    /// </summary>
    Task<int> ApplyRetentionAsync(int keepDays, DateTime nowUtc, CancellationToken ct = default);
    Task<int> ExportZipAsync(string zipPath, DateTime? fromUtc, DateTime? toUtc, CancellationToken ct = default);
    Task<long> ExportCsvAsync(LogFilter filter, string csvPath, long maxRows, CancellationToken ct = default);
}

public sealed class LogFilter
{
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    /// <summary>Words to find in the message.</summary>
    public string Text { get; set; } = "";
    /// <summary>Unknown means any level.</summary>
    public LogSeverity MinLevel { get; set; }
    /// <summary>Empty means all.</summary>
    public List<string> SourceIds { get; set; } = [];
    /// <summary>Empty means all; the values come from <see cref="LogTypes.ProvidersFor"/>.</summary>
    public List<string> Providers { get; set; } = [];
    /// <summary><see cref="HiddenMessages"/> rules to leave out.</summary>
    public List<string> HiddenRules { get; set; } = [];
    public int Skip { get; set; }
    /// <summary>
    /// Skip and Take page the search; unless a caller sets Take, a page asks for 500 records.
    /// </summary>
    public int Take { get; set; } = 500;
}

public sealed class LogPage
{
    public List<LogRecord> Records { get; set; } = [];
    public bool HasMore { get; set; }
}

/// <summary>What a time range holds.</summary>
public sealed class StoreValues
{
    public List<string> SourceIds { get; set; } = [];
    public List<string> Providers { get; set; } = [];
}

public sealed class StoreInfo
{
    public string Folder { get; set; } = "";
    public int DayFiles { get; set; }
    public long Bytes { get; set; }
    public long Records { get; set; }
    public DateTime? OldestUtc { get; set; }
    public DateTime? NewestUtc { get; set; }
}
