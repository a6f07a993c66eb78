namespace LogTrawler.Sources;

/// <summary>Turns SqlClient failures into <see cref="SourceException"/> kinds and cleans their text.</summary>
public static class SqlErrorMapper
{
    public static string Scrub(string message) => throw new NotImplementedException();
}
