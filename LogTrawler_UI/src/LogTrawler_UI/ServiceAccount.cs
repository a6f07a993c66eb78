using System;
using Microsoft.Win32;

namespace LogTrawler_UI;

/// <summary>
/// Answers one question for the databases screen and the error messages: "when
/// the Service runs a query, who does SQL Server see it as?" The query engine
/// lives in the Service, so SQL Server sees the account the Service runs under,
/// not the account you are logged into Windows with here.
/// Read from the service's registry key, so it works even with the service
/// stopped.
/// </summary>
internal static class ServiceAccount
{
    // The service's own registry key. "ObjectName" holds its account.
    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\LogTrawler";

    /// <summary>The exact account text stored for the LogTrawler service (for
    /// example NT SERVICE\LogTrawler); null when it is not installed or the
    /// registry key cannot be read.</summary>
    public static string? Lookup()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(ServiceKey);
            // A missing key gives null through the ?. operator, and a value that is not a string
            // gives null through the as cast, so the caller sees both like a service that is not
            // installed.
            return key?.GetValue("ObjectName") as string;
        }
        catch
        {
            // Any registry failure, such as denied access, is reported as null rather than thrown,
            // so the screen can still show a sentence.
            return null;
        }
    }

    /// <summary>A sentence about who SQL Server sees the Service as, naming the
    /// actual account. machineName is what this computer's accounts and groups go
    /// under.</summary>
    public static string Describe(string? objectName, string machineName)
    {
        // Trimming first means a value of only spaces counts as not installed, and stray spaces do
        // not defeat the exact matches below.
        string account = objectName?.Trim() ?? "";

        if (string.IsNullOrEmpty(account))
        {
            // Null and empty both land here, so this sentence also shows when the key exists but
            // has no usable ObjectName.
            return "Windows (the account that runs the LogTrawler service: the service is not installed on this computer yet)";
        }

        // A computer account: "<machine>$" in the Windows account tables.
        var computerAccount = machineName.ToUpperInvariant() + "$";

        // Local System and Network Service act on the network as the computer
        // account, so SQL Server sees the same MACHINE$ account this computer
        // sees, not a name chosen here.
        if (account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase)
            || account.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase)
            || account.Equals(@"NT AUTHORITY\NetworkService", StringComparison.OrdinalIgnoreCase)
            || account.Equals(@"NT AUTHORITY\NETWORK SERVICE", StringComparison.OrdinalIgnoreCase))
        {
            // Friendly only rewrites "LocalSystem", so the NT AUTHORITY forms are shown as stored.
            return $"Windows (service runs as {Friendly(account)}: SQL Server sees this computer's account, {computerAccount})";
        }

        // Local Service has no network identity: it connects without credentials,
        // and a remote SQL Server refuses it.
        if (account.Equals(@"NT AUTHORITY\LocalService", StringComparison.OrdinalIgnoreCase)
            || account.Equals(@"NT AUTHORITY\LOCAL SERVICE", StringComparison.OrdinalIgnoreCase))
        {
            return @"Windows (service runs as NT AUTHORITY\LocalService: it has no network identity, so a remote SQL Server will refuse it)";
        }

        // A virtual account appears on the network as MACHINE$ too.
        if (account.StartsWith(@"NT SERVICE\", StringComparison.OrdinalIgnoreCase))
        {
            return $"Windows (service runs as {account}: SQL Server sees this computer's account, {computerAccount})";
        }

        // A dedicated account. Name it with the computer's name in place of a
        // leading ".\" (the local-machine pattern); anything else is shown as
        // written.
        if (account.StartsWith(@".\", StringComparison.Ordinal))
        {
            // Only the leading dot is replaced, so the backslash is kept: ".\svc" on machine
            // "host" becomes "HOST\svc". A value starting with "..\" would become "HOST.\..." and
            // is not treated specially.
            account = machineName.ToUpperInvariant() + account[1..];
        }
        return "Windows (service runs as " + account + ")";
    }

    /// <summary>The friendly form for Local System; other accounts are shown
    /// as stored.</summary>
    private static string Friendly(string name)
    {
        if (name.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))
        {
            return "Local System";
        }
        return name;
    }
}
