namespace LogTrawler.Store;

public interface ILogStore : IDisposable
{
    bool CanWrite { get; }
    Task<int> AppendAsync(IReadOnlyList<LogRecord> records, CancellationToken ct = default);
    Task<LogPage> SearchAsync(LogFilter filter, CancellationToken ct = default);
    Task<StoreValues> GetValuesAsync(DateTime? fromUtc, DateTime? toUtc, CancellationToken ct = default);
    Task<StoreInfo> GetInfoAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes the current time as an argument instead of reading the clock, and returns a count.
    /// </summary>
    Task<int> ApplyRetentionAsync(int keepDays, DateTime nowUtc, CancellationToken ct = default);
    Task<int> ExportZipAsync(string zipPath, DateTime? fromUtc, DateTime? toUtc, CancellationToken ct = default);
    /// <summary>
    /// The maxRows argument caps the export, and the long result is a row total.
    /// </summary>
    Task<long> ExportCsvAsync(LogFilter filter, string csvPath, long maxRows, CancellationToken ct = default);
}
