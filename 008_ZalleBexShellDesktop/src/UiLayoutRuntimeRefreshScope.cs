/*
 * The part of a runtime page that a page controller asks its window to rebuild.
 */
namespace ZalleBex.Shell.Desktop;

internal enum UiLayoutRuntimeRefreshScope
{
    FullPage,
    WorkspaceListOnly,
    WorkspaceDetailOnly
}
