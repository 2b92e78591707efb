/*
 * Keeps the single, process-wide registry of desktop locations, keyed by folder path, and persists
 * it through SettingsStorage. Init loads the settings, seeding them from provider paths on first
 * use, and then either builds the instance or rebinds the existing one through Update; Instance
 * throws until Init has run. Each cached location is subscribed to when it enters the cache and
 * unsubscribed when it leaves. Its property changes trigger SaveAll, and an Enabled change also
 * raises LocationChanged and a shell refresh of the volume drive letter. Adding runs
 * CheckAddPathValid before DoAddDesktopLocation, and a periodic RefreshLocations task flips each
 * location's Disable flag as its folder appears or vanishes.
 */
using VelvoBex.Core.Setting;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.Common;
using VelvoBex.Desktop.IO;
using VelvoBex.Desktop.Locations.Exceptions;
using VelvoBex.Desktop.Locations.Providers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using VelvoBex.Core.Service;
using DriveType = System.IO.DriveType;

namespace VelvoBex.Desktop.Locations
{
    public class DesktopLocationManager
    {
        /// <summary>
        /// Set only by Init; while it is null, Instance throws.
        /// </summary>
        private static DesktopLocationManager _instance;
        /// <summary>
        /// Keyed by DesktopLocation.Path with the default case-sensitive string comparer, so paths
        /// that differ only in case are separate keys. Its values are what SaveAll writes back into
        /// _locationSettings.
        /// </summary>
        private Dictionary<string, DesktopLocation> _locationsCaches;
        private DesktopLocationSettings _locationSettings;

        public static DesktopLocationManager Instance
        {
            get
            {
                // Callers must run Init first; nothing here creates the instance lazily.
                if (_instance == null) throw new InvalidOperationException();
                return _instance;
            }
        }
        public CoreSetting Core { get; private set; }

        public DesktopLocationManager(CoreSetting core, DesktopLocationSettings locationSettings)
        {
            Core = core;
            _locationSettings = locationSettings;
            // ToDictionary throws ArgumentException when two stored locations share a Path; inside
            // Init that exception falls through to the fallback that starts with empty settings.
            _locationsCaches = _locationSettings.StoredDesktopLocations.ToDictionary(o => o.Path);
            foreach (DesktopLocation item in _locationsCaches.Values)
            {
                item.PropertyChanged += Item_PropertyChanged;
                item.FileSystemItemChanged += Item_FileSystemItemChanged;
                // Drive type and named-stream support are probed only for folders that currently
                // exist; missing ones keep their stored values.
                if (item.PathExists)
                {
                    item.RefreshDriveType();
                    item.RefreshNamedStreamSupport();
                }
                if (item.IsProvider)
                {
                    var p = item.Provider;
                    // For an existing folder the provider's names overwrite the stored ones. For a
                    // missing folder the stored names are kept and only blank ones are filled, so
                    // an offline location still shows its last known name.
                    if (item.PathExists)
                    {
                        item.Name = p.GetName(item.Path);
                        item.FolderName = p.GetFolderName(item.Path);
                    }
                    else
                    {
                        if (String.IsNullOrWhiteSpace(item.Name))
                            item.Name = p.GetName(item.Path);
                        if (String.IsNullOrWhiteSpace(item.FolderName))
                            item.FolderName = p.GetFolderName(item.Path);
                    }
                }
            }
            // Subscribed last; Core_Resetted and Update both detach this handler from the old
            // Core.
            core.Resetted += Core_Resetted;
        }

        void Core_Resetted(object sender, SettingsResetEventArgs e)
        {
            // Only ResetType.Reset clears state: every location is detached, the cache is emptied
            // and the settings are reset. The handler then unsubscribes itself, so further resets
            // are ignored until Update subscribes to a Core again.
            if (e.Type == ResetType.Reset)
            {
                foreach (DesktopLocation item in _locationsCaches.Values)
                {
                    item.PropertyChanged -= Item_PropertyChanged;
                    item.FileSystemItemChanged -= Item_FileSystemItemChanged;
                }
                _locationsCaches.Clear();
                _locationSettings.Reset();
                Core.Resetted -= Core_Resetted;
            }
        }
        
