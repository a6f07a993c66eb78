using System.ComponentModel;
using System.Diagnostics;
using LogTrawler;
using LogTrawler.Collection;
using LogTrawler.Licensing;

namespace LogTrawler_UI;

/// <summary>The footer line telling how the collection service is doing.</summary>
internal static class VersionInfo
{
    /// <summary>
    /// Read from the service's status.json: whether it runs (its version, and whether the process
    /// that wrote the file is still alive), whether it may collect, how many sources are in error,
    /// and the licence's expiry warning when there is one. Red when nothing is being collected,
    /// amber for anything else worth a look, green otherwise. Kept short: the footer has one line.
    /// </summary>
    public static (string Text, Color Color) ServiceLine()
    {
        var status = JsonStore.Read<StatusFile>(AppPaths.StatusFile);
        if (status == null)
        {
            return ("Service: not running, or it has not reported yet.", Color.DarkRed);
        }

        if (!IsAlive(status.ServiceProcessId))
        {
            // The file outlives the process that wrote it; what else it says is stale.
            return ($"Service {status.Version} not running (last report {status.GeneratedUtc.ToLocalTime():g}).", Color.DarkRed);
        }

        if (!status.Licensed)
        {
            // An unlicensed service polls nothing, so its sources' states say nothing new.
            return ($"Service {status.Version} running, but not licensed: nothing is collected.", Color.DarkRed);
        }

        var text = $"Service {status.Version} running.";
        var warn = false;
        var errors = status.Sources.Count(s => s.State == SourceStates.Error);
        if (errors > 0)
        {
            text += $" {errors} source{(errors == 1 ? "" : "s")} in error.";
            warn = true;
        }

        if (AppLicense.ExpiryWarning() is { } expiry)
        {
            text += " " + expiry;
            warn = true;
        }

        return (text, warn ? Color.DarkGoldenrod : Color.DarkGreen);
    }

    private static bool IsAlive(int processId)
    {
        if (processId <= 0) return false;
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            // No process has that id any more.
            return false;
        }
        catch (Win32Exception)
        {
            // It exists but may not be inspected (another account's service).
            return true;
        }
    }
}
