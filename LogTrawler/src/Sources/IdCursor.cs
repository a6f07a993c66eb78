using System.Globalization;

namespace LogTrawler.Sources;

/// <summary>Reads a table in ascending id order after a saved id, up to the id that was the highest when the read began.</summary>
internal static class IdCursor
{
    internal sealed record Page(List<LogRecord> Records, long LastId, bool More, int RowsRead);

    /// <summary>
    /// <paramref name="maxIdSql"/> (query name + ".MaxId", column max_id) fixes the ceiling, then
    /// <paramref name="sql"/> reads at most <paramref name="max"/> rows with @after &lt; id &lt;= @maxid.
    /// @since is the initial lookback in server time, used only when nothing was read before
    /// (<paramref name="after"/> 0); after that every id past the saved one is read. LastId is the last
    /// id fetched, whether or not <paramref name="map"/> kept the row; a full page below the ceiling
    /// means there may be more.
    /// </summary>
    public static async Task<Page> ReadAsync(SqlStreamContext ctx, string queryName, string sql, string maxIdSql, long after, int max,
        string idColumn, Func<SqlRow, LogRecord?> map, CancellationToken ct)
    {
        SqlRows top = await ctx.QueryAsync(new SqlQuery(queryName + ".MaxId", maxIdSql), ct);
        long? maxId = top.FirstOrDefault()?.Long("max_id");
        if (maxId is null || maxId <= after || max <= 0) return new Page([], after, false, 0);

        DateTime since = after == 0 ? ctx.SinceLocalOrMin() : SqlStreamContext.SqlMin;
        SqlRows rows = await ctx.QueryAsync(new SqlQuery(queryName, sql,
            SqlQuery.P(("max", max), ("after", after), ("maxid", maxId.Value), ("since", since)), max), ct);
        var records = new List<LogRecord>();
        long last = after;
        foreach (SqlRow r in rows)
        {
            last = r.Long(idColumn) ?? last;
            if (map(r) is { } rec) records.Add(rec);
        }
        return new Page(records, last, (rows.Truncated || rows.Count >= max) && last < maxId.Value, rows.Count);
    }

    /// <summary>Bytes in the largest unit that keeps the number at 1 or more: "512 bytes", "1.5 MB", "10 GB".</summary>
    public static string Size(long? bytes)
    {
        if (bytes is not { } b || b < 0) return "size unknown";
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double v = b;
        int u = 0;
        for (; v >= 1024 && u < units.Length - 1; u++) v /= 1024;
        return v.ToString(u == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[u];
    }
}
