using System.Diagnostics.Eventing.Reader;
using System.Globalization;

namespace LogTrawler.Sources;

/// <summary>
/// Production backend over <see cref="System.Diagnostics.Eventing.Reader.EventLogSession"/>. Kept
/// thin and deliberately isolated: it is the only code in the project that does real Event Log
/// I/O, and everything above it is tested against fakes.
/// </summary>
public sealed class SessionEventLogBackendFactory : IEventLogBackendFactory
{
    private readonly CredentialProtector _protector;

    /// <summary>
    /// Without a protector a default one is created, so stored passwords can be unprotected by the
    /// backend.
    /// </summary>
    public SessionEventLogBackendFactory(CredentialProtector? protector = null) => _protector = protector ?? new CredentialProtector();

    public IEventLogBackend Create(EventLogSettings settings) => new SessionEventLogBackend(settings, _protector);
}

internal sealed class SessionEventLogBackend : IEventLogBackend
{
    private readonly EventLogSession _session;
    private readonly string _machine;

    public SessionEventLogBackend(EventLogSettings settings, CredentialProtector protector)
    {
        var local = EventLogSource.IsLocal(settings.Machine);
        // The local machine's real name is used in error messages and as the remote target only
        // when not local.
        _machine = local ? Environment.MachineName : settings.Machine.Trim();

        try
        {
            if (local)
            {
                // A private session rather than EventLogSession.GlobalSession: Dispose closes it.
                _session = new EventLogSession();
            }
            else if (string.IsNullOrWhiteSpace(settings.UserName))
            {
                // No credentials: the process's own account connects to the remote host.
                _session = new EventLogSession(_machine);
            }
            else
            {
                // Domain is null for a bare user name, leaving the lookup to the session logon.
                var (domain, user) = SplitUser(settings.UserName);
                // The secure copy is disposed after the session is built, so the password lives
                // only for the constructor.
                using var pwd = ToSecure(protector.Unprotect(settings.PasswordProtected));
                _session = new EventLogSession(_machine, domain, user, pwd, SessionAuthentication.Default);
            }
        }
        catch (Exception ex)
        {
            // An empty channel makes the error message name only the machine, since no channel is
            // involved yet.
            throw Map(ex, _machine, "");
        }
    }

    /// <summary>Accepts DOMAIN\user, user@domain, or a bare local user name.</summary>
    internal static (string? Domain, string User) SplitUser(string userName)
    {
        var u = userName.Trim();
        var backslash = u.IndexOf('\\');
        // Index must be above 0: a leading separator leaves no domain or user, so such a name is
        // kept whole as a bare user.
        if (backslash > 0) return (u[..backslash], u[(backslash + 1)..]);
        var at = u.IndexOf('@');
        // For user@domain the parts are swapped into (domain, user) order.
        if (at > 0) return (u[(at + 1)..], u[..at]);
        return (null, u); // bare user name, no domain
    }

    private static System.Security.SecureString ToSecure(string? plain)
    {
        var s = new System.Security.SecureString();
        if (plain != null)
            foreach (var c in plain) s.AppendChar(c);
        // Read-only so the session cannot alter it; a null password becomes an empty secure
        // string.
        s.MakeReadOnly();
        return s;
    }

    public EventChannelInfo GetInfo(string channel)
    {
        try
        {
            // LogInformation, not LogStatus: LogStatus opens the LOG FILE (CreateFile), which a writing
            // process — Schannel on System.evtx, many services on their own channels — denies with
            // 0x80070020 even though enumeration returns records fine. EvtGetLogInformation reports the
            // same ids without touching the file, and works for analytic/debug channels too.
            var info = _session.GetLogInformation(channel, PathType.LogName);
            var oldest = info.OldestRecordNumber;
            // Example: oldest 101 with 50 records gives newest 150. This assumes ids are
            // contiguous; if either value is unknown, newest is unknown and no clear is detected.
            var newest = info.RecordCount is { } c && oldest is { } o ? o + c - 1 : (long?)null;
            return new EventChannelInfo(OldestRecordId: oldest, NewestRecordId: newest, RecordCount: info.RecordCount);
        }
        catch (Exception ex)
        {
            throw Map(ex, _machine, channel);
        }
    }

