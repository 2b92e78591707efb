using VelvoBex.Desktop.FileSystem.Delegate;

namespace VelvoBex.Desktop
{
    /// <summary>
    /// What the program reports to the desktop part; the drive's reports are all it needs.
    /// </summary>
    public interface IDesktopAppDelegate : IFileSystemDelegate
    {
    }
}