        private void Item_FileSystemItemChanged(object sender, FileSystemItemChangedEventArgs e)
        {
            // Re-raised with the original sender, so FileSystemItemChanged listeners receive the
            // DesktopLocation as sender, not the manager.
            FileSystemItemChangedHandler?.Invoke(sender, e);
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = sender as DesktopLocation;
            if (item != null)
            {
                // Every property change of a cached location is persisted at once. Only an Enabled
                // change also reaches LocationChanged subscribers and refreshes the volume drive,
                // and FireLocationChangedEvent itself calls SaveAll as well.
                SaveAll();
                if (e.PropertyName == "Enabled")
                {
                    var verb = item.Enabled ? LocationChangedVerb.Enabled : LocationChangedVerb.Disabled;
                    FireLocationChangedEvent(new LocationChangedEventArgs(item, verb));
                    VelvoBex.Core.Utils.ShellInteropUtils.RefreshDir(Core.VolumeSettings.DriveLetter);
                }
            }
        }

        public List<DesktopLocation> StoredDesktopLocations
        {
            get
            {
                // Each call returns a fresh sorted copy, so callers can change the list without
                // touching the cache. Names compare with culture-sensitive CompareTo and null
                // names go last: names B, null, A sort as A, B, null, and two nulls compare equal.
                var result = _locationsCaches.Values.ToList();
                if (result.Count > 0)
                    result.Sort((o1, o2) => o1.Name != null ? (o2.Name != null ? o1.Name.CompareTo(o2.Name) : -1) : (o2.Name != null ? 1 : 0));
                return result;
            }
        }

        public List<DesktopLocation> ValidDesktopLocations
        {
            // Filters the sorted copy, so the result stays in name order.
            get { return StoredDesktopLocations.Where(o => o.PathExists && o.Enabled).ToList(); }
        }

        /// <summary>
        /// Gets the combined drive type of the stored desktop locations.
        /// </summary>
        public CombinedDriveType StorageType
        {
            // Network wins as soon as one location is on a network drive; an empty set reports
            // Fixed.
            get { return StoredDesktopLocations.Any(o => o.DriveType == DriveType.Network) ? CombinedDriveType.Network : CombinedDriveType.Fixed; }
        }

        public bool SupportsNamedStreams
        {
            // False when no locations are stored.
            get { return StoredDesktopLocations.Any(o => o.SupportsNamedStreams); }
        }

        public event EventHandler<LocationChangedEventArgs> LocationChanged
        {
            // Subscribers are kept in LocationChangedHandler and always receive this manager as
            // sender.
            add { LocationChangedHandler += value; }
            remove { LocationChangedHandler -= value; }
        }
        
        public event EventHandler<FileSystemItemChangedEventArgs> FileSystemItemChanged
        {
            add { FileSystemItemChangedHandler += value; }
            remove { FileSystemItemChangedHandler -= value; }
        }

        private EventHandler<LocationChangedEventArgs> LocationChangedHandler;
        private EventHandler<FileSystemItemChangedEventArgs> FileSystemItemChangedHandler;

        private void FireLocationChangedEvent(LocationChangedEventArgs args)
        {
            // Saves before notifying, so the persisted settings already hold the change when
            // handlers run. Listeners get a new args object built from Location and Verb only, so
            // RequiresVolumeRemount always arrives as false.
            SaveAll();
            LocationChangedHandler?.Invoke(this, new LocationChangedEventArgs(args.Location, args.Verb));
        }

