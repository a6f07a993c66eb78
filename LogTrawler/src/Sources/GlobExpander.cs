using System;
using System.Collections.Generic;
using System.IO;

namespace LogTrawler.Sources
{
    /// <summary>
    /// Expands IIS-style wildcard paths into concrete files:
    /// <c>C:\inetpub\logs\LogFiles\W3SVC1\u_ex*.log</c>,
    /// <c>C:\logs\*\errors\*.log</c>, <c>\\server\logs\**\*.log</c>.
    ///
    /// Any path segment may carry wildcards — a segment is either literal, or contains
    /// <c>*</c>/<c>?</c> and is matched against entry names with <c>MatchType.Simple</c> semantics
    /// (<c>*</c> = any run, <c>?</c> = one character; dots are literal).
    ///
    /// <c>**</c> matches ZERO or more directories (like .gitignore), so <c>**\*.txt</c> also
    /// matches a file sitting directly in the base folder. MaxRecursionDepth=16 bounds it
    /// against pathological trees; IgnoreInaccessible keeps one locked folder from aborting
    /// the sweep.
    ///
    /// Pure: no logging-system, config, or UI dependencies.
    /// </summary>
    public static class GlobExpander
    {
        private static readonly EnumerationOptions Simple = new()
        {
            MatchType = MatchType.Simple,
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.System | FileAttributes.Device
        };

        private const int MaxDepth = 16;

        /// <summary>
        /// Result of expanding one pattern.
        /// <see cref="BaseMissing"/> is set when the NON-wildcard prefix directory does not
        /// exist at all (unmounted share, renamed dir) — distinct from "exists but matched
        /// no files" (normal: rotated-away or not-yet-created files).
        /// Output is sorted ordinally and case-insensitively for determinism.
        /// </summary>
        public sealed class Result
        {
            public List<string> Files { get; } = new();
            public bool BaseMissing { get; set; }
            public string? BaseError { get; set; }
        }

        public static bool HasWildcard(string pattern) => pattern.IndexOfAny(new[] { '*', '?' }) >= 0;

        public static Result Expand(string pattern)
        {
            var result = new Result();
            // Quotes are stripped after trimming, so a pasted "C:\logs\*.log" with surrounding
            // quotes still expands.
            pattern = pattern.Trim().Trim('"');
            // An empty pattern is reported as BaseMissing rather than matching the current
            // directory.
            if (pattern.Length == 0) { result.BaseMissing = true; result.BaseError = "empty path"; return result; }

            try
            {
                if (!HasWildcard(pattern))
                {
                    // Literal path: a file pattern matches itself exactly. A directory matches
                    // its top-level files (non-recursive — avoids surprises).
                    if (File.Exists(pattern)) result.Files.Add(Path.GetFullPath(pattern));
                    else if (Directory.Exists(pattern))
                    {
                        result.Files.AddRange(Directory.EnumerateFiles(pattern, "*", Simple));
                        result.Files.Sort(StringComparer.OrdinalIgnoreCase);
                    }
                    else { result.BaseMissing = true; result.BaseError = "not found"; }
                    return result;
                }

                var root = Path.GetPathRoot(pattern) ?? "";
                var segments = pattern.Substring(root.Length).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

                // Longest wildcard-free prefix = the base directory we can check for existence.
                var baseDir = root;
                var firstWild = Array.FindIndex(segments, HasWildcard);
                for (var i = 0; i < firstWild; i++) baseDir = Path.Combine(baseDir, segments[i]);
                // A relative pattern with a wildcard in its first segment is matched in the current folder.
                if (baseDir.Length == 0) baseDir = ".";
                if (!Directory.Exists(baseDir))
                {
                    result.BaseMissing = true; result.BaseError = "folder not found or not reachable: " + baseDir; return result;
                }

                // Math.Max guards the case FindIndex returns -1, though a pattern reaching here
                // always has at least one wildcard segment, so firstWild is never negative in
                // practice.
                Walk(baseDir, segments, Math.Max(firstWild, 0), 0, result.Files);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                result.BaseMissing = true;
                result.BaseError = ex.Message;
            }

            // Sorting happens after the catch, so a partially filled list from a failed walk is
            // still returned ordered.
            result.Files.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        private static void Walk(string dir, string[] segments, int index, int depth, List<string> files)
        {
            // Depth grows by one per directory step and also when ** is skipped, so the bound
            // counts both; beyond MaxDepth the branch silently yields nothing.
            if (depth > MaxDepth || index >= segments.Length) return;
            var seg = segments[index];
            var last = index == segments.Length - 1;

            try
            {
                if (seg == "**")
                {
                    if (last)
                    {
                        // Trailing ** = everything under the base, any depth, files only.
                        files.AddRange(Directory.EnumerateFiles(dir, "*", new EnumerationOptions
                        {
                            MatchType = MatchType.Simple, IgnoreInaccessible = true,
                            RecurseSubdirectories = true, MaxRecursionDepth = MaxDepth
                        }));
                        return;
                    }
                    // ** matches zero dirs (skip it) or one-or-more dirs (descend with ** still active).
                    Walk(dir, segments, index + 1, depth + 1, files);
                    foreach (var sub in Directory.EnumerateDirectories(dir, "*", Simple))
                        Walk(sub, segments, index, depth + 1, files);
                    return;
                }

                if (last)
                {
                    // The last segment is matched against files only, so a pattern whose final
                    // segment names a directory yields no entries for it.
                    files.AddRange(Directory.EnumerateFiles(dir, seg, Simple));
                    return;
                }

                if (HasWildcard(seg))
                {
                    foreach (var sub in Directory.EnumerateDirectories(dir, seg, Simple))
                        Walk(sub, segments, index + 1, depth + 1, files);
                }
                else
                {
                    var sub = Path.Combine(dir, seg);
                    // Literal segments are probed directly rather than enumerated, so case
                    // handling follows the file system, not MatchType.Simple.
                    if (Directory.Exists(sub)) Walk(sub, segments, index + 1, depth + 1, files);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // One unreadable subtree never aborts the whole expansion.
            }
        }
    }
}
