/*
 * Downloads page code-behind that resolves storage and download icon geometries once per instance
 * and exposes them as read-only properties.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalleBex.Shell.Desktop.Platform
{
    public partial class PlatformDownloadsView : UserControl
    {
        public PlatformDownloadsView()
        {
            InitializeComponent();
        }

        public Geometry StorageIconGeometry { get; } = ShellNavigationIconRegistry.ResolveIcon("HardDrive");
        public Geometry DownloadIconGeometry { get; } = ShellNavigationIconRegistry.ResolveIcon("Download");
    }
}
