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
using System.Diagnostics;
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

    /// <summary>
    /// The Shell's client of TrainerHost.exe. The first request starts the host, passing it a fresh pipe
    /// name, the session token file and the exec pack, waits for its pipe, and handshakes by sending the
    /// token as the first line and reading "ok" back. Requests and responses are then single lines of
    /// System.Text.Json text (default options), one request at a time. The resolver's licence context
    /// is injected into every feature request. When the host exits or the pipe breaks, the call returns
    /// a failed response carrying the exit code and stderr; the next call starts a new host. Dispose
    /// closes the pipe, ends the host and deletes the token file.
    /// </summary>
    public sealed class TrainerHostSessionClient : ITrainerHostClient
    {
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(20);
        private readonly HostClientOptions options;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly StringBuilder standardError = new StringBuilder();
        private Process hostProcess;
        private NamedPipeClientStream pipe;
        private StreamReader reader;
        private StreamWriter writer;
        private string tokenPath = string.Empty;
        private bool disposed;

        public TrainerHostSessionClient(HostClientOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        internal TrainerHostSessionRegistrySnapshot RegistrySnapshot { get; private set; }

        public async Task<HostResponseDto> GetAppInfoAsync(CancellationToken cancellationToken)
        {
            HostResponseDto response = await SendAsync(CreateRequest(HostClientMethodNames.AppGetInfo, new Dictionary<string, object>()), cancellationToken).ConfigureAwait(false);
            if (response.Success)
            {
                RegistrySnapshot = new TrainerHostSessionRegistrySnapshot(
                    ReadResult<string>(response, "appName"),
                    ReadResult<List<HostActionHandlerDescriptorDto>>(response, "handlerRegistry"));
                response.Result["appName"] = RegistrySnapshot.AppName;
                response.Result["handlerRegistry"] = RegistrySnapshot.HandlerRegistry;
            }

            return response;
        }

        public Task<HostResponseDto> AttachAsync(string processName, CancellationToken cancellationToken)
        {
            return SendTypedAsync(HostClientMethodNames.RuntimeAttach, new Dictionary<string, object> { ["processName"] = processName ?? string.Empty }, cancellationToken);
        }

        public async Task<HostConnectionStateDto> GetConnectionStateAsync(CancellationToken cancellationToken)
        {
            HostResponseDto response = await SendTypedAsync(HostClientMethodNames.RuntimeConnectionState, new Dictionary<string, object>(), cancellationToken).ConfigureAwait(false);
            return ReadResult<HostConnectionStateDto>(response, "connectionState")
                ?? new HostConnectionStateDto
                {
                    Status = "disconnected",
                    TargetProcessName = options.TargetProcess,
                    ValidationMessage = response.Error?.Message ?? string.Empty
                };
        }

        public Task<HostResponseDto> ListFeaturesAsync(CancellationToken cancellationToken)
        {
            return SendAsync(CreateRequest(HostClientMethodNames.FeaturesList, new Dictionary<string, object>()), cancellationToken);
        }

        public Task<HostResponseDto> SetInputValuesAsync(string featureId, HostArgumentMap inputValues, CancellationToken cancellationToken)
        {
            return SendTypedAsync(HostClientMethodNames.FeaturesSetInputValues, CreateFeatureArguments(featureId, inputValues, null), cancellationToken);
        }

        public Task<HostResponseDto> ApplyFeatureAsync(string featureId, HostArgumentMap inputValues, CancellationToken cancellationToken, HostDynamicCatalogItemDto selectedRecord = null)
        {
            return SendTypedAsync(HostClientMethodNames.FeaturesApply, CreateFeatureArguments(featureId, inputValues, selectedRecord), cancellationToken);
        }

        public Task<HostResponseDto> ToggleFeatureAsync(string featureId, bool enabled, HostArgumentMap inputValues, CancellationToken cancellationToken, HostDynamicCatalogItemDto selectedRecord = null)
        {
            Dictionary<string, object> arguments = CreateFeatureArguments(featureId, inputValues, selectedRecord);
            arguments["enabled"] = enabled;
            return SendTypedAsync(HostClientMethodNames.FeaturesToggle, arguments, cancellationToken);
        }

        public Task<HostResponseDto> ResolveCatalogItemAsync(string catalogId, string itemKey, CancellationToken cancellationToken)
        {
            return SendAsync(
                CreateRequest(HostClientMethodNames.CatalogsResolveItem, new Dictionary<string, object> { ["catalogId"] = catalogId ?? string.Empty, ["itemKey"] = itemKey ?? string.Empty }),
                cancellationToken);
        }

        public async Task<HostResponseDto> SendAsync(HostRequestDto request, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            request.Arguments ??= new Dictionary<string, object>();
            if (!request.Arguments.ContainsKey("licenseContext") || request.Arguments["licenseContext"] == null)
            {
                request.Arguments["licenseContext"] = HostClientLicenseContextResolver.ResolveContext(options);
            }

            request.Arguments["grantedLicenseGates"] = HostClientLicenseContextResolver.ResolveGrantedGates(options);
            string line = JsonSerializer.Serialize(request);
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(nameof(TrainerHostSessionClient));
                }

                try
                {
                    await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
                    // Once sent, a request is always read to its end so that the next response lines up.
                    await writer.WriteLineAsync(line).ConfigureAwait(false);
                    string responseLine = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (responseLine == null)
                    {
                        throw new IOException("TrainerHost 关闭了管道。");
                    }

                    return JsonSerializer.Deserialize<HostResponseDto>(responseLine) ?? throw new IOException("TrainerHost 返回了空响应。");
                }
                catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
                {
                    string message = DescribeFailure(ex.Message);
                    CloseHost();
                    return new HostResponseDto
                    {
                        Success = false,
                        Error = new HostErrorDto { Code = "host_unavailable", Message = message }
                    };
                }
            }
            finally
            {
                gate.Release();
            }
        }

        public void Dispose()
        {
            gate.Wait();
            try
            {
                disposed = true;
                CloseHost();
            }
            finally
            {
                gate.Release();
            }
        }

        private async Task<HostResponseDto> SendTypedAsync(string method, Dictionary<string, object> arguments, CancellationToken cancellationToken)
        {
            HostResponseDto response = await SendAsync(CreateRequest(method, arguments), cancellationToken).ConfigureAwait(false);
            if (response.Result != null)
            {
                TrainerHostSessionDispatchResult typed = new TrainerHostSessionDispatchResult(
                    ReadResult<HostActionDispatchResultDto>(response, "dispatchResult"),
                    ReadResult<HostConnectionStateDto>(response, "connectionState"));
                if (typed.DispatchResult != null)
                {
                    response.Result["dispatchResult"] = typed.DispatchResult;
                }

                if (typed.ConnectionState != null)
                {
                    response.Result["connectionState"] = typed.ConnectionState;
                }
            }

            return response;
        }

        private static HostRequestDto CreateRequest(string method, Dictionary<string, object> arguments)
        {
            return new HostRequestDto { RequestId = method, Method = method, Arguments = arguments };
        }

        private static Dictionary<string, object> CreateFeatureArguments(string featureId, HostArgumentMap inputValues, HostDynamicCatalogItemDto selectedRecord)
        {
            return new Dictionary<string, object>
            {
                ["featureId"] = featureId ?? string.Empty,
                ["inputValues"] = inputValues ?? new HostArgumentMap(),
                ["selectedRecord"] = selectedRecord
            };
        }

        private static T ReadResult<T>(HostResponseDto response, string key)
        {
            if (response?.Result == null || !response.Result.TryGetValue(key, out object value) || value == null)
            {
                return default;
            }

            return value is JsonElement element ? element.Deserialize<T>() : value is T typed ? typed : default;
        }

        private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
        {
            if (pipe != null && pipe.IsConnected)
            {
                return;
            }

            CloseHost();
            if (!File.Exists(options.TrainerHostExecutablePath))
            {
                throw new IOException("未找到 TrainerHost.exe: " + options.TrainerHostExecutablePath);
            }

            string pipeName = "ZalleBex.TrainerHost." + Guid.NewGuid().ToString("N");
            tokenPath = TrainerHostSessionTokenFile.Create(AppContext.BaseDirectory, out string token);
            // TrainerHost.exe is a .NET Framework program; off Windows it runs under Mono.
            bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = windows ? options.TrainerHostExecutablePath : "mono",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            if (!windows)
            {
                startInfo.ArgumentList.Add(options.TrainerHostExecutablePath);
            }

            foreach (string argument in new[] { "--pipe", pipeName, "--session-token-file", tokenPath, "--exec-pack", options.ExecPackPath })
            {
                startInfo.ArgumentList.Add(argument ?? string.Empty);
            }

            lock (standardError)
            {
                standardError.Clear();
            }

            hostProcess = Process.Start(startInfo);
            hostProcess.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    lock (standardError)
                    {
                        standardError.AppendLine(e.Data);
                    }
                }
            };
            hostProcess.BeginErrorReadLine();

            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            Stopwatch elapsed = Stopwatch.StartNew();
            while (!pipe.IsConnected)
            {
                if (hostProcess.HasExited)
                {
                    throw new IOException("TrainerHost 启动后退出。");
                }

                if (elapsed.Elapsed > StartTimeout)
                {
                    throw new TimeoutException("等待 TrainerHost 管道超时。");
                }

                try
                {
                    await pipe.ConnectAsync(200, cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                }
            }

            reader = new StreamReader(pipe, new UTF8Encoding(false));
            writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            await writer.WriteLineAsync(token).ConfigureAwait(false);
            if (!string.Equals(await reader.ReadLineAsync().ConfigureAwait(false), "ok", StringComparison.Ordinal))
            {
                throw new IOException("TrainerHost 握手失败。");
            }
        }

        private string DescribeFailure(string message)
        {
            string exitCode = string.Empty;
            if (hostProcess != null && hostProcess.WaitForExit(2000))
            {
                hostProcess.WaitForExit();
                exitCode = " exitCode=" + hostProcess.ExitCode;
            }

            lock (standardError)
            {
                return message + exitCode + (standardError.Length > 0 ? " stderr=" + standardError.ToString().Trim() : string.Empty);
            }
        }

        private void CloseHost()
        {
            try
            {
                // Disposing flushes a line the broken pipe did not take; the pipe is closed anyway.
                writer?.Dispose();
            }
            catch (IOException)
            {
            }

            reader?.Dispose();
            pipe?.Dispose();
            writer = null;
            reader = null;
            pipe = null;
            if (hostProcess != null)
            {
                try
                {
                    if (!hostProcess.WaitForExit(3000))
                    {
                        hostProcess.Kill();
                        hostProcess.WaitForExit(3000);
                    }
                }
                catch (InvalidOperationException)
                {
                }

                hostProcess.Dispose();
                hostProcess = null;
            }

            TrainerHostSessionTokenFile.Cleanup(tokenPath);
            tokenPath = string.Empty;
        }
    }
}
