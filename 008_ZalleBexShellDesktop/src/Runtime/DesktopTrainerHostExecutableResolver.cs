/*
 * Builds an ordered list of existing TrainerHost.exe paths from several sources and tolerates bad
 * input along the way. A file named by ZALLEBEX_HOST_EXE comes first. Paths bound by a
 * product-install.manifest next to the exec pack follow, and a Debug build in a source checkout
 * holding ZalleBex.sln comes last. For the manifest, a v2 platform manifest resolved through
 * platform.current.json wins outright; otherwise the shared host dependency is tried through a
 * staging folder and each install root. Each step catches I/O and parse errors and drops that
 * candidate, so a broken path or file shortens the list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZalleBex.Contracts.Packs;
using ZalleBex.Contracts.Platform;

namespace ZalleBex.Shell.Desktop.Runtime
{
    internal static class DesktopTrainerHostExecutableResolver
    {
        private const string InstallRootEnvironmentVariable = "ZALLEBEX_INSTALL_ROOT";
        /// <summary>
        /// Its value is used as given, so a relative path resolves against the current directory.
        /// </summary>
        private const string HostExecutableEnvironmentVariable = "ZALLEBEX_HOST_EXE";

        /// <summary>
        /// With an empty pack path no manifest is searched, so the result is the environment
        /// override if that file exists, else the checkout build, else an empty string.
        /// </summary>
        public static string ResolveDevelopmentPath()
        {
            return ResolveCandidatePaths(string.Empty).FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Whitespace entries are removed and duplicates are compared ignoring case, since Windows
        /// paths are case-insensitive.
        /// </summary>
        public static IReadOnlyList<string> ResolveCandidatePaths(string execPackPath)
        {
            var candidates = new List<string>();
            AddExplicitHostCandidate(candidates);
            candidates.AddRange(ResolveManifestBoundPaths(execPackPath));

            string developmentPath = ResolveRepositoryDevelopmentPath();
            if (!string.IsNullOrWhiteSpace(developmentPath))
            {
                candidates.Add(developmentPath);
            }

            return candidates
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Adds the override only when the file exists; a malformed value makes GetFullPath throw,
        /// and the empty catch simply skips it.
        /// </summary>
        private static void AddExplicitHostCandidate(ICollection<string> candidates)
        {
            string configuredPath = Environment.GetEnvironmentVariable(HostExecutableEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(configuredPath))
            {
                return;
            }

            try
            {
                string fullPath = Path.GetFullPath(configuredPath);
                if (File.Exists(fullPath))
                {
                    candidates.Add(fullPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns nothing when no manifest sits beside the pack, and returns only the
        /// platform-bound path when one is found, so the older shared host lookup runs only as a
        /// fallback.
        /// </summary>
        private static IEnumerable<string> ResolveManifestBoundPaths(string execPackPath)
        {
            string manifestPath = ResolveInstallManifestPath(execPackPath);
            if (string.IsNullOrWhiteSpace(manifestPath))
            {
                yield break;
            }

            string platformBoundPath = ResolvePlatformManifestBoundHostPath(manifestPath);
            if (!string.IsNullOrWhiteSpace(platformBoundPath))
            {
                yield return platformBoundPath;
                yield break;
            }

            // C# forbids yield return inside a try that has a catch, so parsing assigns to a local
            // first and any failure ends the sequence. The options accept trailing commas,
            // comments and any property casing.
            ProductInstallManifestDocument manifest;
            try
            {
                manifest = JsonSerializer.Deserialize<ProductInstallManifestDocument>(
                    File.ReadAllText(manifestPath),
                    new JsonSerializerOptions
                    {
                        AllowTrailingCommas = true,
                        PropertyNameCaseInsensitive = true,
                        ReadCommentHandling = JsonCommentHandling.Skip
                    });
            }
            catch
            {
                yield break;
            }

            // The host must be listed as a shared requirement whose Component is "host" in any
            // casing; without it nothing more is yielded.
            var hostDependency = manifest?.Requires?.Shared?
                .FirstOrDefault(dependency => string.Equals(
                    dependency?.Component,
                    "host",
                    StringComparison.OrdinalIgnoreCase));
            if (hostDependency == null)
            {
                yield break;
            }

            // The staging copy is yielded ahead of every install root.
            string stagingPath = ResolveStagingHostPath(manifestPath);
            if (!string.IsNullOrWhiteSpace(stagingPath) && File.Exists(stagingPath))
            {
                yield return stagingPath;
            }

            foreach (string installRoot in BuildManifestInstallRootCandidates(manifestPath))
            {
                string sharedHostRoot = manifest.InstallLayout?.SharedHostRelativeRoot ?? "shared/host/net48";
                if (string.IsNullOrWhiteSpace(hostDependency.MinVersion))
                {
                    continue;
                }

                string executablePath;
                try
                {
                    // Example: root %LOCALAPPDATA%\ZalleBex, the default "shared/host/net48" and
                    // MinVersion "1.2.0" give
                    // ...\ZalleBex\shared\host\net48\1.2.0\TrainerHost.exe.
                    executablePath = Path.GetFullPath(Path.Combine(
                        installRoot,
                        NormalizeRelativePath(sharedHostRoot),
                        hostDependency.MinVersion,
                        "TrainerHost.exe"));
                }
                catch
                {
                    continue;
                }

                if (File.Exists(executablePath))
                {
                    yield return executablePath;
                }
            }
        }

        /// <summary>
        /// Returns an empty string unless the manifest parses with the exact v2 schema string and
        /// names a host ComponentId. When the binding mode does not use platform current, it must
        /// also carry a ContentHash. One try wraps the whole search, so a malformed
        /// platform.current.json under any root ends it with an empty string.
        /// </summary>
        private static string ResolvePlatformManifestBoundHostPath(string manifestPath)
        {
            try
            {
                var manifest = JsonSerializer.Deserialize<PlatformProductInstallManifestDocument>(
                    File.ReadAllBytes(manifestPath),
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                if (!string.Equals(
                        manifest?.SchemaVersion,
                        "zallebex.product-install-manifest.v2",
                        StringComparison.Ordinal) ||
                    string.IsNullOrWhiteSpace(manifest.Host?.ComponentId) ||
                    (!PlatformComponentBindingModes.UsesPlatformCurrent(manifest.Host.BindingMode) &&
                     string.IsNullOrWhiteSpace(manifest.Host.ContentHash)))
                {
                    return string.Empty;
                }

                // Roots are tried in order and the first root whose current-state file lists the
                // component with an existing executable wins.
                foreach (var installRoot in BuildManifestInstallRootCandidates(manifestPath))
                {
                    var currentPath = Path.Combine(installRoot, "platform.current.json");
                    if (!File.Exists(currentPath))
                    {
                        continue;
                    }

                    var current = JsonSerializer.Deserialize<PlatformCurrentStateDocument>(
                        File.ReadAllBytes(currentPath),
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });
                    var component = (current?.Components ?? new List<PlatformCurrentComponentStateDescriptor>())
                        .FirstOrDefault(value => string.Equals(
                            value?.ComponentId,
                            manifest.Host.ComponentId,
                            StringComparison.Ordinal));
                    if (component == null || string.IsNullOrWhiteSpace(component.RelativePath))
                    {
                        continue;
                    }

                    // When the binding is not platform current, the installed component's hash
                    // must equal the manifest's, ignoring case; otherwise this root is skipped.
                    if (!PlatformComponentBindingModes.UsesPlatformCurrent(manifest.Host.BindingMode) &&
                        !string.Equals(
                            component.ContentHash,
                            manifest.Host.ContentHash,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string executablePath = Path.GetFullPath(Path.Combine(
                        installRoot,
                        NormalizeRelativePath(component.RelativePath),
                        "TrainerHost.exe"));
                    if (File.Exists(executablePath))
                    {
                        return executablePath;
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Only a directory containing ZalleBex.sln counts as a checkout root, and ancestors
        /// closest to the start folders are tried first.
        /// </summary>
        private static string ResolveRepositoryDevelopmentPath()
        {
            foreach (string root in BuildRootCandidates())
            {
                if (!File.Exists(Path.Combine(root, "ZalleBex.sln")))
                {
                    continue;
                }

                string exePath = Path.Combine(root, "native", "TrainerHost", "bin", "Debug", "net48", "TrainerHost.exe");
                if (File.Exists(exePath))
                {
                    return exePath;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Gives the roots in this order: the ZALLEBEX_INSTALL_ROOT value,
        /// LocalApplicationData\ZalleBex, then the root inferred from the manifest location. Each
        /// is made absolute, and entries that fail or repeat are dropped.
        /// </summary>
        private static IEnumerable<string> BuildManifestInstallRootCandidates(string manifestPath)
        {
            var candidates = new List<string>();
            string configuredInstallRoot = Environment.GetEnvironmentVariable(InstallRootEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(configuredInstallRoot))
            {
                candidates.Add(configuredInstallRoot);
            }

            string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(localApplicationData))
            {
                candidates.Add(Path.Combine(localApplicationData, "ZalleBex"));
            }

            string derivedInstallRoot = InferInstalledRoot(manifestPath);
            if (!string.IsNullOrWhiteSpace(derivedInstallRoot))
            {
                candidates.Add(derivedInstallRoot);
            }

            return candidates
                .Select(path => ResolveDirectoryPath(path))
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An existing file path is anchored at its folder. Any other path, even one that does not
        /// exist, is treated as the folder itself, and the manifest counts only if it exists there.
        /// </summary>
        private static string ResolveInstallManifestPath(string execPackPath)
        {
            if (string.IsNullOrWhiteSpace(execPackPath))
            {
                return string.Empty;
            }

            try
            {
                string fullPath = Path.GetFullPath(execPackPath);
                string anchorPath = File.Exists(fullPath)
                    ? Path.GetDirectoryName(fullPath) ?? string.Empty
                    : fullPath;
                if (string.IsNullOrWhiteSpace(anchorPath))
                {
                    return string.Empty;
                }

                string manifestPath = Path.Combine(anchorPath, "product-install.manifest");
                return File.Exists(manifestPath) ? manifestPath : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Applies only when the manifest sits in a folder named "product" whose parent is named
        /// "app". Example: ...\app\product\product-install.manifest gives
        /// ...\app\host\TrainerHost.exe. Existence is checked by the caller.
        /// </summary>
        private static string ResolveStagingHostPath(string manifestPath)
        {
            try
            {
                var productDirectory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(manifestPath)) ?? string.Empty);
                var appDirectory = productDirectory.Parent;
                if (!productDirectory.Name.Equals("product", StringComparison.OrdinalIgnoreCase) ||
                    appDirectory == null ||
                    !appDirectory.Name.Equals("app", StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }

                return Path.Combine(appDirectory.FullName, "host", "TrainerHost.exe");
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Walks up from the manifest folder to the nearest "products" folder and returns its
        /// parent. Example: C:\X\products\foo\product-install.manifest gives C:\X.
        /// </summary>
        private static string InferInstalledRoot(string manifestPath)
        {
            try
            {
                var current = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(manifestPath)) ?? string.Empty);
                // The loop stops at a folder with no parent, so a drive root is never tested as
                // "products".
                while (current?.Parent != null)
                {
                    if (current.Name.Equals("products", StringComparison.OrdinalIgnoreCase))
                    {
                        return current.Parent.FullName;
                    }

                    current = current.Parent;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts both slash kinds to the platform separator and strips leading ones, because
        /// Path.Combine drops earlier parts when a later part is rooted. Example:
        /// "/shared/host/net48" becomes "shared\host\net48" on Windows.
        /// </summary>
        private static string NormalizeRelativePath(string value)
        {
            return (value ?? string.Empty)
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Collects every ancestor of the application base directory and then of the current
        /// directory, including the roots, with duplicates removed.
        /// </summary>
        private static IEnumerable<string> BuildRootCandidates()
        {
            var roots = new List<string>();
            TryAppendAncestors(roots, AppContext.BaseDirectory);
            TryAppendAncestors(roots, Directory.GetCurrentDirectory());
            return roots
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ancestors are added from the start folder upward. An invalid start path adds nothing,
        /// and the empty catch skips it.
        /// </summary>
        private static void TryAppendAncestors(ICollection<string> candidates, string startPath)
        {
            if (string.IsNullOrWhiteSpace(startPath))
            {
                return;
            }

            try
            {
                var current = new DirectoryInfo(Path.GetFullPath(startPath));
                while (current != null)
                {
                    candidates.Add(current.FullName);
                    current = current.Parent;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the absolute form of the path, or an empty string when the path is blank or
        /// GetFullPath throws, so callers can filter it out.
        /// </summary>
        private static string ResolveDirectoryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
