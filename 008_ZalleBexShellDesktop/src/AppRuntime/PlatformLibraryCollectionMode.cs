/*
 * Which part of the catalog the platform library page shows: every game (All, which the main window
 * starts at and its library button shows, or Library, which the library view tests for), the games
 * bound to the signed-in account, or the favourites.
 */
namespace ZalleBex.Shell.Desktop.AppRuntime
{
    internal enum PlatformLibraryCollectionMode
    {
        All,
        Library,
        MyGames,
        Favorites
    }
}
