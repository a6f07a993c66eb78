// Stand-in for the Windows Event Log API (System.Diagnostics.Eventing.Reader), which Mono lacks and
// which has no Event Log behind it off Windows. Compiled into LogTrawler only when not building on
// Windows, with only the members SessionEventLogBackend calls.
// Each channel is read from a file of Windows event XML (<Events><Event>...</Event></Events>, as
// `wevtutil qe <channel> /f:xml` prints them) in the folder named by EVENTLOG_STANDIN_DIR, else
// "EventLogStandIn" under the common application data folder: this computer's channels are
// <folder>/<channel>.xml (a '/' in the name written %4), another computer's are in <folder>/<machine>/.
using System.Globalization;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType { LogName = 1, FilePath = 2 }

public enum SessionAuthentication { Default = 0, Negotiate = 1, Kerberos = 2, Ntlm = 3 }

public class EventLogException : Exception
{
    public EventLogException() { }
    public EventLogException(string message) : base(message) { }
    public EventLogException(string message, Exception innerException) : base(message, innerException) { }
    internal EventLogException(string message, int hresult) : base(message) => HResult = hresult;
}

public class EventLogNotFoundException : EventLogException
{
    public EventLogNotFoundException(string message) : base(message, unchecked((int)0x80073A9F)) { } // ERROR_EVT_CHANNEL_NOT_FOUND
}

public sealed class EventLogInformation
{
    internal EventLogInformation(long? oldest, long? count) { OldestRecordNumber = oldest; RecordCount = count; }
    public long? OldestRecordNumber { get; }
    public long? RecordCount { get; }
}

public class EventLogSession : IDisposable
{
    private readonly string? _machine;

    /// <summary>This computer.</summary>
    public EventLogSession() { }

    public EventLogSession(string path) => _machine = path;

    /// <summary>The stand-in has no accounts: the credentials are taken and not checked.</summary>
    public EventLogSession(string path, string? domain, string user, SecureString password, SessionAuthentication logOnType) => _machine = path;

    public EventLogInformation GetLogInformation(string logName, PathType pathType)
    {
        var events = LoadChannel(logName);
        // An empty (cleared) log reports 0 as its oldest record, as EvtGetLogInformation does.
        return new EventLogInformation(events.Count == 0 ? 0 : events.Min(e => e.RecordId ?? 0), events.Count);
    }

    internal List<EventRecord> LoadChannel(string channel)
    {
        var root = Environment.GetEnvironmentVariable("EVENTLOG_STANDIN_DIR") is { Length: > 0 } d
            ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EventLogStandIn");
        var folder = root;
        if (_machine != null)
        {
            folder = Find(root, _machine, Directory.GetDirectories)
                ?? throw new EventLogException("The RPC server is unavailable.", unchecked((int)0x800706BA));
        }
        var file = Find(folder, channel.Replace("/", "%4") + ".xml", Directory.GetFiles)
            ?? throw new EventLogNotFoundException("The specified channel could not be found.");

        var list = new List<EventRecord>();
        // Fragment conformance reads both a file with an <Events> root and bare <Event> elements.
        using var reader = XmlReader.Create(file, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
        while (reader.ReadToFollowing("Event", EventRecord.Ns.NamespaceName))
            list.Add(new EventRecord((XElement)XNode.ReadFrom(reader)));
        return list.OrderBy(e => e.RecordId).ToList();
    }

    /// <summary>Machine and channel names are case-insensitive, as on Windows.</summary>
    private static string? Find(string folder, string name, Func<string, string[]> list) =>
        Directory.Exists(folder)
            ? list(folder).FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase))
            : null;

    public void Dispose() { }
}

public class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        Query = query;
    }

    internal string Path { get; }
    internal string Query { get; }
    public EventLogSession? Session { get; set; }
    public bool ReverseDirection { get; set; }
}

public class EventLogReader : IDisposable
{
    private static readonly Regex AfterId = new(@"^\*\[System\[EventRecordID>(\d+)\]\]$");
    private static readonly Regex Since = new(@"^\*\[System\[TimeCreated\[@SystemTime>='([^']+)'\]\]\]$");

    private readonly Queue<EventRecord> _events;

    public EventLogReader(EventLogQuery eventQuery)
    {
        var all = (eventQuery.Session ?? new EventLogSession()).LoadChannel(eventQuery.Path);
        var q = eventQuery.Query.Trim();
        Func<EventRecord, bool> keep;
        if (q == "*")
            keep = _ => true;
        else if (AfterId.Match(q) is { Success: true } a)
        {
            var id = long.Parse(a.Groups[1].Value, CultureInfo.InvariantCulture);
            keep = e => e.RecordId > id;
        }
        else if (Since.Match(q) is { Success: true } s)
        {
            var since = EventRecord.ParseTime(s.Groups[1].Value);
            keep = e => e.TimeUtc >= since;
        }
        else
            throw new EventLogException("The specified query is invalid.", unchecked((int)0x80073A99)); // ERROR_EVT_INVALID_QUERY

        var hits = all.Where(keep);
        _events = new Queue<EventRecord>(eventQuery.ReverseDirection ? hits.Reverse() : hits);
    }

    /// <summary>Null after the last event.</summary>
    public EventRecord? ReadEvent() => _events.Count > 0 ? _events.Dequeue() : null;

    public void Dispose() => _events.Clear();
}

public sealed class EventProperty
{
    internal EventProperty(object? value) => Value = value;
    public object? Value { get; }
}

public class EventRecord : IDisposable
{
    internal static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";
    private readonly XElement _event;

    internal EventRecord(XElement e)
    {
        _event = e;
        var sys = e.Element(Ns + "System");
        RecordId = Number(sys?.Element(Ns + "EventRecordID")?.Value);
        Id = (int)(Number(sys?.Element(Ns + "EventID")?.Value) ?? 0);
        Level = Number(sys?.Element(Ns + "Level")?.Value) is { } l ? (byte)l : null;
        Keywords = sys?.Element(Ns + "Keywords")?.Value is { } k && k.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? unchecked((long)ulong.Parse(k.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture))
            : null;
        ProviderName = sys?.Element(Ns + "Provider")?.Attribute("Name")?.Value;
        MachineName = sys?.Element(Ns + "Computer")?.Value;
        if (sys?.Element(Ns + "TimeCreated")?.Attribute("SystemTime")?.Value is { } t)
            TimeUtc = ParseTime(t);
        Properties = e.Element(Ns + "EventData")?.Elements(Ns + "Data").Select(d => new EventProperty(d.Value)).ToList() ?? [];
    }

    internal DateTime? TimeUtc { get; }
    public long? RecordId { get; }
    /// <summary>Local time, as the real API gives it.</summary>
    public DateTime? TimeCreated => TimeUtc?.ToLocalTime();
    public byte? Level { get; }
    public long? Keywords { get; }
    public int Id { get; }
    public string? ProviderName { get; }
    public string? MachineName { get; }
    public IList<EventProperty> Properties { get; }

    /// <summary>RenderingInfo/Message, or null when the event carries no rendered message.</summary>
    public string? FormatDescription() => _event.Element(Ns + "RenderingInfo")?.Element(Ns + "Message")?.Value;

    public string ToXml() => _event.ToString(SaveOptions.DisableFormatting);

    internal static DateTime ParseTime(string s) =>
        DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static long? Number(string? s) =>
        long.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

    public void Dispose() { }
}
