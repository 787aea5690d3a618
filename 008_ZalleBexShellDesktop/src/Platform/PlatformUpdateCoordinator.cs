/*
 * Checks for, verifies and stages platform updates, and keeps the result as a snapshot that the UI
 * reads through Current and StateChanged. CheckAndPrepareAsync is the single entry point. It reads
 * the installed state, downloads the manifest within eight seconds and verifies it. It then
 * decides rollout eligibility and whether the release sequence differs, and downloads only the
 * changed required artifacts into a per-release incoming folder. Every outcome, including each
 * failure, replaces the snapshot under syncRoot and is written to a small JSON state file, so the
 * next launch starts from the last result. A ready update then moves through
 * WaitForActiveProductToExit and BeginApplying, and through MarkApplyFailed if the installer
 * cannot be launched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalleBex.Contracts.Platform;
using ZalleBex.PlatformCore;

namespace ZalleBex.Shell.Desktop.Platform
{
    /// <summary>
    /// Holds one update snapshot. All reads and writes of snapshot and disposed go through
    /// syncRoot, while operationGate keeps at most one check running at a time.
    /// </summary>
    internal sealed class PlatformUpdateCoordinator : IDisposable
    {
        /// <summary>
        /// Used by the public constructor, so every coordinator built that way shares one
        /// HttpClient and its connections; the internal constructor accepts any other client.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient();

        /// <summary>
        /// Upper bound on manifest size of 2 MiB, enforced from Content-Length and again while the
        /// body is streamed.
        /// </summary>
        private const int MaximumManifestBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Fixed headroom of 128 MiB, added on top of twice each artifact's size when free space is
        /// checked.
        /// </summary>
        private const long UpdateDiskReserveBytes = 128L * 1024 * 1024;

        private readonly PlatformRuntimeContext runtimeContext;
        private readonly PlatformInstallService installService;
        private readonly PlatformManifestVerifier manifestVerifier;
        private readonly HttpClient httpClient;
        /// <summary>
        /// JSON file under UserDataRoot\platform that holds the last check time and the last
        /// failure; it is always written through WriteAllBytesAtomic.
        /// </summary>
        private readonly string persistentStatePath;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Single slot. CheckAndPrepareAsync waits on it with a zero timeout, so a second
        /// concurrent check returns at once instead of queuing behind the first.
        /// </summary>
        private readonly SemaphoreSlim operationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled by Dispose and linked into both the manifest token and the download token, so
        /// disposing stops an in-flight check.
        /// </summary>
        private readonly CancellationTokenSource lifetimeCancellation = new CancellationTokenSource();
        /// <summary>
        /// Guarded by syncRoot and only ever replaced whole through SetSnapshot.
        /// </summary>
        private PlatformUpdateSnapshot snapshot;
        private bool disposed;

        public PlatformUpdateCoordinator(PlatformRuntimeContext runtimeContext)
            : this(runtimeContext, PlatformEmbeddedTrust.CreateKeyRing(), SharedHttpClient)
        {
        }

        /// <summary>
        /// Both constructors end here, and the same key ring backs both the install service and the
        /// manifest verifier. The first snapshot is rebuilt from the persisted state: a stored
        /// failure message restores a Failed snapshot, and otherwise the snapshot is NotChecked
        /// with the last check time.
        /// </summary>
        internal PlatformUpdateCoordinator(
            PlatformRuntimeContext runtimeContext,
            PlatformTrustKeyRing trustKeyRing,
            HttpClient httpClient)
        {
            this.runtimeContext = runtimeContext ?? throw new ArgumentNullException(nameof(runtimeContext));
            if (trustKeyRing == null)
            {
                throw new ArgumentNullException(nameof(trustKeyRing));
            }

            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            installService = new PlatformInstallService(trustKeyRing);
            manifestVerifier = new PlatformManifestVerifier(trustKeyRing);
            persistentStatePath = Path.Combine(runtimeContext.UserDataRoot, "platform", "platform-update-state.json");
            PlatformUpdatePersistentState persisted = ReadPersistentState();
            // A persisted failure without its own time falls back to the last check time and then
            // to now, so the restored Failed snapshot always carries a timestamp.
            snapshot = string.IsNullOrWhiteSpace(persisted.LastFailureMessage)
                ? PlatformUpdateSnapshot.NotChecked(runtimeContext.PlatformVersion, persisted.LastCheckedAtUtc)
                : PlatformUpdateSnapshot.Failed(
                    runtimeContext.PlatformVersion,
                    persisted.LastFailureLatestVersion,
                    persisted.LastFailureAtUtc ?? persisted.LastCheckedAtUtc ?? DateTime.UtcNow,
                    persisted.LastFailureUpdateRequired,
                    FormatPersistedFailureMessage(persisted));
        }

        /// <summary>
        /// Raised after every snapshot change, on whichever thread made the change. After the
        /// awaits with ConfigureAwait(false) that may be a pool thread, so UI handlers must marshal
        /// back to the UI thread.
        /// </summary>
        public event EventHandler StateChanged;

        public PlatformUpdateSnapshot Current
        {
            get
            {
                lock (syncRoot)
                {
                    return snapshot;
                }
            }
        }

        /// <summary>
        /// Reads the snapshot once through Current, so the answer reflects the state at the moment
        /// of the call.
        /// </summary>
        public bool CanOpenProducts
        {
            get { return Current.ProductLaunchBlocked == false; }
        }

        /// <summary>
        /// Takes the same path as a check with manual false and no caller token; it still stops on
        /// Dispose and on the eight-second manifest limit.
        /// </summary>
        public Task StartAutomaticCheckAsync()
        {
            return CheckAndPrepareAsync(false);
        }

        /// <summary>
        /// Runs one full check. Any failure becomes a Failed snapshot plus a persisted failure
        /// record and is not rethrown; only cancellation requested through cancellationToken or
        /// by Dispose propagates to the caller. Throws ObjectDisposedException after Dispose.
        /// </summary>
        public async Task CheckAndPrepareAsync(bool manual, CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            // Because this early return sits before the try, the finally never releases a slot
            // that this call did not take.
            if (!await operationGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            // Set once the manifest has been verified and the release differs. From then on,
            // failures are reported as a required update that failed, and they are persisted with
            // stage download or prepare instead of check.
            bool updateVerified = false;
            string currentVersion = runtimeContext.PlatformVersion;
            string latestVersion = string.Empty;
            string releaseNotes = string.Empty;
            DateTime checkedAtUtc = DateTime.UtcNow;

            PlatformDiagnosticLog.WriteInfo(
                "update.check_started",
                "Platform update check started.",
                new Dictionary<string, object>
                {
                    ["manual"] = manual
                });

            try
            {
                // The installed state file, not runtimeContext, supplies the current version, the
                // release sequence and the manifest hash used below.
                PlatformCurrentStateDocument currentState = installService.ReadCurrentState(runtimeContext.InstallRoot);
                currentVersion = currentState.PlatformVersion;
                SetSnapshot(PlatformUpdateSnapshot.Checking(currentVersion, Current.LastCheckedAtUtc, "正在检查更新"));

                byte[] manifestBytes;
                // Linked to the caller and to Dispose, with its own eight-second limit; that limit
                // covers only the manifest download, not the artifact downloads.
                using (CancellationTokenSource checkTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetimeCancellation.Token))
                {
                    checkTimeout.CancelAfter(TimeSpan.FromSeconds(8));
                    manifestBytes = await DownloadManifestAsync(runtimeContext.PlatformUpdateManifestUrl, checkTimeout.Token).ConfigureAwait(false);
                }

                // The check time is taken after the download, so verification and every snapshot
                // below use the moment the manifest actually arrived.
                checkedAtUtc = DateTime.UtcNow;
                // Hashes the raw bytes before parsing, so verification and the prepared folder
                // name both refer to exactly what was downloaded.
                string manifestSha256 = PlatformContentHash.Sha256Hex(manifestBytes);
                PlatformUpdateManifestDocument manifest = JsonSerializer.Deserialize<PlatformUpdateManifestDocument>(
                    manifestBytes,
                    PlatformJson.Options);
                if (manifest == null)
                {
                    throw new InvalidDataException("平台更新清单无法解析。");
                }

                // The comparison is ordinal, so even a difference in letter case becomes a data
                // error, and the general catch reports it as a verification failure.
                if (!string.Equals(manifest.Channel, runtimeContext.Channel, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("平台更新通道与当前安装不一致。");
                }

                // A PlatformReleaseSequenceDowngradeException raised from here or later is caught
                // below and reported as up to date rather than as a failure.
                manifestVerifier.Verify(
                    manifest,
                    manifestSha256,
                    checkedAtUtc,
                    currentState.ReleaseSequence,
                    currentState.ReleaseManifestSha256);

                latestVersion = manifest.PlatformVersion;
                releaseNotes = manifest.ReleaseNotes?.Trim() ?? string.Empty;
                // An installation outside the rollout is shown as up to date with the manifest's
                // version and notes, and nothing is downloaded. The same installation gets the
                // same answer on every check while the seed and percentage stay unchanged.
                if (!IsRolloutEligible(runtimeContext.InstallationId, manifest.Rollout.CohortSeed, manifest.Rollout.Percentage))
                {
                    SetSnapshot(PlatformUpdateSnapshot.UpToDate(
                        currentVersion,
                        latestVersion,
                        checkedAtUtc,
                        "当前已是最新版本",
                        releaseNotes));
                    PersistLastCheckedAtUtc(checkedAtUtc);
                    return;
                }

                // Equal sequences mean there is nothing to install; the decision compares sequence
                // numbers, not version strings.
                if (manifest.Release.ReleaseSequence == currentState.ReleaseSequence)
                {
                    SetSnapshot(PlatformUpdateSnapshot.UpToDate(
                        currentVersion,
                        latestVersion,
                        checkedAtUtc,
                        "当前已是最新版本",
                        releaseNotes));
                    PersistLastCheckedAtUtc(checkedAtUtc);
                    return;
                }

                updateVerified = true;
                // Computed before the space check, so only the changed artifacts count toward the
                // space required.
                IReadOnlyList<PlatformArtifactDescriptor> changedArtifacts = ResolveChangedArtifacts(currentState, manifest);
                EnsureUpdateDiskSpace(changedArtifacts);
                // Linked to the caller and to Dispose only; this token adds no time limit of its
                // own, so long artifact downloads are not cut off by a timer.
                using (CancellationTokenSource downloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetimeCancellation.Token))
                {
                    PlatformPreparedUpdate prepared = await PrepareUpdateAsync(
                        manifest,
                        manifestBytes,
                        manifestSha256,
                        changedArtifacts,
                        currentVersion,
                        checkedAtUtc,
                        downloadTimeout.Token).ConfigureAwait(false);
                    // Set only after every changed artifact has downloaded, so ReadyToRestart
                    // always carries a complete PreparedUpdate.
                    SetSnapshot(PlatformUpdateSnapshot.ReadyToRestart(
                        currentVersion,
                        latestVersion,
                        checkedAtUtc,
                        prepared,
                        releaseNotes));
                    PlatformDiagnosticLog.WriteInfo(
                        "update.prepared",
                        "A verified platform update is ready to apply.",
                        new Dictionary<string, object>
                        {
                            ["currentVersion"] = currentVersion,
                            ["latestVersion"] = latestVersion,
                            ["changedArtifactCount"] = changedArtifacts.Count
                        });
                }
                // Writes a fresh state that holds only the time, which also clears any failure
                // stored by an earlier check.
                PersistLastCheckedAtUtc(checkedAtUtc);
            }
            catch (PlatformReleaseSequenceDowngradeException downgrade)
            {
                PlatformDiagnosticLog.WriteInfo(
                    "update.local_version_newer",
                    "The local platform release is newer than the published update.",
                    new Dictionary<string, object>
                    {
                        ["manual"] = manual,
                        ["currentVersion"] = currentVersion,
                        ["acceptedReleaseSequence"] = downgrade.AcceptedReleaseSequence,
                        ["incomingReleaseSequence"] = downgrade.IncomingReleaseSequence
                    });
                SetSnapshot(PlatformUpdateSnapshot.UpToDate(currentVersion, string.Empty, checkedAtUtc, "当前已是最新版本"));
                PersistLastCheckedAtUtc(checkedAtUtc);
            }
            catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested == false
                && lifetimeCancellation.Token.IsCancellationRequested == false)
            {
                PlatformDiagnosticLog.WriteException(
                    "update.timeout",
                    ex,
                    "Platform update check or download timed out.",
                    new Dictionary<string, object>
                    {
                        ["updateVerified"] = updateVerified
                    });
                SetSnapshot(PlatformUpdateSnapshot.Failed(
                    currentVersion,
                    latestVersion,
                    checkedAtUtc,
                    updateVerified,
                    AppendSupportReference(updateVerified
                        ? "平台更新下载超时，请重新尝试"
                        : "暂时无法检查更新，可继续使用当前版本"),
                    releaseNotes));
                // The snapshot message carries the support reference but the persisted message
                // does not. The reference is stored in its own field and rejoined by
                // FormatPersistedFailureMessage on the next start.
                PersistFailure(
                    checkedAtUtc,
                    updateVerified ? "download" : "check",
                    updateVerified
                        ? "平台更新下载超时，请重新尝试"
                        : "暂时无法检查更新，可继续使用当前版本",
                    updateVerified,
                    latestVersion);
            }
            catch (HttpRequestException ex)
            {
                // Also covers non-success status codes, since EnsureSuccessStatusCode raises
                // HttpRequestException; the user message is chosen by updateVerified in the same
                // way as the timeout path.
                PlatformDiagnosticLog.WriteException(
                    "update.network_failed",
                    ex,
                    "Platform update check or download failed because of a network error.",
                    new Dictionary<string, object>
                    {
                        ["updateVerified"] = updateVerified
                    });
                SetSnapshot(PlatformUpdateSnapshot.Failed(
                    currentVersion,
                    latestVersion,
                    checkedAtUtc,
                    updateVerified,
                    AppendSupportReference(updateVerified
                        ? "平台更新下载失败，请重新尝试"
                        : "暂时无法检查更新，可继续使用当前版本"),
                    releaseNotes));
                PersistFailure(
                    checkedAtUtc,
                    updateVerified ? "download" : "check",
                    updateVerified
                        ? "平台更新下载失败，请重新尝试"
                        : "暂时无法检查更新，可继续使用当前版本",
                    updateVerified,
                    latestVersion);
            }
            catch (Exception ex) when (ex is OperationCanceledException == false)
            {
                // Handles everything except cancellation, such as parse, verification, IO,
                // permission and disk-space errors. ResolveFailureMessage picks the user text, and
                // the exception type name is kept as the failure code.
                PlatformDiagnosticLog.WriteException(
                    "update.check_failed",
                    ex,
                    "Platform update verification or preparation failed.",
                    new Dictionary<string, object>
                    {
                        ["updateVerified"] = updateVerified
                    });
                string message = ResolveFailureMessage(ex, updateVerified);
                SetSnapshot(PlatformUpdateSnapshot.Failed(currentVersion, latestVersion, checkedAtUtc, updateVerified, AppendSupportReference(message), releaseNotes));
                PersistFailure(checkedAtUtc, updateVerified ? "prepare" : "check", message, updateVerified, latestVersion, ex.GetType().Name);
            }
            finally
            {
                // Reached only when the gate was taken, so each successful wait is matched by
                // exactly one release.
                operationGate.Release();
            }
        }

        /// <summary>
        /// Only moves ReadyToRestart to WaitingForProductExit; any other stage, including a check
        /// in progress, is left unchanged.
        /// </summary>
        public void WaitForActiveProductToExit()
        {
            PlatformUpdateSnapshot current = Current;
            if (current.Stage != PlatformUpdateStage.ReadyToRestart)
            {
                return;
            }

            SetSnapshot(current.With(PlatformUpdateStage.WaitingForProductExit, "更新已准备完成，请先退出当前修改器"));
        }

        /// <summary>
        /// Accepts a ready or waiting update, switches the stage to Applying and hands back the
        /// prepared package. It returns null when there is no prepared update in one of those
        /// stages, so callers must check for null before launching an installer.
        /// </summary>
        public PlatformPreparedUpdate BeginApplying()
        {
            PlatformUpdateSnapshot current = Current;
            if ((current.Stage != PlatformUpdateStage.ReadyToRestart && current.Stage != PlatformUpdateStage.WaitingForProductExit) || current.PreparedUpdate == null)
            {
                return null;
            }

            SetSnapshot(current.With(PlatformUpdateStage.Applying, "正在重启并安装更新"));
            return current.PreparedUpdate;
        }

        /// <summary>
        /// Used when the installer cannot be launched. It records a failure with updateRequired set
        /// and stage launch, keeping the versions from the current snapshot.
        /// </summary>
        public void MarkApplyFailed()
        {
            PlatformUpdateSnapshot current = Current;
            SetSnapshot(PlatformUpdateSnapshot.Failed(
                current.CurrentVersion,
                current.LatestVersion,
                DateTime.UtcNow,
                true,
                AppendSupportReference("无法启动平台更新程序，请重新尝试")));
            PersistFailure(DateTime.UtcNow, "launch", "无法启动平台更新程序，请重新尝试", true, current.LatestVersion);
        }

        /// <summary>
        /// Sets disposed under the lock so that only the first call cancels. Later
        /// CheckAndPrepareAsync calls throw ObjectDisposedException, and any running check is
        /// cancelled through lifetimeCancellation.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
            }

            lifetimeCancellation.Cancel();
        }

        /// <summary>
        /// Buckets deterministically. The trimmed installation id and seed are joined by a newline
        /// and hashed with PlatformContentHash.Sha256Hex, and the first eight hex digits, which
        /// always fit a uint, are reduced modulo 100. Example: digits 0000002a give 42, bucket 42,
        /// so 50 percent admits it and 40 percent does not.
        /// </summary>
        internal static bool IsRolloutEligible(string installationId, string cohortSeed, int percentage)
        {
            // The bounds are settled before hashing: 100 or more admits everyone and zero or less
            // admits no one, so buckets 0 to 99 only decide percentages from 1 to 99.
            if (percentage >= 100)
            {
                return true;
            }

            if (percentage <= 0)
            {
                return false;
            }

            string material = (installationId ?? string.Empty).Trim() + "\n" + (cohortSeed ?? string.Empty).Trim();
            uint bucket = Convert.ToUInt32(
                PlatformContentHash.Sha256Hex(Encoding.UTF8.GetBytes(material)).Substring(0, 8),
                16) % 100u;
            return bucket < percentage;
        }

        /// <summary>
        /// Stages the update in a folder under the incoming root named after the release sequence
        /// and the first 16 hex digits of the manifest hash. For example, sequence 42 with a hash
        /// starting abcdef0123456789 gives platform-update-r42-abcdef0123456789, so a rerun for the
        /// same manifest uses the same folder.
        /// </summary>
        private async Task<PlatformPreparedUpdate> PrepareUpdateAsync(
            PlatformUpdateManifestDocument manifest,
            byte[] manifestBytes,
            string manifestSha256,
            IReadOnlyList<PlatformArtifactDescriptor> changedArtifacts,
            string currentVersion,
            DateTime checkedAtUtc,
            CancellationToken cancellationToken)
        {
            PlatformInstallLayout layout = new PlatformInstallLayout(runtimeContext.InstallRoot);
            string preparedRoot = Path.Combine(
                layout.IncomingRoot,
                "platform-update-r" + manifest.Release.ReleaseSequence + "-" + manifestSha256.Substring(0, 16));
            // Runs before anything is written, and it excludes the folder for this release, so
            // this release's folder is never deleted here.
            CleanupExpiredPreparedUpdates(layout.IncomingRoot, preparedRoot);
            string artifactsRoot = Path.Combine(preparedRoot, "artifacts");
            Directory.CreateDirectory(artifactsRoot);
            string manifestPath = Path.Combine(preparedRoot, "platform-update-manifest.json");
            // Saves the exact downloaded bytes, so the installer reads the same content that was
            // hashed and verified.
            WriteAllBytesAtomic(manifestPath, manifestBytes);

            using (PlatformProductDownloadClient downloadClient = new PlatformProductDownloadClient(httpClient))
            {
                for (int index = 0; index < changedArtifacts.Count; index++)
                {
                    PlatformArtifactDescriptor artifact = changedArtifacts[index];
                    // The progress index is zero-based in the snapshot and one-based in the
                    // message: the first of three artifacts reports index 0 and the text 1/3.
                    SetSnapshot(PlatformUpdateSnapshot.Downloading(
                        currentVersion,
                        manifest.PlatformVersion,
                        checkedAtUtc,
                        index,
                        changedArtifacts.Count,
                        "正在下载平台更新 " + (index + 1) + "/" + changedArtifacts.Count,
                        manifest.ReleaseNotes));
                    // Downloads in the sorted order from ResolveChangedArtifacts. Any failure
                    // stops the loop and reaches the catches in CheckAndPrepareAsync with
                    // updateVerified already set.
                    await downloadClient.DownloadAsync(artifact, artifactsRoot, cancellationToken).ConfigureAwait(false);
                }
            }

            return new PlatformPreparedUpdate
            {
                PreparedRoot = preparedRoot,
                ManifestPath = manifestPath,
                ArtifactsRoot = artifactsRoot,
                PlatformVersion = manifest.PlatformVersion,
                ReleaseSequence = manifest.Release.ReleaseSequence
            };
        }

        /// <summary>
        /// Deletes staged update folders in the incoming root whose last write is more than seven
        /// days old. It skips the active folder and any folder whose full path falls outside the
        /// root.
        /// </summary>
        private static void CleanupExpiredPreparedUpdates(string incomingRoot, string activePreparedRoot)
        {
            try
            {
                string fullIncomingRoot = Path.GetFullPath(incomingRoot).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                string rootPrefix = fullIncomingRoot + Path.DirectorySeparatorChar;
                string fullActiveRoot = Path.GetFullPath(activePreparedRoot).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                if (!Directory.Exists(rootPrefix))
                {
                    return;
                }

                DateTime expiredBeforeUtc = DateTime.UtcNow.AddDays(-7);
                foreach (string directory in Directory.GetDirectories(rootPrefix, "platform-update-r*", SearchOption.TopDirectoryOnly))
                {
                    string fullDirectory = Path.GetFullPath(directory).TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);
                    // Paths are compared case-insensitively, and the prefix test keeps a matched
                    // name that resolves outside the incoming root from being deleted.
                    if (!fullDirectory.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(fullDirectory, fullActiveRoot, StringComparison.OrdinalIgnoreCase)
                        || Directory.GetLastWriteTimeUtc(fullDirectory) >= expiredBeforeUtc)
                    {
                        continue;
                    }

                    // Deletes recursively. The first error ends the whole sweep through the catch,
                    // leaving the remaining folders for a later run.
                    Directory.Delete(fullDirectory, true);
                }
            }
            catch
            {
                // Cleanup is advisory; the active verified package remains protected.
            }
        }

        /// <summary>
        /// Accepts only an absolute HTTPS URL and returns the full body, at most
        /// MaximumManifestBytes, with caching turned off so that a stale copy is not served.
        /// </summary>
        private async Task<byte[]> DownloadManifestAsync(string url, CancellationToken cancellationToken)
        {
            Uri endpoint;
            if (!Uri.TryCreate(url, UriKind.Absolute, out endpoint)
                || endpoint.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidDataException("平台更新清单 URL 必须使用 HTTPS。");
            }

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, endpoint))
            {
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true
                };
                request.Headers.Pragma.ParseAdd("no-cache");
                // Completing on headers alone lets the size check run before any of the body is
                // read.
                using (HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // Checks the URI of the final request, which reflects any redirects, so a
                    // request that starts on HTTPS and ends on plain HTTP is rejected.
                    if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
                    {
                        throw new InvalidDataException("平台更新清单重定向到了非 HTTPS 地址。");
                    }

                    // A declared length over the limit fails early. A missing Content-Length
                    // compares as false and falls through to the streaming check.
                    if (response.Content.Headers.ContentLength > MaximumManifestBytes)
                    {
                        throw new InvalidDataException("平台更新清单超过大小限制。");
                    }

                    using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (MemoryStream output = new MemoryStream())
                    {
                        byte[] buffer = new byte[81920];
                        while (true)
                        {
                            int read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                            if (read == 0)
                            {
                                break;
                            }

                            // The limit is checked before each write, so the buffer never grows
                            // past it even when the server sends no length or a false one.
                            if (output.Length + read > MaximumManifestBytes)
                            {
                                throw new InvalidDataException("平台更新清单超过大小限制。");
                            }

                            output.Write(buffer, 0, read);
                        }

                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the required manifest artifacts whose id is absent from the installed components
        /// or whose hash differs, ignoring case, sorted by id. Example: installed A:h1 and B:h2
        /// against manifest A:h1, B:h3 and C:h4 gives B and C. Duplicate installed component ids
        /// make ToDictionary throw.
        /// </summary>
        private IReadOnlyList<PlatformArtifactDescriptor> ResolveChangedArtifacts(
            PlatformCurrentStateDocument current,
            PlatformUpdateManifestDocument manifest)
        {
            Dictionary<string, string> currentHashes = (current.Components ?? new List<PlatformCurrentComponentStateDescriptor>())
                .ToDictionary(
                    component => component.ComponentId,
                    component => component.ContentHash,
                    StringComparer.Ordinal);

            return (manifest.Components ?? new List<PlatformArtifactDescriptor>())
                .Where(artifact => artifact?.Required == true)
                .Where(artifact => !currentHashes.TryGetValue(artifact.ArtifactId, out string currentHash)
                                   || !string.Equals(currentHash, artifact.ContentHash, StringComparison.OrdinalIgnoreCase))
                .OrderBy(artifact => artifact.ArtifactId, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Requires twice each artifact's size plus the 128 MiB reserve, saturating at
        /// long.MaxValue instead of overflowing. Example: artifacts of 10 MiB and 30 MiB need 128 +
        /// 20 + 60 = 208 MiB free on the install drive.
        /// </summary>
        private void EnsureUpdateDiskSpace(IEnumerable<PlatformArtifactDescriptor> artifacts)
        {
            long required = UpdateDiskReserveBytes;
            foreach (PlatformArtifactDescriptor artifact in artifacts ?? Array.Empty<PlatformArtifactDescriptor>())
            {
                long artifactBytes = artifact.SizeBytes > long.MaxValue / 2L
                    ? long.MaxValue
                    : artifact.SizeBytes * 2L;
                required = required > long.MaxValue - artifactBytes ? long.MaxValue : required + artifactBytes;
            }

            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(runtimeContext.InstallRoot)));
                // When the drive is not ready, no space check is made.
                if (drive.IsReady && drive.AvailableFreeSpace < required)
                {
                    throw new IOException("磁盘空间不足，无法下载平台更新。");
                }
            }
            catch (IOException)
            {
                // Rethrows IOException, including the space shortage thrown above, so that
                // ResolveFailureMessage can match its text; other query errors fall to the next
                // catch and are ignored.
                throw;
            }
            catch
            {
                // Disk query failure should not block an already verified install attempt.
            }
        }

        /// <summary>
        /// A null value keeps the previous snapshot but still raises StateChanged. The event fires
        /// outside the lock, so handlers can call Current without holding syncRoot.
        /// </summary>
        private void SetSnapshot(PlatformUpdateSnapshot value)
        {
            lock (syncRoot)
            {
                snapshot = value ?? snapshot;
            }

            try
            {
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // UI notification failures must not lose an already verified update state.
            }
        }

        private void PersistLastCheckedAtUtc(DateTime value)
        {
            PersistState(new PlatformUpdatePersistentState
            {
                LastCheckedAtUtc = value
            });
        }

        private void PersistFailure(
            DateTime checkedAtUtc,
            string stage,
            string message,
            bool updateRequired,
            string latestVersion,
            string failureCode = null)
        {
            PersistState(new PlatformUpdatePersistentState
            {
                LastCheckedAtUtc = checkedAtUtc,
                LastFailureAtUtc = checkedAtUtc,
                LastFailureStage = stage ?? string.Empty,
                LastFailureCode = failureCode ?? string.Empty,
                LastFailureMessage = LimitFailureMessage(PlatformDiagnosticRedactor.Redact(message ?? string.Empty)),
                LastFailureLatestVersion = latestVersion ?? string.Empty,
                LastFailureUpdateRequired = updateRequired,
                LastFailureSupportReference = PlatformDiagnosticLog.SupportReference
            });
        }

        /// <summary>
        /// Replaces the whole file, so each call's state stands alone and any field that is not set
        /// is written with its default.
        /// </summary>
        private void PersistState(PlatformUpdatePersistentState state)
        {
            try
            {
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(state, PlatformJson.Options);
                WriteAllBytesAtomic(persistentStatePath, bytes);
            }
            catch
            {
                // Persistence failure must not block main-product startup.
            }
        }

        /// <summary>
        /// A missing file, an unreadable or unparsable file, or a JSON null all yield a new default
        /// state instead of an exception.
        /// </summary>
        private PlatformUpdatePersistentState ReadPersistentState()
        {
            try
            {
                if (!File.Exists(persistentStatePath))
                {
                    return new PlatformUpdatePersistentState();
                }

                PlatformUpdatePersistentState state = JsonSerializer.Deserialize<PlatformUpdatePersistentState>(
                    File.ReadAllBytes(persistentStatePath),
                    PlatformJson.Options);
                return state ?? new PlatformUpdatePersistentState();
            }
            catch
            {
                return new PlatformUpdatePersistentState();
            }
        }

        /// <summary>
        /// Writes to a randomly suffixed temporary file beside the target, then swaps it in with
        /// File.Replace or File.Move. Readers therefore see either the old content or the new,
        /// never half a write; a failure before the swap leaves the temporary file behind and the
        /// target untouched.
        /// </summary>
        private static void WriteAllBytesAtomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.WriteAllBytes(temporaryPath, bytes);
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }

        /// <summary>
        /// Maps the exception type and the stage to user text. Data and cryptography errors count
        /// as verification failures, and access denied blames the update folder only after
        /// verification. The disk-space case is recognised by the text thrown in
        /// EnsureUpdateDiskSpace, so those two strings must stay in step.
        /// </summary>
        private static string ResolveFailureMessage(Exception exception, bool updateVerified)
        {
            if (exception is CryptographicException || exception is InvalidDataException)
            {
                return updateVerified ? "平台更新校验失败，请重新检查更新" : "平台更新信息校验失败，可继续使用当前版本";
            }

            if (exception is UnauthorizedAccessException)
            {
                return updateVerified
                    ? "没有权限写入平台更新目录，请重新启动平台"
                    : "暂时无法检查更新，可继续使用当前版本";
            }

            if (exception is IOException io && io.Message.IndexOf("磁盘空间不足", StringComparison.Ordinal) >= 0)
            {
                return "磁盘空间不足，请清理空间后重新检查更新";
            }

            return updateVerified ? "平台更新准备失败，请重新尝试" : "暂时无法检查更新，可继续使用当前版本";
        }

        /// <summary>
        /// Rejoins the stored message with its support reference in the same form that
        /// AppendSupportReference uses.
        /// </summary>
        private static string FormatPersistedFailureMessage(PlatformUpdatePersistentState state)
        {
            string message = state?.LastFailureMessage ?? string.Empty;
            return string.IsNullOrWhiteSpace(state?.LastFailureSupportReference)
                ? message
                : message + "（诊断编号 " + state.LastFailureSupportReference + "）";
        }

        private static string AppendSupportReference(string message)
        {
            string reference = PlatformDiagnosticLog.SupportReference;
            return string.IsNullOrWhiteSpace(reference)
                ? (message ?? string.Empty)
                : (message ?? string.Empty) + "（诊断编号 " + reference + "）";
        }

        /// <summary>
        /// Truncates at 512 characters and turns null into an empty string.
        /// </summary>
        private static string LimitFailureMessage(string message)
        {
            return string.IsNullOrEmpty(message) || message.Length <= 512
                ? (message ?? string.Empty)
                : message.Substring(0, 512);
        }

        /// <summary>
        /// Called only at the start of CheckAndPrepareAsync; the apply-stage methods do not check
        /// disposal.
        /// </summary>
        private void ThrowIfDisposed()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(nameof(PlatformUpdateCoordinator));
                }
            }
        }
    }
}