    public IReadOnlyList<RawEvent> Read(string channel, long? afterRecordId, DateTime? sinceUtc, int max, out bool more)
    {
        more = false;

        // Record-id filter is the preferred form: gap-free across our restarts and independent of the
        // host clock. The time filter only applies when there is no record id to follow.
        var query = "*";
        // Invariant culture keeps the id free of digit grouping or local digits that would break
        // the XPath.
        if (afterRecordId is { } id)
            query = $"*[System[EventRecordID>{id.ToString(CultureInfo.InvariantCulture)}]]";
        else if (sinceUtc is { } since)
            query = $"*[System[TimeCreated[@SystemTime>='{since.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fffZ}']]]";

        var list = new List<RawEvent>();
        try
        {
            // Oldest first: the checkpoint follows the last record read.
            var q = new EventLogQuery(channel, PathType.LogName, query) { Session = _session, ReverseDirection = false };

            using var reader = new EventLogReader(q);

            // Enumerate lazily and stop at the budget; one record past it tells that there is more.
            EventRecord? record;
            while ((record = reader.ReadEvent()) != null)
            {
                // Each record holds a native handle, so it is disposed even when it is only read
                // to detect more.
                using (record)
                {
                    // The check runs after reading, so the extra record is consumed but not
                    // returned; the next query starts after the last returned id and fetches it
                    // again.
                    if (list.Count >= max)
                    {
                        more = true;
                        break;
                    }

                    list.Add(Convert(record));
                }
            }
        }
        catch (Exception ex)
        {
            throw Map(ex, _machine, channel);
        }

        return list;
    }

    private static RawEvent Convert(EventRecord record)
    {
        // FormatDescription() resolves the message via the provider's message file. It fails (or is
        // blank) when the provider is not installed on *this* host, e.g. reading a remote machine's
        // log — fall back to the insertion strings, which are always available in the record itself.
        string? text = null;
        try { text = record.FormatDescription(); }
        catch (EventLogException) { }

        if (string.IsNullOrWhiteSpace(text))
        {
            try
            {
                // Empty values are dropped so the joined text has no blank " | " segments.
                text = string.Join(" | ", record.Properties.Select(p => p.Value?.ToString()).Where(v => !string.IsNullOrEmpty(v)));
            }
            catch (EventLogException) { }
        }

        string? xml = null;
        try { xml = record.ToXml(); }
        catch (EventLogException) { }

        return new RawEvent(
            RecordId: record.RecordId ?? 0,
            TimeUtc: (record.TimeCreated ?? DateTime.Now).ToUniversalTime(),
            Level: record.Level,
            Keywords: record.Keywords,
            EventId: record.Id,
            Provider: record.ProviderName,
            Machine: record.MachineName,
            Message: text,
            Xml: xml ?? "");
    }

    /// <summary>Turns interop/runtime failures into actionable source errors.</summary>
    internal static SourceException Map(Exception ex, string machine, string channel)
    {
        if (ex is SourceException s) return s;

        // For non-Win32 exceptions the low 16 bits of the HResult hold the Win32 code, e.g.
        // 0x80070005 gives 5.
        var code = ex is System.ComponentModel.Win32Exception w ? w.NativeErrorCode : ex.HResult & 0xFFFF;
        var where = channel.Length > 0 ? $"'{channel}' on {machine}" : machine;
        // Order matters: typed exceptions are matched before the numeric codes, and access denied
        // before unreachable.
        return ex switch
        {
            UnauthorizedAccessException =>
                new SourceException(SourceErrorKind.AccessDenied,
                    $"Access denied reading {where}. Use an account that may read that Event Log (Event Log Readers group), or set the service account.", ex),
            EventLogNotFoundException =>
                new SourceException(SourceErrorKind.NotFound, $"The log {where} does not exist.", ex),
            // Access denied, logon failure, logon type not granted.
            _ when code is 5 or 1326 or 1385 =>
                new SourceException(SourceErrorKind.AccessDenied, $"Access denied or logon failure reading {where}: {ex.Message}", ex),
            _ when code is 53 or 1225 or 1231 or 1722 or 1727 or 1753 || ex.Message.Contains("RPC server", StringComparison.OrdinalIgnoreCase) =>
                new SourceException(SourceErrorKind.Unreachable, $"Cannot reach {machine} (RPC/network): {ex.Message}", ex),
            _ when code is 2 or 15007 =>
                new SourceException(SourceErrorKind.NotFound, $"The log {where} does not exist: {ex.Message}", ex),
            _ => new SourceException(SourceErrorKind.Other, $"Reading {where} failed: {ex.Message}", ex),
        };
    }

    /// <summary>
    /// Null-conditional because a constructor that threw leaves _session unset.
    /// </summary>
    public void Dispose() => _session?.Dispose();
}
