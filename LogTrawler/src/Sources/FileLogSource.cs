using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LogTrawler.Sources;

/// <summary>
/// Tails log files in a directory or on a \\server\share path. Each poll reads
/// up to 4 MiB of a file from its checkpoint and cuts it into logical entries
/// with the configured line-start regex. Each entry becomes one record keyed
/// &lt;fileuid&gt;.&lt;gen&gt;.&lt;offset&gt;, where offset is the byte at which the entry begins.
///
/// A file is either newly seen or resumed from its checkpoint after a check of
/// the 64 bytes before the remembered offset. When that check fails, the gen
/// counter is bumped and the file is read again from its start. Complete
/// entries are emitted at once. The trailing entry waits for more bytes unless
/// the file has sat idle for IdleFlushSeconds. A failure on one file never
/// hides what the other files gave.
/// </summary>
public sealed class FileLogSource : ILogSource
{
    /// <summary>Most bytes read from one file per poll.</summary>
    public const int MaxChunkBytes = 4 * 1024 * 1024;

    /// <summary>Bytes examined on first sight: BOM length, encoding, and the uid seed.</summary>
    private const int HeadBytes = 512;

    /// <summary>Tail bytes hashed into the resume check — enough that a different
    /// file at the same path and size cannot pass for the remembered one.</summary>
    private const int TailBytes = 64;

    private static readonly TimeSpan ForgetAfter = TimeSpan.FromDays(30);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>One logical entry: the first line's start offset, the offset
    /// after it, how many lines, and the joined text. Directive marks header and
    /// comment lines, which are not emitted as records.</summary>
    private sealed class Entry
    {
        public int Start;
        public int Next;
        public bool Directive;
        public int Lines;
        public readonly StringBuilder Text = new();
    }

    private readonly SourceConfig _config;
    private readonly FileSourceSettings _settings;
    private readonly Func<DateTime> _clock;
    private readonly Regex? _lineStart;
    private readonly string _host;

    public FileLogSource(SourceConfig config, Func<DateTime>? clock = null)
    {
        _config = config;
        _settings = FileFormatCatalog.Effective(config.Files);
        _clock = clock ?? (() => DateTime.UtcNow);
        _lineStart = BuildLineStart(_settings);
        _host = !string.IsNullOrWhiteSpace(config.Host)
            ? config.Host.Trim()
            : HostFromPaths(_settings.Paths);
    }

    public string SourceId => _config.Id;
    public string Name => _config.Name;
    public string Kind => SourceKinds.FileShare;

