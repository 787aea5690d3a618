/*
 * The reader the metadata warmup uses to probe a plan's queries: it reads a query's value as an
 * Int32 or a UInt64, and a failed read throws.
 */
using System.Threading;

namespace ZalleBex.Native.RuntimeCore
{
    /// <summary>
    /// Reads the metadata values a warm-up plan probes; a failed read throws.
    /// </summary>
    public interface IManagedMetadataWarmupReader
    {
        int ReadInt32Value(string query, CancellationToken cancellationToken);

        ulong ReadUInt64Value(string query, CancellationToken cancellationToken);
    }
}
