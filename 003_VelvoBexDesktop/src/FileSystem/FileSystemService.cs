/*
 * Exposes one encryption-aware virtual volume through IFileSystemService by forwarding every call
 * to a single Volume built in the constructor. The core and the delegate go only into that Volume,
 * which does all the work of mounting, keeping deny lists, mapping paths and encrypting names and
 * items. The service adds nothing but a mount-state check and one comparison in
 * IsCryptOperationReasonable.
 */
using VelvoBex.Core;
using VelvoBex.Core.Common;
using VelvoBex.Core.Service;
using VelvoBex.Core.Volume;
using VelvoBex.Desktop.FileSystem.Delegate;
using System.Diagnostics.CodeAnalysis;

namespace VelvoBex.Desktop.FileSystem
{
    [ExcludeFromCodeCoverage]
    public class FileSystemService : IFileSystemService
    {
        public const string RegistrationKey =
            "YOUR_CBFS_REGISTRATION_KEY";

        private readonly EvvoLinCore _core;
        /// <summary>
        /// The only volume this service handles; it is assigned once in the constructor and every
        /// member acts on this same instance.
        /// </summary>
        private readonly Volume volume;

        public FileSystemService(EvvoLinCore core, IFileSystemDelegate sysDelegate)
        {
            _core = core;
            // The volume is built with Defaults.CBFSGuid plus the caller's core and delegate, so
            // every service instance wraps a separate Volume under that same GUID.
            volume = new Volume(Defaults.CBFSGuid, core, sysDelegate);
        }

        /// <summary>
        /// True only for MountState.Mounted; every other state reads as not mounted.
        /// </summary>
        public bool IsVolumeMounted => volume.MountState == Core.Volume.MountState.Mounted;

        public AbstractVolume CreateVolume()
        {
            // Returns the volume built in the constructor, so repeated calls give the same
            // instance rather than a new volume.
            return volume;
        }

        public void MountVolume()
        {
            volume.Mount();
        }

        public void UnmountVolume()
        {
            volume.Unmount();
        }

        public int AddDeniedProcess(string processName)
        {
            // The int comes straight from Volume and is passed back unchanged; the same holds for
            // the other deny-list methods.
            return volume.AddDeniedProcess(processName);
        }

        public int DeleteDeniedProcess(string processName)
        {
            return volume.DeleteDeniedProcess(processName);
        }

        public int AddDeniedFileExtension(string fileExtension)
        {
            return volume.AddDeniedFileExtension(fileExtension);
        }

        public int DeleteDeniedFileExtension(string fileExtension)
        {
            return volume.DeleteDeniedFileExtension(fileExtension);
        }

        public void UpdateEncConfig(bool isShowEncFileOnly, bool isEncFileName)
        {
            volume.UpdateEncConfig(isShowEncFileOnly, isEncFileName);
        }

        public string GetVirtualPath(string file)
        {
            return volume?.GetVirtualPath(file);
        }

        public string GetPath(string virtualPath)
        {
            return volume.GetPath(virtualPath);
        }

        public void CreateFolderKey(string path)
        {
            volume.CreateFolderKey(path);
        }

        public void EncryptFilename(string virtualPath)
        {
            volume.EncryptFilename(virtualPath);
        }

        public void DecryptFilename(string virtualPath)
        {
            volume.DecryptFilename(virtualPath);
        }

        public string GetPlainPath(string file)
        {
            return volume.GetPlainPath(file);
        }

        public bool IsEncryptedItem(string path)
        {
            return volume.IsEncryptedItem(path);
        }

        public bool IsFileNameEncrypted(string path)
        {
            return volume.IsFileNameEncrypted(path);
        }

        /// <summary>
        /// Encrypting makes sense for a plain item, decrypting for an encrypted one.
        /// </summary>
        public bool IsCryptOperationReasonable(string virtualPath, bool encrypt)
        {
            // Traced: encrypt=true on a plain item gives true != false, so true; encrypt=true on
            // an encrypted item gives true != true, so false.
            return encrypt != volume.IsEncryptedItem(virtualPath);
        }

        public void CreateEncryptedDirectory(string absoluteVirtualPath)
        {
            volume.CreateEncryptedDirectory(absoluteVirtualPath);
        }

        public void CreatePlaintextDirectory(string absoluteVirtualPath)
        {
            volume.CreatePlaintextDirectory(absoluteVirtualPath);
        }

        public void DeleteItem(string absoluteVirtualPath)
        {
            volume.DeleteItem(absoluteVirtualPath);
        }

        public void CopyDirectoryProperties(string absoluteVirtualSourcePath, string absoluteVirtualDestinationPath)
        {
            volume.CopyDirectoryProperties(absoluteVirtualSourcePath, absoluteVirtualDestinationPath);
        }
    }
}
