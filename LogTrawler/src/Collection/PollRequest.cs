using System.Text.Json;

namespace LogTrawler.Collection;

//The service's poll channel: a marker file holding which sources to poll.
public sealed record PollRequest(ISet<string>? SourceIds)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    //All sources - also the fallback for anything that cannot be read back
    //as a request.
    public static PollRequest Everything { get; } = new((ISet<string>?)null);

    //Null is every source.
    public bool All => SourceIds is null;

    private sealed class Dto
    {
        public int V { get; set; } = 1;
        public DateTime RequestedUtc { get; set; }
        public List<string>? SourceIds { get; set; }
    }

    //A request that will not parse is treated as "everything" - a stray or
    //truncated marker must never be able to suppress a poll.
    public static PollRequest Parse(string? text)
    {
        var t = text?.Trim();
        // Anything that is not a JSON object, including an empty or blank file, means poll
        // everything.
        if (string.IsNullOrEmpty(t) || t[0] != '{')
            return Everything;

        try
        {
            var dto = JsonSerializer.Deserialize<Dto>(t, Json);
            HashSet<string>? asked = dto?.SourceIds?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A list that holds only blank ids, or no list at all, also means everything, so a
            // request can never name zero sources.
            return asked is { Count: > 0 } ? new(asked) : Everything;
        }
        catch (JsonException)
        {
            return Everything;
        }
    }

    //The union of two requests is ALL of them if either asked for all.
    public PollRequest Merge(PollRequest other)
    {
        if (All || other.All)
            return Everything;

        // Both sets are non-null here, because All was ruled out above. Ids compare
        // case-insensitively, so "A" and "a" merge into one.
        var merged = new HashSet<string>(SourceIds!, StringComparer.OrdinalIgnoreCase);
        merged.UnionWith(other.SourceIds!);
        return new(merged);
    }

    public string ToText(DateTime nowUtc) => JsonSerializer.Serialize(new Dto
    {
        RequestedUtc = nowUtc,
        SourceIds = SourceIds?.Order(StringComparer.OrdinalIgnoreCase).ToList(),
    }, Json);

    public static void Write(string path, PollRequest request)
    {
        //Merge with whatever is already waiting, then publish through a temp file
        //and a move so the watcher never reads a half-written request.
        var pending = ReadWithRetry(path, out var stillThere);
        var merged = pending is not null ? Parse(pending).Merge(request)
            : stillThere ? Everything //there is a marker but it would not read back
            : request;

        var temp = path + ".tmp";
        File.WriteAllText(temp, merged.ToText(DateTime.UtcNow));
        const int attempts = 5;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(temp, path, overwrite: true);
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < attempts)
            {
                //The marker may be held by another reader or writer for a moment;
                //retry briefly before giving up.
                Thread.Sleep(50);
            }
        }
    }

    //Reads the marker, retrying briefly while another writer holds a share that
    //excludes this reader. An absent marker returns null straight away; a marker
    //we keep failing to read back returns null too, and the caller falls back to
    //asking for everything rather than crashing or dropping the request.
    private static string? ReadWithRetry(string path, out bool stillThere)
    {
        const int attempts = 10;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            // Existence is rechecked each attempt, because the watcher may consume the marker
            // between tries.
            stillThere = File.Exists(path);
            if (!stillThere)
                return null;

            var text = TryReadAll(path);
            if (text is not null)
                return text;

            if (attempt < attempts)
                Thread.Sleep(20);
        }

        stillThere = true;
        return null;
    }

    private static string? TryReadAll(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (IOException)
        {
            //A co-reader's share (or a writer's lock) does not cover us.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }
}
