using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace LogTrawler.Sources;

/// <summary>Turns SqlClient failures into <see cref="SourceException"/> kinds and cleans their text.</summary>
public static class SqlErrorMapper
{
    // Network and instance-lookup failures: named pipes, TCP and socket numbers, SSRP (26) and the
    // managed network layer's own (35, 47).
    static readonly HashSet<int> Unreachable = [-1, 2, 26, 35, 40, 47, 53, 64, 121, 233, 1231, 10053, 10054, 10060, 10061, 11001, 11004];
    // Login refused, and permission refused on an object, a database or the server.
    static readonly HashSet<int> Denied = [229, 230, 262, 297, 300, 916, 4060, 15247, 18452, 18456, 18470, 18486, 18487, 18488];
    // Missing object, column, procedure, function or database; a trace, XE or audit file that is not there.
    static readonly HashSet<int> Missing = [207, 208, 567, 911, 2812, 4121, 15009, 25718, 25740, 33224];

    static readonly Regex Secret = new(@"\b(password|pwd)\s*=\s*(""[^""]*""|'[^']*'|[^;""']*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Space = new(@"[\s\p{Cc}]+", RegexOptions.CultureInvariant);

    /// <summary>
    /// One line for a warning or the log: a password in connection-string text is masked, and line
    /// breaks, tabs and control characters become single spaces.
    /// </summary>
    public static string Scrub(string message)
    {
        if (string.IsNullOrEmpty(message)) return "";
        return Space.Replace(Secret.Replace(message, "$1=***"), " ").Trim();
    }

    /// <summary>
    /// The kind a SQL Server error number stands for; Other for the rest. 22004 is any failure of an
    /// extended procedure, and is NotFound only for "returned error 2" (no such file: a missing error
    /// log archive).
    /// </summary>
    public static SourceErrorKind KindOf(int number, string? message = null)
    {
        if (number == -2 || number == 1222) return SourceErrorKind.Timeout;
        if (Unreachable.Contains(number)) return SourceErrorKind.Unreachable;
        if (Denied.Contains(number)) return SourceErrorKind.AccessDenied;
        if (Missing.Contains(number)) return SourceErrorKind.NotFound;
        if (number == 22004 && message?.IndexOf("returned error 2,", StringComparison.OrdinalIgnoreCase) >= 0) return SourceErrorKind.NotFound;
        return SourceErrorKind.Other;
    }

    /// <summary>
    /// A failure of connecting to <paramref name="instance"/> (<paramref name="connecting"/>) or of a
    /// query on it. While connecting everything but a refused login is Unreachable; a query that
    /// loses the connection is Unreachable too. A SourceException passes through as it is.
    /// </summary>
    public static SourceException Map(Exception ex, string instance, bool connecting)
    {
        if (ex is SourceException s) return s;
        SourceErrorKind kind = SourceErrorKind.Other;
        if (ex is SqlException sql)
        {
            // The first error with a known number decides: a permission error can come after a general one.
            foreach (SqlError e in sql.Errors)
                if ((kind = KindOf(e.Number, e.Message)) != SourceErrorKind.Other) break;
        }
        else if (ex is TimeoutException) kind = SourceErrorKind.Timeout;
        if (kind == SourceErrorKind.Other && Chain(ex).Any(e => e is SocketException or IOException)) kind = SourceErrorKind.Unreachable;
        if (connecting && kind != SourceErrorKind.AccessDenied) kind = SourceErrorKind.Unreachable;

        string text = Scrub(ex.Message);
        return kind switch
        {
            SourceErrorKind.Unreachable => new SourceException(kind, $"Cannot reach SQL Server {instance}: {text}", ex),
            SourceErrorKind.AccessDenied when connecting => new SourceException(kind, $"SQL Server {instance} refused the login: {text}", ex),
            _ => new SourceException(kind, text, ex),
        };
    }

    static IEnumerable<Exception> Chain(Exception? e)
    {
        for (; e != null; e = e.InnerException) yield return e;
    }
}
