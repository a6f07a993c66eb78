using System.Globalization;
using System.Text.Json;

namespace LogTrawler.Sources;

public sealed record SqlServerInfo(
    string MachineName,
    string InstanceName,
    int    Major,
    string Version,
    string Edition,
    int    EngineEdition,
    bool   IsHadrEnabled,
    string ErrorLogFileName,
    TimeSpan UtcOffset,
    DateTime ServerNow)
{
    public string HostName => string.IsNullOrEmpty(InstanceName) ? MachineName : MachineName + "\\" + InstanceName;
    public bool   IsExpress => EngineEdition == 4;
    public bool   IsAzure   => EngineEdition is 5 or 6 or 8 or 11 or 12;

    public string Describe() => $"SQL Server major version {Major} ({Version}), {Edition}";

    /// <summary>
    /// Server-local minus offset gives UTC, e.g. 10:00 local with a +02:00 offset is 08:00 UTC.
    /// </summary>
    public DateTime ToUtc(DateTime serverLocal) => DateTime.SpecifyKind(serverLocal - UtcOffset, DateTimeKind.Utc);
    /// <summary>
    /// The input is normalised to UTC first; the result is marked Unspecified because it is
    /// server-local, not this machine's local time.
    /// </summary>
    public DateTime ToServerLocal(DateTime utc) => DateTime.SpecifyKind(utc.ToUniversalTime() + UtcOffset, DateTimeKind.Unspecified);

    public static SqlServerInfo FromRow(SqlRow r)
    {
        var version = r.Str("ProductVersion") ?? "";
        var major = r.Int("ProductMajorVersion") ?? 0;
        // When the server reports no major version, take the first dotted part of ProductVersion,
        // e.g. "15.0.4312.2" gives 15; a non-numeric part leaves 0.
        if (major == 0 && version.Split('.').FirstOrDefault() is { } m && int.TryParse(m, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)) major = parsed;
        var utcOffsetMinutes = r.Int("UtcOffsetMinutes") ?? 0;
        return new SqlServerInfo(
            MachineName:        r.Str("MachineName") ?? "",
            InstanceName:       string.IsNullOrWhiteSpace(r.Str("InstanceName")) ? null : r.Str("InstanceName"),
            Major:              major,
            Version:            version,
            Edition:            r.Str("Edition") ?? "",
            EngineEdition:      r.Int("EngineEdition") ?? 0,
            IsHadrEnabled:      r.Bool("IsHadrEnabled"),
            ErrorLogFileName:   r.Str("ErrorLogFileName"),
            UtcOffset:          TimeSpan.FromMinutes(utcOffsetMinutes),
            ServerNow:          r.Time("ServerNow") ?? DateTime.Now);
    }
}

public sealed class StreamStatus
{
    public string    Stream { get; set; } = "";
    public string    State  { get; set; } = "Pending";
    public string?   Message { get; set; }
    public DateTime? LastOkUtc { get; set; }
    public int       RecordsLastPoll { get; set; }
    public long      RecordsTotal   { get; set; }
}

internal sealed record SqlStreamResult(IReadOnlyList<LogRecord> Records, string? NextCheckpoint, bool HasMore, string? Note = null);

// A stream that was skipped rather than failed.
internal sealed class SqlStreamSkippedException(string reason) : Exception(reason) { }

// Everything a stream implementation needs goes through here: runner, server info, settings, lookback window, uniform record fields.
internal sealed class SqlStreamContext
{
    public required ISqlQueryRunner   Runner   { get; init; }
    public required SqlServerInfo     Info     { get; init; }
    public required SqlServerSettings Settings { get; init; }
    public required string            SourceId { get; init; }
    public required string            Host     { get; init; }
    public required DateTime          NowUtc   { get; init; }

    /// <summary>
    /// Null when InitialLookbackHours is zero or negative.
    /// </summary>
    public DateTime? SinceUtc => Settings.InitialLookbackHours <= 0 ? null : NowUtc.AddHours(-Settings.InitialLookbackHours);

    // Floor for every query that scans history: the earliest date SQL Server's datetime accepts.
    public static readonly DateTime SqlMin = new(1753, 1, 1);
    /// <summary>
    /// Clamped so a long lookback never produces a date below the datetime range; a lookback of
    /// zero or less means the full history.
    /// </summary>
    public DateTime SinceLocalOrMin() => SinceUtc is { } s ? Max(SqlMin, Info.ToServerLocal(s)) : SqlMin;
    static DateTime Max(DateTime a, DateTime b) => a >= b ? a : b;

    public Task<SqlRows> QueryAsync(SqlQuery q, CancellationToken ct) => Runner.QueryAsync(q, ct);

    public LogRecord Record(string stream, DateTime timeUtc, LogSeverity level, string message, string raw,
                            string keyPart, string? channel = null, long? eventId = null)
    {
        return new LogRecord
        {
            TimeUtc  = DateTime.SpecifyKind(timeUtc, DateTimeKind.Utc),
            SourceId = SourceId,
            Host     = Host,
            Level    = level,
            Message  = message,
            RawText  = raw,
            Provider = stream,
            Channel  = channel,
            EventId  = eventId,
            Key      = $"{SourceId}|{stream}|{keyPart}",
        };
    }
}