        private void CheckAddPathValid(string path)
        {
            // The checks run in this order and the first failing one throws: folder missing, same
            // path already stored, same folder or drive name as a stored location (current
            // culture, case-insensitive), path starting with the volume drive letter, then nesting
            // in either direction against any stored location.
            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(path))
            {
                throw new AddDesktopLocationFolderNotFoundException(path);
            }
            if (StoredDesktopLocations.Any(o => o.Path == path))
            {
                throw new AddDesktopLocationFolderAlreadyExistsException(path);
            }
            var folderName = DesktopLocation.GetFolderOrDriveName(path);
            if (StoredDesktopLocations.Any(o => o.FolderName != null && o.FolderName.Equals(folderName, StringComparison.CurrentCultureIgnoreCase)))
            {
                throw new AddDesktopLocationFolderAlreadyExistsException(path);
            }
            if (path.StartsWith(Core.VolumeSettings.DriveLetter))
            {
                throw new AddDesktopLocationFolderIsOnIScryptorDriveException(path);
            }
            foreach (var desktopLocation in StoredDesktopLocations)
            {
                if (PathUtil.IsParent(path, desktopLocation.Path))
                {
                    throw new AddDesktopLocationFolderIsParentFolderOfExistingException(path, desktopLocation.Name);
                }
                if (PathUtil.IsParent(desktopLocation.Path, path))
                {
                    throw new AddDesktopLocationFolderIsSubFolderOfExistingException(path, desktopLocation.Name);
                }
            }
        }

        private void DoAddDesktopLocation(DesktopLocation location, bool enableDesktopLocation)
        {
            // Dictionary.Add throws on a duplicate path; for custom paths CheckAddPathValid has
            // already ruled that out.
            _locationsCaches.Add(location.Path, location);
            // Enabling is tried only for existing folders. A failure is logged, the location is
            // set back to disabled, and it is still added.
            if (enableDesktopLocation && location.PathExists)
            {
                try
                {
                    location.Enabled = true;
                }
                catch (Exception e)
                {
                    LogOutHelper.ClientLog.Warn("DoAddDesktopLocation", e);
                    // Alphaleonis may throw a System.ArgumentException for some UNC providers
                    // For example Windows.Storage.StreamsTransactedFileProvider
                    try
                    {
                        location.Enabled = false; // disable
                    }
                    catch (Exception)
                    {
                        // Sometimes an exception still occurs while disabling the drive
                        // For example in case of a stub file
                    }
                }
            }
            // Handlers are attached only after Enabled is set and the Added event has fired, so
            // the Enabled change made here raises no separate Enabled event or extra save through
            // Item_PropertyChanged. FireLocationChangedEvent persists the new entry.
            FireLocationChangedEvent(new LocationChangedEventArgs(location, LocationChangedVerb.Added));
            location.PropertyChanged += Item_PropertyChanged;
            location.FileSystemItemChanged += Item_FileSystemItemChanged;
        }

        /// <summary>
        /// Rebuilds the cache from new settings; unlike the constructor it does not refresh
        /// provider names. The old items and settings are detached first.
        /// </summary>
        public void Update(CoreSetting core, DesktopLocationSettings locationSettings)
        {
            foreach (DesktopLocation item in _locationsCaches.Values)
            {
                item.PropertyChanged -= Item_PropertyChanged;
                item.FileSystemItemChanged -= Item_FileSystemItemChanged;
            }
            // Detach from the old Core before replacing it; otherwise a reset on that Core would
            // still clear this manager.
            Core.Resetted -= Core_Resetted;
            Core = core;
            _locationSettings = locationSettings;
            // Same duplicate-path rule as the constructor: ToDictionary throws ArgumentException,
            // which Init catches.
            _locationsCaches = _locationSettings.StoredDesktopLocations.ToDictionary(o => o.Path);
            foreach (DesktopLocation item in _locationsCaches.Values)
            {
                item.PropertyChanged += Item_PropertyChanged;
                item.FileSystemItemChanged += Item_FileSystemItemChanged;
                if (item.PathExists)
                {
                    item.RefreshDriveType();
                    item.RefreshNamedStreamSupport();
                }
            }
            core.Resetted += Core_Resetted;
        }

        public void SaveAll()
        {
            // Replaces the settings list with the cache contents in dictionary order, not in the
            // sorted order of StoredDesktopLocations.
            _locationSettings.StoredDesktopLocations = _locationsCaches.Values.ToList();
            SettingsStorage.Save(_locationSettings);
        }

        public DesktopLocation CreateVirtualDesktopLocationObject(string path)
        {
            // The new object is neither cached nor saved.
            return new DesktopLocation(path);
        }

