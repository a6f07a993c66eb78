using System.Diagnostics;

namespace LogTrawler.Sources;

internal sealed partial class ErrorLogStream
{
    /// <summary>One archive (0 = the current log) from <paramref name="start"/> on; null when the archive does not exist.</summary>
    async Task<List<ErrRow>?> ReadLogAsync(SqlStreamContext ctx, int log, DateTime start, CancellationToken ct)
    {
        var took = Stopwatch.StartNew();
        SqlRows rows;
        try
        {
            rows = await QueryLogAsync(ctx, log, start, ct);
        }
        // An archive number past the last kept log is a missing file to SQL Server.
        catch (SourceException e) when (e.Kind == SourceErrorKind.NotFound) { return null; }
        if (log == 0) _log0Took = took.Elapsed;

        List<ErrRow> list = new();
        ErrRow? prev = null;
        foreach (var r in rows)
        {
            // sp_readerrorlog cannot filter by time, so the start is applied here to both.
            if (r.Time("LogDate") is not { } time || time < start) continue;
            // Rows that share a time are numbered 0, 1, 2 ... in log order.
            int ord = prev is not null && prev.Time == time ? prev.Ord + 1 : 0;
            prev = MakeRow(time, r.Str("ProcessInfo") ?? "", r.Str("Text") ?? "", r.Int("ErrorLevel") ?? 0, ord, _agent);
            list.Add(prev);
        }
        return list;
    }

    /// <summary>xp_readerrorlog, or sp_readerrorlog once xp_ was refused (kept for 24 h).</summary>
    async Task<SqlRows> QueryLogAsync(SqlStreamContext ctx, int log, DateTime start, CancellationToken ct)
    {
        int type = _agent ? 2 : 1;
        if (!_useSp)
        {
            try
            {
                return await ctx.QueryAsync(new SqlQuery(ReadQuery, XpSql,
                    SqlQuery.P(("log", log), ("type", type), ("start", start), ("end", ctx.Info.ServerNow.AddDays(1)))), ct);
            }
            catch (SourceException e) when (e.Kind == SourceErrorKind.AccessDenied)
            {
                _useSp = true;
                _spSinceTicks = ctx.NowUtc.Ticks;
            }
        }
        return await ctx.QueryAsync(new SqlQuery(ReadSpQuery, SpSql, SqlQuery.P(("log", log), ("type", type))), ct);
    }
}
