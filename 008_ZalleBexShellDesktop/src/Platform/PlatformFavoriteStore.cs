/*
 * Keeps favourite product ids in an in-memory set that ignores case. The constructor fills it once
 * from the preferences JSON file, after moving a legacy file into place. Ids are trimmed on every
 * entry point, and the whole file is rewritten after each call that actually changes the set. Read
 * and write errors are swallowed: a missing or bad file yields an empty set, and a failed save
 * leaves memory changed while the file stays stale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalleBex.Shell.Desktop.Platform
{
    internal sealed class PlatformFavoriteStore
    {
        public PlatformFavoriteStore()
        {
            preferencePath = PlatformStoragePaths.LibraryPreferencesPath;
            // Migration is called before Load so that Load reads the path after any legacy file
            // has been moved.
            PlatformStoragePaths.MigrateLegacyFile(
                preferencePath,
                PlatformStoragePaths.ResolveLegacyPlatformPath("library-preferences.json"));
            favoriteProductIds = Load(preferencePath);
        }

        public bool Contains(string productId)
        {
            // Trims before the lookup, and the set ignores case, so " abc " matches a stored
            // "ABC".
            return !string.IsNullOrWhiteSpace(productId) && favoriteProductIds.Contains(productId.Trim());
        }

        public void SetFavorite(string productId, bool isFavorite)
        {
            var normalized = (productId ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return;
            }

            // Add returns false for an existing id and Remove returns false for a missing one, so
            // no-op calls skip the disk write.
            if (isFavorite ? favoriteProductIds.Add(normalized) : favoriteProductIds.Remove(normalized))
            {
                Save();
            }
        }

        public IReadOnlyCollection<string> GetAll()
        {
            // Returns a copy, so callers cannot change the set and do not see later changes.
            return favoriteProductIds.ToArray();
        }

        public void Clear()
        {
            if (favoriteProductIds.Count == 0)
            {
                return;
            }

            favoriteProductIds.Clear();
            Save();
        }

        private static HashSet<string> Load(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }

                var preferences = JsonSerializer.Deserialize<PlatformLibraryPreferences>(
                    File.ReadAllText(path, Encoding.UTF8),
                    JsonOptions);
                // Trims, drops blanks, and collapses entries that differ only in case, keeping the
                // first.
                return new HashSet<string>(
                    (preferences?.FavoriteProductIds ?? new List<string>())
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Select(value => value.Trim()),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // Any failure, including malformed JSON, gives an empty set, and the next save
                // overwrites the file.
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(preferencePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Sorting without regard to case keeps the file order stable across saves.
                var preferences = new PlatformLibraryPreferences
                {
                    FavoriteProductIds = favoriteProductIds
                        .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                        .ToList()
                };
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(preferencePath, JsonSerializer.Serialize(preferences, JsonOptions), new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Property names are matched regardless of case on load; WriteIndented keeps the saved
        /// file readable.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        private readonly string preferencePath;
        private readonly HashSet<string> favoriteProductIds;
    }

    internal sealed class PlatformLibraryPreferences
    {
        public List<string> FavoriteProductIds { get; set; } = new List<string>();
    }
}
