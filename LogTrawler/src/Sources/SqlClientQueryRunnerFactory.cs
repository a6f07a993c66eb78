using Microsoft.Data.SqlClient;

namespace LogTrawler.Sources;

/// <summary>
/// Creates the live ISqlQueryRunner (Microsoft.Data.SqlClient) for a source's settings. For a SQL login the
/// stored password is decrypted here; when that fails the source reports access denied.
/// </summary>
public sealed class SqlClientQueryRunnerFactory : ISqlQueryRunnerFactory {
    private readonly CredentialProtector _protector;

    public SqlClientQueryRunnerFactory(CredentialProtector? protector = null) {
        _protector = protector ?? new CredentialProtector();
    }

    /// <summary>
    /// Only SQL login auth needs a password; other modes create the runner with null.
    /// </summary>
    public ISqlQueryRunner Create(SqlServerSettings settings) {
        string? plainPassword = null;
        if (settings.Auth == SqlAuthMode.SqlLogin) {
            plainPassword = _protector.Unprotect(settings.PasswordProtected);
            // A failed decrypt turns into AccessDenied so the source asks for the password again
            // instead of trying to connect.
            if (plainPassword is null) throw new SourceException(SourceErrorKind.AccessDenied,
                "The stored SQL login password could not be decrypted (it was saved on another computer or install, or is empty). Enter the password again in the source settings.");
        }
        return new SqlClientQueryRunner(settings, plainPassword);
    }
}
