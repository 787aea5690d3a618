/*
 * The seam between TrainerHost and a runtime kit: the kit's adapter assembly names a factory type
 * (RuntimeKitManifestDocument.Adapter) that creates a session for the product's runtime context
 * from the kit's bundle; the session reaches the attached game process.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.Native.RuntimeCore
{
    public interface IProductRuntimeSessionFactory
    {
        IProductRuntimeSession Create(ProductRuntimeContextDescriptor runtimeContext, ProductRuntimeBundleDescriptor runtimeBundle, ProductRuntimeTraceContext traceContext);
    }

    /// <summary>
    /// Queries address values in the attached process; valueType names one of the types that
    /// ProductCeSymbolValueCodec knows. Failures throw.
    /// </summary>
    public interface IProductRuntimeSession : IDisposable
    {
        void Attach(int processId);

        object ReadValue(string query, string valueType);

        void WriteValue(string query, string valueType, object value);

        void SetFreeze(string query, string valueType, object value, bool enabled);

        object Invoke(string query, IReadOnlyList<object> arguments);

        /// <summary>
        /// The records a list query yields, each a set of named values (for dynamic catalogs).
        /// </summary>
        IReadOnlyList<IReadOnlyDictionary<string, object>> ReadRecords(string query);
    }

    /// <summary>
    /// The product runtime a session serves: the process it targets.
    /// </summary>
    public sealed class ProductRuntimeContextDescriptor
    {
        public ProductRuntimeContextDescriptor(string targetProcess)
        {
            TargetProcess = targetProcess ?? string.Empty;
        }

        public string TargetProcess { get; }
    }

    /// <summary>
    /// An installed runtime kit: its folder and the CE core found for it (empty if none).
    /// </summary>
    public sealed class ProductRuntimeBundleDescriptor
    {
        public ProductRuntimeBundleDescriptor(string rootDirectory, string ceRuntimePath)
        {
            RootDirectory = rootDirectory ?? string.Empty;
            CeRuntimePath = ceRuntimePath ?? string.Empty;
        }

        public string RootDirectory { get; }
        public string CeRuntimePath { get; }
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
