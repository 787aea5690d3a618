/*
 * Stand-in for the platform's web services: writes, at start, the public documents the Shell reads
 * (catalog with one sample product and its platform offer, the offer's release manifest and
 * artifact, announcements, activation guides, contact, donation, the single-product update
 * manifest) and two sample images, under one folder that the server serves as static files. The
 * release manifest is not signed: no signing key is held here.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZalleBex.Stubs.PlatformServices;

internal static class SampleContent
{
    public const string ProductId = "sample_game";
    public const string VariantId = "sample_game.standard";
    private const string Version = "1.0.0";

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// httpBase serves documents and images (the Shell allows plain http to loopback for them);
    /// httpsBase is used where the Shell requires HTTPS (offers, artifacts, download links).
    /// </summary>
    public static void Write(string root, string httpBase, string httpsBase)
    {
        DateTime now = DateTime.UtcNow;
        string issued = now.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ssZ");
        string releaseRoot = "downloads/products/" + ProductId + "/stable";
        string artifactName = ProductId + "-content-" + Version + ".zip";

        (byte[] artifact, string contentHash) = BuildContentArchive();
        WriteBytes(root, releaseRoot + "/artifacts/" + artifactName, artifact);
        string artifactSha256 = Sha256Hex(artifact);
        WriteJson(root, releaseRoot + "/release-manifest.json", new
        {
            schemaVersion = "zallebex.product-release-manifest.v1",
            offer = new { offerId = ProductId + ".cn-mainland.stable", productId = ProductId, variantId = VariantId, marketId = "cn-mainland", channel = "stable", accessMode = "free" },
            version = Version,
            buildVersion = "100",
            entitlementVersion = "v1",
            shell = new { maxSupportedShellMajor = 0, minPlatformVersion = "1.0.0", uiSchemaVersion = "zallebex.ui.v1", requiredCapabilities = new[] { "product-pages" } },
            host = new { componentId = "trainerhost", family = "trainerhost", architecture = "x64", version = "1.0.0", protocolVersion = "v1", bindingMode = "platform-current" },
            runtimeKits = new[] { new { componentId = "runtime-kit", family = "mono", architecture = "x64", version = "1.0.0", protocolVersion = "v1", bindingMode = "platform-current" } },
            artifacts = new[]
            {
                new { artifactId = ProductId + ".content", role = "product-content", url = httpsBase + "/" + releaseRoot + "/artifacts/" + artifactName, sha256 = artifactSha256, contentHash, sizeBytes = (long)artifact.Length, contentType = "application/zip", required = true }
            },
            release = new { releaseSequence = 1, issuedAtUtc = issued, expiresAtUtc = now.AddYears(1).ToString("yyyy-MM-ddTHH:mm:ssZ") },
            signature = new { schemaVersion = "zallebex.distribution-manifest-signature.v1", algorithm = "RSA-SHA256-PKCS1", signingKeyId = string.Empty, payloadSha256 = string.Empty, signature = string.Empty }
        });

        byte[] cover = Png(64, 36, (x, y) => ((byte)(40 + x * 2), (byte)(90 + y * 3), 200));
        byte[] qr = Png(29, 29, (x, y) => (x < 7 && y < 7) || (x * 7 + y * 3) % 5 == 0 ? ((byte)0, (byte)0, (byte)0) : ((byte)255, (byte)255, (byte)255));
        WriteBytes(root, "media/" + ProductId + "-cover.png", cover);
        WriteBytes(root, "media/donation-qr.png", qr);

        WriteJson(root, "public/catalog.latest.json", new
        {
            schemaVersion = "zallebex.public-catalog.v1",
            generatedAtUtc = now,
            products = new[]
            {
                new
                {
                    productId = ProductId,
                    displayName = "示例游戏",
                    summary = "本地替身服务提供的示例产品。",
                    latestVersion = Version,
                    compatibleGameVersion = "1.0",
                    releaseNotes = "首个示例版本。",
                    coverImageUrl = httpBase + "/media/" + ProductId + "-cover.png",
                    websiteDetailUrl = string.Empty,
                    accessMode = "free",
                    licenseLabel = string.Empty,
                    group = "normal",
                    contentRating = "general",
                    status = "active",
                    supportStatus = "available",
                    platformOffers = new[]
                    {
                        new { offerId = ProductId + ".cn-mainland.stable", variantId = VariantId, marketId = "cn-mainland", channel = "stable", accessMode = "free", entitlementVersion = "v1", releaseManifestUrl = httpsBase + "/" + releaseRoot + "/release-manifest.json", enabled = true, preferred = true }
                    },
                    featureTags = new[] { "示例" },
                    searchAliases = new[] { "sample", "示例" },
                    downloadLinks = Array.Empty<object>(),
                    purchaseLinks = Array.Empty<object>(),
                    videoGuides = Array.Empty<object>(),
                    contentUpdatedAt = issued,
                    releasePublishedAt = issued
                }
            }
        });

        object globalAnnouncements = new
        {
            schemaVersion = "zallebex.global-announcements.v1",
            scope = "global",
            items = new[] { new { id = "global-welcome", title = "欢迎使用", body = "这是本地替身服务发布的全局公告。", level = "info", startsAtUtc = issued, links = new[] { new { name = "游戏目录", url = httpBase + "/public/catalog.latest.json" } } } }
        };
        WriteJson(root, "products/announcements/global/cn-mainland.json", globalAnnouncements);
        WriteJson(root, "products/announcements/global/global.json", globalAnnouncements);
        WriteJson(root, "products/announcements/" + ProductId + ".json", new
        {
            schemaVersion = "zallebex.announcements.v1",
            productId = ProductId,
            pinned = new { id = "sample-pinned", title = "示例游戏置顶公告", body = "示例产品的置顶公告。", level = "warning" },
            items = new[] { new { id = "sample-release", title = "示例游戏 1.0.0 已发布", body = "示例产品的首个版本。", level = "success", version = Version, startsAtUtc = issued } }
        });

        object guide = new
        {
            schemaVersion = "zallebex.activation-guide.v1",
            productId = ProductId,
            items = new[] { new { id = "guide", title = "如何获取激活码", body = "激活码需通过正式渠道获取；本地替身服务不发放也不接受任何激活码。" } }
        };
        WriteJson(root, "products/activation-guides/" + ProductId + ".json", guide);
        WriteJson(root, "products/activation-guides/" + ProductId + "/" + VariantId + ".json", guide);

        object contact = new
        {
            schemaVersion = "zallebex.contact.v1",
            scope = "global",
            channel = "stable",
            enabled = true,
            title = "联系方式",
            description = "示例联系方式，由本地替身服务提供。",
            sections = new[]
            {
                new { id = "feedback", title = "反馈群", enabled = true, items = new[] { new { id = "feedback-1", kind = "qq-group", name = "示例反馈群", value = "100000001", primary = true, enabled = true } } }
            }
        };
        WriteJson(root, "products/contact/global/cn-mainland.json", contact);
        WriteJson(root, "products/contact/global/global.json", contact);

        WriteJson(root, "products/donation/global.json", new
        {
            schemaVersion = "zallebex.donation.v1",
            scope = "global",
            enabled = true,
            title = "感谢赞助",
            headline = "示例赞助页",
            body = "本地替身服务提供的示例赞助内容。",
            hint = "示例二维码，不可用于付款。",
            image = new { url = httpBase + "/media/donation-qr.png", sha256 = Sha256Hex(qr), alt = "示例二维码" }
        });

        WriteJson(root, "products/updates/" + ProductId + ".json", new
        {
            productId = ProductId,
            variantId = VariantId,
            latestVersion = Version,
            latestBuildVersion = "100",
            releaseNotes = "首个示例版本。",
            forceUpdate = false,
            recommendedUpdate = false,
            minSupportedVersion = "1.0.0",
            downloadLinks = new[]
            {
                new { name = "本地下载", url = httpsBase + "/" + releaseRoot + "/artifacts/" + artifactName, enabled = true, kind = "direct", fileName = artifactName, sizeBytes = (long)artifact.Length, sha256 = artifactSha256, primary = true }
            },
            history = new[]
            {
                new { enabled = true, version = Version, title = "示例游戏 1.0.0", publishedAtUtc = issued, summary = "首个示例版本。", sections = new[] { new { type = "added", title = "新增", items = new[] { "示例功能页面" } } } }
            }
        });
    }

    /// <summary>
    /// A zip holding one text file. The content hash follows PlatformDirectoryContentHash over the
    /// extracted tree: per file, relative path, byte length and SHA-256, one per line.
    /// </summary>
    private static (byte[] Archive, string ContentHash) BuildContentArchive()
    {
        const string path = "product/README.txt";
        byte[] text = Encoding.UTF8.GetBytes("示例产品内容，由本地替身服务生成。\n");
        using MemoryStream output = new MemoryStream();
        using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            using Stream entry = zip.CreateEntry(path).Open();
            entry.Write(text);
        }

        string listing = path + "\n" + text.Length + "\n" + Sha256Hex(text) + "\n";
        return (output.ToArray(), Sha256Hex(Encoding.UTF8.GetBytes(listing)));
    }

    /// <summary>
    /// An 8-bit RGB PNG, unfiltered rows, one IDAT chunk.
    /// </summary>
    private static byte[] Png(int width, int height, Func<int, int, (byte R, byte G, byte B)> pixel)
    {
        using MemoryStream raw = new MemoryStream();
        for (int y = 0; y < height; y++)
        {
            raw.WriteByte(0);
            for (int x = 0; x < width; x++)
            {
                (byte r, byte g, byte b) = pixel(x, y);
                raw.Write(new[] { r, g, b });
            }
        }

        using MemoryStream compressed = new MemoryStream();
        using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
        {
            raw.WriteTo(zlib);
        }

        byte[] header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 2;
        using MemoryStream png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint crc = 0xFFFFFFFF;
        foreach (byte value in typed)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
        }

        byte[] number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        png.Write(number);
    }

    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private static void WriteJson(string root, string relativePath, object document)
    {
        WriteBytes(root, relativePath, JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions));
    }

    private static void WriteBytes(string root, string relativePath, byte[] data)
    {
        string path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }
}
