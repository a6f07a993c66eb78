using System.Diagnostics;
using System.Runtime.ExceptionServices;

// Windows Forms under Mono is driven from one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogTrawler_UI.Tests;

/// <summary>Runs Windows Forms code on an STA thread, with the data folder in a temp folder.</summary>
internal static class Ui
{
    // Set before anything reads AppPaths, which fixes its paths once per process. The folder is
    // named for this process; the test host ends without running exit handlers, so the folders of
    // runs that have ended are removed here.
    static Ui()
    {
        const string prefix = "ltui-tests-";
        var self = Process.GetCurrentProcess().Id;
        foreach (var old in Directory.GetDirectories(Path.GetTempPath(), prefix + "*"))
        {
            if (!int.TryParse(Path.GetFileName(old).Substring(prefix.Length), out var pid) || pid == self || !IsRunning(pid))
            {
                try { Directory.Delete(old, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        Environment.SetEnvironmentVariable("LOGTRAWLER_DATA", Path.Combine(Path.GetTempPath(), prefix + self));
    }

    private static bool IsRunning(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch (ArgumentException) { return false; }
    }

    public static void Run(Action action)
    {
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { action(); }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>The box beside a caption, in a caption-and-box row.</summary>
    public static T Box<T>(Control root, string caption) where T : Control =>
        All(root).OfType<FlowLayoutPanel>()
            .First(r => r.Controls.Count > 1 && r.Controls[0] is Label l && l.Text == caption)
            .Controls.OfType<T>().First();

    public static Button Button(Control root, string text) =>
        All(root).OfType<Button>().First(b => b.Text == text);
}
