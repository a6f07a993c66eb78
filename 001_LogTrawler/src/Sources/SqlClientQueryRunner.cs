namespace LogTrawler.Sources;

/// <summary>The live runner over Microsoft.Data.SqlClient: one connection per runner.</summary>
public sealed class SqlClientQueryRunner : ISqlQueryRunner
{
    public SqlClientQueryRunner(SqlServerSettings settings, string? plainPassword) => throw new NotImplementedException();

    public Task<SqlRows> QueryAsync(SqlQuery query, CancellationToken ct) => throw new NotImplementedException();

    public void Dispose() { }
}
