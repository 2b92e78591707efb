// Stand-in for the CBFS Connect driver API (callback.CBFSConnect), a kernel file-system driver
// that these machines cannot load. It keeps the state the project sets and reads, and nothing is
// mounted in the real file system. Its events are public delegate fields: the project subscribes
// with +=, and a test or example raises them in the driver's place, filling the arguments as the
// driver would (file names with '\', buffers as unmanaged memory, contexts as IntPtr).
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace callback.CBFSConnect
{
    public enum CbfsFileCaches
    {
        fcNone
    }

    public class Cbfs
    {
        /// <summary>
        /// The file systems whose storage exists, as the driver knows them.
        /// </summary>
        public static readonly List<Cbfs> Storages = new List<Cbfs>();

        private readonly List<string> grantedProcesses = new List<string>();
        private readonly List<string> deniedProcesses = new List<string>();

        public EventHandler<CbfsMountEventArgs> OnMount;
        public EventHandler<CbfsUnmountEventArgs> OnUnmount;
        public EventHandler<CbfsGetVolumeSizeEventArgs> OnGetVolumeSize;
        public EventHandler<CbfsGetVolumeLabelEventArgs> OnGetVolumeLabel;
        public EventHandler<CbfsSetVolumeLabelEventArgs> OnSetVolumeLabel;
        public EventHandler<CbfsGetVolumeIdEventArgs> OnGetVolumeId;
        public EventHandler<CbfsCreateFileEventArgs> OnCreateFile;
        public EventHandler<CbfsOpenFileEventArgs> OnOpenFile;
        public EventHandler<CbfsCloseFileEventArgs> OnCloseFile;
        public EventHandler<CbfsCleanupFileEventArgs> OnCleanupFile;
        public EventHandler<CbfsGetFileInfoEventArgs> OnGetFileInfo;
        public EventHandler<CbfsEnumerateDirectoryEventArgs> OnEnumerateDirectory;
        public EventHandler<CbfsCloseDirectoryEnumerationEventArgs> OnCloseDirectoryEnumeration;
        public EventHandler<CbfsSetAllocationSizeEventArgs> OnSetAllocationSize;
        public EventHandler<CbfsSetFileSizeEventArgs> OnSetFileSize;
        public EventHandler<CbfsSetFileAttributesEventArgs> OnSetFileAttributes;
        public EventHandler<CbfsCanFileBeDeletedEventArgs> OnCanFileBeDeleted;
        public EventHandler<CbfsDeleteFileEventArgs> OnDeleteFile;
        public EventHandler<CbfsRenameOrMoveFileEventArgs> OnRenameOrMoveFile;
        public EventHandler<CbfsReadFileEventArgs> OnReadFile;
        public EventHandler<CbfsWriteFileEventArgs> OnWriteFile;
        public EventHandler<CbfsFlushFileEventArgs> OnFlushFile;
        public EventHandler<CbfsIsDirectoryEmptyEventArgs> OnIsDirectoryEmpty;
        public EventHandler<CbfsEjectedEventArgs> OnEjected;
        public EventHandler<CbfsEnumerateNamedStreamsEventArgs> OnEnumerateNamedStreams;
        public EventHandler<CbfsCloseNamedStreamsEnumerationEventArgs> OnCloseNamedStreamsEnumeration;

        public bool StoragePresent { get; private set; }
        public bool Active { get; private set; }
        public List<string> MountingPoints { get; } = new List<string>();
        public string FileSystemName { get; set; }
        public bool FireAllOpenCloseEvents { get; set; }
        public bool UseCaseSensitiveFileNames { get; set; }
        public bool SerializeEvents { get; set; }
        public bool SerializeAccess { get; set; }
        public bool ProcessRestrictionsEnabled { get; set; }
        public bool UseShortFileNames { get; set; }
        public CbfsFileCaches FileCache { get; set; }
        public bool MetadataCacheEnabled { get; set; }
        public bool NonExistentFilesCacheEnabled { get; set; }
        public int StorageCharacteristics { get; set; }

        private readonly Dictionary<string, string> config = new Dictionary<string, string>();
        private string productGuid;

        public void Initialize(string guid)
        {
            productGuid = guid;
        }

        public string Config(string setting)
        {
            var parts = setting.Split(new[] { '=' }, 2);
            if (parts.Length == 2)
            {
                config[parts[0]] = parts[1];
                return string.Empty;
            }
            return config.TryGetValue(setting, out var value) ? value : string.Empty;
        }

        public void CreateStorage()
        {
            if (productGuid == null) throw new CBFSConnectException("Initialize was not called");
            StoragePresent = true;
            lock (Storages) Storages.Add(this);
        }

        public void DeleteStorage(bool force)
        {
            StoragePresent = false;
            lock (Storages) Storages.Remove(this);
        }

        public void MountMedia(int timeout)
        {
            if (!StoragePresent) throw new CBFSConnectException("no storage");
            Active = true;
            OnMount?.Invoke(this, new CbfsMountEventArgs());
        }

        public void UnmountMedia(bool force)
        {
            OnUnmount?.Invoke(this, new CbfsUnmountEventArgs());
            Active = false;
        }

        public void AddMountingPoint(string mountingPoint, int flags, long authenticationId)
        {
            MountingPoints.Add(mountingPoint);
        }

        public void RemoveMountingPoint(int index, string mountingPoint, int flags, long authenticationId)
        {
            MountingPoints.RemoveAt(index);
        }

        public void AddGrantedProcess(string processName, int processId, bool includeChildren, int accessRights)
        {
            grantedProcesses.Add(processName);
        }

        public void AddDeniedProcess(string processName, int processId, bool includeChildren, int accessRights)
        {
            deniedProcesses.Add(processName);
        }

        public void RemoveDeniedProcess(string processName, int processId)
        {
            deniedProcesses.Remove(processName);
        }

        /// <summary>
        /// The driver would tell the system about the change; here there is nothing to tell.
        /// </summary>
        public bool NotifyDirectoryChange(string fileName, int action, bool wait)
        {
            return Active;
        }

        /// <summary>
        /// Requests are raised by this process in the driver's place, so it is the originator.
        /// </summary>
        public string GetOriginatorProcessName()
        {
            return Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
        }
    }
}
