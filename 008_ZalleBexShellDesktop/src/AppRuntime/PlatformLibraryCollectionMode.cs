/*
 * Which part of the catalog the platform library page shows: every game, the games bound to the
 * signed-in account, or the favourites.
 */
namespace ZalleBex.Shell.Desktop.AppRuntime
{
    internal enum PlatformLibraryCollectionMode
    {
        Library,
        MyGames,
        Favorites
    }
}
