/*
 * A settings window that also hosts the search view. It loads the configuration once into an
 * untouched original and a deep-cloned working copy. The Search and Sources panels read the
 * working copy through a delegate, so they always see the copy that is current at that moment. The
 * Settings controls are filled from the working copy. On Save, their values are laid over a clone,
 * checked, written, and then both copies are replaced. A UI-thread timer refreshes the service
 * status line, and DpiFit rescales fixed pixel sizes for the control's DPI when its handle is
 * created.
 */
using LogTrawler;

namespace LogTrawler_UI;

/// <summary>
/// The LogTrawler window: Search, Sources, Settings and License tabs. Save
/// applies to the Sources and Settings tabs only.
/// </summary>
sealed class ConfigEditorForm : Form
{
    /// <summary>
    /// These values double as tab indices: the pages are added in this same order and (int)Tab is
    /// assigned to SelectedIndex, so reordering either one breaks the mapping.
    /// </summary>
    internal enum Tab { Search, Sources, Settings, License }

    // The configuration as loaded, and the working copy that Sources and
    // Settings share; Save writes the working copy back whole.
    private LogTrawlerConfig _original;
    private LogTrawlerConfig _working;
    /// <summary>
    /// One instance for the window's lifetime, handed to the Sources panel.
    /// </summary>
    private readonly CredentialProtector _protector = new(null);

    private readonly TabControl _tabs;
    private readonly SearchPanel _search;
    private readonly SourcesPanel _sources;
    private readonly LicensePanel _licensePanel;
    private readonly Label _saveStatus;
    private readonly Label _serviceStatus;
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so its handler can set label text directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _statusTimer;
    private readonly Button _save = new() { Text = "Save", AutoSize = true, Padding = new Padding(10, 2, 10, 2) };

    // ---- Settings tab -------------------------------------------------------

    private readonly TextBox _dataFolder = new() { Width = 380 };
    /// <summary>
    /// These Minimum/Maximum ranges must match the Math.Clamp bounds in LoadSettings, because
    /// assigning a Value outside them throws ArgumentOutOfRangeException.
    /// </summary>
    private readonly NumericUpDown _retention = Num(1, 3650);
    private readonly NumericUpDown _pollSeconds = Num(5, 86400);
    private readonly NumericUpDown _concurrent = Num(1, 64);
    private readonly NumericUpDown _batch = Num(10, 100000);
    private readonly CheckBox _fullText = new() { Text = "Keep a full-text index (faster text search, larger files; applies to day files created from now on)", AutoSize = true };
    private readonly ComboBox _logLevel = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    private readonly CheckBox _humio = new() { Text = "Send unexpected errors to SOLMEVIO for support (Humio). Collected log content is never sent.", AutoSize = true };
    /// <summary>
    /// Filled by RefreshStoreInfo; a MaximumSize height of 0 lets the text wrap at 700 pixels with
    /// no height limit.
    /// </summary>
    private readonly Label _storeInfo = new() { AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new Size(700, 0) };

