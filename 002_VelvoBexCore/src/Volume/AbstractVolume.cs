/*
 * Lists what a volume implementation must supply: mounting and mount state, deny lists for process
 * names and file extensions, encryption settings, conversion between physical and virtual paths,
 * and operations on items at virtual paths.
 */
using System.Collections.Generic;

namespace VelvoBex.Core.Volume
{
	public abstract class AbstractVolume
	{
		public abstract MountState MountState { get; set; }

		public abstract void Mount();

		public abstract void Unmount();

		public abstract int AddDeniedProcess(string processName);

		public abstract int DeleteDeniedProcess(string processName);

		public abstract int AddDeniedFileExtension(string fileExtension);

		public abstract int DeleteDeniedFileExtension(string fileExtension);

		public abstract bool IsDeniedFileExtension(string fileExtension);

		public abstract void UpdateEncConfig(bool isShowEncFileOnly, bool isEncFileName);

		public abstract string GetPath(string path);

		public abstract string GetVirtualPath(string path);

		public abstract List<string> GetPermissionIds(string virtualPath, bool verifyAccess);

		public abstract bool IsFileNameEncrypted(string path);

		public abstract void DecryptFilename(string absoluteVirtualPath);

		public abstract void EncryptFilename(string absoluteVirtualPath);

		public abstract void CreateEncryptedDirectory(string absoluteVirtualPath);

		public abstract void CreatePlaintextDirectory(string absoluteVirtualPath);

		public abstract void DeleteItem(string absoluteVirtualPath);

		/// <summary>
		/// Takes a physical path, unlike the item operations around it, which take absolute virtual
		/// paths.
		/// </summary>
		public abstract void PrepareForDeletion(string physicalPathToDelete);

		public abstract void CopyDirectoryProperties(string absoluteVirtualSourcePath, string absoluteVirtualDestinationPath);
	}
}
