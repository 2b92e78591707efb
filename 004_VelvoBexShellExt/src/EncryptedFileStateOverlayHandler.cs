/*
 * Decides for Explorer which files on a virtual drive get an "encrypted" overlay icon, based on a
 * settings file that maps the drive's top-level folders to real folders. The constructor loads
 * that file into a dictionary and starts a FileSystemWatcher that reloads it whenever it is
 * written. Explorer calls CanShowOverlay on its own threads while reloads run on the watcher's
 * thread, so dictionary changes and lookups go through a ReaderWriterLock. A file gets the overlay
 * when its mapped real path has a ".ist" sibling, or when no real file of that name exists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Text;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Reflection;

using SharpShell.SharpIconOverlayHandler;
using SharpShell.Interop;

namespace VelvoBex.ShellExt
{
    [ComVisible(true)]
    public class EncryptedFileStateOverlayHandler : SharpIconOverlayHandler
    {
        /// <summary>
        /// Only ICON_NAME and FILE_DB_NAME are used below; the icon is looked up beside this
        /// assembly and the settings file in the settings folder.
        /// </summary>
        readonly string PROC_NAME = "IstCrypto";
        readonly string ICON_NAME = "CryptoedIconOverlay.ico";
        readonly string FILE_DB_NAME = "IstCryptoFolders.db";

        /// <summary>
        /// An entry line looks like "Name=x;;Path=y;;Enabled=1", and these prefixes are stripped
        /// from each part.
        /// </summary>
        readonly string DB_KEY_NAME = "Name=";
        readonly string DB_KEY_PATH = "Path=";
        readonly string DB_KEY_ENABLED = "Enabled=";
        readonly string DB_LINE_SEPARATOR = ";;";

        readonly FileSystemWatcher watcher;
        /// <summary>
        /// Guards DicCacheCheckedClouds between the watcher thread, which rebuilds it, and
        /// Explorer's calls, which read it.
        /// </summary>
        readonly ReaderWriterLock locker;

        public EncryptedFileStateOverlayHandler()
        {
            var path =
       Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                          @"evvoLin\IstCrypto\setting");

            // The icon must sit in the same folder as the loaded assembly, because GetOverlayIcon
            // reads it from there.
            IconFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ICON_NAME);
            DBFilePath = Path.Combine(path, FILE_DB_NAME);
            DicCacheCheckedClouds = new Dictionary<string, string>();
            locker = new ReaderWriterLock();

            // Only writes and size changes to the settings file trigger a reload; a rename or
            // delete of the file is not watched. The folder is created when the program has not
            // made it yet, since a watcher needs an existing folder.
            Directory.CreateDirectory(path);
            this.watcher = new FileSystemWatcher(path, FILE_DB_NAME);
            this.watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
            this.watcher.Changed += Watcher_Changed;
            this.watcher.EnableRaisingEvents = true;
            WriteLog("FsWatcher is initialized");

            // Until the settings file exists, VirtualDriveName stays null and CanShowOverlay
            // returns false for every path.
            if (File.Exists(DBFilePath))
            {
                UpdateDicCloudsFromDbFile();
            }
        }

        #region 属性
        private string IconFilePath
        {
            get;
            set;
        }

        private string DBFilePath
        {
            get;
            set;
        }

        /// <summary>
        /// Taken from the first line of the settings file, such as "J:", with no trailing
        /// backslash.
        /// </summary>
        private string VirtualDriveName
        {
            get;
            set;
        }

        /// <summary>
        /// Maps a top-level folder name on the virtual drive to the real folder that holds its
        /// files.
        /// </summary>
        private Dictionary<string, string> DicCacheCheckedClouds
        {
            get;
            set;
        }
        #endregion

        #region
        /// <summary>
        /// Clears the cache first, then parses the settings file line by line. Read or parse errors
        /// are caught, so a failed reload leaves the cache empty or partly filled.
        /// </summary>
        private void UpdateDicCloudsFromDbFile()
        {
            ClearDictionaryCache();
            try
            {
                string[] lines = File.ReadAllLines(DBFilePath, Encoding.UTF8);

                if ((lines != null) && (lines.Count() > 0))
                {
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string item = lines[i];
                        // A blank line ends the parse at once, so only the entries before it stay
                        // cached.
                        if (string.IsNullOrWhiteSpace(item))//时数据为空，加密数据库文件未正常写入
                        {
                            WriteLog("db 文件存在空的问题");
                            return;
                        }

                        // The first line is the drive name, even if it looks like an entry.
                        if (i == 0) //第一个是虚拟磁盘
                        {
                            VirtualDriveName = item;
                        }
                        else if (item.StartsWith(DB_KEY_NAME))
                        {
                            // Empty parts are dropped, so "Name=a;;;;Path=b;;Enabled=1" still
                            // gives three parts, while an extra or missing part skips the whole
                            // line.
                            string[] subItems = item.Split(new string[] { DB_LINE_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
                            if ((subItems.Length == 3) &&
                                subItems[0].StartsWith(DB_KEY_NAME) &&
                                subItems[1].StartsWith(DB_KEY_PATH) &&
                                subItems[2].StartsWith(DB_KEY_ENABLED))
                            {
                                string cloudName = subItems[0].Remove(0, DB_KEY_NAME.Length);
                                string realParentPath = subItems[1].Remove(0, DB_KEY_PATH.Length);
                                string enabled = subItems[2].Remove(0, DB_KEY_ENABLED.Length);

                                // Only entries whose Enabled value is exactly "1" are cached; "0",
                                // "true" or " 1" are ignored.
                                if (!string.IsNullOrWhiteSpace(cloudName) &&
                                    !string.IsNullOrWhiteSpace(realParentPath) &&
                                    !string.IsNullOrWhiteSpace(enabled) &&
                                    enabled == "1")
                                {
                                    AddToDictionaryCache(cloudName, realParentPath);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// When a name is repeated, the first entry read wins and later ones are ignored.
        /// </summary>
        private void AddToDictionaryCache(string cloudName, string realParentPath)
        {
            // A timeout of -1 waits without limit for the lock.
            locker.AcquireWriterLock(-1);
            if (!DicCacheCheckedClouds.ContainsKey(cloudName))
            {
                DicCacheCheckedClouds.Add(cloudName, realParentPath);
            }
            locker.ReleaseWriterLock();
        }

        private void ClearDictionaryCache()
        {
            locker.AcquireWriterLock(-1);
            DicCacheCheckedClouds.Clear();
            locker.ReleaseWriterLock();
        }

        /// <summary>
        /// For "J:\Docs\a.txt" the parts are "J:", "Docs" and "a.txt", so count is 3 and the root
        /// is "Docs". For "J:\" count is 1 and the root is null.
        /// </summary>
        private void GetRootFolderName(string fullPath, out string rootFolderName, out int count)
        {
            string[] paths = fullPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            count = paths.Length;
            if (count > 1)
            {
                rootFolderName = paths[1]; //paths[0]  J:   paths[1] 
                return;
            }
            rootFolderName = null;
        }

        /// <summary>
        /// realParentPath keeps its incoming value when the name is null or not cached, and callers
        /// pass null to detect that case.
        /// </summary>
        private void GetRealParentPath(string virRootFolderName, ref string realParentPath)
        {
            if (virRootFolderName != null)
            {
                locker.AcquireReaderLock(-1);
                if (DicCacheCheckedClouds.ContainsKey(virRootFolderName))
                {
                    realParentPath = DicCacheCheckedClouds[virRootFolderName];
                }
                locker.ReleaseReaderLock();
            }
        }
        #endregion

        #region 
        /// <summary>
        /// Runs on a thread-pool thread, and one save may raise several events, each of which
        /// reloads the whole file.
        /// </summary>
        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            UpdateDicCloudsFromDbFile();
        }

        void WriteLog(string logInfo)
        { }
        #endregion

        #region  Override the Explorer overlay handler methods.
        //  Explorer will use the priority, calling the lowest first, determining which overlay(s) to display.

        protected override int GetPriority()
        {
            return 2;
        }

        /// <summary>
        /// Any exception, for example from a path FileInfo rejects, returns false, so Explorer
        /// shows no overlay.
        /// </summary>
        protected override bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes)
        {
           
            try
            {

                WriteLog("触发" + path);

                string parentPath = System.IO.Path.GetDirectoryName(path);
                string fileName = Path.GetFileName(path);
                System.IO.FileInfo fi = new System.IO.FileInfo(path);
                FileAttributes systemHiddenAttributes =
                    FileAttributes.NotContentIndexed |
                    FileAttributes.Normal |
                    FileAttributes.Hidden |
                    FileAttributes.System;
                // The comparison is for exact equality, so it only matches files whose attributes
                // are exactly this combination.
                if (fi.Attributes == systemHiddenAttributes)
                {
                    return false;
                }
                if ((fi.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    return false;
                }
                if (fileName.StartsWith("."))
                {
                    return false;
                }
                // These checks need no lock, but the cached count read here can change during a
                // reload on the watcher thread.
                if (string.IsNullOrWhiteSpace(VirtualDriveName))
                {
                    return false;
                }
                if (DicCacheCheckedClouds?.Count <= 0)
                {
                    return false;
                }
                if (!File.Exists(DBFilePath))
                {
                    return false;
                }

                string driveName = null;
                try
                {
                    // For a drive-letter path, Name is the root such as "J:\", which is why a
                    // backslash is appended to VirtualDriveName below.
                    driveName = new DriveInfo(path).Name;
                }
                catch (Exception ex)
                {
                    WriteLog(ex.Message);
                }
                if (driveName != null && driveName == VirtualDriveName + "\\")
                {
                    string virRootName; int pathCount;
                    GetRootFolderName(path, out virRootName, out pathCount);
                    // A count below 2 means the path is the drive root itself.
                    if (pathCount < 2)//根目录不显示
                    {
                        return false;
                    }

                    string realParentPath = null;
                    GetRealParentPath(virRootName, ref realParentPath);

                    if (realParentPath != null)
                    {
                        // With drive "J:", root "Docs" mapped to "D:\enc\Docs", the path
                        // "J:\Docs\a.txt" becomes "D:\enc\Docs\a.txt".
                        string realFilePath = path.Replace(VirtualDriveName + "\\" + virRootName, realParentPath);

                        WriteLog("真文件路径：" + realFilePath);
                        // An encrypted copy is stored beside the real path with ".ist" appended,
                        // as in "D:\enc\Docs\a.txt.ist".
                        if (File.Exists(realFilePath + ".ist"))
                        {
                            WriteLog("成功Show" + path);
                            return true;
                        }
                        else //文件名称加密？
                        {
                            WriteLog("文件名加密？");
                            if (File.Exists(realFilePath))
                            {
                                WriteLog("真实文件存在 不show");
                                return false;
                            }
                            else
                            {
                                // With neither the ".ist" file nor the plain real file present,
                                // the file is still treated as encrypted.
                                return true;
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Called by Explorer for the icon; it is loaded from IconFilePath, and a missing file
        /// throws here.
        /// </summary>
        protected override Icon GetOverlayIcon()
        {
            return new Icon(IconFilePath);
        }
        #endregion
    }

   
}
