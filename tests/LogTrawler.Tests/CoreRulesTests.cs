using LogTrawler.Collection;
using LogTrawler.Licensing;
using LogTrawler.Sources;
using LogTrawler.Store;
using SGU.Tools;
using Xunit;

namespace LogTrawler.Tests;

public class CoreRulesTests
{
    [Fact]
    public void SettingsSurviveSerializeAndParse()
    {
        var config = LogTrawlerConfigDefaults.Create();
        config.RetentionDays = 12;
        config.Sources.Add(new SourceConfig
        {
            Id = "web", Name = "Web", Kind = "FileShare",
            Files = new FileSourceSettings { Paths = [@"C:\logs\*.log"], Format = FileFormat.Csv, Delimiter = ";" },
        });

        // The defaults plus one file source must survive a round trip and still pass validation.
        var back = ConfigLoader.Parse(ConfigLoader.Serialize(config));

        Assert.Equal(12, back.RetentionDays);
        var web = Assert.Single(back.Sources, s => s.Id == "web");
        Assert.Equal(FileFormat.Csv, web.Files.Format);
        Assert.Equal(";", web.Files.Delimiter);
        Assert.Equal([@"C:\logs\*.log"], web.Files.Paths);
        Assert.Empty(ConfigValidator.Validate(back));
    }

    [Theory]
    [InlineData("(unclosed", true)]
    [InlineData(@"^\d{4}-", false)]
    public void ValidatorChecksTheGenericEntryStartPattern(string lineStart, bool refused)
    {
        var config = new LogTrawlerConfig();
        config.Sources.Add(new SourceConfig
        {
            Id = "a", Name = "A", Kind = "FileShare",
            Files = new FileSourceSettings { Paths = ["/var/log/a.log"], Format = FileFormat.Generic, LineStartRegex = lineStart },
        });
        // An unparsable line-start regex is refused; a valid one passes.
        Assert.Equal(refused, ConfigValidator.Validate(config).Any(e => e.Contains("line-start pattern")));
    }

    [Fact]
    public void ValidatorRefusesDuplicateIdsAndRelativeDataFolder()
    {
        var config = new LogTrawlerConfig { DataFolder = "relative/folder", RetentionDays = 0 };
        config.Sources.Add(new SourceConfig { Id = "x", Name = "One", Kind = "EventLog" });
        // "x" and "X" count as the same id. A relative data folder and a retention of 0 are both
        // refused.
        config.Sources.Add(new SourceConfig { Id = "X", Name = "Two", Kind = "EventLog" });

        var errors = ConfigValidator.Validate(config);

        Assert.Contains(errors, e => e.Contains("share the id"));
        Assert.Contains(errors, e => e.Contains("full path"));
        Assert.Contains(errors, e => e.Contains("Retention"));
    }

    [Fact]
    public void PollRequestParsesAndMerges()
    {
        // An empty text, broken JSON, or ids that are blank after trimming all mean "poll
        // everything".
        Assert.True(PollRequest.Parse("").All);
        Assert.True(PollRequest.Parse("{broken").All);
        Assert.True(PollRequest.Parse("{\"SourceIds\":[\" \"]}").All);

        var a = PollRequest.Parse("{\"SourceIds\":[\" A \"]}");
        Assert.Equal(["A"], a.SourceIds!);
        // "A" and the set {"a", "b"} merge to two ids, so ids are matched ignoring case. Merging
        // with Everything gives all.
        var merged = a.Merge(PollRequest.Parse(new PollRequest(new HashSet<string> { "a", "b" }).ToText(DateTime.UtcNow)));
        Assert.Equal(2, merged.SourceIds!.Count);
        Assert.True(merged.Merge(PollRequest.Everything).All);
    }

    [Fact]
    public void HiddenMessageRulesKeepTheErrorNumberAndEscapeLike()
    {
        var rule = HiddenMessages.RuleFor("Error 18456 for login 0x1F at 10:22:01 id 3f2504e0-4f89-11d3-9a0c-0305e82c3301\r\nsecond line");
        // The error number stays, while the hex value, time and GUID become *. Everything after
        // the first line is dropped.
        Assert.Equal("Error 18456 for login * at * id *", rule);
        // % and _ are escaped with a backslash, * becomes %, and the pattern is wrapped in %.
        Assert.Equal(@"%50\%\_done%%", HiddenMessages.ToLikePattern("50%_done*"));
        // Blank entries, entries that are only wildcards and punctuation, and case-insensitive
        // duplicates are dropped; ** collapses to *.
        Assert.Equal(["abc * def"], HiddenMessages.Clean(["  ", "abc ** def", "ABC * DEF", "* - *"]));
    }

