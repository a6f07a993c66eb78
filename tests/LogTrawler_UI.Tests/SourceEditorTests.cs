/*
 * Builds sources through the editor dialog's TryBuild. TryBuild reads the captioned boxes into a
 * SourceConfig and, when the input is invalid, returns false with a list of problems.
 */
using LogTrawler;

namespace LogTrawler_UI.Tests;

public class SourceEditorTests
{
    [Fact]
    public void Event_log_source_builds() => Ui.Run(() =>
    {
        // A null source means a new one; the kind string picks the editor.
        using var dialog = new SourceEditorDialog(null, "EventLog", new CredentialProtector());
        Ui.Box<TextBox>(dialog, "Name").Text = "App log";
        Ui.Box<ComboBox>(dialog, "Log (channel)").Text = "Application";
        Ui.Box<TextBox>(dialog, "Remote user").Text = @"CORP\reader";
        Assert.True(dialog.TryBuild(out var built, out var problems), string.Join("; ", problems));
        // A local channel keeps no remote user.
        Assert.Equal(("EventLog", "App log", "Application", ""), (built.Kind, built.Name, built.EventLog.Channel, built.EventLog.UserName));
    });

    /// <summary>
    /// The first input keeps its one path after trimming and after dropping the blank and
    /// whitespace-only lines. The second leaves no path, so there is a single problem naming the
    /// source.
    /// </summary>
    [Theory]
    [InlineData("  /var/log/app/*.log  \r\n\r\n   \n", true)]
    [InlineData(" \r\n ", false)]
    public void File_source_takes_one_path_per_line_and_needs_one(string paths, bool valid) => Ui.Run(() =>
    {
        using var dialog = new SourceEditorDialog(null, "FileShare", new CredentialProtector());
        Ui.Box<TextBox>(dialog, "Name").Text = "Web";
        Ui.Box<TextBox>(dialog, "Files").Text = paths;
        Assert.Equal(valid, dialog.TryBuild(out var built, out var problems));
        if (valid) Assert.Equal(["/var/log/app/*.log"], built.Files.Paths);
        else Assert.Equal(["'Web' has no file path."], problems);
    });
}
