/*
 * Checks each platform distribution document type through an overloaded public Validate, with one
 * overload per document. Each Validate reports every problem it finds rather than stopping at the
 * first. Each call creates a fresh ValidationCollector, runs field checks and shared section
 * helpers in a fixed order, and returns the collected errors, so errors appear in the order the
 * checks ran. A null document yields exactly one document_required error, and other early returns
 * happen only where a missing list leaves nothing else to check. Every error carries a code, a
 * path such as offers[2].offerId, and a message. Signed manifests also recompute their canonical
 * payload hash and compare it with the hash the signature states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalleBex.Contracts.Platform
{
    public static class PlatformDistributionValidator
    {
        /// <summary>
        /// A key starts with an ASCII letter or digit, followed by up to 127 more letters, digits,
        /// dots, underscores or hyphens, so it is at most 128 characters long. "core.v1" passes,
        /// while ".core", "a b" and an empty string fail.
        /// </summary>
        private static readonly Regex StableKeyPattern = new Regex(
            "^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// A hash must be exactly 64 hex digits in either case. Hash comparisons elsewhere ignore
        /// case, so upper- and lower-case spellings of one digest count as equal.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex(
            "^[A-Fa-f0-9]{64}$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Ordinal comparison makes the lookup case-sensitive, so "free" is accepted and "Free" is
        /// rejected.
        /// </summary>
        private static readonly HashSet<string> AccessModes = new HashSet<string>(StringComparer.Ordinal)
        {
            "free",
            "freemium",
            "activation-code",
            "external-membership"
        };

        /// <summary>
        /// Only these two modes pass. ValidateComponent uses the normalized mode to decide whether
        /// contentHash is required or forbidden.
        /// </summary>
        private static readonly HashSet<string> ComponentBindingModes = new HashSet<string>(StringComparer.Ordinal)
        {
            "exact-content-hash",
            "platform-current"
        };

        /// <summary>
        /// The algorithm is compared ordinally with signature.algorithm, so any other spelling or
        /// letter case fails.
        /// </summary>
        private const string SignatureAlgorithm = "RSA-SHA256-PKCS1";

        /// <summary>
        /// Offer ids must be unique across the list, and at most one offer may be preferred per
        /// market and channel. Both checks ignore case.
        /// </summary>
        public static PlatformDistributionValidationResult Validate(PlatformProductOffersDocument document)
        {
            var collector = new ValidationCollector();
            if (document == null)
            {
                collector.Add("document_required", "$", "platform offers document 不能为空。");
                return collector.ToResult();
            }

            // The schema string must match exactly, ordinal and case-sensitive.
            collector.RequireSchema(document.SchemaVersion, "zallebex.platform-offers.v1", "schemaVersion");
            collector.RequireStableKey(document.ProductId, "productId");
            if (document.UpdatedAtUtc.HasValue)
            {
                collector.RequireUtc(document.UpdatedAtUtc.Value, "updatedAtUtc");
            }

            var offers = document.Offers;
            // An absent or empty list stops here. Schema and product errors already recorded are
            // kept, but the per-offer checks are skipped.
            if (offers == null || offers.Count == 0)
            {
                collector.Add("offers_required", "offers", "至少需要一个平台 offer。");
                return collector.ToResult();
            }

            var offerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var preferred = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < offers.Count; index++)
            {
                var offer = offers[index];
                var offerPath = "offers[" + index.ToString() + "]";
                // A null entry is reported and skipped, so it takes no part in the uniqueness
                // checks.
                if (offer == null)
                {
                    collector.Add("offer_required", offerPath, "offer 不能为空。");
                    continue;
                }

                collector.RequireStableKey(offer.OfferId, offerPath + ".offerId");
                collector.RequireStableKey(offer.VariantId, offerPath + ".variantId");
                collector.RequireStableKey(offer.MarketId, offerPath + ".marketId");
                collector.RequireExact(offer.Channel, "stable", offerPath + ".channel");
                collector.RequireOneOf(offer.AccessMode, AccessModes, offerPath + ".accessMode");
                collector.RequireStableKey(offer.EntitlementVersion, offerPath + ".entitlementVersion");
                collector.RequireHttpsUrl(offer.ReleaseManifestUrl, offerPath + ".releaseManifestUrl");
                // Uniqueness is checked even when the id failed the key pattern, and a null id
                // counts as the empty string. Two offers without ids therefore each get
                // stable_key_invalid, and the second also gets offer_id_duplicate.
                collector.RequireUnique(offerIds, offer.OfferId, offerPath + ".offerId", "offer_id_duplicate");
                if (offer.Preferred)
                {
                    // The key joins market and channel with a newline. Channel must be "stable",
                    // so two preferred offers in market "cn" collide, and so would "CN" and "cn".
                    collector.RequireUnique(
                        preferred,
                        (offer.MarketId ?? string.Empty) + "\n" + (offer.Channel ?? string.Empty),
                        offerPath + ".preferred",
                        "preferred_offer_duplicate");
                }
            }

            return collector.ToResult();
        }

        /// <summary>
        /// Every section check runs even after earlier failures, so a manifest missing several
        /// sections reports each one.
        /// </summary>
        public static PlatformDistributionValidationResult Validate(ProductReleaseManifestDocument document)
        {
            var collector = new ValidationCollector();
            if (document == null)
            {
                collector.Add("document_required", "$", "product release manifest 不能为空。");
                return collector.ToResult();
            }

            collector.RequireSchema(document.SchemaVersion, "zallebex.product-release-manifest.v1", "schemaVersion");
            ValidateOfferIdentity(collector, document.Offer, "offer");
            collector.RequireToken(document.Version, "version");
            collector.RequireToken(document.BuildVersion, "buildVersion");
            collector.RequireStableKey(document.EntitlementVersion, "entitlementVersion");
            ValidateShell(collector, document.Shell, "shell");
            ValidateComponent(collector, document.Host, "host");
            ValidateRuntimeKits(collector, document.RuntimeKits, "runtimeKits");
            ValidateArtifacts(collector, document.Artifacts, "artifacts");
            ValidateRelease(collector, document.Release, "release");
            // The delegate puts off canonical hashing until ValidateSignature has confirmed that
            // the stated hash is well-formed.
            ValidateSignature(
                collector,
                document.Signature,
                "signature",
                () => PlatformDistributionManifestCanonicalizer.ComputePayloadSha256(document));
            return collector.ToResult();
        }

        public static PlatformDistributionValidationResult Validate(PlatformUpdateManifestDocument document)
        {
            var collector = new ValidationCollector();
            if (document == null)
            {
                collector.Add("document_required", "$", "platform update manifest 不能为空。");
                return collector.ToResult();
            }

            collector.RequireSchema(document.SchemaVersion, "zallebex.platform-update-manifest.v1", "schemaVersion");
            collector.RequireExact(document.Channel, "stable", "channel");
            collector.RequireToken(document.PlatformVersion, "platformVersion");
            collector.RequireToken(document.MinSupportedPlatformVersion, "minSupportedPlatformVersion");
            // Null notes count as empty, and exactly 4000 characters still pass.
            if ((document.ReleaseNotes ?? string.Empty).Length > 4000)
            {
                collector.Add("release_notes_too_long", "releaseNotes", "平台更新说明不能超过 4000 个字符。");
            }

            // Rollout receives the release descriptor so it can compare the rollback target with
            // the release sequence. Rollout errors are therefore listed before release errors.
            ValidateRollout(collector, document.Rollout, document.Release, "rollout");
            // Components follow the artifact rules, so each one needs an HTTPS url, a positive
            // size and both hashes.
            ValidateArtifacts(collector, document.Components, "components");
            // Revocation lists must be present but may be empty, and each entry must be a
            // well-formed, unique hash.
            ValidateHashList(collector, document.RevokedManifestSha256, "revokedManifestSha256");
            ValidateHashList(collector, document.RevokedComponentSha256, "revokedComponentSha256");
            ValidateRelease(collector, document.Release, "release");
            ValidateSignature(
                collector,
                document.Signature,
                "signature",
                () => PlatformDistributionManifestCanonicalizer.ComputePayloadSha256(document));
            return collector.ToResult();
        }

        /// <summary>
        /// Checks mirror the release manifest, with a generation time and installed files in place
        /// of artifacts and release data.
        /// </summary>
        public static PlatformDistributionValidationResult Validate(
            PlatformProductInstallManifestDocument document)
        {
            var collector = new ValidationCollector();
            if (document == null)
            {
                collector.Add("document_required", "$", "platform product install manifest 不能为空。");
                return collector.ToResult();
            }

            collector.RequireSchema(document.SchemaVersion, "zallebex.product-install-manifest.v2", "schemaVersion");
            collector.RequireUtc(document.GeneratedAtUtc, "generatedAtUtc");
            ValidateOfferIdentity(collector, document.Offer, "offer");
            collector.RequireToken(document.Version, "version");
            collector.RequireToken(document.BuildVersion, "buildVersion");
            collector.RequireStableKey(document.EntitlementVersion, "entitlementVersion");
            ValidateShell(collector, document.Shell, "shell");
            ValidateComponent(collector, document.Host, "host");
            ValidateRuntimeKits(collector, document.RuntimeKits, "runtimeKits");
            ValidateInstalledFiles(collector, document.Files, "files");
            ValidateSignature(
                collector,
                document.Signature,
                "signature",
                () => PlatformDistributionManifestCanonicalizer.ComputePayloadSha256(document));
            return collector.ToResult();
        }

        /// <summary>
        /// Content hashes and install data are always checked. Version, sequence and manifest path
        /// are checked only when at least one component is recorded.
        /// </summary>
        public static PlatformDistributionValidationResult Validate(PlatformCurrentStateDocument document)
        {
            var collector = new ValidationCollector();
            if (document == null)
            {
                collector.Add("document_required", "$", "platform current state 不能为空。");
                return collector.ToResult();
            }

            collector.RequireSchema(document.SchemaVersion, "zallebex.platform-current-state.v1", "schemaVersion");
            ValidateCurrentState(
                collector,
                document.CurrentContentHash,
                document.PreviousContentHash,
                document.ReleaseManifestSha256,
                document.InstalledAtUtc,
                document.TransactionId);
            // A null list is an error but an empty list is not. With an empty list the block below
            // is skipped, so platformVersion may be absent.
            ValidatePlatformCurrentComponents(collector, document.Components, "components");
            if (document.Components != null && document.Components.Count > 0)
            {
                collector.RequireToken(document.PlatformVersion, "platformVersion");
                collector.RequirePositive(document.ReleaseSequence, "releaseSequence");
                ValidateRelativePath(collector, document.ManifestRelativePath, "manifestRelativePath");
            }
            return collector.ToResult();
        }

        /// <summary>
        /// Component ids must be unique, ignoring case. A previous hash, when given, must come with
        /// a valid previous relative path.
        /// </summary>
        private static void ValidatePlatformCurrentComponents(
            ValidationCollector collector,
            IList<PlatformCurrentComponentStateDescriptor> components,
            string path)
        {
            if (components == null)
            {
                collector.Add("component_state_list_required", path, "平台组件状态列表不能为 null。");
                return;
            }

            var componentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < components.Count; index++)
            {
                var component = components[index];
                var componentPath = path + "[" + index.ToString() + "]";
                if (component == null)
                {
                    collector.Add("component_state_required", componentPath, "平台组件状态不能为空。");
                    continue;
                }

                collector.RequireStableKey(component.ComponentId, componentPath + ".componentId");
                collector.RequireStableKey(component.Role, componentPath + ".role");
                collector.RequireSha256(component.ContentHash, componentPath + ".contentHash");
                ValidateRelativePath(collector, component.RelativePath, componentPath + ".relativePath");
                collector.RequireUnique(
                    componentIds,
                    component.ComponentId,
                    componentPath + ".componentId",
                    "component_state_duplicate");

                // A whitespace-only previous hash counts as absent, so no previous path is
                // demanded either.
                if (!string.IsNullOrWhiteSpace(component.PreviousContentHash))
                {
                    collector.RequireSha256(
                        component.PreviousContentHash,
                        componentPath + ".previousContentHash");
                    ValidateRelativePath(
                        collector,
                        component.PreviousRelativePath,
                        componentPath + ".previousRelativePath");
                }
            }
        }

        /// <summary>
        /// Product-level state uses the same content and install checks as platform state. Its
        /// releaseSequence accepts 0 and rejects only negative values.
        /// </summary>
        public static PlatformDistributionValidationResult Validate(PlatformProductCurrentStateDocument document)
        {
            var collector = new ValidationCollector();
            if (document == null)
            {
                collector.Add("document_required", "$", "product current state 不能为空。");
                return collector.ToResult();
            }

            collector.RequireSchema(document.SchemaVersion, "zallebex.product-current-state.v1", "schemaVersion");
            collector.RequireStableKey(document.ProductId, "productId");
            collector.RequireStableKey(document.VariantId, "variantId");
            ValidateCurrentState(
                collector,
                document.CurrentContentHash,
                document.PreviousContentHash,
                document.ReleaseManifestSha256,
                document.InstalledAtUtc,
                document.TransactionId);
            // Zero passes here, unlike RequirePositive, which release descriptors use.
            if (document.ReleaseSequence < 0)
            {
                collector.Add("release_sequence_invalid", "releaseSequence", "releaseSequence 不能小于 0；0 只用于兼容阶段 4 之前的本地状态。");
            }

            return collector.ToResult();
        }

        /// <summary>
        /// Shared by release and install manifests. As for offers, the channel must be exactly
        /// "stable".
        /// </summary>
        private static void ValidateOfferIdentity(
            ValidationCollector collector,
            PlatformOfferIdentityDescriptor offer,
            string path)
        {
            if (offer == null)
            {
                collector.Add("offer_required", path, "offer identity 不能为空。");
                return;
            }

            collector.RequireStableKey(offer.OfferId, path + ".offerId");
            collector.RequireStableKey(offer.ProductId, path + ".productId");
            collector.RequireStableKey(offer.VariantId, path + ".variantId");
            collector.RequireStableKey(offer.MarketId, path + ".marketId");
            collector.RequireExact(offer.Channel, "stable", path + ".channel");
        }

        /// <summary>
        /// A maxSupportedShellMajor of 0 is accepted and only negative values fail.
        /// requiredCapabilities must be present here, whereas ValidateComponent treats the list as
        /// optional.
        /// </summary>
        private static void ValidateShell(
            ValidationCollector collector,
            PlatformShellCompatibilityDescriptor shell,
            string path)
        {
            if (shell == null)
            {
                collector.Add("shell_required", path, "Shell compatibility 不能为空。");
                return;
            }

            collector.RequireToken(shell.MinPlatformVersion, path + ".minPlatformVersion");
            collector.RequireStableKey(shell.UiSchemaVersion, path + ".uiSchemaVersion");
            if (shell.MaxSupportedShellMajor < 0)
            {
                collector.Add("shell_major_invalid", path + ".maxSupportedShellMajor", "maxSupportedShellMajor 不能小于 0；0 表示不额外限制上限。");
            }

            ValidateUniqueStableKeys(collector, shell.RequiredCapabilities, path + ".requiredCapabilities", "shell_capability_duplicate");
        }

        private static void ValidateRuntimeKits(
            ValidationCollector collector,
            IList<PlatformComponentDependencyDescriptor> runtimeKits,
            string path)
        {
            // At least one runtime kit is required. An absent or empty list is reported once and
            // the loop is skipped.
            if (runtimeKits == null || runtimeKits.Count == 0)
            {
                collector.Add("runtime_kits_required", path, "平台产品必须声明至少一个 RuntimeKit 依赖。");
                return;
            }

            var dependencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < runtimeKits.Count; index++)
            {
                var dependency = runtimeKits[index];
                var dependencyPath = path + "[" + index.ToString() + "]";
                // ValidateComponent reports a null entry itself, so the null check below only
                // guards the uniqueness key.
                ValidateComponent(collector, dependency, dependencyPath);
                if (dependency != null)
                {
                    // The key combines id, family and architecture with newlines, ignoring case.
                    // The same kit for "x64" and "x86" is allowed, but listing it twice for "x64"
                    // is a duplicate.
                    collector.RequireUnique(
                        dependencies,
                        (dependency.ComponentId ?? string.Empty) + "\n" +
                        (dependency.Family ?? string.Empty) + "\n" +
                        (dependency.Architecture ?? string.Empty),
                        dependencyPath,
                        "component_dependency_duplicate");
                }
            }
        }

        /// <summary>
        /// Used for the host and for each runtime kit.
        /// </summary>
        private static void ValidateComponent(
            ValidationCollector collector,
            PlatformComponentDependencyDescriptor component,
            string path)
        {
            if (component == null)
            {
                collector.Add("component_required", path, "组件依赖不能为空。");
                return;
            }

            collector.RequireStableKey(component.ComponentId, path + ".componentId");
            collector.RequireStableKey(component.Family, path + ".family");
            collector.RequireStableKey(component.Architecture, path + ".architecture");
            collector.RequireToken(component.Version, path + ".version");
            collector.RequireStableKey(component.ProtocolVersion, path + ".protocolVersion");
            // Both the allowed-set check and the hash rule below use this normalized value, so
            // they agree on the mode.
            var normalizedBindingMode = PlatformComponentBindingModes.Normalize(component.BindingMode);
            collector.RequireOneOf(normalizedBindingMode, ComponentBindingModes, path + ".bindingMode");
            // An exact binding must pin a well-formed contentHash. Every other mode, including an
            // unrecognized one, falls into the else branch. There any non-blank hash gets
            // component_current_hash_forbidden, on top of value_not_allowed if the mode was
            // unknown.
            if (string.Equals(normalizedBindingMode, "exact-content-hash", StringComparison.Ordinal))
            {
                collector.RequireSha256(component.ContentHash, path + ".contentHash");
            }
            else if (!string.IsNullOrWhiteSpace(component.ContentHash))
            {
                collector.Add("component_current_hash_forbidden", path + ".contentHash", "platform-current 依赖不能固定 contentHash。");
            }

            // Capabilities are optional here, but when present they must be unique valid keys.
            if (component.RequiredCapabilities != null)
            {
                ValidateUniqueStableKeys(collector, component.RequiredCapabilities, path + ".requiredCapabilities", "component_capability_duplicate");
            }
        }

        /// <summary>
        /// Artifact ids must be unique, ignoring case. Each artifact needs an HTTPS url, a positive
        /// size, a sha256 and a contentHash of 64 hex digits each, and a contentType token.
        /// </summary>
        private static void ValidateArtifacts(
            ValidationCollector collector,
            IList<PlatformArtifactDescriptor> artifacts,
            string path)
        {
            if (artifacts == null || artifacts.Count == 0)
            {
                collector.Add("artifacts_required", path, "至少需要一个可下载 artifact。");
                return;
            }

            var artifactIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < artifacts.Count; index++)
            {
                var artifact = artifacts[index];
                var artifactPath = path + "[" + index.ToString() + "]";
                if (artifact == null)
                {
                    collector.Add("artifact_required", artifactPath, "artifact 不能为空。");
                    continue;
                }

                collector.RequireStableKey(artifact.ArtifactId, artifactPath + ".artifactId");
                collector.RequireStableKey(artifact.Role, artifactPath + ".role");
                collector.RequireHttpsUrl(artifact.Url, artifactPath + ".url");
                collector.RequirePositive(artifact.SizeBytes, artifactPath + ".sizeBytes");
                collector.RequireSha256(artifact.Sha256, artifactPath + ".sha256");
                collector.RequireSha256(artifact.ContentHash, artifactPath + ".contentHash");
                collector.RequireToken(artifact.ContentType, artifactPath + ".contentType");
                collector.RequireUnique(artifactIds, artifact.ArtifactId, artifactPath + ".artifactId", "artifact_id_duplicate");
            }
        }

        private static void ValidateInstalledFiles(
            ValidationCollector collector,
            IList<PlatformInstalledFileDescriptor> files,
            string path)
        {
            if (files == null || files.Count == 0)
            {
                collector.Add("files_required", path, "install manifest 至少需要一个文件。");
                return;
            }

            // Paths are keyed by their normalized form, ignoring case, so "Bin\App.exe" and
            // "bin/app.exe" count as the same file.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < files.Count; index++)
            {
                var file = files[index];
                var filePath = path + "[" + index.ToString() + "]";
                if (file == null)
                {
                    collector.Add("file_required", filePath, "安装文件不能为空。");
                    continue;
                }

                // The normalized path is used for uniqueness even when it failed validation, so an
                // invalid path can also be reported as a duplicate.
                var normalized = ValidateRelativePath(collector, file.Path, filePath + ".path");
                collector.RequireStableKey(file.Role, filePath + ".role");
                collector.RequirePositive(file.SizeBytes, filePath + ".sizeBytes");
                collector.RequireSha256(file.Sha256, filePath + ".sha256");
                collector.RequireUnique(paths, normalized, filePath + ".path", "install_file_duplicate");
            }
        }

        /// <summary>
        /// Returns the value with backslashes turned into slashes, and callers use it as a
        /// uniqueness key. Every caller's errors use the code install_file_path_invalid.
        /// </summary>
        private static string ValidateRelativePath(
            ValidationCollector collector,
            string value,
            string path)
        {
            var raw = value ?? string.Empty;
            var normalized = raw.Replace('\\', '/');
            // Empty segments are dropped, so "a//b" yields the segments a and b. The segments are
            // only checked for "." and "..".
            var segments = normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Rejects blank values, leading or trailing whitespace, rooted paths, any colon, a
            // leading slash after normalizing, and any "." or ".." segment. For example,
            // "tools/app.exe" passes, while "tools/../app.exe", "\x" and "C:app.exe" fail.
            var isInvalid =
                string.IsNullOrWhiteSpace(raw) ||
                !string.Equals(raw, raw.Trim(), StringComparison.Ordinal) ||
                Path.IsPathRooted(raw) ||
                raw.IndexOf(':') >= 0 ||
                normalized.StartsWith("/", StringComparison.Ordinal) ||
                segments.Any(segment => segment == "." || segment == "..");
            if (isInvalid)
            {
                collector.Add("install_file_path_invalid", path, "安装文件路径必须是无盘符、无父目录跳转的相对路径。");
            }

            // The path is returned even when invalid, so callers always get a key.
            return normalized;
        }

        /// <summary>
        /// The sequence must be positive and both times must be set and UTC. The window check runs
        /// only when both times are set, so an unset time produces one error, not two.
        /// </summary>
        private static void ValidateRelease(
            ValidationCollector collector,
            PlatformReleaseDescriptor release,
            string path)
        {
            if (release == null)
            {
                collector.Add("release_required", path, "release descriptor 不能为空。");
                return;
            }

            collector.RequirePositive(release.ReleaseSequence, path + ".releaseSequence");
            collector.RequireUtc(release.IssuedAtUtc, path + ".issuedAtUtc");
            collector.RequireUtc(release.ExpiresAtUtc, path + ".expiresAtUtc");
            // The check is strict, so issuing and expiring at the same instant fails. DateTime
            // comparison ignores Kind, so a non-UTC time already reported above is still compared
            // by its ticks.
            if (release.IssuedAtUtc != default(DateTime) &&
                release.ExpiresAtUtc != default(DateTime) &&
                release.ExpiresAtUtc <= release.IssuedAtUtc)
            {
                collector.Add("release_window_invalid", path + ".expiresAtUtc", "expiresAtUtc 必须晚于 issuedAtUtc。");
            }
        }

        private static void ValidateRollout(
            ValidationCollector collector,
            PlatformRolloutDescriptor rollout,
            PlatformReleaseDescriptor release,
            string path)
        {
            if (rollout == null)
            {
                collector.Add("rollout_required", path, "rollout descriptor 不能为空。");
                return;
            }

            // Both bounds are inclusive, so 0 and 100 pass and 101 fails.
            if (rollout.Percentage < 0 || rollout.Percentage > 100)
            {
                collector.Add("rollout_percentage_invalid", path + ".percentage", "灰度比例必须在 0 到 100 之间。");
            }

            collector.RequireStableKey(rollout.CohortSeed, path + ".cohortSeed");
            // A rollback target is optional. When set it must be positive and below the release
            // sequence: with release 42, a target of 41 passes and 42 fails.
            if (rollout.RollbackTargetSequence.HasValue)
            {
                collector.RequirePositive(rollout.RollbackTargetSequence.Value, path + ".rollbackTargetSequence");
                // The comparison is skipped when the release is missing or its sequence is not
                // positive, because ValidateRelease already reports both cases.
                if (release != null && release.ReleaseSequence > 0 &&
                    rollout.RollbackTargetSequence.Value >= release.ReleaseSequence)
                {
                    collector.Add("rollback_sequence_invalid", path + ".rollbackTargetSequence", "回滚目标序列必须低于当前 releaseSequence。");
                }
            }
        }

        /// <summary>
        /// Unlike the lists above, an empty list is valid here. Entries are compared ignoring case,
        /// so one digest written in upper and lower case counts as a duplicate.
        /// </summary>
        private static void ValidateHashList(
            ValidationCollector collector,
            IList<string> hashes,
            string path)
        {
            if (hashes == null)
            {
                collector.Add("hash_list_required", path, "hash 列表不能为 null。");
                return;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < hashes.Count; index++)
            {
                var itemPath = path + "[" + index.ToString() + "]";
                collector.RequireSha256(hashes[index], itemPath);
                collector.RequireUnique(seen, hashes[index], itemPath, "hash_duplicate");
            }
        }

        /// <summary>
        /// Each entry must be a stable key and unique, ignoring case. The caller supplies the
        /// duplicate code, so shell and component capabilities report duplicates under different
        /// codes.
        /// </summary>
        private static void ValidateUniqueStableKeys(
            ValidationCollector collector,
            IList<string> values,
            string path,
            string duplicateCode)
        {
            if (values == null)
            {
                collector.Add("list_required", path, "列表不能为 null。");
                return;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < values.Count; index++)
            {
                var itemPath = path + "[" + index.ToString() + "]";
                collector.RequireStableKey(values[index], itemPath);
                collector.RequireUnique(seen, values[index], itemPath, duplicateCode);
            }
        }

        /// <summary>
        /// Checks the signature's schema, fixed algorithm, key id and payload hash format. Then it
        /// requires the value to be base64 that decodes to at least one byte. Finally it compares
        /// the stated payload hash with the recomputed one.
        /// </summary>
        private static void ValidateSignature(
            ValidationCollector collector,
            PlatformManifestSignatureDescriptor signature,
            string path,
            Func<string> computePayloadSha256)
        {
            if (signature == null)
            {
                collector.Add("signature_required", path, "签名描述不能为空。");
                return;
            }

            collector.RequireSchema(signature.SchemaVersion, "zallebex.distribution-manifest-signature.v1", path + ".schemaVersion");
            collector.RequireExact(signature.Algorithm, SignatureAlgorithm, path + ".algorithm");
            collector.RequireStableKey(signature.SigningKeyId, path + ".signingKeyId");
            collector.RequireSha256(signature.PayloadSha256, path + ".payloadSha256");
            // A blank value gets signature_value_required and is not decoded.
            if (string.IsNullOrWhiteSpace(signature.Signature))
            {
                collector.Add("signature_value_required", path + ".signature", "签名值不能为空。");
            }
            else
            {
                // A malformed base64 string throws FormatException, which is caught and reported
                // as signature_value_invalid instead of reaching the caller.
                try
                {
                    if (Convert.FromBase64String(signature.Signature).Length == 0)
                    {
                        collector.Add("signature_value_invalid", path + ".signature", "签名值不能为空字节串。");
                    }
                }
                catch (FormatException)
                {
                    collector.Add("signature_value_invalid", path + ".signature", "签名值必须是有效 base64。");
                }
            }
            // The hash is recomputed only when the stated hash is well-formed, so a malformed one
            // produces just sha256_invalid and the canonicalizer never runs. The comparison
            // ignores case.
            if (Sha256Pattern.IsMatch(signature.PayloadSha256 ?? string.Empty) &&
                !string.Equals(
                    computePayloadSha256(),
                    signature.PayloadSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                collector.Add(
                    "signature_payload_hash_mismatch",
                    path + ".payloadSha256",
                    "payloadSha256 与 canonical manifest payload 不一致。");
            }
        }

        /// <summary>
        /// Both current-state documents keep these fields at their root, so the error paths here
        /// are top-level names.
        /// </summary>
        private static void ValidateCurrentState(
            ValidationCollector collector,
            string currentContentHash,
            string previousContentHash,
            string releaseManifestSha256,
            DateTime installedAtUtc,
            string transactionId)
        {
            collector.RequireSha256(currentContentHash, "currentContentHash");
            // The previous hash is optional. When given it must be well-formed and must differ
            // from the current hash, ignoring case.
            if (!string.IsNullOrWhiteSpace(previousContentHash))
            {
                collector.RequireSha256(previousContentHash, "previousContentHash");
                if (string.Equals(currentContentHash, previousContentHash, StringComparison.OrdinalIgnoreCase))
                {
                    collector.Add("previous_content_hash_invalid", "previousContentHash", "previousContentHash 不能与 currentContentHash 相同。");
                }
            }

            collector.RequireSha256(releaseManifestSha256, "releaseManifestSha256");
            collector.RequireUtc(installedAtUtc, "installedAtUtc");
            collector.RequireStableKey(transactionId, "transactionId");
        }

        /// <summary>
        /// Collects the errors for one Validate call. Each Require method adds at most one error
        /// per call, and ToResult hands the list back.
        /// </summary>
        private sealed class ValidationCollector
        {
            private readonly List<PlatformDistributionValidationError> errors = new List<PlatformDistributionValidationError>();

            public void Add(string code, string path, string message)
            {
                errors.Add(new PlatformDistributionValidationError(code, path, message));
            }

            public void RequireSchema(string value, string expected, string path)
            {
                if (!string.Equals(value, expected, StringComparison.Ordinal))
                {
                    Add("schema_version_invalid", path, "schemaVersion 必须是 " + expected + "。");
                }
            }

            /// <summary>
            /// Null is matched as the empty string, which the pattern rejects, so a missing key
            /// always fails.
            /// </summary>
            public void RequireStableKey(string value, string path)
            {
                if (!StableKeyPattern.IsMatch(value ?? string.Empty))
                {
                    Add("stable_key_invalid", path, "值必须匹配 ^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$。");
                }
            }

            /// <summary>
            /// For version-like values: non-blank, at most 256 characters, no surrounding
            /// whitespace and no control characters. "1.2.3" passes, while " 1.2.3" and a value
            /// containing a tab fail.
            /// </summary>
            public void RequireToken(string value, string path)
            {
                var normalized = value ?? string.Empty;
                if (string.IsNullOrWhiteSpace(normalized) ||
                    normalized.Length > 256 ||
                    !string.Equals(normalized, normalized.Trim(), StringComparison.Ordinal) ||
                    normalized.Any(char.IsControl))
                {
                    Add("token_invalid", path, "值不能为空、不能带首尾空白或控制字符，且不能超过 256 字符。");
                }
            }

            /// <summary>
            /// Null is looked up as the empty string. The set's own comparer decides whether case
            /// matters.
            /// </summary>
            public void RequireOneOf(string value, ISet<string> allowed, string path)
            {
                if (!allowed.Contains(value ?? string.Empty))
                {
                    Add("value_not_allowed", path, "值不在允许集合中。");
                }
            }

            public void RequireExact(string value, string expected, string path)
            {
                if (!string.Equals(value, expected, StringComparison.Ordinal))
                {
                    Add("value_invalid", path, "值必须是 " + expected + "。");
                }
            }

            /// <summary>
            /// Requires an absolute https address with a host and no user info. An http address
            /// fails, and so does an https address with user@ before the host.
            /// </summary>
            public void RequireHttpsUrl(string value, string path)
            {
                Uri uri;
                if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                    !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(uri.Host) ||
                    !string.IsNullOrWhiteSpace(uri.UserInfo))
                {
                    Add("https_url_invalid", path, "URL 必须是无用户信息的绝对 HTTPS 地址。");
                }
            }

            public void RequireSha256(string value, string path)
            {
                if (!Sha256Pattern.IsMatch(value ?? string.Empty))
                {
                    Add("sha256_invalid", path, "值必须是 64 位十六进制 SHA-256。");
                }
            }

            /// <summary>
            /// Zero fails as well as negative values.
            /// </summary>
            public void RequirePositive(long value, string path)
            {
                if (value <= 0)
                {
                    Add("positive_value_required", path, "值必须大于 0。");
                }
            }

            /// <summary>
            /// Rejects the default value and any value whose Kind is Local or Unspecified, even
            /// when the clock time itself is right.
            /// </summary>
            public void RequireUtc(DateTime value, string path)
            {
                if (value == default(DateTime) || value.Kind != DateTimeKind.Utc)
                {
                    Add("utc_time_invalid", path, "时间必须是非默认 UTC 时间。");
                }
            }

            /// <summary>
            /// Adds the value to the caller's set and reports an error if it was already there.
            /// Null counts as the empty string, so repeated nulls are duplicates, and the set's
            /// comparer decides whether case matters.
            /// </summary>
            public void RequireUnique(ISet<string> values, string value, string path, string duplicateCode)
            {
                if (!values.Add(value ?? string.Empty))
                {
                    Add(duplicateCode, path, "值必须唯一。");
                }
            }

            /// <summary>
            /// AsReadOnly wraps the live list rather than copying it. Every Validate calls ToResult
            /// last, so nothing is added afterwards.
            /// </summary>
            public PlatformDistributionValidationResult ToResult()
            {
                return new PlatformDistributionValidationResult(errors.AsReadOnly());
            }
        }
    }
}
