using System.Globalization;
using System.Security;

namespace LogTrawler.Sources;

/// <summary>SQL Server or SQL Server Agent error log via xp_readerrorlog, with a sp_readerrorlog
/// fallback when xp_ is not executable for this account. Each call reads the whole log through
/// SQL Server, so on top of idle polling it holds a minimum interval that backs off by the read
/// cost: the slow-stream interval normally, 10 minutes above 3 s, 15 above 10 s, 30 above 30 s.
/// With an error log file that this computer can read and a cursor, the file is read directly
/// instead: only the bytes after the cursor, with no minimum interval.
/// The cursor (<see cref="ErrorLogCheckpoint.T"/>/<see cref="ErrorLogCheckpoint.N"/>) is anchored to
/// the log's own timestamps, which lets us detect when the error log is cycled and still find our place.</summary>
internal sealed partial class ErrorLogStream : SqlStream
{
    internal const string ReadQuery = "ErrorLog.Read";
    internal const string ReadSpQuery = "ErrorLog.ReadSp";

    static readonly TimeSpan SpRetry = TimeSpan.FromHours(24);

    readonly bool _agent;
    bool _useSp;
    long _spSinceTicks;

    const string XpSql = "EXEC master.dbo.xp_readerrorlog @log, @type, NULL, NULL, @start, @end, N'asc'";
    const string SpSql = "EXEC master.sys.sp_readerrorlog @log, @type";

    public ErrorLogStream(bool agent) => _agent = agent;
    public override SqlStreams Id => _agent ? SqlStreams.AgentErrorLog : SqlStreams.ErrorLog;
    public override bool NeedsAgent => _agent;
    /// <summary>
    /// Reading the file costs only the new bytes, so there is no minimum interval.
    /// </summary>
    public override TimeSpan MinInterval => _fileMode ? TimeSpan.Zero : _xpInterval;

    /// <summary>The wait before the next xp_ read, by how long the last one took: the slow-stream
    /// interval normally, 10 minutes above 3 s, 15 above 10 s, 30 above 30 s.</summary>
    internal static TimeSpan XpIntervalFor(TimeSpan took) => took.TotalSeconds switch
    {
        >= 30 => TimeSpan.FromMinutes(30),
        >= 10 => TimeSpan.FromMinutes(15),
        >= 3 => TimeSpan.FromMinutes(10),
        _ => SlowStreamInterval
    };

    /// <summary>
    /// From major version 16 the permission is VIEW ANY ERROR LOG. Before that it is EXECUTE on
    /// xp_readerrorlog.
    /// </summary>
    public override string RequiredPermission(SqlServerInfo info) => info.Major < 16
        ? "EXECUTE on master.sys.xp_readerrorlog (sysadmin or an explicit grant); the fallback sp_readerrorlog needs VIEW SERVER STATE or securityadmin"
        : "VIEW ANY ERROR LOG (or sysadmin) for xp_readerrorlog; the fallback sp_readerrorlog needs VIEW ANY ERROR LOG, VIEW SERVER STATE or securityadmin";

