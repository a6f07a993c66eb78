namespace LogTrawler.Store;

/// <summary>
/// The log file kinds, grouped by what the analyst calls them. A kind can be carried by more than
/// one provider (the SQL error log is read from ErrorLog files and from SqlErrorLog CSVs), so the
/// lists are per kind, not per provider.
/// </summary>
public static class LogTypes
{
    /// <summary>One kind of log: the label the analyst sees and the providers that carry it.</summary>
    public sealed record LogType(string Label, IReadOnlyList<string> Providers);

    /// <summary>The providers that carry the given labels, whatever the analyst picked.</summary>
    public static List<string> ProvidersFor(IEnumerable<string> labels)
    {
        // Labels are matched ignoring case, and an unknown label adds nothing.
        var chosen = labels.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A provider shared by two picked kinds is returned once.
        return All.Where(t => chosen.Contains(t.Label))
                  .SelectMany(t => t.Providers)
                  .Distinct(StringComparer.OrdinalIgnoreCase)
                  .ToList();
    }

    /// <summary>The labels a provider name belongs under (one provider can serve several kinds).</summary>
    public static List<string> LabelsFor(IEnumerable<string> providers)
    {
        // Nulls are dropped before the set is built, and a provider that matches no kind is
        // ignored.
        var seen = providers.Where(p => p is not null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Labels come back in the order of All, not the order of the input, and each label appears
        // at most once.
        return All.Where(t => t.Providers.Any(seen.Contains))
                  .Select(t => t.Label)
                  .ToList();
    }

    /// <summary>The known kinds: the SQL Server logs.</summary>
    public static IReadOnlyList<LogType> All { get; } =
    [
        new("SQL error log",          ["ErrorLog", "SqlErrorLog"]),
        new("SQL Agent log",          ["AgentErrorLog", "SqlAgentLog"]),
        new("SQL Agent job history",  ["AgentJobHistory"]),
        new("SQL backups and restores", ["BackupHistory"]),
        new("SQL Database Mail",      ["DatabaseMail"]),
        new("SQL default trace",      ["DefaultTrace"]),
        new("SQL system health",      ["SystemHealth"]),
        new("SQL Always On health",   ["AlwaysOnHealth"]),
        new("SQL audit",              ["AuditFiles"]),
        new("SSIS log",               ["SsisLog"]),
    ];
}
