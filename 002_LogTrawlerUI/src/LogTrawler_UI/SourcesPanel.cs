using LogTrawler;

namespace LogTrawler_UI;

/// <summary>The Sources page. Listing and editing the sources comes with the Sources work; until
/// then the page is empty.</summary>
internal sealed class SourcesPanel : UserControl
{
    public SourcesPanel(Func<LogTrawlerConfig> config, CredentialProtector protector)
    {
    }

    /// <summary>Raised when a source is added, edited or removed.</summary>
    public event Action? Changed;
}
