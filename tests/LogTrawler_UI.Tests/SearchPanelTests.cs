/*
 * Builds a SQLite store in a fresh data folder from five sample records, then drives the search
 * panel against it. The tests filter by text, level, source and log type, hide rows that look like
 * a chosen one, and explain SQL Server message numbers. Async panel calls go through Wait, which
 * installs a private synchronization context and runs its posted continuations on the test thread
 * until the task ends. The hidden-message rules are saved state shared by all tests, so Filled
 * rewrites them each time. The last tests check the hidden-messages dialog on its own.
 */
using LogTrawler;
using LogTrawler.Sources;
using LogTrawler.Store;

namespace LogTrawler_UI.Tests;

public class SearchPanelTests
{
    /// <summary>
    /// Captured once, and every sample time is counted back from it: a is 1 minute old and e is 5
    /// minutes old.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;

    // a and b differ only in the client address; e is hidden by the rule each test starts with.
    private static readonly LogRecord[] Sample =
    [
        Rec("a", 1, "s1", LogSeverity.Error, "ErrorLog", "Login failed for user 'sa'. [CLIENT: 10.0.0.5]", 18456),
        Rec("b", 2, "s1", LogSeverity.Error, "SqlErrorLog", "Login failed for user 'sa'. [CLIENT: 10.0.0.9]", 18456),
        Rec("c", 3, "s1", LogSeverity.Information, "AgentJobHistory", "Job nightly backup succeeded", 0),
        Rec("d", 4, "s2", LogSeverity.Warning, "File", "Disk space low on volume C", null),
        Rec("e", 5, "s2", LogSeverity.Information, "File", "Teams is currently disabled. Retry 5", null),
    ];

    /// <summary>
    /// RawText repeats Message. Host is always SQL01, the host the explanation test maps to a
    /// catalog version.
    /// </summary>
    private static LogRecord Rec(string key, int minutesAgo, string source, LogSeverity level, string provider, string message, long? eventId) => new()
    {
        Key = key, TimeUtc = Now.AddMinutes(-minutesAgo), SourceId = source, Host = "SQL01", Level = level,
        Provider = provider, Message = message, EventId = eventId, RawText = message,
    };

    /// <summary>A config whose data folder holds a store filled with the sample, and the first rule saved.</summary>
    private static LogTrawlerConfig Filled()
    {
        // Each call gets its own folder, so rows stored by earlier tests never show up.
        var config = new LogTrawlerConfig { DataFolder = Path.Combine(AppPaths.ProgramDataPath, "search-" + Guid.NewGuid().ToString("N")) };
        config.Sources.Add(new SourceConfig { Id = "s1", Name = "SQL one" });
        config.Sources.Add(new SourceConfig { Id = "s2", Name = "Files" });
        // The store is disposed right after the append, so the panel opens the same folder on its
        // own.
        using (var store = new SqliteLogStore(AppPaths.StoreFolder(config), true, true))
            Wait(() => store.AppendAsync(Sample));
        // Replaces any rules saved by earlier tests, so every test starts with only e hidden.
        HiddenMessages.Save(["Teams is currently disabled. *"]);
        return config;
    }

    /// <summary>
    /// Runs an async call with its continuations queued back to this thread and run here. (Mono's
    /// Windows Forms context posts to the first thread that used it, a test thread since ended.)
    /// </summary>
    private static T Wait<T>(Func<Task<T>> call)
    {
        // Continuations the call posts go into this queue instead of the form's context.
        var queue = new Queue();
        var before = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(queue);
        try
        {
            var task = call();
            // The 20 ms timeout lets the loop notice completion even when nothing is posted.
            // Callbacks run here in the order they were posted.
            while (!task.IsCompleted)
                if (queue.Items.TryTake(out var item, 20)) item.Callback(item.State);
            // GetResult rethrows the task's own exception, not an AggregateException.
            return task.GetAwaiter().GetResult();
        }
        finally { SynchronizationContext.SetSynchronizationContext(before); }
    }

    /// <summary>
    /// Wraps a plain Task so one pump serves both shapes.
    /// </summary>
    private static void Wait(Func<Task> call) => Wait(async () => { await call(); return 0; });

