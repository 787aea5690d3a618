/*
 * Holds the result of one remote text fetch. Success separates loaded from failed, Text is never
 * null and is empty on every failure DesktopRemoteTextCache produces, and FromCache marks text
 * served from disk rather than the network.
 */
namespace ZalleBex.Shell.Desktop.AppRuntime
{
    internal sealed class DesktopRemoteTextResult
    {
        private DesktopRemoteTextResult(bool success, string text, bool fromCache)
        {
            Success = success;
            Text = text ?? string.Empty;
            FromCache = fromCache;
        }

        public bool Success { get; }

        public string Text { get; }

        public bool FromCache { get; }

        public static DesktopRemoteTextResult Loaded(string text, bool fromCache)
        {
            return new DesktopRemoteTextResult(true, text, fromCache);
        }

        public static DesktopRemoteTextResult Failed(string text, bool fromCache)
        {
            return new DesktopRemoteTextResult(false, text, fromCache);
        }
    }
}
