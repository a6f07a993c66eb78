using System.Runtime.CompilerServices;

namespace LogTrawler.Tests;

/// <summary>Points LOGTRAWLER_DATA at a temp folder before any test touches AppPaths.</summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "logtrawler-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("LOGTRAWLER_DATA", Root);

    /// <summary>A new empty folder under the test data root.</summary>
    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
