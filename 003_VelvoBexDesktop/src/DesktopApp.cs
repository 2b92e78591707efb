using VelvoBex.Core;
using VelvoBex.Core.Service;
using VelvoBex.Desktop.FileSystem;
using VelvoBex.Desktop.Locations;

namespace VelvoBex.Desktop
{
    /// <summary>
    /// The desktop part of a signed-in session: its locations and its encrypted drive.
    /// </summary>
    public class DesktopApp
    {
        public DesktopApp(EvvoLinCore core, IDesktopAppDelegate appDelegate)
        {
            DesktopLocationManager.Init(core.CoreSetting);
            FileSystemService = new FileSystemService(core, appDelegate);
        }

        public IFileSystemService FileSystemService { get; }

        public void MountVolume()
        {
            FileSystemService.MountVolume();
        }

        public void UnMountVolume()
        {
            FileSystemService.UnmountVolume();
        }
    }
}
