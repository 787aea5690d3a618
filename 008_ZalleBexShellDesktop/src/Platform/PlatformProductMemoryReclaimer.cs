/*
 * After a game's workspace closes, its pages, catalogs and host client become garbage. One full,
 * compacting collection on a worker thread hands that memory back before the library is used again.
 */
using System;
using System.Runtime;
using System.Threading.Tasks;

namespace ZalleBex.Shell.Desktop.Platform
{
    internal static class PlatformProductMemoryReclaimer
    {
        public static Task ReclaimAfterSessionCloseAsync()
        {
            return Task.Run(() =>
            {
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
                GC.WaitForPendingFinalizers();
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
            });
        }
    }
}
