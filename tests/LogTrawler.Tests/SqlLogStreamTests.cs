/*
 * Tests the SQL Server log streams against a Fake query runner, which records each SqlQuery and
 * answers by query name and parameters, so no server is needed. ErrorLogStream is exercised over
 * xp_readerrorlog archives, with the sp_readerrorlog fallback, with reads skipped when the size
 * and date are unchanged, and by tailing the ERRORLOG file directly through ErrorLogTail.
 * AuditFilesStream pages by file and offset, DefaultTraceStream follows a rollover, and
 * SqlConnectionProbe grades each stream by the login's permissions. Cursors are JSON strings,
 * which the tests deserialize to check their fields.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using LogTrawler.Sources;
using Xunit;

namespace LogTrawler.Tests;

public class SqlLogStreamTests : IDisposable
{
    /// <summary>
    /// The clock for every context is 12:00 UTC; T() times fall two hours earlier, from 10:00.
    /// </summary>
    static readonly DateTime Now = new(2024, 5, 2, 12, 0, 0, DateTimeKind.Utc);
    readonly string _dir = Path.Combine(Path.GetTempPath(), "lt-sqllog-" + Guid.NewGuid().ToString("N"));
    public SqlLogStreamTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Fake is both the runner factory and the runner: Create returns the same object, so Asked
    /// records every query a stream issues.
    /// </summary>
    sealed class Fake(Func<SqlQuery, SqlRows> answer) : ISqlQueryRunner, ISqlQueryRunnerFactory
    {
        public readonly List<SqlQuery> Asked = new();
        /// <summary>
        /// Each query is recorded before it is answered, even when the answer throws.
        /// </summary>
        public Task<SqlRows> QueryAsync(SqlQuery q, CancellationToken ct) { Asked.Add(q); return Task.FromResult(answer(q)); }
        public ISqlQueryRunner Create(SqlServerSettings s) => this;
        public void Dispose() { }
    }

    static SqlRows Rows(params SqlRow[] rows) => new(rows);
    /// <summary>
    /// A SourceException of the given kind, with the kind's name as its message.
    /// </summary>
    static SourceException Err(SourceErrorKind kind) => new(kind, kind.ToString());
    /// <summary>
    /// Fixed server info; TimeSpan.Zero is the UTC offset of 0 that the fallback test relies on.
    /// </summary>
    static SqlServerInfo Info(string errorLog = "") => new("SRV", "", 15, "15.0.4312.2", "Developer Edition", 3, true, errorLog, TimeSpan.Zero, Now.AddHours(-1));
    /// <summary>
    /// The look-back defaults to 0 hours, so a first read is not cut off by time unless a test sets
    /// it.
    /// </summary>
    static SqlStreamContext Ctx(Fake f, SqlServerSettings? s = null) => new()
    { Runner = f, Info = Info(), Settings = s ?? new SqlServerSettings { InitialLookbackHours = 0 }, SourceId = "s", Host = "SRV", NowUtc = Now };
    /// <summary>
    /// Times are on 2024-05-02 from 10:00, with no DateTimeKind, plus the given minutes and
    /// milliseconds.
    /// </summary>
    static DateTime T(int min, int ms = 0) => new DateTime(2024, 5, 2, 10, 0, 0).AddMinutes(min).AddMilliseconds(ms);
    /// <summary>
    /// A row shaped like an xp_readerrorlog result: LogDate, ProcessInfo and Text.
    /// </summary>
    static SqlRow Line(DateTime t, string text, string proc = "spid51") => SqlRow.Of(("LogDate", t), ("ProcessInfo", proc), ("Text", text));
    static ErrorLogCheckpoint Cp(string? json) => JsonSerializer.Deserialize<ErrorLogCheckpoint>(json!)!;

    /// <summary>xp_readerrorlog over archives: a missing archive number is NotFound, as SQL Server reports it.</summary>
    static Fake XpLogs(Dictionary<int, SqlRow[]> logs, (long Size, string Date)? enumNow = null) => new(q => q.Name switch
    {
        ErrorLogStream.ReadQuery => logs.TryGetValue(q.Param<int>("log"), out var r) ? Rows(r) : throw Err(SourceErrorKind.NotFound),
        ErrorLogStream.EnumQuery when enumNow is { } e => Rows(SqlRow.Of(("Archive #", 0), ("Date", e.Date), ("Log File Size (Byte)", e.Size))),
        _ => throw Err(SourceErrorKind.NotFound)
    });

    [Fact]
    public async Task ErrorLog_first_read_takes_archives_oldest_first_then_resumes_after_the_cursor()
    {
        // Archive 2 is the oldest and archive 0 the current log.
        var logs = new Dictionary<int, SqlRow[]>
        {
            [2] = [Line(T(1), "a")], [1] = [Line(T(2), "b"), Line(T(2), "c")], [0] = [Line(T(3), "Error: 18456, Severity: 14, State: 8."), Line(T(3), "Login failed for user 'x'.")]
        };
        var f = XpLogs(logs);
        var s = new ErrorLogStream(false);
        var r = await s.ReadAsync(Ctx(f), null, 100, default);
        // The first read returns the archives oldest first and, within each, the rows in order.
        Assert.Equal(["a", "b", "c", "Error: 18456, Severity: 14, State: 8.", "Login failed for user 'x'."], r.Records.Select(x => x.Message));
        // rows sharing a time are numbered, and the message after an Error line takes its number
        Assert.EndsWith(".1." + ErrorLogStream.MakeRow(T(2), "spid51", "c", 0, 1, false).Hash, r.Records[2].Key);
        // The Login failed row takes event id 18456 from the Error line before it and is graded
        // Warning.
        Assert.Equal((18456L, LogSeverity.Warning), (r.Records[4].EventId!.Value, r.Records[4].Level));
        var cp = Cp(r.NextCheckpoint);
        // The cursor holds the last row's time and its number within that time; it is the second
        // row at T(3), so N is 1.
        Assert.Equal((T(3).Ticks, 1), (cp.T, cp.N));

        // A row appended to the current log.
        logs[0] = [.. logs[0], Line(T(4), "new")];
        r = await s.ReadAsync(Ctx(f), r.NextCheckpoint, 100, default);
        Assert.Equal(["new"], r.Records.Select(x => x.Message));
        // The resume query asks from the cursor's time T(3). The rows at T(3) come back again and
        // are dropped by the cursor, so only "new" is returned.
        Assert.Equal(T(3), f.Asked.Last().Param<DateTime>("start"));
    }

    [Fact]
    public async Task ErrorLog_cycled_past_retention_writes_a_gap_record_and_keeps_what_is_retained()
    {
        var f = XpLogs(new() { [1] = [Line(T(5), "old")], [0] = [Line(T(6), "now")] });
        // The cursor points at T(1) with a hash that no retained archive contains.
        var lost = Ser(new ErrorLogCheckpoint { T = T(1).Ticks, N = 0, H = "0123456789abcdef" });
        var r = await new ErrorLogStream(false).ReadAsync(Ctx(f), lost, 100, default);
        // The first record is an Error-level record reporting the gap.
        Assert.Equal(LogSeverity.Error, r.Records[0].Level);
        Assert.Contains("no longer in any retained log", r.Records[0].Message);
        // Everything still retained follows the gap record.
        Assert.Equal(["old", "now"], r.Records.Skip(1).Select(x => x.Message));
    }

    [Fact]
    public async Task ErrorLog_falls_back_to_sp_readerrorlog_when_xp_is_refused_and_keeps_the_choice()
    {
        // Every query except sp_readerrorlog is refused with AccessDenied.
        var f = new Fake(q => q.Name switch
        {
            ErrorLogStream.ReadSpQuery => Rows(Line(T(-30), "before the look-back"), Line(T(50), "kept")),
            _ => throw Err(SourceErrorKind.AccessDenied)
        });
        // Look-back of 2 hours from 12:00 means since 10:00, so T(-30), which is 09:30, is dropped
        // and T(50), which is 10:50, is kept.
        var s = new SqlServerSettings { InitialLookbackHours = 2, MaxErrorLogArchives = 0 };   // since 10:00 server time (UTC offset 0)
        var r = await new ErrorLogStream(false).ReadAsync(Ctx(f, s), null, 100, default);
        Assert.Equal(["kept"], r.Records.Select(x => x.Message));
        // The Sp field records, as Now's ticks, that the fallback was chosen.
        Assert.Equal(Now.Ticks, Cp(r.NextCheckpoint).Sp);
        // The batch note names sp_readerrorlog, so the fallback is visible to the user.
        Assert.Contains("sp_readerrorlog", r.Note);
        // a new stream (a restart) takes the choice from the cursor and does not ask xp_ again
        f.Asked.Clear();
        await new ErrorLogStream(false).ReadAsync(Ctx(f, s), r.NextCheckpoint, 100, default);
        Assert.Contains(f.Asked, q => q.Name == ErrorLogStream.ReadSpQuery);
        Assert.DoesNotContain(f.Asked, q => q.Name == ErrorLogStream.ReadQuery);
    }

    [Fact]
    public async Task ErrorLog_unchanged_size_and_date_skip_the_read()
    {
        // The enumeration reports the current log's size of 100 bytes and its date.
        var f = XpLogs(new() { [0] = [Line(T(1), "a")] }, (100, "2024-05-02 10:01"));
        var s = new ErrorLogStream(false);
        var first = await s.ReadAsync(Ctx(f), null, 100, default);
        // The first read has not yet noted the size and date; the second stores them in the cursor
        // as Es.
        var second = await s.ReadAsync(Ctx(f), first.NextCheckpoint, 100, default);   // notes the size and date
        Assert.Equal(100, Cp(second.NextCheckpoint).Es);
        f.Asked.Clear();
        var third = await s.ReadAsync(Ctx(f), second.NextCheckpoint, 100, default);
        Assert.Empty(third.Records);
        // A null NextCheckpoint shows that nothing changed, and no read query was sent.
        Assert.Null(third.NextCheckpoint);
        Assert.DoesNotContain(f.Asked, q => q.Name == ErrorLogStream.ReadQuery);
    }

    static string Ser<T>(T v) => JsonSerializer.Serialize(v);
    /// <summary>
    /// One ERRORLOG line: the time with two fractional digits, the process padded to 12 characters,
    /// then the text and CRLF, all formatted with the invariant culture.
    /// </summary>
    static string Entry(DateTime t, string proc, string text) => FormattableString.Invariant($"{t:yyyy-MM-dd HH:mm:ss.ff} {proc,-12}{text}\r\n");
    void Write(string text, bool append = false)
    {
        // Encoding.Unicode writes UTF-16 little-endian with a preamble on a new file; append adds
        // to the existing file.
        using var w = new StreamWriter(Path.Combine(_dir, "ERRORLOG"), append, Encoding.Unicode);
        w.Write(text);
    }

    [Fact]
    public async Task ErrorLog_file_is_read_after_its_saved_position_and_a_cycle_goes_back_to_xp()
    {
        Write(Entry(T(1), "Server", "first") + Entry(T(2), "spid9s", "second"));
        var settings = new SqlServerSettings { InitialLookbackHours = 0, ErrorLogFolder = _dir };
        var f = XpLogs(new() { [0] = [Line(T(3), "after the cycle")], [1] = [Line(T(1), "first", "Server"), Line(T(2), "second", "spid9s"), Line(T(2, 500), "third", "spid9s")] });
        var s = new ErrorLogStream(false);
        var row = ErrorLogStream.MakeRow(T(1), "Server", "first", 0, 0, false);
        // The cursor points at the "first" row by its time and hash, so the read resumes in the
        // file after that row.
        var r = await s.ReadAsync(Ctx(f, settings), Ser(new ErrorLogCheckpoint { T = row.Time.Ticks, H = row.Hash }), 100, default);
        Assert.Equal(["second"], r.Records.Select(x => x.Message));
        Assert.NotNull(Cp(r.NextCheckpoint).F);
        // No query was asked: the rows came from the file itself.
        Assert.Empty(f.Asked);

        Write(Entry(T(2, 500), "spid9s", "third"), append: true);
        r = await s.ReadAsync(Ctx(f, settings), r.NextCheckpoint, 100, default);
        Assert.Equal(["third"], r.Records.Select(x => x.Message));

        // a new log: another first line; the rest of the old one is archive 1
        Write(Entry(T(3), "Server", "after the cycle"));
        // The file now starts with another first line, so the stream treats it as a cycle and
        // reads through xp_readerrorlog. Archive 1 has nothing past "third", and archive 0 gives
        // the new row.
        r = await s.ReadAsync(Ctx(f, settings), r.NextCheckpoint, 100, default);
        Assert.Equal(["after the cycle"], r.Records.Select(x => x.Message));
        // After the cycle the saved file position is cleared.
        Assert.Null(Cp(r.NextCheckpoint).F);
    }

    [Fact]
    public void ErrorLog_file_folds_continuation_lines_and_leaves_a_half_written_line()
    {
        // The banner line is followed by a tab-led continuation line; two entries share T(2); the
        // last line has no line end yet.
        Write(Entry(T(1), "Server", "first") + Entry(T(2), "Server", "Microsoft SQL Server 2019") + "\tCopyright (C) Microsoft\r\n"
              + Entry(T(2), "spid5s", "same time") + "2024-05-02 10:03:00.00 spid7s   half");
        // ResolveFile locates the ERRORLOG file in the configured folder.
        var file = ErrorLogTail.ResolveFile(new SqlServerSettings { ErrorLogFolder = _dir }, Info(), false)!;
        var first = ErrorLogStream.MakeRow(T(1), "Server", "first", 0, 0, false);
        var cp = new ErrorLogCheckpoint { T = first.Time.Ticks, H = first.Hash };
        var read = ErrorLogTail.Read(file, null, cp, false, 100);
        // the same row, hash included, as xp_readerrorlog gives for the entry
        var banner = ErrorLogStream.MakeRow(T(2), "Server", "Microsoft SQL Server 2019\r\n\tCopyright (C) Microsoft", 0, 0, false);
        // The continuation is folded into the banner with CRLF, matching the text and hash that
        // xp_readerrorlog would give, so cursors agree between file and query reads.
        Assert.Equal((banner.Text, banner.Hash, 0), (read.Rows[0].Text, read.Rows[0].Hash, read.Rows[0].Ord));
        // The second row at T(2) gets number 1.
        Assert.Equal(("same time", 1), (read.Rows[1].Text, read.Rows[1].Ord));
        // The half-written last line is left out until it is finished.
        Assert.Equal(2, read.Rows.Count);

        // Finishes the half line with "ed" and its line end.
        Write("ed\r\n", append: true);
        var last = read.Rows[1];
        // Passing read.State continues from where the previous read stopped; the cursor is the
        // last row returned.
        var next = ErrorLogTail.Read(file, read.State, new ErrorLogCheckpoint { T = last.Time.Ticks, N = last.Ord, H = last.Hash }, false, 100);
        Assert.Equal(["halfed"], next.Rows.Select(x => x.Text));
        // the cursor is not in this file: an old file, or a cycle
        Assert.True(ErrorLogTail.Read(file, null, new ErrorLogCheckpoint { T = T(0).Ticks, H = "x" }, false, 100) is { Cycled: true, NotFound: true });
    }

    /// <summary>
    /// An audit row with a fixed file name, its offset within that file and a sequence number that
    /// also sets the time.
    /// </summary>
    static SqlRow Audit(long offset, int seq) => SqlRow.Of(("event_time", T(seq)), ("sequence_number", seq), ("action_id", "LGIF"), ("succeeded", false),
        ("server_principal_name", "sa"), ("file_name", @"D:\Audit\A_1.sqlaudit"), ("audit_file_offset", offset));

    [Fact]
    public async Task Block_stream_resumes_after_file_and_offset_and_keeps_whole_blocks()
    {
        // The read at offset 100 returns a truncated result that ends inside the block at offset
        // 300; any other read returns the complete block 300.
        var f = new Fake(q => q.Param<long>("offset") == 100
            ? new SqlRows([Audit(200, 1), Audit(200, 2), Audit(300, 3)]) { Truncated = true }
            : Rows(Audit(300, 3), Audit(300, 4)));
        var s = new SqlServerSettings { InitialLookbackHours = 0, AuditPath = @"D:\Audit\A_*.sqlaudit" };
        var r = await new AuditFilesStream().ReadAsync(Ctx(f, s), Ser(new BlockCheckpoint { F = @"D:\Audit\A_1.sqlaudit", O = 100 }), 10, default);
        // truncated: the last block may be incomplete and is read again next time
        Assert.Equal(2, r.Records.Count);
        Assert.True(r.HasMore);
        // A failed login row is graded Warning.
        Assert.Equal(LogSeverity.Warning, r.Records[0].Level);
        var cp = JsonSerializer.Deserialize<BlockCheckpoint>(r.NextCheckpoint!)!;
        // The cursor stays on the same file, at offset 200, with the time of the last row kept.
        Assert.Equal((@"D:\Audit\A_1.sqlaudit", 200L, T(2).Ticks), (cp.F, cp.O, cp.T));
    }

    [Fact]
    public async Task Block_stream_reads_a_truncated_single_block_again_with_a_larger_limit()
    {
        // With fewer than 4 rows allowed, the single block comes back truncated; with 4 or more,
        // all three rows arrive.
        var f = new Fake(q => q.MaxRows < 4 ? new SqlRows([Audit(200, 1), Audit(200, 2)]) { Truncated = true } : Rows(Audit(200, 1), Audit(200, 2), Audit(200, 3)));
        var s = new SqlServerSettings { InitialLookbackHours = 0, AuditPath = @"D:\Audit\A_*.sqlaudit" };
        var r = await new AuditFilesStream().ReadAsync(Ctx(f, s), null, 2, default);
        // The limit is doubled from 2 to 4 to fit the whole block.
        Assert.Equal([2, 4], f.Asked.Select(q => q.MaxRows));
        Assert.Equal(3, r.Records.Count);
        Assert.False(r.HasMore);
    }

    [Fact]
    public async Task DefaultTrace_reads_on_across_a_rollover_then_skips_an_unchanged_trace()
    {
        // Event sequences per trace file; log_12 rolled over to log_13.
        var files = new Dictionary<string, long[]> { [@"C:\Log\log_12.trc"] = [49, 50, 51, 52], [@"C:\Log\log_13.trc"] = [1, 2] };
        // The path query reports log_13 as the current trace, with 2 events and their last time;
        // other queries return the events after "after", up to "max".
        var f = new Fake(q => q.Name == DefaultTraceStream.PathQuery
            ? Rows(SqlRow.Of(("path", @"C:\Log\log_13.trc"), ("event_count", 2), ("last_event_time", T(9))))
            : Rows(files[q.Param<string>("path")!].Where(x => x > q.Param<long>("after")).Take(q.Param<int>("max"))
                .Select(x => SqlRow.Of(("EventSequence", x), ("StartTime", T(1)), ("EventName", "Object:Created"))).ToArray()));
        var s = new DefaultTraceStream();
        // The cursor starts after event 50 of file 12.
        var r = await s.ReadAsync(Ctx(f), Ser(new DefaultTraceCheckpoint { S = 50, F = 12 }), 100, default);
        // Keys are built as source id, stream name, file number and event sequence.
        Assert.Equal(["s|DefaultTrace|12|51", "s|DefaultTrace|12|52", "s|DefaultTrace|13|1", "s|DefaultTrace|13|2"], r.Records.Select(x => x.Key));
        var cp = JsonSerializer.Deserialize<DefaultTraceCheckpoint>(r.NextCheckpoint!)!;
        // The cursor moves to file 13 after event 2, and notes the event count of 2.
        Assert.Equal((2L, 13L, 2L), (cp.S, cp.F, cp.Ec));
        f.Asked.Clear();
        r = await s.ReadAsync(Ctx(f), r.NextCheckpoint, 100, default);
        Assert.Empty(r.Records);
        // Only the path query was sent: the trace was unchanged, so the events were not read.
        Assert.Single(f.Asked);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Probe_judges_each_stream_by_the_login_permissions(bool granted)
    {
        // Answers the info, agent, permission and error-log-rights queries; any other probe query
        // succeeds or is refused with AccessDenied depending on granted.
        var f = new Fake(q => q.Name switch
        {
            SqlServerSource.InfoQuery => Rows(SqlRow.Of(("MachineName", "SRV"), ("ProductVersion", "15.0.4312.2"), ("Edition", "Developer Edition"), ("EngineEdition", 3), ("IsHadrEnabled", 1))),
            SqlConnectionProbe.AgentServiceQuery => Rows(SqlRow.Of(("StatusDesc", "Running"))),
            SqlConnectionProbe.PermissionsQuery => granted ? Rows(SqlRow.Of(("PermissionName", "VIEW SERVER STATE")), SqlRow.Of(("PermissionName", "ALTER TRACE"))) : Rows(),
            SqlConnectionProbe.ErrorLogRightsQuery => Rows(SqlRow.Of(("ExecXpReadErrorLog", 0), ("IsSysadmin", 0), ("IsSecurityAdmin", 0))),
            _ => granted ? Rows(SqlRow.Of(("Probe", 1))) : throw Err(SourceErrorKind.AccessDenied)
        });
        // All streams are requested, but no audit path is set.
        var settings = new SqlServerSettings { Instance = "SRV", Streams = SqlStreams.All };
        var p = await SqlConnectionProbe.RunAsync(settings, f, TimeSpan.FromSeconds(30), default);
        Assert.True(p.Connected);
        Assert.Equal(("running", "15.0.4312.2"), (p.AgentText, p.Version));
        var states = p.Streams.ToDictionary(x => x.Stream, x => x.State);
        // The probe reports a state for each of the 10 streams.
        Assert.Equal(10, states.Count);
        Assert.Equal(SqlProbeState.Skipped, states[SqlStreams.AuditFiles]);   // no audit path
        var expect = granted ? SqlProbeState.Available : SqlProbeState.Denied;
        // With the server permissions the error log is only Limited, because the rights row grants
        // nothing; without them it is Denied.
        Assert.Equal(granted ? SqlProbeState.Limited : SqlProbeState.Denied, states[SqlStreams.ErrorLog]);
        Assert.All(new[] { SqlStreams.DefaultTrace, SqlStreams.SystemHealth, SqlStreams.AlwaysOnHealth, SqlStreams.AgentJobHistory, SqlStreams.SsisLog },
            id => Assert.Equal(expect, states[id]));
        // A denied stream names the permission it needs.
        if (!granted) Assert.Equal("SELECT on msdb.dbo.sysjobhistory", p.Streams.Single(x => x.Stream == SqlStreams.AgentJobHistory).Needed);
    }
}
