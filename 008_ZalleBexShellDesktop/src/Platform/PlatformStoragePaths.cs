/*
 * Resolves the user data root and derives every platform file path from it. Nothing is cached:
 * each access re-reads the environment, so all derived paths follow the current root.
 * MigrateLegacyFile moves a file from the folder built by ResolveLegacyPlatformPath to its new
 * place and never throws.
 */
using System;
using System.IO;

namespace ZalleBex.Shell.Desktop.Platform {
    internal static class PlatformStoragePaths {
        public static string UserDataRoot {
            get {
                var authoritative = Environment.GetEnvironmentVariable("ZALLEBEX_USER_DATA_ROOT");
                if (!string.IsNullOrWhiteSpace(authoritative)) {
                    return Path.GetFullPath(Environment.ExpandEnvironmentVariables(authoritative));
                }
                var installRoot = Environment.GetEnvironmentVariable("ZALLEBEX_INSTALL_ROOT");
                if (!string.IsNullOrWhiteSpace(installRoot)) {
                    return Path.Combine(Path.GetFullPath(Environment.ExpandEnvironmentVariables(installRoot)), "user-data");
                }
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZalleBex",
                    "user-data");
            }
        }

        public static string PlatformRoot => Path.Combine(UserDataRoot, "platform");

        public static string AccountSessionPath => Path.Combine(PlatformRoot, "account-session.dat");

        public static string AccountLoginPreferencesPath => Path.Combine(PlatformRoot, "account-login-preferences.dat");

        public static string LibraryPreferencesPath => Path.Combine(PlatformRoot, "library-preferences.json");

        public static string AccountDataRoot => Path.Combine(PlatformRoot, "accounts");

        public static string CacheRoot => Path.Combine(UserDataRoot, "global", "cache");

        /// <summary>
        /// A null fileName becomes empty, which yields the legacy folder itself.
        /// </summary>
        public static string ResolveLegacyPlatformPath(string fileName) {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalleBex",
                "platform",
                fileName ?? string.Empty);
        }

        /// <summary>
        /// Moves only when the destination is missing, the legacy file exists, and the two resolve
        /// to different full paths ignoring case, so an existing destination always wins. Every
        /// exception is swallowed, so callers get no signal of failure.
        /// </summary>
        public static void MigrateLegacyFile(string destinationPath, string legacyPath) {
            try {
                if (File.Exists(destinationPath) || !File.Exists(legacyPath)) {
                    return;
                }
                var fullDestination = Path.GetFullPath(destinationPath);
                var fullLegacy = Path.GetFullPath(legacyPath);
                if (string.Equals(fullDestination, fullLegacy, StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
                // For a bare file name with no directory part, GetDirectoryName returns empty and
                // the move is skipped.
                var directory = Path.GetDirectoryName(destinationPath);
                if (string.IsNullOrWhiteSpace(directory)) {
                    return;
                }
                Directory.CreateDirectory(directory);
                File.Move(legacyPath, destinationPath);
            } catch {
            }
        }
    }
}
