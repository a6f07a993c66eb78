namespace LogTrawler.Sources;

/// <summary>Reads the ERRORLOG or SQLAGENT.OUT file itself, from the saved file position on.</summary>
internal static class ErrorLogTail
{
    public static string? ResolveFile(SqlServerSettings settings, SqlServerInfo info, bool agent) => throw new NotImplementedException();

    public static ErrorLogTailRead Read(string file, ErrorLogFileState? state, ErrorLogCheckpoint cp, bool agent, int max)
        => throw new NotImplementedException();
}
