/*
 * Measures and deletes the local cache folder, but only when the given cache root resolves to
 * userDataRoot\global\cache and no level on that path is a reparse point. GetSize adds up file
 * lengths with an iterative walk that skips every reparse entry. Clear deletes the tree bottom-up,
 * removing linked directories without following them, then recreates the empty root. Both throw
 * InvalidOperationException when the root is unset, misplaced or a link.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalleBex.Shell.Desktop.Platform
{
    internal static class PlatformCacheMaintenance
    {
        /// <summary>
        /// Returns 0 when the folder is missing; the checked addition throws OverflowException
        /// instead of wrapping, and an explicit stack avoids deep recursion.
        /// </summary>
        public static long GetSize(string userDataRoot, string cacheRoot)
        {
            var safeRoot = ResolveSafeCacheRoot(userDataRoot, cacheRoot);
            if (!Directory.Exists(safeRoot))
            {
                return 0;
            }

            EnsureNotReparsePoint(safeRoot);
            long totalSize = 0;
            var directories = new Stack<string>();
            directories.Push(safeRoot);
            while (directories.Count > 0)
            {
                var directory = directories.Pop();
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    var attributes = File.GetAttributes(entry);
                    // Skipping reparse entries means files reached through links elsewhere are
                    // neither counted nor entered.
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        directories.Push(entry);
                    }
                    else
                    {
                        totalSize = checked(totalSize + new FileInfo(entry).Length);
                    }
                }
            }

            return totalSize;
        }

        public static void Clear(string userDataRoot, string cacheRoot)
        {
            var safeRoot = ResolveSafeCacheRoot(userDataRoot, cacheRoot);
            if (Directory.Exists(safeRoot))
            {
                EnsureNotReparsePoint(safeRoot);
                DeleteDirectoryTree(safeRoot);
            }

            // Runs even when nothing was deleted, so callers always find an existing, empty cache
            // folder.
            Directory.CreateDirectory(safeRoot);
        }

        private static string ResolveSafeCacheRoot(string userDataRoot, string cacheRoot)
        {
            if (string.IsNullOrWhiteSpace(userDataRoot) || string.IsNullOrWhiteSpace(cacheRoot))
            {
                throw new InvalidOperationException("Platform cache root is not configured.");
            }

            var fullUserDataRoot = Path.GetFullPath(userDataRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var expectedCacheRoot = Path.GetFullPath(Path.Combine(fullUserDataRoot, "global", "cache"));
            var fullCacheRoot = Path.GetFullPath(cacheRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(expectedCacheRoot, fullCacheRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Platform cache root is outside the allowed location.");
            }

            // Checks each existing level below the data root, so a link at global or cache cannot
            // send deletes to another location.
            EnsureNotReparsePointIfPresent(Path.Combine(fullUserDataRoot, "global"));
            EnsureNotReparsePointIfPresent(fullCacheRoot);
            return fullCacheRoot;
        }

        private static void DeleteDirectoryTree(string directory)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    // A linked directory is removed without recursion, which deletes the link
                    // itself and leaves its target untouched.
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        Directory.Delete(entry, recursive: false);
                    }
                    else
                    {
                        DeleteDirectoryTree(entry);
                    }
                }
                else
                {
                    File.Delete(entry);
                }
            }

            // Every child has been removed by this point, so a non-recursive delete is enough.
            Directory.Delete(directory, recursive: false);
        }

        private static void EnsureNotReparsePointIfPresent(string path)
        {
            // A missing path is allowed because Clear creates the cache folder afterwards.
            if (Directory.Exists(path))
            {
                EnsureNotReparsePoint(path);
            }
        }

        private static void EnsureNotReparsePoint(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("Platform cache path cannot be a reparse point.");
            }
        }
    }
}
