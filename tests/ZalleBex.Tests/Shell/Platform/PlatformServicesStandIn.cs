/*
 * Runs stubs/PlatformServices on free loopback ports with its own data, platform-update and
 * product-release folders, and reads the verification codes it prints; one instance serves an
 * unparallelized test collection. PlatformTestEnvironment points the Shell's platform classes at
 * it and at a fresh install root through environment variables, and restores them afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Tests.Shell.Platform;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class PlatformServicesCollection : ICollectionFixture<PlatformServicesStandIn>
{
    public const string Name = "Platform services stand-in";
}

/// <summary>
/// Runs stubs/PlatformServices on free loopback ports with its own data, platform-update and
/// product-release folders, and reads the verification codes it prints.
/// </summary>
public sealed class PlatformServicesStandIn : IDisposable
{
    private readonly Process process;
    private readonly ConcurrentQueue<string> output = new ConcurrentQueue<string>();

    public PlatformServicesStandIn()
    {
        Root = Path.Combine(Path.GetTempPath(), "zbx-shell-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(PlatformUpdateDir);
        Directory.CreateDirectory(ProductReleaseDir);
        int httpPort = FreePort();
        int httpsPort = FreePort();
        HttpBase = "http://127.0.0.1:" + httpPort;
        HttpsBase = "https://127.0.0.1:" + httpsPort;
        string repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "ZalleBex.sln")))
        {
            repository = Path.GetDirectoryName(repository.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        string server = Directory.GetFiles(Path.Combine(repository, "stubs", "PlatformServices", "bin"), "PlatformServices.dll", SearchOption.AllDirectories).First();
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string argument in new[] { server, "--port", httpPort.ToString(), "--https-port", httpsPort.ToString(), "--data", Path.Combine(Root, "data"), "--platform-update-dir", PlatformUpdateDir, "--product-release-dir", ProductReleaseDir })
        {
            start.ArgumentList.Add(argument);
        }

        process = Process.Start(start)!;
        try
        {
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) output.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            WaitFor(line => line.Contains("listening on", StringComparison.Ordinal));
            using (HttpClient probe = new HttpClient())
            {
                // The stand-in prints its addresses just before it starts listening.
                WaitUntil(() => probe.GetAsync(HttpBase + "/public/catalog.latest.json").ContinueWith(task => task.IsCompletedSuccessfully).Result);
            }

            string pem = File.ReadAllText(Path.Combine(Root, "data", "dev-cert.pem"));
            PemFields fields = PemEncoding.Find(pem);
            Certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(pem[fields.Base64Data]));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public string Root { get; }
    public string HttpBase { get; }
    public string HttpsBase { get; }
    public string PlatformUpdateDir => Path.Combine(Root, "platform-updates");
    public string ProductReleaseDir => Path.Combine(Root, "product-releases");
    public X509Certificate2 Certificate { get; }

    /// <summary>
    /// Trusts the stand-in's self-signed certificate and nothing else beyond the system's roots.
    /// </summary>
    public HttpClient CreateHttpClient()
    {
        return new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None || certificate?.Thumbprint == Certificate.Thumbprint
        });
    }

    public string WaitForCode(string purpose, string email)
    {
        string line = WaitFor(text => text.Contains("purpose=" + purpose + " email=" + email + " ", StringComparison.Ordinal));
        return Regex.Match(line, "code=(\\d{6})").Groups[1].Value;
    }

    public PlatformTestEnvironment CreateEnvironment(string installRoot = null)
    {
        return new PlatformTestEnvironment(this, installRoot ?? Path.Combine(Root, "install-" + Guid.NewGuid().ToString("N")));
    }

    public void Dispose()
    {
        try
        {
            process.Kill(true);
            process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
        }

        process.Dispose();
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }

    private string WaitFor(Func<string, bool> match)
    {
        string line = null;
        WaitUntil(() => (line = output.FirstOrDefault(match)) != null);
        return line;
    }

    private void WaitUntil(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            Assert.False(process.HasExited, "The platform services stand-in exited.");
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The platform services stand-in did not answer in time.");
            }

            Thread.Sleep(50);
        }
    }

    private static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// Points the Shell's platform classes at the stand-in and at a fresh install root through the
/// environment variables the Shell reads, and restores them afterwards. Product is the platform's
/// own product as MainWindow builds it.
/// </summary>
public sealed class PlatformTestEnvironment : IDisposable
{
    private readonly Dictionary<string, string> previous = new Dictionary<string, string>();

    internal PlatformTestEnvironment(PlatformServicesStandIn standIn, string installRoot)
    {
        InstallRoot = installRoot;
        Set("ZALLEBEX_INSTALL_ROOT", installRoot);
        Set("ZALLEBEX_USER_DATA_ROOT", Path.Combine(installRoot, "user-data"));
        Set("ZALLEBEX_LICENSE_SERVICE_URL", standIn.HttpBase);
        Set("ZALLEBEX_PUBLIC_CATALOG_URL", standIn.HttpBase + "/public/catalog.latest.json");
        Set("ZALLEBEX_GLOBAL_ANNOUNCEMENT_MANIFEST_BASE_URL", standIn.HttpBase + "/products/announcements/global");
        Set("ZALLEBEX_PLATFORM_UPDATE_MANIFEST_URL", standIn.HttpsBase + "/downloads/platform/manifests/stable/latest.json");
        Product = CreateProduct("zallebex-platform", "zallebex-platform.preview", null);
    }

    public string InstallRoot { get; }

    internal ProductDefinition Product { get; }

    public static string NewEmail() => "user-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.test";

    internal static ProductDefinition CreateProduct(string productId, string variantId, ProductLicenseConfiguration license)
    {
        return new ProductDefinition(
            AppContext.BaseDirectory,
            new ProductManifest
            {
                ProductId = productId,
                DisplayName = "星岚游戏助手",
                VariantId = variantId,
                MarketId = "cn-mainland",
                DefaultLocale = "zh-CN",
                LicenseServiceUrl = "https://license.example",
                License = license
            },
            new ProductSurface(),
            new ProductLayout(),
            new UiLayoutDocument(),
            new ExecSourceDocument(),
            new Dictionary<string, ProductLocaleDocument>(StringComparer.OrdinalIgnoreCase),
            "platform-shell",
            AppContext.BaseDirectory);
    }

    public void Set(string name, string value)
    {
        if (!previous.ContainsKey(name))
        {
            previous[name] = Environment.GetEnvironmentVariable(name);
        }

        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        foreach (KeyValuePair<string, string> item in previous)
        {
            Environment.SetEnvironmentVariable(item.Key, item.Value);
        }
    }
}
