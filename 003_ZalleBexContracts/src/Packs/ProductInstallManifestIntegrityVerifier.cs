/*
 * Decides whether an installed layout matches its signed install manifest. Verify finds the
 * manifest from an explicit path or the source path, parses it and checks its schema version. When
 * signing is required, it checks the declared trust anchor and the signature before anything on
 * disk is examined. It then builds one path context that maps manifest-relative paths onto
 * staging, product, host and install-root directories, checks each file whose role is in the
 * requested set by existence, size and SHA-256, and compares the shared host executable's hash.
 * Manifest-level failures return at once with a single issue, while file-level mismatches are all
 * gathered into one failure result.
 */
namespace ZalleBex.Contracts.Packs;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 产品安装 manifest 校验器。
/// 用于启动期确认当前暂存布局中的硬文件与 product-install.manifest 记录一致。
/// </summary>
public static class ProductInstallManifestIntegrityVerifier
{
    private const string ManifestFileName = "product-install.manifest";
    /// <summary>
    /// Compared case-insensitively; any other value fails before the signature is looked at.
    /// </summary>
    private const string ManifestSchemaVersion = "zallebex.product-install-manifest.v1";

    /// <summary>
    /// Lenient parse: property names match regardless of case, and comments or trailing commas in
    /// the manifest do not make it invalid.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// Roles checked when the shell starts; unlike HostStartupRoles this set includes ui-pack and
    /// product-data.
    /// </summary>
    public static readonly IReadOnlyCollection<string> ShellStartupRoles = new[]
    {
        "host-entry",
        "host-payload",
        "game-module",
        "ui-pack",
        "exec-pack",
        "catalog-pack",
        "runtime-context-pack",
        "product-data",
        "runtime-kit"
    };

    /// <summary>
    /// Roles checked when the host starts: the shell set without ui-pack and product-data.
    /// </summary>
    public static readonly IReadOnlyCollection<string> HostStartupRoles = new[]
    {
        "host-entry",
        "host-payload",
        "game-module",
        "exec-pack",
        "catalog-pack",
        "runtime-context-pack",
        "runtime-kit"
    };

    /// <summary>
    /// Shell-side check: the host is located through its executable path, and every shell role plus
    /// the shared host hash is verified against a signed manifest.
    /// </summary>
    public static ProductInstallIntegrityVerificationResult VerifyShellStartup(
        string execPackPath,
        string hostExecutablePath,
        string declaredManifestPublicKeySha256)
    {
        return Verify(new ProductInstallIntegrityVerificationRequest
        {
            SourcePath = execPackPath,
            HostExecutablePath = hostExecutablePath,
            Roles = ShellStartupRoles,
            RequireManifest = true,
            RequireManifestSignature = true,
            ExpectedManifestPublicKeySha256 = ProductInstallManifestTrustAnchor.ResolveExpectedPublicKeySha256(declaredManifestPublicKeySha256),
            DeclaredManifestPublicKeySha256 = declaredManifestPublicKeySha256 ?? string.Empty,
            VerifySharedHostDependency = true
        });
    }

    /// <summary>
    /// Same as the four-argument overload with no preloaded bytes, so every file is read from disk.
    /// </summary>
    public static ProductInstallIntegrityVerificationResult VerifyHostStartup(
        string execPackPath,
        string hostDirectory,
        string declaredManifestPublicKeySha256)
    {
        return VerifyHostStartup(execPackPath, hostDirectory, declaredManifestPublicKeySha256, null);
    }

    /// <summary>
    /// Host-side check. Passing exactExecPackBytes makes the exec.pack entry be sized and hashed
    /// from those bytes rather than from disk, provided execPackPath resolves to the same full path
    /// as that entry. The host executable is taken to be TrainerHost.exe inside hostDirectory.
    /// </summary>
    public static ProductInstallIntegrityVerificationResult VerifyHostStartup(
        string execPackPath,
        string hostDirectory,
        string declaredManifestPublicKeySha256,
        byte[]? exactExecPackBytes)
    {
        return Verify(new ProductInstallIntegrityVerificationRequest
        {
            SourcePath = execPackPath,
            HostDirectory = hostDirectory,
            Roles = HostStartupRoles,
            RequireManifest = true,
            RequireManifestSignature = true,
            ExpectedManifestPublicKeySha256 = ProductInstallManifestTrustAnchor.ResolveExpectedPublicKeySha256(declaredManifestPublicKeySha256),
            DeclaredManifestPublicKeySha256 = declaredManifestPublicKeySha256 ?? string.Empty,
            VerifySharedHostDependency = true,
            PreloadedFilePath = execPackPath ?? string.Empty,
            PreloadedFileBytes = exactExecPackBytes
        });
    }