    public override async Task<SqlStreamResult> ReadAsync(SqlStreamContext ctx, string? checkpointJson, int max, CancellationToken ct)
    {
        var cp = ParseCp<ErrorLogCheckpoint>(checkpointJson);
        // After a restart, the sp_readerrorlog choice and its start time come back from the
        // cursor, so the 24 h retry window keeps counting from the first switch.
        if (cp?.Sp is { } curSp && !_useSp) { _useSp = true; _spSinceTicks = curSp; }
        // A sp_readerrorlog choice is dropped after 24 h so that xp_readerrorlog gets tried again.
        if (_useSp && ctx.NowUtc.Ticks - _spSinceTicks >= SpRetry.Ticks) _useSp = false; // the instance may have moved to 2022
        // The cursor time is the server's local time, as the log stores it.
        var start = cp is not null ? new DateTime(cp.T, DateTimeKind.Unspecified) : ctx.SinceLocalOrMin();
        // SQL Server keeps archive numbers 0 to 99. A negative setting means no archives.
        int archives = Math.Clamp(ctx.Settings.MaxErrorLogArchives, 0, 99);
        string? note = null;

        bool cycledFile = false;
        // The enum snapshot belongs to this read only. A result returned early must not reuse an
        // old one.
        _enumNow = null;
        if (cp is { H: not null })
        {
            // file mode: only the bytes after the cursor
            var file = ErrorLogTail.ResolveFile(ctx.Settings, ctx.Info, _agent);
            // With no readable file this read is done through xp_readerrorlog.
            if (file is null)
                _fileMode = false;
            else if (ctx.NowUtc >= _fileRetryAt)
            {
                try
                {
                    var f = cp.F;
                    // The file read is synchronous, so it runs on the thread pool. WaitAsync lets
                    // cancellation return without waiting for it.
                    var tail = await Task.Run(() => ErrorLogTail.Read(file, f, cp, _agent, Math.Max(1, max)), ct).WaitAsync(ct);
                    if (!tail.Cycled)
                    {
                        _fileMode = true;
                        _notFoundInARow = 0;
                        return FromFile(ctx, cp, tail, file);
                    }
                    // the log was cycled: fall through, the rest of the cycle is xp_.
                    cycledFile = true;
                    _notFoundInARow = tail.NotFound ? _notFoundInARow + 1 : 0;
                    // The file is set aside for an hour only after two cycled reads in a row
                    // missed the cursor.
                    if (_notFoundInARow >= 2)
                    {
                        _fileRetryAt = ctx.NowUtc + FileRetry;
                        note = $"{file} does not contain the latest entries SQL Server reports (an old file, or the log is written elsewhere), so xp_readerrorlog is used; the file is tried again in an hour.";
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException or NotSupportedException or ArgumentException)
                {
                    _fileMode = false;                                  // xp_ from here; try again in an hour
                    _fileRetryAt = ctx.NowUtc + FileRetry;
                    note = $"Cannot read {file} ({e.GetType().Name}: {e.Message}), so xp_readerrorlog is used and SQL Server reads the whole log each time; the file is tried again in an hour.";
                }
            }

            // xp_enumerrorlogs is the cheap poll that decides whether
            // xp_readerrorlog runs at all
            _fileMode = false;
            // After a cycle is seen in the file, the size/date shortcut is skipped and the log is
            // read.
            if (!_enumUnavailable && !cycledFile && await EnumAsync(ctx, ct) is { } current)
            {
                // Same size and date as the last full read means nothing new. No rows and no
                // cursor are returned.
                if (cp.Es == current.Size && cp.Ed == current.Date)
                    return new(new List<LogRecord>(), null, false,
                        Join(note, "Unchanged since the last read (xp_enumerrorlogs), so the log was not read."));
                _enumNow = current;
            }
        }

        List<ErrRow> candidates = new();
        string? gap = null;
        if (cp is not { H: not null })
        {
            // the first read: everything retained, oldest archive first
            if (cp is null)
                for (int k = archives; k >= 1; k--)
                    if (await ReadLogAsync(ctx, k, start, ct) is { } a)
                        candidates.AddRange(a);
            candidates.AddRange(await ReadLogAsync(ctx, 0, start, ct) ?? []);
        }
        else
        {
            // the cursor is looked for in the current log first, then in the archives
            var log0 = await ReadLogAsync(ctx, 0, start, ct) ?? [];
            int at = Find(log0, cp);
            if (at >= 0)
            {
                // The cursor row itself was already collected.
                candidates.AddRange(log0.Skip(at + 1));
            }
            else
            {
                List<ErrRow> chain = new();
                // (log index → rows) merged into chain after walking
                SortedDictionary<int, List<ErrRow>> seen = new();
                int found = 0, foundIdx = -1;
                for (int k = 1; k <= archives; k++)
                {
                    var arch = await ReadLogAsync(ctx, k, start, ct);
                    if (arch is null) break;                      // out of range (SQL Server tops out at 99)
                    seen[k] = arch;
                    // The walk stops at the first archive holding the cursor. Every newer archive
                    // is already in seen.
                    if ((foundIdx = Find(arch, cp)) >= 0) { found = k; break; }
                }
                if (found > 0)
                {
                    // Order: the rest of the found archive, then the newer archives down to 1,
                    // then the current log (added below).
                    chain.AddRange(seen[found].Skip(foundIdx + 1));
                    for (int k = found - 1; k >= 1; k--)
                        chain.AddRange(seen[k]);
                }
                else
                {
                    // cycled past retention: entries written in between are gone for good
                    gap = $"The {(_agent ? "SQL Server Agent" : "SQL Server")} error log was cycled and the last collected entry ({new DateTime(cp.T):yyyy-MM-dd HH:mm:ss.fff}) is no longer in any retained log. " +
                          "Entries written between then and the oldest retained log are lost. Collection continues with everything still retained.";
                    // Highest index first, which means oldest first.
                    foreach (var kv in seen.Reverse())
                        chain.AddRange(kv.Value);
                }
                chain.AddRange(log0);
                candidates = chain;
            }
        }

        // xp_ dominates server CPU on busy instances. adapt the poll interval to how long
        // the scan above took, and say how to stop it
        _xpInterval = XpIntervalFor(_log0Took);
        note = Join(note, $"Read with {(_useSp ? "sp_readerrorlog" : "xp_readerrorlog")} in {_log0Took.TotalSeconds:0.0} s " +
                          $"(SQL Server reads the whole log each time); the next read waits {(int)_xpInterval.TotalMinutes} minutes." +
                          (ErrorLogTail.ResolveFile(ctx.Settings, ctx.Info, _agent) is not null ? "" : ctx.Settings.ReadErrorLogFile ? " Set the error log folder (a share this computer can read) to read only the new lines instead." : ""));
        var statedNow = _enumNow;
        _enumNow = null;

        List<LogRecord> rows = new();
        SqlErrCarry? carry = cp?.Carry;
        ErrRow? last = null;
        if (gap is not null)
            rows.Add(ctx.Record(Name, ctx.Info.ToUtc(new DateTime(cp!.T)).AddMilliseconds(1),
                                LogSeverity.Error, gap, gap, $"gap|{cp.T}|{cp.H}", null, null));
        // A gap row takes one slot: with max = 100 there is room for 99 entries. With max = 1 one
        // entry is still taken, so two records go out.
        int take = Math.Max(1, max - rows.Count); // keep room for the gap row
        bool more = candidates.Count > take;
        foreach (var row in candidates.Take(take))
        {
            rows.Add(ToRecord(ctx, row, ref carry));
            last = row;
        }
        // when sp_readerrorlog was first used; kept for 24 h so xp_ is not retried on every read
        long? keepSp = _useSp ? _spSinceTicks : null;
        // only a fully read log is done: an xp_enumerrorlogs cursor that moved past a batch would
        // miss its unread rows
        long? noted = more ? null : statedNow?.Size;
        string? notedDate = more ? null : statedNow?.Date;
        string? cur = null;
        if (last is not null)
            cur = Ser(new ErrorLogCheckpoint { T = last.Time.Ticks, N = last.Ord, H = last.Hash, Carry = carry, Sp = keepSp,
                                               Es = noted, Ed = notedDate });
        else if (cp is null || gap != null) // first read or lost log: start fresh cursor from now
            cur = Ser(new ErrorLogCheckpoint { T = ctx.Info.ServerNow.Ticks, Sp = keepSp });
        else if (keepSp != cp.Sp || noted != cp.Es || notedDate != cp.Ed || cp.F != null)
            cur = Ser(new ErrorLogCheckpoint { T = cp.T, N = cp.N, H = cp.H, Carry = cp.Carry, Sp = keepSp,
                                               Es = noted, Ed = notedDate }); // the log was read through xp_: the file cursor is dropped
        return new(rows, cur, more, note);
    }

    /// <summary>Joins two notes with a space, skipping empty ones.</summary>
    static string? Join(string? a, string? b) => string.IsNullOrEmpty(a) ? b : string.IsNullOrEmpty(b) ? a : a + " " + b;

    /// <summary>xp_enumerrorlogs: one row per log archive, 0 = current, with the file size and
    /// the date. Archive # 0 is picked by its number.</summary>
    const string EnumSql = "EXEC master.dbo.xp_enumerrorlogs @type";
    internal const string EnumQuery = "ErrorLog.Enum";
    /// <summary>True once the read is the file rather than xp_readerrorlog.</summary>
    bool _fileMode;
    /// <summary>xp_enumerrorlogs is not usable for this account: xp_ is always read instead.</summary>
    bool _enumUnavailable;

    int _notFoundInARow;

    static readonly TimeSpan FileRetry = TimeSpan.FromHours(1);
    DateTime _fileRetryAt = DateTime.MinValue;

    /// <summary>The current log's size and date, or null when xp_enumerrorlogs cannot be used,
    /// which is judged once and not asked for again.</summary>
    async Task<(long Size, string Date)?> EnumAsync(SqlStreamContext ctx, CancellationToken ct)
    {
        try
        {
            var r = (await ctx.QueryAsync(new SqlQuery(EnumQuery, EnumSql, SqlQuery.P(("type", _agent ? 2 : 1)), 0), ct))
                    .FirstOrDefault(r => r.Long("Archive #") == 0);
            // If archive 0 is missing or has no size, xp_enumerrorlogs counts as unusable and is
            // never asked again.
            if (r?.Long("Log File Size (Byte)") is { } s)
                return (s, r.Str("Date") ?? "");
            _enumUnavailable = true;
            return null;
        }
        catch (SourceException e) when (e.Kind is SourceErrorKind.AccessDenied or SourceErrorKind.NotFound or SourceErrorKind.Other)
        {
            _enumUnavailable = true;
            return null;
        }
    }
    (long Size, string Date)? _enumNow;
    TimeSpan _log0Took;
    /// <summary>The wait before the next xp_readerrorlog, set from how long the last read took.</summary>
    TimeSpan _xpInterval = SlowStreamInterval;

    /// <summary>The position of the cursor's row in <paramref name="rows"/>, or -1.</summary>
    internal static int Find(IReadOnlyList<ErrRow> rows, ErrorLogCheckpoint cp)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Rows are in ascending time, so once a row is later than the cursor the cursor cannot
            // appear further on.
            if (row.Time.Ticks > cp.T) break;
            // A row matches on time, ordinal and any one of its three hashes, so a cursor saved
            // with any hash form is still found.
            if (row.Time.Ticks == cp.T && row.Ord == cp.N
                && (row.Hash == cp.H || row.LegacyHash == cp.H || row.RawHash == cp.H))
                return i;
        }
        return -1;
    }

    internal static ErrRow MakeRow(DateTime time, string proc, string text, int level, int ord, bool agent)
    {
        // Agent rows hash with the level and server rows with the process, so equal text from
        // different sources gives different hashes.
        string head = (agent ? level.ToString(CultureInfo.InvariantCulture) : proc) + "|";
        var tail = text.TrimEnd('\r', '\n');
        // The last hash is null when the text had no trailing CR or LF to trim.
        return new(time, proc, tail, level, LogNormalizer.ShortHash(head + tail), ord,
                   LogNormalizer.ShortHash(head + tail + "\r\n"), tail.Length == text.Length ? null : LogNormalizer.ShortHash(head + text));
    }

    LogRecord ToRecord(SqlStreamContext ctx, ErrRow row, ref SqlErrCarry? carry)
    {
        LogSeverity s;
        long? id;
        string message;
        string? proc;
        if (_agent)
        {
            s = SqlLogParsing.AgentLevelFromCode(row.Level);
            (id, message) = SqlLogParsing.SplitAgentId(row.Text);
            proc = null;
        }
        else
        {
            var info = SqlLogParsing.Interpret(row.Time, row.Proc, row.Text, carry);
            carry = info.Carry;
            (s, id, message) = (info.Level, info.EventId, row.Text.TrimEnd());
            proc = string.IsNullOrWhiteSpace(row.Proc) ? null : row.Proc;
        }
        // The full line uses invariant formatting, so it reads the same under any culture.
        var everything = $"{row.Time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {row.Proc} {row.Text}".TrimEnd();
        return ctx.Record(Name, ctx.Info.ToUtc(row.Time), s, message, everything,
                          $"{row.Time.Ticks}.{row.Ord}.{row.Hash}", proc, id);
    }

    /// <summary>Turns the rows read from the file into records, with a cursor that carries the
    /// file position.</summary>
    SqlStreamResult FromFile(SqlStreamContext ctx, ErrorLogCheckpoint cp, ErrorLogTailRead tail, string file)
    {
        List<LogRecord> rows = new();
        var carry = cp.Carry;
        ErrRow? last = null;
        foreach (var r in tail.Rows)
        {
            rows.Add(ToRecord(ctx, r, ref carry));
            last = r;
        }
        string? cur = null;
        // The file position rides on the last row's cursor, so the next read starts after it.
        if (last is not null) cur = Ser(new ErrorLogCheckpoint { T = last.Time.Ticks, N = last.Ord, H = last.Hash, Carry = carry, Sp = cp.Sp, F = tail.State });
        else if (tail.State is { } s && (cp.F is null || cp.F.Off != s.Off || cp.F.Uid != s.Uid)) cur = Ser(cp.With(s, cp.Es, cp.Ed));
        return new(rows, cur, tail.More, $"Reading only the new lines of {file}.");
    }
}

/// <summary>Where the error log file was read up to.</summary>
internal sealed class ErrorLogFileState
{
    public long Off { get; set; }
    public long Len { get; set; }
    public long Last { get; set; }
    public string Uid { get; set; } = "";
}

internal sealed record ErrorLogTailRead(List<ErrRow> Rows, ErrorLogFileState? State, bool More, bool Cycled = false, bool NotFound = false);
