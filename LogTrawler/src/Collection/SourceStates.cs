/*
 * Six string constants naming source states, each equal to its own constant name.
 */
namespace LogTrawler.Collection;

public static class SourceStates
{
    public const string Ok = "Ok";
    public const string Warning = "Warning";
    public const string Error = "Error";
    public const string Pending = "Pending";
    public const string Disabled = "Disabled";
    public const string Skipped = "Skipped";
}
