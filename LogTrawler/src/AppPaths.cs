using System;
using System.IO;

namespace LogTrawler;

/// <summary>Where the install keeps things (ProgramData, for one computer).
/// The LOGTRAWLER_DATA environment variable moves the whole folder.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// An empty LOGTRAWLER_DATA counts as unset, so the folder falls back to
    /// CommonApplicationData\LogTrawler.
    /// </summary>
    public static readonly string ProgramDataPath =
        Environment.GetEnvironmentVariable("LOGTRAWLER_DATA") is { Length: > 0 } dataPath
            ? dataPath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LogTrawler");
    /// <summary>
    /// Every path below is fixed once at type initialisation; changing LOGTRAWLER_DATA later in the
    /// process moves nothing.
    /// </summary>
    public static readonly string ConfigsPath = Path.Combine(ProgramDataPath, "Configs");
    public static readonly string LogPath = Path.Combine(ProgramDataPath, "Log");
    public static readonly string ConfigFilePath = Path.Combine(ConfigsPath, "LogTrawler.json");
    public static readonly string EntropyFile = Path.Combine(ConfigsPath, "install.entropy");
    public static readonly string LicensePath = Path.Combine(ProgramDataPath, "License");
    public static readonly string LicenseFile = Path.Combine(LicensePath, "license.dat");
    public static readonly string StatePath = Path.Combine(ProgramDataPath, "State");
    public static readonly string StatusFile = Path.Combine(StatePath, "status.json");
    public static readonly string PollRequestFile = Path.Combine(StatePath, "PollRequest");
    public static readonly string CheckpointsPath = Path.Combine(StatePath, "Checkpoints");

    /// <summary>Settings section name inside LogTrawler.json.</summary>
    public const string SettingsSection = "LogTrawler_Settings";

    /// <summary>The data folder used when the config does not set one.</summary>
    public static string DefaultStoreFolder => Path.Combine(ProgramDataPath, "Store");

    /// <summary>The data folder for a config (the DataFolder setting wins when set).</summary>
    public static string StoreFolder(LogTrawlerConfig config) =>
        string.IsNullOrWhiteSpace(config.DataFolder) ? DefaultStoreFolder : Path.Combine(config.DataFolder.Trim(), "Store");

    /// <summary>
    /// Creates the fixed folders only; the Store folder is not created here.
    /// </summary>
    public static void EnsureFolders()
    {
        // CreateDirectory does nothing when the folder already exists, so calling this on every
        // start is harmless.
        Directory.CreateDirectory(ProgramDataPath);
        Directory.CreateDirectory(ConfigsPath);
        Directory.CreateDirectory(LogPath);
        Directory.CreateDirectory(LicensePath);
        Directory.CreateDirectory(StatePath);
        Directory.CreateDirectory(CheckpointsPath);
    }
}
