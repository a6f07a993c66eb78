using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using LogTrawler.Sources;

namespace LogTrawler.Collection;

/// <summary>
/// Run status of one source, written by the service and read by the TUI.
///
/// LastCheckpointUtc answers "is anything actually being read, or has collection silently
/// stopped?". A source can keep polling (LastPollUtc current) while its checkpoint never advances.
/// </summary>
public sealed class SourceStatus
{
    public string SourceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";

    /// <summary>Pending until the source has been polled.</summary>
    public string State { get; set; } = SourceStates.Pending;

    /// <summary>
    /// LastPollUtc moves on every attempt while LastSuccessUtc moves only on success; the gap
    /// between them shows a failing source.
    /// </summary>
    public DateTime? LastPollUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    /// <summary>
    /// LastNewDataUtc changes only when records arrive, so a quiet source can be healthy while this
    /// stays old.
    /// </summary>
    public DateTime? LastNewDataUtc { get; set; }
    public DateTime? LastCheckpointUtc { get; set; }

    public string? LastError { get; set; }

    /// <summary>
    /// The last failure's SourceErrorKind, so the TUI can offer the right resolution rather than
    /// only the raw LastError.
    /// </summary>
    public SourceErrorKind? ErrorKind { get; set; }
    /// <summary>
    /// Counts failures in a row; it shows how long a source has been failing, not a lifetime total.
    /// </summary>
    public int ConsecutiveFailures { get; set; }
    public long RecordsTotal { get; set; }
    public int RecordsLastPoll { get; set; }
    public List<string> Warnings { get; set; } = new();
    public List<StreamStatus> Streams { get; set; } = new();
}

public sealed class StatusFile
{
    public DateTime GeneratedUtc { get; set; }
    public string Version { get; set; } = "";

    /// <summary>
    /// PID of the running collection service.
    /// </summary>
    public int ServiceProcessId { get; set; }
    public string License { get; set; } = "";

    /// <summary>
    /// Whether the host has a license or an active trial, so the TUI can label the run truthfully.
    /// </summary>
    public bool Licensed { get; set; }

    /// <summary>
    /// When retention last swept the stores. Null until a run completes one.
    /// </summary>
    public DateTime? LastRetentionUtc { get; set; }
    /// <summary>
    /// Count from the most recent sweep only; meaningful only when LastRetentionUtc is set.
    /// </summary>
    public int RetentionDeletedLastRun { get; set; }
    public List<SourceStatus> Sources { get; set; } = new();
}
