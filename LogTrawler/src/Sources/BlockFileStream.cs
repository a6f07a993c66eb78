using System.Text.Json;

namespace LogTrawler.Sources;

// ============================================================================
// BlockFileStream — the shared shape of a stream read out of SQL Server files.
//
// sys.fn_xe_file_target_read_file returns its rows in file and offset order,
// so a checkpoint is a position rather than a key: which file the last read
// ended in, and how far into it the reader had got. The batch cap is applied
// on block boundaries — see BlockCut.
// ============================================================================

internal abstract class BlockFileStream : SqlStream
{
    /// <summary>The column naming the file a row was read from.</summary>
    protected abstract string FileColumn { get; }

    /// <summary>The position within <see cref="FileColumn"/>'s file.</summary>
    protected abstract string OffsetColumn { get; }

    /// <summary>
    /// Locates this stream's files and returns the pattern to read them with; throws
    /// <see cref="SqlStreamSkippedException"/> when there is nothing to read.
    /// </summary>
    protected abstract Task<string> ResolvePatternAsync(SqlStreamContext ctx, CancellationToken ct);

    /// <summary>The read query, starting after <paramref name="file"/>/<paramref name="offset"/> when given.</summary>
    protected abstract SqlQuery BuildQuery(SqlStreamContext ctx, string pattern, string? file, long? offset, int maxRows);

    /// <summary>One row to a stored record, or null for one that should not be stored.</summary>
    protected abstract LogRecord? MapRow(SqlStreamContext ctx, SqlRow row, string keyPart, out DateTime? eventUtc);

    /// <summary>The per-row key part that distinguishes two events which share a file offset.</summary>
    protected abstract string Identity(SqlRow row);

    /// <summary>The file a stream without a position starts in; null by default.</summary>
    protected virtual Task<string?> FirstRunFileAsync(SqlStreamContext ctx, string pattern, CancellationToken ct)
        => Task.FromResult<string?>(null);

    /// <summary>Why the stream is skipped when its first read fails, or null when it is not.</summary>
    protected virtual string? SkipReasonOnFirstReadFailure(SourceException ex, string pattern)
        => null;

    /// <summary>
    /// Both separators count because the path comes from the server and may be Windows or Linux.
    /// Empty gives empty; a path ending in a separator gives empty.
    /// </summary>
    protected static string BaseName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var cut = path.LastIndexOfAny(['\\', '/']);
        return cut < 0 ? path : path[(cut + 1)..];
    }

    /// <summary>
    /// A directory with both kinds of separator, or with none, gets a backslash.
    /// </summary>
    protected static string Combine(string dir, string name)
    {
        // Keep the directory's own separator: a mixed path defeats the directory enumerators.
        var sep = dir.Contains('/') && !dir.Contains('\\') ? "/" : "\\";
        return dir.TrimEnd('\\', '/') + sep + name;
    }

    /// <summary>
    /// A separator at index 0, as in "/x.xel", yields null rather than an empty or root folder, so
    /// the caller goes on to its fallback.
    /// </summary>
    protected static string? DirectoryOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var cut = path!.LastIndexOfAny(['\\', '/']);
        return cut <= 0 ? null : path[..cut];
    }

    public override async Task<SqlStreamResult> ReadAsync(SqlStreamContext ctx, string? checkpointJson, int max, CancellationToken ct)
    {
        var cp = ParseCp<BlockCheckpoint>(checkpointJson) ?? new BlockCheckpoint();
        var pattern = await ResolvePatternAsync(ctx, ct);
        bool first = cp.F is null;
        // Without a position the read starts where the stream says: by default every matching file
        // from its start. With one, everything up to that offset has been read.
        string? file = first ? await FirstRunFileAsync(ctx, pattern, ct) : cp.F;
        long? offset = first ? null : cp.O;
        (List<SqlRow> Rows, bool HasMore, bool Reread) cut;
        for (int limit = Math.Max(1, max); ; limit *= 2)
        {
            SqlRows rows;
            try
            {
                rows = await ctx.QueryAsync(BuildQuery(ctx, pattern, file, offset, limit), ct);
            }
            catch (SourceException e) when (first && e.Kind is SourceErrorKind.Other or SourceErrorKind.NotFound
                                            && SkipReasonOnFirstReadFailure(e, pattern) is { } why)
            {
                throw new SqlStreamSkippedException(why);
            }
            cut = BlockCut.Cut(rows, max, FileColumn, OffsetColumn);
            // One block larger than the limit: read it again with room for it.
            if (!cut.Reread) break;
        }

        List<LogRecord> records = new();
        foreach (var row in cut.Rows)
        {
            string? f = row.Str(FileColumn);
            long? o = row.Long(OffsetColumn);
            // The base name keeps keys the same whichever path the server reports the folder by.
            var record = MapRow(ctx, row, $"{BaseName(f ?? "")}|{o}|{LogNormalizer.ShortHash(Identity(row))}", out var eventUtc);
            if (eventUtc is { } at && at.Ticks > cp.T) cp.T = at.Ticks;
            // The first read honours the look-back; later ones take everything after the position.
            if (record is not null && !(first && eventUtc < ctx.SinceUtc)) records.Add(record);
            if (f is not null) (cp.F, cp.O) = (f, o ?? 0);
        }
        return new(records, cut.Rows.Count == 0 || cp.F is null ? null : Ser(cp), cut.HasMore);
    }
}
