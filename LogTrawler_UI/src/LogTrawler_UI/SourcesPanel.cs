using LogTrawler;
using LogTrawler.Collection;

namespace LogTrawler_UI;

/// <summary>
/// The Sources page: every source of the working settings, with what the service last said about
/// it. Add, Edit and Remove change the working settings in place (Save writes them); Test reads a
/// source once from this window; Poll now asks the service to read the selected sources.
/// </summary>
internal sealed class SourcesPanel : UserControl
{
    // Row i of the list is config().Sources[i]: every change here reloads the list, and the form
    // replaces the working copy after Save without reordering it.
    private readonly Func<LogTrawlerConfig> _config;
    private readonly CredentialProtector _protector;

    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = true,
    };
    private readonly Button _add = new() { Text = "Add \u25BE", AutoSize = true };
    private readonly Button _edit = new() { Text = "Edit...", AutoSize = true };
    private readonly Button _remove = new() { Text = "Remove", AutoSize = true };
    private readonly Button _test = new() { Text = "Test", AutoSize = true };
    private readonly Button _poll = new() { Text = "Poll now", AutoSize = true };
    private readonly Label _message = new() { Dock = DockStyle.Bottom, AutoSize = false, Height = 44, AutoEllipsis = true, Padding = new Padding(4) };
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 5000 };
    private readonly CancellationTokenSource _closing = new();
    // A test in progress keeps the Test button off until it ends.
    private bool _testing;

    /// <summary>Raised when a source is added, edited or removed.</summary>
    public event Action? Changed;

    public SourcesPanel(Func<LogTrawlerConfig> config, CredentialProtector protector)
    {
        _config = config;
        _protector = protector;
        Padding = new Padding(8);

        _list.Columns.Add("Name", 200);
        _list.Columns.Add("Kind", 100);
        _list.Columns.Add("Enabled", 70);
        _list.Columns.Add("State", 80);
        _list.Columns.Add("Last poll", 150);
        _list.Columns.Add("Records", 80, HorizontalAlignment.Right);
        _list.Columns.Add("Last error", 320);

        var addMenu = new ContextMenuStrip();
        addMenu.Items.Add("Event Log...", null, (_, _) => AddWithDialog(SourceKinds.EventLog));
        addMenu.Items.Add("Files...", null, (_, _) => AddWithDialog(SourceKinds.FileShare));
        addMenu.Items.Add("SQL Server...", null, (_, _) => AddWithDialog(SourceKinds.SqlServer));
        _add.Click += (_, _) => addMenu.Show(_add, new Point(0, _add.Height));
        _edit.Click += (_, _) => EditWithDialog();
        _list.DoubleClick += (_, _) => EditWithDialog();
        _remove.Click += (_, _) => RemoveWithQuestion();
        _test.Click += async (_, _) => await TestAsync();
        _poll.Click += (_, _) => PollNow();
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();

        var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        bar.Controls.AddRange([ _add, _edit, _remove, _test, _poll ]);
        var hint = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(900, 0),
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(3, 0, 0, 6),
            Text = "Changes here are kept until you press Save. Test reads the source from this computer with your account; the service reads it with its own. Poll now asks the service to read the selected sources (all when none is selected) as saved.",
        };
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        top.Controls.AddRange([ bar, hint ]);

        // The fill-docked list is added first so the top and bottom strips take their space first.
        Controls.Add(_list);
        Controls.Add(top);
        Controls.Add(_message);

        // The state columns follow status.json while the page is on screen.
        _refresh.Tick += (_, _) => { if (Visible) Reload(); };
        _refresh.Start();
        VisibleChanged += (_, _) => { if (Visible) Reload(); };
        Reload();
    }

    private List<SourceConfig> Sources => _config().Sources;

    private IEnumerable<int> SelectedIndexes => _list.SelectedIndices.Cast<int>().Where(i => i < Sources.Count).OrderBy(i => i);

    private static string KindText(string kind) => kind switch
    {
        SourceKinds.EventLog => "Event Log",
        SourceKinds.FileShare => "Files",
        SourceKinds.SqlServer => "SQL Server",
        _ => kind,
    };

    /// <summary>Brings the rows in line with the working settings and status.json, updating rows
    /// in place so the selection and the scroll position stay.</summary>
    private void Reload()
    {
        var sources = Sources;
        var status = (JsonStore.Read<StatusFile>(AppPaths.StatusFile)?.Sources ?? [])
            .GroupBy(s => s.SourceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        _list.BeginUpdate();
        while (_list.Items.Count > sources.Count) _list.Items.RemoveAt(_list.Items.Count - 1);
        for (int i = 0; i < sources.Count; i++)
        {
            var s = sources[i];
            status.TryGetValue(s.Id, out var st);
            string[] texts =
            [
                string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name,
                KindText(s.Kind),
                s.Enabled ? "Yes" : "No",
                st?.State ?? "",
                st?.LastPollUtc is { } polled ? polled.ToLocalTime().ToString("g") : "",
                st == null ? "" : st.RecordsTotal.ToString("N0"),
                st?.LastError ?? "",
            ];
            if (i >= _list.Items.Count) _list.Items.Add(new ListViewItem(texts));
            else
            {
                for (int c = 0; c < texts.Length; c++) _list.Items[i].SubItems[c].Text = texts[c];
            }
        }
        _list.EndUpdate();
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        int selected = _list.SelectedIndices.Count;
        _edit.Enabled = selected == 1;
        _remove.Enabled = selected > 0;
        _test.Enabled = selected == 1 && !_testing;
    }

    private void Say(string text, Color color)
    {
        _message.ForeColor = color;
        _message.Text = text;
    }

    private void AddWithDialog(string kind)
    {
        using var dialog = new SourceEditorDialog(null, kind, _protector);
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) Add(dialog.Result);
    }

    private void EditWithDialog()
    {
        if (_list.SelectedIndices.Count != 1) return;
        int index = _list.SelectedIndices[0];
        // The dialog edits a copy; the working settings change only on OK.
        using var dialog = new SourceEditorDialog(Sources[index], Sources[index].Kind, _protector);
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) Replace(index, dialog.Result);
    }

    private void RemoveWithQuestion()
    {
        var indexes = SelectedIndexes.ToList();
        if (indexes.Count == 0) return;
        var names = string.Join("\n", indexes.Select(i => "- " + Sources[i].Name));
        if (MessageBox.Show(FindForm(), "Remove these sources?\n\n" + names + "\n\nRecords already collected stay in the Store.",
                "LogTrawler", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            Remove(indexes);
        }
    }

    /// <summary>Adds a source built by the editor and selects it.</summary>
    internal void Add(SourceConfig source)
    {
        Sources.Add(source);
        Reload();
        _list.SelectedIndices.Clear();
        _list.Items[_list.Items.Count - 1].Selected = true;
        Changed?.Invoke();
    }

    /// <summary>Puts the editor's result in place of the source it was opened on.</summary>
    internal void Replace(int index, SourceConfig source)
    {
        Sources[index] = source;
        Reload();
        Changed?.Invoke();
    }

    internal void Remove(IEnumerable<int> indexes)
    {
        // From the end, so the indexes still to remove stay valid.
        foreach (var i in indexes.Distinct().OrderByDescending(i => i)) Sources.RemoveAt(i);
        _list.SelectedIndices.Clear();
        Reload();
        Changed?.Invoke();
    }

    /// <summary>Reads the selected source once, off the UI thread, and shows what it said.</summary>
    internal async Task TestAsync()
    {
        if (_list.SelectedIndices.Count != 1) return;
        var source = Sources[_list.SelectedIndices[0]];
        _testing = true;
        _test.Enabled = false;
        Say($"Testing '{source.Name}'...", SystemColors.ControlText);
        try
        {
            var result = await Task.Run(() => SourceFactory.Create(source, _protector).TestAsync(_closing.Token));
            if (IsDisposed) return;
            Say($"'{source.Name}': " + result.Message, result.Ok ? Color.DarkGreen : Color.Firebrick);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            Say($"'{source.Name}': " + ex.Message, Color.Firebrick);
        }
        finally
        {
            _testing = false;
            if (!IsDisposed) UpdateButtons();
        }
    }

    /// <summary>Leaves a poll request for the service naming the selected sources, or every source
    /// when none is selected; the service merges it with any request still waiting.</summary>
    internal void PollNow()
    {
        var chosen = SelectedIndexes.Select(i => Sources[i]).ToList();
        var request = chosen.Count == 0
            ? PollRequest.Everything
            : new PollRequest(chosen.Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase));
        try
        {
            Directory.CreateDirectory(AppPaths.StatePath);
            PollRequest.Write(AppPaths.PollRequestFile, request);
            Say(chosen.Count == 0
                    ? "Asked the service to poll every source now."
                    : "Asked the service to poll " + string.Join(", ", chosen.Select(s => "'" + s.Name + "'")) + " now.",
                Color.DarkGreen);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say("Could not ask the service to poll: " + ex.Message, Color.Firebrick);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _refresh.Dispose();
            _closing.Cancel();
        }
        base.Dispose(disposing);
    }
}
