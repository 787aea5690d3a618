/*
 * Builds, on each Create call, the settings the shell needs to reach the licensing and update
 * services and to describe this install. These are service URLs, install, content and cache
 * folders, platform version, component content hashes and device identity. Environment variables
 * override product manifest values, which override built-in defaults. Every URL goes through a
 * filter that accepts HTTPS, or plain HTTP only for a local host. The installed state file
 * supplies the version and hashes, and a persisted GUID gives a stable installation id.
 * CreateAccountClientContext copies a subset of these values for account calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ZalleBex.Contracts.Platform;
using ZalleBex.Contracts.Products;
using ZalleBex.PlatformCore;
using ZalleBex.Shell.Desktop.Licensing;
using System.Diagnostics;

namespace ZalleBex.Shell.Desktop.Platform;

internal sealed class PlatformRuntimeContext
{
    internal const string DefaultLicenseServiceUrl = "https://license.trainer-platform.example";
    private const string DefaultPlatformUpdateManifestUrl =
        "https://trainer-platform.example/downloads/platform/manifests/stable/latest.json";

    private PlatformRuntimeContext()
    {
    }

    public string LicenseServiceUrl { get; private set; } = string.Empty;

    public string PublicCatalogUrl { get; private set; } = string.Empty;

    public string PlatformUpdateManifestUrl { get; private set; } = string.Empty;

    public string InstallRoot { get; private set; } = string.Empty;

    public string UserDataRoot { get; private set; } = string.Empty;

    public string ProductContentRoot { get; private set; } = string.Empty;

    public string CacheRoot { get; private set; } = string.Empty;

    public string PlatformVersion { get; private set; } = string.Empty;

    public string MarketId { get; private set; } = "cn-mainland";

    public string Channel { get; private set; } = "stable";

    public int ShellMajorVersion { get; private set; }

    public IReadOnlyList<string> SupportedUiSchemaVersions { get; private set; } = Array.Empty<string>();

    public IReadOnlyList<string> ShellCapabilities { get; private set; } = Array.Empty<string>();

    public IReadOnlyDictionary<string, string> InstalledComponentContentHashes { get; private set; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public string InstallationId { get; private set; } = string.Empty;

    public string DeviceName { get; private set; } = string.Empty;

    public string DeviceId { get; private set; } = string.Empty;

    public string Fingerprint { get; private set; } = string.Empty;

    public string Locale { get; private set; } = "zh-CN";

    /// <summary>
    /// product may be null, in which case manifest-derived values take their defaults. The license
    /// URL is the first non-blank of the two variables, the manifest and the default, and it is
    /// validated only after that choice. So an invalid value in the first variable yields the
    /// default, not the manifest's URL.
    /// </summary>
    public static PlatformRuntimeContext Create(ProductDefinition product)
    {
        string installRoot = ResolveInstallRoot();
        string licenseServiceUrl = NormalizeServiceUrl(FirstNonEmpty(
            Environment.GetEnvironmentVariable("ZALLEBEX_LICENSE_SERVICE_URL"),
            Environment.GetEnvironmentVariable("ZALLEBEX_LICENSE_URL"),
            product?.Manifest?.LicenseServiceUrl,
            DefaultLicenseServiceUrl));
        string publicCatalogUrl = Environment.GetEnvironmentVariable("ZALLEBEX_PUBLIC_CATALOG_URL");
        if (string.IsNullOrWhiteSpace(publicCatalogUrl))
        {
            // Built from the already normalized license URL, which has no trailing slash. A
            // catalog override that fails validation becomes empty rather than falling back to
            // this derived URL.
            publicCatalogUrl = licenseServiceUrl + "/public/catalog.latest.json";
        }

        DesktopMachineBinding machineBinding =
            DesktopMachineBinding.CreateUniversal(PlatformStoragePaths.PlatformRoot);

        // May be null when the file is missing or unreadable. The version and hash resolvers both
        // accept null.
        PlatformCurrentStateDocument current = ReadPlatformCurrent(installRoot);
        return new PlatformRuntimeContext
        {
            LicenseServiceUrl = licenseServiceUrl,
            PublicCatalogUrl = NormalizeHttpUrl(publicCatalogUrl, true),
            PlatformUpdateManifestUrl = NormalizePlatformUpdateManifestUrl(
                Environment.GetEnvironmentVariable("ZALLEBEX_PLATFORM_UPDATE_MANIFEST_URL")),
            InstallRoot = installRoot,
            UserDataRoot = PlatformStoragePaths.UserDataRoot,
            ProductContentRoot = ResolveProductContentRoot(installRoot),
            CacheRoot = PlatformStoragePaths.CacheRoot,
            PlatformVersion = ResolvePlatformVersion(current),
            MarketId = FirstNonEmpty(product?.Manifest?.MarketId, "cn-mainland"),
            Channel = "stable",
            ShellMajorVersion = (Assembly.GetExecutingAssembly().GetName().Version?.Major ?? 0),
            SupportedUiSchemaVersions = new[] { "zallebex.ui.v1" },
            ShellCapabilities = new[] { "host-session", "product-pages" },
            InstalledComponentContentHashes = ResolveInstalledComponentHashes(current),
            InstallationId = ResolveInstallationId(),
            DeviceName = FirstNonEmpty(Environment.MachineName, "Windows 设备"),
            DeviceId = machineBinding.DeviceId,
            Fingerprint = machineBinding.Fingerprint,
            Locale = NormalizeLocale(product?.Manifest?.DefaultLocale)
        };
    }

    public PlatformAccountClientContext CreateAccountClientContext()
    {
        return new PlatformAccountClientContext
        {
            InstallationId = InstallationId,
            DeviceName = DeviceName,
            PlatformVersion = PlatformVersion,
            Locale = Locale
        };
    }

    /// <summary>
    /// %VAR% tokens in the override are expanded and the path is made absolute. Without the
    /// override, a folder under the user's local application data is used.
    /// </summary>
    private static string ResolveInstallRoot()
    {
        string value = Environment.GetEnvironmentVariable("ZALLEBEX_INSTALL_ROOT");
        if (!string.IsNullOrWhiteSpace(value))
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(value));
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalleBex");
    }

    private static string ResolveProductContentRoot(string installRoot)
    {
        string value = Environment.GetEnvironmentVariable("ZALLEBEX_PLATFORM_CONTENT_ROOT");
        return string.IsNullOrWhiteSpace(value)
            ? Path.Combine(installRoot, "products")
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(value));
    }

    /// <summary>
    /// Any read or parse failure is treated the same as a missing file.
    /// </summary>
    private static PlatformCurrentStateDocument ReadPlatformCurrent(string installRoot)
    {
        try
        {
            string path = Path.Combine(installRoot, "platform.current.json");
            return File.Exists(path)
                ? JsonSerializer.Deserialize<PlatformCurrentStateDocument>(File.ReadAllBytes(path), PlatformJson.Options)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries, in order: the trimmed version from the state file, the informational version
    /// attribute, the file version, the assembly version, and finally 0.0.0.
    /// </summary>
    private static string ResolvePlatformVersion(PlatformCurrentStateDocument current)
    {
        if (!string.IsNullOrWhiteSpace(current?.PlatformVersion))
        {
            return current.PlatformVersion.Trim();
        }

        Assembly assembly = Assembly.GetExecutingAssembly();
        string informational = assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;
        return FirstNonEmpty(informational, FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion,
            assembly.GetName().Version?.ToString(), "0.0.0");
    }

    /// <summary>
    /// Entries whose id or hash is blank after trimming are skipped. A repeated id keeps its last
    /// hash, and ids are compared case-sensitively.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ResolveInstalledComponentHashes(
        PlatformCurrentStateDocument current)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        foreach (PlatformCurrentComponentStateDescriptor component in current?.Components ?? new List<PlatformCurrentComponentStateDescriptor>())
        {
            string componentId = component?.ComponentId?.Trim() ?? string.Empty;
            string contentHash = component?.ContentHash?.Trim() ?? string.Empty;
            if (componentId.Length > 0 && contentHash.Length > 0)
            {
                values[componentId] = contentHash;
            }
        }

        return values;
    }

    /// <summary>
    /// Reuses the stored id when it parses as a GUID in N format, which is 32 hex digits. Otherwise
    /// it stores a new one through a temporary file. If anything fails, it returns a fresh id
    /// without storing it, so the next run gets a different id.
    /// </summary>
    private static string ResolveInstallationId()
    {
        string path = Path.Combine(PlatformStoragePaths.UserDataRoot, "global", "platform-installation-id");
        try
        {
            if (File.Exists(path))
            {
                string existing = File.ReadAllText(path).Trim();
                if (Guid.TryParseExact(existing, "N", out _))
                {
                    return existing;
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string value = Guid.NewGuid().ToString("N");
            string temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // UTF8Encoding(false) writes no byte order mark, so the file holds only the 32
            // characters.
            File.WriteAllText(temporaryPath, value, new System.Text.UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
            return value;
        }
        catch
        {
            return Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// A rejected or empty value becomes the default license URL. The result never ends in a slash,
    /// so paths can be appended directly.
    /// </summary>
    private static string NormalizeServiceUrl(string value)
    {
        string normalized = NormalizeHttpUrl(value, true).TrimEnd('/');
        return normalized.Length == 0 ? DefaultLicenseServiceUrl : normalized;
    }

    private static string NormalizePlatformUpdateManifestUrl(string value)
    {
        string normalized = NormalizeHttpUrl(value, true);
        return normalized.Length == 0 ? DefaultPlatformUpdateManifestUrl : normalized;
    }

    /// <summary>
    /// Returns the absolute URI without its trailing slash, or empty when the value does not parse,
    /// or is neither HTTPS nor loopback HTTP when that is allowed. For example, plain HTTP to
    /// localhost on port 5000 with a trailing slash comes back without the slash, while plain HTTP
    /// to a LAN address comes back empty.
    /// </summary>
    private static string NormalizeHttpUrl(string value, bool allowLoopbackHttp = false)
    {
        if (!Uri.TryCreate((value ?? string.Empty).Trim(), UriKind.Absolute, out Uri uri)
            || (uri.Scheme != Uri.UriSchemeHttps
                && (!allowLoopbackHttp || uri.Scheme != Uri.UriSchemeHttp || !IsLoopback(uri.Host))))
        {
            return string.Empty;
        }

        return uri.AbsoluteUri.TrimEnd('/');
    }

    /// <summary>
    /// Matches literal host strings only, so other addresses in the 127 range are not treated as
    /// loopback.
    /// </summary>
    private static bool IsLoopback(string host)
    {
        return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "[::1]", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only "en", in any letter case, is kept. Null and every other value become zh-CN.
    /// </summary>
    private static string NormalizeLocale(string value)
    {
        return string.Equals(value, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "zh-CN";
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when there is none.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }
}
