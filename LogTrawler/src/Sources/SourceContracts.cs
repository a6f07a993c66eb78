namespace LogTrawler.Sources;

public interface ICheckpointStore
{
    string Load(string sourceId);
    void Save(string sourceId, string checkpoint);
    void Delete(string sourceId);
    DateTime? LastSavedUtc(string sourceId);
}

public interface IEventLogBackend : IDisposable
{
    EventChannelInfo GetInfo(string channel);
    /// <summary>
    /// The afterRecordId and sinceUtc arguments set where reading resumes. The more flag tells the
    /// caller that more than max events remained.
    /// </summary>
    IReadOnlyList<RawEvent> Read(string channel, long? afterRecordId, DateTime? sinceUtc, int max, out bool more);
}

public interface IEventLogBackendFactory
{
    IEventLogBackend Create(EventLogSettings settings);
}

public interface ILogSource
{
    string SourceId { get; }
    string Name { get; }
    string Kind { get; }
    /// <summary>
    /// The checkpoint string is opaque here. Each source both writes and reads back its own format.
    /// </summary>
    Task<SourceBatch> ReadAsync(string checkpoint, int maxRecords, CancellationToken ct);
    Task<SourceTestResult> TestAsync(CancellationToken ct);
}

public interface ISqlQueryRunner : IDisposable
{
    Task<SqlRows> QueryAsync(SqlQuery query, CancellationToken ct);
}

public interface ISqlQueryRunnerFactory
{
    ISqlQueryRunner Create(SqlServerSettings settings);
}

public enum SourceErrorKind
{
    /// <summary>
    /// Other comes first, so an unset kind defaults to Other.
    /// </summary>
    Other,
    /// <summary>The source machine could not be contacted (VPN down, DNS fail, host down).</summary>
    Unreachable,
    /// <summary>Host reachable but the account/share/service said no.</summary>
    AccessDenied,
    /// <summary>Share, file or log channel does not exist.</summary>
    NotFound,
    Timeout,
}

public enum SqlProbeState
{
    Available,
    Limited,
    Skipped,
    Denied,
    Unknown,
    Error,
}

/// <summary>One answer of <see cref="ILogSource.ReadAsync"/>.</summary>
public sealed class SourceBatch
{
    public IReadOnlyList<LogRecord> Records { get; init; } = [];
    /// <summary>Null when the position did not move.</summary>
    public string? NextCheckpoint { get; init; }
    public bool HasMore { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public IReadOnlyList<StreamStatus> Streams { get; init; } = [];
}

public sealed record SourceTestResult(bool Ok, string Message);

public sealed class SourceException : Exception
{
    public SourceException(SourceErrorKind kind, string message, Exception? inner = null) : base(message, inner) => Kind = kind;

    public SourceErrorKind Kind { get; }
}

public sealed class SqlProbeResult
{
    public bool Connected { get; set; }
    public string? Server { get; set; }
    public string? Version { get; set; }
    public string? Edition { get; set; }
    public string? AgentText { get; set; }
    public string? Failure { get; set; }
    public SourceErrorKind? FailureKind { get; set; }
    public bool Cancelled { get; set; }
    public bool TimedOut { get; set; }
    public List<SqlProbeStream> Streams { get; } = [];
}

public sealed record SqlProbeStream(SqlStreams Stream, SqlProbeState State, string Detail, string? Needed = null);

/// <summary>Checkpoint of the id-cursor streams: the last id read (and a second table's, where there is one).</summary>
public sealed class IdCheckpoint
{
    public long Id { get; set; }
    public long Id2 { get; set; }
}
