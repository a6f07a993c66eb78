/*
 * Picks a backend by config Kind. EventLog and SqlServer get the given credential protector or a
 * new one, FileShare needs none, and any other kind throws NotSupportedException.
 */
using LogTrawler.Sources;

namespace LogTrawler.Collection;

public static class SourceFactory
{
    public static ILogSource Create(SourceConfig config, CredentialProtector? protector = null) => config.Kind switch
    {
        SourceKinds.EventLog => new EventLogSource(config, new SessionEventLogBackendFactory(protector ?? new CredentialProtector())),
        SourceKinds.FileShare => new FileLogSource(config),
        SourceKinds.SqlServer => new SqlServerSource(config, new SqlClientQueryRunnerFactory(protector ?? new CredentialProtector())),
        _ => throw new NotSupportedException($"Unknown source kind '{config.Kind}'.")
    };
}
