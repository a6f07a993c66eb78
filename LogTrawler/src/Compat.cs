using System.Net.Mail;

namespace LogTrawler;

/// <summary>Members that newer frameworks have and net48 lacks.</summary>
public static class Compat
{
    extension(DateTime)
    {
        public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    extension(Path)
    {
        /// <summary>A drive or UNC root on Windows, a leading slash elsewhere.</summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '\\'
            ? path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/') || path.StartsWith(@"\\") || path.StartsWith("//")
            : path.StartsWith("/");
    }

    extension(MailAddress)
    {
        public static bool TryCreate(string address, out MailAddress result)
        {
            try { result = new MailAddress(address); return true; }
            catch (FormatException) { result = null!; return false; }
        }
    }
}
