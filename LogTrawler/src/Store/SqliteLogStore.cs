/*
 * Stores log records in one SQLite file per UTC day and answers searches, value lists, size info,
 * retention and exports over those files. AppendAsync groups records by day, creates the schema
 * (and optionally a trigram index) in a file that lacks the logs table, and inserts with INSERT OR
 * IGNORE, so a repeated source and key pair is stored once. Reads list the day files newest first
 * for a range through DayFiles, then build a parameterized WHERE per file in Where; Rows pages
 * across files. Appends and retention in this instance take _writeLock in turn, and every call
 * opens unpooled connections and closes them before returning.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using LogTrawler.Sources;
using Microsoft.Data.Sqlite;
using Serilog;

namespace LogTrawler.Store;

/// <summary>
/// The store: one SQLite database per UTC day, named logs-yyyy-MM-dd.db, in WAL mode so the window
/// can read while the service writes. Each connection is opened for one call and closed after it.
/// </summary>
public sealed class SqliteLogStore : ILogStore
{
    /// <summary>
    /// DayPath writes names with this format and DayFiles parses them back; a file whose name does
    /// not match is never read or deleted.
    /// </summary>
    private const string DayFormat = "yyyy-MM-dd";
    /// <summary>Fixed width, so the text sorts as the time does.</summary>
    private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    /// <summary>
    /// The UNIQUE pair is what lets INSERT OR IGNORE drop repeats; the time index serves the range
    /// filters and the newest-first ordering.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS logs (
            id INTEGER PRIMARY KEY,
            time_utc TEXT NOT NULL,
            source_id TEXT NOT NULL,
            host TEXT NOT NULL,
            level INTEGER NOT NULL,
            channel TEXT,
            event_id INTEGER,
            provider TEXT,
            message TEXT NOT NULL,
            raw_text TEXT NOT NULL,
            file_path TEXT,
            file_offset INTEGER,
            rec_key TEXT NOT NULL,
            UNIQUE (source_id, rec_key));
        CREATE INDEX IF NOT EXISTS ix_logs_time ON logs (time_utc);
        """;

    /// <summary>
    /// Trigrams index every run of three characters, so a word is found inside a longer word just
    /// as the plain LIKE finds it. The index only narrows the rows; the LIKE still decides.
    /// </summary>
    private const string FullTextSchema = """
        CREATE VIRTUAL TABLE logs_fts USING fts5(message, content='logs', content_rowid='id', tokenize='trigram');
        CREATE TRIGGER logs_fts_insert AFTER INSERT ON logs BEGIN
            INSERT INTO logs_fts (rowid, message) VALUES (new.id, new.message);
        END;
        """;

    /// <summary>
    /// Map reads by position, so its ordinals 0 to 12 must follow this order; inserts pass NULL for
    /// id so SQLite assigns it.
    /// </summary>
    private const string Columns =
        "id, time_utc, source_id, host, level, channel, event_id, provider, message, raw_text, file_path, file_offset, rec_key";

    private readonly string _folder;
    /// <summary>
    /// Only files this instance creates get the index; an existing file keeps the tables it has,
    /// and Tables checks for logs_fts on each file.
    /// </summary>
    private readonly bool _fullTextSearch;
    // Appends and retention from this process take turns; another process waits on SQLite's lock.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// Initializes the native SQLite provider once, before any connection of this type opens.
    /// </summary>
    static SqliteLogStore() => SQLitePCL.Batteries_V2.Init();

    public SqliteLogStore(string folder, bool fullTextSearch, bool canWrite)
    {
        _folder = folder;
        _fullTextSearch = fullTextSearch;
        // When false, AppendAsync and ApplyRetentionAsync throw through EnsureWritable.
        CanWrite = canWrite;
    }

    public bool CanWrite { get; }

    public async Task<int> AppendAsync(IReadOnlyList<LogRecord> records, CancellationToken ct = default)
    {
        EnsureWritable();
        await _writeLock.WaitAsync(ct);
        try
        {
            return await Task.Run(() =>
            {
                Directory.CreateDirectory(_folder);
                var added = 0;
                // Local times are converted before grouping: 01:30 local at UTC+2 is 23:30 UTC and
                // lands in the previous day's file.
                foreach (var day in records.GroupBy(r => Utc(r.TimeUtc).Date))
                {
                    // Each day commits on its own, so a cancellation between days keeps the days
                    // already written.
                    ct.ThrowIfCancellationRequested();
                    using var conn = Open(DayPath(day.Key), write: true);
                    // A file that does not exist yet is created by the ReadWriteCreate open and
                    // has no tables.
                    if (!Tables(conn).Logs)
                    {
                        // journal_mode stays with the file; it cannot change inside a transaction.
                        Execute(conn, "PRAGMA journal_mode=WAL;");
                        using var create = conn.BeginTransaction();
                        // The tables, index and trigger are created in one transaction, so a
                        // failure leaves none of them.
                        Execute(conn, _fullTextSearch ? Schema + FullTextSchema : Schema, create);
                        create.Commit();
                    }

                    using var tx = conn.BeginTransaction();
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = $"INSERT OR IGNORE INTO logs ({Columns}) VALUES (NULL, @time, @source, @host, @level, @channel, @eventId, @provider, @message, @raw, @file, @offset, @key)";
                    foreach (var r in day)
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@time", Stamp(r.TimeUtc));
                        cmd.Parameters.AddWithValue("@source", r.SourceId ?? "");
                        cmd.Parameters.AddWithValue("@host", r.Host ?? "");
                        cmd.Parameters.AddWithValue("@level", (int)r.Level);
                        cmd.Parameters.AddWithValue("@channel", (object?)r.Channel ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@eventId", (object?)r.EventId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@provider", (object?)r.Provider ?? DBNull.Value);
                        // The trigger indexes the stored message, so the trigram index sees the
                        // truncated text.
                        cmd.Parameters.AddWithValue("@message", LogNormalizer.Truncate(r.Message, RecordLimits.MaxMessageChars));
                        cmd.Parameters.AddWithValue("@raw", LogNormalizer.Truncate(r.RawText, RecordLimits.MaxRawChars));
                        cmd.Parameters.AddWithValue("@file", (object?)r.FilePath ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@offset", (object?)r.Offset ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@key", r.Key ?? "");
                        // A record already there is ignored, and counts nothing.
                        added += cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
                // Only rows actually inserted count; a batch made only of repeats returns 0.
                return added;
            }, ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public Task<LogPage> SearchAsync(LogFilter filter, CancellationToken ct = default) => Task.Run(() =>
    {
        // Take 50, Skip 100: Rows returns up to 51 matches after the first 100; if 51 come back,
        // HasMore is true and the page keeps 50.
        var take = Math.Max(0, filter.Take);
        // One more than the page, to know whether there is a next one.
        var rows = Rows(filter, Math.Max(0, filter.Skip), take + 1L, ct).ToList();
        return new LogPage { Records = rows.Take(take).ToList(), HasMore = rows.Count > take };
    }, ct);

    public Task<StoreValues> GetValuesAsync(DateTime? fromUtc, DateTime? toUtc, CancellationToken ct = default) => Task.Run(() =>
    {
        // Only the time range filters the values; level, text, sources and hidden rules play no
        // part here.
        var range = new LogFilter { FromUtc = fromUtc, ToUtc = toUtc };
        var sources = new HashSet<string>(StringComparer.Ordinal);
        // Providers merge across case, and the spelling met first is the one kept; source ids stay
        // apart when they differ only in case.
        var providers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in DayFiles(fromUtc, toUtc))
        {
            ct.ThrowIfCancellationRequested();
            using var conn = Open(path, write: false);
            if (!Tables(conn).Logs) continue;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT source_id, provider FROM logs" + Where(range, false, cmd);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                sources.Add(r.GetString(0));
                if (!r.IsDBNull(1)) providers.Add(r.GetString(1));
            }
        }
        return new StoreValues
        {
            SourceIds = sources.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList(),
            Providers = providers.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList()
        };
    }, ct);

    public Task<StoreInfo> GetInfoAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var info = new StoreInfo { Folder = _folder };
        foreach (var path in DayFiles(null, null))
        {
            ct.ThrowIfCancellationRequested();
            // A file counts even without the logs table; Bytes covers the main file only, not its
            // -wal or -shm.
            info.DayFiles++;
            info.Bytes += new FileInfo(path).Length;
            using var conn = Open(path, write: false);
            if (!Tables(conn).Logs) continue;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*), MIN(time_utc), MAX(time_utc) FROM logs";
            using var r = cmd.ExecuteReader();
            // An empty table is skipped, because its MIN and MAX would be NULL.
            if (!r.Read() || r.GetInt64(0) == 0) continue;
            info.Records += r.GetInt64(0);
            var oldest = ParseStamp(r.GetString(1));
            var newest = ParseStamp(r.GetString(2));
            if (info.OldestUtc is null || oldest < info.OldestUtc) info.OldestUtc = oldest;
            if (info.NewestUtc is null || newest > info.NewestUtc) info.NewestUtc = newest;
        }
        return info;
    }, ct);

    public async Task<int> ApplyRetentionAsync(int keepDays, DateTime nowUtc, CancellationToken ct = default)
    {
        EnsureWritable();
        // The same cut-off SourceCollector applies to new records: whole days, at least one kept.
        var cutoff = nowUtc.Date.AddDays(-Math.Max(1, keepDays));
        await _writeLock.WaitAsync(ct);
        try
        {
            var deleted = 0;
            // The upper bound is inclusive by date, so the day before the cut-off and every older
            // day are swept.
            foreach (var path in DayFiles(null, cutoff.AddDays(-1)))
            {
                try
                {
                    // The -wal and -shm deletes do not fail when those files are absent; deleted
                    // counts day files, not records.
                    File.Delete(path);
                    File.Delete(path + "-wal");
                    File.Delete(path + "-shm");
                    deleted++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file still open elsewhere is tried again at the next sweep.
                    Log.Warning("Could not delete {File}: {Error}", path, ex.Message);
                }
            }
            return deleted;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public Task<int> ExportZipAsync(string zipPath, DateTime? fromUtc, DateTime? toUtc, CancellationToken ct = default) => Task.Run(() =>
    {
        // A unique folder per export, removed in the finally block; an IOException there leaves it
        // behind without failing the export.
        var temp = Path.Combine(Path.GetTempPath(), "LogTrawler-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var count = 0;
            // FileMode.Create replaces a zip already at that path.
            using var zip = new ZipArchive(new FileStream(zipPath, FileMode.Create), ZipArchiveMode.Create);
            foreach (var path in DayFiles(fromUtc, toUtc))
            {
                ct.ThrowIfCancellationRequested();
                // VACUUM INTO copies inside one read transaction, so the copy is consistent even
                // while the service is writing the day.
                var copy = Path.Combine(temp, Path.GetFileName(path));
                using (var conn = Open(path, write: false))
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "VACUUM INTO @copy";
                    cmd.Parameters.AddWithValue("@copy", copy);
                    cmd.ExecuteNonQuery();
                }
                using (var entry = zip.CreateEntry(Path.GetFileName(path)).Open())
                using (var source = File.OpenRead(copy))
                    source.CopyTo(entry);
                // Each copy is removed once zipped, so the temp folder holds at most one day at a
                // time.
                File.Delete(copy);
                count++;
            }
            return count;
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }
    }, ct);

    public Task<long> ExportCsvAsync(LogFilter filter, string csvPath, long maxRows, CancellationToken ct = default) => Task.Run(() =>
    {
        var written = 0L;
        // With a byte order mark, so Excel reads the text as UTF-8, and CRLF line ends on every system.
        using var w = new StreamWriter(csvPath, false, new UTF8Encoding(true)) { NewLine = "\r\n" };
        // Level is written as its enum name and time to the millisecond; only text fields are
        // quoted.
        w.WriteLine("time (UTC),level,source,host,provider,channel,event id,message");
        // maxRows of 0 or below writes only the header, because Rows stops before opening any
        // file.
        foreach (var r in Rows(filter, 0, maxRows, ct))
        {
            w.WriteLine(string.Join(",",
                r.TimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), r.Level.ToString(), Csv(r.SourceId),
                Csv(r.Host), Csv(r.Provider), Csv(r.Channel), r.EventId?.ToString(CultureInfo.InvariantCulture) ?? "", Csv(r.Message)));
            written++;
        }
        return written;
    }, ct);

    /// <summary>
    /// Only the lock is held between calls; connections never outlive the call that opened them.
    /// </summary>
    public void Dispose() => _writeLock.Dispose();

    /// <summary>
    /// The matching records, newest first, from the newest day file down. Skip is carried from
    /// file to file, so paging reads no more rows than the page needs.
    /// </summary>
    private IEnumerable<LogRecord> Rows(LogFilter filter, long skip, long limit, CancellationToken ct)
    {
        // Example: skip 120, limit 51, and the newest file matches 80; it returns nothing, the
        // count takes skip down to 40, and the next file starts at OFFSET 40.
        foreach (var path in DayFiles(filter.FromUtc, filter.ToUtc))
        {
            // Checked before each file, so once the page is full no further file is opened.
            if (limit <= 0) yield break;
            ct.ThrowIfCancellationRequested();
            using var conn = Open(path, write: false);
            // Whether the trigram filter is used is decided per file, since files can differ.
            var (logs, fullText) = Tables(conn);
            if (!logs) continue;
            using var cmd = conn.CreateCommand();
            var where = Where(filter, fullText, cmd);
            // id breaks ties between equal times, keeping the order stable from page to page.
            cmd.CommandText = $"SELECT {Columns} FROM logs{where} ORDER BY time_utc DESC, id DESC LIMIT @limit OFFSET @skip";
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@skip", skip);
            var read = 0;
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    read++;
                    limit--;
                    yield return Map(r);
                }
            }
            // Rows came back, so this file used up the offset; a file with no matches and skip 0
            // simply moves on.
            if (read > 0 || skip == 0)
            {
                skip = 0;
                continue;
            }
            // The whole file was skipped: only its count is taken off.
            cmd.Parameters.RemoveAt("@limit");
            cmd.Parameters.RemoveAt("@skip");
            cmd.CommandText = "SELECT COUNT(*) FROM logs" + where;
            skip -= Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The filter as a WHERE clause, its values added to the command as parameters.</summary>
    private static string Where(LogFilter f, bool fullText, SqliteCommand cmd)
    {
        var parts = new List<string>();
        if (f.FromUtc is { } from)
        {
            // The fixed-width stamps let text comparison act as time comparison.
            parts.Add("time_utc >= @from");
            cmd.Parameters.AddWithValue("@from", Stamp(from));
        }
        if (f.ToUtc is { } to)
        {
            parts.Add("time_utc <= @to");
            cmd.Parameters.AddWithValue("@to", Stamp(to));
        }
        // Unknown means no level filter.
        if (f.MinLevel != LogSeverity.Unknown)
        {
            parts.Add("level >= @level");
            cmd.Parameters.AddWithValue("@level", (int)f.MinLevel);
        }

        // Every word must appear somewhere in the message, in any case.
        var words = (f.Text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Wildcards in a word are escaped to match literally: 50%_done becomes %50\%\_done%.
        for (var i = 0; i < words.Length; i++)
        {
            parts.Add($@"message LIKE @t{i} ESCAPE '\'");
            cmd.Parameters.AddWithValue($"@t{i}", "%" + words[i].Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%");
        }
        // Trigrams need three characters, so shorter words are left to the LIKE alone.
        var indexed = words.Where(w => w.Count(c => !char.IsLowSurrogate(c)) >= 3).ToList();
        if (fullText && indexed.Count > 0)
        {
            // Each word is quoted as an FTS5 phrase with inner quotes doubled, say"x becomes
            // "say""x", and FTS5 requires every space-separated phrase to match.
            parts.Add("id IN (SELECT rowid FROM logs_fts WHERE logs_fts MATCH @match)");
            cmd.Parameters.AddWithValue("@match", string.Join(" ", indexed.Select(w => "\"" + w.Replace("\"", "\"\"") + "\"")));
        }

        In(parts, cmd, "source_id", "@s", f.SourceIds);
        // Providers compare without case, matching how GetValuesAsync merges them; source ids
        // compare exactly.
        In(parts, cmd, "provider COLLATE NOCASE", "@p", f.Providers);
        // A rule that is not safe would hide almost everything, so it is not applied (as in Clean).
        var hidden = (f.HiddenRules ?? []).Where(HiddenMessages.IsSafe).ToList();
        for (var i = 0; i < hidden.Count; i++)
        {
            parts.Add($@"message NOT LIKE @h{i} ESCAPE '\'");
            // The pattern comes from HiddenMessages.ToLikePattern and is matched with the same
            // backslash escape as the text words.
            cmd.Parameters.AddWithValue($"@h{i}", HiddenMessages.ToLikePattern(hidden[i]));
        }
        // An empty filter yields no WHERE, so callers can append it unconditionally.
        return parts.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parts);
    }

    private static void In(List<string> parts, SqliteCommand cmd, string column, string prefix, List<string>? values)
    {
        if (values is not { Count: > 0 }) return;
        // ToList forces the Select, which is where the parameters @s0, @s1 and so on get added.
        var names = values.Select((v, i) =>
        {
            cmd.Parameters.AddWithValue(prefix + i, v);
            return prefix + i;
        }).ToList();
        parts.Add($"{column} IN ({string.Join(", ", names)})");
    }

    /// <summary>
    /// A NULL channel, provider or file path comes back as null despite the non-null types.
    /// </summary>
    private static LogRecord Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        TimeUtc = ParseStamp(r.GetString(1)),
        SourceId = r.GetString(2),
        Host = r.GetString(3),
        Level = (LogSeverity)r.GetInt32(4),
        Channel = r.IsDBNull(5) ? null! : r.GetString(5),
        EventId = r.IsDBNull(6) ? null : r.GetInt64(6),
        Provider = r.IsDBNull(7) ? null! : r.GetString(7),
        Message = r.GetString(8),
        RawText = r.GetString(9),
        FilePath = r.IsDBNull(10) ? null! : r.GetString(10),
        Offset = r.IsDBNull(11) ? null : r.GetInt64(11),
        Key = r.GetString(12)
    };

    /// <summary>The day files whose day lies in the range, newest first.</summary>
    private List<string> DayFiles(DateTime? fromUtc, DateTime? toUtc)
    {
        // A missing folder gives an empty list, so reads and retention on a fresh store do
        // nothing.
        if (!Directory.Exists(_folder)) return [];
        var days = new List<(DateTime Day, string Path)>();
        foreach (var path in Directory.GetFiles(_folder, "logs-*.db"))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // A file such as logs-old.db is skipped because its name does not parse as a day.
            if (!DateTime.TryParseExact(name.Substring("logs-".Length), DayFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                continue;
            // Bounds compare by date only, so a day counts if any part of it is in range; Where
            // then filters the exact times.
            if (fromUtc is { } from && day < Utc(from).Date) continue;
            if (toUtc is { } to && day > Utc(to).Date) continue;
            days.Add((day, path));
        }
        // Newest first is the order Rows and its skip carrying depend on.
        return days.OrderByDescending(d => d.Day).Select(d => d.Path).ToList();
    }

    private string DayPath(DateTime day) =>
        Path.Combine(_folder, "logs-" + day.ToString(DayFormat, CultureInfo.InvariantCulture) + ".db");

    private static SqliteConnection Open(string path, bool write)
    {
        // No pooling: a closed connection really closes its file, so retention can delete it.
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = write ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Whether the file holds the log table yet (a day file being created may not) and whether it
    /// carries the full-text index.
    /// </summary>
    private static (bool Logs, bool FullText) Tables(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // One query reports both tables, so a file created without the index reads as logs only.
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE name IN ('logs', 'logs_fts')";
        var names = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) names.Add(r.GetString(0));
        return (names.Contains("logs"), names.Contains("logs_fts"));
    }

    private static void Execute(SqliteConnection conn, string sql, SqliteTransaction? tx = null)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private void EnsureWritable()
    {
        if (!CanWrite) throw new InvalidOperationException("The store is open read-only.");
    }

    /// <summary>A time with no kind is taken as UTC already.</summary>
    private static DateTime Utc(DateTime t) => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t;

    /// <summary>
    /// 21:30 UTC becomes 2024-style text ending in T21:30:00.0000000Z, always the same width.
    /// </summary>
    private static string Stamp(DateTime t) => Utc(t).ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Stamps are read back as UTC, with Kind set to Utc.
    /// </summary>
    private static DateTime ParseStamp(string s) =>
        DateTime.ParseExact(s, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static string Csv(string? value)
    {
        value ??= "";
        // Quoting only when needed: a,"b becomes "a,""b", and plain text is written as it is.
        return value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
