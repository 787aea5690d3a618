/*
 * Defines the request method names and the client contract for a helper host, plus a per-session
 * token file used in the handshake. The two internal result classes are immutable holders: one for
 * the app name and handler registry, one pairing a dispatch outcome with the connection state.
 * TrainerHostSessionTokenFile.Create returns both the token and its file path. The caller must
 * keep that path and later pass it to Cleanup, which deletes the file and any session folders left
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalleBex.Contracts.Host;

namespace ZalleBex.HostClient
{
    /// <summary>
    /// These are const fields, so their values are copied into calling assemblies at compile time;
    /// other assemblies keep the old strings until they are rebuilt.
    /// </summary>
    public static class HostClientMethodNames
    {
        public const string AppGetInfo = "app.getInfo";
        public const string HostPrewarm = "host.prewarm";
        public const string HostInvalidateLicense = "host.invalidateLicense";
        public const string RuntimeAttach = "runtime.attach";
        public const string RuntimeConnectionState = "runtime.connectionState";
        public const string FeaturesList = "features.list";
        public const string FeaturesSetInputValues = "features.setInputValues";
        public const string FeaturesApply = "features.apply";
        public const string FeaturesToggle = "features.toggle";
        public const string CatalogsResolveItem = "catalogs.resolveItem";
    }

    internal sealed class TrainerHostSessionRegistrySnapshot
    {
        public TrainerHostSessionRegistrySnapshot(
            string appName,
            IReadOnlyList<HostActionHandlerDescriptorDto> handlerRegistry)
        {
            // Null inputs become an empty string and an empty array, so readers of both properties
            // never receive null.
            AppName = appName ?? string.Empty;
            HandlerRegistry = handlerRegistry ?? Array.Empty<HostActionHandlerDescriptorDto>();
        }
        public string AppName { get; }
        public IReadOnlyList<HostActionHandlerDescriptorDto> HandlerRegistry { get; }
    }

    internal sealed class TrainerHostSessionDispatchResult
    {
        public TrainerHostSessionDispatchResult(
            HostActionDispatchResultDto dispatchResult,
            HostConnectionStateDto connectionState)
        {
            // Unlike the snapshot, both values are stored exactly as given, null included.
            DispatchResult = dispatchResult;
            ConnectionState = connectionState;
        }
        public HostActionDispatchResultDto DispatchResult { get; }
        public HostConnectionStateDto ConnectionState { get; }
    }

    public interface ITrainerHostClient : IDisposable
    {
        Task<HostResponseDto> GetAppInfoAsync(CancellationToken cancellationToken);
        Task<HostResponseDto> AttachAsync(string processName, CancellationToken cancellationToken);
        Task<HostConnectionStateDto> GetConnectionStateAsync(CancellationToken cancellationToken);
        Task<HostResponseDto> ListFeaturesAsync(CancellationToken cancellationToken);
        Task<HostResponseDto> SetInputValuesAsync(
            string featureId,
            HostArgumentMap inputValues,
            CancellationToken cancellationToken);
        Task<HostResponseDto> ApplyFeatureAsync(
            string featureId,
            HostArgumentMap inputValues,
            CancellationToken cancellationToken,
            HostDynamicCatalogItemDto selectedRecord = null);
        Task<HostResponseDto> ToggleFeatureAsync(
            string featureId,
            bool enabled,
            HostArgumentMap inputValues,
            CancellationToken cancellationToken,
            HostDynamicCatalogItemDto selectedRecord = null);
        Task<HostResponseDto> ResolveCatalogItemAsync(
            string catalogId,
            string itemKey,
            CancellationToken cancellationToken);
        /// <summary>
        /// A general entry point that takes a request the caller has already built.
        /// </summary>
        Task<HostResponseDto> SendAsync(
            HostRequestDto request,
            CancellationToken cancellationToken);
    }

    internal static class TrainerHostSessionTokenFile
    {
        // Materializes a freshly generated session token in the user's
        // TEMP directory under a randomly-suffixed file name.
        public static string Create(string baseDirectory, out string token)
        {
            // The out token is assigned first, so if the folder creation or the write throws, the
            // caller still holds a token but gets no path.
            token = CreateToken();
            var sessionRoot = Path.Combine(Path.GetTempPath(), "ZalleBex", "session-tokens");
            Directory.CreateDirectory(sessionRoot);
            // The N format gives 32 hex digits with no dashes, so each session gets its own file
            // in the shared folder.
            var tokenPath = Path.Combine(
                sessionRoot,
                "trainer-host-session-" + Guid.NewGuid().ToString("N") + ".token");
            File.WriteAllText(tokenPath, token, Encoding.UTF8);
            return tokenPath;
        }

        public static void Cleanup(string path)
        {
            // A null or blank path means there is nothing to remove, so the method returns without
            // touching the file system.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                // The file must be removed first so its folder can be empty; the inner folder is
                // then tried before its parent, ZalleBex.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                TryDeleteEmptyDirectory(Path.GetDirectoryName(path));
                TryDeleteEmptyDirectory(Path.GetDirectoryName(Path.GetDirectoryName(path)));
            }
            catch
            {
            }
        }

        private static void TryDeleteEmptyDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return;
            }

            try
            {
                // A folder is deleted only when it has no files or subfolders, so folders still
                // holding other sessions' tokens are kept.
                if (Directory.GetFileSystemEntries(path).Length == 0)
                {
                    Directory.Delete(path);
                }
            }
            catch
            {
            }
        }

        private static string CreateToken()
        {
            var bytes = new byte[32];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }

            // For example, 32 bytes encode to 44 Base64 characters ending in one '='. Trimming it
            // leaves 43 characters, and the two replacements swap '+' and '/' for '-' and '_'.
            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }
    }
}
