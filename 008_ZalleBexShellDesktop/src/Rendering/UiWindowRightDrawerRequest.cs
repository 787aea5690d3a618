/*
 * Carries the width, width cap, lazily built content and close callback for a right drawer that a
 * page asks the shell window to mount.
 */
using System;
using System.Windows;

namespace ZalleBex.Shell.Desktop.Rendering
{
    // Describes a page-owned right drawer that is mounted inside the shell window.
    internal sealed class UiWindowRightDrawerRequest
    {
        public double Width { get; set; } = 640;

        public double MaxWidth { get; set; } = 720;

        public Func<FrameworkElement> CreateContent { get; set; }

        public Action CloseRequested { get; set; }
    }
}
