/*
 * Builds one SqlClient connection to the master database from the settings and runs read queries
 * over it, turning each result set into a list of SqlRow name/value pairs. QueryAsync opens the
 * connection on its first call and reuses it after that. The connecting flag records whether a
 * failure happened while opening, and SqlErrorMapper.Map uses it to pick the error kind. Any
 * failure seen after the token is cancelled is rethrown as OperationCanceledException instead of
 * being mapped.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace LogTrawler.Sources;

/// <summary>The live runner over Microsoft.Data.SqlClient: one connection per runner.</summary>
public sealed class SqlClientQueryRunner : ISqlQueryRunner
{
    private readonly SqlServerSettings _settings;
    private readonly SqlConnection _connection;

    public SqlClientQueryRunner(SqlServerSettings settings, string? plainPassword)
    {
        _settings = settings;
        var b = new SqlConnectionStringBuilder
        {
            DataSource = settings.Instance.Trim(),
            InitialCatalog = "master",
            ApplicationName = "LogTrawler",
            Encrypt = settings.Encrypt,
            TrustServerCertificate = settings.TrustServerCertificate,
            ConnectTimeout = settings.ConnectTimeoutSeconds,
            ApplicationIntent = settings.ReadOnlyIntent ? ApplicationIntent.ReadOnly : ApplicationIntent.ReadWrite,
        };
        // With SqlLogin a null password is sent as empty; every other mode uses integrated
        // security and ignores the user name and password.
        if (settings.Auth == SqlAuthMode.SqlLogin) { b.UserID = settings.UserName; b.Password = plainPassword ?? ""; }
        else b.IntegratedSecurity = true;
        _connection = new SqlConnection(b.ConnectionString);
    }

    /// <summary>
    /// The connection is opened by the first query. At most MaxRows rows are read (0 = all); when
    /// one more was there the answer is marked Truncated and the rest is not fetched.
    /// </summary>
    public async Task<SqlRows> QueryAsync(SqlQuery query, CancellationToken ct)
    {
        SqlGuard.EnsureReadOnly(query);
        // The flag is cleared right after opening, so a failure from the command itself is mapped
        // as a query failure, not as an unreachable server.
        bool connecting = _connection.State != ConnectionState.Open;
        try
        {
            if (connecting) await _connection.OpenAsync(ct).ConfigureAwait(false);
            connecting = false;
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = query.Sql;
            // A negative setting becomes 0, which SqlClient treats as no command time limit.
            cmd.CommandTimeout = Math.Max(0, _settings.CommandTimeoutSeconds);
            // Names without a leading "@" get one, and null values go out as DBNull.
            foreach (var p in query.Parameters ?? new Dictionary<string, object?>())
                cmd.Parameters.AddWithValue(p.Key.StartsWith("@", StringComparison.Ordinal) ? p.Key : "@" + p.Key, p.Value ?? DBNull.Value);

            var rows = new List<SqlRow>();
            bool truncated = false;
            using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    // The extra row past MaxRows is read but not kept: with MaxRows 100, the 101st
                    // row sets Truncated and stops the loop, so the answer holds 100 rows.
                    if (query.MaxRows > 0 && rows.Count == query.MaxRows) { truncated = true; break; }
                    var values = new KeyValuePair<string, object?>[reader.FieldCount];
                    for (int i = 0; i < values.Length; i++) values[i] = new(reader.GetName(i), reader.GetValue(i));
                    rows.Add(new SqlRow(values));
                }
                // Closing the reader would otherwise fetch every row that is left.
                if (truncated) cmd.Cancel();
            }
            return new SqlRows(rows) { Truncated = truncated };
        }
        catch (Exception e) when (e is not OperationCanceledException && ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            throw SqlErrorMapper.Map(e, _settings.Instance, connecting);
        }
    }

    public void Dispose() => _connection.Dispose();
}
