using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LogTrawler;

/// <summary>JSON files with a temp-file-and-swap write: fine for the small
/// state and health files the service and the dashboard share.
/// </summary>
public static class JsonStore
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A single fixed temp name, so two processes writing the same path at once can clash.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        // Readers see the old file or the new one, never a partial write.
        File.Move(temp, path, overwrite: true);   // atomic on the same volume
    }

    public static T? Read<T>(string path) where T : class
    {
        try
        {
            // Missing, locked or malformed files all return null; callers cannot tell these cases
            // apart.
            if (!File.Exists(path)) return null;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<T>(stream, Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
