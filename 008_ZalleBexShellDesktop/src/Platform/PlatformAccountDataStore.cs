/*
 * Stores each account's last synced library, entitlements, favourites and revision tokens as one
 * JSON file under platform\accounts, named by a hash of the account id so that any id makes a
 * safe file name. Reads and writes never throw: a missing or unreadable file reads as no cache.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalleBex.Shell.Desktop.Platform
{
    internal sealed class PlatformAccountDataStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        private readonly string rootPath;

        /// <summary>
        /// A null root uses the platform accounts folder.
        /// </summary>
        public PlatformAccountDataStore(string? rootOverride)
        {
            rootPath = string.IsNullOrWhiteSpace(rootOverride)
                ? PlatformStoragePaths.AccountDataRoot
                : Path.GetFullPath(rootOverride);
        }

        public PlatformAccountDataCache Load(string accountId)
        {
            try
            {
                var path = ResolvePath(accountId);
                return path.Length > 0 && File.Exists(path)
                    ? JsonSerializer.Deserialize<PlatformAccountDataCache>(File.ReadAllBytes(path), JsonOptions)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        public void Save(PlatformAccountDataCache cache)
        {
            var path = ResolvePath(cache?.AccountId);
            if (path.Length == 0)
            {
                return;
            }

            var temporaryPath = path + ".tmp";
            try
            {
                Directory.CreateDirectory(rootPath);
                File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(cache, JsonOptions));
                File.Move(temporaryPath, path, true);
            }
            catch
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch
                {
                }
            }
        }

        public void Clear(string accountId)
        {
            try
            {
                var path = ResolvePath(accountId);
                if (path.Length > 0 && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Account ids compare case-insensitively elsewhere, so the id is lowercased before
        /// hashing. A blank id has no file.
        /// </summary>
        private string ResolvePath(string accountId)
        {
            var normalized = (accountId ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized.Length == 0)
            {
                return string.Empty;
            }

            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
            return Path.Combine(rootPath, hash.Substring(0, 32) + ".json");
        }
    }
}
