/*
 * Names which hash an installed runtime kit's expected content hash is: the one declared in the
 * kit's manifest, or the platform directory content hash of the kit folder.
 */
namespace ZalleBex.Native.RuntimeCore
{
    /// <summary>
    /// Which hash an installed runtime kit's expected content hash is: the one its manifest declares,
    /// or the platform directory content hash of the kit folder.
    /// </summary>
    public enum ProductInstalledRuntimeKitContentHashKind
    {
        Manifest,
        Directory
    }
}