        public void AddCustomDesktopLocation(string path, bool enableDesktopLocation)
        {
            // Throws one of the AddDesktopLocation exceptions before anything is cached or saved.
            CheckAddPathValid(path);
            var location = new DesktopLocation(path);
            DoAddDesktopLocation(location, enableDesktopLocation);
            VelvoBex.Core.Utils.ShellInteropUtils.RefreshDir(Core.VolumeSettings.DriveLetter);
        }

        public void RemoveDesktopLocation(DesktopLocation location, bool evenAsProvider = false)
        {
            // A null location and an uncached path are both ignored.
            if (location == null)
                return;

            if (_locationsCaches.ContainsKey(location.Path))
            {
                // The cached instance with the same path is the one detached and removed, so
                // callers may pass a different object with an equal path. Its directory watcher is
                // stopped before removal.
                location = _locationsCaches[location.Path];
                location.StopDirectoryWatcher();
                _locationsCaches.Remove(location.Path);
                location.PropertyChanged -= Item_PropertyChanged;
                location.FileSystemItemChanged -= Item_FileSystemItemChanged;
                FireLocationChangedEvent(new LocationChangedEventArgs(location, LocationChangedVerb.Removed));
                VelvoBex.Core.Utils.ShellInteropUtils.RefreshDir(Core.VolumeSettings.DriveLetter);
            }
        }

