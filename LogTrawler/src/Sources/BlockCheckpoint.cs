using System.Text.Json;
using System.Text.Json.Serialization;

namespace LogTrawler.Sources;

// ============================================================================
// BlockCheckpoint — the position a file-block stream keeps, serialised.
//
// A file stream's position is (file, offset): everything up to here in the
// named file has been read.
// ============================================================================

internal sealed class BlockCheckpoint
{
    /// <summary>Layout version.</summary>
    public int V { get; set; } = 1;

    /// <summary>The file the position refers to. Null means no file has been opened yet.</summary>
    public string? F { get; set; }

    /// <summary>The offset within the file.</summary>
    public long O { get; set; }

    /// <summary>Ticks of the newest event handled.</summary>
    public long T { get; set; }
}
