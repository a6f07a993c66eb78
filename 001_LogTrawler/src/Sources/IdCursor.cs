namespace LogTrawler.Sources;

/// <summary>Reads a table in ascending id order after a saved id, up to the id that was the highest when the read began.</summary>
internal static class IdCursor
{
    internal sealed record Page(List<LogRecord> Records, long LastId, bool More, int RowsRead);

    public static Task<Page> ReadAsync(SqlStreamContext ctx, string queryName, string sql, string maxIdSql, long after, int max,
        string idColumn, Func<SqlRow, LogRecord?> map, CancellationToken ct) => throw new NotImplementedException();

    public static string Size(long? bytes) => throw new NotImplementedException();
}
