/*
 * Decides whether the desktop shell shows detailed internal errors (Developer) or plain ones
 * (Consumer). Resolve first looks in environment variables for an explicit choice. Only when none
 * is found does it use heuristics on the product's paths, its source kind and the application base
 * directory. A path counts as a development build when a directory segment is exactly debugexe, or
 * when it sits under a repository root and has a debug, bin or .local segment. Every path check
 * catches its own errors and answers false, so a bad path can only push the result toward
 * Consumer.
 */
using System;
using System.IO;
using System.Linq;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.AppRuntime
{
    internal sealed class DesktopRuntimeDiagnosticsMode
    {
        private DesktopRuntimeDiagnosticsMode(DesktopErrorPresentationProfile presentationProfile)
        {
            PresentationProfile = presentationProfile;
        }

        public DesktopErrorPresentationProfile PresentationProfile { get; }

        /// <summary>
        /// True only for the Developer profile.
        /// </summary>
        public bool ShowInternalErrors
        {
            get
            {
                return PresentationProfile == DesktopErrorPresentationProfile.Developer;
            }
        }

        public static DesktopRuntimeDiagnosticsMode Resolve(ProductDefinition product)
        {
            // An explicit setting wins even when the path heuristics would say otherwise.
            DesktopErrorPresentationProfile? explicitProfile = ResolveExplicitProfile();
            if (explicitProfile.HasValue)
            {
                return new DesktopRuntimeDiagnosticsMode(explicitProfile.Value);
            }

            return new DesktopRuntimeDiagnosticsMode(
                IsDebugLikeProductSource(product)
                    ? DesktopErrorPresentationProfile.Developer
                    : DesktopErrorPresentationProfile.Consumer);
        }

        /// <summary>
        /// Runs the plain debugexe segment checks first, then the source kind, then the repository
        /// walk, which touches the file system. A null product skips the product paths, so only
        /// ZALLEBEX_ENTRY_ROOT and AppContext.BaseDirectory can still make this true.
        /// </summary>
        private static bool IsDebugLikeProductSource(ProductDefinition product)
        {
            if (IsUnderDebugExe(Environment.GetEnvironmentVariable("ZALLEBEX_ENTRY_ROOT")) ||
                IsUnderDebugExe(product?.RootDirectory) ||
                IsUnderDebugExe(product?.SourcePath) ||
                IsUnderDebugExe(product?.ExecPackPath))
            {
                return true;
            }

            if (IsAuthoringSource(product))
            {
                return true;
            }

            return IsLocalDevelopmentRuntimePath(product?.RootDirectory) ||
                   IsLocalDevelopmentRuntimePath(product?.SourcePath) ||
                   IsLocalDevelopmentRuntimePath(product?.ExecPackPath) ||
                   IsLocalDevelopmentRuntimePath(AppContext.BaseDirectory);
        }

        private static DesktopErrorPresentationProfile? ResolveExplicitProfile()
        {
            // Accepted values are compared without case. "developer", "debug" or "internal" give
            // Developer, and "consumer", "dist" or "release" give Consumer. Anything else,
            // including unset, falls through to the older switch.
            string rawProfile = Environment.GetEnvironmentVariable("ZALLEBEX_ERROR_PRESENTATION_PROFILE");
            if (string.Equals(rawProfile, "developer", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawProfile, "debug", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawProfile, "internal", StringComparison.OrdinalIgnoreCase))
            {
                return DesktopErrorPresentationProfile.Developer;
            }
            if (string.Equals(rawProfile, "consumer", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawProfile, "dist", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawProfile, "release", StringComparison.OrdinalIgnoreCase))
            {
                return DesktopErrorPresentationProfile.Consumer;
            }

            // This older switch can only turn Developer on. Any value other than 1, true or yes
            // returns null, so Resolve falls back to the heuristics.
            string rawLegacyMode = Environment.GetEnvironmentVariable("ZALLEBEX_SHOW_INTERNAL_ERRORS");
            if (!string.Equals(rawLegacyMode, "1", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(rawLegacyMode, "true", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(rawLegacyMode, "yes", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return DesktopErrorPresentationProfile.Developer;
        }

        /// <summary>
        /// True only when SourceKind equals "authoring-directory", ignoring case; a null product
        /// gives false.
        /// </summary>
        private static bool IsAuthoringSource(ProductDefinition product)
        {
            return string.Equals(
                product?.SourceKind,
                "authoring-directory",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches whole segments only, so C:\out\debugexe\app qualifies but C:\out\debugexe2\app
        /// does not.
        /// </summary>
        private static bool IsUnderDebugExe(string path)
        {
            return ContainsPathSegment(path, "debugexe");
        }

        /// <summary>
        /// Example: C:\src\repo\bin\Release\app counts, because of its bin segment, when
        /// C:\src\repo holds ZalleBex.sln and a products folder. The same folder copied
        /// outside that repository does not count.
        /// </summary>
        private static bool IsLocalDevelopmentRuntimePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                string fullPath = Path.GetFullPath(path);
                return IsUnderRepositoryRoot(fullPath) &&
                       (ContainsPathSegment(fullPath, "debug") ||
                        ContainsPathSegment(fullPath, "bin") ||
                        ContainsPathSegment(fullPath, ".local"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks up from the path, or from a file's parent directory, to the drive root. It looks
        /// for a folder holding both ZalleBex.sln and a products subfolder, and any error
        /// ends the walk with false.
        /// </summary>
        private static bool IsUnderRepositoryRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                DirectoryInfo directory = File.Exists(path)
                    ? new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty)
                    : new DirectoryInfo(Path.GetFullPath(path));
                while (directory != null)
                {
                    if (File.Exists(Path.Combine(directory.FullName, "ZalleBex.sln")) &&
                        Directory.Exists(Path.Combine(directory.FullName, "products")))
                    {
                        return true;
                    }

                    directory = directory.Parent;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A relative path is first resolved against the current directory, then split on both
        /// separator characters. Each segment must match exactly, ignoring case.
        /// </summary>
        private static bool ContainsPathSegment(string path, string segment)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(segment))
            {
                return false;
            }

            try
            {
                string[] segments = Path.GetFullPath(path)
                    .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                return segments.Any(item => string.Equals(item, segment, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }
    }
}
