/*
 * Describes one shown folder and stores it with Json.NET. Path and ProviderId carry JsonProperty,
 * Name, FolderName and Enabled are public and so saved by default, and the JsonIgnore members are
 * worked out again at run time. Setting Enabled starts or stops a DirectoryWatcher, whose
 * ItemChanged events are raised again as FileSystemItemChanged with this location as sender. Drive
 * type and NTFS support come from a DriveInfo built from the path's root, and they keep their last
 * value until RefreshDriveType or RefreshNamedStreamSupport is called.
 */
using System;
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.IO;
using VelvoBex.Desktop.Locations.Providers;

namespace VelvoBex.Desktop.Locations
{
    /// <summary>
    /// A folder whose files the drive shows, under FolderName in the drive's root. While it exists
    /// and is enabled its changes are watched and raised as FileSystemItemChanged.
    /// </summary>
    public class DesktopLocation : INotifyPropertyChanged
    {
        private bool _enabled;
        /// <summary>
        /// Null while nothing is watched; UpdateDirectoryWatcher makes a watcher only when this is
        /// null, so a location never holds two.
        /// </summary>
        private DirectoryWatcher watcher;

        /// <summary>
        /// Lets Json.NET build an instance with no path; the stored values are then set through the
        /// properties, and a stored Enabled of true goes through the setter and can start the
        /// watcher on load.
        /// </summary>
        [JsonConstructor]
        private DesktopLocation()
        {
        }

        /// <summary>
        /// For "C:\Photos\" both Name and FolderName become "Photos".
        /// </summary>
        public DesktopLocation(string path)
        {
            Path = path;
            Name = GetFolderOrDriveName(path);
            FolderName = Name;
        }

        public DesktopLocation(AbstractProviderLoader provider, string path)
        {
            Path = path;
            ProviderId = provider.ProviderId;
            Name = provider.GetName(path);
            FolderName = provider.GetFolderName(path);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<FileSystemItemChangedEventArgs> FileSystemItemChanged;

        [JsonProperty]
        public string Path { get; private set; }

        public string Name { get; set; }

        public string FolderName { get; set; }

        [JsonProperty]
        public int? ProviderId { get; private set; }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                // A repeated value returns here, so it neither raises PropertyChanged nor touches
                // the watcher.
                if (_enabled == value) return;
                _enabled = value;
                UpdateDirectoryWatcher();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled)));
            }
        }

        [JsonIgnore]
        public bool Disable { get; set; }

        [JsonIgnore]
        public bool PathExists => Path != null && Directory.Exists(Path);

        [JsonIgnore]
        public bool IsProvider => ProviderId.HasValue;

        [JsonIgnore]
        public AbstractProviderLoader Provider => ProviderId.HasValue ? AbstractProviderLoader.GetProvider(ProviderId.Value) : null;

        [JsonIgnore]
        public DriveType DriveType { get; private set; } = DriveType.Unknown;

        [JsonIgnore]
        public bool SupportsNamedStreams { get; private set; }

        public void RefreshDriveType()
        {
            // A path whose drive cannot be built gives Unknown.
            DriveType = GetDrive()?.DriveType ?? DriveType.Unknown;
        }

        /// <summary>
        /// Only NTFS keeps named streams.
        /// </summary>
        public void RefreshNamedStreamSupport()
        {
            SupportsNamedStreams = GetDrive()?.DriveFormat == "NTFS";
        }

        public void StopDirectoryWatcher()
        {
            watcher?.Stop();
            watcher = null;
        }

        /// <summary>
        /// The last folder name of the path, or the drive letter for a drive's root.
        /// </summary>
        public static string GetFolderOrDriveName(string path)
        {
            var name = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
            // On Windows "D:\" trims to "D:", GetFileName gives "", and the result is "D". An
            // empty path throws from Substring.
            return string.IsNullOrEmpty(name) ? path.Substring(0, 1) : name;
        }

        private void UpdateDirectoryWatcher()
        {
            // An enabled location whose folder is missing gets no watcher, and the setter's early
            // return means none is tried again until Enabled is set false and then true.
            if (_enabled && PathExists && watcher == null)
            {
                watcher = new DirectoryWatcher(Path);
                watcher.ItemChanged += (sender, e) => FileSystemItemChanged?.Invoke(this, e);
                watcher.Resume();
            }
            else if (!_enabled)
            {
                StopDirectoryWatcher();
            }
        }

        private DriveInfo GetDrive()
        {
            try
            {
                // A null Path gives a null root and a relative one gives "", so DriveInfo throws
                // and the catch returns null.
                return new DriveInfo(System.IO.Path.GetPathRoot(Path));
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Warn("DesktopLocation drive", e);
                return null;
            }
        }
    }
}
