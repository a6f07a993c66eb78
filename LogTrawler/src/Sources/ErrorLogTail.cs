using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace LogTrawler.Sources;

/// <summary>Reads the ERRORLOG or SQLAGENT.OUT file itself, from the saved file position on.</summary>
internal static class ErrorLogTail
{
    // An entry's header; the rest of its line and every line up to the next header are its text,
    // as xp_readerrorlog returns it.
    static readonly Regex ServerHead = new(@"^(?<ts>\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}\.\d{2,3})\s+(?<proc>\S+)[ \t]*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex AgentHead = new(@"^(?<ts>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\s+-\s+(?<mark>\S)[ \t]*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The log file in the error log folder (or the folder SQL Server reports), or null
    /// when reading the file is off or this computer cannot see it.</summary>
    public static string? ResolveFile(SqlServerSettings settings, SqlServerInfo info, bool agent)
    {
        if (!settings.ReadErrorLogFile) return null;
        var server = info.ErrorLogFileName ?? "";
        int cut = server.LastIndexOfAny(['\\', '/']);
        var folder = !string.IsNullOrWhiteSpace(settings.ErrorLogFolder) ? settings.ErrorLogFolder.Trim() : cut > 0 ? server[..cut] : null;
        if (folder is null) return null;
        var name = agent ? "SQLAGENT.OUT" : server[(cut + 1)..] is { Length: > 0 } n ? n : "ERRORLOG";
        // SQL Server on Linux writes the same names in lower case.
        return new[] { name, name.ToLowerInvariant() }.Select(f => Path.Combine(folder, f)).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Without a saved position the whole file is read and the cursor's row looked for: not there
    /// gives <c>Cycled</c> and <c>NotFound</c>. With one, only the bytes after it are read; a shorter
    /// file or another first line means SQL Server started a new log (<c>Cycled</c>). Only whole lines
    /// are taken, and lines before the first header belong to an entry already taken.
    /// </summary>
    public static ErrorLogTailRead Read(string file, ErrorLogFileState? state, ErrorLogCheckpoint cp, bool agent, int max)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long length = fs.Length;
        var head = Bytes(fs, 0, Math.Min(length, 512));
        // ERRORLOG is UTF-16; a UTF-8 file is read too.
        var (name, bom) = FileLogSource.DetectEncoding(head);
        var enc = FileLogSource.EncodingFor(name);
        var first = enc.GetString(head, bom, head.Length - bom);
        var uid = LogNormalizer.ShortHash(first.IndexOf('\n') is var nl and >= 0 ? first[..nl] : first);
        if (state is { Off: > 0 } && (length < state.Off || uid != state.Uid))
            return new([], null, false, Cycled: true);

        long from = Math.Max(state?.Off ?? 0, bom);
        var text = enc.GetString(Bytes(fs, from, length - from));
        int whole = text.LastIndexOf('\n') + 1;

        // Rows that share a time go on numbering from the cursor when reading on from a position.
        var rows = new List<ErrRow>();
        var ends = new List<int>();
        long prevT = state is null ? -1 : cp.T;
        int prevN = cp.N;
        (DateTime Time, string Proc, int Level, int TextStart)? cur = null;
        for (int at = 0; at <= whole; )
        {
            int next = at < whole ? text.IndexOf('\n', at) + 1 : whole;
            var m = at < whole ? (agent ? AgentHead : ServerHead).Match(text, at, next - at) : null;
            DateTime time = default;
            bool starts = m is { Success: true } && DateTime.TryParse(m.Groups["ts"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
            if ((starts || at == whole) && cur is { } c)
            {
                int ord = c.Time.Ticks == prevT ? prevN + 1 : 0;
                (prevT, prevN) = (c.Time.Ticks, ord);
                rows.Add(ErrorLogStream.MakeRow(c.Time, c.Proc, text[c.TextStart..at], c.Level, ord, agent));
                ends.Add(at);
            }
            if (at == whole) break;
            if (starts)
            {
                cur = agent ? (time, "", m!.Groups["mark"].Value switch { "!" => 1, "+" => 2, _ => 3 }, at + m.Length)
                            : (time, m.Groups["proc"].Value, 0, at + m.Length);
            }
            at = next;
        }

        int skip = 0;
        if (state is null)
        {
            int found = ErrorLogStream.Find(rows, cp);
            if (found < 0) return new([], null, false, Cycled: true, NotFound: true);
            skip = found + 1;
        }
        bool more = rows.Count - skip > max;
        int upTo = more ? ends[skip + max - 1] : whole;
        var taken = rows.Skip(skip).Take(max).ToList();
        return new(taken, new ErrorLogFileState
        {
            Off = from + enc.GetByteCount(text[..upTo]), Len = length, Last = File.GetLastWriteTimeUtc(file).Ticks, Uid = uid
        }, more);
    }

    static byte[] Bytes(FileStream fs, long from, long count)
    {
        var buf = new byte[count];
        fs.Position = from;
        int got = 0;
        while (got < buf.Length && fs.Read(buf, got, buf.Length - got) is var k and > 0) got += k;
        if (got < buf.Length) Array.Resize(ref buf, got);
        return buf;
    }
}
