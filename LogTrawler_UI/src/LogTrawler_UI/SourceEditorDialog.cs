/*
 * A modal dialog that creates or edits one log source of one of three kinds: Windows Event Log,
 * files, or SQL Server. The constructor builds only the controls for the given kind, and a SQL
 * Server source gets its own SqlServerEditorPanel instead of the shared stack. LoadFrom fills the
 * controls from the existing config, or from a fresh one. Changing the format reruns
 * UpdatePathHelp, which shows and hides format rows, hints and placeholders. OK runs Accept, which
 * calls TryBuild to copy the original config, apply the form's values and validate them. Result
 * changes only when no problems remain.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using LogTrawler;
using LogTrawler.Sources;

namespace LogTrawler_UI;

/// <summary>Add or edit one source in a dialog of its own.</summary>
internal sealed class SourceEditorDialog : Form
{
    /// <summary>
    /// Suggestions for the channel box; its DropDown style still lets any other channel name be
    /// typed.
    /// </summary>
    private static readonly string[] CommonChannels =
    {
        "Application", "System", "Security", "Setup",
        "Microsoft-Windows-PowerShell/Operational", "Microsoft-Windows-TaskScheduler/Operational",
        "Microsoft-Windows-TerminalServices-LocalSessionManager/Operational", "Microsoft-Windows-WinRM/Operational",
    };
    /// <summary>
    /// Encrypts a newly typed remote password in TryBuild; nothing here decrypts it.
    /// </summary>
    private readonly CredentialProtector _protector;
    /// <summary>
    /// The config being edited, or a new one. It is never written to, because TryBuild works on a
    /// JSON copy.
    /// </summary>
    private readonly SourceConfig _original;
    /// <summary>
    /// Decides which rows the constructor builds and which sections TryBuild fills in.
    /// </summary>
    private readonly string _kind;

    private readonly TextBox _name = new() { Width = 380 };
    private readonly CheckBox _enabled = new() { Text = "Collect from this source", AutoSize = true };
    /// <summary>
    /// Range 0 to 86400. LoadFrom clamps stored values into it because NumericUpDown throws on a
    /// Value outside Minimum and Maximum.
    /// </summary>
    private readonly NumericUpDown _poll = new() { Minimum = 0, Maximum = 86400, Width = 80 };
    private readonly TextBox _host = new() { Width = 380, PlaceholderText = "optional label stored with every record" };

    private readonly TextBox _machine = new() { Width = 380, PlaceholderText = "blank = this computer" };
    private readonly ComboBox _channel = new() { Width = 380, DropDownStyle = ComboBoxStyle.DropDown };
    private readonly NumericUpDown _lookbackEvents = new() { Minimum = 0, Maximum = 8760, Width = 80 };
    private readonly TextBox _user = new() { Width = 380, PlaceholderText = @"DOMAIN\user - blank = the service account" };
    /// <summary>
    /// Never filled from the config, so an empty box means "keep the saved password" unless the
    /// user name ends up blank.
    /// </summary>
    private readonly TextBox _password = new() { Width = 380, UseSystemPasswordChar = true };
    private readonly Label _passwordNote = new() { AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new(560, 0) };

    private readonly TextBox _paths = new() { Multiline = true, Width = 460, Height = 90, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
    private readonly Label _pathHelp = new() { AutoSize = true, MaximumSize = new(620, 0), ForeColor = SystemColors.GrayText, Margin = new(0, 0, 0, 6) };
    private readonly Button _useSuggested = new() { Text = "Use the suggested path", AutoSize = true, Visible = false };
    private readonly ComboBox _format = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420, MaxDropDownItems = 25, AccessibleName = "Format" };
    private readonly Label _formatNote = new() { AutoSize = true, MaximumSize = new(620, 0), Margin = new(0, 0, 0, 6) };
    private readonly TextBox _lineStart = new() { Width = 380, PlaceholderText = "regex for the first line of an entry; blank = one line per entry" };
    private readonly TextBox _pattern = new() { Width = 460, AccessibleName = "Pattern", PlaceholderText = @"^(?<time>\S+ \S+) \[(?<level>\w+)\] (?<message>.*)$" };
    private readonly TextBox _timeFormat = new() { Width = 260, AccessibleName = "Time format", PlaceholderText = "blank = ISO and the usual formats, e.g. dd/MM/yyyy HH:mm:ss" };
    private readonly TextBox _timeField = new() { Width = 260, AccessibleName = "Time field", PlaceholderText = "blank = timestamp, time, @t, ..." };
    private readonly TextBox _levelField = new() { Width = 260, AccessibleName = "Level field", PlaceholderText = "blank = level, severity, @l, ..." };
    private readonly TextBox _messageField = new() { Width = 260, AccessibleName = "Message field", PlaceholderText = "blank = message, msg, @m, ..." };
    private readonly TextBox _delimiter = new() { Width = 80, AccessibleName = "Delimiter", PlaceholderText = "auto" };
    /// <summary>
    /// Each format-specific row paired with a test on the format. UpdatePathHelp uses it for
    /// visibility, RowShown for tests, and TryBuild to decide which fields are saved.
    /// </summary>
    private readonly List<(Control Row, Func<FileFormat, bool> Show)> _formatRows = new();
    /// <summary>
    /// The minimum is 1, not 0, so LoadFrom turns a stored 0 into 1.
    /// </summary>
    private readonly NumericUpDown _idle = new() { Minimum = 1, Maximum = 3600, Width = 80 };
    private readonly NumericUpDown _lookbackFiles = new() { Minimum = 0, Maximum = 8760, Width = 80 };
    private readonly CheckBox _assumeUtc = new() { Text = "Times without a time zone are UTC (otherwise this computer's local time)", AutoSize = true };

    /// <summary>
    /// Non-null exactly when the kind is SqlServer.
    /// </summary>
    private readonly SqlServerEditorPanel? _sql;

    /// <summary>
    /// Starts as the original or new config; Accept replaces it only after TryBuild reports no
    /// problems.
    /// </summary>
    public SourceConfig Result { get; private set; }

    public SourceEditorDialog(SourceConfig? existing, string kind, CredentialProtector protector, ISqlQueryRunnerFactory? sqlFactory = null)
    {
        _protector = protector;
        _kind = kind;
        // A new source gets a 12-character id: the first 12 of the 32 hex digits of a GUID in "N"
        // format.
        _original = existing ?? new SourceConfig { Id = Guid.NewGuid().ToString("N")[..12], Kind = kind };
        Result = _original;

        // Picks "Add" or "Edit" from whether a config was passed, and names the kind; an
        // unrecognised kind falls through to "file source".
        Text = (existing == null ? "Add " : "Edit ") + (kind == SourceKinds.EventLog ? "Event Log source"
            : kind == SourceKinds.SqlServer ? "SQL Server source" : "file source");
        Font = SystemFonts.MessageBoxFont ?? Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;

        foreach (var channel in CommonChannels) _channel.Items.Add(channel);
        // Items are wrapped in FormatItem so the dropdown shows each entry's Label.
        foreach (var info in FileFormatCatalog.All) _format.Items.Add(new FormatItem(info));
        // Every selection change, including the one LoadFrom makes, refreshes the path hint, the
        // note, the row visibility and the placeholders.
        _format.SelectedIndexChanged += (_, _) => UpdatePathHelp();
        _useSuggested.Click += (_, _) => UseSuggestedPath();

        AutoScaleDimensions = new(96, 96);
        AutoScaleMode = AutoScaleMode.Dpi;

        var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new(12) };

        // A SQL source builds no Name row here; the panel carries its own fields.
        if (kind == SourceKinds.SqlServer)
        {
            _sql = new SqlServerEditorPanel(protector, sqlFactory);
        }
        else
        {
            body.Controls.Add(Line("Name", _name));
        }
        // Event Log rows. A SQL source adds nothing to body, and a file source takes the FileShare
        // branch below.
        if (kind == SourceKinds.EventLog)
        {
            body.Controls.Add(Line("Computer", _machine));
            body.Controls.Add(Line("Log (channel)", _channel));
            body.Controls.Add(Line("First run: look back (hours)", _lookbackEvents));
            body.Controls.Add(Hint("0 = import everything the log still holds. Only applies the first time."));
            body.Controls.Add(Line("Remote user", _user));
            body.Controls.Add(Line("Remote password", _password));
            body.Controls.Add(_passwordNote);
            body.Controls.Add(Hint("A remote computer is read over RPC with this account (or the service account when blank). It needs the Event Log Readers group on that computer, and Remote Event Log Management allowed through its firewall. Nothing is installed there."));
        }
        else if (kind == SourceKinds.FileShare)
        {
            body.Controls.Add(Hint(@"File paths, one per line. Wildcards work: * ? and ** for any folders. Local or UNC, e.g.  \\web01\logs\W3SVC1\u_ex*.log  - read with the service account's access."));
            body.Controls.Add(Line("Files", _paths));
            body.Controls.Add(_pathHelp);
            body.Controls.Add(_useSuggested);
            body.Controls.Add(Line("Format", _format));
            body.Controls.Add(_formatNote);
            // Each FormatRow is added visible; UpdatePathHelp sets its real visibility once a
            // format is selected.
            FormatRow(body, Line("Entry starts with", _lineStart), f => f == FileFormat.Generic);
            FormatRow(body, Line("Pattern", _pattern), f => f == FileFormat.Pattern);
            // The time format applies to five formats, while the field-name rows apply only to the
            // three in IsFieldFormat.
            FormatRow(body, Line("Time format", _timeFormat), f => f is FileFormat.W3c or FileFormat.Pattern or FileFormat.Csv or FileFormat.JsonLines or FileFormat.Logfmt);
            FormatRow(body, Line("Time field", _timeField), IsFieldFormat);
            FormatRow(body, Line("Level field", _levelField), IsFieldFormat);
            FormatRow(body, Line("Message field", _messageField), IsFieldFormat);
            FormatRow(body, Line("Delimiter", _delimiter), f => f == FileFormat.Csv);
            body.Controls.Add(Line("Hold a last line (seconds)", _idle));
            body.Controls.Add(Hint("A line without a newline yet, or a multi-line entry that may still grow, is held back until more arrives or the file has been quiet this long."));
            body.Controls.Add(Line("First run: skip files older than (hours)", _lookbackFiles));
            body.Controls.Add(_assumeUtc);
        }

        // SQL sources use a panel of their own; every other kind keeps the
        // single scrolling stack.
        if (_sql == null)
        {
            body.Controls.Add(Line("Poll every (seconds)", _poll));
            body.Controls.Add(Hint("0 = the default from Settings."));
            body.Controls.Add(Line("Host label", _host));
            body.Controls.Add(_enabled);
        }

        var ok = new Button { Text = "OK", AutoSize = true, Padding = new(14, 2, 14, 2) };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel, Padding = new(10, 2, 10, 2) };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new(8) };
        buttons.Controls.AddRange(new Control[] { cancel, ok });

        // Accept closes the dialog itself only on success. Cancel closes through its DialogResult.
        ok.Click += (_, _) => Accept();
        AcceptButton = ok;
        CancelButton = cancel;

        // Only one of body or the SQL panel goes on the form. Body is still built for SQL, but it
        // stays empty and is never shown.
        if (_sql != null) Controls.Add(_sql); else Controls.Add(body);
        Controls.Add(buttons);
        // Preferred sizes: Event Log 680×560, SQL Server 760×760, files 680×700. OwnerTarget picks
        // the screen.
        ScreenFit.Init(this, new Size(kind == SourceKinds.SqlServer ? 760 : 680, kind == SourceKinds.EventLog ? 560 : kind == SourceKinds.SqlServer ? 760 : 700), Size.Empty, OwnerTarget);
        // The body scrolls when the dialog is smaller than its contents.
        body.AutoScroll = true;
        body.AutoSize = false;

        // A null existing falls back to _original inside LoadFrom, so every control starts with
        // the new config's defaults.
        LoadFrom(existing);
        _sql?.LoadFrom(existing ?? _original);
        // Clears the panel's password on close, whether the dialog was accepted or cancelled.
        FormClosed += (_, _) => _sql?.ClearPassword();
    }

    /// <summary>Where the dialog opens: the owner's screen when the owner is shown,
    /// otherwise the screen under the cursor.</summary>
    internal static ScreenFit.Target OwnerTarget(Form f)
    {
        // Uses the owner's screen and bounds only once the owner has a window handle; otherwise it
        // uses the screen under the mouse, with no bounds to centre on.
        if (f.Owner != null && f.Owner.IsHandleCreated)
            return new(Screen.FromControl(f.Owner).WorkingArea, f.Owner.Bounds);
        return new(Screen.FromPoint(Cursor.Position).WorkingArea, null);
    }

    /// <summary>Whether the format row holding a box is shown for the selected format.
    /// Internal: for tests.</summary>
    internal bool RowShown(Control box)
        => _formatRows.Any(r => r.Row.Contains(box) && r.Show(SelectedFormat));

    /// <summary>
    /// The formats whose records have named fields; they share the Time, Level and Message field
    /// rows.
    /// </summary>
    private static bool IsFieldFormat(FileFormat f)
        => f is FileFormat.JsonLines or FileFormat.Csv or FileFormat.Logfmt;

    private void FormatRow(FlowLayoutPanel body, Control row, Func<FileFormat, bool> show)
    {
        body.Controls.Add(row);
        _formatRows.Add((row, show));
    }

    /// <summary>
    /// The caption's 200-pixel minimum width lines up every box in the same column.
    /// </summary>
    internal static FlowLayoutPanel Line(string caption, Control box)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new(0, 3, 0, 3) };
        panel.Controls.Add(new Label { Text = caption, AutoSize = true, MinimumSize = new(200, 24), TextAlign = ContentAlignment.MiddleLeft });
        panel.Controls.Add(box);
        return panel;
    }

    private static Label Hint(string text) => new() { Text = text, AutoSize = true, MaximumSize = new(620, 0), ForeColor = SystemColors.GrayText, Margin = new(0, 0, 0, 6) };

    private void LoadFrom(SourceConfig? s)
    {
        s ??= _original;
        _name.Text = s.Name;
        _enabled.Checked = s.Enabled;
        // Clamped so a hand-edited config outside the control's range cannot make loading throw.
        _poll.Value = Math.Clamp(s.PollSeconds, 0, 86400);
        _host.Text = s.Host;

        _machine.Text = s.EventLog.Machine;
        _channel.Text = s.EventLog.Channel;
        _lookbackEvents.Value = Math.Clamp(s.EventLog.InitialLookbackHours, 0, 8760);
        _user.Text = s.EventLog.UserName;
        // The note appears only when an encrypted password is already stored; its text is never
        // put into the password box.
        _passwordNote.Text = s.EventLog.PasswordProtected.Length > 0
            ? "A password is saved (encrypted). Leave the box empty to keep it, or type a new one to replace it."
            : "";

        _paths.Text = string.Join(Environment.NewLine, s.Files.Paths);
        var entry = FileFormatCatalog.Find(s.Files.Format, s.Files.Preset);
        // If the catalog entry's key is not among the items, FindIndex returns -1 and Math.Max
        // falls back to the first format.
        _format.SelectedIndex = Math.Max(0, _format.Items.Cast<FormatItem>().ToList().FindIndex(i => i.Info.Key == entry.Key));
        _lineStart.Text = s.Files.LineStartRegex;
        _pattern.Text = s.Files.Pattern;
        _timeFormat.Text = s.Files.TimeFormat;
        _timeField.Text = s.Files.TimeField;
        _levelField.Text = s.Files.LevelField;
        _messageField.Text = s.Files.MessageField;
        _delimiter.Text = s.Files.Delimiter;
        // For example, an IdleFlushSeconds of 0 shows as 1 and 5000 shows as 3600.
        _idle.Value = Math.Clamp(s.Files.IdleFlushSeconds, 1, 3600);
        _lookbackFiles.Value = Math.Clamp(s.Files.InitialLookbackHours, 0, 8760);
        _assumeUtc.Checked = s.Files.AssumeUtc;

        UpdatePathHelp();
    }

    /// <summary>What to type as a path for a given format, or null when there is no
    /// sensible default. Internal: a test asserts the mapping.</summary>
    internal static string SuggestedPath(FileFormat format)
        => FileFormatCatalog.Find(format, null).SuggestedPath;

    /// <summary>The caption under the Files box: the suggested path for the selected
    /// format. Internal: a test asserts that choosing a preset names its path.</summary>
    internal string PathHelpText => _pathHelp.Text;

    /// <summary>The note under the Format dropdown. Internal, for the same test.</summary>
    internal string FormatNoteText => _formatNote.Text;

    /// <summary>Selects a format by its FileFormat name. Internal: for tests.</summary>
    internal void SelectFormat(FileFormat format) => SelectFormat(format.ToString());

    /// <summary>
    /// Matches the key without regard to case. An unknown key leaves the current selection alone.
    /// </summary>
    internal void SelectFormat(string key)
    {
        var i = _format.Items.Cast<FormatItem>().ToList().FindIndex(x => x.Info.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) _format.SelectedIndex = i;
    }

    /// <summary>The highlighted catalog entry. Falls back to the first entry rather
    /// than reporting "nothing selected".</summary>
    private FileFormatInfo SelectedEntry => (_format.SelectedItem as FormatItem)?.Info ?? FileFormatCatalog.All[0];
    /// <summary>
    /// Goes through SelectedEntry, so it never fails when nothing is selected.
    /// </summary>
    private FileFormat SelectedFormat => SelectedEntry.Format;

    private void UpdatePathHelp()
    {
        var entry = SelectedEntry;
        var suggestion = entry.SuggestedPath;
        // The button appears only for formats whose catalog entry has a suggested path.
        _useSuggested.Visible = suggestion != null;
        // Advice, labelled as such, not placeholder text: a preset says where its
        // own files are, and no one else's. The Files box has to be what is filled in.
        _pathHelp.Text = suggestion == null
            ? ""
            : "Suggested path (replace 'server' with the server's name and check the folder; the LogTrawler service account needs read access to it):  " + suggestion;
        _formatNote.Text = entry.Note;
        // Format rows are shown or hidden here alone; it has to run after LoadFrom sets the format,
        // which is why LoadFrom ends by calling it.
        foreach (var (row, show) in _formatRows) row.Visible = show(entry.Format);
        // Placeholders show the selected entry's own pattern and field names where it has them,
        // and the generic examples otherwise.
        _pattern.PlaceholderText = entry.Pattern ?? @"^(?<time>\S+ \S+) \[(?<level>\w+)\] (?<message>.*)$";
        _timeFormat.PlaceholderText = entry.TimeFormat ?? "blank = ISO and the usual formats, e.g. dd/MM/yyyy HH:mm:ss";
        _timeField.PlaceholderText = entry.TimeField ?? "blank = timestamp, time, @t, ...";
        _levelField.PlaceholderText = entry.LevelField ?? "blank = level, severity, @l, ...";
        _messageField.PlaceholderText = entry.MessageField ?? "blank = message, msg, @m, ...";
    }

    /// <summary>
    /// Splits the box on CR and LF, trims each line and drops blank ones, then appends the
    /// suggestion only if it is not already there, ignoring case. For example, "a.log", a blank
    /// line and " b.log " become "a.log" and "b.log" plus the suggestion, so a second click adds
    /// nothing. The box is rewritten in this tidied form even when nothing was added.
    /// </summary>
    internal void UseSuggestedPath()
    {
        var suggestion = SelectedEntry.SuggestedPath;
        if (suggestion == null) return;
        var lines = _paths.Text.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (!lines.Contains(suggestion, StringComparer.OrdinalIgnoreCase)) lines.Add(suggestion);
        _paths.Text = string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The dropdown item; ToString supplies the text the ComboBox draws.
    /// </summary>
    private sealed record FormatItem(FileFormatInfo Info)
    {
        public FileFormat Value => Info.Format;
        public override string ToString() => Info.Label;
    }

    /// <summary>
    /// Runs when OK is clicked. If anything fails, the dialog stays open with the user's input
    /// intact.
    /// </summary>
    private void Accept()
    {
        if (!TryBuild(out var built, out var problems))
        {
            // Lists every problem at once, one per line, after a dash.
            MessageBox.Show(this, "Please fix:\n\n- " + string.Join("\n- ", problems), "LogTrawler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Result = built;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Build + validate without closing. Internal: covered by unit tests.</summary>
    internal bool TryBuild(out SourceConfig built, out List<string> problems)
    {
        // A deep copy, so the original stays untouched.
        var copy = JsonSerializer.Deserialize<SourceConfig>(JsonSerializer.Serialize(_original))!;
        // Set from the dialog's kind, so the copy matches the rows that were shown.
        copy.Kind = _kind;
        problems = new List<string>();

        if (_kind == SourceKinds.SqlServer)
        {
            // Safe to dereference: the constructor created _sql for exactly this kind.
            _sql!.ApplyTo(copy);
            problems.AddRange(_sql.Problems());
        }
        else
        {
            // Trimmed, so a name of spaces alone is saved as empty and left for the validator to
            // judge.
            copy.Name = _name.Text.Trim();
            copy.Enabled = _enabled.Checked;
            copy.PollSeconds = (int)_poll.Value;
            copy.Host = _host.Text.Trim();
        }

        if (_kind == SourceKinds.EventLog)
        {
            copy.EventLog.Machine = _machine.Text.Trim();
            copy.EventLog.Channel = _channel.Text.Trim();
            copy.EventLog.InitialLookbackHours = (int)_lookbackEvents.Value;
            // A local machine keeps no user name. A blank user name also drops any saved password,
            // while a user with an empty password box keeps the password already stored in the
            // copy.
            copy.EventLog.UserName = EventLogSource.IsLocal(copy.EventLog.Machine) ? "" : _user.Text.Trim();
            if (copy.EventLog.UserName.Length == 0) copy.EventLog.PasswordProtected = "";
            else if (_password.Text.Length > 0) copy.EventLog.PasswordProtected = _protector.Protect(_password.Text);
        }
        else if (_kind != SourceKinds.SqlServer)
        {
            // Parsed the same way as in UseSuggestedPath, so blank lines and surrounding spaces
            // never become paths.
            copy.Files.Paths = _paths.Text.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            var entry = SelectedEntry;
            copy.Files.Format = entry.Format;
            // The preset key is stored only for preset entries; a plain format saves an empty
            // Preset.
            copy.Files.Preset = entry.IsPreset ? entry.Key : "";
            // Only the fields that apply to the chosen format are saved, so a Pattern
            // or Delimiter left over from earlier editing does not re-emerge when the
            // format is switched back.
            string Shown(TextBox box) => _formatRows.Any(r => r.Row.Contains(box) && r.Show(entry.Format)) ? box.Text.Trim() : "";
            // Hidden rows save as empty. For example, switching from Pattern to Csv saves no
            // Pattern, even though the box still holds text.
            copy.Files.LineStartRegex = Shown(_lineStart);
            copy.Files.Pattern = Shown(_pattern);
            copy.Files.TimeFormat = Shown(_timeFormat);
            copy.Files.TimeField = Shown(_timeField);
            copy.Files.LevelField = Shown(_levelField);
            copy.Files.MessageField = Shown(_messageField);
            copy.Files.Delimiter = Shown(_delimiter);
            copy.Files.IdleFlushSeconds = (int)_idle.Value;
            copy.Files.InitialLookbackHours = (int)_lookbackFiles.Value;
            copy.Files.AssumeUtc = _assumeUtc.Checked;
        }

        // Validates the copy as the only source in an otherwise default config. Panel problems
        // come first, and any validator message already listed is skipped.
        var config = new LogTrawlerConfig();
        config.Sources.Add(copy);
        foreach (var p in ConfigValidator.Validate(config))
            if (!problems.Contains(p)) problems.Add(p);

        // The copy is handed back even when problems remain, so callers and tests can inspect what
        // was built.
        built = copy;
        return problems.Count == 0;
    }

    /// <summary>The SQL Server panel, or null for other kinds. Internal: for tests.</summary>
    internal SqlServerEditorPanel? SqlPanel => _sql;
}
