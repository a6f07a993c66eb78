using System.Security.Cryptography;
using System.Text;

namespace LogTrawler.Sources;

/// <summary>
/// Keeps each source's checkpoint in its own file in a folder (State\Checkpoints), so positions
/// survive a restart. The file's last write time is when the checkpoint was saved.
/// </summary>
public sealed class DiskCheckpointStore : ICheckpointStore
{
    private readonly string _folder;

    public DiskCheckpointStore(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
    }

    public string? Load(string sourceId)
    {
        var path = PathFor(sourceId);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void Save(string sourceId, string checkpoint)
    {
        // Written through a temp file and a move, so a crash never leaves half a checkpoint.
        var path = PathFor(sourceId);
        File.WriteAllText(path + ".tmp", checkpoint);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public void Delete(string sourceId) => File.Delete(PathFor(sourceId));

    public DateTime? LastSavedUtc(string sourceId)
    {
        var path = PathFor(sourceId);
        return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
    }

    // Ids are typed by people and may hold anything; a hash of the id is always a valid file name.
    private string PathFor(string sourceId) => Path.Combine(_folder,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceId)), 0, 16).ToLowerInvariant() + ".checkpoint");
}
