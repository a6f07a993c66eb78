/*
 * Checks how ServiceAccount.Describe turns a service account name and a computer name into the
 * label shown for Windows authentication.
 */
namespace LogTrawler_UI.Tests;

public class ServiceAccountTests
{
    /// <summary>
    /// Null means the service is not installed, and the account is trimmed first. ".\" becomes the
    /// upper-cased host name. Local System, Network Service and NT SERVICE accounts reach SQL
    /// Server as HOST$, while Local Service gets a warning.
    /// </summary>
    [Theory]
    [InlineData(null, "Windows (the account that runs the LogTrawler service: the service is not installed on this computer yet)")]
    [InlineData("  LocalSystem ", "Windows (service runs as Local System: SQL Server sees this computer's account, HOST$)")]
    [InlineData(@"NT AUTHORITY\NETWORK SERVICE", @"Windows (service runs as NT AUTHORITY\NETWORK SERVICE: SQL Server sees this computer's account, HOST$)")]
    [InlineData(@"NT AUTHORITY\LocalService", @"Windows (service runs as NT AUTHORITY\LocalService: it has no network identity, so a remote SQL Server will refuse it)")]
    [InlineData(@"NT SERVICE\LogTrawler", @"Windows (service runs as NT SERVICE\LogTrawler: SQL Server sees this computer's account, HOST$)")]
    [InlineData(@".\svc", @"Windows (service runs as HOST\svc)")]
    [InlineData(@"CORP\svc-logs", @"Windows (service runs as CORP\svc-logs)")]
    public void Describe_names_the_account_sql_server_sees(string? account, string expected)
        => Assert.Equal(expected, ServiceAccount.Describe(account, "host"));
}
