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
