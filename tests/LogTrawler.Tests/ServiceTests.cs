/*
 * Tests the service loop in Program. A PollRequest marker file forces a poll of chosen sources;
 * DiskCheckpointStore must keep checkpoints on disk across instances; and a file source is run end
 * to end through CollectionEngine, SqliteLogStore and the status file, with and without a license.
 * Each instance works in its own temp folder, which is deleted on dispose.
 */
using LogTrawler.Collection;
using LogTrawler.Licensing;
using LogTrawler.Sources;
using LogTrawler.Store;
using Xunit;

namespace LogTrawler.Tests;

public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// The folder is created when the field is initialised, so FullName is an existing path before
    /// any test runs.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lt-service-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A source that counts ReadAsync calls per id in the shared dictionary and returns an empty
    /// batch each time.
    /// </summary>
    private sealed class CountingSource(string id, Dictionary<string, int> reads) : ILogSource
    {
        public string SourceId => id;
        public string Name => id;
        public string Kind => "FileShare";
        public Task<SourceBatch> ReadAsync(string checkpoint, int maxRecords, CancellationToken ct)
        {
            // The lock protects the shared dictionary in case the engine reads sources
            // concurrently; the first read of an id stores 1.
            lock (reads) reads[id] = reads.TryGetValue(id, out var n) ? n + 1 : 1;
            return Task.FromResult(new SourceBatch());
        }
        public Task<SourceTestResult> TestAsync(CancellationToken ct) => Task.FromResult(new SourceTestResult(true, ""));
    }

    [Fact]
    public async Task PollRequestForcesOnlyTheSourcesItNames()
    {
        var reads = new Dictionary<string, int>();
        using var store = new SqliteLogStore(Path.Combine(_dir, "Store"), true, true);
        // The factory gives every configured source a counting source, so the reads dictionary
        // shows exactly which sources were polled.
        var engine = new CollectionEngine(store, new MemoryCheckpointStore(), c => new CountingSource(c.Id, reads));
        var config = new LogTrawlerConfig { Sources = { new() { Id = "a", Name = "a" }, new() { Id = "b", Name = "b" }, new() { Id = "c", Name = "c" } } };
        var marker = Path.Combine(_dir, "PollRequest");

        // With no marker file present, there is no request.
        Assert.Null(Program.TakePollRequest(marker));
        // The first run polls every source once, giving counts of 1, 1, 1.
        await Program.RunOnceAsync(engine, config, true, null, default);   // first run: all due
        await Program.RunOnceAsync(engine, config, true, null, default);   // none due now
        // The request names "A" in upper case. Its count still rises to 2, so ids are matched
        // without regard to case.
        PollRequest.Write(marker, new PollRequest(new HashSet<string> { "A", "c" }));
        await Program.RunOnceAsync(engine, config, true, Program.TakePollRequest(marker), default);
        // Taking the request deletes the marker, so a request is served only once.
        Assert.False(File.Exists(marker));
        // Only a and c were forced; b was not due and stayed at 1.
        Assert.Equal([2, 1, 2], new[] { "a", "b", "c" }.Select(id => reads[id]));

        // PollRequest.Everything forces every source, taking the counts from 2, 1, 2 to 3, 2, 3.
        PollRequest.Write(marker, PollRequest.Everything);
        await Program.RunOnceAsync(engine, config, true, Program.TakePollRequest(marker), default);
        Assert.Equal([3, 2, 3], new[] { "a", "b", "c" }.Select(id => reads[id]));
    }

    [Fact]
    public void CheckpointsOutliveTheirStore()
    {
        var before = DateTime.UtcNow.AddSeconds(-2);
        // The key contains backslashes and a colon. The value is saved by one instance and loaded
        // by a new one over the same folder.
        new DiskCheckpointStore(_dir).Save(@"\\share\logs:*", "position 1");

        var again = new DiskCheckpointStore(_dir);
        Assert.Equal("position 1", again.Load(@"\\share\logs:*"));
        // The save time must fall within two seconds either side of the test, allowing for clock
        // resolution.
        Assert.InRange(again.LastSavedUtc(@"\\share\logs:*")!.Value, before, DateTime.UtcNow.AddSeconds(2));
        // Unknown keys give null for both the value and the save time.
        Assert.Null(again.Load("other"));
        Assert.Null(again.LastSavedUtc("other"));

        again.Delete(@"\\share\logs:*");
        // A new instance finds nothing after the delete, so deletion reaches the disk.
        Assert.Null(new DiskCheckpointStore(_dir).Load(@"\\share\logs:*"));
    }

    // A file source run through the engine, the store and the status file, as the service does it.
    private async Task<(StatusFile Status, List<LogRecord> Stored)> RunFileSource(bool licensed)
    {
        var log = Path.Combine(_dir, "app.log");
        // Three lines without timestamps; the licensed test expects all three as separate records.
        File.WriteAllText(log, "first line\nsecond line\nthird line\n");
        var config = new LogTrawlerConfig
        {
            Sources = { new() { Id = "app", Name = "App log", Kind = "FileShare", Files = { Paths = { log }, Format = FileFormat.Generic } } },
        };
        using var store = new SqliteLogStore(Path.Combine(_dir, "Store"), config.FullTextSearch, canWrite: true);
        // Checkpoints go into a separate subfolder of the same temp folder as the store.
        var engine = new CollectionEngine(store, new DiskCheckpointStore(Path.Combine(_dir, "Checkpoints")), c => SourceFactory.Create(c));
        var statusFile = Path.Combine(_dir, "State", "status.json");

        await Program.RunOnceAsync(engine, config, licensed, null, default);
        Program.WriteStatus(statusFile, engine, "1.2.3", licensed, null, 0);
        // Reads back the status JSON the service wrote and every record in the store, using an
        // empty filter.
        return (JsonStore.Read<StatusFile>(statusFile)!, (await store.SearchAsync(new LogFilter())).Records);
    }

    [Fact]
    public async Task UnlicensedRunStoresNothingAndSaysSo()
    {
        // Uses the real license check; the assertions expect the test environment to have no
        // license.
        var (status, stored) = await RunFileSource(AppLicense.IsAllowedToRun);

        Assert.Empty(stored);
        Assert.False(status.Licensed);
        Assert.Equal(AppLicense.StatusText(), status.License);
        Assert.StartsWith("Not licensed", status.License);
        // An unlicensed run reports no sources in the status file.
        Assert.Empty(status.Sources);
    }

    [Fact]
    public async Task LicensedRunStoresTheFileSourcesRecords()
    {
        var (status, stored) = await RunFileSource(licensed: true);

        Assert.Equal(["first line", "second line", "third line"], stored.Select(r => r.Message).OrderBy(m => m));
        Assert.All(stored, r => Assert.Equal("app", r.SourceId));
        Assert.True(status.Licensed);
        var source = Assert.Single(status.Sources);
        // The source reports state "Ok" with 3 records in total, and its checkpoint time is set.
        Assert.Equal(("Ok", 3L), (source.State, source.RecordsTotal));
        Assert.NotNull(source.LastCheckpointUtc);
    }
}