        /// <summary>
        /// Converts a virtual path (e.g. \Drive\temp\Processes.xlsx) to be located to the corresponding desktop location and returns it
        /// </summary>
        /// <param name="virtualPath">The virtual path to where the user seeks access</param>
        /// <returns>A valid desktop location that matches the virtual path</returns>
        public DesktopLocation GetValidDesktopLocationForVirtualPath(string virtualPath, bool withDriveLetter = false)
        {
            string firstRootFolderName;
            // Example: \Drive\temp\Processes.xlsx loses its leading separator. With
            // withDriveLetter set, X:\Drive\temp loses its first three characters instead; both
            // leave Drive as the first segment.
            if (virtualPath.StartsWith("\\"))
            {
                virtualPath = virtualPath.Substring(1);
            }
            // Chop off any drive letter
            else if (withDriveLetter && virtualPath.Length > 3 && virtualPath[1] == Path.VolumeSeparatorChar)
            {
                virtualPath = virtualPath.Substring(3);
            }
            try
            {
                // The first non-empty segment is matched against FolderName, ignoring case, among
                // existing locations in name order. A path with no segments makes the [0] index
                // throw IndexOutOfRangeException, which propagates to the caller.
                firstRootFolderName = virtualPath.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)[0];
                return StoredDesktopLocations.FirstOrDefault(o => o.PathExists && o.FolderName.Equals(firstRootFolderName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns a desktop location that matches the provided path
        /// </summary>
        /// <param name="physicalPath">The physical path to a file or directory</param>
        /// <returns>A valid desktop location that contains the physical path</returns>
        public DesktopLocation GetValidDesktopLocationForPhysicalPath(string physicalPath)
        {
            // Scans the unsorted cache and returns the first existing location whose path equals
            // the given path or is one of its ancestors. With no match, FirstOrDefault yields a
            // default KeyValuePair whose Value is null.
            return _locationsCaches.FirstOrDefault(o => o.Value.PathExists && PathUtil.IsParentOrEqual(o.Key, physicalPath)).Value;
        }

        public AbstractProviderLoader GetProviderLoaderForPhysicalPath(string physicalPath)
        {
            DesktopLocation location = GetValidDesktopLocationForPhysicalPath(physicalPath);
            // Null both for paths outside every existing location and for locations not backed by
            // a provider.
            if (location == null || !location.IsProvider)
                return null;
            return location.Provider;
        }

        /// <summary>
        /// Timer callback: sets Disable while the folder is missing and refreshes the drive root
        /// only when the flag changes; returning true keeps it scheduled.
        /// </summary>
        public bool RefreshLocations()
        {
            // Iterates the sorted copy, so changes to the cache during the loop cannot break
            // enumeration.
            foreach (var item in StoredDesktopLocations)
            {
                if (!item.PathExists)
                {
                    if (!item.Disable)
                    {
                        item.Disable = true;
                        VelvoBex.Core.Utils.ShellInteropUtils.RefreshDir(Core.VolumeSettings.DriveLetter);
                    }
                }
                else
                {
                    if (item.Disable)
                    {
                        item.Disable = false;
                        VelvoBex.Core.Utils.ShellInteropUtils.RefreshDir(Core.VolumeSettings.DriveLetter);
                    }
                }
            }
            return true; // continue
        }

        public void StartRefreshLocations()
        {
            // StopRefreshLocations removes the task by the same name, so both strings must stay
            // identical.
            SingleTaskService.Add(new SingleTaskKey("RefreshLocations", 10, 0), RefreshLocations);
        }
        public void StopRefreshLocations()
        {
            SingleTaskService.Remove("RefreshLocations");
        }
        private static bool IsDataFileExist()
        {
            return true;
        }



        private static DesktopLocationSettings CreateDesktopLocationSettings()
        {
            DesktopLocationSettings result = new DesktopLocationSettings();
            // On first use, each entry of the providers array gives a providerId and an enable
            // flag. Every path the matching loader reports becomes a location with that Enabled
            // value, and paths already collected are skipped. Unknown providers and loaders that
            // return null paths add nothing.
            if (SettingsStorage.IsFirstUse)
            {
                try
                {
                    // 初次启动客户端时，把一些本地的位置纳入到管理
                    var json = JObject.Parse(SettingsStorage.Load("FirstUseSetting"));
                    var providers = json.Value<JArray>("providers");
                    foreach (var provider in providers)
                    {
                        var providerId = provider.Value<int>("providerId");
                        var getProviderResult = provider.Value<bool>("enable");
                        var providerLoader = AbstractProviderLoader.GetProvider(providerId);
                        if (providerLoader != null)
                        {
                            var paths = providerLoader.GetPath();
                            if (paths != null)
                            {
                                foreach (var path in paths)
                                {
                                    if (!result.StoredDesktopLocations.Any(o => o.Path == path))
                                    {
                                        result.StoredDesktopLocations.Add(new DesktopLocation(providerLoader, path)
                                        {
                                            Enabled = getProviderResult
                                        });
                                    }
                                }
                            }
                        }
                    }
                    SettingsStorage.Save(result);
                }
                catch (Exception)
                {

                }
            }
            else
            {
                result = SettingsStorage.Load<DesktopLocationSettings>();
                // A null load throws, which sends Init to its empty-settings fallback.
                if (result == null)
                {
                    throw new NullReferenceException();
                }
            }
            LogOutHelper.ClientLog.Info("完成加载CreateDesktopLocationSettings");
            return result;
        }

        /// <summary>
        /// Later calls update the existing instance instead of replacing it, so LocationChanged and
        /// FileSystemItemChanged subscribers stay attached. If loading or construction throws, the
        /// error is logged and a new instance with empty settings replaces any existing one, which
        /// drops those subscribers.
        /// </summary>
        public static void Init(CoreSetting coreSetting)
        {
            LogOutHelper.ClientLog.Info("初始化 DesktopLocationManager");

            try
            {
                var desktopLocation = CreateDesktopLocationSettings();
                if (_instance == null)
                {
                    _instance = new DesktopLocationManager(coreSetting, desktopLocation);
                }
                else
                {
                    _instance.Update(coreSetting, desktopLocation);
                }
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Error("初始化 DesktopLocationManager 出错", e);
                _instance = new DesktopLocationManager(coreSetting, new DesktopLocationSettings());
            }
        }


    }

    /// <summary>
    /// Carries the affected location and the kind of change; RequiresVolumeRemount defaults to
    /// false.
    /// </summary>
    public class LocationChangedEventArgs : EventArgs
    {
        public DesktopLocation Location { get; private set; }
        public LocationChangedVerb Verb { get; private set; }
        /// <summary>
        /// Gets whether a restart or remount is required to fulfill the change, e.g. by changing the drive type
        /// </summary>
        public bool RequiresVolumeRemount { get; private set; }
        public LocationChangedEventArgs(DesktopLocation location, LocationChangedVerb verb, bool requiresVolumeRemount = false)
        {
            this.Location = location;
            this.Verb = verb;
            this.RequiresVolumeRemount = requiresVolumeRemount;
        }
    }
}
