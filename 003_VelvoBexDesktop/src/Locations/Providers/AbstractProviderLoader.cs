/*
 * Base for provider loaders, each identified by a numeric ProviderId. The static constructor
 * builds one instance of each of seven subclasses and registers it by id, and GetProvider and
 * GetProviders read from that registry. Subclasses supply the identity, the scheme and the local
 * paths. Virtual members default to "not supported" values such as false, null or
 * OnDemandState.Invalid. GetOnDemandState checks OnDemandFilesSupported and then dispatches to the
 * file or directory overload.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using VelvoBex.Core;
using VelvoBex.Desktop.IO;

#endregion

namespace VelvoBex.Desktop.Locations.Providers
{
    public abstract class AbstractProviderLoader
    {
        public enum Priority
        {
            VeryLow = 0,
            Low = 1,
            Normal = 2,
            High = 3,
            VeryHigh = 4
        }

        protected static readonly string LocalApplicationDataPath;
        /// <summary>
        /// Filled only in the static constructor and only read afterwards. If two loaders reported
        /// the same ProviderId, the later one in the array would replace the earlier, because the
        /// indexer overwrites instead of throwing.
        /// </summary>
        private static readonly Dictionary<int, AbstractProviderLoader> Cache;

        static AbstractProviderLoader()
        {
            LocalApplicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Cache = new Dictionary<int, AbstractProviderLoader>();
            foreach (var provider in new AbstractProviderLoader[]
            {
                new DropboxProviderLoader(), new OneDriveProviderLoader(), new GoogleDriveProviderLoader(),
                new BoxProviderLoader(), new OneDriveForBusinessProviderLoader(), new SugarSyncProviderLoader(),
                new EngnytProviderLoader()
            })
            {
                Cache[provider.ProviderId] = provider;
            }
        }


        public abstract int ProviderId { get; }

        protected abstract string Name { get; }

        /// <summary>
        /// Null makes GetFolderName fall back to GetName(path), which returns Name unless
        /// overridden.
        /// </summary>
        protected virtual string FolderName => null;
        public abstract string Scheme { get; }
        protected abstract string ConfigIdentifier { get; }
        public abstract bool SupportsMultipleLocations { get; }
        public abstract bool SyncStatusEnabled { get; }

        public virtual bool RemoveWhenNotExisting => false;
        public virtual bool AutoEnableOnDetection => true;
        public virtual bool OnDemandFilesSupported => false;
        public virtual bool DownloadOnDemandFilesSupported => false;
        public virtual bool LongDetectionTime => false;

        /// <summary>
        /// Not virtual, so these three handler lists are null for every provider.
        /// </summary>
        public IList<string> ContextMenuHandlers => null;

        public IList<string> IconHandlersSync => null;

        public IList<string> IconHandlersFail => null;

        /// <summary>
        /// Returns null for an id not in the registry.
        /// </summary>
        public static AbstractProviderLoader GetProvider(int providerId)
        {
            if (Cache.TryGetValue(providerId, out var provider))
            {
                return provider;
            }
            
            return null;
        }

        /// <summary>
        /// Returns a new list on each call, so callers may change it without touching the registry.
        /// </summary>
        public static List<AbstractProviderLoader> GetProviders()
        {
            var values = Cache.Values;
            return values?.ToList();
        }

        /// <summary>
        /// False when the provider has no client process to look for.
        /// </summary>
        public virtual bool IsSyncAppRunning()
        {
            return false;
        }

        public virtual byte[] GetVirtualDesktopIniContent()
        {
            return null;
        }
        
        public virtual string GetStorageId(string relativePath)
        {
            return null;
        }

        public abstract List<string> GetPath();

        /// <summary>
        /// The client's default folder in the user profile, when it exists; null when not.
        /// </summary>
        protected static List<string> GetUserProfileFolder(string folderName)
        {
            // Example: folderName "Sync" gives the user profile path joined with "Sync", returned
            // as a one-element list only if that directory exists.
            var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folderName);
            return System.IO.Directory.Exists(path) ? new List<string> { path } : null;
        }

        public virtual void OnFileCreated(string path)
        {

        }

        public virtual string GetName()
        {
            return Name;
        }

        public virtual string GetName(string path)
        {
            return Name;
        }

        public virtual string GetFolderName(string path)
        {
            return FolderName ?? GetName(path);
        }

        /// <summary>
        /// An entry info already at hand can be passed to skip the lookup; a null lookup result
        /// yields Invalid. The directory overload receives only the path.
        /// </summary>
        public OnDemandState GetOnDemandState(string path, FileSystemEntryInfo info = null)
        {
            if (OnDemandFilesSupported == false)
            {
                return OnDemandState.Invalid;
            }
            
            if (info == null)
            {
                info = File.GetFileSystemEntryInfo(path);
                if (info == null)
                {
                    return OnDemandState.Invalid;
                }
            }

            return info.IsDirectory ? GetOnDemandStateOfDirectory(path) : GetOnDemandStateOfFile(path, info);
        }

        public virtual OnDemandState GetOnDemandStateOfFile(string path, FileSystemEntryInfo info)
        {
            return OnDemandState.Invalid;
        }

        protected virtual OnDemandState GetOnDemandStateOfDirectory(string path)
        {
            return OnDemandState.Invalid;
        }



        /// <summary>
        /// Hashing by ProviderId matches the registry key, so loaders with the same id hash alike
        /// and compare equal through Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return ProviderId.GetHashCode();
        }

        protected bool Equals(AbstractProviderLoader other)
        {
            return Equals(ProviderId, other.ProviderId);
        }
    }
}
