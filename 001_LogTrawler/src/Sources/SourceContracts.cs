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
