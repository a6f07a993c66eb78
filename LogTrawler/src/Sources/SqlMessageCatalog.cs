using System.Text.Json;
using System.Text.Json.Serialization;

namespace LogTrawler.Sources;

/// <summary>SQL Server's own message catalogue (sys.messages), one snapshot per server version.</summary>
///
/// <remarks>
/// Only <c>language_id = 1033</c> (English) ships, so the locale of the box that wrote a log
/// never matters for these numbers: an <c>ERRORLOG</c> line is English text on every server.
///
/// Snapshots live in <c>SqlMessages\&lt;version&gt;.json</c> under the state folder — folded
/// build, e.g. <c>13.2170.2</c>, that IS the file name — and stay valid until they are a month
/// old, after which the next connection replaces them. <c>hosts.json</c> maps each server's
/// host name to the version last seen on it, so a log can be explained without contacting the
/// server it came from, which is often the one that is down.
/// </remarks>
public sealed class SqlMessageCatalog
{
    /// <summary>How long a snapshot is used before the next connection replaces it.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    /// <summary>
    /// Providers whose numbers are official error numbers — text that is literally a number —
    /// and therefore explainable. Everything else carries ids that are not error numbers:
    /// process ids, SPIDs, increment counters.
    /// </summary>
    public static readonly ISet<string> MessageNumberProviders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "ErrorLog", "SqlErrorLog", "AgentJobHistory", "SystemHealth", "AlwaysOnHealth",
    };

    internal const string QueryName = "Server.Messages";

    internal const string Sql =
        "SELECT message_id, severity, text FROM sys.messages WHERE language_id = 1033";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private static readonly object WriteLock = new();

    private readonly string _folder;
    private readonly Dictionary<string, Dictionary<long, SqlMessage>> _loaded =
        new(StringComparer.OrdinalIgnoreCase);

    private Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _hostsStamp = DateTime.MinValue;

    /// <param name="folder">Override for tests; defaults to the state folder.</param>
    public SqlMessageCatalog(string? folder = null)
        => _folder = folder ?? Path.Combine(AppPaths.StatePath, "SqlMessages");

    /// <summary>The folder the snapshots live in — useful for diagnostics and tests.</summary>
    public string Folder => _folder;

    private string HostsPath => Path.Combine(_folder, "hosts.json");

    /// <summary>The file name is the version, so the folded build doubles as the one in headers.</summary>
    internal string CatalogPath(string version)
    {
        // Only ASCII digits and dots survive, so a version string cannot add a path separator or
        // climb out of the folder. "13.0.2170.2 (X64)" becomes "13.0.2170.264"; a
        // version with no digits at all shares "unknown.json".
        var name = new string(version.Where(c => char.IsAsciiDigit(c) || c == '.').ToArray()).Trim('.');
        return Path.Combine(_folder, (name.Length == 0 ? "unknown" : name) + ".json");
    }

    /// <summary>True when there is no usable snapshot of this version or it is a month old.</summary>
    public bool NeedsFetch(string version, DateTime nowUtc)
    {
        var path = CatalogPath(version);
        // Age is taken from the file's write time, not from FetchedUtc inside it, so a snapshot
        // rewritten by Save counts as fresh from that moment.
        if (!File.Exists(path) || nowUtc - File.GetLastWriteTimeUtc(path) > MaxAge) return true;

        // A snapshot that cannot be read or holds nothing is fetched again rather than trusted.
        var file = ReadJson<CatalogFile>(path);
        return file?.Messages is not { Count: > 0 };
    }

    /// <summary>
    /// Keep this version's snapshot current and remember which host over there has it.
    /// </summary>
    public async Task EnsureAsync(ISqlQueryRunner runner, SqlServerInfo info, string host,
                                  DateTime nowUtc, CancellationToken ct)
    {
        // Without a version there is no file name to keep the snapshot under, and the host is not
        // mapped either.
        if (string.IsNullOrWhiteSpace(info.Version)) return;

        if (NeedsFetch(info.Version, nowUtc))
        {
            var rows = await runner.QueryAsync(new SqlQuery(QueryName, Sql), ct);
            // Rows whose message_id is NULL or unparsable are dropped; a missing severity becomes
            // 0 and missing text becomes an empty string.
            var messages = rows
                .Select(r => r.Long("message_id") is { } id
                    ? new SqlMessage(id, r.Int("severity") ?? 0, r.Str("text") ?? "")
                    : null)
                .Where(m => m is not null)
                .Select(m => m!)
                .ToList();

            // An empty answer is not saved over a good snapshot: a failed probe would
            // otherwise throw away the only copy for an entire month.
            if (messages.Count == 0) return;
            // Save runs only after the rows are in hand, so a query that throws leaves the old
            // snapshot and the host map untouched.
            Save(info.Version, messages, nowUtc);
        }

        // The host is mapped even when no fetch was needed, so a new name for a known server is
        // learned on its first connection.
        MapHost(host, info.Version);
        // The name the caller connected with and the name the server reports can differ. Both are
        // mapped so that a log found under either name resolves.
        if (!string.Equals(host, info.HostName, StringComparison.OrdinalIgnoreCase))
            MapHost(info.HostName, info.Version);
    }

    /// <summary>Write a snapshot. Public for tests and for tooling, not for the hot path.</summary>
    public void Save(string version, IReadOnlyList<SqlMessage> messages, DateTime nowUtc)
    {
        // The lock is static, so every catalogue in the process shares it; two instances aimed at
        // one folder still never write the same temp file at once.
        lock (WriteLock)
            WriteJson(CatalogPath(version),
                new CatalogFile { Version = version, FetchedUtc = nowUtc, Messages = [.. messages] });
    }

    /// <summary>Remember that this host's log was written by <paramref name="version"/>'s server.</summary>
    public void MapHost(string host, string version)
    {
        if (string.IsNullOrWhiteSpace(host)) return;

        lock (WriteLock)
        {
            // A map that exists but cannot be read is left alone rather than replaced by one
            // holding only the new entry.
            HostsFile? map = null;
            if (File.Exists(HostsPath))
            {
                map = ReadJson<HostsFile>(HostsPath);
                // Returning here keeps an unreadable map on disk; the new host stays unmapped
                // until a later call finds the file whole.
                if (map is null) return;
            }

            var hosts = new Dictionary<string, string>(map?.Hosts ?? [], StringComparer.OrdinalIgnoreCase);
            // An unchanged entry leads to no write, so the file's timestamp moves only on a real
            // change and RefreshHosts does not re-read for nothing.
            if (hosts.TryGetValue(host.Trim(), out var known) && known == version) return;

            hosts[host.Trim()] = version;
            WriteJson(HostsPath, new HostsFile { Hosts = hosts });
        }
    }

    /// <remarks>
    /// Write to a temp file, then move it over the old one: a reader never sees a half-written
    /// file, and the old one stays intact if the write fails partway.
    ///
    /// The rename can still be refused for a moment — a virus scanner or a copy-back from
    /// OneDrive holds the file — so it is retried briefly. That is cheap because the write it
    /// follows is tiny.
    /// </remarks>
    private static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // The temp name is fixed per target. Two writers in separate processes could still collide
        // on it; the in-process lock covers only this one.
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
        // 50 attempts 40 ms apart give up after about two seconds. The last failure is rethrown,
        // and the temp file is left behind.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(tmp, path, overwrite: true);
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 50)
            {
                Thread.Sleep(40);
            }
        }
    }

    /// <summary>
    /// Null for "no file" and for one that is unreadable: both mean a live query, which is the
    /// right answer and is allowed to fail.
    ///
    /// The share mode lets this open while a writer is swapping the file in: readers can be
    /// taken by surprise by a replace and must keep working regardless.
    /// </summary>
    private static T? ReadJson<T>(string path) where T : class
    {
        // FileShare.Delete is what lets File.Move replace the file while this stream is still
        // open.
        const FileShare Share = FileShare.Read | FileShare.Write | FileShare.Delete;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, Share);
            return JsonSerializer.Deserialize<T>(fs, Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException
            or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The message an id means, found among the snapshots this agent has.
    ///
    /// The host is preferred because its server raised the number; otherwise the newest
    /// snapshot wins, since the catalogue grows with the server. The returned version is the
    /// one that was searched, so it can be said — two servers may number a message differently.
    /// </summary>
    public SqlMessageHit? Find(string? host, long id)
    {
        // The map is reloaded before each lookup, so hosts mapped by another process become
        // visible without a restart.
        RefreshHosts();

        if (!string.IsNullOrWhiteSpace(host) && _hosts.TryGetValue(host.Trim(), out var v))
        {
            var loaded = Load(v);
            if (loaded is not null)
                return new SqlMessageHit(loaded.TryGetValue(id, out var hit) ? hit : null, v, FromThisHost: true);
        }

        // Only the first version that loads is searched; an id it lacks is not looked up in older
        // snapshots.
        foreach (var version in VersionsNewestFirst())
        {
            var loaded = Load(version);
            if (loaded is not null)
                return new SqlMessageHit(loaded.TryGetValue(id, out var hit) ? hit : null, version, FromThisHost: false);
        }
        return null;
    }

    /// <summary>Re-read the host map when its file has changed since the last look.</summary>
    private void RefreshHosts()
    {
        try
        {
            var exists = File.Exists(HostsPath);
            var stamp = exists ? File.GetLastWriteTimeUtc(HostsPath) : DateTime.MinValue;
            if (stamp == _hostsStamp) return;

            var map = exists ? ReadJson<HostsFile>(HostsPath) : new HostsFile();

            // Present but unreadable: keep what is loaded and try again once it is whole. The read can
            // fail for the one instant a writer holds the file, and blanking the map here would lose
            // the exact matches over a moment. The guard is on the length, not on the timestamp,
            // because the timestamp is what this decision is about.
            if (map is null && exists && new FileInfo(HostsPath).Length > 4) return;

            _hosts = new Dictionary<string, string>(map?.Hosts ?? [], StringComparer.OrdinalIgnoreCase);
            _hostsStamp = stamp;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keep whatever was loaded before.
        }
    }

    private List<string> VersionsNewestFirst()
    {
        try
        {
            if (!Directory.Exists(_folder)) return [];
            // Order is by file write time, not by version number, so the most recently fetched
            // snapshot comes first even if its server is older.
            return new DirectoryInfo(_folder).GetFiles("*.json")
                .Where(f => !f.Name.Equals("hosts.json", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => Path.GetFileNameWithoutExtension(f.Name))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private Dictionary<long, SqlMessage>? Load(string version)
    {
        // Snapshots are cached for the instance's lifetime. A file replaced on disk later is not
        // re-read by this instance.
        if (_loaded.TryGetValue(version, out var cached)) return cached;

        var file = ReadJson<CatalogFile>(CatalogPath(version));
        // A failed load is not cached, so a file that is unreadable now is read again on the next
        // lookup.
        if (file?.Messages is not { Count: > 0 } messages) return null;

        var map = new Dictionary<long, SqlMessage>();
        foreach (var m in messages)
            if (m is not null) map.TryAdd(m.Id, m);     // the first wording wins on a clash
        _loaded[version] = map;
        return map;
    }

    /// <summary>The text, severity and version test a message carries, worded for a person.</summary>
    public static string? Explain(SqlMessageHit? hit, long id, int? loggedSeverity = null)
    {
        if (hit is null) return null;

        var lines = new List<string>();
        if (hit.Message is null)
        {
            lines.Add($"SQL Server message {id}: not in sys.messages (SQL Server {hit.Version}).");
            // This is SQL Server's convention: numbers of 50000 and up are user-defined.
            lines.Add(id >= 50000
                ? "Numbers from 50000 up are user-defined: RAISERROR / THROW text from an application or a job step, explained by whoever wrote it."
                : "It may be newer than this catalogue, or not a SQL Server message number.");
        }
        else
        {
            lines.Add($"SQL Server message {id} (sys.messages, SQL Server {hit.Version}" +
                      (hit.FromThisHost ? "" : ", another server's catalogue") + ")");
            lines.Add(hit.Message.Text);
            var head = $"Default severity {hit.Message.Severity}";
            if (loggedSeverity is { } logged && logged != hit.Message.Severity)
                head += $"; this entry was raised with severity {logged}, which is what happened (the catalogue only holds the default)";
            lines.Add(head + ".");
            if (hit.Message.Text.Contains('%'))
                lines.Add("Placeholders such as %d and %ls are filled in by the server when it raises the message.");
        }

        lines.Add($"More: https://learn.microsoft.com/search/?terms=MSSQLSERVER_{id}");
        return string.Join(Environment.NewLine, lines);
    }

    private sealed class CatalogFile
    {
        /// <summary>
        /// The V and LanguageId fields are written into each file but never checked when it is
        /// read.
        /// </summary>
        public int V { get; set; } = 1;
        public string Version { get; set; } = "";
        public DateTime FetchedUtc { get; set; }
        public int LanguageId { get; set; } = 1033;
        public List<SqlMessage> Messages { get; set; } = [];
    }

    private sealed class HostsFile
    {
        public int V { get; set; } = 1;
        public Dictionary<string, string> Hosts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
