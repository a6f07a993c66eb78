/*
 * Holds each source's latest checkpoint string in memory together with the UTC time it was saved,
 * and every read and write takes one shared lock, so nothing survives the process.
 */
namespace LogTrawler.Sources;

public sealed class MemoryCheckpointStore : ICheckpointStore
{
    private readonly Dictionary<string, (string? Value, DateTime LastSavedUtc)> _items = new();
    private readonly object _lock = new();
    public string? Load(string sourceId)
    {
        lock (_lock)
        {
            // Unknown or deleted sources yield null rather than throwing.
            return _items.TryGetValue(sourceId, out var c) ? c.Value : null;
        }
    }

    public void Save(string sourceId, string checkpoint)
    {
        lock (_lock)
        {
            // Overwrites any earlier checkpoint and refreshes its saved timestamp.
            _items[sourceId] = (checkpoint, DateTime.UtcNow);
        }
    }

    public void Delete(string sourceId)
    {
        lock (_lock)
        {
            _items.Remove(sourceId);
        }
    }

    public DateTime? LastSavedUtc(string sourceId)
    {
        lock (_lock)
        {
            return _items.TryGetValue(sourceId, out var c) ? c.LastSavedUtc : null;
        }
    }
}
