/*
 * Opens the main settings form and checks its tabs and the service status line. VersionInfo builds
 * that line from the status file: the version, whether the recorded process is alive, the license
 * flag and the number of sources in error. The save test edits the data folder on the Settings tab
 * and reads the config file back to see what reached disk.
 */
using System.Diagnostics;
using LogTrawler;
using LogTrawler.Collection;

namespace LogTrawler_UI.Tests;

public class WindowTests
{
    [Fact]
    public void Opens_with_its_four_tabs_and_the_service_line_from_the_status_file() => Ui.Run(() =>
    {
        // The current process id makes the service read as running. One of the two sources is in
        // error, giving "1 source in error".
        JsonStore.Write(AppPaths.StatusFile, new StatusFile
        {
            Version = "9.9.9", ServiceProcessId = Process.GetCurrentProcess().Id, Licensed = true,
            Sources = { new SourceStatus { State = SourceStates.Error }, new SourceStatus { State = SourceStates.Ok } },
        });
        try
        {
            using var form = new ConfigEditorForm();
            form.Show();
            Assert.Equal(["Search", "Sources", "Settings", "License"], form.TabNames);
            Assert.Equal("Service 9.9.9 running. 1 source in error.", form.ServiceLineText);
        }
        finally { File.Delete(AppPaths.StatusFile); }
    });

    /// <summary>
    /// With no file, nothing has been reported. An id of int.MaxValue is expected to read as not
    /// running. A live process without a license collects nothing. Each case is shown in dark red.
    /// </summary>
    [Theory]
    [InlineData(null, false, "Service: not running, or it has not reported yet.")]
    [InlineData(int.MaxValue, true, "Service 9.9.9 not running (last report ")]
    [InlineData(0, false, "Service 9.9.9 running, but not licensed: nothing is collected.")]
    public void Service_line_says_when_nothing_is_collected(int? processId, bool licensed, string expected) => Ui.Run(() =>
    {
        // 0 stands for this process, which is alive.
        if (processId != null)
            JsonStore.Write(AppPaths.StatusFile, new StatusFile
            {
                Version = "9.9.9", ServiceProcessId = processId == 0 ? Process.GetCurrentProcess().Id : processId.Value, Licensed = licensed,
            });
        try
        {
            var (text, color) = VersionInfo.ServiceLine();
            Assert.StartsWith(expected, text);
            Assert.Equal(Color.DarkRed, color);
        }
        finally { File.Delete(AppPaths.StatusFile); }
    });

    [Fact]
    public void Save_writes_valid_settings_and_refuses_invalid_ones() => Ui.Run(() =>
    {
        // Opens directly on the Settings tab.
        using var form = new ConfigEditorForm(ConfigEditorForm.Tab.Settings);
        form.Show();
        var folder = Ui.Box<TextBox>(form, "Data folder");
        var save = Ui.Button(form, "Save");
        var data = Path.Combine(Path.GetTempPath(), "ltui-store");
        folder.Text = data;
        save.PerformClick();
        Assert.Equal(data, Saved().DataFolder);

        // The refusal is a message box; close it once it shows.
        string? refusal = null;
        // The refusal box is modal and would block PerformClick. This timer ticks inside that
        // modal loop, records the caption of every other open form and closes it.
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
            {
                refusal = box.Text;
                box.Close();
            }
        };
        closer.Start();
        folder.Text = "relative";
        save.PerformClick();
        closer.Stop();
        // The refusal carries the program's caption, and the file on disk still holds the earlier
        // valid folder.
        Assert.Equal("LogTrawler", refusal);
        Assert.Equal(data, Saved().DataFolder);
    });

    private static LogTrawlerConfig Saved() => ConfigLoader.Parse(File.ReadAllText(AppPaths.ConfigFilePath));
}