    /// <summary>Resolves the entry-start regex: a built-in format's pattern, the
    /// user's hand-written one, or null where every line stands alone.</summary>
    private static Regex? BuildLineStart(FileSourceSettings s) => s.Format switch
    {
        FileFormat.SerilogText => new Regex(@"^\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}:\d{2}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant),
        FileFormat.SqlErrorLog => SqlLogParsing.ErrorLogLineStart,
        FileFormat.SqlAgentLog => SqlLogParsing.AgentLogLineStart,
        FileFormat.NLogText => FileFormatParsers.NLogLineStart,
        FileFormat.Log4NetText => FileFormatParsers.Log4NetLineStart,
        FileFormat.SsrsLog => FileFormatParsers.SsrsLineStart,
        FileFormat.SsasLog => FileFormatParsers.SsasLineStart,
        FileFormat.SqlSetupLog => FileFormatParsers.SetupLineStart,
        FileFormat.Pattern => FileFormatParsers.CompilePattern(s.Pattern),
        FileFormat.CmTrace => FileFormatParsers.CmTraceLineStart,
        _ => s.Format == FileFormat.Generic && !string.IsNullOrWhiteSpace(s.LineStartRegex)
            ? new Regex(s.LineStartRegex, RegexOptions.Compiled | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(250))
            : null,
    };

    /// <summary>host of the first UNC path; else the collecting machine's name.</summary>
    public static string HostFromPaths(IEnumerable<string> paths)
    {
        foreach (var raw in paths)
        {
            var p = raw.Trim();
            if (p.StartsWith("\\\\", StringComparison.Ordinal))
            {
                // For \\server\share\dir the host is "server"; a bare "\\" gives an empty host and
                // the next path is tried.
                var host = p.TrimStart('\\').Split('\\', 2)[0];
                if (host.Length > 0) return host;
            }
        }
        return Environment.MachineName;
    }

    public Task<SourceBatch> ReadAsync(string? checkpoint, int maxRecords, CancellationToken ct)
        => Task.Run(() => Read(checkpoint, maxRecords, ct), ct);

    /// <summary>
    /// Connectivity test: reports per path whether it can be reached, and tries
    /// to open up to three of its files. Any one reachable file is enough for
    /// success; problems are appended to the message.
    /// </summary>
    public Task<SourceTestResult> TestAsync(CancellationToken ct) => Task.Run(() =>
    {
        try
        {
            var filesFound = 0;
            var problems = new List<string>();
            foreach (var raw in _settings.Paths.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                var expanded = GlobExpander.Expand(raw);
                if (expanded.BaseMissing)
                {
                    problems.Add($"{raw}: {expanded.BaseError}");
                    continue;
                }

                filesFound += expanded.Files.Count;
                // a full open+close of a handful of files proves readability —
                // no read handle is parked for the caller to wait out
                foreach (var sample in expanded.Files.Take(3))
                {
                    try { using var _ = OpenShared(sample); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        problems.Add($"{sample}: {ex.Message}");
                    }
                }
            }

            // Fails only when there are problems and no file was found at all.
            if (problems.Count > 0 && filesFound == 0)
                return new SourceTestResult(false, string.Join("; ", problems));
            return new SourceTestResult(true, $"{filesFound} file(s) found" +
                (problems.Count > 0 ? "; " + string.Join("; ", problems) : "."));
        }
        catch (Exception ex) { return new SourceTestResult(false, ex.Message); }
    }, ct);

    /// <summary>Opens for reading while the producer keeps writing, renaming
    /// or deleting the file.</summary>
    private static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.SequentialScan);

    private SourceBatch Read(string? checkpointJson, int maxRecords, CancellationToken ct)
    {
        var now = _clock();
        var cp = Deserialize(checkpointJson);
        var firstRun = checkpointJson is null;
        var before = Serialize(cp);

        // expand every path; an unreachable path is a warning as long as
        // at least one other path can be reached
        var candidates = new List<FileInfo>();
        var warnings = new List<string>();
        var missingPaths = 0;
        var paths = _settings.Paths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        foreach (var raw in paths)
        {
            var expanded = GlobExpander.Expand(raw);
            if (expanded.BaseMissing)
            {
                missingPaths++;
                warnings.Add($"{raw}: {expanded.BaseError}");
                continue;
            }
            candidates.AddRange(expanded.Files.Select(f => new FileInfo(f)));
        }
        // Only when every configured path is missing does the poll fail as a whole; a partial
        // outage is reported as warnings.
        if (paths.Count > 0 && missingPaths == paths.Count)
            throw new SourceException(SourceErrorKind.Unreachable,
                warnings.Count > 0 ? warnings[0] : "No path could be reached.");

        // oldest first, so a bounded poll drains older files before newer ones
        candidates = candidates
            .DistinctBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => SafeWriteTime(f))
            .ThenBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var records = new List<LogRecord>();
        var hasMore = false;

        // per-file isolation — one vanished/locked file never hides what the others gave
        foreach (var fi in candidates)
        {
            ct.ThrowIfCancellationRequested();
            // Checked before each file, so once the limit is reached the other files wait and
            // HasMore tells the caller to poll again.
            if (records.Count >= maxRecords) { hasMore = true; break; }
            try
            {
                if (ProcessFile(fi, cp, records, maxRecords, firstRun, now))
                    hasMore = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                warnings.Add(fi.FullName + ": " + Describe(ex));
            }
        }

        // state for files not seen for 30 days is forgotten
        cp.Files.RemoveAll(f => new DateTime(f.SeenTicks, DateTimeKind.Utc) < now - ForgetAfter);

