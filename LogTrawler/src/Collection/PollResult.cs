using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LogTrawler.Sources;

namespace LogTrawler.Collection;

/// <summary>Result of one source poll.</summary>
public sealed record PollResult(
    int Read,
    int Stored,
    int Skipped,
    IReadOnlyList<string> Warnings,
    SourceException? Error,
    bool CheckpointMoved,
    IReadOnlyList<StreamStatus>? Streams = null);
