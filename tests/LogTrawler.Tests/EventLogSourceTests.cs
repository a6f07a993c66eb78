using System.ComponentModel;
using System.Runtime.InteropServices;
using LogTrawler.Collection;
using LogTrawler.Sources;
using LogTrawler.Store;
using Xunit;

namespace LogTrawler.Tests;

public class EventLogSourceTests
{
    /// <summary>
    /// A fixed clock keeps the 24-hour lookback, the checkpoint times and the record keys the same
    /// on every run.
    /// </summary>
    private static readonly DateTime Now = new(2025, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>A channel held in memory; ids and times as given, read oldest first.</summary>
    private sealed class FakeBackend : IEventLogBackend, IEventLogBackendFactory
    {
        public List<RawEvent> Events = [];
        public EventChannelInfo? Info;
        public List<(long? After, DateTime? Since, int Max)> Reads = [];
        public Exception? Fail;

        public IEventLogBackend Create(EventLogSettings settings) => this;

        public EventChannelInfo GetInfo(string channel)
        {
            if (Fail != null) throw Fail;
            // With no events and no Info set, the channel reports first id 0, last id -1 and count
            // 0; otherwise it reports the smallest id, the largest id and the count.
            return Info ?? (Events.Count == 0
                ? new EventChannelInfo(0, -1, 0)
                : new EventChannelInfo(Events.Min(e => e.RecordId), Events.Max(e => e.RecordId), Events.Count));
        }

        public IReadOnlyList<RawEvent> Read(string channel, long? afterRecordId, DateTime? sinceUtc, int max, out bool more)
        {
            Reads.Add((afterRecordId, sinceUtc, max));
            // The record id is compared strictly, so resuming after 3 skips record 3; the time is
            // compared inclusively.
            var hits = Events.Where(e => (afterRecordId == null || e.RecordId > afterRecordId) && (sinceUtc == null || e.TimeUtc >= sinceUtc)).ToList();
            // More is set only when something is left over: 3 hits with max 2 return two events
            // and more = true.
            more = hits.Count > max;
            return hits.Take(max).ToList();
        }

        public void Dispose() { }
    }

    /// <summary>
    /// The event id is 100 plus the record id, so tests get the record back by subtracting 100.
    /// </summary>
    private static RawEvent Ev(long id, double hoursAgo, int? level = 4, string? message = "m") =>
        new(id, Now.AddHours(-hoursAgo), level, null, 100 + (int)id, "Prov", "HOSTA", message, "<Event/>");

    /// <summary>
    /// The channel is padded with spaces, and keys and records still show "Application". An empty
    /// machine is matched by checkpoints written with ".".
    /// </summary>
    private static EventLogSource Source(FakeBackend backend, string machine = "") =>
        new(new SourceConfig { Id = "s1", EventLog = new EventLogSettings { Machine = machine, Channel = " Application " } }, backend, () => Now);

    /// <summary>
    /// The doubled braces are literal JSON braces. LastTimeTicks is always one hour before Now.
    /// </summary>
    private static string Cp(long last, string machine = ".", string channel = "Application") =>
        $"{{\"Machine\":\"{machine}\",\"Channel\":\"{channel}\",\"LastRecordId\":{last},\"LastTimeTicks\":{Now.AddHours(-1).Ticks}}}";

    [Fact]
    public async Task CollectorStoresTheLookbackWindowInBatchesThenResumesAfterTheLastRecord()
    {
        var backend = new FakeBackend { Events = [Ev(1, 30), Ev(2, 5, 2), Ev(3, 2, 3), Ev(4, 1, null, " ")] };
        var store = new MemoryStore();
        var checkpoints = new MemoryCheckpointStore();
        var collector = new SourceCollector(store, checkpoints, () => Now);

        // Record 1 is 30 hours old and outside the lookback. The first read returns 2 and 3 and
        // reports more, so the collector reads again after 3 in the same poll.
        var first = await collector.PollAsync(Source(backend), 2, 30, default);

        Assert.Null(first.Error);
        Assert.Equal([2L, 3, 4], store.Records.Select(r => r.EventId!.Value - 100));
        Assert.Equal((null, Now.AddHours(-24), 2), backend.Reads[0]);
        Assert.Equal((3L, null, 2), backend.Reads[1]);
        var r = store.Records[2];
        // Record 4 has no level and a blank message, which gives Unknown and the placeholder text
        // below.
        Assert.Equal(("HOSTA", "Application", "Prov", LogSeverity.Unknown), (r.Host, r.Channel, r.Provider, r.Level));
        Assert.Equal("Event 104 from Prov (no description available)", r.Message);
        Assert.Equal($"s1|Application|4|{Now.AddHours(-1).Ticks}", r.Key);

        backend.Events.Add(Ev(5, 0.5));
        // The second poll resumes from the checkpoint's record id with no time filter.
        var second = await collector.PollAsync(Source(backend), 2, 30, default);
        Assert.Equal(1, second.Stored);
        Assert.Equal((4L, null, 2), backend.Reads[^1]);
        Assert.Contains("\"LastRecordId\":5", checkpoints.Load("s1"));
    }

    [Theory]
    [InlineData("HOSTB", "Application")]   // another machine
    [InlineData(".", "System")]            // another channel
    [InlineData(".", "Application", 0L)]   // nothing collected yet
    public async Task CheckpointOfAnotherLogOrWithoutARecordFallsBackToTheLookback(string machine, string channel, long last = 7)
    {
        var backend = new FakeBackend { Events = [Ev(8, 1)] };
        // The checkpoint is ignored when its machine or channel differs, or when its record id is
        // 0, and the source reads the lookback window.
        await Source(backend).ReadAsync(Cp(last, machine, channel), 10, default);
        Assert.Equal((null, Now.AddHours(-24), 10), backend.Reads.Single());
    }

    [Fact]
    public async Task ClearedLogWarnsOnceAndRestartsFromTheOldestRecord()
    {
        var backend = new FakeBackend { Events = [Ev(1, 0.5, 4, "fresh"), Ev(2, 0.2)] };
        // The checkpoint says 90 but the channel ends at 2, so the log was cleared. The read has
        // no filter and asks for 9: one of the 10 slots goes to the warning.
        var batch = await Source(backend).ReadAsync(Cp(90), 10, default);

        Assert.Equal((null, null, 9), backend.Reads.Single());
        var gap = batch.Records[0];
        Assert.Equal(LogSeverity.Warning, gap.Level);
        Assert.Contains("was cleared", gap.Message);
        Assert.Equal($"s1|Application|gap|90|{Now.AddHours(-1).Ticks}", gap.Key);
        // The warning is placed 1 ms after the checkpoint time, and its key depends only on the
        // checkpoint. A repeat of the same clear produces the same key.
        Assert.Equal(Now.AddHours(-1).AddMilliseconds(1), gap.TimeUtc);
        Assert.Equal(["fresh", "m"], batch.Records.Skip(1).Select(r => r.Message));
        Assert.Contains("\"LastRecordId\":2", batch.NextCheckpoint);

        // Emptied: only the warning, and the checkpoint drops its record id.
        backend.Events.Clear();
        var empty = await Source(backend).ReadAsync(Cp(90), 10, default);
        Assert.Equal(gap.Key, Assert.Single(empty.Records).Key);
        Assert.Contains("\"LastRecordId\":0", empty.NextCheckpoint);
    }

    [Fact]
    public async Task WrappedLogWarnsOfTheLostIdsAndCarriesOn()
    {
        var backend = new FakeBackend { Events = [Ev(20, 0.5), Ev(21, 0.4)] };
        // Record ids 11 to 19 are gone. Even with max 1 the read still asks for one event, so the
        // batch holds 2 records and event 21 leaves HasMore set.
        var batch = await Source(backend).ReadAsync(Cp(10), 1, default);

        Assert.Equal((10L, null, 1), backend.Reads.Single()); // the warning leaves at least one event
        Assert.Contains("events 11 to 19 were overwritten", batch.Records[0].Message);
        Assert.Equal(2, batch.Records.Count);
        Assert.True(batch.HasMore);
    }

    [Fact]
    public async Task NothingNewLeavesTheCheckpoint()
    {
        var backend = new FakeBackend { Events = [Ev(5, 1)] };
        // A null NextCheckpoint tells the caller to keep the checkpoint it has.
        var batch = await Source(backend).ReadAsync(Cp(5), 10, default);
        Assert.Empty(batch.Records);
        Assert.Null(batch.NextCheckpoint);
    }

    [Fact]
    public async Task RemoteSourceKeysTheMachineAndNamesItAsHost()
    {
        var backend = new FakeBackend { Events = [Ev(3, 1)] };
        // The machine is trimmed and matches the lower-case checkpoint machine, so the read
        // resumes after 2. A remote source reports the machine rather than the event's host.
        var batch = await Source(backend, " SRV1 ").ReadAsync(Cp(2, "srv1"), 10, default);
        Assert.Equal((2L, null, 10), backend.Reads.Single());
        Assert.Equal("SRV1", batch.Records.Single().Host);
        Assert.Contains("\"Machine\":\"srv1\"", batch.NextCheckpoint);
    }

    [Fact]
    public async Task TestReportsTheCountOrTheMappedError()
    {
        var backend = new FakeBackend { Events = [Ev(1, 1), Ev(2, 1)] };
        // A bare config still reports 'Application', and the count comes from the channel info.
        Assert.Equal(new SourceTestResult(true, "Connected. 'Application' holds 2 events."),
            await new EventLogSource(new SourceConfig(), backend).TestAsync(default));
        // A SourceException from the backend becomes a failed test result carrying its message.
        backend.Fail = new SourceException(SourceErrorKind.Unreachable, "Cannot reach SRV1");
        Assert.Equal(new SourceTestResult(false, "Cannot reach SRV1"), await Source(backend).TestAsync(default));
    }

    [Theory]
    [InlineData(@"CORP\ann", "CORP", "ann")]
    [InlineData(" ann@corp.local ", "corp.local", "ann")]
    [InlineData("ann", null, "ann")]
    [InlineData(@"\ann", null, @"\ann")]
    public void SplitUserGivesDomainAndUser(string name, string? domain, string user) =>
        Assert.Equal((domain, user), SessionEventLogBackend.SplitUser(name));

    [Theory]
    [InlineData(5, SourceErrorKind.AccessDenied)]
    [InlineData(1326, SourceErrorKind.AccessDenied)]
    [InlineData(1722, SourceErrorKind.Unreachable)]
    [InlineData(53, SourceErrorKind.Unreachable)]
    [InlineData(15007, SourceErrorKind.NotFound)]
    [InlineData(87, SourceErrorKind.Other)]
    public void MapSortsWin32CodesIntoKinds(int code, SourceErrorKind kind)
    {
        // The same code must map alike, whether it comes raw or wrapped in an HRESULT with the
        // Win32 facility, e.g. 5 becomes 0x80070005.
        Assert.Equal(kind, SessionEventLogBackend.Map(new Win32Exception(code), "SRV1", "System").Kind);
        Assert.Equal(kind, SessionEventLogBackend.Map(new COMException("x", unchecked((int)0x80070000) | code), "SRV1", "System").Kind);
    }

    [Fact]
    public void MapNamesTheLogAndKeepsSourceErrors()
    {
        var denied = SessionEventLogBackend.Map(new UnauthorizedAccessException(), "SRV1", "Security");
        Assert.Equal(SourceErrorKind.AccessDenied, denied.Kind);
        Assert.StartsWith("Access denied reading 'Security' on SRV1.", denied.Message);
        // A plain exception is sorted by its message text.
        Assert.Equal(SourceErrorKind.Unreachable, SessionEventLogBackend.Map(new Exception("The RPC server is unavailable."), "SRV1", "").Kind);
        var own = new SourceException(SourceErrorKind.Timeout, "t");
        // A SourceException is passed through as the same instance, keeping its kind.
        Assert.Same(own, SessionEventLogBackend.Map(own, "SRV1", "System"));
    }
}
