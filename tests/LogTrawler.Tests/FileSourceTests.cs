/*
 * Tests file-based log collection. Each test writes log files into a fresh temp folder, builds a
 * FileLogSource over them and polls it through ReadAsync, passing each batch's NextCheckpoint into
 * the next poll. The source's clock reads the `_now` field at every call, so advancing that field
 * between polls drives idle-time behaviour without waiting. The tests cover per-format parsing,
 * glob expansion, missing paths, encodings and byte order marks, reads of appended text,
 * truncation and replacement, rotation through SourceCollector, and the first-run lookback on file
 * age.
 */
using System.Globalization;
using System.Text;
using LogTrawler.Collection;
using LogTrawler.Sources;
using LogTrawler.Store;
using Xunit;

namespace LogTrawler.Tests;

/// <summary>
/// Implements IDisposable so the per-test temp folder is removed after each test; xUnit builds a
/// new instance for each test, so tests never share files.
/// </summary>
public sealed class FileSourceTests : IDisposable
{
    /// <summary>
    /// A unique folder per instance keeps parallel or repeated runs from seeing each other's files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lt-files-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Fixed UTC clock. Sources built by Source() capture a lambda over this field, not its value,
    /// so a later change is seen by a source that already exists.
    /// </summary>
    private DateTime _now = new(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);