        var nextCheckpoint = Serialize(cp);
        return new SourceBatch
        {
            Records = records,
            NextCheckpoint = nextCheckpoint == before && checkpointJson is not null ? null : nextCheckpoint,
            HasMore = hasMore,
            Warnings = warnings,
        };
    }

    /// <summary>Missing mtime must not abort the whole poll — a file deleted
    /// between enumeration and stat simply sorts first.</summary>
    private static DateTime SafeWriteTime(FileInfo f)
    {
        try { return f.LastWriteTimeUtc; }
        catch (IOException) { return DateTime.MinValue; }
    }

    private static string Describe(Exception ex) =>
        ex is UnauthorizedAccessException ? "access denied" : ex.Message;

    /// <summary>Processes one file. Returns true when more of it remains unread
    /// (chunk cut short or record limit reached).</summary>
    private bool ProcessFile(FileInfo fi, FileCheckpoint cp, List<LogRecord> records,
        int maxRecords, bool firstRun, DateTime now)
    {
        fi.Refresh();
        if (!fi.Exists) return false;                       // deleted — not an error

        var length = fi.Length;
        var written = fi.LastWriteTimeUtc.Ticks;

        // quiet frontier: remembered path + length + mtime are unchanged and the
        // offset is at the end, so there is nothing to read and no handle to open
        var unchanged = cp.Files.FirstOrDefault(s =>
            string.Equals(s.Path, fi.FullName, StringComparison.OrdinalIgnoreCase)
            && s.Length == length && s.LastWriteTicks == written && s.Offset >= length);
        if (unchanged is not null)
        {
            // SeenTicks is written back at most once an hour for an unchanged file, so an idle
            // poll rarely changes the checkpoint and returns no new one.
            if (new DateTime(unchanged.SeenTicks, DateTimeKind.Utc) < now.AddHours(-1))
                unchanged.SeenTicks = now.Ticks;            // amortised SeenTicks bump
            return false;
        }

        if (length == 0) return false;

        using var fs = OpenShared(fi.FullName);
        // The length is read again from the open handle, since the file may have grown after the
        // stat.
        length = fs.Length;

        var state = FindMatchingState(fs, fi, cp, now, out var fresh);
        if (state is null) return false;

        if (fresh)
        {
            // first sight of a file: on the first run a file last written before
            // the lookback window starts at its end; otherwise it is read from
            // its start
            var lookbackHours = _settings.InitialLookbackHours;
            // A lookback of zero or less turns this off, so every new file is read from its start
            // even on the first run.
            var mature = lookbackHours > 0 && fi.LastWriteTimeUtc < now.AddHours(-lookbackHours);
            if (firstRun && mature)
                state.Offset = length;
            state.ChangedTicks = now.Ticks;
            cp.Files.Add(state);
        }

        state.Path = fi.FullName;
        state.SeenTicks = now.Ticks;
        // ChangedTicks moves only when size or mtime changes; that is what lets the idle flush
        // fire later.
        if (state.Length != length || state.LastWriteTicks != written)
            state.ChangedTicks = now.Ticks;
        state.Length = length;
        state.LastWriteTicks = written;

        var more = false;
        if (state.Offset < length)
            more = ReadEntries(fs, fi, state, length, records, maxRecords, now);

        // The tail is hashed after the offset has moved, so the next resume check covers the bytes
        // just before the new offset.
        UpdateTail(fs, state);
        return more;
    }

    /// <summary>Picks the remembered state this file is, else a new state for
    /// it. A state at the same path whose remembered tail still matches is
    /// resumed. Otherwise the file's uid is derived from its head; a state with
    /// that uid is resumed if its tail matches, else its gen is bumped and it
    /// restarts from the start of the file. A file with neither gets a fresh
    /// state.</summary>
    private FileState? FindMatchingState(FileStream fs, FileInfo fi, FileCheckpoint cp, DateTime now, out bool fresh)
    {
        fresh = false;
        foreach (var s in cp.Files.Where(s => string.Equals(s.Path, fi.FullName, StringComparison.OrdinalIgnoreCase)))
        {
            if (StillSameFile(fs, s))
                return s;
        }

        var (enc, bom, head) = DetectEncoding(fs);
        // At least one second of idle time is required even when IdleFlushSeconds is zero or
        // negative.
        var idle = SafeWriteTime(fi) <= now - TimeSpan.FromSeconds(Math.Max(1, _settings.IdleFlushSeconds));

        // a short file still being written with no complete first line has no
        // stable identity yet; wait until it has one or has gone idle
        if (FirstLineEnd(head, bom, enc) < 0 && head.Length < HeadBytes && !idle)
            return null;

        var uid = ComputeUid(fi, head, bom, enc);

        // Looked up by uid across every state, so a file renamed or moved to another path is
        // recognised and resumed rather than read again.
        var match = cp.Files.FirstOrDefault(s => s.Uid == uid);
        if (match is not null)
        {
            if (StillSameFile(fs, match))
                return match;                              // legit resume after restart
            // Bumping gen keeps new keys distinct from those already emitted for the same offsets,
            // so a rewritten file's records cannot collide with the earlier ones.
            match.Gen++;                                   // same identity, different contents:
            // Restarting at Bom rather than 0 keeps the byte-order mark out of the first entry's
            // text.
            match.Offset = match.Bom;                      // read again under a new gen
            match.TailHash = ""; match.TailLen = 0;
            match.W3cFields = null; match.HeaderEnd = 0;   // header is discovered again
            return match;
        }

        fresh = true;
        return new FileState { Uid = uid, Path = fi.FullName, Enc = enc, Bom = bom, Offset = bom };
    }

    /// <summary>True when the file still reaches the remembered offset and the
    /// bytes just before it hash to the remembered tail hash.</summary>
    private static bool StillSameFile(FileStream fs, FileState s)
    {
        // A file now shorter than the remembered offset was truncated or replaced, so it cannot be
        // the same file.
        if (fs.Length < s.Offset) return false;
        // A state with no tail hash, such as one with nothing read past its BOM, passes on length
        // alone.
        if (s.TailLen == 0) return true;
        var bytes = ReadAt(fs, s.Offset - s.TailLen, s.TailLen);
        return bytes is not null && Hash(bytes) == s.TailHash;
    }

    /// <summary>Remembers the hash of up to TailBytes bytes ending at the
    /// offset, for the next resume check.</summary>
    private static void UpdateTail(FileStream fs, FileState s)
    {
        // The tail never reaches back into the BOM; for example, an offset of 40 in a UTF-8 file
        // with a 3-byte BOM hashes 37 bytes.
        var len = (int)Math.Min(TailBytes, Math.Max(0, s.Offset - s.Bom));
        if (len == 0) { s.TailLen = 0; s.TailHash = ""; return; }
        var bytes = ReadAt(fs, s.Offset - len, len);
        if (bytes is null) { s.TailLen = 0; s.TailHash = ""; return; }
        s.TailLen = len;
        s.TailHash = Hash(bytes);
    }

    private static byte[]? ReadAt(FileStream fs, long position, int count)
    {
        // A negative position means the tail would start before the file, which counts as a failed
        // read.
        if (position < 0) return null;
        var buf = new byte[count];
        fs.Seek(position, SeekOrigin.Begin);
        var total = 0;
        while (total < count)
        {
            var n = fs.Read(buf, total, count - total);
            // A short read, such as a file truncated between stat and read, yields null instead of
            // a partly filled buffer.
            if (n <= 0) return null;
            total += n;
        }
        return buf;
    }

    /// <summary>Offset of the first newline in the head bytes, or -1.</summary>
    private static int FirstLineEnd(byte[] head, int bom, string enc)
    {
        // UTF-16 newlines are two bytes and are checked only at even positions, so a 0x0A inside
        // another character never splits a line.
        var nl = enc == "utf8" ? 1 : 2;
        for (var i = bom; i + nl <= head.Length; i += nl)
            if (IsNewline(head, i, enc)) return i;
        return -1;
    }

    // Off Windows the creation time follows the last change rather than the birth, so the inode
    // (Mono.Posix's UnixFileInfo), which stays with the file across writes and renames, stands in.
    private static readonly Type? UnixFileInfo = Environment.OSVersion.Platform == PlatformID.Unix
        ? Type.GetType("Mono.Unix.UnixFileInfo, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756") : null;

    /// <summary>Identity from the source id, the file's creation time (its inode
    /// off Windows) and its first line (the whole head when no newline has been
    /// written yet).</summary>
    private string ComputeUid(FileInfo fi, byte[] head, int bom, string enc)
    {
        var end = FirstLineEnd(head, bom, enc);
        // With no newline yet, the whole head up to 512 bytes seeds the uid.
        if (end < 0) end = head.Length;
        using var sha = SHA256.Create();
        // The source id is part of the seed, so two sources reading the same file keep apart keys;
        // the creation time (or inode) separates files whose first lines are the same.
        var born = UnixFileInfo is null ? fi.CreationTimeUtc.Ticks
            : Convert.ToInt64(UnixFileInfo.GetProperty("Inode")!.GetValue(Activator.CreateInstance(UnixFileInfo, fi.FullName)));
        var seed = Encoding.UTF8.GetBytes($"{_config.Id}|{born}|")
            .Concat(head.Skip(bom).Take(Math.Max(0, end - bom)))
            .ToArray();
        // Only the first 8 bytes of the hash are kept, giving a 16-character lowercase hex uid.
        return Convert.ToHexString(sha.ComputeHash(seed), 0, 8).ToLowerInvariant();
    }

    private bool ReadEntries(FileStream fs, FileInfo fi, FileState st, long length,
        List<LogRecord> records, int maxRecords, DateTime now)
    {
        var chunk = (int)Math.Min(MaxChunkBytes, length - st.Offset);
        var buf = ReadAt(fs, st.Offset, chunk);
        if (buf is null) return false;
        var moreInFile = st.Offset + chunk < length;   // rest of the file waits for the next poll

        var enc = EncodingFor(st.Enc);
        var unit = st.Enc == "utf8" ? 1 : 2;

        // split at newlines; keep the unterminated tail out of emission
        var entries = new List<(int Start, int Next, string Text)>();
        // UTF-16 chunks are trimmed to an even length so a half code unit at the end is never
        // scanned or decoded; the stray byte is read again next poll.
        var usable = buf.Length - buf.Length % unit;
        var start = 0;
        for (var i = 0; i + unit <= usable; i += unit)
            if (IsNewline(buf, i, st.Enc))
            {
                entries.Add((start, i + unit, Decode(enc, buf, start, i)));
                start = i + unit;
            }

        var usableEnd = start;
        // Idle is measured from ChangedTicks, the last time length or mtime changed, not from the
        // wall clock of this read.
        var idleFlush = new DateTime(st.ChangedTicks, DateTimeKind.Utc)
            <= now - TimeSpan.FromSeconds(Math.Max(1, _settings.IdleFlushSeconds));
        if (start < usable)
        {
            // With more bytes in the file but no newline anywhere in this 4 MiB chunk, the chunk
            // is emitted as one entry; otherwise the offset could never advance and the file would
            // stall on every poll.
            var noNewlineInChunk = moreInFile && entries.Count == 0;   // a >4 MiB line: never wedge
            if (idleFlush || noNewlineInChunk)
            {
                entries.Add((start, usable, Decode(enc, buf, start, usable)));
                usableEnd = usable;
                idleFlush = true;
            }
        }

        // header discovery before emission so the header lines are recognised
        // in the same batch
        var csv = FileFormatCatalog.IsCsv(_settings.Format);
        if (csv && st.W3cFields is null)
        {
            var header = FindCsvHeader(fs, st, enc);
            if (header is { } h) { st.W3cFields = h.Fields; st.HeaderEnd = h.End; }
        }

        // merge runs: lines that don't match the line-start pattern continue
        // the current entry
        var merged = new List<Entry>();
        Entry? cur = null;
        foreach (var e in entries)
        {
            var line = e.Text;
            // A line is a directive when it is a comment or blank line in W3C or CSV formats, or,
            // for CSV, when no header is known yet or the line lies before the header's end.
            var asDirective = (FileFormatCatalog.IsW3c(_settings.Format) || csv)
                && (line.StartsWith('#') || string.IsNullOrWhiteSpace(line))
                || csv && (st.W3cFields is null || st.Offset + e.Start < st.HeaderEnd);
            if (asDirective)
            {
                if (cur is not null) { merged.Add(cur); cur = null; }
                var d = new Entry { Start = e.Start, Next = e.Next, Directive = true };
                d.Text.Append(line);
                merged.Add(d);
                continue;
            }
            if (_lineStart is null) { var solo = new Entry { Start = e.Start, Next = e.Next, Lines = 1 }; solo.Text.Append(line); merged.Add(solo); continue; }
            if (cur is null || SafeIsMatch(_lineStart, line))
            {
                if (cur is not null) merged.Add(cur);
                cur = new Entry { Start = e.Start, Next = e.Next, Lines = 1 };
                cur.Text.Append(line);
            }
            else
            {
                cur.Text.Append('\n').Append(line);
                cur.Next = e.Next;
                cur.Lines++;
            }
        }

        var hasPendingTail = false;
        if (cur is not null)
        {
            // The last merged entry may still gain continuation lines, so it is held back unless
            // the file is idle or it is the only entry in a chunk that has more bytes behind it.
            if (idleFlush || (moreInFile && merged.Count == 0)) merged.Add(cur);
            else hasPendingTail = true;                            // a line may be mid-write
        }

        if (st.W3cFields is null && FileFormatCatalog.IsW3c(_settings.Format))
            st.W3cFields = FindW3cFields(fs, st, enc);

        var cutEnd = st.Offset;
        var cut = false;
        foreach (var entry in merged)
        {
            // Directives never count against the record limit, so header lines are consumed even
            // when the batch is already full; the cut stops only before a real record.
            if (!entry.Directive && records.Count >= maxRecords) { cut = true; break; }
            var absStart = st.Offset + entry.Start;
            if (entry.Directive)
            {
                var dline = entry.Text.ToString();
                if (dline.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase) && (FileFormatCatalog.IsW3c(_settings.Format) || csv))
                    st.W3cFields = dline;         // a later #Fields: line replaces the earlier one
            }
            else
                records.Add(MakeRecord(fi, st, entry, absStart, now));

            // The offset moves past each entry as it is handled, so a cut resumes exactly at the
            // first entry not emitted and its key offset stays the same on the next poll.
            cutEnd = st.Offset + entry.Next;
        }
        // When the record limit was not hit, the offset advances to the start of the held-back
        // entry, so its first line is read again next poll and the entry is rebuilt whole;
        // otherwise it advances past every split line, including an idle-flushed tail.
        if (!cut) cutEnd = hasPendingTail ? st.Offset + cur!.Start : st.Offset + usableEnd;

        st.Offset = cutEnd;
        return cut || moreInFile;
    }

    /// <summary>A line-start regex that fails on a pathological line drops to
    /// no matches for that line rather than killing the poll.</summary>
    private static bool SafeIsMatch(Regex regex, string text)
    {
        try { return regex.IsMatch(text); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    private static string Decode(Encoding enc, byte[] buf, int start, int end) =>
        enc.GetString(buf, start, end - start).TrimEnd('\r');

    /// <summary>First line in the file's first 64 KiB that looks like a CSV
    /// header, else its first non-comment line; null when nothing is found.</summary>
    private (string Fields, long End)? FindCsvHeader(FileStream fs, FileState st, Encoding enc)
    {
        // The header is searched only within the first 64 KiB after the BOM.
        var read = (int)Math.Min(65_536, Math.Max(0, fs.Length - st.Bom));
        var buf = ReadAt(fs, st.Bom, read);
        if (buf is null) return null;
        var unit = st.Enc == "utf8" ? 1 : 2;

        (string Fields, long End)? firstPlain = null;
        var start = 0;
        for (var i = 0; i + unit <= buf.Length - buf.Length % unit; i += unit)
        {
            if (!IsNewline(buf, i, st.Enc)) continue;
            var line = Decode(enc, buf, start, i);
            var end = st.Bom + i + unit;
            if (FileFormatParsers.LooksLikeCsvHeader(line, _settings.Delimiter))
                return (line.Trim(), end);
            // Only the first non-blank, non-comment line is kept as the fallback header.
            if (firstPlain is null && line.Trim().Length > 0 && !line.TrimStart().StartsWith('#'))
                firstPlain = (line.Trim(), end);         // delimiter guess failed: plain fields
            start = i + unit;
        }
        return firstPlain;                                // first real line is the header
    }

    /// <summary>First #Fields: line in the file's first 16 KiB, or null.</summary>
    private string? FindW3cFields(FileStream fs, FileState st, Encoding enc)
    {
        var read = (int)Math.Min(16_384, fs.Length);
        // The 16 KiB window counts from the file's start, so the BOM is taken out of the length
        // read.
        var buf = ReadAt(fs, st.Bom, Math.Max(0, read - st.Bom));
        if (buf is null) return null;
        foreach (var line in enc.GetString(buf).Split('\n'))
            if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
                return line.TrimEnd('\r');
        return null;
    }

    private LogRecord MakeRecord(FileInfo fi, FileState st, Entry e, long absOffset, DateTime now)
    {
        var raw = e.Text.ToString();
        var fields = st.W3cFields is not null && FileFormatCatalog.IsW3c(_settings.Format)
            ? LogNormalizer.ParseW3cFields(st.W3cFields) : null;
        // one bad line is one record, never a dead poll
        ParsedEntry parsed;
        try { parsed = _settings.Format switch
        {
            FileFormat.IisW3c when fields is not null => LogNormalizer.ParseW3cLine(raw, fields),
            FileFormat.W3c when fields is not null => FileFormatParsers.ParseW3cGeneric(raw, fields, _settings.AssumeUtc),
            FileFormat.WindowsFirewall when fields is not null => FileFormatParsers.ParseFirewall(raw, fields, _settings.AssumeUtc),
            FileFormat.HttpErr when fields is not null => FileFormatParsers.ParseHttpErr(raw, fields),
            FileFormat.IisW3c or FileFormat.W3c or FileFormat.WindowsFirewall or FileFormat.HttpErr
                => new ParsedEntry(null, LogSeverity.Unknown, raw, null, null, null),
            FileFormat.Csv when st.W3cFields is not null => FileFormatParsers.ParseCsvLine(raw, st.W3cFields, _settings),
            FileFormat.DhcpServer when st.W3cFields is not null => FileFormatParsers.ParseDhcpLine(raw, st.W3cFields, _settings),
            FileFormat.SerilogText => LogNormalizer.ParseSerilogText(raw, _settings.AssumeUtc),
            FileFormat.Clef => LogNormalizer.ParseClef(raw, _settings.AssumeUtc),
            FileFormat.SqlErrorLog => ParseSqlError(raw, st),
            FileFormat.SqlAgentLog => SqlLogParsing.ParseAgentLogEntry(raw, _settings.AssumeUtc),
            FileFormat.JsonLines => FileFormatParsers.ParseJsonLine(raw, _settings),
            FileFormat.Pattern => FileFormatParsers.ParsePattern(raw, _lineStart!, _settings.AssumeUtc, _settings.TimeFormat),
            FileFormat.NLogText => FileFormatParsers.ParseNLog(raw, _settings.AssumeUtc),
            FileFormat.Log4NetText => FileFormatParsers.ParseLog4Net(raw, _settings.AssumeUtc),
            FileFormat.Syslog => FileFormatParsers.ParseSyslog(raw, _settings.AssumeUtc, now),
            FileFormat.Logfmt => FileFormatParsers.ParseLogfmt(raw, _settings),
            FileFormat.AccessLog => FileFormatParsers.ParseAccessLog(raw, _settings.AssumeUtc),
            FileFormat.SsrsLog => FileFormatParsers.ParseSsrs(raw, _settings.AssumeUtc),
            FileFormat.SsasLog => FileFormatParsers.ParseSsas(raw, _settings.AssumeUtc),
            FileFormat.SqlSetupLog => FileFormatParsers.ParseSqlSetup(raw, _settings.AssumeUtc),
            FileFormat.CmTrace => FileFormatParsers.ParseCmTrace(raw, _settings.AssumeUtc),
            _ => LogNormalizer.ParseGeneric(raw, _settings.AssumeUtc),
        }; }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException or InvalidOperationException or RegexMatchTimeoutException)
        { parsed = new ParsedEntry(null, LogSeverity.Unknown, raw, null, null, null); }

        // an entry with no timestamp sorts with its predecessor, not at file mtime
        var time = parsed.TimeUtc is { } t ? (st.LastEntryTicks = t.Ticks, t).Item2
            : st.LastEntryTicks > 0 ? new DateTime(st.LastEntryTicks, DateTimeKind.Utc)
            : fi.LastWriteTimeUtc;

        return new LogRecord
        {
            TimeUtc = time,
            SourceId = _config.Id,
            Host = _host,
            Level = parsed.Level,
            Message = parsed.Message,
            RawText = raw,
            Provider = parsed.Provider,
            Channel = parsed.Channel,
            EventId = parsed.EventId,
            FilePath = fi.FullName,
            Offset = absOffset,
            // <fileuid>.<gen>.<offset>; gen bumps when the file's contents
            // no longer match what was read before
            Key = $"{st.Uid}.{st.Gen}.{absOffset}",
        };
    }

    /// <summary>ERRORLOG block parsing across chunk boundaries: the carry is
    /// stashed on the FileState, and the next entry resumes it.</summary>
    private ParsedEntry ParseSqlError(string raw, FileState st)
    {
        var carry = st.SqlCarry;
        var parsed = SqlLogParsing.ParseErrorLogEntry(raw, _settings.AssumeUtc, ref carry);
        st.SqlCarry = carry;
        return parsed;
    }

    private static FileCheckpoint Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new FileCheckpoint();
        try { return JsonSerializer.Deserialize<FileCheckpoint>(json, Json) ?? new FileCheckpoint(); }
        catch (JsonException) { return new FileCheckpoint(); }
    }

    private static string Serialize(FileCheckpoint cp) => JsonSerializer.Serialize(cp, Json);

    private static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes), 0, 8);

    /// <summary>BOM wins; else a BOM-free sniff of the first 128 bytes: nulls
    /// at most odd positions and none at even ones is UTF-16LE, the reverse is
    /// UTF-16BE.</summary>
    private static (string Enc, int Bom, byte[] Head) DetectEncoding(FileStream fs)
    {
        var head = ReadAt(fs, 0, (int)Math.Min(HeadBytes, fs.Length)) ?? Array.Empty<byte>();
        var (enc, bom) = DetectEncoding(head);
        return (enc, bom, head);
    }

    internal static (string Enc, int Bom) DetectEncoding(byte[] head)
    {
        if (head.Length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) return ("utf8", 3);
        if (head.Length >= 2 && head[0] == 0xFF && head[1] == 0xFE) return ("utf16le", 2);
        if (head.Length >= 2 && head[0] == 0xFE && head[1] == 0xFF) return ("utf16be", 2);

        // Sniffs at most 64 byte pairs, and needs at least four; at least 60% of one half must be
        // zero with none in the other, or the file is taken as UTF-8.
        var pairs = Math.Min(head.Length, 128) / 2;
        if (pairs >= 4)
        {
            var zeroAtEven = 0; var zeroAtOdd = 0;
            for (var i = 0; i < pairs; i++)
            {
                if (head[2 * i] == 0) zeroAtEven++;
                if (head[2 * i + 1] == 0) zeroAtOdd++;
            }
            if (zeroAtOdd >= pairs * 0.6 && zeroAtEven == 0) return ("utf16le", 0);
            if (zeroAtEven >= pairs * 0.6 && zeroAtOdd == 0) return ("utf16be", 0);
        }
        return ("utf8", 0);
    }

    private static bool IsNewline(byte[] buf, int i, string enc) => enc switch
    {
        "utf16le" => buf[i] == '\n' && buf[i + 1] == 0,
        "utf16be" => buf[i] == 0 && buf[i + 1] == '\n',
        _ => buf[i] == '\n',
    };

    internal static Encoding EncodingFor(string enc) => enc switch
    {
        "utf16le" => new UnicodeEncoding(bigEndian: false, byteOrderMark: false),
        "utf16be" => new UnicodeEncoding(bigEndian: true, byteOrderMark: false),
        _ => new UTF8Encoding(false),
    };
}
