using Alphaleonis.Win32.Filesystem;
using File = Alphaleonis.Win32.Filesystem.File;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using VelvoBex.Core.Volume;

namespace VelvoBex.Core.Service
{
    /// <summary>
    /// Contract for the encrypted virtual volume: mounting and the blocked-process and file-type
    /// lists.
    /// </summary>
    public interface IFileSystemService
    {
        /// <summary>
        /// Gets a value indicating whether the volume is mounted.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is volume mounted; otherwise, <c>false</c>.
        /// </value>
        bool IsVolumeMounted
        {
            get;
        }

        /// <summary>
        /// 实际是创建cbcallback，并设置回调
        /// </summary>
        AbstractVolume CreateVolume();

        /// <summary>
        /// 用于使用自签名证书或者CA证书加密文件夹中的文件。
        /// </summary>
        /// <param name="path"></param>
        void CreateFolderKey(string path);

        /// <summary>
        /// The Mount Service Method (真正启动服务)
        /// </summary>
        void MountVolume();

        /// <summary>
        /// The Unmount Service Method (真正停止服务)
        /// </summary>
        void UnmountVolume();

        /// <summary>
        /// 添加拒绝访问的进程
        /// </summary>
        /// <param name="processName"></param>
        /// <returns>-1表示已存在，0表示成功</returns>
        int AddDeniedProcess(string processName);

        /// <summary>
        /// 删除拒绝访问的进程
        /// </summary>
        /// <param name="processName"></param>
        int DeleteDeniedProcess(string processName);

        /// <summary>
        /// 添加拒绝访问的后缀文件
        /// </summary>
        /// <param name="fileExtension"></param>
        /// <returns></returns>
        int AddDeniedFileExtension(string fileExtension);

        /// <summary>
        /// 删除拒绝访问的后缀文件
        /// </summary>
        /// <param name="fileExtension"></param>
        int DeleteDeniedFileExtension(string fileExtension);

        /// <summary>
        /// Switches showing only encrypted files and encrypting file names.
        /// </summary>
        void UpdateEncConfig(bool isShowEncFileOnly, bool isEncFileName);

        /// <summary>
        /// The Encryption Recursive Directory Crawler
        /// </summary>
        /// <param name="virtualPath">_安全存储绝对路径</param>
        void EncryptFilename(string virtualPath);

        /// <summary>
        /// Reverses EncryptFilename on the same virtual path.
        /// </summary>
        void DecryptFilename(string virtualPath);

        string GetPlainPath(string file);
        
        string GetVirtualPath(string file);

        bool IsEncryptedItem(string path);

        bool IsFileNameEncrypted(string path);

        /// <summary>
        /// Checks whether encrypting or decrypting this virtual path makes sense before it is
        /// attempted.
        /// </summary>
        bool IsCryptOperationReasonable(string virtualPath, bool encrypt);


        /// <summary>
        /// 加密创建文件夹
        /// </summary>
        /// <param name="absoluteVirtualPath"></param>
        void CreateEncryptedDirectory(string absoluteVirtualPath);

        /// <summary>
        /// 解密创建文件夹
        /// </summary>
        /// <param name="absoluteVirtualPath"></param>
        void CreatePlaintextDirectory(string absoluteVirtualPath);

        /// <summary>
        /// 删除文件或文件夹
        /// </summary>
        /// <param name="absoluteVirtualPath">_安全存储_虚拟根</param>
        void DeleteItem(string absoluteVirtualPath);

        /// <summary>
        /// 复制文件夹属性
        /// </summary>
        /// <param name="absoluteVirtualSourcePath"></param>
        /// <param name="absoluteVirtualDestinationPath"></param>
        void CopyDirectoryProperties(string absoluteVirtualSourcePath, string absoluteVirtualDestinationPath);
    }
}
