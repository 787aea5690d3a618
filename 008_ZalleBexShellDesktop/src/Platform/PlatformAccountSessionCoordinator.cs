/*
 * Keeps the signed-in session in memory and in account-session.dat, renews it with the refresh
 * token when the access token is about to expire, and revokes it on sign-out. The file holds the
 * session JSON sealed with the Windows data protection API for the current user; where that API
 * does not exist the JSON is written to a file only its owner may read. A refresh that the service
 * refuses forgets the session; a refresh that cannot reach the service keeps the cached one, so
 * the client can go on showing the last synced data.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalleBex.Shell.Desktop.Platform
{
    internal sealed class PlatformAccountSessionCoordinator
    {
        private readonly PlatformAccountApiClient apiClient;
        private readonly PlatformAccountClientContext clientContext;
        private readonly PlatformAccountSessionStore store;
        private PlatformAccountSession session;

        public PlatformAccountSessionCoordinator(
            PlatformAccountApiClient apiClient,
            PlatformAccountClientContext clientContext,
            PlatformAccountSessionStore store)
        {
            this.apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            this.clientContext = clientContext;
            this.store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>
        /// True when the last restore could not write the renewed session to disk.
        /// </summary>
        public bool LastPersistenceFailed { get; private set; }

        /// <summary>
        /// The stored session, without any network call; null when none is stored.
        /// </summary>
        public PlatformAccountSession LoadCached()
        {
            session = store.Load();
            return session;
        }

        /// <summary>
        /// Returns the session unchanged while its access token has more than one minute left.
        /// Otherwise it refreshes: a new session on success, the cached one when the service is
        /// unreachable, and null (with the stored session cleared) when the service refuses it.
        /// </summary>
        public async Task<PlatformAccountSession> RestoreAsync()
        {
            var current = session ?? store.Load();
            LastPersistenceFailed = false;
            if (current is null || string.IsNullOrWhiteSpace(current.AccessToken))
            {
                Clear();
                return null;
            }

            if (current.AccessTokenExpiresAtUtc > DateTime.UtcNow.AddMinutes(1d))
            {
                session = current;
                return current;
            }

            if (string.IsNullOrWhiteSpace(current.RefreshToken) || current.RefreshTokenExpiresAtUtc <= DateTime.UtcNow)
            {
                Clear();
                return null;
            }

            var refreshed = await apiClient.RefreshAsync(current.RefreshToken, clientContext).ConfigureAwait(false);
            if (refreshed.Success && refreshed.Value is not null)
            {
                session = refreshed.Value;
                LastPersistenceFailed = !store.Save(session);
                return session;
            }

            if (IsTransientFailure(refreshed.ErrorCode))
            {
                session = current;
                return current;
            }

            Clear();
            return null;
        }

        /// <summary>
        /// Revokes the session on the service, then clears it locally. A session the service no
        /// longer knows counts as revoked; an unreachable service leaves the user signed in.
        /// </summary>
        public async Task<PlatformAccountSignOutResult> SignOutAsync(PlatformAccountSession target)
        {
            if (target is not null && !string.IsNullOrWhiteSpace(target.AccessToken))
            {
                var result = await apiClient.LogoutAsync(target.AccessToken, target.RefreshToken).ConfigureAwait(false);
                if (!result.Success && !result.SessionInvalid && IsTransientFailure(result.ErrorCode))
                {
                    return new PlatformAccountSignOutResult(false, false, "账号服务暂时不可用，退出登录失败，请稍后重试。");
                }
            }

            var cleared = Clear();
            return new PlatformAccountSignOutResult(
                true,
                cleared,
                cleared ? string.Empty : "已退出登录，但本机登录信息清理失败；请关闭软件后检查平台数据目录权限。");
        }

        public bool Save(PlatformAccountSession value)
        {
            if (value is null || !store.Save(value))
            {
                return false;
            }

            session = value;
            return true;
        }

        public bool Clear()
        {
            session = null;
            return store.Clear();
        }

        /// <summary>
        /// Failures the client produced itself (no connection, unreadable reply) or an error body
        /// without a code say nothing about the session.
        /// </summary>
        private static bool IsTransientFailure(string errorCode)
        {
            var code = (errorCode ?? string.Empty).Trim();
            return code.Length == 0
                || string.Equals(code, "account.unavailable", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "account.invalid_response", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "account.service_url_missing", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "account.insecure_redirect", StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed class PlatformAccountSignOutResult
    {
        public PlatformAccountSignOutResult(bool serverRevoked, bool localCleared, string message)
        {
            ServerRevoked = serverRevoked;
            LocalCleared = localCleared;
            Message = message ?? string.Empty;
        }

        public bool ServerRevoked { get; }
        public bool LocalCleared { get; }
        public string Message { get; }
    }

    /// <summary>
    /// One file, written through a temporary file and moved into place. A null path uses
    /// account-session.dat under the platform folder, after moving a legacy copy there.
    /// </summary>
    internal sealed class PlatformAccountSessionStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZalleBex.Platform.AccountSession.v1");
        private readonly string sessionPath;

        public PlatformAccountSessionStore(string? sessionPathOverride)
        {
            if (string.IsNullOrWhiteSpace(sessionPathOverride))
            {
                sessionPath = PlatformStoragePaths.AccountSessionPath;
                PlatformStoragePaths.MigrateLegacyFile(sessionPath, PlatformStoragePaths.ResolveLegacyPlatformPath("account-session.dat"));
            }
            else
            {
                sessionPath = Path.GetFullPath(sessionPathOverride);
            }
        }

        /// <summary>
        /// Null when the file is missing; a file that cannot be read back is deleted.
        /// </summary>
        public PlatformAccountSession Load()
        {
            try
            {
                if (!File.Exists(sessionPath))
                {
                    return null;
                }

                var session = JsonSerializer.Deserialize<PlatformAccountSession>(Unprotect(File.ReadAllBytes(sessionPath)));
                if (session is null || string.IsNullOrWhiteSpace(session.AccountId))
                {
                    Clear();
                    return null;
                }

                return session;
            }
            catch
            {
                Clear();
                return null;
            }
        }

        public bool Save(PlatformAccountSession session)
        {
            var temporaryPath = sessionPath + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!);
                File.WriteAllBytes(temporaryPath, Protect(JsonSerializer.SerializeToUtf8Bytes(session)));
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(temporaryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }

                File.Move(temporaryPath, sessionPath, true);
                return true;
            }
            catch
            {
                TryDelete(temporaryPath);
                return false;
            }
        }

        /// <summary>
        /// True when no session file is left, including when there was none.
        /// </summary>
        public bool Clear()
        {
            TryDelete(sessionPath + ".tmp");
            return TryDelete(sessionPath);
        }

        private static byte[] Protect(byte[] payload)
        {
            return OperatingSystem.IsWindows() ? ProtectForCurrentUser(payload, true) : payload;
        }

        private static byte[] Unprotect(byte[] payload)
        {
            return OperatingSystem.IsWindows() ? ProtectForCurrentUser(payload, false) : payload;
        }

        /// <summary>
        /// Kept out of line so the data protection assembly is loaded only on Windows.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] ProtectForCurrentUser(byte[] payload, bool protect)
        {
            return protect
                ? System.Security.Cryptography.ProtectedData.Protect(payload, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser)
                : System.Security.Cryptography.ProtectedData.Unprotect(payload, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }

        private static bool TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                return !File.Exists(path);
            }
            catch
            {
                return false;
            }
        }
    }
}