    /// <summary>
    /// 从 exec.pack 侧读取 manifest 时只校验 trust anchor 与 manifest 签名。
    /// 该调用不校验任何角色文件的 hash，也不校验 shared Host。
    /// </summary>
    public static ProductInstallIntegrityVerificationResult VerifyHostManifestTrustAnchor(
        string execPackPath,
        string declaredManifestPublicKeySha256)
    {
        // Because no roles are given and the host check is off, the file loop never matches, so a
        // passing result always reports CheckedFileCount of zero.
        return Verify(new ProductInstallIntegrityVerificationRequest
        {
            SourcePath = execPackPath,
            Roles = System.Array.Empty<string>(),
            RequireManifest = true,
            RequireManifestSignature = true,
            ExpectedManifestPublicKeySha256 = ProductInstallManifestTrustAnchor.ResolveExpectedPublicKeySha256(declaredManifestPublicKeySha256),
            DeclaredManifestPublicKeySha256 = declaredManifestPublicKeySha256 ?? string.Empty,
            VerifySharedHostDependency = false
        });
    }

    /// <summary>
    /// True when the manifest found for the source (beside the exec pack, or under app/product) has
    /// this verifier's v1 schema, as an installed single-product copy has; a platform product's v2
    /// manifest, an unreadable one or none gives false, and the startup checks do not apply.
    /// </summary>
    public static bool HasV1Manifest(string sourcePath)
    {
        var manifestPath = ResolveManifestPath(string.Empty, sourcePath);
        if (string.IsNullOrWhiteSpace(manifestPath))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(
                File.ReadAllText(manifestPath),
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            return document.RootElement.TryGetProperty("schemaVersion", out var schemaVersion)
                && string.Equals(schemaVersion.GetString(), ManifestSchemaVersion, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static ProductInstallIntegrityVerificationResult Verify(
        ProductInstallIntegrityVerificationRequest request)
    {
        // A null request becomes a default one, which requires a manifest but names no path, so it
        // fails with integrity_manifest_missing.
        request ??= new ProductInstallIntegrityVerificationRequest();
        var manifestPath = ResolveManifestPath(request.ManifestPath, request.SourcePath);
        if (string.IsNullOrWhiteSpace(manifestPath))
        {
            // With RequireManifest off, a missing manifest counts as a pass with no files checked.
            return request.RequireManifest
                ? CreateFailure(
                    "integrity_manifest_missing",
                    "运行文件完整性校验失败，请重新安装当前版本。",
                    string.Empty,
                    0,
                    new[]
                    {
                        new ProductInstallIntegrityIssue
                        {
                            Code = "integrity_manifest_missing",
                            Message = "缺少 product-install.manifest。"
                        }
                    })
                : CreateSuccess(string.Empty, 0);
        }

        ProductInstallManifestDocument? manifest;
        try
        {
            // Any read or parse exception, not only malformed JSON, is reported as
            // integrity_manifest_invalid, with the exception message placed in the issue.
            manifest = JsonSerializer.Deserialize<ProductInstallManifestDocument>(File.ReadAllText(manifestPath), JsonOptions);
        }
        catch (Exception ex)
        {
            return CreateFailure(
                "integrity_manifest_invalid",
                "运行文件完整性校验失败，请重新安装当前版本。",
                manifestPath,
                0,
                new[]
                {
                    new ProductInstallIntegrityIssue
                    {
                        Code = "integrity_manifest_invalid",
                        RelativePath = "app/product/" + ManifestFileName,
                        ActualPath = manifestPath,
                        Message = ex.Message
                    }
                });
        }

        // A manifest that is the JSON literal null deserializes to null and fails here.
        if (manifest == null || !string.Equals(manifest.SchemaVersion, ManifestSchemaVersion, StringComparison.OrdinalIgnoreCase))
        {
            return CreateFailure(
                "integrity_manifest_invalid",
                "运行文件完整性校验失败，请重新安装当前版本。",
                manifestPath,
                0,
                new[]
                {
                    new ProductInstallIntegrityIssue
                    {
                        Code = "integrity_manifest_invalid",
                        RelativePath = "app/product/" + ManifestFileName,
                        ActualPath = manifestPath,
                        Message = "product-install.manifest schemaVersion 非预期。"
                    }
                });
        }

        // The declared anchor is tested only when it is non-empty. The signature step below always
        // runs with request.ExpectedManifestPublicKeySha256, which the startup entry points take
        // from the trust anchor.
        if (request.RequireManifestSignature)
        {
            // exec.pack 作为受信入口声明 manifest 公钥 hash。
            // 这里不能再用 manifest.signature 内部的 PublicKeySha256 做交叉匹配；
            // 否则攻击者重写 manifest 与 signature.json 时，只要内部公钥 hash 彼此一致，
            // 即可让自签名 manifest 通过宿主级信任锚校验。
            if (!string.IsNullOrWhiteSpace(request.DeclaredManifestPublicKeySha256)
                && !ProductInstallManifestTrustAnchor.IsDeclaredAnchorConsistent(request.DeclaredManifestPublicKeySha256))
            {
                return CreateFailure(
                    "integrity_manifest_trust_anchor_mismatch",
                    "运行文件完整性校验失败，请重新安装当前版本。",
                    manifestPath,
                    0,
                    new[]
                    {
                        new ProductInstallIntegrityIssue
                        {
                            Code = "integrity_manifest_trust_anchor_mismatch",
                            RelativePath = "app/product/exec.pack",
                            ActualPath = request.SourcePath ?? string.Empty,
                            ExpectedSha256 = "913e0cc98d9b71c4eeb5a5c756174b0ad3ff49c4c2dc5336f1ec3e4d266614b2",
                            ActualSha256 = request.DeclaredManifestPublicKeySha256 ?? string.Empty,
                            Message = "exec.pack 声明的 manifest trust anchor 与当前发布二进制不一致。"
                        }
                    });
            }

            // On failure only the signature result's code and message reach the caller. The path
            // context and file checks are never reached, so a manifest that has not been verified
            // never decides which files get hashed.
            var signatureResult = ProductInstallManifestSignature.Verify(
                manifest,
                request.ExpectedManifestPublicKeySha256);
            if (!signatureResult.Passed)
            {
                return CreateFailure(
                    signatureResult.ErrorCode,
                    "运行文件完整性校验失败，请重新安装当前版本。",
                    manifestPath,
                    0,
                    new[]
                    {
                        new ProductInstallIntegrityIssue
                        {
                            Code = signatureResult.ErrorCode,
                            RelativePath = "app/product/" + ManifestFileName,
                            ActualPath = manifestPath,
                            Message = signatureResult.Message
                        }
                    });
            }
        }

        // Built only after the manifest is accepted, because every root is derived from the
        // manifest's own directory plus the request paths.
        var pathContext = ProductInstallPathResolutionContext.Create(
            manifestPath,
            request.SourcePath,
            request.HostExecutablePath,
            request.HostDirectory,
            request.InstallRoot);

        // Example: roles ["  Game-Module ", ""] give a set holding "Game-Module", which matches an
        // entry role "game-module"; blank roles are dropped.
        var roleSet = CreateRoleSet(request.Roles);
        var issues = new List<ProductInstallIntegrityIssue>();
        var checkedFileCount = 0;
        // Null entries and entries whose role is outside the set are skipped and not counted; the
        // count does include files that go on to fail.
        foreach (var entry in manifest.Files ?? new List<ProductInstallFileDescriptor>())
        {
            if (entry != null && roleSet.Contains(entry.Role ?? string.Empty))
            {
                checkedFileCount++;
                VerifyFileEntry(entry, manifest, pathContext, request, issues);
            }
        }

        if (request.VerifySharedHostDependency)
        {
            // Runs after the file loop, so any host issue comes after the file issues in the list.
            VerifySharedHostDependency(manifest, pathContext, issues);
        }

        // A single issue fails the whole result under the generic integrity_check_failed code; the
        // specific codes stay in the issues.
        if (issues.Count > 0)
        {
            return CreateFailure(
                "integrity_check_failed",
                "运行文件完整性校验失败，请重新安装当前版本。",
                manifestPath,
                checkedFileCount,
                issues);
        }

        return CreateSuccess(manifestPath, checkedFileCount);
    }

    private static HashSet<string> CreateRoleSet(IEnumerable<string> roles)
    {
        return new HashSet<string>(
            (roles ?? System.Array.Empty<string>())
                .Where(role => !string.IsNullOrWhiteSpace(role))
                .Select(role => role.Trim()),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds at most one issue per entry, testing existence, then size, then hash, and stopping at
    /// the first problem so a size mismatch is not also reported as a hash mismatch.
    /// </summary>
    private static void VerifyFileEntry(
        ProductInstallFileDescriptor entry,
        ProductInstallManifestDocument manifest,
        ProductInstallPathResolutionContext context,
        ProductInstallIntegrityVerificationRequest request,
        ICollection<ProductInstallIntegrityIssue> issues)
    {
        var actualPath = context.Resolve(entry, manifest);
        // Resolve returns empty for unusable paths, such as rooted ones or ones with ".."
        // segments, so those entries are reported as missing.
        if (string.IsNullOrWhiteSpace(actualPath) || !File.Exists(actualPath))
        {
            issues.Add(new ProductInstallIntegrityIssue
            {
                Code = "integrity_file_missing",
                RelativePath = entry.Path ?? string.Empty,
                ActualPath = actualPath ?? string.Empty,
                ExpectedSha256 = entry.Sha256 ?? string.Empty,
                Message = "manifest 记录的文件不存在。"
            });
            return;
        }

        var preloadedBytes = ResolvePreloadedBytes(request, actualPath);
        // When the preloaded bytes apply, size and hash are both taken from them, so the two
        // checks describe the same content.
        var actualSize = preloadedBytes != null ? preloadedBytes.Length : new FileInfo(actualPath).Length;
        // A SizeBytes of zero or less skips this check and leaves the decision to the hash.
        if (entry.SizeBytes > 0 && actualSize != entry.SizeBytes)
        {
            issues.Add(new ProductInstallIntegrityIssue
            {
                Code = "integrity_file_size_mismatch",
                RelativePath = entry.Path ?? string.Empty,
                ActualPath = actualPath,
                ExpectedSha256 = entry.Sha256 ?? string.Empty,
                Message = "manifest 文件大小不匹配。"
            });
            return;
        }

        var actualHash = preloadedBytes != null ? ComputeSha256(preloadedBytes) : ComputeSha256(actualPath);
        // The comparison ignores case. An empty expected hash can never equal the 64-character
        // computed value, so it always produces a mismatch.
        if (!string.Equals(actualHash, entry.Sha256 ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            issues.Add(new ProductInstallIntegrityIssue
            {
                Code = "integrity_file_sha_mismatch",
                RelativePath = entry.Path ?? string.Empty,
                ActualPath = actualPath,
                ExpectedSha256 = entry.Sha256 ?? string.Empty,
                ActualSha256 = actualHash,
                Message = "manifest 文件 hash 不匹配。"
            });
        }
    }

    private static void VerifySharedHostDependency(
        ProductInstallManifestDocument manifest,
        ProductInstallPathResolutionContext context,
        ICollection<ProductInstallIntegrityIssue> issues)
    {
        // Falls back from the context's executable path to TrainerHost.exe in the host directory.
        // The context already derives that path when no executable was given, so this fallback
        // matters when an explicit executable path does not exist.
        var hostPath = context.HostExecutablePath;
        if (string.IsNullOrWhiteSpace(hostPath) || !File.Exists(hostPath))
        {
            hostPath = string.IsNullOrWhiteSpace(context.HostDirectory)
                ? string.Empty
                : Path.Combine(context.HostDirectory, "TrainerHost.exe");
        }

        // If no host file exists at either place, the check ends without adding an issue.
        if (string.IsNullOrWhiteSpace(hostPath) || !File.Exists(hostPath))
        {
            return;
        }

        // Only the first shared entry whose component is "host", ignoring case, is used; later
        // duplicates are ignored. A missing entry or an empty hash also ends the check without an
        // issue.
        var sharedHost = (manifest.Requires?.Shared ?? new List<ProductInstallSharedDependency>())
            .FirstOrDefault(item => string.Equals(item?.Component ?? string.Empty, "host", StringComparison.OrdinalIgnoreCase));
        if (sharedHost == null || string.IsNullOrWhiteSpace(sharedHost.Sha256))
        {
            return;
        }

        var actualHash = ComputeSha256(hostPath);
        if (!string.Equals(actualHash, sharedHost.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            issues.Add(new ProductInstallIntegrityIssue
            {
                Code = "integrity_shared_host_sha_mismatch",
                RelativePath = sharedHost.RelativePath ?? string.Empty,
                ActualPath = hostPath,
                ExpectedSha256 = sharedHost.Sha256 ?? string.Empty,
                ActualSha256 = actualHash,
                Message = "shared Host hash 不匹配。"
            });
        }
    }

    /// <summary>
    /// Returns the full path of the first candidate that exists as a file, or empty if none does. A
    /// candidate that makes GetFullPath throw is skipped, so it cannot fail the whole check.
    /// </summary>
    private static string ResolveManifestPath(string explicitManifestPath, string sourcePath)
    {
        foreach (var candidate in BuildManifestPathCandidates(explicitManifestPath, sourcePath))
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            try
            {
                var fullPath = Path.GetFullPath(candidate);
                if (File.Exists(fullPath))
                {
                    return fullPath;
                }
            }
            catch
            {
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Lazily yields candidates in priority order: the explicit path, then the source path itself
    /// if it is the manifest, and otherwise the manifest beside the source and then under its
    /// app/product subfolder.
    /// </summary>
    private static IEnumerable<string> BuildManifestPathCandidates(string explicitManifestPath, string sourcePath)
    {
        if (!string.IsNullOrWhiteSpace(explicitManifestPath))
        {
            yield return explicitManifestPath;
        }

        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            yield break;
        }

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(sourcePath);
        }
        catch
        {
            yield break;
        }

        if (File.Exists(fullPath)
            && string.Equals(Path.GetFileName(fullPath), ManifestFileName, StringComparison.OrdinalIgnoreCase))
        {
            yield return fullPath;
            yield break;
        }

        // A source path that is not an existing file is treated as a directory. Example:
        // C:\x\app\product\exec.pack yields C:\x\app\product\product-install.manifest, then
        // C:\x\app\product\app\product\product-install.manifest.
        var sourceDirectory = File.Exists(fullPath)
            ? Path.GetDirectoryName(fullPath) ?? string.Empty
            : fullPath;
        if (string.IsNullOrWhiteSpace(sourceDirectory))
        {
            yield break;
        }

        yield return Path.Combine(sourceDirectory, ManifestFileName);
        yield return Path.Combine(sourceDirectory, "app", "product", ManifestFileName);
    }

    private static ProductInstallIntegrityVerificationResult CreateSuccess(string manifestPath, int checkedFileCount)
    {
        return new ProductInstallIntegrityVerificationResult(
            true,
            string.Empty,
            string.Empty,
            manifestPath,
            checkedFileCount,
            System.Array.Empty<ProductInstallIntegrityIssue>());
    }

    private static ProductInstallIntegrityVerificationResult CreateFailure(
        string errorCode,
        string message,
        string manifestPath,
        int checkedFileCount,
        IReadOnlyList<ProductInstallIntegrityIssue> issues)
    {
        return new ProductInstallIntegrityVerificationResult(
            false,
            errorCode,
            message,
            manifestPath,
            checkedFileCount,
            issues);
    }

    /// <summary>
    /// Opens the file with ReadWrite and Delete sharing, so a file another process holds open can
    /// still be hashed. Returns lowercase hex with no dashes, the form that manifest hashes are
    /// compared against.
    /// </summary>
    private static string ComputeSha256(string filePath)
    {
        using var sha256 = SHA256.Create();
        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
    }

    private static string ComputeSha256(byte[] bytes)
    {
        using var sha256 = SHA256.Create();
        // A null array is hashed as empty input.
        return BitConverter.ToString(sha256.ComputeHash(bytes ?? System.Array.Empty<byte>())).Replace("-", string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the preloaded bytes only when both paths resolve to the same full path, compared
    /// case-insensitively. Null or empty bytes, a blank path, or a path that GetFullPath rejects
    /// all return null, so the file is read from disk instead.
    /// </summary>
    private static byte[]? ResolvePreloadedBytes(ProductInstallIntegrityVerificationRequest request, string actualPath)
    {
        if (request?.PreloadedFileBytes == null
            || request.PreloadedFileBytes.Length == 0
            || string.IsNullOrWhiteSpace(request.PreloadedFilePath)
            || string.IsNullOrWhiteSpace(actualPath))
        {
            return null;
        }

        try
        {
            return string.Equals(
                Path.GetFullPath(request.PreloadedFilePath),
                Path.GetFullPath(actualPath),
                StringComparison.OrdinalIgnoreCase)
                ? request.PreloadedFileBytes
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Holds the directories derived once per verification and maps each manifest-relative path to
    /// one absolute path. Every root is either a full path or empty, never null.
    /// </summary>
    private sealed class ProductInstallPathResolutionContext
    {
        private ProductInstallPathResolutionContext(
            string stagingRoot,
            string productRoot,
            string productPackDirectory,
            string hostExecutablePath,
            string hostDirectory,
            string installRoot)
        {
            StagingRoot = stagingRoot ?? string.Empty;
            ProductRoot = productRoot ?? string.Empty;
            ProductPackDirectory = productPackDirectory ?? string.Empty;
            HostExecutablePath = hostExecutablePath ?? string.Empty;
            HostDirectory = hostDirectory ?? string.Empty;
            InstallRoot = installRoot ?? string.Empty;
        }

        public string StagingRoot { get; }

        public string ProductRoot { get; }

        public string ProductPackDirectory { get; }

        public string HostExecutablePath { get; }

        public string HostDirectory { get; }

        public string InstallRoot { get; }

        /// <summary>
        /// The order of steps matters: the product root comes from the pack directory, the host
        /// directory may come from the executable path, and the install root may be inferred from
        /// either of them.
        /// </summary>
        public static ProductInstallPathResolutionContext Create(
            string manifestPath,
            string sourcePath,
            string hostExecutablePath,
            string hostDirectory,
            string installRoot)
        {
            var manifestDirectory = Path.GetDirectoryName(manifestPath) ?? string.Empty;
            var stagingRoot = ResolveStagingRoot(manifestDirectory);
            var productPackDirectory = ResolveProductPackDirectory(manifestDirectory, sourcePath);
            var productRoot = ResolveProductRoot(productPackDirectory);
            var resolvedHostExe = ResolveHostExecutablePath(hostExecutablePath, hostDirectory);
            var resolvedHostDir = ResolveHostDirectory(resolvedHostExe, hostDirectory);
            var resolvedInstallRoot = ResolveInstallRoot(installRoot, productRoot, resolvedHostDir);
            return new ProductInstallPathResolutionContext(
                stagingRoot,
                productRoot,
                productPackDirectory,
                resolvedHostExe,
                resolvedHostDir,
                resolvedInstallRoot);
        }

        /// <summary>
        /// Rules are tried in order. A file that exists under the staging root wins; app/product/
        /// maps to the pack directory; runtime-kit entries map into the shared kit store; app/host/
        /// maps to the product's modules for game-module entries and to the host directory
        /// otherwise; app/assets/ maps to the product's assets; anything else sits under the
        /// product root. Example: "app/host/foo.dll" with role game-module resolves to
        /// &lt;productRoot&gt;\modules\foo.dll.
        /// </summary>
        public string Resolve(ProductInstallFileDescriptor entry, ProductInstallManifestDocument manifest)
        {
            var relativePath = NormalizeRelativePath(entry?.Path);
            var role = entry?.Role ?? string.Empty;
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            // A staging root exists only when the manifest sits in <root>\app\product, which lets
            // a staged layout use the manifest paths as written.
            var stagingCandidate = ResolveUnderRoot(StagingRoot, relativePath);
            if (!string.IsNullOrWhiteSpace(stagingCandidate) && File.Exists(stagingCandidate))
            {
                return stagingCandidate;
            }

            var appProductPrefix = "app/product/";
            // Existence is not tested here; a missing file is reported by the caller.
            if (StartsWithPath(relativePath, appProductPrefix))
            {
                return ResolveUnderRoot(
                    ProductPackDirectory,
                    relativePath.Substring(appProductPrefix.Length));
            }

            // 安装态运行库引用的 manifest 相对路径已经带 "runtime-kit/" 物理父目录段。
            // 这里先把物理父目录段剥离，再和 (RuntimeKitId, ContentHash) 合并为
            // shared rk 内容寻址目录。
            if (string.Equals(role, "runtime-kit", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveRuntimeKitPath(relativePath, manifest);
            }

            var appHostPrefix = "app/host/";
            if (StartsWithPath(relativePath, appHostPrefix))
            {
                var value = relativePath.Substring(appHostPrefix.Length);
                if (string.Equals(role, "game-module", StringComparison.OrdinalIgnoreCase))
                {
                    return ResolveUnderRoot(ProductRoot, "modules/" + value);
                }

                return ResolveUnderRoot(HostDirectory, value);
            }

            var appAssetsPrefix = "app/assets/";
            if (StartsWithPath(relativePath, appAssetsPrefix))
            {
                return ResolveUnderRoot(
                    ProductRoot,
                    "assets/" + relativePath.Substring(appAssetsPrefix.Length));
            }

            return ResolveUnderRoot(ProductRoot, relativePath);
        }

        /// <summary>
        /// Uses the first runtime-kit dependency whose RelativePath plus "/" is a prefix of the
        /// entry path. Returns empty when none matches, which the caller reports as a missing file.
        /// </summary>
        private string ResolveRuntimeKitPath(string relativePath, ProductInstallManifestDocument manifest)
        {
            var runtimeKits = manifest.Requires?.RuntimeKits ?? new List<ProductInstallRuntimeKitDependency>();
            foreach (var dependency in runtimeKits)
            {
                var dependencyPath = NormalizeRelativePath(dependency?.RelativePath).TrimEnd('/');
                if (string.IsNullOrWhiteSpace(dependencyPath))
                {
                    continue;
                }

                var prefix = dependencyPath + "/";
                if (!StartsWithPath(relativePath, prefix))
                {
                    continue;
                }

                var contentHashDirectory = GetContentHashDirectoryName(dependency.ContentHash);
                var remainder = relativePath.Substring(prefix.Length);
                // Example: dependency path "runtime-kit/abc", id "abc", content hash
                // "sha256:0123456789ABCDEF99" and entry "runtime-kit/abc/bin/x.dll" give
                // <installRoot>\shared\rk\abc\h-0123456789abcdef\bin\x.dll when the layout names
                // no root. An empty InstallRoot gives empty.
                return ResolveUnderRoot(
                    InstallRoot,
                    JoinInstallPath(
                        manifest.InstallLayout?.SharedRuntimeKitRelativeRoot ?? "shared/rk",
                        dependency.RuntimeKitId,
                        contentHashDirectory,
                        remainder));
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the grandparent of the manifest directory only for an &lt;root&gt;\app\product
        /// layout; otherwise it returns empty, which turns off the staging lookup.
        /// </summary>
        private static string ResolveStagingRoot(string manifestDirectory)
        {
            try
            {
                var dirInfo = new DirectoryInfo(manifestDirectory);
                var parentInfo = dirInfo.Parent;
                if (string.Equals(dirInfo.Name, "product", StringComparison.OrdinalIgnoreCase)
                    && parentInfo != null
                    && string.Equals(parentInfo.Name, "app", StringComparison.OrdinalIgnoreCase)
                    && parentInfo.Parent != null)
                {
                    return parentInfo.Parent.FullName;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// The manifest's own directory is normally used; the source path is only a fallback when
        /// that directory is empty.
        /// </summary>
        private static string ResolveProductPackDirectory(string manifestDirectory, string sourcePath)
        {
            if (!string.IsNullOrWhiteSpace(manifestDirectory))
            {
                return manifestDirectory;
            }

            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                return string.Empty;
            }

            var fullPath = Path.GetFullPath(sourcePath);
            if (!File.Exists(fullPath))
            {
                return fullPath;
            }

            return Path.GetDirectoryName(fullPath) ?? string.Empty;
        }

        /// <summary>
        /// Example: a pack directory C:\p\product gives C:\p; any other directory is itself the
        /// product root.
        /// </summary>
        private static string ResolveProductRoot(string productPackDirectory)
        {
            if (string.IsNullOrWhiteSpace(productPackDirectory))
            {
                return string.Empty;
            }

            try
            {
                var dirInfo = new DirectoryInfo(productPackDirectory);
                return string.Equals(dirInfo.Name, "product", StringComparison.OrdinalIgnoreCase)
                    && dirInfo.Parent != null
                    ? dirInfo.Parent.FullName
                    : dirInfo.FullName;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An explicit executable path wins; otherwise TrainerHost.exe inside the host directory is
        /// assumed, whether or not it exists.
        /// </summary>
        private static string ResolveHostExecutablePath(string hostExecutablePath, string hostDirectory)
        {
            if (!string.IsNullOrWhiteSpace(hostExecutablePath))
            {
                return Path.GetFullPath(hostExecutablePath);
            }

            if (!string.IsNullOrWhiteSpace(hostDirectory))
            {
                return Path.Combine(Path.GetFullPath(hostDirectory), "TrainerHost.exe");
            }

            return string.Empty;
        }

        private static string ResolveHostDirectory(string hostExecutablePath, string hostDirectory)
        {
            if (!string.IsNullOrWhiteSpace(hostDirectory))
            {
                return Path.GetFullPath(hostDirectory);
            }

            return string.IsNullOrWhiteSpace(hostExecutablePath)
                ? string.Empty
                : Path.GetDirectoryName(Path.GetFullPath(hostExecutablePath)) ?? string.Empty;
        }

        /// <summary>
        /// Precedence: the explicit value, then the ZALLEBEX_INSTALL_ROOT environment
        /// variable, then the parent of a "products" folder above the product root, then the parent
        /// of a "shared" folder above the host directory. The result is empty if none applies.
        /// </summary>
        private static string ResolveInstallRoot(string installRoot, string productRoot, string hostDirectory)
        {
            if (!string.IsNullOrWhiteSpace(installRoot))
            {
                return Path.GetFullPath(installRoot);
            }

            var envInstallRoot = Environment.GetEnvironmentVariable("ZALLEBEX_INSTALL_ROOT");
            if (!string.IsNullOrWhiteSpace(envInstallRoot))
            {
                return Path.GetFullPath(envInstallRoot);
            }

            var inferred = TryResolveInstallRootFromProductRoot(productRoot);
            if (!string.IsNullOrWhiteSpace(inferred))
            {
                return inferred;
            }

            return TryResolveInstallRootFromSharedRoot(hostDirectory);
        }

        /// <summary>
        /// Walks upward starting from the product root itself. Example: C:\i\products\p1 yields
        /// C:\i. An empty or invalid start throws inside the try and yields empty.
        /// </summary>
        private static string TryResolveInstallRootFromProductRoot(string productRoot)
        {
            try
            {
                var current = new DirectoryInfo(productRoot);
                while (current?.Parent != null)
                {
                    if (string.Equals(current.Name, "products", StringComparison.OrdinalIgnoreCase))
                    {
                        return current.Parent.FullName;
                    }

                    current = current.Parent;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        private static string TryResolveInstallRootFromSharedRoot(string hostDirectory)
        {
            try
            {
                var current = new DirectoryInfo(hostDirectory);
                while (current?.Parent != null)
                {
                    if (string.Equals(current.Name, "shared", StringComparison.OrdinalIgnoreCase))
                    {
                        return current.Parent.FullName;
                    }

                    current = current.Parent;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// An empty root or an unusable relative path gives empty. Otherwise the slashes are
        /// converted to the platform separator and the combined path is made absolute.
        /// </summary>
        private static string ResolveUnderRoot(string root, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            var normalized = NormalizeRelativePath(relativePath);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar)));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Backslashes become forward slashes and leading slashes are dropped. An empty or rooted
        /// result, or one with any ".." segment, returns empty. Example: "\app\host\a.dll" becomes
        /// "app/host/a.dll", while "a/../b" becomes empty.
        /// </summary>
        private static string NormalizeRelativePath(string path)
        {
            var normalized = (path ?? string.Empty).Replace('\\', '/').TrimStart('/');
            if (string.IsNullOrWhiteSpace(normalized)
                || Path.IsPathRooted(normalized)
                || normalized.Split('/').Any(part => part == ".."))
            {
                return string.Empty;
            }

            return normalized;
        }

        private static bool StartsWithPath(string path, string prefix)
        {
            // This is a plain case-insensitive prefix test. Callers pass prefixes ending in "/",
            // so "app/host/" does not match "app/hostx/".
            return (path ?? string.Empty).StartsWith(prefix ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops blank parts, normalizes each remaining part and trims its slashes, then joins them
        /// with "/".
        /// </summary>
        private static string JoinInstallPath(params string[] parts)
        {
            return string.Join(
                "/",
                (parts ?? System.Array.Empty<string>())
                    .Where(part => !string.IsNullOrWhiteSpace(part))
                    .Select(part => NormalizeRelativePath(part).Trim('/')));
        }

        /// <summary>
        /// Strips an optional "sha256:" or "sha256-" prefix and keeps at most the first 16
        /// characters, lowercased and prefixed with "h-". A blank value becomes "h-unknown".
        /// </summary>
        private static string GetContentHashDirectoryName(string contentHash)
        {
            var value = (contentHash ?? string.Empty).Trim();
            if (value.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring("sha256:".Length);
            }
            else if (value.StartsWith("sha256-", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring("sha256-".Length);
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return "h-unknown";
            }

            return "h-" + value.Substring(0, Math.Min(16, value.Length)).ToLowerInvariant();
        }
    }
}
