/*
 * Tests the SQLite log store, which keeps one "logs-*.db" file per UTC day in a folder. Appends
 * drop records already stored by key, and text longer than the limits is cut. Searches apply text,
 * time, level, source, provider and hidden-rule filters newest first across day files, with or
 * without a logs_fts table. Retention deletes old day files, a read-only store refuses writes, and
 * CSV and zip exports hold what a search finds.
 */
using System.IO.Compression;
using LogTrawler.Store;
using Microsoft.Data.Sqlite;
using Xunit;

namespace LogTrawler.Tests;

public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// Day 2 is midnight UTC after Day 1, so each sample record's day file is set by its date.
    /// </summary>
    private static readonly DateTime Day1 = new(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime Day2 = Day1.AddDays(1);
    /// <summary>
    /// A unique folder per test instance, removed in Dispose, so tests never see each other's day
    /// files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "LogTrawlerStoreTests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// Provider may be null here (the null! suppresses the warning); the truncation test relies on
    /// that.
    /// </summary>
    private static LogRecord Rec(string key, DateTime time, string source, LogSeverity level, string? provider, string message) => new()
    {
        Key = key, TimeUtc = time, SourceId = source, Level = level, Provider = provider!, Message = message, Host = "SQL01"
    };

    // Day 2 holds a and b, day 1 holds c and d; newest first they read a, b, c, d.
    private static readonly LogRecord[] Sample =
    [
        Rec("a", Day2.AddHours(10), "s1", LogSeverity.Error, "ErrorLog", "Login failed for user 'sa'. [CLIENT: 10.0.0.5]"),
        Rec("b", Day2.AddHours(9), "s2", LogSeverity.Information, "AgentJobHistory", "Job backup succeeded"),
        Rec("c", Day1.AddHours(23), "s1", LogSeverity.Warning, "DatabaseMail", "Mail queue 50%_full, café closed"),
        Rec("d", Day1.AddHours(8), "s2", LogSeverity.Error, "errorlog", "Login failed for user 'bob'.\r\nReason: \"x\", y"),
    ];

    private string Folder(string name) => Path.Combine(_root, name);

    private static string Keys(LogPage page) => string.Join(",", page.Records.Select(r => r.Key));

    [Fact]
    public async Task AppendingTheSameRecordsTwiceStoresThemOnce()
    {
        // The second argument decides whether new day files get the logs_fts table; the third
        // allows writes.
        using var store = new SqliteLogStore(Folder("s"), true, true);
        var full = Rec("k", Day1.AddHours(1), "src", LogSeverity.Critical, "ErrorLog", "m");
        // Fills every optional field so that the round trip below checks each column.
        full.Channel = "Application"; full.EventId = 17; full.RawText = "<raw/>"; full.FilePath = @"C:\x.log"; full.Offset = 42;

        // All five are new; k and c, d fall on day 1, a and b on day 2.
        Assert.Equal(5, await store.AppendAsync([full, .. Sample]));
        // Same records in a different order add nothing, so duplicate detection does not depend on
        // batch order.
        Assert.Equal(0, await store.AppendAsync([.. Sample, full]));

        var info = await store.GetInfoAsync();
        // DayFiles is 2 because the five records span two UTC days; Oldest is k at 01:00 on day 1
        // and Newest is a at 10:00 on day 2.
        Assert.Equal((2, 5L, full.TimeUtc, Sample[0].TimeUtc), (info.DayFiles, info.Records, info.OldestUtc, info.NewestUtc));
        var page = await store.SearchAsync(new LogFilter());
        // Every record read back carries a stored id above zero.
        Assert.All(page.Records, r => Assert.True(r.Id > 0));
        var back = page.Records.Single(r => r.Key == "k");
        Assert.Equal((full.TimeUtc, full.SourceId, full.Host, full.Level, full.Channel, full.EventId, full.Provider, full.Message, full.RawText, full.FilePath, full.Offset),
            (back.TimeUtc, back.SourceId, back.Host, back.Level, back.Channel, back.EventId, back.Provider, back.Message, back.RawText, back.FilePath, back.Offset));
        var bare = page.Records.Single(r => r.Key == "b");
        // Fields never set come back null rather than empty or zero.
        Assert.Equal((null, null, null, null), (bare.Channel, bare.EventId, bare.FilePath, bare.Offset));
    }

    [Fact]
    public async Task LongRecordsAreStoredCutToTheLimits()
    {
        using var store = new SqliteLogStore(Folder("s"), false, true);
        // 100,020 characters is over both the message and raw-text limits.
        var line = new string('x', 100_020);
        var r = Rec("k", Day1, "src", LogSeverity.Error, null, line);
        r.RawText = line;
        await store.AppendAsync([r]);

        var back = (await store.SearchAsync(new LogFilter())).Records.Single();
        // Each field keeps its limit plus the 15 characters of "... [truncated]".
        Assert.Equal((RecordLimits.MaxMessageChars + 15, RecordLimits.MaxRawChars + 15), (back.Message.Length, back.RawText.Length));
        Assert.EndsWith("... [truncated]", back.Message);
    }

    [Theory]
    [InlineData("none", "", "a,b,c,d")]
    [InlineData("text", "login FAILED", "a,d")]
    [InlineData("text", "50%_ caf", "c")]
    [InlineData("text", "5%", "")]
    [InlineData("from", "2024-03-02", "a,b")]
    [InlineData("to", "2024-03-01T12:00", "d")]
    [InlineData("level", "Warning", "a,c,d")]
    [InlineData("sources", "s2", "b,d")]
    [InlineData("providers", "ErrorLog", "a,d")]
    [InlineData("providers", "DatabaseMail AgentJobHistory", "b,c")]
    [InlineData("hidden", "Login failed for user *", "b,c")]
    [InlineData("hidden", "50%_full|Job * succeeded", "a,d")]
    [InlineData("hidden", "5%full|***", "a,b,c,d")]
    public async Task SearchAcrossTwoDayFilesAppliesEachFilter(string what, string value, string expected)
    {
        // Day 1 is written with the full-text index, day 2 without, into the same folder.
        using (var fts = new SqliteLogStore(Folder("s"), true, true))
            await fts.AppendAsync(Sample.Where(r => r.TimeUtc < Day2).ToList());
        // Appending all of Sample here adds only a and b; c and d are already in day 1's file.
        using var store = new SqliteLogStore(Folder("s"), false, true);
        await store.AppendAsync(Sample);

        var f = new LogFilter();
        // Sources and providers take space-separated lists, while hidden rules split on "|".
        var list = value.Split(' ').ToList();
        switch (what)
        {
            case "text": f.Text = value; break;
            case "from": f.FromUtc = DateTime.Parse(value); break;
            case "to": f.ToUtc = DateTime.Parse(value); break;
            case "level": f.MinLevel = (LogSeverity)Enum.Parse(typeof(LogSeverity), value); break;
            case "sources": f.SourceIds = list; break;
            case "providers": f.Providers = list; break;
            case "hidden": f.HiddenRules = value.Split('|').ToList(); break;
        }
        // "login FAILED" shows text search ignores case. "50%_ caf" is no substring of c, so the
        // words are not matched as one string, and "5%" finding nothing shows % is literal.
        // Providers match "errorlog" for ErrorLog, also ignoring case. A "*" in a hidden rule
        // spans any text including a line break, "50%_full" hides c from mid-message, and rules
        // "5%full" and "***" hide nothing.
        Assert.Equal(expected, Keys(await store.SearchAsync(f)));
    }

    [Theory]
    [InlineData(0, 2, "a,b", true)]
    [InlineData(1, 2, "b,c", true)]
    [InlineData(2, 1, "c", true)]
    [InlineData(3, 5, "d", false)]
    [InlineData(9, 5, "", false)]
    public async Task SearchPagesAcrossDayFiles(int skip, int take, string expected, bool more)
    {
        using var store = new SqliteLogStore(Folder("s"), true, true);
        await store.AppendAsync(Sample);
        // Skip and Take apply to the newest-first list a, b, c, d across both day files; HasMore
        // is true only while records remain past the page.
        var page = await store.SearchAsync(new LogFilter { Skip = skip, Take = take });
        Assert.Equal((expected, more), (Keys(page), page.HasMore));
    }

    [Fact]
    public async Task FullTextAndPlainDayFilesGiveTheSameHits()
    {
        using var fts = new SqliteLogStore(Folder("fts"), true, true);
        using var plain = new SqliteLogStore(Folder("plain"), false, true);
        await fts.AppendAsync(Sample);
        await plain.AppendAsync(Sample);
        // Only the store created with full-text on adds logs_fts next to logs.
        Assert.Equal(["logs", "logs_fts"], Tables(Folder("fts")));
        Assert.Equal(["logs"], Tables(Folder("plain")));

        // The probes cover word fragments ("ob"), quotes, % and _, dots and accented case ("CAFÉ",
        // "café"), and each gives the same keys in both modes.
        foreach (var text in new[] { "login", "ogin FAIL", "for user 'sa'", "ob", "\"x\"", "50%_full", "CAFÉ", "café", "10.0.0", "nothing here" })
        {
            var hits = Keys(await plain.SearchAsync(new LogFilter { Text = text }));
            Assert.Equal(hits, Keys(await fts.SearchAsync(new LogFilter { Text = text })));
        }
    }

    private static List<string> Tables(string folder)
    {
        // Pooling=False closes the file when the connection is disposed, so Dispose can delete the
        // folder; the first day file stands for all, as both were made the same way.
        using var conn = new SqliteConnection($"Data Source={Directory.GetFiles(folder, "logs-*.db")[0]};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name IN ('logs', 'logs_fts') ORDER BY name";
        using var r = cmd.ExecuteReader();
        var names = new List<string>();
        while (r.Read()) names.Add(r.GetString(0));
        return names;
    }

    [Theory]
    [InlineData(3, "2024-03-10,2024-03-09,2024-03-08,2024-03-07")]
    [InlineData(0, "2024-03-10,2024-03-09")]
    public async Task RetentionDeletesTheDayFilesBeforeTheCutOff(int keepDays, string kept)
    {
        using var store = new SqliteLogStore(Folder("s"), false, true);
        // 23:59 on the 5th plus 0 to 5 days gives one record on each day from the 5th to the 10th,
        // so six day files.
        var start = new DateTime(2024, 3, 5, 23, 59, 0, DateTimeKind.Utc);
        await store.AppendAsync(Enumerable.Range(0, 6).Select(i => Rec("r" + i, start.AddDays(i), "s", LogSeverity.Error, null, "m")).ToList());

        // The clock is 02:00 on the 10th. Keeping 3 days keeps the 7th to the 10th and deletes two
        // files; keeping 0 still leaves the 9th and 10th and deletes four.
        var deleted = await store.ApplyRetentionAsync(keepDays, new DateTime(2024, 3, 10, 2, 0, 0, DateTimeKind.Utc));

        var left = Directory.GetFiles(Folder("s"), "logs-*.db").Select(Path.GetFileNameWithoutExtension).OrderByDescending(n => n);
        // Substring(5) strips "logs-", leaving the date part of each file name.
        Assert.Equal(kept, string.Join(",", left.Select(n => n!.Substring(5))));
        Assert.Equal(6 - kept.Split(',').Length, deleted);
    }

    [Fact]
    public async Task ReadOnlyStoreReadsAnEmptyFolderAndRefusesToWrite()
    {
        // Opening read-only on a missing folder must work and give an empty store.
        using var store = new SqliteLogStore(Folder("none"), true, false);
        Assert.Empty((await store.SearchAsync(new LogFilter())).Records);
        Assert.Equal(0, (await store.GetInfoAsync()).DayFiles);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.AppendAsync(Sample));
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.ApplyRetentionAsync(1, Day2));
        // Neither reading nor the refused writes created the folder.
        Assert.False(Directory.Exists(Folder("none")));
    }

    [Fact]
    public async Task ExportsHoldWhatTheSearchFinds()
    {
        // The writer is disposed before the read-only store opens the same day files.
        using (var writer = new SqliteLogStore(Folder("s"), true, true))
            await writer.AppendAsync(Sample);
        using var store = new SqliteLogStore(Folder("s"), true, false);
        var filter = new LogFilter { Text = "login", Take = 1 };
        var found = await store.SearchAsync(new LogFilter { Text = "login" });

        var csv = Path.Combine(_root, "out.csv");
        // The filter's Take of 1 does not cap the export; the last argument does, so 2 rows are
        // written here and 1 below.
        Assert.Equal(2, await store.ExportCsvAsync(filter, csv, 10));
        var text = File.ReadAllText(csv);
        // Times are written as UTC in yyyy-MM-dd HH:mm:ss.fff, and a null channel and event id
        // leave empty fields.
        Assert.StartsWith("time (UTC),level,source,host,provider,channel,event id,message\r\n2024-03-02 10:00:00.000,Error,s1,SQL01,ErrorLog,,,", text);
        // A message with a line break or quotes is quoted whole, with inner quotes doubled and the
        // CRLF kept.
        Assert.EndsWith("\"Login failed for user 'bob'.\r\nReason: \"\"x\"\", y\"\r\n", text);
        Assert.Equal(1, await store.ExportCsvAsync(filter, csv, 1));

        var zip = Path.Combine(_root, "out.zip");
        // The count is day files: 2 for Day1 to Day2, and 1 from Day2 with no end.
        Assert.Equal(2, await store.ExportZipAsync(zip, Day1, Day2));
        Directory.CreateDirectory(Folder("unzipped"));
        using (var archive = new ZipArchive(File.OpenRead(zip)))
            foreach (var entry in archive.Entries)
                using (var to = File.Create(Path.Combine(Folder("unzipped"), entry.Name)))
                    entry.Open().CopyTo(to);
        // The unpacked entries are plain day files that a read-only store can search directly.
        using var copy = new SqliteLogStore(Folder("unzipped"), false, false);
        Assert.Equal(Keys(found), Keys(await copy.SearchAsync(new LogFilter { Text = "login" })));
        Assert.Equal(1, await store.ExportZipAsync(zip, Day2, null));
    }
}
