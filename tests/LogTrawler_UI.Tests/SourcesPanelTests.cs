/*
 * Exercises the sources tab and the SQL Server source editor. SourcesPanel reads the working
 * settings through a getter, lists each source with state columns taken from the status file by
 * id, and writes a poll request for the selected sources. The SQL panel tests send every setting
 * through LoadFrom and ApplyTo, check the password handling and folder rules reported by Problems,
 * and run the connection probe against a fake runner that answers by query name. Tests that write
 * the status or poll request file delete it afterwards, since other tests read the same data
 * folder.
 */
using System.Text.Json;
using LogTrawler;
using LogTrawler.Collection;
using LogTrawler.Sources;

namespace LogTrawler_UI.Tests;

public class SourcesPanelTests
{
    [Fact]
    public void Add_edit_and_remove_change_the_working_settings_and_raise_Changed() => Ui.Run(() =>
    {
        var working = new LogTrawlerConfig();
        var protector = new CredentialProtector();
        using var panel = new SourcesPanel(() => working, protector);
        // Add, Replace and Remove each raise Changed once, so the count ends at 3.
        var changed = 0;
        panel.Changed += () => changed++;
        var list = Ui.All(panel).OfType<ListView>().Single();

        using (var add = new SourceEditorDialog(null, "FileShare", protector))
        {
            Ui.Box<TextBox>(add, "Name").Text = "Web";
            Ui.Box<TextBox>(add, "Files").Text = "/var/log/web/*.log";
            Assert.True(add.TryBuild(out var built, out var problems), string.Join("; ", problems));
            panel.Add(built);
        }
        Assert.Equal("Web", Assert.Single(working.Sources).Name);
        // A new file source shows its name, the kind label "Files", and "Yes" for enabled.
        Assert.Equal(["Web", "Files", "Yes"], list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(s => s.Text));

        using (var edit = new SourceEditorDialog(working.Sources[0], "FileShare", protector))
        {
            Ui.Box<TextBox>(edit, "Name").Text = "Web servers";
            Assert.True(edit.TryBuild(out var built, out _));
            // Replace works by index, so the edited source keeps its row.
            panel.Replace(0, built);
        }
        Assert.Equal(("Web servers", "/var/log/web/*.log"), (working.Sources[0].Name, working.Sources[0].Files.Paths.Single()));
        Assert.Equal("Web servers", list.Items[0].Text);

        // Save gives the form a new working copy; the panel follows it through the getter.
        working = ConfigEditorForm.Clone(working);
        // Remove takes row indexes and acts on the clone the getter now returns.
        panel.Remove([0]);
        Assert.Empty(working.Sources);
        Assert.Empty(list.Items);
        Assert.Equal(3, changed);
    });

