/*
 * Moves one SQL Server source between its settings and the editor's boxes, checks what the boxes
 * alone can show is wrong, and tests the connection. LoadFrom fills every box and keeps the
 * encrypted password in _savedPassword. ApplyTo writes the boxes back into a SourceConfig and
 * reuses that kept password when the password box is empty, so LoadFrom must run first for a saved
 * password to survive. Problems reads the same kept password to warn when it cannot be decrypted
 * here. ProbeAsync applies the boxes to a new SourceConfig and runs the probe off the UI thread;
 * Stop and Dispose cancel it through _probeCancel.
 */
using LogTrawler;
using LogTrawler.Sources;

namespace LogTrawler_UI;

/// <summary>
/// The SQL Server source editor: the connection, the streams to collect, and a Test that connects
/// and tells, stream by stream, what this login may read. The dialog around it supplies only OK
/// and Cancel, so the name, poll interval, host and enabled boxes live here too.
/// </summary>
internal sealed class SqlServerEditorPanel : UserControl
{
    /// <summary>
    /// Sets the order of the stream boxes in the two-column table and is the lookup Describe uses
    /// to name each stream in a test result; a stream missing here is shown by its enum name.
    /// </summary>
    private static readonly (SqlStreams Stream, string Text)[] StreamTexts =
    [
        (SqlStreams.ErrorLog, "SQL Server error log"),
        (SqlStreams.AgentErrorLog, "SQL Server Agent error log"),
        (SqlStreams.AgentJobHistory, "Agent job history"),
        (SqlStreams.BackupHistory, "Backup and restore history"),
        (SqlStreams.DatabaseMail, "Database Mail log"),
        (SqlStreams.DefaultTrace, "Default trace"),
        (SqlStreams.SystemHealth, "system_health session"),
        (SqlStreams.AlwaysOnHealth, "AlwaysOn_health session"),
        (SqlStreams.AuditFiles, "SQL Server Audit files"),
        (SqlStreams.SsisLog, "SSIS package log (msdb)"),
    ];

    private readonly CredentialProtector _protector;
    /// <summary>
    /// Null means ProbeAsync builds a SqlClientQueryRunnerFactory with the same protector.
    /// </summary>
    private readonly ISqlQueryRunnerFactory? _sqlFactory;
    // The encrypted password as loaded; it is never decrypted into the box.
    private string _savedPassword = "";
    /// <summary>
    /// Set only while a probe runs, so Stop and Dispose cancel only a live test.
    /// </summary>
    private CancellationTokenSource? _probeCancel;

    private readonly TextBox _name = new() { Width = 380 };
    private readonly CheckBox _enabled = new() { Text = "Collect from this source", AutoSize = true };
    /// <summary>
    /// This range and the others below match the clamps in LoadFrom.
    /// </summary>
    private readonly NumericUpDown _poll = new() { Minimum = 0, Maximum = 86400, Width = 80 };
    private readonly TextBox _host = new() { Width = 380, PlaceholderText = "optional label stored with every record" };

    private readonly TextBox _instance = new() { Width = 380, PlaceholderText = @"server, server\instance or server,port" };
    private readonly ComboBox _auth = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly Label _windowsNote = new() { AutoSize = true, MaximumSize = new(640, 0), ForeColor = SystemColors.GrayText, Margin = new(0, 0, 0, 6) };
    private readonly TextBox _user = new() { Width = 380 };
    private readonly TextBox _password = new() { Width = 380, UseSystemPasswordChar = true };
    private readonly Label _passwordNote = new() { AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new(640, 0) };
    private readonly CheckBox _encrypt = new() { Text = "Encrypt the connection", AutoSize = true };
    private readonly CheckBox _trust = new() { Text = "Trust the server's certificate without checking who issued it", AutoSize = true };
    private readonly CheckBox _readOnly = new() { Text = "Read-only application intent (for a readable secondary replica)", AutoSize = true };
    private readonly NumericUpDown _connectTimeout = new() { Minimum = 1, Maximum = 300, Width = 80 };
    private readonly NumericUpDown _commandTimeout = new() { Minimum = 1, Maximum = 3600, Width = 80 };

    /// <summary>
    /// One box per stream flag, filled in the constructor from StreamTexts; LoadFrom and ApplyTo
    /// map the flags to and from these boxes.
    /// </summary>
    private readonly Dictionary<SqlStreams, CheckBox> _streams = new();
    private readonly NumericUpDown _lookback = new() { Minimum = 0, Maximum = 8760, Width = 80 };
    private readonly TextBox _auditPath = new() { Width = 380, PlaceholderText = @"D:\Audit\Server_*.sqlaudit" };
    private readonly NumericUpDown _archives = new() { Minimum = 0, Maximum = 99, Width = 80 };
    private readonly CheckBox _readFile = new() { Text = "Read the error log files directly when this computer can see them", AutoSize = true };
    private readonly TextBox _errorLogFolder = new() { Width = 440, PlaceholderText = "blank = the folder SQL Server reports" };

