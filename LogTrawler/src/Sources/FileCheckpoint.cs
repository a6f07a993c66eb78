/*
 * FileState holds one file's reading position, encoding and timing values as plain settable
 * properties, and FileCheckpoint groups these states under a version number.
 */
using System.Collections.Generic;
using System.Text.Json;
namespace LogTrawler.Sources;

public sealed class FileState
{
    public string Uid { get; set; } = "";
    public string Path { get; set; } = "";
    public int Gen { get; set; }
    public long Offset { get; set; }
    public string Enc { get; set; } = "utf8";
    public int Bom { get; set; }
    public string TailHash { get; set; } = "";
    public int TailLen { get; set; }
    public long Length { get; set; }
    public long LastWriteTicks { get; set; }
    public long ChangedTicks { get; set; }
    public long SeenTicks { get; set; }
    public long LastEntryTicks { get; set; }
    /// <summary>
    /// This property and SqlCarry start null, unlike the string defaults above, so a new state has
    /// neither set.
    /// </summary>
    public string? W3cFields { get; set; }
    public long HeaderEnd { get; set; }
    public SqlErrCarry? SqlCarry { get; set; }
}
public sealed class FileCheckpoint
{
    /// <summary>
    /// Each new instance starts at 1.
    /// </summary>
    public int V { get; set; } = 1;
    public List<FileState> Files { get; set; } = new();
}