    /// <summary>
    /// With no rows selected, the request carries null ids, which stands for all sources.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0, 2 }, new[] { "a", "c" })]
    [InlineData(new int[0], null)]
    public void Poll_now_asks_for_the_selected_sources_or_all(int[] selected, string[]? expected) => Ui.Run(() =>
    {
        var working = new LogTrawlerConfig();
        foreach (var id in new[] { "a", "b", "c" })
            working.Sources.Add(new SourceConfig { Id = id, Name = "Source " + id, Kind = "FileShare" });
        // The status names source "B" while the config has "b", so the id match ignores case.
        JsonStore.Write(AppPaths.StatusFile, new StatusFile
        {
            Sources = { new SourceStatus { SourceId = "B", State = SourceStates.Error, RecordsTotal = 1200, LastError = "Share not found." } },
        });
        // Removes any earlier request, so the read below sees only this one.
        File.Delete(AppPaths.PollRequestFile);
        try
        {
            using var form = new Form();
            var panel = new SourcesPanel(() => working, new CredentialProtector()) { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            form.Show();
            var list = Ui.All(panel).OfType<ListView>().Single();
            // The state columns come from status.json, matched by id.
            Assert.Equal([SourceStates.Error, 1200.ToString("N0"), "Share not found."],
                list.Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(3).Where((_, i) => i != 1).Select(s => s.Text));

            foreach (var i in selected) list.Items[i].Selected = true;
            panel.PollNow();
            var request = PollRequest.Parse(File.ReadAllText(AppPaths.PollRequestFile));
            // Ids are sorted because the request's order is not asserted.
            Assert.Equal(expected, request.SourceIds?.OrderBy(id => id).ToArray());
        }
        finally
        {
            File.Delete(AppPaths.StatusFile);
            File.Delete(AppPaths.PollRequestFile);
        }
    });

    /// <summary>
    /// Each SQL setting is set explicitly, and the password is protected by the protector the panel
    /// is given.
    /// </summary>
    private static SourceConfig FullSql(CredentialProtector protector) => new()
    {
        Id = "sql", Kind = "SqlServer", Name = "SQL01", Enabled = false, PollSeconds = 600, Host = "db-cluster",
        Sql = new SqlServerSettings
        {
            Instance = @"SQL01\PROD", Auth = SqlAuthMode.SqlLogin, UserName = "logreader", PasswordProtected = protector.Protect("s3cret"),
            Encrypt = true, TrustServerCertificate = false, ConnectTimeoutSeconds = 20, CommandTimeoutSeconds = 90, ReadOnlyIntent = true,
            Streams = SqlStreams.ErrorLog | SqlStreams.AuditFiles | SqlStreams.SsisLog, InitialLookbackHours = 48,
            AuditPath = "/audit/Server_*.sqlaudit", MaxErrorLogArchives = 3, ReadErrorLogFile = false, ErrorLogFolder = "/mnt/sql01/Log",
        },
    };

    [Fact]
    public void Sql_panel_keeps_every_setting_and_the_saved_password_until_one_is_typed() => Ui.Run(() =>
    {
        var protector = new CredentialProtector();
        var source = FullSql(protector);
        using var panel = new SqlServerEditorPanel(protector, null);
        panel.LoadFrom(source);

        var copy = new SourceConfig { Id = "sql", Kind = "SqlServer" };
        panel.ApplyTo(copy);
        // Equal JSON for the whole config shows that ApplyTo writes back every serialized field,
        // the protected password included, when no password is typed.
        Assert.Equal(JsonSerializer.Serialize(source), JsonSerializer.Serialize(copy));
        Assert.Empty(panel.Problems());

        // A typed password replaces the stored one at the next ApplyTo.
        Ui.Box<TextBox>(panel, "Password").Text = "new one";
        panel.ApplyTo(copy);
        Assert.Equal("new one", protector.Unprotect(copy.Sql.PasswordProtected));
        panel.ClearPassword();
        Assert.Equal("", Ui.Box<TextBox>(panel, "Password").Text);

        // Windows authentication keeps no login and no password.
        Ui.Box<ComboBox>(panel, "Authentication").SelectedIndex = 0;
        panel.ApplyTo(copy);
        Assert.Equal((SqlAuthMode.Windows, "", ""), (copy.Sql.Auth, copy.Sql.UserName, copy.Sql.PasswordProtected));
    });

    /// <summary>
    /// With reading on, a relative folder needs a full path and a wildcard folder is refused. With
    /// reading off the folder is not checked, and an empty folder raises no problem either.
    /// </summary>
    [Theory]
    [InlineData("Log", true, "must be a full path")]
    [InlineData("/mnt/sql01/MSSQL*/Log", true, "not a pattern")]
    [InlineData("Log", false, null)]
    [InlineData("", true, null)]
    public void Sql_panel_problems_with_the_error_log_folder(string folder, bool readFile, string? problem) => Ui.Run(() =>
    {
        var protector = new CredentialProtector();
        var source = FullSql(protector);
        source.Sql.ErrorLogFolder = folder;
        source.Sql.ReadErrorLogFile = readFile;
        using var panel = new SqlServerEditorPanel(protector, null);
        panel.LoadFrom(source);
        if (problem == null) Assert.Empty(panel.Problems());
        else Assert.Contains(problem, Assert.Single(panel.Problems()));
    });

    [Fact]
    public void Sql_panel_asks_again_for_a_saved_password_that_does_not_decrypt() => Ui.Run(() =>
    {
        var protector = new CredentialProtector();
        var source = FullSql(protector);
        // A Base64 value that the protector cannot decrypt, as the expected problem shows.
        source.Sql.PasswordProtected = Convert.ToBase64String(new byte[48]);
        using var panel = new SqlServerEditorPanel(protector, null);
        panel.LoadFrom(source);
        Assert.Contains("cannot be decrypted", Assert.Single(panel.Problems()));
        // Typing a new password clears that problem.
        Ui.Box<TextBox>(panel, "Password").Text = "typed again";
        Assert.Empty(panel.Problems());
    });

    [Fact]
    public void Sql_panel_shows_the_probe_server_agent_and_each_stream_verdict() => Ui.Run(() =>
    {
        var protector = new CredentialProtector();
        // The fake serves as both factory and runner.
        using var panel = new SqlServerEditorPanel(protector, new FakeSql());
        panel.LoadFrom(new SourceConfig
        {
            Kind = "SqlServer", Name = "SRV",
            Sql = { Instance = "SRV", Streams = SqlStreams.DefaultTrace | SqlStreams.AgentJobHistory },
        });
        // Mono's Windows Forms context posts to the thread that first used it, which may be an
        // earlier test's; without a context the probe carries on on the thread pool.
        SynchronizationContext.SetSynchronizationContext(null);
        // The 20-second bound makes a stuck probe fail instead of hanging the run.
        Assert.True(panel.ProbeAsync().Wait(TimeSpan.FromSeconds(20)));

        var shown = Ui.All(panel).OfType<TextBox>().Single(t => t.AccessibleName == "Test result").Text;
        // "Running" is shown as "running". Only CONNECT SQL is granted, so the default trace is
        // denied and ALTER TRACE is named. Job history gets the fallback row and reads as
        // available.
        Assert.Equal(
        [
            "Server: SRV",
            "Version: 15.0.4312.2 (Developer Edition)",
            "SQL Server Agent: running",
            "Agent job history: Available - can read the msdb tables it needs",
            "Default trace: Denied - this login lacks the permission. Needs: ALTER TRACE.",
        ], shown.Split([Environment.NewLine], StringSplitOptions.None));
    });

    private sealed class FakeSql : ISqlQueryRunnerFactory, ISqlQueryRunner
    {
        public ISqlQueryRunner Create(SqlServerSettings settings) => this;

        /// <summary>
        /// Unnamed queries get one row; the error log rights query gets none.
        /// </summary>
        public Task<SqlRows> QueryAsync(SqlQuery query, CancellationToken ct) => Task.FromResult(new SqlRows(query.Name switch
        {
            "Server.Info" => [SqlRow.Of(("MachineName", "SRV"), ("ProductVersion", "15.0.4312.2"), ("Edition", "Developer Edition"), ("EngineEdition", 3))],
            "Probe.AgentService" => [SqlRow.Of(("StatusDesc", "Running"))],
            "Probe.ServerPermissions" => [SqlRow.Of(("PermissionName", "CONNECT SQL"))],
            "Probe.ErrorLogRights" => [],
            _ => [SqlRow.Of(("Probe", 1))],
        }));

        public void Dispose() { }
    }
}
