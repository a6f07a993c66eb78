namespace LogTrawler_UI;

using LogTrawler.Store;

/// <summary>
/// Modal editor for the hidden-message rules: one wildcard pattern per line. The useful sentence sits at the START
/// of each message, so the usual pattern is the first few words and a trailing wildcard - for example: Teams is
/// currently disabled. * . Several similar messages fold into one line with more wildcards - for example: A
/// max-length lookahead failed to match. * wiped pos=* unwind=skipped. Lines with too little real text to identify
/// a message by are rejected when OK is clicked, with the problem lines listed, and so is a list of more than 200
/// rules. Read <see cref="Result"/> only - the engine store is untouched until the caller does.
/// </summary>
internal sealed class HiddenMessagesDialog : Form
{
    /// <summary>
    /// Holds one rule per line; the same lines feed both the safety check and the saved result, so
    /// both always see identical text.
    /// </summary>
    private readonly TextBox _rules;

    /// <summary>
    /// Null until OK succeeds; the caller must copy this into the store itself, since the dialog
    /// never writes there.
    /// </summary>
    public List<string>? Result { get; private set; }

    public HiddenMessagesDialog(IEnumerable<string> rules)
    {
        Text = "Hidden messages";
        Font = SystemFonts.MessageBoxFont ?? Font;
        MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleDimensions = new(96, 96);
        AutoScaleMode = AutoScaleMode.Dpi;

        var help = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new(0, 0, 0, 6),
            Text = "Messages that match a line are left out of the search; * matches anything.\r\n" +
                   "Use the first words of a message and a trailing *, for example:\r\n" +
                   "    Teams is currently disabled. *\r\n" +
                   "Fold similar messages into one line with more wildcards, for example:\r\n" +
                   "    A max-length lookahead failed to match. * wiped pos=* unwind=skipped\r\n" +
                   $"A line needs at least {HiddenMessages.MinSolidCharacters} letters or digits in a row; at most {HiddenMessages.MaxRules} lines.",
        };
        _rules = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            AcceptsReturn = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            Font = new Font(FontFamily.GenericMonospace, 9f),
            Lines = rules.ToArray(),
        };

        var ok = new Button { Text = "OK", AutoSize = true, Padding = new(14, 2, 14, 2) };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel, Padding = new(10, 2, 10, 2) };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new(8) };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        ok.Click += (_, _) =>
        {
            if (Accept() is { } problem)
                MessageBox.Show(this, problem, "LogTrawler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        // No AcceptButton: Enter starts a new line in the rules box.
        CancelButton = cancel;

        var body = new Panel { Dock = DockStyle.Fill, Padding = new(12) };
        body.Controls.Add(_rules);
        body.Controls.Add(help);
        Controls.Add(body);
        Controls.Add(buttons);
        // The lines start unselected, so the first key typed does not replace them all.
        Shown += (_, _) => _rules.Select(0, 0);
        ScreenFit.Init(this, new Size(720, 480), new Size(480, 320), SourceEditorDialog.OwnerTarget);
    }

    /// <summary>
    /// What OK does: the reason the lines are refused, or null once <see cref="Result"/> is set and
    /// the dialog closes.
    /// </summary>
    internal string? Accept()
    {
        var weak = UnsafeLines();
        if (weak.Count > 0)
            return $"These lines have too little text to identify a message by (they need {HiddenMessages.MinSolidCharacters} letters or digits in a row):\n\n" +
                   string.Join("\n", weak);

        // Counted before cleaning, since Clean quietly keeps only the first MaxRules.
        var count = _rules.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        if (count > HiddenMessages.MaxRules)
            return $"There are {count} rules; at most {HiddenMessages.MaxRules} are allowed. Fold similar messages into one line with wildcards.";

        Result = BuildResult();
        DialogResult = DialogResult.OK;
        return null;
    }

    /// The editor's text box - exposed so the dialog's behaviour can be tested headlessly, since tests cannot
    /// drive keyboard focus into a modal dialog.
    internal TextBox RulesBox => _rules;

    /// The editor's lines, cleaned the way OK saves them.
    internal List<string> BuildResult() => HiddenMessages.Clean(_rules.Lines);

    /// Lines that are too weak to use (fewer than three letters or digits in a row, so a sentence-start rule would
    /// hide the whole start of almost every message), in editor order - the same check OK performs.
    internal List<string> UnsafeLines() =>
        _rules.Lines.Select(l => l.Trim())
            .Where(l => l.Length > 0 && !HiddenMessages.IsSafe(l))
            .ToList();
}
