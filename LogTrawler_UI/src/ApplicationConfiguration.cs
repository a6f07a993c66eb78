/// <summary>
/// Sets the process-wide Windows Forms rendering defaults: visual styles on, and GDI text rendering
/// instead of GDI+.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
