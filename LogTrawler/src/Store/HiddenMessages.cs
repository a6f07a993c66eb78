using System.Text.RegularExpressions;

namespace LogTrawler.Store;

/// <summary>
/// Messages that are real entries but are noise to an analyst: known, harmless events. They are
/// hidden so the analyst sees the logs without the noise. The list lives in HiddenMessages.json
/// in the configs folder so it can be edited by hand.
/// </summary>
public static class HiddenMessages
{
    public const int MaxRuleLength = 400;
    public const int MaxRules = 200;

    /// <summary>
    /// How many letters or digits in a row a rule must hold. A rule made only of asterisks and
    /// punctuation would match almost every message, so it is not applied.
    /// </summary>
    public const int MinSolidCharacters = 3;

    /// <summary>True when a rule is specific enough to apply.</summary>
    public static bool IsSafe(string rule) => SolidRun.IsMatch(rule);

    public static string DefaultPath => Path.Combine(AppPaths.ConfigsPath, "HiddenMessages.json");

    /// <summary>The rules to hide. Each is one line of a message, as written by RuleFor.</summary>
    public static List<string> Load(string? path = null) =>
        Clean(JsonStore.Read<FileShape>(path ?? DefaultPath)?.Rules ?? []);

    /// <summary>
    /// Save cleans too, so a file written here always reads back unchanged.
    /// </summary>
    public static void Save(IEnumerable<string> rules, string? path = null) =>
        JsonStore.Write(path ?? DefaultPath, new FileShape { Rules = Clean(rules) });

    /// <summary>Duplicates and blanks dropped, length capped: the list is hand-editable, so it must be forgiving.</summary>
    public static List<string> Clean(IEnumerable<string> rules) =>
        rules.Where(r => !string.IsNullOrWhiteSpace(r))
             .Select(r => Stars.Replace(r.Trim(), "*"))
             .Select(r => r.Length > MaxRuleLength ? r[..MaxRuleLength] : r)
             .Where(IsSafe)
             .Distinct(StringComparer.OrdinalIgnoreCase)
             .Take(MaxRules)
             .ToList();

    /// <summary>
    /// The rule that represents a message: the first line, with the parts that change every time
    /// (GUIDs, hex, numbers) replaced by asterisks, so the same error tomorrow is still hidden.
    /// </summary>
    public static string RuleFor(string message)
    {
        // Only the first line is kept. "Login failed\r\nReason: x" gives "Login failed".
        var line = message.Replace("\r\n", "\n").Split('\n')[0].Trim();
        line = Guid.Replace(line, "*");
        line = Hex.Replace(line, "*");
        // Numbers go after GUIDs and hex, so the digits inside those are already asterisks and are
        // not matched again.
        line = Numbers.Replace(line, "*");
        line = Stars.Replace(line, "*");
        // Truncated after collapsing, so the cap applies to the final text, as in Clean.
        return line.Length > MaxRuleLength ? line[..MaxRuleLength] : line;
    }

    /// <summary>
    /// The rule as a LIKE pattern that matches anywhere in a message, with backslash as the escape
    /// character: asterisks become %, while %, _ and backslash are matched as they are.
    /// </summary>
    public static string ToLikePattern(string rule)
    {
        // Backslash is doubled first, so the backslashes added for % and _ are not escaped again.
        // "50%_done*" becomes "50\%\_done%".
        var pattern = rule.Trim().Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_").Replace("*", "%");
        return "%" + pattern + "%";
    }

    private static readonly Regex Guid = new(@"\b[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Hex = new(@"\b0x[0-9A-Fa-f]+\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Numbers, but not the number that names the error: "Error 15517", "Event ID 1480" and
    /// "Msg 208" are what identifies the message, so turning them into asterisks would hide
    /// every other error the same way.
    /// </summary>
    private static readonly Regex Numbers = new(@"(?<!(?:\berror|\bmsg|\bevent ?id|\berror number|\bcode)[:#]?\s{0,2})(?<![\p{L}\d])\d+(?:[:./,\-]\d+)*(?![\p{L}\d])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>A run of at least three letters or digits: a rule needs one to be worth keeping.</summary>
    private static readonly Regex SolidRun = new(@"[\p{L}\p{Nd}]{3,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Collapses a run of asterisks joined only by spaces or separators into one, so "* - *" and
    /// "*:*" become "*". Without it, a GUID next to a number would leave a rule that differs from
    /// one message to the next.
    /// </summary>
    private static readonly Regex Stars = new(@"\*(?:[\s:./,_\-]*\*)+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>"V" is the version of the file's layout.</summary>
    private sealed class FileShape
    {
        /// <summary>
        /// Written into the file with every save, even though Load does not read it.
        /// </summary>
        public int V { get; set; } = 1;
        public List<string> Rules { get; set; } = new();
    }
}
