namespace LogTrawler.Sources;

/// <summary>One entry in the file-format picker (see <see cref="FileFormatCatalog.All"/>).</summary>
/// <param name="Key">Stable identifier: the <see cref="FileFormat"/> name for built-ins, a short name for
/// presets. Stored as the source's format string and resolved back through <see cref="FileFormatCatalog.Find"/>.</param>
/// <param name="Format">Which reader drives it.</param>
/// <param name="Label">What the picker shows.</param>
/// <param name="SuggestedPath">Path filled in by default; empty when the built-in cannot guess well.</param>
/// <param name="Note">One-line guidance shown next to the picker.</param>
public sealed record FileFormatInfo(string Key, FileFormat Format, string Label, string SuggestedPath, string Note)
{
    /// <summary>Regex with named groups <c>time</c> and <c>message</c> (plus <c>level</c>, <c>channel</c>, <c>eventid</c>) — unset for the grid readers.</summary>
    public string? Pattern { get; init; }

    /// <summary>A single .NET format turning <c>time</c> into a time — unset for auto-detection.</summary>
    public string? TimeFormat { get; init; }

    /// <summary>Column holding the time (<see cref="FileFormat.Csv"/> / <see cref="FileFormat.W3c"/>) — unset for the first one that parses.</summary>
    public string? TimeField { get; init; }

    /// <summary>Column holding the level, when the level column is not in the built-in vocabulary.</summary>
    public string? LevelField { get; init; }

    /// <summary>Column holding the message, when the built-in name-based guess picks the wrong one.</summary>
    public string? MessageField { get; init; }

    /// <summary><c>true</c> to read timestamps as UTC instead of the host's time zone.</summary>
    public bool Utc { get; init; }

    /// <summary>
    /// <see cref="Key"/> is the enum name only for the built-ins — which include this very entry
    /// (<c>"CmTrace"</c> is a <see cref="FileFormat"/> value), hence the comparison rather than
    /// deriving the flag from <see cref="Format"/>.
    /// </summary>
    public bool IsPreset => Key != Format.ToString();
}
