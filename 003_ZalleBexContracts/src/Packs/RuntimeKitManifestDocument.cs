/*
 * Plain data shapes for a runtime kit's manifest and its capability report, plus two loaders that
 * read each one from a JSON file. The manifest names its companion files through BundleManifest
 * and CapabilityReport, which have default file names. The loaders only deserialize: they do not
 * check versions or required fields. Both read with case-insensitive names, trailing commas and
 * skipped comments, and report every failure as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZalleBex.Contracts.Packs
{
    public sealed class RuntimeKitManifestDocument
    {
        /// <summary>
        /// This is only a starting value. Deserialization overwrites it with whatever the file
        /// holds, and nothing here checks it.
        /// </summary>
        public string SchemaVersion { get; set; } = "zallebex.runtime-kit-manifest.v1";
        public string RuntimeKitId { get; set; } = String.Empty;
        public string Family { get; set; } = String.Empty;
        public string Architecture { get; set; } = String.Empty;
        public string RuntimeKitVersion { get; set; } = String.Empty;
        public string RuntimeApiVersion { get; set; } = String.Empty;
        public string BridgeProtocolVersion { get; set; } = String.Empty;
        public string GameModuleAbiVersion { get; set; } = String.Empty;
        public RuntimeKitAdapterDescriptor Adapter { get; set; } = new RuntimeKitAdapterDescriptor();
        /// <summary>
        /// Default companion file names. The shown code only stores them.
        /// </summary>
        public string BundleManifest { get; set; } = "runtime-bundle-manifest.json";
        public string CapabilityReport { get; set; } = "capability-report.json";
        public string ContentHash { get; set; } = String.Empty;
        public RuntimeKitCompatibilityDescriptor Compatibility { get; set; } = new RuntimeKitCompatibilityDescriptor();
        /// <summary>
        /// Stays at default(DateTime) unless the file supplies a value.
        /// </summary>
        public DateTime GeneratedAtUtc { get; set; }
    }

    public sealed class RuntimeKitAdapterDescriptor
    {
        public string AssemblyName { get; set; } = String.Empty;
        public string SessionFactoryType { get; set; } = String.Empty;
    }

    public sealed class RuntimeKitCompatibilityDescriptor
    {
        /// <summary>
        /// Zero unless the file sets it. MaxHostMajor is a number, while MinHostVersion is a
        /// free-form string that is never parsed here.
        /// </summary>
        public int MaxHostMajor { get; set; }
        public string MinHostVersion { get; set; } = String.Empty;
    }

    public sealed class RuntimeKitCapabilityReportDocument
    {
        public string SchemaVersion { get; set; } = "zallebex.runtime-kit-capability-report.v1";
        public string RuntimeKitId { get; set; } = String.Empty;
        public string Family { get; set; } = String.Empty;
        public string Architecture { get; set; } = String.Empty;
        public string RuntimeKitVersion { get; set; } = String.Empty;
        public string RuntimeApiVersion { get; set; } = String.Empty;
        public string BridgeProtocolVersion { get; set; } = String.Empty;
        public string GameModuleAbiVersion { get; set; } = String.Empty;
        public string SourceBundleId { get; set; } = String.Empty;
        public string SourceBundleVersion { get; set; } = String.Empty;
        public string ContentHash { get; set; } = String.Empty;
        /// <summary>
        /// Lists start empty rather than null when the JSON omits them, but an explicit null in the
        /// JSON still sets the property to null.
        /// </summary>
        public List<string> Capabilities { get; set; } = new List<string>();
        public List<RuntimeKitCapabilityCheckDescriptor> Checks { get; set; } = new List<RuntimeKitCapabilityCheckDescriptor>();
        public DateTime GeneratedAtUtc { get; set; }
    }

    public sealed class RuntimeKitCapabilityCheckDescriptor
    {
        public string Name { get; set; } = String.Empty;
        public string Status { get; set; } = String.Empty;
        public string Message { get; set; } = String.Empty;
    }

    public sealed class RuntimeKitManifestLoader
    {
        /// <summary>
        /// Options for reading only. No naming policy is set, so camelCase files such as one with
        /// runtimeKitId bind through the case-insensitive match.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        };

        /// <summary>
        /// Failures other than InvalidDataException, such as a missing file or malformed JSON, are
        /// rewrapped with the original as the inner exception. The filter lets the empty-content
        /// exception thrown inside pass through unchanged. A file holding the JSON literal null
        /// counts as empty.
        /// </summary>
        public RuntimeKitManifestDocument Load(string manifestPath)
        {
            if (String.IsNullOrWhiteSpace(manifestPath))
            {
                throw new ArgumentException("manifestPath 不能为空。", "manifestPath");
            }

            try
            {
                string json = File.ReadAllText(manifestPath);
                var document = JsonSerializer.Deserialize<RuntimeKitManifestDocument>(json, SerializerOptions);
                if (document == null)
                {
                    throw new InvalidDataException("runtime-kit.manifest.json 内容为空。");
                }
                return document;
            }
            catch (Exception exception) when (!(exception is InvalidDataException))
            {
                throw new InvalidDataException("读取 runtime-kit.manifest.json 失败: " + exception.Message, exception);
            }
        }
    }

    public sealed class RuntimeKitCapabilityReportLoader
    {
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        };

        /// <summary>
        /// Same flow and error wrapping as RuntimeKitManifestLoader.Load, applied to the capability
        /// report file.
        /// </summary>
        public RuntimeKitCapabilityReportDocument Load(string reportPath)
        {
            if (String.IsNullOrWhiteSpace(reportPath))
            {
                throw new ArgumentException("reportPath 不能为空。", "reportPath");
            }

            try
            {
                string json = File.ReadAllText(reportPath);
                var document = JsonSerializer.Deserialize<RuntimeKitCapabilityReportDocument>(json, SerializerOptions);
                if (document == null)
                {
                    throw new InvalidDataException("capability-report.json 内容为空。");
                }
                return document;
            }
            catch (Exception exception) when (!(exception is InvalidDataException))
            {
                throw new InvalidDataException("读取 capability-report.json 失败: " + exception.Message, exception);
            }
        }
    }
}
