/*
 * The seam between TrainerHost and a runtime kit: the kit's adapter assembly names a factory type
 * (RuntimeKitManifestDocument.Adapter) that creates a session for the product's runtime context
 * from the kit's bundle; the session reaches the attached game process.
 */
using System;

namespace ZalleBex.Native.RuntimeCore
{
    public interface IProductRuntimeSessionFactory
    {
        IProductRuntimeSession Create(ProductRuntimeContextDescriptor runtimeContext, ProductRuntimeBundleDescriptor runtimeBundle, ProductRuntimeTraceContext traceContext);
    }

    public interface IProductRuntimeSession : IDisposable
    {
        void Attach(int processId);
    }

    /// <summary>
    /// The product a runtime session serves and the process it targets.
    /// </summary>
    public sealed class ProductRuntimeContextDescriptor
    {
        public ProductRuntimeContextDescriptor(string productId, string variantId, string productVersion, string runtimeFamily, string targetProcess)
        {
            ProductId = productId ?? string.Empty;
            VariantId = variantId ?? string.Empty;
            ProductVersion = productVersion ?? string.Empty;
            RuntimeFamily = runtimeFamily ?? string.Empty;
            TargetProcess = targetProcess ?? string.Empty;
        }

        public string ProductId { get; }
        public string VariantId { get; }
        public string ProductVersion { get; }
        public string RuntimeFamily { get; }
        public string TargetProcess { get; }
    }

    /// <summary>
    /// An installed runtime kit: its folder and manifest.
    /// </summary>
    public sealed class ProductRuntimeBundleDescriptor
    {
        public ProductRuntimeBundleDescriptor(string rootDirectory, string manifestPath)
        {
            RootDirectory = rootDirectory ?? string.Empty;
            ManifestPath = manifestPath ?? string.Empty;
        }

        public string RootDirectory { get; }
        public string ManifestPath { get; }
    }

    /// <summary>
    /// Where a runtime session writes its trace lines.
    /// </summary>
    public sealed class ProductRuntimeTraceContext
    {
        public ProductRuntimeTraceContext(string scope)
        {
            Scope = scope ?? string.Empty;
        }

        public string Scope { get; }

        public void Write(string message)
        {
            ZalleBexTraceWriter.Write(Scope, message);
        }
    }
}
