namespace LogTrawler_UI;

static class Program
{
    /// <summary>The window's start: the LogTrawler window on its Search page.</summary>
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new ConfigEditorForm());
    }
}
