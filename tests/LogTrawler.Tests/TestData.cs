/*
 * Sends every path built from LOGTRAWLER_DATA into a temp folder unique to this run, and supplies
 * a store that only appends. The module initializer runs when the test assembly loads, so the
 * variable is already set when the first test starts. NewFolder hands out fresh subfolders of that
 * root. MemoryStore keeps appended records in a list for tests of the collection path.
 */
using System.Runtime.CompilerServices;
using LogTrawler.Store;

namespace LogTrawler.Tests;

/// <summary>Points LOGTRAWLER_DATA at a temp folder before any test touches AppPaths.</summary>
internal static class TestData
{
    /// <summary>
    /// A new GUID for each process, so two runs never share a root.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "logtrawler-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("LOGTRAWLER_DATA", Root);

    /// <summary>A new empty folder under the test data root.</summary>
    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>Keeps appended records in memory, for tests of the collection path.</summary>
internal sealed class MemoryStore : ILogStore
{
    public readonly List<LogRecord> Records = [];
    public bool CanWrite => true;
    public Task<int> AppendAsync(IReadOnlyList<LogRecord> records, CancellationToken ct = default)
    {
        // Every record is added, duplicates included, and the whole count is reported as written.
        Records.AddRange(records);
        return Task.FromResult(records.Count);
    }
    /// <summary>
    /// Only appending is supported; any search, export, info or retention call throws
    /// NotSupportedException, so a test that reaches one fails.
    /// </summary>
    public Task<LogPage> SearchAsync(LogFilter filter, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<StoreValues> GetValuesAsync(DateTime? fromUtc, DateTime? toUtc, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<StoreInfo> GetInfoAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<int> ApplyRetentionAsync(int keepDays, DateTime nowUtc, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<int> ExportZipAsync(string zipPath, DateTime? fromUtc, DateTime? toUtc, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<long> ExportCsvAsync(LogFilter filter, string csvPath, long maxRows, CancellationToken ct = default) => throw new NotSupportedException();
    public void Dispose() { }
}
