namespace LogTrawler.Sources;

internal sealed partial class ErrorLogStream
{
    /// <summary>One archive (0 = the current log) from <paramref name="start"/> on; null when the archive does not exist.</summary>
    async Task<List<ErrRow>?> ReadLogAsync(SqlStreamContext ctx, int log, DateTime start, CancellationToken ct)
        => throw new NotImplementedException();
}