    /// <summary>
    /// The initial tab defaults to Search.
    /// </summary>
    public ConfigEditorForm(Tab initial = Tab.Search)
    {
        Text = "LogTrawler";
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Fit inside the working area of the screen under the cursor.
        ScreenFit.Init(this, new Size(1040, 700), new Size(800, 560),
            _ => new ScreenFit.Target(Screen.FromPoint(Cursor.Position).WorkingArea, null));
        // If the system reports no message-box font, the inherited font is kept.
        Font = SystemFonts.MessageBoxFont ?? Font;
        // Icon extraction can throw, and any failure leaves the default icon in place.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? Icon; } catch { /* keep the default */ }

        _original = new LiveConfig(null).Current;
        // The edits on the Sources and Settings tabs go to this clone, so _original stays as
        // loaded until a save succeeds.
        _working = Clone(_original);

        // LoadSettings matches the configured level against these strings ignoring case, and any
        // other value falls back to "Information".
        _logLevel.Items.AddRange([ "Debug", "Information", "Warning", "Error" ]);

        // The lambda is passed instead of the object, so after Save swaps in a new _working, the
        // panel reads the new copy.
        _search = new SearchPanel(
            () => _working,
            null,
            null) { Dock = DockStyle.Fill };

        _sources = new SourcesPanel(() => _working, _protector) { Dock = DockStyle.Fill };
        // Changes on the Sources tab only update the status text here; nothing is written until
        // Save.
        _sources.Changed += () => SetStatus("Unsaved changes - press Save to apply them.", Color.DarkGoldenrod);

        _licensePanel = new LicensePanel { Dock = DockStyle.Fill };

        var searchPage = new TabPage("Search") { Padding = Padding.Empty };
        searchPage.Controls.Add(_search);

        var sourcesPage = new TabPage("Sources") { Padding = Padding.Empty };
        sourcesPage.Controls.Add(_sources);

        var settingsPage = new TabPage("Settings") { AutoScroll = true, Padding = new Padding(10) };
        var settings = BuildSettings();
        settings.Dock = DockStyle.Top;
        settingsPage.Controls.Add(settings);

        var licensePage = new TabPage("License") { Padding = Padding.Empty };
        licensePage.Controls.Add(_licensePanel);

        _tabs = new TabControl { Dock = DockStyle.Fill };
        _tabs.TabPages.AddRange([ searchPage, sourcesPage, settingsPage, licensePage ]);
        // The SelectedIndexChanged handler is attached only after this assignment, so it does not
        // run for the initial tab. That is why Save is enabled by hand below and why the Shown
        // handler activates Search.
        _tabs.SelectedIndex = (int)initial;

        var close = new Button { Text = "Close", AutoSize = true, Padding = new Padding(10, 2, 10, 2) };

        _saveStatus = new Label { AutoSize = false, Width = 330, Height = 24, AutoEllipsis = true, Margin = new Padding(10, 10, 0, 0) };

        _save.Click += (_, _) => Save();

        // Each time the tab changes, Save is enabled only on Sources or Settings. Search is
        // reactivated whenever it is selected. The store summary is recomputed on Settings so its
        // file count and size are current.
        _tabs.SelectedIndexChanged += async (_, _) =>
        {
            _save.Enabled = SavesHere();

            if (_tabs.SelectedIndex == (int)Tab.Search)
            {
                await _search.ActivateAsync();
            }

            if (_tabs.SelectedIndex == (int)Tab.Settings)
            {
                RefreshStoreInfo();
            }
        };

        close.Click += (_, _) => Close();

        _serviceStatus = new Label
        {
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold),
            Margin = new Padding(8, 10, 12, 0)
        };
        // The status line is refreshed every 5000 ms.
        _statusTimer = new System.Windows.Forms.Timer { Interval = 5000 };

