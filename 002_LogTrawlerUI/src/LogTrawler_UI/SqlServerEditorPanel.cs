using LogTrawler;
using LogTrawler.Sources;

namespace LogTrawler_UI;

/// <summary>The SQL Server source editor. Its boxes and connection probe come with the SQL Server
/// work; until then it leaves the source as loaded.</summary>
internal sealed class SqlServerEditorPanel : UserControl
{
    public SqlServerEditorPanel(CredentialProtector protector, ISqlQueryRunnerFactory? sqlFactory)
    {
    }

    public void LoadFrom(SourceConfig source)
    {
    }

    public void ApplyTo(SourceConfig source)
    {
    }

    public IEnumerable<string> Problems() => [];

    public void ClearPassword()
    {
    }
}
