/*
 * The one set of JSON serializer options shared by the platform's manifests, state files and
 * command results: camelCase names, case-insensitive reads, indented output and non-ASCII text
 * written without escapes.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZalleBex.PlatformCore;

/// <summary>
/// JSON settings shared by the platform's manifests, state files and command results: camelCase
/// names, case-insensitive reads, readable non-ASCII text.
/// </summary>
public static class PlatformJson
{
    public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true
    };
}
