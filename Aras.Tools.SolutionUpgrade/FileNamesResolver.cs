using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Aras.Tools.SolutionUpgrade
{
    /// <summary>
    /// Maps a path typed in any letter case to the spelling that exists on disk, walking one
    /// segment at a time. Returns null when any segment cannot be found or the input is blank.
    /// </summary>
    internal static class FileNamesResolver
    {
        private const string VeryLongPathPrefix = @"\\?\";

        /// <summary>
        /// Rooted paths are resolved from their own root, and other paths are resolved against the
        /// process current directory. For example, "c:\\DATA\\a.XML" becomes "C:\\Data\\a.xml" if
        /// those names exist. The root itself is returned as given and is not case-corrected.
        /// </summary>
        public static string ResolveRealFilePathCaseInsensitive(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            // Handle long paths with prefix
            bool hasPrefix = StripLongPathPrefix(ref path);
            string result;

            if (Path.IsPathRooted(path))
            {
                result = ResolveAbsolutePathCaseInsensitive(path);
            }
            else
            {
                // The relative overload returns a path relative to the current directory, so it is
                // joined back onto that directory here to give a full path.
                result = ResolveRelativeToCurrentDirectory(path);
            }

            // Restore prefix for long paths
            return hasPrefix && result != null ? VeryLongPathPrefix + result : result;
        }

        /// <summary>
        /// The long-path prefix is removed before root detection and segment splitting, because
        /// otherwise "?" would be treated as a path segment. The flag lets the caller put the
        /// prefix back.
        /// </summary>
        private static bool StripLongPathPrefix(ref string path)
        {
            if (path.StartsWith(VeryLongPathPrefix, StringComparison.Ordinal))
            {
                path = path.Substring(VeryLongPathPrefix.Length);
                return true;
            }
            return false;
        }

        private static string ResolveRelativeToCurrentDirectory(string relativePath)
        {
            var resolvedPath = ResolveRealFilePathCaseInsensitive(Directory.GetCurrentDirectory(), relativePath);
            if (string.IsNullOrEmpty(resolvedPath))
                return null;

            // Clean up relative path prefix
            var cleanPath = resolvedPath.StartsWith($".{Path.DirectorySeparatorChar}")
                ? resolvedPath.Substring(2)
                : resolvedPath;

            return Path.Combine(Directory.GetCurrentDirectory(), cleanPath);
        }

        private static string ResolveAbsolutePathCaseInsensitive(string absolutePath)
        {
            // Checked again because the method may be reached without the public entry point's
            // checks.
            if (string.IsNullOrWhiteSpace(absolutePath) || !Path.IsPathRooted(absolutePath))
                return null;

            var normalizedPath = NormalizePath(absolutePath);
            var root = Path.GetPathRoot(normalizedPath);

            if (string.IsNullOrEmpty(root))
                return null;

            var pathSegments = SplitPathSegments(normalizedPath.Substring(root.Length));
            // A bare root such as "C:\\" has no segments, so it is returned unchanged and is not
            // checked for existence.
            return pathSegments.Length == 0 ? root : BuildResolvedPath(root, pathSegments, true);
        }

        /// <summary>
        /// Resolves relativePath under baseDirectory and returns the corrected relative part, not a
        /// full path. A leading "./" is kept in the result. Blank input, or input that is only
        /// "./", returns null.
        /// </summary>
        internal static string ResolveRealFilePathCaseInsensitive(string baseDirectory, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(baseDirectory) || string.IsNullOrWhiteSpace(relativePath))
                return null;

            // Normalize slashes and strip leading "./"
            var normalizedPath = NormalizePath(relativePath);
            bool hasDotPrefix = StripLeadingDot(ref normalizedPath);

            if (string.IsNullOrEmpty(normalizedPath))
                return null;

            var pathSegments = SplitPathSegments(normalizedPath);
            if (pathSegments.Length == 0)
                return null;

            // Build the actual file path segment by segment
            var resolvedPath = BuildResolvedPath(Path.GetFullPath(baseDirectory), pathSegments, false);

            // Restore the "./" prefix if it was there
            return resolvedPath != null && hasDotPrefix ? "." + Path.DirectorySeparatorChar + resolvedPath : resolvedPath;
        }

        private static string NormalizePath(string path)
        {
            // Both slash styles are mapped to the platform separator, so "a/b\\c" splits into
            // three segments.
            return path.Replace('\\', Path.DirectorySeparatorChar)
                      .Replace('/', Path.DirectorySeparatorChar);
        }

        private static bool StripLeadingDot(ref string path)
        {
            if (path.StartsWith($".{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
            {
                path = path.Substring(2);
                return true;
            }
            return false;
        }

        private static string[] SplitPathSegments(string path)
        {
            // Empty entries are dropped, so doubled or trailing separators do not produce empty
            // segments.
            return path.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Builds a resolved path using case-insensitive matching for each path segment
        /// </summary>
        /// <param name="startPath">The starting directory path</param>
        /// <param name="segments">Path segments to resolve</param>
        /// <param name="isAbsolute">Indicates if the original path is absolute</param>
        private static string BuildResolvedPath(string startPath, string[] segments, bool isAbsolute)
        {
            // currentPath tracks the real directory on disk used for lookups, while
            // resolvedSegments records the names that make up the result. The two diverge on "..".
            var currentPath = startPath;
            var resolvedSegments = new List<string>();

            for (int i = 0; i < segments.Length; i++)
            {
                var segment = segments[i];
                var isLastSegment = i == segments.Length - 1;

                if (!ProcessSegment(segment, ref currentPath, resolvedSegments, isLastSegment, isAbsolute))
                    return null;
            }

            // A path made only of "." segments, or of ".." segments that cancel everything, gives
            // no segments and so returns null.
            if (resolvedSegments.Count == 0)
                return null;

            // Reconstruct the full path
            var finalPath = startPath;
            foreach (var segment in resolvedSegments)
            {
                finalPath = Path.Combine(finalPath, segment);
            }

            // Clean up absolute path
            if (isAbsolute && finalPath.Length > startPath.Length && finalPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                finalPath = finalPath.TrimEnd(Path.DirectorySeparatorChar);
            }

            // For relative paths, join the resolved segments with directory separator
            if (!isAbsolute)
            {
                // In relative mode the result is rebuilt from the resolved segments only; a ".."
                // that goes above the base directory is kept as a leading segment.
                finalPath = string.Join(Path.DirectorySeparatorChar.ToString(), resolvedSegments);
            }

            return finalPath;
        }

        /// <summary>
        /// Processes a single path segment during path resolution
        /// </summary>
        /// <param name="segment">The path segment to process</param>
        /// <param name="currentPath">The current resolved path (passed by reference)</param>
        /// <param name="resolvedSegments">List of resolved path segments</param>
        /// <param name="isLastSegment">Indicates if this is the last segment in the path</param>
        /// <param name="isAbsolute">Indicates if the original path is absolute</param>
        private static bool ProcessSegment(string segment, ref string currentPath, List<string> resolvedSegments, bool isLastSegment, bool isAbsolute)
        {
            if (segment == ".")
                return true;

            // Removes the last resolved name, or keeps the ".." when there is none to remove, and
            // moves the lookup directory up one level. It fails only when the directory cannot go
            // above the filesystem root.
            if (segment == "..")
            {
                if (resolvedSegments.Count > 0 && resolvedSegments[resolvedSegments.Count - 1] != "..")
                    resolvedSegments.RemoveAt(resolvedSegments.Count - 1);
                else
                    resolvedSegments.Add(segment);
                currentPath = Path.GetDirectoryName(currentPath);
                return !string.IsNullOrEmpty(currentPath);
            }

            // Find the actual directory/file name with proper case
            string actualName = null;
            // For relative paths the last segment must be a file. For absolute paths it may also
            // be a directory, which is tried only after no file matches.
            if (isLastSegment)
            {
                actualName = FindActualNameInDirectory(currentPath, segment, false);
                if (actualName == null && isAbsolute)
                {
                    actualName = FindActualNameInDirectory(currentPath, segment, true);
                }
            }
            else
            {
                actualName = FindActualNameInDirectory(currentPath, segment, true);
            }

            if (actualName == null)
                return false;

            resolvedSegments.Add(actualName);
            currentPath = Path.Combine(currentPath, actualName);
            return true;
        }

        private static string FindActualNameInDirectory(string directoryPath, string name, bool isDirectory)
        {
            // Handle potential prefixed path
            var actualPath = directoryPath.StartsWith(VeryLongPathPrefix, StringComparison.Ordinal)
                ? directoryPath.Substring(VeryLongPathPrefix.Length)
                : directoryPath;

            // The prefix is stripped so the existence check and enumeration use the plain path.
            if (!Directory.Exists(actualPath))
                return null;

            var entries = isDirectory
                ? Directory.EnumerateDirectories(actualPath)
                : Directory.EnumerateFiles(actualPath);

            // Returns the first case-insensitive match in enumeration order. On a case-sensitive
            // filesystem holding both "A" and "a", which one is chosen depends on that order.
            foreach (var entry in entries)
            {
                var candidateName = Path.GetFileName(entry);
                if (string.Equals(candidateName, name, StringComparison.OrdinalIgnoreCase))
                    return candidateName;
            }
            return null;
        }
    }
}
