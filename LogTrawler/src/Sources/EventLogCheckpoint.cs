using System.Text.Json.Serialization;

namespace LogTrawler.Sources;

/// <summary>
/// Opaque per-source position, serialized into <c>Source.Checkpoint</c>. Structured rather than a
/// bare record id because the service uses it to detect a log that was cleared and restarted.
/// </summary>
public sealed class EventLogCheckpoint
{
    /// <summary>
    /// Which host the ids were taken on. Local and '.' both map to '.', a remote machine maps to its
    /// lower-cased name. An id only means something on the host it was read from, so a changed machine
    /// forces a reset (the service resets on any checkpoint/source mismatch).
    /// </summary>
    public string Machine { get; set; } = "";

    /// <summary>
    /// Compared case-insensitively against the trimmed configured channel; a checkpoint whose
    /// channel differs is discarded and collection starts over.
    /// </summary>
    public string Channel { get; set; } = "";

    /// <summary>Highest record id collected. 0 = nothing collected yet.</summary>
    public long LastRecordId { get; set; }

    /// <summary>UTC ticks of that record; gap warnings are timed just after it.</summary>
    public long LastTimeTicks { get; set; }
}
