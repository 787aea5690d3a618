/*
 * Opens a web link in the user's default browser. Only absolute http(s) links are handed to the
 * shell, so a link can never start a local program.
 */
using System;
using System.Diagnostics;

namespace ZalleBex.Shell.Desktop.Platform
{
    internal static class DesktopExternalLinkLauncher
    {
        /// <summary>
        /// False when the link is not an absolute http(s) address (https only when requireHttps is
        /// set) or the browser could not be started.
        /// </summary>
        public static bool TryOpenHttpUrl(string url, bool requireHttps)
        {
            if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out var uri)
                || !(uri.Scheme == Uri.UriSchemeHttps || (!requireHttps && uri.Scheme == Uri.UriSchemeHttp)))
            {
                return false;
            }

            try
            {
                using (Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }))
                {
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
