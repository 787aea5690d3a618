/*
 * Signs a member in through an external web page in three steps. It posts a start request to the
 * licensing service to get a session id and an authorization URL. It opens that URL, with extra
 * member query parameters, in the default browser. It then polls the session endpoint once a
 * second for up to 30 seconds. Every outcome, including network errors, non-success HTTP codes and
 * malformed JSON, comes back as a DesktopExternalMembershipAuthResult rather than an exception.
 * Each phase uses its own HttpClient with a 20 second timeout, and awaits resume on the captured
 * context, so a caller on the UI thread stays there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalleBex.Shell.Desktop.Licensing
{
        internal sealed class DesktopExternalMembershipAuthClient
        {
            /// <summary>
            /// Request bodies are indented, and with no naming policy the dictionary keys are sent
            /// exactly as written.
            /// </summary>
            private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

            public async Task<DesktopExternalMembershipAuthResult> SignInAsync(DesktopExternalMembershipAuthRequest request)
            {
                // The session is started before the headless check, so headless mode still makes
                // the start request.
                AuthSessionStart start = await StartSessionAsync(request)
                    .ConfigureAwait(continueOnCapturedContext: true);
                if (!start.Success)
                {
                    return DesktopExternalMembershipAuthResult.Failed(
                        start.Message,
                        start.CodeOrStatus);
                }

                string authorizationUrl = BuildAuthorizationUrl(start.AuthorizationUrl, request);

                // The headless path ends here with a failure and never opens a browser or polls.
                if (request.HeadlessMockAuth)
                {
                    return DesktopExternalMembershipAuthResult.Failed(
                        "会员登录失败，请稍后重试。");
                }

                if (!OpenExternalAuthorizationUrl(authorizationUrl))
                {
                    return DesktopExternalMembershipAuthResult.Failed(
                        "无法打开会员登录页面，请稍后重试。");
                }

                // Polling needs only the service URL and the session id from the start response.
                return await PollSessionAsync(
                        request.ServiceUrl,
                        start.SessionId)
                    .ConfigureAwait(continueOnCapturedContext: true);
            }

            private static async Task<AuthSessionStart> StartSessionAsync(
                DesktopExternalMembershipAuthRequest request)
            {
                try
                {
                    // Values are sent as set on the request; a property explicitly set to null is
                    // sent as JSON null.
                    var body = new Dictionary<string, object>
                    {
                        ["productId"] = request.ProductId,
                        ["variantId"] = request.VariantId,
                        ["provider"] = request.Provider,
                        ["licenseTier"] = request.LicenseTier,
                        ["deviceId"] = request.DeviceId,
                        ["fingerprint"] = request.Fingerprint,
                        ["clientVersion"] = request.ClientVersion,
                    };
                    using (HttpClient client = CreateHttpClient())
                    using (var content = new StringContent(
                        JsonSerializer.Serialize(body, JsonOptions),
                        Encoding.UTF8,
                        "application/json"))
                    using (HttpResponseMessage response = await client.PostAsync(
                            JoinUrl(request.ServiceUrl, "/external-membership/auth/start"),
                            content)
                        .ConfigureAwait(continueOnCapturedContext: true))
                    {
                        string responseText = await response.Content
                            .ReadAsStringAsync()
                            .ConfigureAwait(continueOnCapturedContext: true);
                        // On an HTTP error, the service's "code" field is passed on as the failure
                        // code when the body is a JSON object that has one; otherwise the code is
                        // empty.
                        if (!response.IsSuccessStatusCode)
                        {
                            return AuthSessionStart.Failed("会员登录失败，请稍后重试。", TryReadString(responseText, "code"));
                        }
                        using (JsonDocument document = JsonDocument.Parse(responseText))
                        {
                            JsonElement root = document.RootElement;
                            // Only a literal JSON true in "ok" counts as success, so a 200
                            // response without it is still a failure.
                            if (!TryGetBoolean(root, "ok"))
                            {
                                return AuthSessionStart.Failed("会员登录失败，请稍后重试。", string.Empty);
                            }
                            string sessionId = GetString(root, "sessionId");
                            string authorizationUrl = GetString(root, "authorizationUrl");
                            if (string.IsNullOrWhiteSpace(sessionId) ||
                                string.IsNullOrWhiteSpace(authorizationUrl))
                            {
                                return AuthSessionStart.Failed("会员登录失败，请稍后重试。", string.Empty);
                            }
                            return AuthSessionStart.Created(sessionId, authorizationUrl);
                        }
                    }
                }
                catch
                {
                    // Network errors, the 20 second timeout, invalid JSON and a non-object root
                    // all end here with an empty code.
                    return AuthSessionStart.Failed("会员登录失败，请稍后重试。", string.Empty);
                }
            }
            private static async Task<DesktopExternalMembershipAuthResult> PollSessionAsync(
                string serviceUrl,
                string sessionId)
            {
                using (HttpClient client = CreateHttpClient())
                {
                    // The deadline is wall-clock UTC and is checked only before each request. A
                    // request started at 29 seconds may run to its 20 second timeout, so polling
                    // normally ends near 30 seconds but can take about 50.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(30.0);
                    while (DateTime.UtcNow < deadline)
                    {
                        DesktopExternalMembershipAuthResult sessionResult;
                        try
                        {
                            // The session id is escaped as a single path segment, so a '/' in it
                            // cannot change the route.
                            using (HttpResponseMessage response = await client.GetAsync(
                                    JoinUrl(
                                        serviceUrl,
                                        "/external-membership/auth/session/" + Uri.EscapeDataString(sessionId)))
                                .ConfigureAwait(continueOnCapturedContext: true))
                            {
                                string responseText = await response.Content
                                    .ReadAsStringAsync()
                                    .ConfigureAwait(continueOnCapturedContext: true);
                                // Any non-success status ends sign-in at once, without retrying;
                                // only a pending body keeps polling.
                                if (!response.IsSuccessStatusCode)
                                {
                                    return DesktopExternalMembershipAuthResult.Failed(
                                        "会员登录失败，请稍后重试。");
                                }
                                sessionResult = TryCompleteSession(responseText);
                            }
                        }
                        catch
                        {
                            // Timeouts, network errors and bodies that TryCompleteSession cannot
                            // parse all end polling with a generic failure.
                            return DesktopExternalMembershipAuthResult.Failed(
                                "会员登录失败，请稍后重试。");
                        }
                        if (!sessionResult.IsPending)
                        {
                            return sessionResult;
                        }
                        // One second between polls allows at most about 30 requests before the
                        // deadline.
                        await Task.Delay(TimeSpan.FromSeconds(1.0))
                            .ConfigureAwait(continueOnCapturedContext: true);
                    }
                    // Reached only when every response before the deadline reported pending.
                    return DesktopExternalMembershipAuthResult.Failed(
                        "会员登录超时，请重新尝试。");
                }
            }
            /// <summary>
            /// Throws on invalid JSON, or through TryGetBoolean on a non-object root, and
            /// PollSessionAsync turns either case into a failure.
            /// </summary>
            private static DesktopExternalMembershipAuthResult TryCompleteSession(string responseText)
            {
                using (JsonDocument document = JsonDocument.Parse(responseText))
                {
                    JsonElement root = document.RootElement;
                    if (!TryGetBoolean(root, "ok"))
                    {
                        string status = GetString(root, "status");
                        // Pending is matched ignoring case, so "PENDING" also keeps polling.
                        if (string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase))
                        {
                            return DesktopExternalMembershipAuthResult.Pending();
                        }
                        string errorCode = GetString(root, "errorCode");
                        // errorCode takes precedence over status. For example, status "failed"
                        // with errorCode "payment.declined" gives "payment.declined", which counts
                        // as an authoritative denial.
                        string membershipError = FirstNonEmpty(errorCode, status);
                        return DesktopExternalMembershipAuthResult.Failed(
                            "会员登录失败，请稍后重试。",
                            membershipError,
                            IsAuthoritativeMembershipDenial(membershipError));
                    }

                    JsonElement ticketElement;
                    // A successful response must carry "ticket" as an object, whose raw JSON text
                    // is returned unchanged. serverTimeUtc is null when it is missing or
                    // unparseable.
                    if (!root.TryGetProperty("ticket", out ticketElement) ||
                        ticketElement.ValueKind != JsonValueKind.Object)
                    {
                        return DesktopExternalMembershipAuthResult.Failed(
                            "会员登录失败，请稍后重试。");
                    }
                    return DesktopExternalMembershipAuthResult.Succeeded(
                        ticketElement.GetRawText(),
                        TryGetDateTime(root, "serverTimeUtc"));
                }
            }
            private static string BuildAuthorizationUrl(
                string authorizationUrl,
                DesktopExternalMembershipAuthRequest request)
            {
                // memberId and membershipStatus are always set, even when empty (giving
                // "memberId="). The end time is added only when not blank, and it is trimmed
                // first.
                string result = AppendQueryParameter(authorizationUrl, "memberId", request.MemberId);
                result = AppendQueryParameter(
                    result,
                    "membershipStatus",
                    request.MembershipStatus);
                if (!string.IsNullOrWhiteSpace(request.EntitlementEndsAtUtc))
                {
                    result = AppendQueryParameter(
                        result,
                        "entitlementEndsAtUtc",
                        request.EntitlementEndsAtUtc.Trim());
                }
                return result;
            }

            private static bool OpenExternalAuthorizationUrl(string authorizationUrl)
            {
                if (string.IsNullOrWhiteSpace(authorizationUrl))
                {
                    return false;
                }

                Uri authorizationUri;
                // Only absolute http and https URLs are handed to the shell, so a file path or
                // another scheme returned by the service is never launched.
                if (!Uri.TryCreate(authorizationUrl, UriKind.Absolute, out authorizationUri) ||
                    (authorizationUri.Scheme != Uri.UriSchemeHttps && authorizationUri.Scheme != Uri.UriSchemeHttp))
                {
                    return false;
                }

                try
                {
                    // Shell execution opens the URL with the user's default handler, and the call
                    // does not wait for the page.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = authorizationUrl,
                        UseShellExecute = true,
                    });
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            private static HttpClient CreateHttpClient()
            {
                // Each phase gets a new client. The 20 second timeout bounds each single request,
                // not the whole sign-in.
                return new HttpClient { Timeout = TimeSpan.FromSeconds(20.0) };
            }

            /// <summary>
            /// Replaces any existing parameter of the same name, appends the new one last, and
            /// keeps the fragment at the end. Example: "page?b=1&amp;memberId=old#top" with
            /// memberId 42 gives "page?b=1&amp;memberId=42#top". Empty pairs, as in
            /// "a=1&amp;&amp;b", are dropped, and a blank url or name returns the url unchanged.
            /// </summary>
            private static string AppendQueryParameter(string url, string name, string value)
            {
                if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(name))
                {
                    return url ?? string.Empty;
                }

                string source = url.Trim();
                string fragment = string.Empty;
                int fragmentIndex = source.IndexOf('#');
                if (fragmentIndex >= 0)
                {
                    fragment = source.Substring(fragmentIndex);
                    source = source.Substring(0, fragmentIndex);
                }

                int queryIndex = source.IndexOf('?');
                string prefix = queryIndex >= 0 ? source.Substring(0, queryIndex) : source;
                string query = queryIndex >= 0 ? source.Substring(queryIndex + 1) : string.Empty;
                string encodedName = Uri.EscapeDataString(name.Trim());
                List<string> parameters = string.IsNullOrWhiteSpace(query)
                    ? new List<string>()
                    : query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(parameter =>
                        {
                            int separatorIndex = parameter.IndexOf('=');
                            // Existing names are compared, as they appear in the URL, with the
                            // escaped new name, ignoring case, so "MEMBERID=x" is removed too.
                            string parameterName = separatorIndex >= 0
                                ? parameter.Substring(0, separatorIndex)
                                : parameter;
                            return !string.Equals(
                                parameterName,
                                encodedName,
                                StringComparison.OrdinalIgnoreCase);
                        })
                        .ToList();
                parameters.Add(encodedName + "=" + Uri.EscapeDataString(value ?? string.Empty));

                return prefix + "?" + string.Join("&", parameters) + fragment;
            }

            /// <summary>
            /// Joins with exactly one slash: "svc/" and "/auth/start" give "svc/auth/start". A null
            /// root yields a path that starts with '/'.
            /// </summary>
            private static string JoinUrl(string root, string path)
            {
                return (root ?? string.Empty).TrimEnd('/') + "/" + (path ?? string.Empty).TrimStart('/');
            }

            /// <summary>
            /// Used for error bodies: blank text, non-JSON text or a non-object root gives the
            /// empty string instead of throwing.
            /// </summary>
            private static string TryReadString(string responseText, string propertyName)
            {
                if (string.IsNullOrWhiteSpace(responseText))
                {
                    return string.Empty;
                }
                try
                {
                    using (JsonDocument document = JsonDocument.Parse(responseText))
                    {
                        return GetString(document.RootElement, propertyName);
                    }
                }
                catch
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Only the JSON literal true counts, so "true" as a string, or 1, gives false. Unlike
            /// GetString, a non-object element makes TryGetProperty throw.
            /// </summary>
            private static bool TryGetBoolean(JsonElement element, string propertyName)
            {
                JsonElement value;
                return element.TryGetProperty(propertyName, out value) &&
                    value.ValueKind == JsonValueKind.True;
            }

            private static string GetString(JsonElement element, string propertyName)
            {
                JsonElement value;
                return element.ValueKind == JsonValueKind.Object &&
                    element.TryGetProperty(propertyName, out value) &&
                    value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? string.Empty
                        : string.Empty;
            }

            /// <summary>
            /// Parses with the current culture. A value without an offset is taken as UTC, and one
            /// with an offset is converted, so "+02:00" moves the time back two hours. Missing or
            /// unparseable values give null.
            /// </summary>
            private static DateTime? TryGetDateTime(JsonElement element, string propertyName)
            {
                DateTime value;
                return DateTime.TryParse(
                        GetString(element, propertyName),
                        null,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out value)
                    ? value
                    : default(DateTime?);
            }

            /// <summary>
            /// Result of the start request: on success SessionId and AuthorizationUrl are filled,
            /// and on failure Message and CodeOrStatus are. Nulls become empty strings.
            /// </summary>
            private sealed class AuthSessionStart
            {
                private AuthSessionStart(
                    bool success,
                    string sessionId,
                    string authorizationUrl,
                    string message,
                    string codeOrStatus)
                {
                    Success = success;
                    SessionId = sessionId ?? string.Empty;
                    AuthorizationUrl = authorizationUrl ?? string.Empty;
                    Message = message ?? string.Empty;
                    CodeOrStatus = codeOrStatus ?? string.Empty;
                }

                public bool Success { get; }
                public string SessionId { get; }
                public string AuthorizationUrl { get; }
                public string Message { get; }
                public string CodeOrStatus { get; }

                public static AuthSessionStart Created(string sessionId, string authorizationUrl)
                {
                    return new AuthSessionStart(
                        true,
                        sessionId,
                        authorizationUrl,
                        string.Empty,
                        string.Empty);
                }

                public static AuthSessionStart Failed(string message, string codeOrStatus)
                {
                    return new AuthSessionStart(
                        false,
                        string.Empty,
                        string.Empty,
                        message,
                        codeOrStatus);
                }
            }

            /// <summary>
            /// Returns the first value that is not null or whitespace, or empty when there is none.
            /// </summary>
            private static string FirstNonEmpty(params string[] values)
            {
                return (values ?? new string[0]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                    ?? string.Empty;
            }

            /// <summary>
            /// Matches exact names or dotted suffixes, ignoring case: "declined",
            /// "payment_declined" and "checkout.canceled" match, while "pending", an empty code and
            /// "payment_expired" do not.
            /// </summary>
            private static bool IsAuthoritativeMembershipDenial(string codeOrStatus)
            {
                codeOrStatus = codeOrStatus ?? string.Empty;
                return string.Equals(codeOrStatus, "declined", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(codeOrStatus, "canceled", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(codeOrStatus, "expired", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(codeOrStatus, "payment_declined", StringComparison.OrdinalIgnoreCase) ||
                    codeOrStatus.EndsWith(".declined", StringComparison.OrdinalIgnoreCase) ||
                    codeOrStatus.EndsWith(".canceled", StringComparison.OrdinalIgnoreCase) ||
                    codeOrStatus.EndsWith(".expired", StringComparison.OrdinalIgnoreCase);
            }
        }
}
