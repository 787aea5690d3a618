/*
 * Stand-in for the platform's web services, for development and tests on 127.0.0.1: the account
 * API (/account/v1/...) as a plain sign-in service whose accounts and sessions are kept in a JSON
 * file and whose e-mailed verification codes are printed to stdout; the public documents written
 * by SampleContent; the platform update manifest and its artifacts from a folder given at start.
 * It issues no licence: product tickets, universal tokens, activation-code claims, external
 * membership and user-request calls are always refused with the error codes the Shell handles.
 *
 * Options (or env): --port (ZALLEBEX_STUB_HTTP_PORT, 5080), --https-port (ZALLEBEX_STUB_HTTPS_PORT,
 * 5443), --data (ZALLEBEX_STUB_DATA_DIR, <exe>/data), --platform-update-dir
 * (ZALLEBEX_STUB_PLATFORM_UPDATE_DIR, served at /downloads/platform), --product-release-dir
 * (ZALLEBEX_STUB_PRODUCT_RELEASE_DIR, served at /downloads/products before the unsigned sample).
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using ZalleBex.Stubs.PlatformServices;

int httpPort = int.Parse(Option("--port", "ZALLEBEX_STUB_HTTP_PORT", "5080"));
int httpsPort = int.Parse(Option("--https-port", "ZALLEBEX_STUB_HTTPS_PORT", "5443"));
string dataRoot = Path.GetFullPath(Option("--data", "ZALLEBEX_STUB_DATA_DIR", Path.Combine(AppContext.BaseDirectory, "data")));
string platformUpdateDir = Option("--platform-update-dir", "ZALLEBEX_STUB_PLATFORM_UPDATE_DIR", string.Empty);
string productReleaseDir = Option("--product-release-dir", "ZALLEBEX_STUB_PRODUCT_RELEASE_DIR", string.Empty);
string httpBase = "http://127.0.0.1:" + httpPort;
string httpsBase = "https://127.0.0.1:" + httpsPort;
string publicRoot = Path.Combine(dataRoot, "public");
Directory.CreateDirectory(publicRoot);
SampleContent.Write(publicRoot, httpBase, httpsBase);
X509Certificate2 certificate = LoadOrCreateCertificate(dataRoot);
AccountStore store = new AccountStore(Path.Combine(dataRoot, "accounts.json"));

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, httpPort);
    kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
});
WebApplication app = builder.Build();
if (Directory.Exists(platformUpdateDir))
{
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(platformUpdateDir)), RequestPath = "/downloads/platform", ServeUnknownFileTypes = true });
}

if (Directory.Exists(productReleaseDir))
{
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(productReleaseDir)), RequestPath = "/downloads/products", ServeUnknownFileTypes = true });
}

app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(publicRoot), ServeUnknownFileTypes = true });

app.MapPost("/account/v1/email-verifications", Task<IResult> (HttpContext context) => Handle(context, body => store.SendVerificationCode(Bearer(context), body)));
app.MapPost("/account/v1/register", Task<IResult> (HttpContext context) => Handle(context, store.Register));
app.MapPost("/account/v1/login", Task<IResult> (HttpContext context) => Handle(context, store.Login));
app.MapPost("/account/v1/session/refresh", Task<IResult> (HttpContext context) => Handle(context, store.Refresh));
app.MapPost("/account/v1/session/logout", Task<IResult> (HttpContext context) => Authorized(context, store.Logout));
app.MapPost("/account/v1/session/logout-all", Task<IResult> (HttpContext context) => Authorized(context, store.LogoutAll));
app.MapGet("/account/v1/sessions", Task<IResult> (HttpContext context) => Authorized(context, store.ListSessions));
app.MapDelete("/account/v1/sessions/{id}", (HttpContext context, string id) => Authorized(context, (session, body) => store.RevokeSession(session, id)));
app.MapPost("/account/v1/password/change", Task<IResult> (HttpContext context) => Authorized(context, store.ChangePassword));
app.MapPost("/account/v1/password/reset", Task<IResult> (HttpContext context) => Handle(context, store.ResetPassword));
app.MapPost("/account/v1/username/change", Task<IResult> (HttpContext context) => Authorized(context, store.ChangeUsername));
app.MapPost("/account/v1/email/change", Task<IResult> (HttpContext context) => Authorized(context, store.ChangeEmail));
app.MapGet("/account/v1/library", Task<IResult> (HttpContext context) => Authorized(context, (session, body) => Results.Json(new { products = Array.Empty<object>() })));
app.MapGet("/account/v1/entitlements", Task<IResult> (HttpContext context) => Authorized(context, (session, body) => Results.Json(new { entitlements = Array.Empty<object>() })));
app.MapGet("/account/v1/state", Task<IResult> (HttpContext context) => Authorized(context, store.State));
app.MapGet("/account/v1/favorites", Task<IResult> (HttpContext context) => Authorized(context, store.ListFavorites));
app.MapPut("/account/v1/favorites/{productId}", (HttpContext context, string productId) => Authorized(context, (session, body) => store.SetFavorite(session, productId, true)));
app.MapDelete("/account/v1/favorites/{productId}", (HttpContext context, string productId) => Authorized(context, (session, body) => store.SetFavorite(session, productId, false)));

// No licence is ever claimed here, so every licence lookup, device list and unbind finds none.
app.MapGet("/account/v1/licenses/{licenseId}/devices", Task<IResult> (HttpContext context) => Authorized(context, (session, body) => Error(404, "license.not_found", "未找到该授权。")));
app.MapPost("/account/v1/licenses/{licenseId}/unbind", Task<IResult> (HttpContext context) => Authorized(context, (session, body) => Error(404, "license.not_found", "未找到该授权。")));
app.MapPost("/account/v1/claims", Task<IResult> (HttpContext context) => Authorized(context, (session, body) => Error(404, "account.claim_not_found", "激活码无效或已失效。")));
app.MapPost("/account/v1/product-ticket", Task<IResult> (HttpContext context) => Authorized(context, (session, body) => Error(403, "account.license_not_claimed", "当前账号没有该游戏的有效权益。")));
app.MapPost("/account/v1/universal-token", Task<IResult> (HttpContext context) => Authorized(context, (session, body) => Error(403, "account.license_unavailable", "当前账号没有可用的通用会员权益。")));
app.MapPost("/external-membership/auth/start", () => Results.Json(new { ok = false, code = "external_membership.unavailable", message = "会员登录暂不可用。" }, statusCode: 403));
app.MapGet("/external-membership/auth/session/{sessionId}", () => Results.Json(new { ok = false, status = "failed", errorCode = "external_membership.unavailable" }, statusCode: 404));
app.MapPost("/user-requests/v1/unread", () => Error(403, "license.required", "需要有效的产品授权。"));

Console.WriteLine("Platform services stand-in listening on " + httpBase + " and " + httpsBase);
Console.WriteLine("Development TLS certificate (PEM): " + Path.Combine(dataRoot, "dev-cert.pem"));
Console.WriteLine("Point the Shell at it with:");
Console.WriteLine("  ZALLEBEX_LICENSE_SERVICE_URL=" + httpBase);
Console.WriteLine("  ZALLEBEX_PUBLIC_CATALOG_URL=" + httpBase + "/public/catalog.latest.json");
Console.WriteLine("  ZALLEBEX_GLOBAL_ANNOUNCEMENT_MANIFEST_BASE_URL=" + httpBase + "/products/announcements/global");
Console.WriteLine("  ZALLEBEX_ACTIVATION_GUIDE_MANIFEST_URL=" + httpBase + "/products/activation-guides/" + SampleContent.ProductId + ".json");
Console.WriteLine("  ZALLEBEX_UPDATE_MANIFEST_URL=" + httpBase + "/products/updates/" + SampleContent.ProductId + ".json");
Console.WriteLine("  ZALLEBEX_PLATFORM_UPDATE_MANIFEST_URL=" + httpsBase + "/downloads/platform/manifests/stable/latest.json");
app.Run();

string Option(string name, string environmentVariable, string fallback)
{
    int index = Array.IndexOf(args, name);
    if (index >= 0 && index + 1 < args.Length)
    {
        return args[index + 1];
    }

    string value = Environment.GetEnvironmentVariable(environmentVariable);
    return string.IsNullOrWhiteSpace(value) ? fallback : value;
}

async Task<IResult> Handle(HttpContext context, Func<JsonElement, IResult> handler)
{
    return handler(await ReadBodyAsync(context));
}

AccountSession Bearer(HttpContext context)
{
    string header = context.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal)
        ? store.Authenticate(header.Substring(7).Trim())
        : null;
}

async Task<IResult> Authorized(HttpContext context, Func<AccountSession, JsonElement, IResult> handler)
{
    AccountSession session = Bearer(context);
    return session == null
        ? Error(401, "account.session_invalid", "登录状态已失效，请重新登录。")
        : handler(session, await ReadBodyAsync(context));
}

static async Task<JsonElement> ReadBodyAsync(HttpContext context)
{
    try
    {
        using JsonDocument document = await JsonDocument.ParseAsync(context.Request.Body);
        return document.RootElement.Clone();
    }
    catch (JsonException)
    {
        return default;
    }
}

static IResult Error(int status, string code, string message) => AccountStore.Error(status, code, message);

/// <summary>
/// A self-signed certificate for 127.0.0.1 and localhost, made once and kept in the data folder;
/// its PEM copy is what a client trusts (SSL_CERT_FILE, or the system store).
/// </summary>
static X509Certificate2 LoadOrCreateCertificate(string dataRoot)
{
    string pfxPath = Path.Combine(dataRoot, "dev-cert.pfx");
    if (!File.Exists(pfxPath))
    {
        using RSA key = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        File.WriteAllBytes(pfxPath, created.Export(X509ContentType.Pfx));
        File.WriteAllText(Path.Combine(dataRoot, "dev-cert.pem"), created.ExportCertificatePem());
    }

    return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
}

internal sealed class AccountRecord
{
    public string AccountId { get; set; } = string.Empty;
    public long AccountNumber { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PasswordSalt { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string Locale { get; set; } = "zh-CN";
    public DateTime CreatedAtUtc { get; set; }
    public int AccountRevision { get; set; } = 1;
    public int FavoritesRevision { get; set; } = 1;
    public List<string> Favorites { get; set; } = new List<string>();
}

internal sealed class AccountSession
{
    public string SessionId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string PlatformVersion { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime AccessTokenExpiresAtUtc { get; set; }
    public DateTime RefreshTokenExpiresAtUtc { get; set; }
}

internal sealed class AccountFile
{
    public List<AccountRecord> Accounts { get; set; } = new List<AccountRecord>();
    public List<AccountSession> Sessions { get; set; } = new List<AccountSession>();
}

/// <summary>
/// Plain e-mail and password accounts with bearer sessions (access token 30 minutes, refresh
/// token 30 days), saved to one JSON file after each change. Verification codes live in memory for
/// 10 minutes and are printed to stdout instead of being e-mailed. The library and entitlements
/// are always empty, because no claim is ever accepted.
/// </summary>
internal sealed class AccountStore
{
    private readonly object gate = new object();
    private readonly string path;
    private readonly AccountFile file;
    private readonly Dictionary<string, (string Code, DateTime ExpiresAtUtc)> codes = new Dictionary<string, (string Code, DateTime ExpiresAtUtc)>();

    public AccountStore(string path)
    {
        this.path = path;
        file = File.Exists(path) ? JsonSerializer.Deserialize<AccountFile>(File.ReadAllText(path)) : new AccountFile();
    }

    public static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

    public AccountSession Authenticate(string accessToken)
    {
        lock (gate)
        {
            AccountSession session = file.Sessions.FirstOrDefault(item => item.AccessToken == accessToken && item.AccessTokenExpiresAtUtc > DateTime.UtcNow);
            if (session != null)
            {
                session.LastSeenAtUtc = DateTime.UtcNow;
            }

            return session;
        }
    }

    public IResult SendVerificationCode(AccountSession session, JsonElement body)
    {
        string purpose = Read(body, "purpose");
        string email = Read(body, "email");
        lock (gate)
        {
            AccountRecord account = session == null ? FindByEmail(email) : Find(session);
            switch (purpose)
            {
                case "register":
                    if (!IsEmail(email)) return Error(400, "account.email_invalid", "邮箱格式不正确。");
                    if (account != null) return Error(409, "account.email_taken", "该邮箱已注册。");
                    break;
                case "password-reset":
                    if (account == null) return Accepted();
                    break;
                case "password-change":
                case "email-change":
                    if (session == null) return Error(401, "account.session_invalid", "登录状态已失效，请重新登录。");
                    if (!Verify(account, Read(body, "currentPassword"))) return Error(401, "account.invalid_credentials", "当前密码不正确。");
                    if (purpose == "password-change") email = account.Email;
                    else if (!IsEmail(email)) return Error(400, "account.email_invalid", "邮箱格式不正确。");
                    else if (FindByEmail(email) != null) return Error(409, "account.email_taken", "该邮箱已注册。");
                    break;
                default:
                    return Error(400, "account.verification_purpose_invalid", "验证码用途无效。");
            }

            string code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            codes[purpose + "\n" + email.ToLowerInvariant()] = (code, DateTime.UtcNow.AddMinutes(10));
            Console.WriteLine($"[verification code] purpose={purpose} email={email} code={code}");
            return Accepted();
        }
    }

    public IResult Register(JsonElement body)
    {
        string username = Read(body, "username");
        string email = Read(body, "email");
        string password = Read(body, "password");
        lock (gate)
        {
            if (!IsEmail(email)) return Error(400, "account.email_invalid", "邮箱格式不正确。");
            if (!IsUsername(username)) return Error(400, "account.username_invalid", "用户名需为 2 到 32 个字符。");
            if (password.Length < 8) return Error(400, "account.password_invalid", "密码至少需要 8 位。");
            if (FindByEmail(email) != null) return Error(409, "account.email_taken", "该邮箱已注册。");
            if (FindByUsername(username) != null) return Error(409, "account.username_taken", "该用户名已被使用。");
            if (!TakeCode("register", email, Read(body, "verificationCode"))) return Error(400, "account.verification_code_invalid", "验证码错误或已过期。");
            AccountRecord account = new AccountRecord
            {
                AccountId = "acc_" + Token(8),
                AccountNumber = 100001 + file.Accounts.Count,
                Username = username,
                Email = email,
                Locale = body.TryGetProperty("client", out JsonElement client) && Read(client, "locale").Length > 0 ? Read(client, "locale") : "zh-CN",
                CreatedAtUtc = DateTime.UtcNow
            };
            SetPassword(account, password);
            file.Accounts.Add(account);
            return NewSession(account, body);
        }
    }

    public IResult Login(JsonElement body)
    {
        lock (gate)
        {
            AccountRecord account = FindByEmail(Read(body, "email"));
            return account != null && Verify(account, Read(body, "password"))
                ? NewSession(account, body)
                : Error(401, "account.invalid_credentials", "邮箱或密码错误。");
        }
    }

    public IResult Refresh(JsonElement body)
    {
        string refreshToken = Read(body, "refreshToken");
        lock (gate)
        {
            AccountSession session = file.Sessions.FirstOrDefault(item => refreshToken.Length > 0 && item.RefreshToken == refreshToken && item.RefreshTokenExpiresAtUtc > DateTime.UtcNow);
            if (session == null) return Error(401, "account.session_invalid", "登录状态已失效，请重新登录。");
            IssueTokens(session);
            return SessionResult(Find(session), session);
        }
    }

    public IResult Logout(AccountSession session, JsonElement body)
    {
        string refreshToken = Read(body, "refreshToken");
        lock (gate)
        {
            file.Sessions.RemoveAll(item => item == session || (item.AccountId == session.AccountId && refreshToken.Length > 0 && item.RefreshToken == refreshToken));
            return Saved(Results.Json(new { ok = true }));
        }
    }

    public IResult LogoutAll(AccountSession session, JsonElement body)
    {
        lock (gate)
        {
            file.Sessions.RemoveAll(item => item.AccountId == session.AccountId);
            return Saved(Results.Json(new { ok = true }));
        }
    }

    public IResult ListSessions(AccountSession session, JsonElement body)
    {
        lock (gate)
        {
            return Results.Json(new
            {
                sessions = file.Sessions.Where(item => item.AccountId == session.AccountId).Select(item => new
                {
                    sessionId = item.SessionId,
                    deviceName = item.DeviceName,
                    platformVersion = item.PlatformVersion,
                    createdAtUtc = item.CreatedAtUtc,
                    lastSeenAtUtc = item.LastSeenAtUtc,
                    expiresAtUtc = item.RefreshTokenExpiresAtUtc,
                    current = item.SessionId == session.SessionId
                }).ToArray()
            });
        }
    }

    public IResult RevokeSession(AccountSession session, string sessionId)
    {
        lock (gate)
        {
            return file.Sessions.RemoveAll(item => item.AccountId == session.AccountId && item.SessionId == sessionId) > 0
                ? Saved(Results.Json(new { ok = true }))
                : Error(404, "account.session_not_found", "未找到该登录会话。");
        }
    }

    public IResult ChangePassword(AccountSession session, JsonElement body)
    {
        string newPassword = Read(body, "newPassword");
        lock (gate)
        {
            AccountRecord account = Find(session);
            if (!Verify(account, Read(body, "currentPassword"))) return Error(401, "account.invalid_credentials", "当前密码不正确。");
            if (newPassword.Length < 8) return Error(400, "account.password_invalid", "密码至少需要 8 位。");
            if (!TakeCode("password-change", account.Email, Read(body, "verificationCode"))) return Error(400, "account.verification_code_invalid", "验证码错误或已过期。");
            SetPassword(account, newPassword);
            return Saved(Results.Json(new { ok = true }));
        }
    }

    public IResult ResetPassword(JsonElement body)
    {
        string email = Read(body, "email");
        string newPassword = Read(body, "newPassword");
        lock (gate)
        {
            AccountRecord account = FindByEmail(email);
            if (newPassword.Length < 8) return Error(400, "account.password_invalid", "密码至少需要 8 位。");
            if (account == null || !TakeCode("password-reset", email, Read(body, "verificationCode"))) return Error(400, "account.verification_code_invalid", "验证码错误或已过期。");
            SetPassword(account, newPassword);
            file.Sessions.RemoveAll(item => item.AccountId == account.AccountId);
            return Saved(Results.Json(new { ok = true }));
        }
    }

    public IResult ChangeUsername(AccountSession session, JsonElement body)
    {
        string username = Read(body, "newUsername");
        lock (gate)
        {
            AccountRecord account = Find(session);
            if (!IsUsername(username)) return Error(400, "account.username_invalid", "用户名需为 2 到 32 个字符。");
            AccountRecord owner = FindByUsername(username);
            if (owner != null && owner != account) return Error(409, "account.username_taken", "该用户名已被使用。");
            account.Username = username;
            account.AccountRevision++;
            return Saved(Results.Json(new { account = Profile(account) }));
        }
    }

    public IResult ChangeEmail(AccountSession session, JsonElement body)
    {
        string email = Read(body, "newEmail");
        lock (gate)
        {
            AccountRecord account = Find(session);
            if (!Verify(account, Read(body, "currentPassword"))) return Error(401, "account.invalid_credentials", "当前密码不正确。");
            if (!IsEmail(email)) return Error(400, "account.email_invalid", "邮箱格式不正确。");
            if (FindByEmail(email) != null) return Error(409, "account.email_taken", "该邮箱已注册。");
            if (!TakeCode("email-change", email, Read(body, "verificationCode"))) return Error(400, "account.verification_code_invalid", "验证码错误或已过期。");
            account.Email = email;
            account.AccountRevision++;
            return Saved(Results.Json(new { account = Profile(account) }));
        }
    }

    public IResult State(AccountSession session, JsonElement body)
    {
        lock (gate)
        {
            AccountRecord account = Find(session);
            return Results.Json(new
            {
                ok = true,
                sessionValid = true,
                account = Profile(account),
                accountRevision = account.AccountRevision.ToString(),
                libraryRevision = "1",
                entitlementsRevision = "1",
                favoritesRevision = account.FavoritesRevision.ToString(),
                serverTimeUtc = DateTime.UtcNow
            });
        }
    }

    public IResult ListFavorites(AccountSession session, JsonElement body)
    {
        lock (gate)
        {
            return Results.Json(new { productIds = Find(session).Favorites.ToArray() });
        }
    }

    public IResult SetFavorite(AccountSession session, string productId, bool favorite)
    {
        lock (gate)
        {
            if (string.IsNullOrWhiteSpace(productId)) return Error(400, "account.product_invalid", "游戏信息无效。");
            AccountRecord account = Find(session);
            bool changed = favorite
                ? !account.Favorites.Contains(productId, StringComparer.OrdinalIgnoreCase)
                : account.Favorites.RemoveAll(item => string.Equals(item, productId, StringComparison.OrdinalIgnoreCase)) > 0;
            if (favorite && changed) account.Favorites.Add(productId);
            if (changed) account.FavoritesRevision++;
            return Saved(Results.Json(new { favorite }));
        }
    }

    private IResult NewSession(AccountRecord account, JsonElement body)
    {
        JsonElement client = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("client", out JsonElement value) ? value : default;
        AccountSession session = new AccountSession
        {
            SessionId = "ses_" + Token(8),
            AccountId = account.AccountId,
            DeviceName = Read(client, "deviceName"),
            PlatformVersion = Read(client, "platformVersion"),
            CreatedAtUtc = DateTime.UtcNow,
            LastSeenAtUtc = DateTime.UtcNow
        };
        IssueTokens(session);
        file.Sessions.Add(session);
        return SessionResult(account, session);
    }

    private void IssueTokens(AccountSession session)
    {
        session.AccessToken = Token(32);
        session.RefreshToken = Token(32);
        session.AccessTokenExpiresAtUtc = DateTime.UtcNow.AddMinutes(30);
        session.RefreshTokenExpiresAtUtc = DateTime.UtcNow.AddDays(30);
    }

    private IResult SessionResult(AccountRecord account, AccountSession session)
    {
        return Saved(Results.Json(new
        {
            account = Profile(account),
            session = new
            {
                sessionId = session.SessionId,
                accessToken = session.AccessToken,
                accessTokenExpiresAtUtc = session.AccessTokenExpiresAtUtc,
                refreshToken = session.RefreshToken,
                refreshTokenExpiresAtUtc = session.RefreshTokenExpiresAtUtc
            }
        }));
    }

    private static object Profile(AccountRecord account)
    {
        return new
        {
            accountId = account.AccountId,
            accountNumber = account.AccountNumber,
            username = account.Username,
            email = account.Email,
            status = "active",
            locale = account.Locale,
            createdAtUtc = account.CreatedAtUtc
        };
    }

    private IResult Saved(IResult result)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(file));
        return result;
    }

    private static IResult Accepted() => Results.Json(new { accepted = true, retryAfterSeconds = 60 });

    private bool TakeCode(string purpose, string email, string code)
    {
        string key = purpose + "\n" + email.ToLowerInvariant();
        if (!codes.TryGetValue(key, out (string Code, DateTime ExpiresAtUtc) entry) || entry.ExpiresAtUtc <= DateTime.UtcNow || entry.Code != code)
        {
            return false;
        }

        codes.Remove(key);
        return true;
    }

    private AccountRecord Find(AccountSession session) => file.Accounts.First(item => item.AccountId == session.AccountId);

    private AccountRecord FindByEmail(string email) => file.Accounts.FirstOrDefault(item => string.Equals(item.Email, email, StringComparison.OrdinalIgnoreCase));

    private AccountRecord FindByUsername(string username) => file.Accounts.FirstOrDefault(item => string.Equals(item.Username, username, StringComparison.OrdinalIgnoreCase));

    private static bool IsEmail(string email) => email.Length > 2 && email.IndexOf('@') > 0 && email.IndexOf('@') < email.Length - 1;

    private static bool IsUsername(string username) => username.Length >= 2 && username.Length <= 32;

    private static void SetPassword(AccountRecord account, string password)
    {
        account.PasswordSalt = Token(16);
        account.PasswordHash = Hash(password, account.PasswordSalt);
    }

    private static bool Verify(AccountRecord account, string password)
    {
        return account != null && CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(account.PasswordHash),
            Convert.FromHexString(Hash(password, account.PasswordSalt)));
    }

    private static string Hash(string password, string salt)
    {
        return Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromHexString(salt), 10000, HashAlgorithmName.SHA256, 32));
    }

    private static string Token(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    /// <summary>
    /// A trimmed string member, matched ignoring case; empty when absent or not a string.
    /// </summary>
    private static string Read(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object) return string.Empty;
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.String)
            {
                return property.Value.GetString().Trim();
            }
        }

        return string.Empty;
    }
}