    public FileSourceTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // Deleting can throw IOException, for example when a file is still held open; it is
        // swallowed so cleanup never fails a test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Encodes text with enc, or with UTF-8 without a preamble when enc is null. It creates missing
    /// subfolders so names such as "sub/deep/d.log" work, and returns the full path of the file.
    /// </summary>
    private string Write(string name, string text, Encoding? enc = null, bool bom = true, bool append = false)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = (enc ?? new UTF8Encoding(false)).GetBytes(text);
        // The preamble is added only when a new file is created with an explicit encoding and bom
        // is true. Appended text never gets one, so later bytes are plain text in that encoding.
        if (!append && bom && enc is not null) bytes = enc.GetPreamble().Concat(bytes).ToArray();
        // FileMode.Create overwrites an existing file, which the truncation test relies on;
        // FileMode.Append adds bytes at the end.
        using (var fs = new FileStream(path, append ? FileMode.Append : FileMode.Create)) fs.Write(bytes, 0, bytes.Length);
        return path;
    }

    /// <summary>
    /// Builds the source under test with the config below and the controllable clock.
    /// </summary>
    private FileLogSource Source(FileFormat format, string preset = "", bool utc = false, params string[] paths) =>
        new(Config(format, preset, utc, paths), () => _now);

    /// <summary>
    /// Wraps the format, preset, AssumeUtc flag and paths in a FileShare source config with id
    /// "files".
    /// </summary>
    private static SourceConfig Config(FileFormat format, string preset, bool utc, string[] paths) => new()
    {
        Id = "files", Name = "files", Kind = "FileShare",
        Files = new FileSourceSettings { Paths = paths.ToList(), Format = format, Preset = preset, AssumeUtc = utc },
    };

    /// <summary>
    /// Blocking wrapper around ReadAsync with room for up to 1000 records. A null checkpoint means
    /// a first read; the null-forgiving operator only silences the nullable warning.
    /// </summary>
    private static SourceBatch Poll(ILogSource s, string? cp) => s.ReadAsync(cp!, 1000, default).GetAwaiter().GetResult();

    /// <summary>Polls once, then again after the idle time so a held-back last entry comes out too.</summary>
    private List<LogRecord> ReadAll(FileLogSource s)
    {
        // The first poll may hold back the last entry, because more continuation lines could still
        // arrive.
        var first = Poll(s, null);
        // One minute is taken to be past the idle time, so the second poll releases the held
        // entry.
        _now = _now.AddMinutes(1);
        // The second poll resumes from the first poll's checkpoint, so concatenating both batches
        // yields each record once.
        return first.Records.Concat(Poll(s, first.NextCheckpoint).Records).ToList();
    }

    /// <summary>
    /// The #Fields line names the columns that each data line fills by position, for example
    /// cs-uri-query "a=1" and sc-status 503.
    /// </summary>
    private const string IisHead = "#Software: Microsoft Internet Information Services 10.0\n#Fields: date time s-ip cs-method cs-uri-stem cs-uri-query s-port cs-username c-ip cs(User-Agent) sc-status time-taken\n";
    private const string ErrHead = "#Fields: date time c-ip c-port s-ip s-port cs-version cs-method cs-uri streamid sc-status s-siteid s-reason s-queuename\n";
    private const string FwHead = "#Version: 1.5\n#Fields: date time action protocol src-ip dst-ip src-port dst-port size tcpflags tcpsyn tcpack tcpwin icmptype icmpcode info path\n";
    /// <summary>
    /// Free text and an event-ID legend come before the comma-separated column row, so the parser
    /// must skip lines until that row.
    /// </summary>
    private const string DhcpHead = "\t\tMicrosoft DHCP Service Activity Log\n\nEvent ID  Meaning\n00\tThe log was started.\n\nID,Date,Time,Description,IP Address,Host Name,MAC Address\n";

    // Naive times are the file's local time unless AssumeUtc (or a preset) says UTC; the last record is checked.
    [Theory]
    [InlineData(FileFormat.Generic, "", false, "2026-01-05 09:00:00 INFO up\n2026-01-05 10:00:00 [ERROR] boom\n", "2026-01-05 10:00:00", LogSeverity.Error, "2026-01-05 10:00:00 [ERROR] boom", null, null, 0L)]
    [InlineData(FileFormat.Pattern, "mysql", false, "2026-01-05T10:00:00.123456Z 0 [Warning] [MY-010068] [Server] mysql msg\n", "2026-01-05T10:00:00.123456Z", LogSeverity.Warning, "mysql msg", null, "Server", 10068L)]
    [InlineData(FileFormat.JsonLines, "", true, "{\"timestamp\":\"2026-01-05T10:00:00\",\"level\":\"error\",\"message\":\"json msg\",\"logger\":\"L1\",\"exception\":\"ex\"}\n", "2026-01-05 10:00:00", LogSeverity.Error, "json msg\nex", null, "L1", 0L)]
    [InlineData(FileFormat.Clef, "", false, "{\"@t\":\"2026-01-05T10:00:00Z\",\"@mt\":\"Hello {User}\",\"User\":\"alice\",\"@l\":\"Warning\"}\n", "2026-01-05T10:00:00Z", LogSeverity.Warning, "Hello alice", null, null, 0L)]
    [InlineData(FileFormat.Csv, "", false, "# export\nDate;Level;Message;User\n2026-01-05 10:00:00;Error;csv msg;bob\n", "2026-01-05 10:00:00", LogSeverity.Error, "csv msg (User=bob)", null, null, 0L)]
    [InlineData(FileFormat.Csv, "ssis-text", false, "#Fields: event,computer,starttime,message\nOnWarning,SRV1,2026-01-05 10:00:00,ssis msg\n", "2026-01-05 10:00:00", LogSeverity.Warning, "ssis msg (computer=SRV1)", null, null, 0L)]
    [InlineData(FileFormat.Logfmt, "", false, "time=\"2026-01-05T10:00:00\" level=error msg=\"logfmt msg\" component=web\n", "2026-01-05 10:00:00", LogSeverity.Error, "logfmt msg  component=web", null, "web", 0L)]
    [InlineData(FileFormat.Logfmt, "", false, "time=\"2026-01-05T10:00:00\" dir=\"C:\\logs\" level=error msg=\"logfmt msg\"\n", "2026-01-05 10:00:00", LogSeverity.Error, "logfmt msg  dir=C:\\logs", null, null, 0L)]
    [InlineData(FileFormat.Syslog, "", false, "<11>Jan  5 10:00:00 host1 sshd[123]: 3164 msg\n", "2026-01-05 10:00:00", LogSeverity.Error, "3164 msg", "syslog", "host1/sshd", 0L)]
    [InlineData(FileFormat.Syslog, "", false, "<165>1 2026-01-05T10:00:00.003Z host2 app 1 ID47 - 5424 msg\n", "2026-01-05T10:00:00.003Z", LogSeverity.Information, "5424 msg", "syslog", "host2/app", 0L)]
    [InlineData(FileFormat.W3c, "iis-ftp", false, "#Fields: date time c-ip cs-method sc-status\n2026-01-05 10:00:00 10.0.0.1 USER 331\n", "2026-01-05T10:00:00Z", LogSeverity.Information, "c-ip=10.0.0.1 cs-method=USER sc-status=331", null, null, 0L)]
    [InlineData(FileFormat.IisW3c, "", false, IisHead + "2026-01-05 10:00:00 10.0.0.2 GET /x a=1 443 - 10.0.0.1 Mozilla 503 15\n", "2026-01-05T10:00:00Z", LogSeverity.Error, "GET /x?a=1 503 15ms from 10.0.0.1", null, null, 0L)]
    [InlineData(FileFormat.HttpErr, "", false, ErrHead + "2026-01-05 10:00:00 10.0.0.1 5000 10.0.0.2 80 HTTP/1.1 GET /x - 503 1 AppOffline Pool1\n", "2026-01-05T10:00:00Z", LogSeverity.Error, "GET /x 503 AppOffline from 10.0.0.1 (Pool1)", "HTTP.sys", "AppOffline", 0L)]
    [InlineData(FileFormat.WindowsFirewall, "", false, FwHead + "2026-01-05 10:00:00 DROP TCP 10.0.0.1 10.0.0.2 5000 445 52 S 1 0 8192 - - - RECEIVE\n", "2026-01-05 10:00:00", LogSeverity.Warning, "DROP TCP 10.0.0.1:5000 -> 10.0.0.2:445 RECEIVE", "Windows Firewall", "TCP", 0L)]
    [InlineData(FileFormat.DhcpServer, "", false, DhcpHead + "14,01/05/26,10:00:00,NACK,10.0.0.6,,AABBCCDDEEFF\n", "2026-01-05 10:00:00", LogSeverity.Error, "NACK (ID=14, IP Address=10.0.0.6, MAC Address=AABBCCDDEEFF)", "DHCP Server", null, 14L)]
    [InlineData(FileFormat.AccessLog, "nginx-access", false, "10.0.0.1 - bob [05/Jan/2026:10:00:00 +0100] \"GET /x HTTP/1.1\" 404 512 \"-\" \"curl/8\"\n", "2026-01-05T09:00:00Z", LogSeverity.Warning, "GET /x HTTP/1.1 404 512 bytes from 10.0.0.1 (bob)  \"-\" \"curl/8\"", "access log", "curl/8", 404L)]
    [InlineData(FileFormat.SerilogText, "", false, "2026-01-05 10:00:00.123 +01:00 [ERR] serilog msg\nSystem.Exception: x\n", "2026-01-05T09:00:00.123Z", LogSeverity.Error, "serilog msg\nSystem.Exception: x", null, null, 0L)]
    [InlineData(FileFormat.NLogText, "", true, "2026-01-05 10:00:00.1234|WARN|My.Logger|nlog msg\nstack line\n", "2026-01-05 10:00:00.1234", LogSeverity.Warning, "nlog msg\nstack line", null, "My.Logger", 0L)]
    [InlineData(FileFormat.Log4NetText, "", false, "2026-01-05 10:00:00,123 [12] ERROR My.Logger - log4net msg\n", "2026-01-05 10:00:00.123", LogSeverity.Error, "log4net msg", null, "My.Logger", 0L)]
    [InlineData(FileFormat.SqlErrorLog, "", false, "2026-01-05 10:00:01.45 spid51      Error: 18456, Severity: 14, State: 8.\n2026-01-05 10:00:01.45 spid51      Login failed for user 'sa'.\n", "2026-01-05 10:00:01.45", LogSeverity.Warning, "Login failed for user 'sa'.", "SqlErrorLog", "spid51", 18456L)]
    [InlineData(FileFormat.SqlAgentLog, "", false, "2026-01-05 10:00:01 - ! [298] SQLServer Error: 53\n", "2026-01-05 10:00:01", LogSeverity.Error, "SQLServer Error: 53", "SqlAgentLog", null, 298L)]
    [InlineData(FileFormat.SsrsLog, "", false, "ReportServer!DefaultDomain_13!11dc!01/05/2026-10:00:00:: e ERROR: ssrs msg\ncontinued\n", "2026-01-05 10:00:00", LogSeverity.Error, "ssrs msg\ncontinued", "Reporting Services", "ReportServer", 0L)]
    [InlineData(FileFormat.SsasLog, "", false, "(1/5/2026 10:00:00 AM) Message: ssas msg (Source: C:\\x\\msmdsrv.log, Type: 3, Category: 289, Event ID: 0xC1210003)\n", "2026-01-05 10:00:00", LogSeverity.Error, "ssas msg", "Analysis Services", "category 289", 3240165379L)]
    [InlineData(FileFormat.SqlSetupLog, "", false, "(01) 2026-01-05 10:00:00 Slp: Error result: -2068052377\n", "2026-01-05 10:00:00", LogSeverity.Error, "Error result: -2068052377", "SQL Server Setup", "Slp", 0L)]
    [InlineData(FileFormat.SqlSetupLog, "", false, "(01) 2026-01-05 10:00:00 Slp: Setup failed, error code: 0x84B40000\n", "2026-01-05 10:00:00", LogSeverity.Error, "Setup failed, error code: 0x84B40000", "SQL Server Setup", "Slp", 0L)]
    [InlineData(FileFormat.CmTrace, "", false, "<![LOG[multi\nline]LOG]!><time=\"10:00:00.000+480\" date=\"01-05-2026\" component=\"Comp2\" context=\"\" type=\"2\" thread=\"1\" file=\"\">\n", "2026-01-05T18:00:00Z", LogSeverity.Warning, "multi\nline", "CMTrace", "Comp2", 0L)]
    public void EachFormatIsCollected(FileFormat format, string preset, bool utc, string text, string time,
        LogSeverity level, string message, string? provider, string? channel, long eventId)
    {
        // SQL Server writes its logs as UTF-16.
        var enc = format is FileFormat.SqlErrorLog or FileFormat.SqlAgentLog ? new UnicodeEncoding(false, true) : null;
        // SQL Server formats are written as UTF-16 little-endian with a preamble; all other
        // formats are written as UTF-8 without one.
        var file = Write("x.log", text, enc);
        // Only the last record is compared. Because ReadAll polls twice, an entry held back for
        // possible continuation lines, such as the Serilog and NLog rows, is still included.
        var r = ReadAll(Source(format, preset, utc, file)).Last();
        // The expected time is read as local time, or as UTC when the row sets utc, and is then
        // converted to UTC. A string that carries its own offset keeps it whatever the style: the
        // nginx row's "10:00:00 +0100" gives 09:00Z.
        var expected = DateTimeOffset.Parse(time, CultureInfo.InvariantCulture,
            utc ? DateTimeStyles.AssumeUniversal : DateTimeStyles.AssumeLocal).UtcDateTime;
        // The fields are compared as one tuple so a failure shows them all. A null EventId is
        // compared as 0, which the rows use for "no event id".
        Assert.Equal((expected, level, message, provider, channel, eventId),
            (r.TimeUtc, r.Level, r.Message, r.Provider, r.Channel, r.EventId ?? 0));
        // Each record keeps the path of the file it came from.
        Assert.Equal(file, r.FilePath);
    }

    [Fact]
    public async Task CollectorStoresAFileShareSourceAndResumes()
    {
        // Lines are stamped with the current local time instead of a fixed date, so they count as
        // recent for a source that keeps the default clock.
        string Line(string text) => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " ERROR " + text + "\n";
        var file = Write("app.log", Line("one") + Line("two"));
        // The trailing "*" makes the pattern match app.log.1 as well, so the renamed file is still
        // found after rotation.
        var source = SourceFactory.Create(Config(FileFormat.Generic, "", false, [file + "*"]));
        var store = new MemoryStore();
        // One checkpoint store serves all three polls, so each poll resumes where the previous one
        // stopped.
        var collector = new SourceCollector(store, new MemoryCheckpointStore());

        var first = await collector.PollAsync(source, 1, 30, default);
        Write("app.log", Line("three"), append: true);
        var second = await collector.PollAsync(source, 1, 30, default);
        // Rotation renames the file; it is followed, not read again.
        File.Move(file, file + ".1");
        // Only "four" is new in the renamed file, so the third poll stores 1 record, not the 4
        // lines the file now holds.
        Write("app.log.1", Line("four"), append: true);
        var third = await collector.PollAsync(source, 1, 30, default);

        Assert.Null(first.Error);
        // Stored counts of 2, then 1, then 1 show that nothing was read twice across the append
        // and the rename.
        Assert.Equal((2, 1, 1), (first.Stored, second.Stored, third.Stored));
        Assert.Equal(new[] { "one", "two", "three", "four" }, store.Records.Select(r => r.Message.Split(' ').Last()));
        // Distinct keys show that records from the renamed file do not collide with records read
        // before the rename.
        Assert.Equal(4, store.Records.Select(r => r.Key).Distinct().Count());
    }

    [Theory]
    [InlineData("a1.log", "a1.log")]
    [InlineData("", "a1.log a22.log b.txt")]
    [InlineData("*.log", "a1.log a22.log")]
    [InlineData("a?.log", "a1.log")]
    [InlineData("*/c.log", "c.log")]
    [InlineData("**/*.log", "a1.log a22.log c.log d.log")]
    public void PathsExpandToFiles(string pattern, string expected)
    {
        // Five files at three depths, two of them in subfolders, give each pattern something to
        // include or leave out.
        foreach (var name in new[] { "a1.log", "a22.log", "b.txt", "sub/c.log", "sub/deep/d.log" })
            Write(name, "2026-01-05 10:00:00 INFO " + name + "\n");
        var records = Poll(Source(FileFormat.Generic, paths: Path.Combine(_dir, pattern)), null).Records;
        // File names are sorted ordinally so the comparison does not depend on the order of
        // enumeration.
        Assert.Equal(expected.Split(' '), records.Select(r => Path.GetFileName(r.FilePath)).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void RelativeWildcardMatchesTheCurrentFolder()
    {
        // A relative pattern is resolved against the process working directory. The assertion
        // relies on that directory holding the test assembly.
        var expanded = GlobExpander.Expand("*.dll");
        Assert.False(expanded.BaseMissing);
        Assert.Contains(expanded.Files, f => Path.GetFileName(f) == "LogTrawler.Tests.dll");
    }

    [Fact]
    public async Task MissingPathIsAWarningUntilAllAreMissing()
    {
        var file = Write("a.log", "2026-01-05 10:00:00 INFO a\n");
        // The base folder "gone" does not exist, so this pattern cannot expand to anything.
        var missing = Path.Combine(_dir, "gone", "*.log");

        // One path exists and one is missing: the read succeeds with a.log's record plus a warning
        // that starts with the missing pattern.
        var batch = Poll(Source(FileFormat.Generic, paths: [file, missing]), null);
        // Neither path exists, because x.log is never written, so the read fails as a whole with a
        // SourceException.
        var ex = await Assert.ThrowsAsync<SourceException>(() => Source(FileFormat.Generic, paths: [missing, Path.Combine(_dir, "x.log")]).ReadAsync(null!, 10, default));

        Assert.Single(batch.Records);
        Assert.Contains(batch.Warnings, w => w.StartsWith(missing, StringComparison.Ordinal));
        Assert.Equal(SourceErrorKind.Unreachable, ex.Kind);
    }

    [Fact]
    public async Task TestReportsFilesFoundAndProblems()
    {
        // One file exists while the other path is missing, so the test reports one file found
        // followed by the problem.
        var file = Write("a.log", "x\n");
        var missing = Path.Combine(_dir, "gone");

        var some = await Source(FileFormat.Generic, paths: [file, missing]).TestAsync(default);
        var none = await Source(FileFormat.Generic, paths: [missing]).TestAsync(default);

        Assert.True(some.Ok);
        // The message starts with the file count and then names the missing path; Ok stays true
        // while at least one file is found.
        Assert.StartsWith("1 file(s) found; " + missing, some.Message);
        // With no file found, the test reports a failure.
        Assert.False(none.Ok);
    }

    [Theory]
    [InlineData("utf-8", false)]
    [InlineData("utf-8", true)]
    [InlineData("utf-16", true)]
    [InlineData("utf-16", false)]
    [InlineData("utf-16BE", true)]
    public void SecondPollReadsOnlyWhatWasAppended(string encoding, bool bom)
    {
        // "utf-16" is little-endian and "utf-16BE" is big-endian; both are built into .NET.
        var enc = Encoding.GetEncoding(encoding);
        var first = "2026-01-05 10:00:00 INFO one\n";
        var file = Write("a.log", first, enc, bom);
        var source = Source(FileFormat.Generic, paths: file);

        var a = Poll(source, null);
        // The append writes no preamble, so the bytes after the first line are plain text in the
        // same encoding.
        Write("a.log", "2026-01-05 10:00:01 INFO two\n", enc, append: true);
        var b = Poll(source, a.NextCheckpoint);

        Assert.Equal("2026-01-05 10:00:00 INFO one", Assert.Single(a.Records).Message);
        var r = Assert.Single(b.Records);
        Assert.Equal("2026-01-05 10:00:01 INFO two", r.Message);
        // Offset is a byte position in the file: the preamble length plus the bytes of the first
        // line. The first line is 29 characters, so UTF-8 with a preamble gives 3 + 29 = 32 and
        // UTF-16 with a preamble gives 2 + 58 = 60.
        Assert.Equal((bom ? enc.GetPreamble().Length : 0) + enc.GetByteCount(first), r.Offset);
    }

    [Fact]
    public void MultiLineEntryWaitsUntilTheFileIsIdle()
    {
        var file = Write("a.log", "2026-01-05 10:00:00 ERROR boom\n  at A\n");
        // A line matching LineStartRegex starts a new entry, and any other line continues the
        // current one. IdleFlushSeconds is how long the file must stay unchanged before a pending
        // entry is released.
        var source = new FileLogSource(new SourceConfig
        {
            Id = "files", Kind = "FileShare",
            Files = { Paths = [file], LineStartRegex = @"^\d{4}-", IdleFlushSeconds = 5 },
        }, () => _now);

        // The entry could still grow, so the first poll returns nothing.
        var a = Poll(source, null);
        Write("a.log", "  at B\n", append: true);
        // Three seconds is under the five-second idle limit and the file has just changed, so the
        // entry is held again.
        _now = _now.AddSeconds(3);
        var b = Poll(source, a.NextCheckpoint);
        // Six more seconds with no write passes the idle limit.
        _now = _now.AddSeconds(6);
        // b.NextCheckpoint may be null when a poll has nothing to store; the earlier checkpoint is
        // then reused.
        var c = Poll(source, b.NextCheckpoint ?? a.NextCheckpoint);

        Assert.Empty(a.Records.Concat(b.Records));
        var r = Assert.Single(c.Records);
        // The three lines are joined with "\n" without the trailing newline, the record keeps the
        // first line's offset 0, and the level comes from ERROR on the first line.
        Assert.Equal(("2026-01-05 10:00:00 ERROR boom\n  at A\n  at B", 0L, LogSeverity.Error), (r.Message, r.Offset, r.Level));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TruncatedOrReplacedFileIsReadFromItsStart(bool replace)
    {
        // Two lines of 29 bytes each, so the checkpoint ends at byte 58.
        var file = Write("a.log", "2026-01-05 10:00:00 INFO one\n2026-01-05 10:00:01 INFO two\n");
        var source = Source(FileFormat.Generic, paths: file);
        var a = Poll(source, null);

        // In the replace case the file is deleted and recreated; otherwise Write overwrites it in
        // place with a shorter text.
        if (replace) File.Delete(file);
        // The replacement is longer than the original, so that file does not shrink, unlike the
        // truncated one. Both cases must still be read from byte 0.
        var text = replace ? "2026-01-05 11:00:00 INFO a longer first line than before\n2026-01-05 11:00:01 INFO more\n" : "2026-01-05 11:00:00 INFO new\n";
        Write("a.log", text);
        var b = Poll(source, a.NextCheckpoint);

        Assert.Equal(text.TrimEnd('\n').Split('\n'), b.Records.Select(r => r.Message));
        Assert.Equal(0L, b.Records[0].Offset);
        // The new record at offset 0 must not reuse the key of the old record at offset 0, or it
        // could be taken for a record already stored.
        Assert.DoesNotContain(b.Records[0].Key, a.Records.Select(r => r.Key));
    }

    [Fact]
    public void FirstRunSkipsFilesOlderThanTheLookback()
    {
        var old = Write("old.log", "2026-01-03 10:00:00 INFO old\n");
        var recent = Write("new.log", "2026-01-05 10:00:00 INFO new\n");
        // old.log was last written two days before the clock and new.log one hour before it.
        File.SetLastWriteTimeUtc(old, _now.AddDays(-2));
        File.SetLastWriteTimeUtc(recent, _now.AddHours(-1));
        // The whole folder is the path, so both files are candidates on the first run.
        var source = Source(FileFormat.Generic, paths: _dir);

        var a = Poll(source, null);
        // Appending and moving old.log's write time to now makes it current again.
        Write("old.log", "2026-01-05 11:00:00 INFO appended\n", append: true);
        File.SetLastWriteTimeUtc(old, _now);
        // The second poll returns only the appended line; the content that was skipped on the
        // first run is not read back.
        var b = Poll(source, a.NextCheckpoint);

        Assert.Equal(new[] { "new.log" }, a.Records.Select(r => Path.GetFileName(r.FilePath)));
        Assert.Equal("2026-01-05 11:00:00 INFO appended", Assert.Single(b.Records).Message);
    }
}
