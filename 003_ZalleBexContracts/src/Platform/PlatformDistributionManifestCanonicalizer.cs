/*
 * Produces stable JSON bytes for release, update and install manifests and the SHA-256 of those
 * bytes, so equal content always signs and verifies the same. Every public overload funnels into
 * SerializePayloadCore. That method serializes the manifest with camelCase names, parses the
 * result, and rewrites it through WriteCanonicalElement. Object properties come out in ordinal
 * order and the root signature is dropped. Arrays under the listed names are sorted by each
 * element's own canonical text. GetPayloadJson decodes those same bytes as UTF-8, and
 * ComputePayloadSha256 hashes them to lowercase hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZalleBex.Contracts.Packs;

namespace ZalleBex.Contracts.Platform;

public static class PlatformDistributionManifestCanonicalizer
{
    private static readonly Encoding Utf8Encoding = new UTF8Encoding(false);
    /// <summary>
    /// Matched against camelCase property names at any depth. Arrays under other names keep their
    /// original order.
    /// </summary>
    private static readonly HashSet<string> UnorderedArrayProperties = new HashSet<string>(StringComparer.Ordinal)
    {
        "artifacts",
        "components",
        "files",
        "requiredCapabilities",
        "revokedComponentSha256",
        "revokedManifestSha256",
        "runtimeKits"
    };
    /// <summary>
    /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters unescaped. Changing the
    /// encoder here or in the writers would change the bytes of every payload and every digest.
    /// </summary>
    private static readonly JsonSerializerOptions SerializationOptions = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    public static byte[] SerializePayload(ProductReleaseManifestDocument manifest)
    {
        return SerializePayloadCore(manifest);
    }

    public static byte[] SerializePayload(PlatformUpdateManifestDocument manifest)
    {
        return SerializePayloadCore(manifest);
    }

    public static byte[] SerializePayload(PlatformProductInstallManifestDocument manifest)
    {
        return SerializePayloadCore(manifest);
    }

    public static byte[] SerializePayload(ProductInstallManifestDocument manifest)
    {
        return SerializePayloadCore(manifest);
    }

    public static string ComputePayloadSha256(ProductReleaseManifestDocument manifest)
    {
        return ComputeSha256Hex(SerializePayload(manifest));
    }

    public static string ComputePayloadSha256(PlatformUpdateManifestDocument manifest)
    {
        return ComputeSha256Hex(SerializePayload(manifest));
    }

    public static string ComputePayloadSha256(PlatformProductInstallManifestDocument manifest)
    {
        return ComputeSha256Hex(SerializePayload(manifest));
    }

    public static string ComputePayloadSha256(ProductInstallManifestDocument manifest)
    {
        return ComputeSha256Hex(SerializePayload(manifest));
    }

    public static string GetPayloadJson(ProductReleaseManifestDocument manifest)
    {
        return Utf8Encoding.GetString(SerializePayload(manifest));
    }

    public static string GetPayloadJson(PlatformUpdateManifestDocument manifest)
    {
        return Utf8Encoding.GetString(SerializePayload(manifest));
    }

    public static string GetPayloadJson(PlatformProductInstallManifestDocument manifest)
    {
        return Utf8Encoding.GetString(SerializePayload(manifest));
    }

    private static byte[] SerializePayloadCore<T>(T manifest)
    {
        if (manifest == null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        // The serializer applies naming and JsonIgnore rules but writes in declaration order. The
        // parse and rewrite step then imposes the canonical order.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, SerializationOptions);
        using var document = JsonDocument.Parse(bytes);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false
        }))
        {
            WriteCanonicalElement(document.RootElement, writer, string.Empty, isRoot: true);
        }

        return stream.ToArray();
    }

    private static void WriteCanonicalElement(JsonElement element, Utf8JsonWriter writer, string propertyName, bool isRoot)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                var properties = element.EnumerateObject()
                    .Where(candidate => !isRoot || !string.Equals(candidate.Name, "signature", StringComparison.Ordinal))
                    .OrderBy(candidate => candidate.Name, StringComparer.Ordinal);
                foreach (var property in properties)
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonicalElement(property.Value, writer, property.Name, isRoot: false);
                }

                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                var elements = element.EnumerateArray().ToList();
                // Array elements inherit the array's property name, so an array nested directly
                // inside a listed array is sorted too.
                if (UnorderedArrayProperties.Contains(propertyName))
                {
                    // Each element is keyed by its canonical JSON text. For example,
                    // requiredCapabilities ["b","a"] has keys "\"b\"" and "\"a\"", so it is
                    // written as ["a","b"]. Duplicate elements are all kept.
                    elements = elements.OrderBy(GetCanonicalSortKey, StringComparer.Ordinal).ToList();
                }

                foreach (var arrayElement in elements)
                {
                    WriteCanonicalElement(arrayElement, writer, propertyName, isRoot: false);
                }

                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }

    private static string GetCanonicalSortKey(JsonElement element)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false
        }))
        {
            // Each key is built by a full recursive rewrite of the element, with isRoot false, so
            // a signature inside an element remains in its key.
            WriteCanonicalElement(element, writer, string.Empty, isRoot: false);
        }

        return Utf8Encoding.GetString(stream.ToArray());
    }

    private static string ComputeSha256Hex(byte[] bytes)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(bytes ?? Array.Empty<byte>());
        var builder = new StringBuilder(hash.Length * 2);
        foreach (var value in hash)
        {
            builder.Append(value.ToString("x2"));
        }

        return builder.ToString();
    }
}
