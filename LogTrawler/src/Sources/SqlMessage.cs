namespace LogTrawler.Sources;

/// <summary>The fields of sys.messages that are attached to an event.</summary>
public sealed record SqlMessage(long Id, int Severity, string Text);

/// <param name="Version">The SQL Server version the entry belongs to.</param>
/// <param name="FromThisHost">Whether the version came from this host's own SQL Server install.</param>
public sealed record SqlMessageHit(SqlMessage? Message, string Version, bool FromThisHost);
