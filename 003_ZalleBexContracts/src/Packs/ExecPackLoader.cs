/*
 * Finds and reads an exec.pack file, given either the file itself or a folder that holds it, and
 * decodes it into an ExecPackDocument. Load reads the whole file and passes it to LoadExactBytes,
 * which checks the path again, requires strict UTF-8 text, runs the installation guard, then
 * decodes the text with the pack kind and payload version. Read or decode failures become error
 * results rather than exceptions, while an unexpected version, warnings carried in the document
 * and an empty action list only add warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ZalleBex.Contracts.Packs;

public sealed class ExecPackLoader
{
    private const string ExecPackFileName = "exec.pack";
    private const string ExecPackKind = "exec-pack";
    /// <summary>
    /// This is passed to the codec and is also the version a loaded document is expected to report.
    /// </summary>
    private const string ExecPackPayloadVersion = "zallebex.exec-pack.v1";

    private readonly JsonSerializerOptions serializerOptions;
    private readonly SealedProductPackCodec sealedPackCodec;

    public ExecPackLoader()
    {
        // Lenient JSON settings: trailing commas, comments and any property-name casing are all
        // accepted.
        serializerOptions = new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
        };
        sealedPackCodec = new SealedProductPackCodec();
    }

    public PackLoadResult<ExecPackDocument> Load(string sourcePath)
    {
        var packPath = ResolveExecPackPath(sourcePath);
        if (string.IsNullOrWhiteSpace(packPath))
        {
            return PackLoadResult<ExecPackDocument>.CreateFailure(
                sourcePath ?? string.Empty,
                new[] { "未找到 exec.pack: " + (sourcePath ?? string.Empty) },
                Array.Empty<string>());
        }

        try
        {
            // File reading errors are caught and returned as a failure that carries the resolved
            // path.
            return LoadExactBytes(packPath, File.ReadAllBytes(packPath));
        }
        catch (Exception ex)
        {
            return PackLoadResult<ExecPackDocument>.CreateFailure(
                packPath,
                new[] { "读取 exec.pack 失败: " + ex.Message },
                Array.Empty<string>());
        }
    }

    public PackLoadResult<ExecPackDocument> LoadExactBytes(string sourcePath, byte[] exactBytes)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        // The path is resolved even though the bytes are supplied, so bytes are only accepted for
        // a pack whose file can be found on disk.
        var packPath = ResolveExecPackPath(sourcePath);
        if (string.IsNullOrWhiteSpace(packPath))
        {
            errors.Add("未找到 exec.pack: " + (sourcePath ?? string.Empty));
            return PackLoadResult<ExecPackDocument>.CreateFailure(
                sourcePath ?? string.Empty,
                errors,
                warnings);
        }

        ExecPackDocument document;
        try
        {
            if (exactBytes == null || exactBytes.Length == 0)
            {
                throw new InvalidDataException("exec.pack 原始字节为空。");
            }

            // Throws on invalid byte sequences, and the catch below turns that into a load failure
            // instead of silently replacing characters.
            var strictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            var text = strictUtf8.GetString(exactBytes);
            // The guard runs on the decoded text before the codec, so a rejected pack never
            // reaches decoding.
            ProductPackInstallationGuard.RequireSealedPackIfInstalled(packPath, text, ExecPackFileName);
            document = sealedPackCodec.DecodeOrReadLegacy<ExecPackDocument>(
                text,
                ExecPackKind,
                ExecPackPayloadVersion);
        }
        catch (Exception ex)
        {
            errors.Add("读取 exec.pack 失败: " + ex.Message);
            return PackLoadResult<ExecPackDocument>.CreateFailure(packPath, errors, warnings);
        }

        if (document == null)
        {
            errors.Add("读取 exec.pack 失败，结果为空。");
            return PackLoadResult<ExecPackDocument>.CreateFailure(packPath, errors, warnings);
        }

        // A different version still loads successfully; it only adds a warning.
        if (!string.Equals(document.PackVersion, ExecPackPayloadVersion, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add("exec.pack version 非预期: " + document.PackVersion);
        }

        // Warnings stored in the document follow the loader's own version warning.
        warnings.AddRange(document.Warnings ?? Enumerable.Empty<string>());
        if (document.FeatureActions.Count == 0)
        {
            warnings.Add("exec.pack 当前未包含 featureActions。");
        }

        return PackLoadResult<ExecPackDocument>.CreateSuccess(packPath, document, warnings);
    }

    public static bool CanLoad(string sourcePath)
    {
        return !string.IsNullOrWhiteSpace(ResolvePackPath(sourcePath));
    }

    /// <summary>
    /// Search order: the path itself if it is a file named exec.pack (in any casing), then
    /// exec.pack inside the folder, then app/product/exec.pack under it; anything else gives an
    /// empty string.
    /// </summary>
    public static string ResolvePackPath(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return string.Empty;
        }

        string candidatePath = Path.GetFullPath(sourcePath);
        if (File.Exists(candidatePath) && string.Equals(Path.GetFileName(candidatePath), ExecPackFileName, StringComparison.OrdinalIgnoreCase))
        {
            return candidatePath;
        }

        // A file with any other name ends here, because it is not a folder.
        if (!Directory.Exists(candidatePath))
        {
            return string.Empty;
        }

        string directPath = Path.Combine(candidatePath, ExecPackFileName);
        if (File.Exists(directPath))
        {
            return directPath;
        }

        string appProductPath = Path.Combine(candidatePath, "app", "product", ExecPackFileName);
        return File.Exists(appProductPath)
            ? appProductPath
            : string.Empty;
    }

    private static string ResolveExecPackPath(string sourcePath)
    {
        return ResolvePackPath(sourcePath);
    }
}