internal abstract class SqlStream
{
    public abstract SqlStreams          Id { get; }
    public          string              Name => Id.ToString();
    public virtual  int                 MinMajorVersion => 11;       // 2012
    public virtual  bool                NeedsAgent      => false;
    public virtual  TimeSpan            MinInterval     => TimeSpan.Zero;
    // Interval for streams whose every poll is costly to the server.
    public static readonly TimeSpan SlowStreamInterval = TimeSpan.FromMinutes(5);

    protected static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Returns null when the stream can run; otherwise a reason suitable for display.
    /// </summary>
    public virtual string? UnavailableReason(SqlServerInfo info, SqlServerSettings settings)
    {
        // The version check runs before the Agent check, so an old Express server reports the
        // version reason.
        if (info.Major < MinMajorVersion) return $"needs SQL Server {VersionYear(MinMajorVersion)} or later (this server is {info.Version})";
        if (NeedsAgent && info.IsExpress) return "this edition (Express) has no SQL Server Agent";
        return null;
    }

    public static string VersionYear(int major) => major switch
    {
        10 => "2008", 11 => "2012", 12 => "2014", 13 => "2016", 14 => "2017",
        15 => "2019", 16 => "2022", 17 => "2025", _ => "version " + major,
    };

    public abstract string RequiredPermission(SqlServerInfo info);

    public abstract Task<SqlStreamResult> ReadAsync(SqlStreamContext ctx, string? checkpointJson,
                                                    int max, CancellationToken ct);

    /// <summary>
    /// Empty or malformed checkpoint JSON yields null, so the stream restarts as if it had no saved
    /// position instead of failing.
    /// </summary>
    protected static T? ParseCp<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<T>(json, Json); }
        catch (JsonException) { return null; }
    }

    protected static string Ser<T>(T value) => JsonSerializer.Serialize(value, Json);
}

// Only the sanctioned statements: a SELECT (or WITH), or an EXEC of an xp_/sp_ error-log reader. Nothing forbidden may
// follow the statement's start, and no second statement may follow a ';'.
internal static class SqlGuard
{
    /// <summary>
    /// EXEC is only accepted here at the very start and only for these three procedures; anywhere
    /// later it is forbidden.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Allowed = new(@"^\s*(SELECT|WITH|EXEC(UTE)?\s+(master\.)?(dbo\.|sys\.)?(xp_readerrorlog" + "|sp_readerrorlog|xp_enumerrorlogs))\\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Whole-word keywords, so column names merely containing them (e.g. "OFFSET") do not match,
    /// but any bare "SET" or "IF" anywhere in the remainder rejects the query.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Forbidden = new(@"\b(INSERT|UPDATE|DELETE|MERGE|DROP|ALTER"
        + @"|CREATE|TRUNCATE|GRANT|REVOKE|DENY|SHUTDOWN|KILL|RECONFIGURE|xp_cmdshell|sp_configure|sp_executesql|INTO|EXEC|EXECUTE"
        + @"|BACKUP|RESTORE|DBCC|BULK|OPENROWSET|OPENQUERY|OPENDATASOURCE|WAITFOR|USE|SET|DECLARE|BEGIN|WHILE|IF|GOTO|RETURN"
        + @"|PRINT|RAISERROR|THROW|COMMIT|ROLLBACK|SAVE|READTEXT|WRITETEXT|UPDATETEXT|DISABLE|ENABLE|MOVE|REVERT|SETUSER"
        + @"|OPEN|FETCH|CLOSE|DEALLOCATE|EXECUTE_AS|NEXT\s+VALUE)\b" + "|;\\s*\\S",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static bool IsReadOnly(string sql)
    {
        // Empty or whitespace-only text is never treated as read-only.
        if (string.IsNullOrWhiteSpace(sql)) return false;
        var start = Allowed.Match(sql);
        if (!start.Success) return false;
        // Trailing semicolons are stripped first, so "SELECT 1;" passes while "SELECT 1; DROP ..."
        // still hits the ";\s*\S" branch.
        var rest = sql[start.Length..].TrimEnd().TrimEnd(';');
        // Match only at the start, then recheck the whole remainder so that a trailing statement
        // after an allowed prefix is caught.
        return !Forbidden.IsMatch(rest);
    }

    public static void EnsureReadOnly(SqlQuery q)
    {
        if (!IsReadOnly(q.Sql)) throw new InvalidOperationException($"Query '{q.Name}' is not a read-only statement and was not sent.");
    }
}

internal sealed class SqlSourceCheckpoint
{
    /// <summary>
    /// Checkpoint format number, written with every checkpoint.
    /// </summary>
    public int      V        { get; set; } = 1;
    public string   Instance { get; set; } = "";
    // Each stream's position, stored and restored verbatim.
    public Dictionary<string, JsonElement> Streams { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
