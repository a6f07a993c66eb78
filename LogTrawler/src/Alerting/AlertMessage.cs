/*
 * Positional record that carries one alert: its rule, text, severity, raise time and source ids.
 */
namespace LogTrawler.Alerting;

public sealed record AlertMessage(
    string RuleId,
    string RuleName,
    string Subject,
    string Body,
    LogSeverity Severity,
    DateTime RaisedUtc,
    IReadOnlyList<string> SourceIds);