    [Fact]
    public void LogTypesMapLabelsAndProviders()
    {
        // Labels match ignoring case, one label can give two providers, and unknown ones are
        // dropped.
        Assert.Equal(["ErrorLog", "SqlErrorLog", "SsisLog"], LogTypes.ProvidersFor(["sql error log", "SSIS log", "nonsense"]));
        // Labels come out once each, in their own order rather than the input's.
        Assert.Equal(["SQL error log", "SSIS log"], LogTypes.LabelsFor(["SsisLog", "SqlErrorLog", "ErrorLog", "other"]));
    }

    [Theory]
    [InlineData("SELECT 1", true)]
    [InlineData("  WITH x AS (SELECT 1) SELECT * FROM x;", true)]
    [InlineData("EXEC master.dbo.xp_readerrorlog 0, 1", true)]
    [InlineData("DELETE FROM t", false)]
    [InlineData("SELECT 1; DROP TABLE t", false)]
    public void SqlGuardLetsOnlyReadsThrough(string sql, bool readOnly) => Assert.Equal(readOnly, SqlGuard.IsReadOnly(sql));

    private static SqlRow Row(string file, long offset) => SqlRow.Of(("file", file), ("off", offset));

    [Fact]
    public void BlockCutKeepsWholeBlocks()
    {
        var rows = new SqlRows([Row("a", 1), Row("a", 1), Row("a", 2), Row("b", 2)]);
        // With a limit of 1, both rows at offset 1 are still kept, because a block is never split.
        var (kept, more, reread) = BlockCut.Cut(rows, 1, "file", "off");
        Assert.Equal(2, kept.Count);
        Assert.True(more);
        Assert.False(reread);

        // A truncated result drops its last block, which may be incomplete.
        var truncated = new SqlRows([Row("a", 1), Row("a", 1), Row("a", 2)]) { Truncated = true };
        (kept, more, _) = BlockCut.Cut(truncated, 10, "file", "off");
        Assert.Equal(2, kept.Count);
        Assert.True(more);

        var oneBlock = new SqlRows([Row("a", 1), Row("a", 1)]) { Truncated = true };
        // A truncated result holding a single block cannot be cut, so the query must be read
        // again.
        Assert.True(BlockCut.Cut(oneBlock, 10, "file", "off").Reread);
    }

    [Fact]
    public void CredentialsRoundTripWithTheSameEntropyOnly()
    {
        var folder = TestData.NewFolder();
        var protector = new CredentialProtector(Path.Combine(folder, "a.entropy"));
        var secret = protector.Protect("p@ss wörd");

        Assert.NotEqual("p@ss wörd", secret);
        Assert.Equal("p@ss wörd", new CredentialProtector(Path.Combine(folder, "a.entropy")).Unprotect(secret));
        // A protector with a different entropy file gives null, not an exception.
        Assert.Null(new CredentialProtector(Path.Combine(folder, "b.entropy")).Unprotect(secret));
    }

    [Fact]
    public async Task LicenceStandInRefusesEverything()
    {
        // A fresh folder has no licence file, so the status must be Missing.
        AppLicense.LicenseFilePathOverride = Path.Combine(TestData.NewFolder(), "license.dat");
        AppLicense.Initialize();

        Assert.False(AppLicense.IsAllowedToRun);
        Assert.Equal(LicenseStatus.Missing, AppLicense.Status);
        Assert.StartsWith("Not licensed", AppLicense.StatusText());
        Assert.Null(AppLicense.ExpiryWarning());

        var (ok, error) = await AppLicense.ActivateAsync("KEY-123", "someone@example.com");
        Assert.False(ok);
        Assert.NotEmpty(error);
        (ok, _) = await AppLicense.StartTrialAsync("someone@example.com");
        Assert.False(ok);
        Assert.False(AppLicense.IsAllowedToRun);
    }

    /// <summary>
    /// A display-name form, a domain without a dot, and a domain starting with a dot are all
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("someone@example.com", true)]
    [InlineData("Some One <someone@example.com>", false)]
    [InlineData("someone@localhost", false)]
    [InlineData("someone@.example.com", false)]
    [InlineData("", false)]
    public void EmailCheck(string email, bool valid) => Assert.Equal(valid, AppLicense.IsValidEmail(email));
}
