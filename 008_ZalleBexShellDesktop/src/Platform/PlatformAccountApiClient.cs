/*
 * Wraps the account service's JSON-over-HTTPS endpoints in typed async calls, each returning a
 * PlatformAccountApiResult instead of throwing. Every public method only picks an HTTP verb, a
 * path, an optional body dictionary and a projector, then hands them to SendAsync. SendAsync
 * checks the base address, attaches the bearer token, sends through one static HttpClient, rejects
 * non-HTTPS final addresses and bodies over the size cap, and maps error responses and exceptions
 * to failure codes that are also logged. On success the projector turns the parsed JSON root into
 * a model using the tolerant Read helpers, which fall back to empty, zero or default values when a
 * field is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ZalleBex.PlatformCore;

namespace ZalleBex.Shell.Desktop.Platform
{
    /// <summary>
    /// Holds only the normalized base address, so instances carry no per-user state and may be
    /// shared; the token is passed on each call.
    /// </summary>
    internal sealed class PlatformAccountApiClient
    {
        /// <summary>
        /// 2 * 1024 * 1024 is 2,097,152 bytes. It caps both the declared Content-Length and the
        /// bytes actually streamed in ReadResponseTextAsync.
        /// </summary>
        private const int MaximumResponseBytes = 2 * 1024 * 1024;
        // Shared to avoid TCP handle accumulation across account API calls.
        private static readonly HttpClient SharedHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Either an absolute HTTPS (or loopback HTTP) base without a trailing slash, or an empty
        /// string when the configured value was rejected.
        /// </summary>
        private readonly string serviceUrl;

        /// <summary>
        /// Never throws on a bad address. An unusable value leaves serviceUrl empty, and every
        /// later call fails fast with account.service_url_missing without touching the network.
        /// </summary>
        public PlatformAccountApiClient(string serviceUrl)
        {
            this.serviceUrl = NormalizeServiceUrl(serviceUrl);
        }

        /// <summary>
        /// accessToken and currentPassword are optional because some purposes run before sign-in.
        /// Null strings are sent as empty strings, and the locale defaults to zh-CN.
        /// </summary>
        public Task<PlatformAccountApiResult<PlatformAccountVerificationResult>> SendVerificationCodeAsync(
            string purpose,
            string email,
            string locale,
            string accessToken = null,
            string currentPassword = null)
        {
            // Accepted is true only for a JSON literal true. RetryAfterSeconds is clamped at zero,
            // so -5 becomes 0, and a missing value also gives 0. A quoted number makes TryGetInt32
            // throw InvalidOperationException, so the whole call fails as
            // account.invalid_response.
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/email-verifications",
                new Dictionary<string, object>
                {
                    ["purpose"] = purpose ?? string.Empty,
                    ["email"] = email ?? string.Empty,
                    ["locale"] = locale ?? "zh-CN",
                    ["currentPassword"] = currentPassword ?? string.Empty
                },
                accessToken,
                root => new PlatformAccountVerificationResult
                {
                    Accepted = root.TryGetProperty("accepted", out var accepted) && accepted.ValueKind == JsonValueKind.True,
                    RetryAfterSeconds = root.TryGetProperty("retryAfterSeconds", out var retry) && retry.TryGetInt32(out var seconds)
                        ? Math.Max(0, seconds)
                        : 0
                });
        }

        /// <summary>
        /// Sent without an access token. The "client" member is always present, as an empty object
        /// when no context is given. The response must contain both "account" and "session"
        /// objects, or ParseSession throws and the call reports account.invalid_response.
        /// </summary>
        public Task<PlatformAccountApiResult<PlatformAccountSession>> RegisterAsync(
            string username,
            string email,
            string password,
            string verificationCode,
            PlatformAccountClientContext client)
        {
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/register",
                new Dictionary<string, object>
                {
                    ["username"] = username ?? string.Empty,
                    ["email"] = email ?? string.Empty,
                    ["password"] = password ?? string.Empty,
                    ["verificationCode"] = verificationCode ?? string.Empty,
                    ["client"] = client?.ToRequest() ?? new Dictionary<string, object>()
                },
                null,
                ParseSession);
        }

        /// <summary>
        /// Same body shape and session parsing as RegisterAsync, minus username and code. Because
        /// no access token is sent, a 401 here never counts as an invalid session in
        /// IsSessionInvalid.
        /// </summary>
        public Task<PlatformAccountApiResult<PlatformAccountSession>> LoginAsync(
            string email,
            string password,
            PlatformAccountClientContext client)
        {
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/login",
                new Dictionary<string, object>
                {
                    ["email"] = email ?? string.Empty,
                    ["password"] = password ?? string.Empty,
                    ["client"] = client?.ToRequest() ?? new Dictionary<string, object>()
                },
                null,
                ParseSession);
        }

        /// <summary>
        /// The refresh token travels in the body, not in the Authorization header. A successful
        /// reply yields a whole new session, including new tokens, parsed by ParseSession.
        /// </summary>
        public Task<PlatformAccountApiResult<PlatformAccountSession>> RefreshAsync(
            string refreshToken,
            PlatformAccountClientContext client)
        {
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/session/refresh",
                new Dictionary<string, object>
                {
                    ["refreshToken"] = refreshToken ?? string.Empty,
                    ["client"] = client?.ToRequest() ?? new Dictionary<string, object>()
                },
                null,
                ParseSession);
        }

        /// <summary>
        /// Sends the refresh token in the body and the access token as bearer. The result is true
        /// only when the reply carries ok=true; anything else makes ParseOk throw and the call
        /// fail.
        /// </summary>
        public Task<PlatformAccountApiResult<bool>> LogoutAsync(string accessToken, string refreshToken)
        {
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/session/logout",
                new Dictionary<string, object> { ["refreshToken"] = refreshToken ?? string.Empty },
                accessToken,
                ParseOk);
        }

        /// <summary>
        /// A null body means the POST goes out with no Content at all rather than an empty JSON
        /// object.
        /// </summary>
        public Task<PlatformAccountApiResult<bool>> LogoutAllAsync(string accessToken)
        {
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/session/logout-all",
                null,
                accessToken,
                ParseOk);
        }

        /// <summary>
        /// An absent or non-array "sessions" member yields an empty list rather than a failure.
        /// </summary>
        public Task<PlatformAccountApiResult<IReadOnlyList<PlatformAccountSessionSummary>>> GetSessionsAsync(string accessToken)
        {
            return SendAsync(
                HttpMethod.Get,
                "/account/v1/sessions",
                null,
                accessToken,
                ParseSessions);
        }

        /// <summary>
        /// EscapeDataString keeps the id as one path segment, so "a/b" is sent as "a%2Fb". A null
        /// id produces a path ending in "/sessions/".
        /// </summary>
        public Task<PlatformAccountApiResult<bool>> RevokeSessionAsync(string accessToken, string sessionId)
        {
            return SendAsync(
                HttpMethod.Delete,
                "/account/v1/sessions/" + Uri.EscapeDataString(sessionId ?? string.Empty),
                null,
                accessToken,
                ParseOk);
        }

        /// <summary>
        /// All three values go in the body. Null entries become empty strings, leaving validation
        /// to the service.
        /// </summary>
        public Task<PlatformAccountApiResult<bool>> ChangePasswordAsync(
            string accessToken,
            string currentPassword,
            string newPassword,
            string verificationCode)
        {
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/password/change",
                new Dictionary<string, object>
                {
                    ["currentPassword"] = currentPassword ?? string.Empty,
                    ["newPassword"] = newPassword ?? string.Empty,
                    ["verificationCode"] = verificationCode ?? string.Empty
                },
                accessToken,
                ParseOk);
        }

        /// <summary>
        /// Unauthenticated reset keyed by e-mail and verification code; success again requires
        /// ok=true in the reply.
        /// </summary>
        public Task<PlatformAccountApiResult<bool>> ResetPasswordAsync(
            string email,
            string verificationCode,
            string newPassword)
        {
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/password/reset",
                new Dictionary<string, object>
                {
                    ["email"] = email ?? string.Empty,
                    ["verificationCode"] = verificationCode ?? string.Empty,
                    ["newPassword"] = newPassword ?? string.Empty
                },
                null,
                ParseOk);
        }

        /// <summary>
        /// The reply must contain an "account" member. GetProperty throws KeyNotFoundException when
        /// it is absent, which SendAsync reports as account.invalid_response.
        /// </summary>
        public Task<PlatformAccountApiResult<PlatformAccountProfile>> ChangeUsernameAsync(
            string accessToken,
            string newUsername)
        {
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/username/change",
                new Dictionary<string, object>
                {
                    ["newUsername"] = newUsername ?? string.Empty
                },
                accessToken,
                root => ParseProfile(root.GetProperty("account")));
        }

        /// <summary>
        /// Same reply contract as ChangeUsernameAsync: the updated profile is read from the
        /// "account" member.
        /// </summary>
        public Task<PlatformAccountApiResult<PlatformAccountProfile>> ChangeEmailAsync(
            string accessToken,
            string currentPassword,
            string newEmail,
            string verificationCode)
        {
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/email/change",
                new Dictionary<string, object>
                {
                    ["currentPassword"] = currentPassword ?? string.Empty,
                    ["newEmail"] = newEmail ?? string.Empty,
                    ["verificationCode"] = verificationCode ?? string.Empty
                },
                accessToken,
                root => ParseProfile(root.GetProperty("account")));
        }

        /// <summary>
        /// The licence id is escaped into the middle of the path, giving /licenses/{id}/devices.
        /// </summary>
        public Task<PlatformAccountApiResult<PlatformAccountLicenseDeviceList>> GetLicenseDevicesAsync(
            string accessToken,
            string licenseId)
        {
            return SendAsync(
                HttpMethod.Get,
                "/account/v1/licenses/" + Uri.EscapeDataString(licenseId ?? string.Empty) + "/devices",
                null,
                accessToken,
                ParseLicenseDevices);
        }

        /// <summary>
        /// The device to unbind goes in the body while the licence id is in the path. The reply
        /// must carry ok=true, checked inside ParseLicenseUnbindResult.
        /// </summary>
        public Task<PlatformAccountApiResult<PlatformAccountLicenseUnbindResult>> UnbindLicenseDeviceAsync(
            string accessToken,
            string licenseId,
            string deviceId)
        {
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/licenses/" + Uri.EscapeDataString(licenseId ?? string.Empty) + "/unbind",
                new Dictionary<string, object>
                {
                    ["deviceId"] = deviceId ?? string.Empty
                },
                accessToken,
                ParseLicenseUnbindResult);
        }
        /// <summary>
        /// Returns every owned product with its variants. Missing arrays become empty lists rather
        /// than errors.
        /// </summary>
        public Task<PlatformAccountApiResult<IReadOnlyList<PlatformAccountLibraryProduct>>> GetLibraryAsync(string accessToken)
        {
            return SendAsync(
                HttpMethod.Get,
                "/account/v1/library",
                null,
                accessToken,
                ParseLibrary);
        }

        /// <summary>
        /// The revision strings let a caller see which cached lists changed. ParseState insists on
        /// ok=true.
        /// </summary>
        public Task<PlatformAccountApiResult<PlatformAccountState>> GetStateAsync(string accessToken)
        {
            return SendAsync(
                HttpMethod.Get,
                "/account/v1/state",
                null,
                accessToken,
                ParseState);
        }

        /// <summary>
        /// Entitlements parse through ParseEntitlements, where nullable dates stay null when
        /// absent.
        /// </summary>
        public Task<PlatformAccountApiResult<IReadOnlyList<PlatformAccountEntitlement>>> GetEntitlementsAsync(string accessToken)
        {
            return SendAsync(
                HttpMethod.Get,
                "/account/v1/entitlements",
                null,
                accessToken,
                ParseEntitlements);
        }

        /// <summary>
        /// Keeps only non-empty string ids. A non-string array element makes GetString throw
        /// InvalidOperationException, which fails the whole call as invalid_response.
        /// </summary>
        public Task<PlatformAccountApiResult<IReadOnlyList<string>>> GetFavoritesAsync(string accessToken)
        {
            return SendAsync<IReadOnlyList<string>>(
                HttpMethod.Get,
                "/account/v1/favorites",
                null,
                accessToken,
                root => ReadArray(root, "productIds")
                    .Select(item => item.GetString() ?? string.Empty)
                    .Where(value => value.Length > 0)
                    .ToArray());
        }

        /// <summary>
        /// PUT adds and DELETE removes. The result is true only when the reply's "favorite" literal
        /// matches the requested state, so removing with a reply of favorite:false gives true.
        /// </summary>
        public Task<PlatformAccountApiResult<bool>> SetFavoriteAsync(
            string accessToken,
            string productId,
            bool favorite)
        {
            return SendAsync(
                favorite ? HttpMethod.Put : HttpMethod.Delete,
                "/account/v1/favorites/" + Uri.EscapeDataString(productId ?? string.Empty),
                null,
                accessToken,
                root => root.TryGetProperty("favorite", out var value)
                    && value.ValueKind == (favorite ? JsonValueKind.True : JsonValueKind.False));
        }

        /// <summary>
        /// Blank productId or variantId are sent as JSON null instead of an empty string. The other
        /// fields fall back to empty strings.
        /// </summary>
        public Task<PlatformAccountApiResult<PlatformAccountClaim>> ClaimAsync(
            string accessToken,
            string sourceType,
            string code,
            string productId,
            string variantId,
            string deviceId,
            string fingerprint)
        {
            // The dictionary is serialized as-is, so the null entries appear in the JSON as
            // explicit nulls.
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/claims",
                new Dictionary<string, object>
                {
                    ["sourceType"] = sourceType ?? string.Empty,
                    ["code"] = code ?? string.Empty,
                    ["productId"] = string.IsNullOrWhiteSpace(productId) ? null : productId,
                    ["variantId"] = string.IsNullOrWhiteSpace(variantId) ? null : variantId,
                    ["deviceId"] = deviceId ?? string.Empty,
                    ["fingerprint"] = fingerprint ?? string.Empty
                },
                accessToken,
                ParseClaim);
        }

        /// <summary>
        /// The caller supplies the whole body, and a null request sends no content. The whole reply
        /// is returned as raw JSON text, because the parsed document is disposed as soon as the
        /// projector returns.
        /// </summary>
        public Task<PlatformAccountApiResult<string>> IssueProductTicketJsonAsync(
            string accessToken,
            IReadOnlyDictionary<string, object> request)
        {
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/product-ticket",
                request,
                accessToken,
                root => root.GetRawText());
        }

        /// <summary>
        /// Like the product-ticket call, this returns the unaltered reply text instead of a model.
        /// </summary>
        public Task<PlatformAccountApiResult<string>> IssueUniversalTokenJsonAsync(
            string accessToken,
            string universalLicenseId,
            string globalDeviceId,
            string fingerprint)
        {
            return SendAsync(
                HttpMethod.Post,
                "/account/v1/universal-token",
                new Dictionary<string, object>
                {
                    ["universalLicenseId"] = universalLicenseId ?? string.Empty,
                    ["globalDeviceId"] = globalDeviceId ?? string.Empty,
                    ["fingerprint"] = fingerprint ?? string.Empty
                },
                accessToken,
                root => root.GetRawText());
        }

        /// <summary>
        /// The central request pipeline. Order matters: address check, send, final-URI check, size
        /// checks, then status handling, and only then JSON parsing. Every outcome, including
        /// exceptions, becomes a result object. Projectors run while the JsonDocument is still open
        /// and must return copied values, never JsonElements.
        /// </summary>
        private async Task<PlatformAccountApiResult<T>> SendAsync<T>(
            HttpMethod method,
            string path,
            object requestBody,
            string accessToken,
            Func<JsonElement, T> projector)
        {
            // Covers a base address that NormalizeServiceUrl rejected, before any request object
            // is built.
            if (string.IsNullOrWhiteSpace(serviceUrl))
            {
                WriteApiFailure(method, path, "account.service_url_missing", null, null);
                return PlatformAccountApiResult<T>.Failed("account.service_url_missing", "账号服务地址未配置。", false);
            }

            try
            {
                using (var request = new HttpRequestMessage(method, serviceUrl + "/" + (path ?? string.Empty).TrimStart('/')))
                {
                    // No body means no Content, so GET and DELETE calls, and POSTs with a null
                    // body, carry no Content-Type.
                    if (requestBody != null)
                    {
                        request.Content = new StringContent(
                            JsonSerializer.Serialize(requestBody),
                            Encoding.UTF8,
                            "application/json");
                    }

                    // Blank tokens are skipped entirely. A token with surrounding whitespace is
                    // trimmed before it goes into the Bearer header.
                    if (!string.IsNullOrWhiteSpace(accessToken))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue(
                            "Bearer",
                            accessToken.Trim());
                    }

                    // ResponseHeadersRead returns once the headers arrive, so the body is not
                    // buffered by HttpClient. That lets ReadResponseTextAsync enforce the size cap
                    // while reading.
                    using (var response = await SharedHttpClient
                        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                        .ConfigureAwait(false))
                    {
                        // RequestMessage.RequestUri holds the address after any followed
                        // redirects. A final address that is not HTTPS, or plain HTTP to loopback,
                        // is refused before the body is read.
                        if (!IsAllowedEndpoint(response.RequestMessage?.RequestUri))
                        {
                            WriteApiFailure(method, path, "account.insecure_redirect", (int)response.StatusCode, null);
                            return PlatformAccountApiResult<T>.Failed(
                                "account.insecure_redirect",
                                "账号服务重定向到了不安全地址。",
                                false);
                        }

                        // A null Content-Length makes this lifted comparison false, so replies
                        // without the header pass here and are bounded only by the streaming
                        // check.
                        if (response.Content.Headers.ContentLength > MaximumResponseBytes)
                        {
                            WriteApiFailure(method, path, "account.invalid_response", (int)response.StatusCode, null);
                            return PlatformAccountApiResult<T>.Failed(
                                "account.invalid_response",
                                "账号服务返回的数据超过允许大小。",
                                false);
                        }

                        // Error bodies are read too, because they carry the service's code and
                        // message.
                        var text = await ReadResponseTextAsync(response.Content).ConfigureAwait(false);
                        // Non-2xx replies never reach the projector. Code and message come from
                        // the body, and are empty strings when the body is not a JSON object.
                        if (!response.IsSuccessStatusCode)
                        {
                            // This code both goes into the log and feeds the session-invalid
                            // decision below.
                            var error = TryReadString(text, "code");
                            WriteApiFailure(method, path, error, (int)response.StatusCode, null);
                            return PlatformAccountApiResult<T>.Failed(
                                error,
                                TryReadString(text, "message"),
                                IsSessionInvalid(response.StatusCode, accessToken, error));
                        }

                        // Parse errors in a success body, and exceptions thrown by the projector,
                        // propagate to the catch blocks below.
                        using (var document = JsonDocument.Parse(text))
                        {
                            return PlatformAccountApiResult<T>.Succeeded(projector(document.RootElement));
                        }
                    }
                }
            }
            catch (JsonException exception)
            {
                WriteApiFailure(method, path, "account.invalid_response", null, exception);
                return PlatformAccountApiResult<T>.Failed(
                    "account.invalid_response",
                    "账号服务返回的数据无法读取。",
                    false);
            }
            catch (KeyNotFoundException exception)
            {
                WriteApiFailure(method, path, "account.invalid_response", null, exception);
                return PlatformAccountApiResult<T>.Failed(
                    "account.invalid_response",
                    "账号服务返回的数据无法读取。",
                    false);
            }
            catch (InvalidOperationException exception)
            {
                WriteApiFailure(method, path, "account.invalid_response", null, exception);
                return PlatformAccountApiResult<T>.Failed(
                    "account.invalid_response",
                    "账号服务返回的数据无法读取。",
                    false);
            }
            catch (InvalidDataException exception)
            {
                WriteApiFailure(method, path, "account.invalid_response", null, exception);
                return PlatformAccountApiResult<T>.Failed(
                    "account.invalid_response",
                    "账号服务返回的数据超过允许大小。",
                    false);
            }
            catch (IOException exception)
            {
                WriteApiFailure(method, path, "account.invalid_response", null, exception);
                return PlatformAccountApiResult<T>.Failed(
                    "account.invalid_response",
                    "账号服务返回的数据无法读取。",
                    false);
            }
            catch (Exception exception)
            {
                WriteApiFailure(method, path, "account.unavailable", null, exception);
                return PlatformAccountApiResult<T>.Failed(
                    "account.unavailable",
                    "账号服务暂时不可用。",
                    false);
            }
        }

        /// <summary>
        /// Logs at most method, normalized path, error code and HTTP status. Tokens, bodies and
        /// messages are not placed in the detail. The status is null when the failure happened
        /// before or without a response.
        /// </summary>
        private static void WriteApiFailure(
            HttpMethod method,
            string path,
            string errorCode,
            int? statusCode,
            Exception exception)
        {
            // The path gets a single leading slash here so that log entries match regardless of
            // how the caller wrote it.
            var detail = new Dictionary<string, object>
            {
                ["method"] = method?.Method ?? string.Empty,
                ["path"] = string.IsNullOrWhiteSpace(path)
                    ? string.Empty
                    : "/" + path.TrimStart('/'),
                ["errorCode"] = errorCode ?? string.Empty,
                ["statusCode"] = statusCode
            };

            // Exceptions go through WriteException so their details are logged; plain HTTP
            // failures go through WriteError.
            if (exception == null)
            {
                PlatformDiagnosticLog.WriteError(
                    "account.api_request_failed",
                    "A platform account API request failed.",
                    detail);
            }
            else
            {
                PlatformDiagnosticLog.WriteException(
                    "account.api_request_failed",
                    exception,
                    "A platform account API request failed.",
                    detail);
            }
        }

        private static string NormalizeServiceUrl(string value)
        {
            return Uri.TryCreate((value ?? string.Empty).Trim().TrimEnd('/'), UriKind.Absolute, out var uri) && IsAllowedEndpoint(uri)
                ? uri.AbsoluteUri.TrimEnd('/')
                : string.Empty;
        }

        /// <summary>
        /// Used both on the configured base and on each response's final URI, so the same scheme
        /// rule covers redirects.
        /// </summary>
        private static bool IsAllowedEndpoint(Uri uri)
        {
            if (uri == null)
            {
                return false;
            }

            // TLS is mandatory for every non-loopback server. Plain HTTP is
            // accepted only for explicit loopback development endpoints.
            return uri.Scheme == Uri.UriSchemeHttps
                || (uri.Scheme == Uri.UriSchemeHttp && IsLoopback(uri.Host));
        }

        /// <summary>
        /// Compares against a fixed set of host strings, case-insensitively. Other loopback
        /// addresses outside this set do not count, so plain HTTP to them is refused.
        /// </summary>
        private static bool IsLoopback(string host)
        {
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "[::1]", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the stream in 81,920-byte chunks into memory, checking the total before each
        /// write. With 2,097,000 bytes held, a further read of 200 bytes makes 2,097,200 &gt;
        /// 2,097,152 and throws. A body of exactly 2,097,152 bytes is accepted.
        /// </summary>
        private static async Task<string> ReadResponseTextAsync(HttpContent content)
        {
            using (var input = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[81920];
                while (true)
                {
                    var read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    if (output.Length + read > MaximumResponseBytes)
                    {
                        throw new InvalidDataException("账号服务响应超过允许大小。");
                    }

                    output.Write(buffer, 0, read);
                }

                // The body is always decoded as UTF-8, regardless of any charset in the response
                // headers.
                return Encoding.UTF8.GetString(output.ToArray());
            }
        }

        /// <summary>
        /// Both members are mandatory and GetProperty throws when either is missing. Individual
        /// fields inside them fall back to empty string, zero or DateTime.MinValue.
        /// </summary>
        private static PlatformAccountSession ParseSession(JsonElement root)
        {
            var account = root.GetProperty("account");
            var session = root.GetProperty("session");
            return new PlatformAccountSession
            {
                AccountId = ReadString(account, "accountId"),
                AccountNumber = ReadInt64(account, "accountNumber"),
                Username = ReadString(account, "username"),
                Email = ReadString(account, "email"),
                AccountStatus = ReadString(account, "status"),
                Locale = ReadString(account, "locale"),
                CreatedAtUtc = ReadDateTime(account, "createdAtUtc"),
                SessionId = ReadString(session, "sessionId"),
                AccessToken = ReadString(session, "accessToken"),
                AccessTokenExpiresAtUtc = ReadDateTime(session, "accessTokenExpiresAtUtc"),
                RefreshToken = ReadString(session, "refreshToken"),
                RefreshTokenExpiresAtUtc = ReadDateTime(session, "refreshTokenExpiresAtUtc")
            };
        }

        /// <summary>
        /// Takes the account object itself, not the reply root, so callers pick the member holding
        /// it first.
        /// </summary>
        private static PlatformAccountProfile ParseProfile(JsonElement account)
        {
            return new PlatformAccountProfile
            {
                AccountId = ReadString(account, "accountId"),
                AccountNumber = ReadInt64(account, "accountNumber"),
                Username = ReadString(account, "username"),
                Email = ReadString(account, "email"),
                Status = ReadString(account, "status"),
                Locale = ReadString(account, "locale"),
                CreatedAtUtc = ReadDateTime(account, "createdAtUtc")
            };
        }

        /// <summary>
        /// Current is true only for a JSON literal true; missing or any other value gives false.
        /// </summary>
        private static IReadOnlyList<PlatformAccountSessionSummary> ParseSessions(JsonElement root)
        {
            return ReadArray(root, "sessions")
                .Select(item => new PlatformAccountSessionSummary
                {
                    SessionId = ReadString(item, "sessionId"),
                    DeviceName = ReadString(item, "deviceName"),
                    PlatformVersion = ReadString(item, "platformVersion"),
                    CreatedAtUtc = ReadDateTime(item, "createdAtUtc"),
                    LastSeenAtUtc = ReadDateTime(item, "lastSeenAtUtc"),
                    ExpiresAtUtc = ReadDateTime(item, "expiresAtUtc"),
                    Current = item.TryGetProperty("current", out var current)
                        && current.ValueKind == JsonValueKind.True
                })
                .ToArray();
        }

        /// <summary>
        /// The unbind policy and server time sit at the root beside the device array, so the policy
        /// reader is given the root.
        /// </summary>
        private static PlatformAccountLicenseDeviceList ParseLicenseDevices(JsonElement root)
        {
            return new PlatformAccountLicenseDeviceList
            {
                LicenseId = ReadString(root, "licenseId"),
                Devices = ReadArray(root, "devices")
                    .Select(item => new PlatformAccountLicenseDevice
                    {
                        DeviceId = ReadString(item, "deviceId"),
                        DeviceName = ReadString(item, "deviceName"),
                        FirstBoundAtUtc = ReadDateTime(item, "firstBoundAtUtc"),
                        LastSeenAtUtc = ReadDateTime(item, "lastSeenAtUtc"),
                        Current = item.TryGetProperty("current", out var current)
                            && current.ValueKind == JsonValueKind.True
                    })
                    .ToArray(),
                UnbindPolicy = ParseLicenseDeviceUnbindPolicy(root),
                ServerTimeUtc = ReadDateTime(root, "serverTimeUtc")
            };
        }

        /// <summary>
        /// ParseOk runs first, so a reply without ok=true fails before any field is read.
        /// </summary>
        private static PlatformAccountLicenseUnbindResult ParseLicenseUnbindResult(JsonElement root)
        {
            ParseOk(root);
            return new PlatformAccountLicenseUnbindResult
            {
                LicenseId = ReadString(root, "licenseId"),
                DeviceId = ReadString(root, "deviceId"),
                UnbindPolicy = ParseLicenseDeviceUnbindPolicy(root),
                ServerTimeUtc = ReadDateTime(root, "serverTimeUtc")
            };
        }

        /// <summary>
        /// When "unbindPolicy" is missing or not an object, policy stays a default JsonElement with
        /// kind Undefined. The Read helpers check for Object first, so every field becomes 0, empty
        /// or DateTime.MinValue instead of throwing.
        /// </summary>
        private static PlatformAccountLicenseDeviceUnbindPolicy ParseLicenseDeviceUnbindPolicy(JsonElement root)
        {
            var policy = root.TryGetProperty("unbindPolicy", out var value)
                && value.ValueKind == JsonValueKind.Object
                    ? value
                    : default;
            return new PlatformAccountLicenseDeviceUnbindPolicy
            {
                DailyLimit = ReadInt32(policy, "dailyLimit"),
                UsedCount = ReadInt32(policy, "usedCount"),
                RemainingCount = ReadInt32(policy, "remainingCount"),
                WindowStartUtc = ReadDateTime(policy, "windowStartUtc"),
                NextResetAtUtc = ReadDateTime(policy, "nextResetAtUtc"),
                TimeZoneId = ReadString(policy, "timeZoneId"),
                ResetHour = ReadInt32(policy, "resetHour")
            };
        }

        /// <summary>
        /// Two levels of arrays: products, then variants. Each missing array becomes empty, so a
        /// product without variants still appears. Non-string licence gates make GetString throw
        /// and fail the whole call.
        /// </summary>
        private static IReadOnlyList<PlatformAccountLibraryProduct> ParseLibrary(JsonElement root)
        {
            return ReadArray(root, "products")
                .Select(product => new PlatformAccountLibraryProduct
                {
                    ProductId = ReadString(product, "productId"),
                    Status = ReadString(product, "status"),
                    Variants = ReadArray(product, "variants")
                        .Select(variant => new PlatformAccountLibraryVariant
                        {
                            ClaimId = ReadString(variant, "claimId"),
                            LicenseId = ReadString(variant, "licenseId"),
                            VariantId = ReadString(variant, "variantId"),
                            Status = ReadString(variant, "status"),
                            LicenseTier = ReadString(variant, "licenseTier"),
                            ExpiresAtUtc = ReadNullableDateTime(variant, "expiresAtUtc"),
                            GrantedLicenseGates = ReadArray(variant, "grantedLicenseGates")
                                .Select(value => value.GetString() ?? string.Empty)
                                .Where(value => value.Length > 0)
                                .ToArray()
                        })
                        .ToArray()
                })
                .ToArray();
        }

        /// <summary>
        /// Account is null, not an empty profile, when the member is missing or not an object. That
        /// lets a caller tell "no account" from "empty fields".
        /// </summary>
        private static PlatformAccountState ParseState(JsonElement root)
        {
            ParseOk(root);
            return new PlatformAccountState
            {
                SessionValid = root.TryGetProperty("sessionValid", out var valid)
                    && valid.ValueKind == JsonValueKind.True,
                Account = root.TryGetProperty("account", out var account)
                    && account.ValueKind == JsonValueKind.Object
                        ? ParseProfile(account)
                        : null,
                AccountRevision = ReadString(root, "accountRevision"),
                LibraryRevision = ReadString(root, "libraryRevision"),
                EntitlementsRevision = ReadString(root, "entitlementsRevision"),
                FavoritesRevision = ReadString(root, "favoritesRevision"),
                ServerTimeUtc = ReadDateTime(root, "serverTimeUtc")
            };
        }

        /// <summary>
        /// Reads entitlementKind into Kind. The two string arrays are filtered the same way as in
        /// ParseLibrary: empty strings are dropped, and non-strings throw.
        /// </summary>
        private static IReadOnlyList<PlatformAccountEntitlement> ParseEntitlements(JsonElement root)
        {
            return ReadArray(root, "entitlements")
                .Select(item => new PlatformAccountEntitlement
                {
                    Kind = ReadString(item, "entitlementKind"),
                    EntitlementId = ReadString(item, "entitlementId"),
                    ProductId = ReadString(item, "productId"),
                    VariantId = ReadString(item, "variantId"),
                    Status = ReadString(item, "status"),
                    Tier = ReadString(item, "tier"),
                    ExpiresAtUtc = ReadNullableDateTime(item, "expiresAtUtc"),
                    GrantedLicenseGates = ReadArray(item, "grantedLicenseGates")
                        .Select(value => value.GetString() ?? string.Empty)
                        .Where(value => value.Length > 0)
                        .ToArray(),
                    ProductScope = ReadArray(item, "productScope")
                        .Select(value => value.GetString() ?? string.Empty)
                        .Where(value => value.Length > 0)
                        .ToArray(),
                    ActivatedAtUtc = ReadNullableDateTime(item, "activatedAtUtc")
                })
                .ToArray();
        }

        /// <summary>
        /// The claim object is required and is read through GetProperty; inner fields are tolerant.
        /// </summary>
        private static PlatformAccountClaim ParseClaim(JsonElement root)
        {
            var claim = root.GetProperty("claim");
            return new PlatformAccountClaim
            {
                ClaimId = ReadString(claim, "claimId"),
                SourceType = ReadString(claim, "sourceType"),
                SourceLicenseId = ReadString(claim, "sourceLicenseId"),
                ProductId = ReadString(claim, "productId"),
                VariantId = ReadString(claim, "variantId"),
                Status = ReadString(claim, "status"),
                ExpiresAtUtc = ReadNullableDateTime(claim, "expiresAtUtc")
            };
        }

        /// <summary>
        /// Copies the elements into an array so the result can be enumerated more than once. The
        /// elements still belong to the open document, so they are valid only inside the projector.
        /// </summary>
        private static IEnumerable<JsonElement> ReadArray(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<JsonElement>();
            }

            return value.EnumerateArray().ToArray();
        }

        /// <summary>
        /// Returns an empty string when the root is not an object, the member is missing, or the
        /// value is not a JSON string. A number 5 therefore reads as empty, not "5".
        /// </summary>
        private static string ReadString(JsonElement root, string name)
        {
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? string.Empty
                    : string.Empty;
        }

        /// <summary>
        /// Missing members, fractions such as 1.5 and out-of-range values give 0. A value that is
        /// not a number, such as "5" in quotes, makes TryGetInt32 throw InvalidOperationException.
        /// </summary>
        private static int ReadInt32(JsonElement root, string name)
        {
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(name, out var value)
                && value.TryGetInt32(out var result)
                    ? result
                    : 0;
        }

        /// <summary>
        /// Same rules as ReadInt32, using the 64-bit range.
        /// </summary>
        private static long ReadInt64(JsonElement root, string name)
        {
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(name, out var value)
                && value.TryGetInt64(out var result)
                    ? result
                    : 0L;
        }

        /// <summary>
        /// Collapses an unreadable or absent date to default(DateTime), which is DateTime.MinValue.
        /// </summary>
        private static DateTime ReadDateTime(JsonElement root, string name)
        {
            return ReadNullableDateTime(root, name) ?? default(DateTime);
        }

        /// <summary>
        /// RoundtripKind keeps a trailing Z as UTC and converts explicit offsets to local time.
        /// ToUniversalTime then brings both to UTC. A string without zone information is
        /// Unspecified and is treated as local time by ToUniversalTime. Empty or unparsable text
        /// yields null.
        /// </summary>
        private static DateTime? ReadNullableDateTime(JsonElement root, string name)
        {
            return DateTime.TryParse(ReadString(root, name), null, System.Globalization.DateTimeStyles.RoundtripKind, out var value)
                ? value.ToUniversalTime()
                : (DateTime?)null;
        }

        /// <summary>
        /// Used only on error bodies, which may be empty, HTML or other non-JSON text. Any failure,
        /// including Parse on an empty string, gives an empty string instead of an exception.
        /// </summary>
        private static string TryReadString(string json, string name)
        {
            try
            {
                using (var document = JsonDocument.Parse(json))
                {
                    return ReadString(document.RootElement, name);
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Either returns true or throws JsonException, never false. That throw is what turns a
        /// reply without ok=true into account.invalid_response via SendAsync's catch.
        /// </summary>
        private static bool ParseOk(JsonElement root)
        {
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                throw new JsonException("账号服务响应缺少有效的 ok=true。");
            }

            return true;
        }

        /// <summary>
        /// True only for a 401 on a call that sent a non-blank access token, and only when the code
        /// is not account.invalid_credentials (compared case-insensitively). A wrong password at
        /// login sends no token, so it gives false. An authenticated call answered 401 with another
        /// code gives true.
        /// </summary>
        private static bool IsSessionInvalid(HttpStatusCode statusCode, string accessToken, string errorCode)
        {
            return statusCode == HttpStatusCode.Unauthorized
                && !string.IsNullOrWhiteSpace(accessToken)
                && !string.Equals(errorCode, "account.invalid_credentials", StringComparison.OrdinalIgnoreCase);
        }
    }
}