    private readonly Button _test = new() { Text = "Test connection", AutoSize = true };
    private readonly Button _stop = new() { Text = "Stop", AutoSize = true, Enabled = false };
    private readonly TextBox _probe = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 680, Height = 170, AccessibleName = "Test result" };

    public SqlServerEditorPanel(CredentialProtector protector, ISqlQueryRunnerFactory? sqlFactory)
    {
        _protector = protector;
        _sqlFactory = sqlFactory;
        Dock = DockStyle.Fill;
        AutoScroll = true;

        _auth.Items.AddRange(new object[] { "Windows authentication", "SQL Server login" });
        _auth.SelectedIndexChanged += (_, _) => UpdateAuth();
        // Worked out once when the panel is built, not on each change of authentication.
        _windowsNote.Text = ServiceAccount.Describe(ServiceAccount.Lookup(), Environment.MachineName);

        var streams = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new(0, 3, 0, 3) };
        // The table fills row by row, so the ten streams take five rows of two.
        foreach (var (stream, text) in StreamTexts)
        {
            var box = new CheckBox { Text = text, AutoSize = true, MinimumSize = new(320, 0) };
            _streams[stream] = box;
            streams.Controls.Add(box);
        }

        var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new(12) };
        body.Controls.Add(SourceEditorDialog.Line("Name", _name));
        body.Controls.Add(Box("Connection",
            SourceEditorDialog.Line("Instance", _instance),
            SourceEditorDialog.Line("Authentication", _auth),
            _windowsNote,
            SourceEditorDialog.Line("Login", _user),
            SourceEditorDialog.Line("Password", _password),
            _passwordNote,
            _encrypt,
            _trust,
            _readOnly,
            SourceEditorDialog.Line("Connect timeout (seconds)", _connectTimeout),
            SourceEditorDialog.Line("Query timeout (seconds)", _commandTimeout)));
        body.Controls.Add(Box("What to collect",
            streams,
            SourceEditorDialog.Line("First run: look back (hours)", _lookback),
            Hint("0 = everything the server still keeps. Only applies the first time."),
            SourceEditorDialog.Line("Audit files", _auditPath),
            Hint("For SQL Server Audit files: the audit files as the server sees them, with a * for the rollover number."),
            SourceEditorDialog.Line("Old error logs to read", _archives),
            Hint("Besides the current error log, how many archived ones (ERRORLOG.1, .2, ...) are read on each pass, 0 to 99."),
            _readFile,
            SourceEditorDialog.Line("Error log folder", _errorLogFolder),
            Hint("Read directly, only the new lines are taken each time. Where ERRORLOG and SQLAGENT.OUT are, as a folder or share this computer can read, e.g. " + FolderExample +
                 " with the instance's own folder in place of MSSQL*. Blank works when SQL Server runs on this computer.")));
        var testRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        testRow.Controls.AddRange(new Control[] { _test, _stop });
        body.Controls.Add(Box("Test", testRow, _probe));
        body.Controls.Add(SourceEditorDialog.Line("Poll every (seconds)", _poll));
        // The 5-minute floor is only stated here; nothing in this panel enforces it.
        body.Controls.Add(Hint("0 = the default from Settings. The error log and default trace streams are read at most every 5 minutes."));
        body.Controls.Add(SourceEditorDialog.Line("Host label", _host));
        body.Controls.Add(_enabled);
        Controls.Add(body);

        _test.Click += async (_, _) => await ProbeAsync();
        _stop.Click += (_, _) => _probeCancel?.Cancel();
    }

    /// <summary>The folder part of the usual error log location, offered as an example.</summary>
    private static string FolderExample => SqlLogDefaults.ErrorLogGlob[..SqlLogDefaults.ErrorLogGlob.LastIndexOf('\\')];

    /// <summary>
    /// Index 1 is "SQL Server login" by the item order above; any other index, including -1 before
    /// anything is selected, counts as Windows.
    /// </summary>
    private SqlAuthMode SelectedAuth => _auth.SelectedIndex == 1 ? SqlAuthMode.SqlLogin : SqlAuthMode.Windows;

    private void UpdateAuth()
    {
        // Login and password are editable only for a SQL login; the Windows note shows otherwise.
        bool login = SelectedAuth == SqlAuthMode.SqlLogin;
        _user.Enabled = _password.Enabled = login;
        _windowsNote.Visible = !login;
    }

    public void LoadFrom(SourceConfig source)
    {
        var sql = source.Sql;
        _name.Text = source.Name;
        _enabled.Checked = source.Enabled;
        // Clamped to the boxes' ranges: NumericUpDown throws on a Value outside them.
        _poll.Value = Math.Clamp(source.PollSeconds, 0, 86400);
        _host.Text = source.Host;

        _instance.Text = sql.Instance;
        // Setting the index raises SelectedIndexChanged only when it changes, which is why
        // UpdateAuth is also called at the end.
        _auth.SelectedIndex = sql.Auth == SqlAuthMode.SqlLogin ? 1 : 0;
        _user.Text = sql.UserName;
        // The box starts empty whatever is saved; an empty box in ApplyTo means keep
        // _savedPassword.
        _password.Text = "";
        _savedPassword = sql.PasswordProtected;
        _passwordNote.Text = _savedPassword.Length > 0
            ? "A password is saved (encrypted). Leave the box empty to keep it, or type a new one to replace it."
            : "";
        _encrypt.Checked = sql.Encrypt;
        _trust.Checked = sql.TrustServerCertificate;
        _readOnly.Checked = sql.ReadOnlyIntent;
        // A saved timeout of 0 shows as 1 here, so the next ApplyTo writes 1 back.
        _connectTimeout.Value = Math.Clamp(sql.ConnectTimeoutSeconds, 1, 300);
        _commandTimeout.Value = Math.Clamp(sql.CommandTimeoutSeconds, 1, 3600);

        // A box is ticked when its flag is set in the saved combination.
        foreach (var (stream, box) in _streams) box.Checked = sql.Streams.HasFlag(stream);
        _lookback.Value = Math.Clamp(sql.InitialLookbackHours, 0, 8760);
        _auditPath.Text = sql.AuditPath;
        _archives.Value = Math.Clamp(sql.MaxErrorLogArchives, 0, 99);
        _readFile.Checked = sql.ReadErrorLogFile;
        _errorLogFolder.Text = sql.ErrorLogFolder;
        // Sets the enabled state of the login boxes even when the authentication index did not
        // change.
        UpdateAuth();
    }

    public void ApplyTo(SourceConfig source)
    {
        var sql = source.Sql;
        source.Name = _name.Text.Trim();
        source.Enabled = _enabled.Checked;
        source.PollSeconds = (int)_poll.Value;
        source.Host = _host.Text.Trim();

        sql.Instance = _instance.Text.Trim();
        sql.Auth = SelectedAuth;
        // Windows authentication keeps no login, and a source without a login keeps no password. A
        // blank password box keeps the saved one; only typed text replaces it.
        sql.UserName = sql.Auth == SqlAuthMode.SqlLogin ? _user.Text.Trim() : "";
        // With a SQL login "reader" and an empty box the saved encrypted text is kept; with typed
        // text it is encrypted anew; with Windows authentication the login is blank and so is the
        // password. ProbeAsync reports an exception thrown from here as a failure to encrypt.
        sql.PasswordProtected = sql.UserName.Length == 0 ? ""
            : _password.Text.Length > 0 ? _protector.Protect(_password.Text) : _savedPassword;
        sql.Encrypt = _encrypt.Checked;
        sql.TrustServerCertificate = _trust.Checked;
        sql.ReadOnlyIntent = _readOnly.Checked;
        sql.ConnectTimeoutSeconds = (int)_connectTimeout.Value;
        sql.CommandTimeoutSeconds = (int)_commandTimeout.Value;

        // Ticking the error log and the default trace gives None | ErrorLog | DefaultTrace;
        // ticking nothing leaves None.
        sql.Streams = _streams.Where(s => s.Value.Checked).Aggregate(SqlStreams.None, (all, s) => all | s.Key);
        sql.InitialLookbackHours = (int)_lookback.Value;
        sql.AuditPath = _auditPath.Text.Trim();
        sql.MaxErrorLogArchives = (int)_archives.Value;
        sql.ReadErrorLogFile = _readFile.Checked;
        sql.ErrorLogFolder = _errorLogFolder.Text.Trim();
    }

    /// <summary>What the validator cannot see from the saved settings alone.</summary>
    public IEnumerable<string> Problems()
    {
        var problems = new List<string>();
        // Checks only the case where ApplyTo would keep the saved password: a SQL login is named,
        // the box is empty, a password is saved, and Unprotect returns null for it.
        if (SelectedAuth == SqlAuthMode.SqlLogin && _user.Text.Trim().Length > 0 && _password.Text.Length == 0
            && _savedPassword.Length > 0 && _protector.Unprotect(_savedPassword) == null)
            problems.Add("The saved password cannot be decrypted here (it was saved on another computer or install). Type it again.");

        var folder = _errorLogFolder.Text.Trim();
        if (_readFile.Checked && folder.Length > 0)
        {
            // The wildcard check comes first, so a folder gives at most one of the two messages.
            if (folder.IndexOfAny(['*', '?']) >= 0)
                problems.Add("The error log folder is one folder, not a pattern: put the instance's own folder in place of the *.");
            else if (!Path.IsPathFullyQualified(folder))
                problems.Add("The error log folder must be a full path or a share, e.g. " + FolderExample + ".");
        }
        // An empty list means nothing on screen needs attention.
        return problems;
    }

    /// <summary>Empties the password box; the saved password is untouched.</summary>
    public void ClearPassword() => _password.Text = "";

    /// <summary>Connects with the settings on screen, off the UI thread, and shows the server, its
    /// version, the Agent and each ticked stream's verdict. Stop or closing the dialog cancels it.</summary>
    internal async Task ProbeAsync()
    {
        // A new SourceConfig, so a test never changes the source the dialog is editing.
        var source = new SourceConfig();
        try
        {
            ApplyTo(source);
        }
        catch (Exception ex)
        {
            _probe.Text = "The password could not be encrypted: " + ex.Message;
            return;
        }

        // The token source is disposed when the method ends, after the finally below has cleared
        // _probeCancel, so Stop never reaches a disposed source.
        using var cancel = new CancellationTokenSource();
        _probeCancel = cancel;
        _test.Enabled = false;
        _stop.Enabled = true;
        _probe.Text = $"Connecting to {source.Sql.Instance}...";
        try
        {
            // A factory given to the constructor is used as is; otherwise one is built on the same
            // protector.
            var factory = _sqlFactory ?? new SqlClientQueryRunnerFactory(_protector);
            // The connect timeout plus time for the few short queries that follow.
            var timeout = TimeSpan.FromSeconds(source.Sql.ConnectTimeoutSeconds + 30);
            // The dialog may close while this waits, so the result is shown only if the panel
            // still exists.
            var result = await Task.Run(() => SqlConnectionProbe.RunAsync(source.Sql, factory, timeout, cancel.Token));
            if (!IsDisposed) _probe.Text = Describe(result);
        }
        finally
        {
            _probeCancel = null;
            if (!IsDisposed)
            {
                _test.Enabled = true;
                _stop.Enabled = false;
            }
        }
    }

    private static string Describe(SqlProbeResult r)
    {
        // Cancellation is checked before a timeout, and either one gives a single line with no
        // server details.
        if (r.Cancelled) return "Stopped.";
        if (r.TimedOut) return "No answer in time; the test was stopped.";
        var lines = new List<string>();
        if (r.Server != null) lines.Add("Server: " + r.Server);
        if (r.Version != null) lines.Add("Version: " + r.Version + (string.IsNullOrEmpty(r.Edition) ? "" : " (" + r.Edition + ")"));
        if (r.AgentText != null) lines.Add("SQL Server Agent: " + r.AgentText);
        // A failure replaces the "no stream is ticked" note, but any stream verdicts in the result
        // are still listed.
        if (r.Failure != null) lines.Add("Failed: " + r.Failure);
        else if (r.Connected && r.Streams.Count == 0) lines.Add("Connected. No stream is ticked.");
        foreach (var s in r.Streams)
        {
            // FirstOrDefault on the tuple array gives a default tuple with a null Text when the
            // stream is not listed, and ?? then falls back to the enum name.
            var text = StreamTexts.FirstOrDefault(t => t.Stream == s.Stream).Text ?? s.Stream.ToString();
            lines.Add($"{text}: {s.State} - {s.Detail}" + (s.Needed != null ? " Needs: " + s.Needed + "." : ""));
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The grey wrapped note style used under the settings lines.
    /// </summary>
    private static Label Hint(string text) => new() { Text = text, AutoSize = true, MaximumSize = new(640, 0), ForeColor = SystemColors.GrayText, Margin = new(0, 0, 0, 6) };

    /// <summary>The Settings page's titled group, a little narrower.</summary>
    private static GroupBox Box(string title, params Control[] children)
    {
        // Reuses the Settings page's group and sets its minimum width to 700.
        var group = ConfigEditorForm.Box(title, children);
        group.MinimumSize = new(700, 0);
        return group;
    }

    protected override void Dispose(bool disposing)
    {
        // Cancels a running test; the probe's finally checks IsDisposed before it touches the
        // buttons.
        if (disposing) _probeCancel?.Cancel();
        base.Dispose(disposing);
    }
}
