namespace LogTrawler.Sources;

// ============================================================================
// BlockCut — applying a batch cap without splitting a block.
//
// The cap is on rows but the position is coarser: many events share one file
// offset, and a cut made mid-block would strand peers on either side of the
// checkpoint. The cut is therefore made on block boundaries.
// ============================================================================

internal static class BlockCut
{
    /// <summary>
    /// Keeps whole blocks (runs of rows sharing one file and offset) until <paramref name="max"/> is reached.
    /// <c>Reread</c> is set when the read was truncated and held no complete block to keep.
    /// </summary>
    /// <param name="rows">The rows the query returned, in source order.</param>
    /// <param name="max">The per-batch cap.</param>
    /// <param name="fileColumn">The file column of <paramref name="rows"/>.</param>
    /// <param name="offsetColumn">The offset column of <paramref name="rows"/>.</param>
    public static (List<SqlRow> Rows, bool HasMore, bool Reread) Cut(
        SqlRows rows, int max, string fileColumn, string offsetColumn)
    {
        // Blocks are half-open [Start, End) ranges of adjacent rows with equal file and offset.
        // Equal pairs that are not adjacent make separate blocks.
        var blocks = new List<(int Start, int End)>();
        for (var i = 0; i < rows.Count;)
        {
            var file = rows[i].Str(fileColumn);
            var offset = rows[i].Long(offsetColumn);
            var j = i + 1;
            while (j < rows.Count && rows[j].Str(fileColumn) == file && rows[j].Long(offsetColumn) == offset)
                j++;
            blocks.Add((i, j));
            i = j;
        }

        // A truncated read may end mid-way through the newest block, so that block is left
        // for the next batch rather than committed.
        if (rows.Truncated && blocks.Count > 0)
        {
            // With 120 rows in blocks of 50, 50 and 20 and Truncated set, the block of 20 is
            // dropped and 100 rows remain.
            blocks.RemoveAt(blocks.Count - 1);
            // A truncated read made of a single block keeps nothing and asks for a reread, so the
            // caller must fetch with a larger limit or it will loop on the same rows.
            if (blocks.Count == 0)
                return ([], true, true);
        }

        var kept = new List<SqlRow>();
        var used = 0;
        for (; used < blocks.Count; used++)
        {
            // The cap is checked before a block is added, so the last block can push kept past
            // max. With max 60 and blocks of 50 and 50, 100 rows are returned; blocks are never
            // split.
            if (kept.Count >= max) break;
            for (var i = blocks[used].Start; i < blocks[used].End; i++)
                kept.Add(rows[i]);
        }
        // HasMore is true when any block was left out, or when the read was truncated even if
        // every remaining block was kept.
        return (kept, used < blocks.Count || rows.Truncated, false);
    }
}