        // Right-docked strip: Close at the far right, then Save, then the save status.
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            WrapContents = false,
        };
        // The flow runs right to left, so the first control added sits at the far right.
        bar.Controls.AddRange([ close, _save, _saveStatus ]);

        _serviceStatus.Dock = DockStyle.Fill;
        // AutoSize, which the initializer turned on, is turned off again so the docked label fills
        // the footer and its middle-left alignment takes effect.
        _serviceStatus.AutoSize = false;
        _serviceStatus.TextAlign = ContentAlignment.MiddleLeft;
        _serviceStatus.Margin = Padding.Empty;

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8) };

        // These are the same design widths and height as in the initializers, rescaled once the
        // handles exist.
        DpiFit.Width(_logLevel, 130);
        DpiFit.Width(_dataFolder, 380);
        DpiFit.Height(footer, 48);
        // _serviceStatus is added before bar, so it is docked last and fills whatever width the
        // right-docked bar leaves.
        footer.Controls.Add(_serviceStatus);
        footer.Controls.Add(bar);

        // Poll the service status every few seconds
        _statusTimer.Tick += (_, _) => UpdateServiceStatus();
        // The timer stops ticking only when it is disposed, when the window closes.
        _statusTimer.Start();
        FormClosed += (_, _) => _statusTimer.Dispose();

        // Initial status check
        UpdateServiceStatus();
        // The handler is not attached yet when the initial tab is set, so the Save state is set
        // here.
        _save.Enabled = SavesHere();
        // Enter does not trigger Save, while Escape presses Close.
        AcceptButton = null;
        CancelButton = close;
        // The tabs go in before the footer, so they are docked last and take the space above the
        // bottom-docked footer.
        Controls.Add(_tabs);
        Controls.Add(footer);

        // This runs after BuildSettings has created the layout that holds these controls.
        LoadSettings(_working);

        // Search is activated on first show, because the SelectedIndexChanged handler did not run
        // for the initial tab.
        Shown += async (_, _) =>
        {
            if (_tabs.SelectedIndex == (int)Tab.Search)
            {
                await _search.ActivateAsync();
            }
        };
    }

    // Save applies only to the Sources and Settings tabs.
    private bool SavesHere() => _tabs.SelectedIndex is (int)Tab.Sources or (int)Tab.Settings;

    /// <summary>
    /// This deep copy is a serialize-then-parse round trip, so any value the serializer does not
    /// write is not carried into the clone.
    /// </summary>
    internal static LogTrawlerConfig Clone(LogTrawlerConfig config) =>
        ConfigLoader.Parse(ConfigLoader.Serialize(config));

    private void UpdateServiceStatus()
    {
        var (text, color) = VersionInfo.ServiceLine();
        _serviceStatus.Text = text;
        _serviceStatus.ForeColor = color;
    }

    /// <summary>
    /// Bring this window forward on one of its pages.
    /// </summary>
    internal void ShowTab(Tab tab)
    {
        // Assigning SelectedIndex raises SelectedIndexChanged only when the index actually
        // changes, and that handler sets the Save state and activates Search.
        _tabs.SelectedIndex = (int)tab;
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Activate();
    }

    internal int TabCount => _tabs.TabPages.Count;

    internal IEnumerable<string> TabNames => _tabs.TabPages.Cast<TabPage>().Select(t => t.Text);

    internal string ServiceLineText => _serviceStatus.Text;

    // ---- Settings tab layout helpers ----------------------------------------

    private static NumericUpDown Num(int min, int max) => new()
    {
        Minimum = min,
        Maximum = max,
        Width = 90
    };

    /// <summary>
    /// Gray help text that wraps at 700 pixels and leaves an 8-pixel gap below.
    /// </summary>
    private static Label Hint(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(700, 0),
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(0, 0, 0, 8)
    };

    private static FlowLayoutPanel Line(string caption, params Control[] boxes)
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 3, 0, 3)
        };
        // The 240-pixel minimum caption width lines up the input boxes across rows.
        row.Controls.Add(new Label
        {
            Text = caption,
            AutoSize = true,
            MinimumSize = new Size(240, 24),
            TextAlign = ContentAlignment.MiddleLeft
        });
        row.Controls.AddRange(boxes);
        return row;
    }

    internal static GroupBox Box(string title, params Control[] children)
    {
        // Placed below the caption, which it would otherwise cover: padding applies only to docked
        // children, and a docked one stops the box from sizing to it.
        var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(10, 20) };
        stack.Controls.AddRange(children);
        // The 720-pixel minimum width keeps every group at least the same width, whatever its
        // content.
        var group = new GroupBox { Text = title, AutoSize = true, MinimumSize = new Size(720, 0), Padding = new Padding(10, 6, 10, 8), Margin = new Padding(0, 0, 0, 10) };
        group.Controls.Add(stack);
        return group;
    }

    /// <summary>
    /// This builds only the layout; LoadSettings supplies the values afterward.
    /// </summary>
    private Control BuildSettings()
    {
        var browse = new Button { Text = "Browse...", AutoSize = true };
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Folder for LogTrawler's Store (a 'Store' subfolder is created inside it)",
            };
            // If the dialog is cancelled, the current folder text is left unchanged.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _dataFolder.Text = dialog.SelectedPath;
            }
        };

        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        panel.Controls.Add(Box("Storage",
            Line("Data folder", _dataFolder, browse),
            Hint("Blank = C:\\ProgramData\\LogTrawler. The logs go into a Store subfolder. The service account must be able to write there, and so must every user who runs this window (Windows keeps a small shared-memory file next to a database being read). Changing it starts a new store; the old one stays where it was."),
            Line("Keep logs for (days)", _retention),
            Hint("Day files older than this are deleted by the service, once an hour."),
            _fullText,
            _storeInfo));

        panel.Controls.Add(Box("Collecting",
            Line("Poll each source every (seconds)", _pollSeconds),
            Hint("The default. A source can set its own interval; a source that keeps failing is retried less often."),
            Line("Sources polled at the same time", _concurrent),
            Line("Records per batch", _batch)));

        panel.Controls.Add(Box("Logging",
            Line("Log level", _logLevel),
            _humio));

        return panel;
    }

    private void LoadSettings(LogTrawlerConfig c)
    {
        _dataFolder.Text = c.DataFolder;
        // Each value is clamped into its control's range first; for example, a RetentionDays of 0
        // is shown as 1 and is written as 1 on the next Save.
        _retention.Value = Math.Clamp(c.RetentionDays, 1, 3650);
        _pollSeconds.Value = Math.Clamp(c.DefaultPollSeconds, 5, 86400);
        _concurrent.Value = Math.Clamp(c.MaxConcurrentSources, 1, 64);
        _batch.Value = Math.Clamp(c.BatchSize, 10, 100000);
        _fullText.Checked = c.FullTextSearch;
        // For example, "warning" selects "Warning", while null or "Verbose" matches nothing and
        // selects "Information".
        _logLevel.SelectedItem = _logLevel.Items.Cast<string>()
            .FirstOrDefault(i => i.Equals(c.LogLevel, StringComparison.OrdinalIgnoreCase)) ?? "Information";
        _humio.Checked = c.HumioEnabled;

        RefreshStoreInfo();
    }

    /// <summary>
    /// Shows where the Store is, and how many day files and megabytes it holds.
    /// </summary>
    private void RefreshStoreInfo()
    {
        try
        {
            // The folder is built from the on-screen settings laid over the working copy, so it
            // reflects an unsaved data folder too.
            var folder = AppPaths.StoreFolder(WithSettings(_working));
            if (!Directory.Exists(folder))
            {
                _storeInfo.Text = $"Store: {folder} (not created yet)";
                return;
            }

            // Only the top level is searched, and only files matching logs-*.db are counted as day
            // files.
            var files = Directory.GetFiles(folder, "logs-*.db");
            var bytes = files.Sum(f => new FileInfo(f).Length);
            // The size is in binary megabytes to one decimal; for example, 5,242,880 bytes shows
            // as 5.0 MB.
            _storeInfo.Text = $"Store: {folder} - {files.Length} day file(s), {bytes / 1024d / 1024d:N1} MB";
        }
        catch (Exception ex)
        {
            // Any failure, such as denied access, replaces the summary with the exception message.
            _storeInfo.Text = "Store: " + ex.Message;
        }
    }

    private LogTrawlerConfig WithSettings(LogTrawlerConfig baseConfig)
    {
        // Starting from a clone of the base config carries its Sources edits over, and only the
        // fields on the Settings tab are overwritten.
        var next = Clone(baseConfig);
        // The text is trimmed; the hint describes a blank value as the default location.
        next.DataFolder = _dataFolder.Text.Trim();
        next.RetentionDays = (int)_retention.Value;
        next.DefaultPollSeconds = (int)_pollSeconds.Value;
        next.MaxConcurrentSources = (int)_concurrent.Value;
        next.BatchSize = (int)_batch.Value;
        next.FullTextSearch = _fullText.Checked;
        // With no level selected, "Information" is used.
        next.LogLevel = _logLevel.SelectedItem as string ?? "Information";
        next.HumioEnabled = _humio.Checked;

        // The ingest token is not on screen; keep the one that was loaded.
        next.HumioIngestToken = _original.HumioIngestToken;
        return next;
    }

    // ---- Save ---------------------------------------------------------------

    private void SetStatus(string text, Color color)
    {
        _saveStatus.ForeColor = color;
        _saveStatus.Text = text;
    }

    private void Save()
    {
        // _working already holds the Sources edits, and WithSettings adds the Settings values, so
        // one validated object covers both tabs.
        var next = WithSettings(_working);

        var problems = ConfigValidator.Validate(next);
        if (problems.Count > 0)
        {
            // Every problem is listed on its own line, and nothing is written while any remain.
            MessageBox.Show(this, "Please fix these before saving:\n\n- " + string.Join("\n- ", problems),
                "LogTrawler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            ConfigLoader.Save(next, null);
        }
        catch (UnauthorizedAccessException)
        {
            // A missing write permission on the configuration folder gets its own message naming
            // that folder.
            MessageBox.Show(this, "The settings could not be saved: this Windows account may not write to\n" + AppPaths.ConfigsPath +
                "\n\nThe installer gives all users modify rights on that folder. Ask an administrator to restore them, or run LogTrawler as an administrator.",
                "LogTrawler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save the settings: " + ex.Message, "LogTrawler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Both copies are replaced only after a successful write. The new working copy is a fresh
        // clone, so later edits cannot reach _original. The panels pick it up through their
        // delegates.
        _original = next;
        _working = Clone(next);

        // The time is shown in the short format, such as 14:05.
        SetStatus($"Saved {DateTime.Now:t}. The service picks the changes up by itself.", Color.DarkGreen);
        RefreshStoreInfo();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The panels and the timer are disposed along with the form.
            _statusTimer.Dispose();
            _search.Dispose();
            _sources.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Keeps design-time widths, heights and grid column widths scaled to the
/// control's current DPI, when its handle is created.
/// </summary>
internal static class DpiFit
{
    /// <summary>
    /// For example, 130 at 144 DPI gives 130 × 144 / 96 = 195. A DPI below 96 is treated as 96, so
    /// sizes never shrink below the design value.
    /// </summary>
    internal static int Scale(int design, int dpi) => (int)Math.Round(design * Math.Max(dpi, 96) / 96d);

    // Control.DeviceDpi and DpiChangedAfterParent are missing from Mono's Windows Forms; the DPI
    // its graphics report serves instead, and the DPI never changes under a running window there.
    private static int Dpi(Control c)
    {
        using var g = c.CreateGraphics();
        return (int)Math.Round(g.DpiX);
    }

    public static void Width(Control c, int designWidth)
    {
        // The handle may not exist yet, so the width is set when it is created, and at once if the
        // handle is already there.
        c.HandleCreated += (_, _) => c.Width = Scale(designWidth, Dpi(c));

        if (c.IsHandleCreated)
        {
            c.Width = Scale(designWidth, Dpi(c));
        }
    }

    public static void Height(Control c, int designHeight)
    {
        c.HandleCreated += (_, _) => c.Height = Scale(designHeight, Dpi(c));

        if (c.IsHandleCreated)
        {
            c.Height = Scale(designHeight, Dpi(c));
        }
    }

    // Fill columns keep their minimum width scaled; all others their width.
    public static void Columns(DataGridView g)
    {
        // The design values are read once, before any scaling. Each later apply therefore scales
        // from these originals instead of compounding: a 100-pixel column at 120 DPI stays at 125,
        // however often its handle is created.
        var design = g.Columns.Cast<DataGridViewColumn>()
            .Select(c => c.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill ? c.MinimumWidth : c.Width)
            .ToArray();

        g.HandleCreated += (_, _) => Apply(g, design);

        if (g.IsHandleCreated)
        {
            Apply(g, design);
        }
    }

    private static void Apply(DataGridView g, int[] design)
    {
        // The loop stops at the shorter of the two lengths, so columns added after Columns was
        // called keep their widths.
        for (int i = 0; i < g.Columns.Count && i < design.Length; i++)
        {
            var column = g.Columns[i];
            var width = Scale(design[i], Dpi(g));

            // Only the minimum width of a fill column is set, because its actual width comes from
            // the space the grid shares out.
            if (column.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
            {
                column.MinimumWidth = width;
            }
            else
            {
                column.Width = width;
            }
        }
    }
}