    private sealed class Queue : SynchronizationContext
    {
        public readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Callback, object? State)> Items = new();
        /// <summary>
        /// Only Post is queued; Send keeps the base behaviour of calling the delegate at once.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => Items.Add((d, state));
    }

    /// <summary>
    /// Keys are joined in the panel's shown order, and every expected string lists the newest
    /// record first.
    /// </summary>
    private static string Keys(SearchPanel panel) => string.Join(",", panel.Shown.Select(r => r.Key));

    private static T Named<T>(Control root, string name) where T : Control =>
        Ui.All(root).OfType<T>().First(c => c.AccessibleName == name);

    /// <summary>
    /// Unknown level means no level filter. Warning keeps a, b and d: the Error and Warning records
    /// stay and the Information record c goes. "LOGIN sa" matches a and b regardless of case. "SQL
    /// error log" covers both the ErrorLog and the SqlErrorLog providers.
    /// </summary>
    [Theory]
    [InlineData("", LogSeverity.Unknown, null, null, "a,b,c,d")]
    [InlineData("LOGIN sa", LogSeverity.Unknown, null, null, "a,b")]
    [InlineData("", LogSeverity.Warning, null, null, "a,b,d")]
    [InlineData("", LogSeverity.Unknown, "s2", null, "d")]
    [InlineData("", LogSeverity.Unknown, null, "SQL error log", "a,b")]
    [InlineData("backup", LogSeverity.Unknown, "s1", "SQL Agent job history", "c")]
    public void Finds_records_by_text_level_source_and_log_type_without_the_hidden_ones(string text, LogSeverity level, string? source, string? type, string expected) => Ui.Run(() =>
    {
        var config = Filled();
        using var panel = new SearchPanel(() => config, null, null);
        Wait(panel.ActivateAsync);
        var sources = Named<ComboBox>(panel, "Source");
        // "All sources" comes first, then the configured names in their saved order.
        Assert.Equal(["All sources", "SQL one", "Files"], sources.Items.Cast<object>().Select(i => i.ToString()));
        // A log type with no records in the range is still offered, marked as such.
        Assert.Contains("SQL audit (none in range)", Named<ComboBox>(panel, "Log type").Items.Cast<object>().Select(i => i.ToString()));

        Named<TextBox>(panel, "Text").Text = text;
        SearchPanel.Choose(Named<ComboBox>(panel, "Level"), level);
        SearchPanel.Choose(sources, source);
        SearchPanel.Choose(Named<ComboBox>(panel, "Log type"), type);
        Wait(() => panel.SearchAsync());
        Assert.Equal(expected, Keys(panel));
    });

    [Fact]
    public void Hiding_a_rows_message_saves_its_rule_and_hides_its_kin() => Ui.Run(() =>
    {
        var config = Filled();
        using var panel = new SearchPanel(() => config, null, null);
        Wait(panel.ActivateAsync);
        // Hiding a turns its client address into a wildcard, so b, which differs only there, goes
        // too. The new rule is added after the existing one.
        Wait(() => panel.HideLikeAsync(panel.Shown.First(r => r.Key == "a")));
        Assert.Equal("c,d", Keys(panel));
        Assert.Equal(["Teams is currently disabled. *", "Login failed for user 'sa'. [CLIENT: *]"], HiddenMessages.Load());
    });

    [Fact]
    public void Explains_message_numbers_of_the_sql_error_providers_only() => Ui.Run(() =>
    {
        // Each run gets a new catalog folder, so only the message saved here is known.
        var catalog = new SqlMessageCatalog(Path.Combine(AppPaths.ProgramDataPath, "messages-" + Guid.NewGuid().ToString("N")));
        catalog.Save("15.0.4355.3", [new SqlMessage(18456, 14, "Login failed for user '%.*ls'.")], Now);
        catalog.MapHost("SQL01", "15.0.4355.3");
        using var panel = new SearchPanel(() => new LogTrawlerConfig(), null, catalog);
        // Sample[0] has host SQL01, which is mapped to the saved version, and event id 18456,
        // which that version lists.
        Assert.StartsWith("SQL Server message 18456 (sys.messages, SQL Server 15.0.4355.3)", panel.Explanation(Sample[0]));
        // Job history's 0 is success, not a message number; a file line's id is no SQL number at all.
        Assert.Null(panel.Explanation(Sample[2]));
        Assert.Null(panel.Explanation(Rec("f", 1, "s2", LogSeverity.Error, "File", "x", 18456)));
    });

    /// <summary>
    /// The first case shows that only the failing lines are named: the Teams rule passes, while "*
    /// - *" and "ab *" are listed. The second case has one rule more than MaxRules, and its message
    /// gives the count.
    /// </summary>
    public static TheoryData<string[], string> Refused => new()
    {
        { ["Teams is currently disabled. *", "* - *", "ab *"], "* - *\nab *" },
        { Enumerable.Range(1, HiddenMessages.MaxRules + 1).Select(i => $"Rule number {i}").ToArray(), $"There are {HiddenMessages.MaxRules + 1} rules" },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void Dialog_refuses_unsafe_lines_and_too_many_rules(string[] lines, string problem) => Ui.Run(() =>
    {
        // Accept returns the problem text, or null when the rules are accepted. Result stays null
        // after a refusal.
        using var dialog = new HiddenMessagesDialog(lines);
        Assert.Contains(problem, dialog.Accept());
        Assert.Null(dialog.Result);
    });

    [Fact]
    public void Dialog_returns_the_cleaned_rules() => Ui.Run(() =>
    {
        using var dialog = new HiddenMessagesDialog([]);
        // Lines are trimmed and the blank line is dropped. "job * FAILED" differs only in case, so
        // it is dropped and the first spelling is kept. "* *" collapses to a single "*".
        dialog.RulesBox.Text = "  Job * failed  \r\njob * FAILED\r\n\r\nLogin failed * * for";
        Assert.Null(dialog.Accept());
        Assert.Equal(["Job * failed", "Login failed * for"], dialog.Result);
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
    });
}
