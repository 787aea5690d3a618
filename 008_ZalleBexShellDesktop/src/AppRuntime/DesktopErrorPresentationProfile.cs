/*
 * Who reads the shell's error texts: end users get plain messages, developers get host details.
 */
namespace ZalleBex.Shell.Desktop.AppRuntime;

internal enum DesktopErrorPresentationProfile
{
    Consumer,
    Developer
}
