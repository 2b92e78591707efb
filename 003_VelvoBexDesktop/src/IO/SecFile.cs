/*
 * Opens one file on disk for the virtual drive and moves data through it, encrypting and
 * decrypting on the fly when the physical name carries the encryption extension. The constructor
 * opens the stream through GenerateFileStream; for encrypted files it also writes a new header or
 * reads the existing one. ReadFile, WriteFile and SetEndOfFile then branch on IsEncrypted and use
 * the header's plain length and the dongle's current encryption mode. Crypt copies the content
 * into a counterpart file with the extension added or removed, then rebinds this object to that
 * file. Two static registries, ListCache of open SecFile objects and streamUseCache of opened
 * streams, are filled on open and emptied by CloseFile, and Collect force-closes every registered
 * stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using VelvoBex.Core;
using VelvoBex.Core.Enitity;
using VelvoBex.Core.Encryption;
using VelvoBex.Core.Encryption.Header;
using VelvoBex.Core.Exceptions;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.Common;
using Alphaleonis.Win32.Filesystem;
using static VelvoBex.Desktop.Common.IOUtils;
using File = Alphaleonis.Win32.Filesystem.File;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;

namespace VelvoBex.Desktop.IO
{
    public sealed class SecFile : SecItem
    {
        /// <summary>
        /// Guards ListCache; streamUseCache is locked on itself instead.
        /// </summary>
        private static readonly object lockListObj = new object();
        private static readonly object lockStreamObj = new object();
        /// <summary>
        /// Holds each SecFile whose constructor finished without an exception, until CloseFile
        /// removes it.
        /// </summary>
        private static readonly List<SecFile> ListCache = new List<SecFile>();
        /// <summary>
        /// Every stream opened by GenerateFileStream is kept here so Collect can close it. The value
        /// is always 1 in the shown code.
        /// </summary>
        private static readonly Dictionary<FileStream, long> streamUseCache = new Dictionary<FileStream, long>();

        public FileAttributes Attributes { get; set; }
        public FileSystemRights Rights { get; set; }
        public FileShare Share { get; set; }
        /// <summary>
        /// 等待关闭，还是继续被重用打开。提供句柄逻辑延迟执行, 这个决定是否delay
        /// </summary>
        public bool CanBeClosed { get; set; }

        /// <summary>
        /// 是否已经关闭
        /// </summary>
        public bool IsClosed { get; set; }

        public string FileName { get; private set; }

        public FileStream Stream { get; set; }

        /// <summary>
        /// 代表stream的缓存长度
        /// </summary>
        public long CacheStreamLength { get; set; }

        /// <summary>
        /// Decided once from the extension of the path given at construction and cached in
        /// _encrypted. Only Crypt, which rebinds the object to its counterpart, re-evaluates it.
        /// </summary>
        public override bool IsEncrypted
        {
            get
            {
                if (!_encrypted.HasValue)
                {
                    _encrypted = FilenameHelper.HasIScryptorExtension(FullPath);
                }

                return _encrypted.Value;
            }
        }

        /// <summary>
        /// Whatever rights are passed, WriteData is added and, through it, ReadData too, so every
        /// SecFile is opened for reading and writing. The share argument is replaced by read, write
        /// and delete sharing.
        /// </summary>
        public SecFile(string path, FileMode mode, FileSystemRights rights, FileShare share,
            FileAttributes attributes, EvvoLinCore core)
            : base(path, mode, core)
        {
            this.Rights = rights;
            this.Share = FileShare.Read | FileShare.Write | FileShare.Delete;
            this.Attributes = attributes;
            Rights |= FileSystemRights.WriteData;
            if ((Rights & FileSystemRights.WriteData) ==
                                FileSystemRights.WriteData)
            {
                Rights |= FileSystemRights.ReadData;
            }

            try
            {
                if (this.IsEncrypted)
                {
                    // A new encrypted file gets a fresh header built from the dongle's current
                    // encryption mode and the volume's file-name encryption setting. That header
                    // is written to the stream straight after the stream is opened.
                    if (mode == FileMode.Create || mode == FileMode.CreateNew)
                    {
                        //先generate文件加密才可以写入,,用错了的header去写入,header加密会导致原来的空间就是加密的，然后取出来的也就是有界头的文件了
                        Header = HeaderManager.CreateHeader(new HeaderMetadata
                        {
                            ValueEncryptMode = DongleService.Current.EncModeCache,
                            ValueIsNameEncrypted = core.CoreSetting.VolumeSettings.IsEncFileName,
                            ValueFileExt = "****",
                            ValueSerialNum = "*************",
                            ValueSoftwareVersion = "*****",
                            ValueHardwareVersion = "*"
                        });

                        Stream = GenerateFileStream(FullPath, Mode, Rights, Share, Attributes);
                        HeaderManager.WriteHeader(Stream, new byte[16], Header);
                    }
                    else
                    {
                        // An existing encrypted file is opened and its header is read from the
                        // stream. ReadFile and WriteFile later compare the mode recorded in that
                        // header with the dongle's current mode.
                        Stream = GenerateFileStream(FullPath, Mode, Rights, Share, Attributes);

                        if ((Rights & FileSystemRights.ReadData) != FileSystemRights.ReadData && (rights & FileSystemRights.WriteData) != FileSystemRights.WriteData)
                        {
                            return;
                        }

                        Header = HeaderManager.GetHeader(FullPath, Stream);
                    }
                }
                else
                {
                    Stream = GenerateFileStream(FullPath, Mode, Rights, Share, Attributes);
                }



                // Only reached when opening succeeded. On an exception the error is logged and
                // passed on, so no half-opened file is handed out.
                lock (lockListObj)
                {
                    ListCache.Add(this);
                }
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error("生成错误stream", ex);
                throw;
            }
        }

        /// <summary>
        /// Opens the stream with read-write access, through the reparse point helper when the
        /// attributes mark a reparse point. If that fails with an IOException whose Win32 code is
        /// 1920, the open is retried through the reparse point helper. Any other IOException, or an
        /// UnauthorizedAccessException, falls back to a read-only stream with the same mode. Other
        /// exceptions propagate. The stream is registered in streamUseCache before it is returned.
        /// </summary>
        public static FileStream GenerateFileStream(string fullPath, FileMode mode, FileSystemRights rights, FileShare share, FileAttributes attributes)
        {
            var fileAccess = ConvertFileAccessFromRight(rights);

            FileStream stream = null;
            try
            {
                if (FileSystemUtils.IsReparsePoint(attributes))
                {
                    stream = FileSystemUtils.OpenOrCreateReparsePointTask(fullPath, mode, FileAccess.ReadWrite, share);
                }
                else
                {
                    stream = FileSystemUtils.OpenOrCreateFileStream(fullPath, mode, FileAccess.ReadWrite, share);
                }
            }
            catch (IOException ioException)
            {
                if (NativeMethods.GetCodeFromHResult(ioException.HResult) == 1920u)
                {
                    stream = FileSystemUtils.OpenOrCreateReparsePointTask(fullPath, mode, FileAccess.ReadWrite, share);
                }
                else
                {
                    stream = FileSystemUtils.OpenOrCreateFileStream(fullPath, mode, FileAccess.Read, share);
                }
            }
            catch (UnauthorizedAccessException)
            {
                stream = FileSystemUtils.OpenOrCreateFileStream(fullPath, mode, FileAccess.Read, share);
                LogOutHelper.ClientLog.Info("UnauthorizedAccessException OPEN: ");
            }
            catch (Exception e)
            {
                throw e;
            }

            // For newly created files the requested attributes are applied afterwards. A failure
            // there is only logged, so the file still opens.
            if (mode == FileMode.CreateNew || mode == FileMode.Create)
            {
                try
                {
                    File.SetAttributes(fullPath, attributes);
                }
                catch (Exception e)
                {
                    LogOutHelper.ClientLog.Warn("Open file to SetAttributes fail", e);
                }

            }

            lock (streamUseCache)
            {
                streamUseCache.Add(stream, 1);
            }
            return stream;
        }

        /// <summary>
        /// Copies this file's content to newPath, encrypting or decrypting it, then deletes this
        /// file and rebinds this object to the new one. Passing both force flags throws. Otherwise
        /// the direction follows the names: a plain source gets the encryption extension added to
        /// newPath, and an encrypted source gets it removed. The new SecFile, created with
        /// FileMode.Create, is then encrypted or plain according to that final name.
        /// </summary>
        public void Crypt(string newPath, bool forceEncrypt, bool forceDecrypt, SecFile newFile = null,
            IProgress<ByteProgress> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (forceDecrypt & forceEncrypt)
            {
                throw new InvalidOperationException("只能一个为true");
            }
            forceEncrypt = !IsEncrypted & forceEncrypt;
            forceDecrypt = IsEncrypted & forceDecrypt;

            // The entry info is read before copying, so the source's times and attributes can be
            // put on the new file at the end.
            var fi = File.GetFileSystemEntryInfo(FullPath);
            var buffer = new byte[4 * 1024 * 1024];
            bool needCloseNewFile = false;
            bool needReloadNewStream = false;

            #region 简易加解密逻辑
            if (!IsEncrypted && !FilenameHelper.HasIScryptorExtension(newPath))
            {
                newPath = FilenameHelper.AddIScryptorExtension(newPath);
            }
            else if (IsEncrypted && FilenameHelper.HasIScryptorExtension(newPath))
            {
                newPath = FilenameHelper.RemoveIScryptorExtensionIfRequired(newPath);
            }
            #endregion

            // A newFile passed in by the caller stays open afterwards; one created here is closed
            // in the finally block.
            if (newFile == null)
            {
                newFile = new SecFile(newPath, FileMode.Create,
                    FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
                    FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                    FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions,
                    FileShare.Read | FileShare.Write | FileShare.Delete, Attributes, Core);
                needCloseNewFile = true;
            }

            try
            {
                ByteProgress byteProgress = null;
                if (progress != null)
                {
                    var totalLength = Stream.Length;
                    byteProgress = new ByteProgress
                    {
                        Total = totalLength,
                    };
                    progress.Report(byteProgress.Clone());
                }


                // Reads 4 MiB chunks through ReadFile, which decrypts an encrypted source, and
                // writes them through WriteFile, which encrypts an encrypted target. Before each
                // write, SetEndOfFile extends the target so its length and its header's plain
                // length cover the chunk. A 10 MiB source takes three passes, at offsets 0, 4 MiB
                // and 8 MiB with 4, 4 and 2 MiB. The fourth ReadFile returns 0 and ends the loop.
                // Cancellation is checked after each chunk.
                long offset = 0;
                int bytesRead;
                while ((bytesRead = ReadFile(buffer, offset, buffer.Length)) > 0)
                {
                    newFile.SetEndOfFile(offset + bytesRead);
                    newFile.WriteFile(buffer, offset, bytesRead, progress, byteProgress);
                    offset += bytesRead;

                    if (progress != null)
                    { byteProgress.Current = offset; progress.Report(byteProgress.Clone()); }
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // Set file attributes
                newFile.SetFileAttributes(fi.CreationTimeUtc, fi.LastAccessTimeUtc, fi.LastWriteTimeUtc, fi.Attributes);

                // The source stream is closed and its file deleted only after the full copy.
                // FullPath then points to the new file, and _encrypted is cleared so IsEncrypted
                // is recomputed from the new extension.
                Stream.Close();
                Stream = null;
                File.Delete(FullPath);
                FullPath = newFile.FullPath;
                _encrypted = null;
                Header = newFile.Header;
                needReloadNewStream = true;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (needCloseNewFile)
                {
                    newFile.CloseFile(false);
                }

                // Reopens this object's stream at the new path, but only when the copy and the
                // rebinding completed.
                if (needReloadNewStream)
                {
                    Stream = GenerateFileStream(FullPath, Mode, Rights, Share, Attributes);
                }
            }
        }

        /// <summary>
        /// For an encrypted item the given name is turned into its on-disk form: it is encoded when
        /// the volume encrypts file names, then given the encryption extension. A plain item
        /// returns the name unchanged.
        /// </summary>
        public override string GetPhysicalFilename(string filename, bool forceEncryption = false)
        {
            if (!IsEncrypted)
                return filename;

            if (Core.CoreSetting.VolumeSettings.IsEncFileName)
            {
                filename = EncryptionService.EncodeName(filename);
            }

            return FilenameHelper.AddIScryptorExtension(filename);
        }

        /// <summary>
        /// The name is computed once and cached in VirtualFilename. The extension is removed, and
        /// if the remainder decodes as an encrypted name, the decoded name is used. If decoding
        /// throws, a warning is logged and the extension-stripped name is cached as it is.
        /// </summary>
        public override string GetVirtualFilename()
        {
            if (!IsEncrypted)
            {
                return Filename;
            }
            if (VirtualFilename == null)
            {
                VirtualFilename = FilenameHelper.RemoveIScryptorExtensionIfRequired(Filename);
                try
                {
                    string originalName;
                    if (EncryptionService.IsEncryptedString(VirtualFilename, out originalName))
                    {
                        VirtualFilename = originalName;
                    }
                }
                catch (Exception e)//一般会遇到没有密钥的情况，返回也是没有加密的name
                {
                    LogOutHelper.ClientLog.Warn("GetVirtualFilename Secfile", e);
                }
            }

            return VirtualFilename;
        }

        /// <summary>
        /// When a plain file moves into another directory whose parent is an encrypted location,
        /// the move goes through Crypt, so the file is encrypted on the way. Otherwise the stream
        /// is closed, any file already at newPath is deleted, the file is moved, and the stream is
        /// reopened at the new path with FileMode.Open.
        /// </summary>
        public override void RenameOrMove(string newPath)
        {
            if (Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(FullPath) != Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(newPath)
                && !IsEncrypted && EncryptionService.IsEncryptedParent(newPath))
            {
                Crypt(newPath, true, false);
                return;
            }
            PathUtil.Exists(newPath);

            Stream.Close();
            Stream = null;
            var fi = new FileInfo(FullPath);
            var newFileInfo = new FileInfo(newPath);
            if (newFileInfo.Exists)
            {
                newFileInfo.Delete();
            }
            fi.MoveTo(newPath);
            this.FullPath = newPath;
            Stream = GenerateFileStream(FullPath, FileMode.Open, Rights, Share, Attributes);
        }

        /// <summary>
        /// 设置当前文件的文件长度 设置长度，加密的会设置文件存储长度，和保存长度,header的长度改变了
        /// </summary>
        public void SetEndOfFile(long length)
        {
            // A plain file's stream is cut or extended to exactly length. For an encrypted file,
            // the plain length is stored in the header first. The physical length then becomes
            // length rounded by Round2XtsSectorSize, plus HEADER_LENGTH.
            if (!IsEncrypted)
            {
                Stream.Position = length;
                Stream.SetLength(length);
                Stream.Flush();
            }
            else
            {
                //header 也一个头是真实长度
                Header?.SetFileLength(Stream, length, true);
                //计算真实文件大小，在加上个header的大小
                length = EncryptionService.Round2XtsSectorSize(length);
                length += HeaderManager.HEADER_LENGTH;//主要是为了保存xts模式的持久化的数据
                Stream.Position = length;
                Stream.SetLength(length);
                Stream.Flush();
            }
            Stream.Flush();
        }

        /// <summary>
        /// Returns how many bytes were placed in buffer, starting at index 0, read from file
        /// position offset. A return of 0 means offset is at or past the end.
        /// </summary>
        public int ReadFile(byte[] buffer, long offset, int bytesToRead)
        {
            if (!IsEncrypted)
            {
                Stream.Seek(offset, SeekOrigin.Begin);
                bytesToRead = Stream.Read(buffer, 0, bytesToRead);
                Stream.Flush();
                return bytesToRead;
            }

            else
            {
                var header = this.Header;
                var valueEncryptMode = header?.MetadataParameters?.ValueEncryptMode;
                // An encrypted file whose header records a different encryption mode from the
                // dongle's current one is refused with DongleEncModeException. A header without a
                // recorded mode passes this check.
                if ((valueEncryptMode != null) && (valueEncryptMode != DongleService.Current.EncModeCache))
                {
                    throw new DongleEncModeException(Filename, valueEncryptMode, DongleService.Current.EncModeCache);
                }

                // Reads stop at the plain length kept in the header, so a read past the end
                // returns fewer bytes, and 0 at the end.
                bytesToRead = (int)Math.Max(0, Math.Min(bytesToRead, header.GetFileLength(Stream) - offset));
                // With a plain length of 100, an offset of 90 and 50 bytes asked, only 10 bytes
                // are decrypted into buffer. At offset 100 the count is 0, which ends the copy
                // loop in Crypt.
                EncryptionService.ReadAndDecrypt(
                    offset, bytesToRead,
                    buffer, Stream);

                Stream.Flush();

                return bytesToRead;
            }
        }

        /// <summary>
        /// Writes bytesToWrite bytes from the start of input at file position offset. A plain write
        /// returns how far the stream position actually moved. An encrypted write returns
        /// bytesToWrite once EncryptAndWrite reports success, and throws
        /// DongleUSBEncryptionException when it reports failure. Each write is flushed before the
        /// method returns.
        /// </summary>
        public int WriteFile(byte[] input, long offset, int bytesToWrite)
        {
            if (!IsEncrypted)
            {
                if (Stream.SafeFileHandle.IsInvalid)
                    throw new IOException("Could not open file stream.", new System.ComponentModel.Win32Exception());

                Stream.Seek(offset, SeekOrigin.Begin);
                var writeBefore = Stream.Position;
                Stream.Write(input, 0, bytesToWrite);
                var res = (int)(Stream.Position - writeBefore);

                Stream.Flush();

                return res;
            }
            else
            {
                var header = this.Header;
                var valueEncryptMode = header?.MetadataParameters?.ValueEncryptMode;
                if ((valueEncryptMode != null) && (valueEncryptMode != DongleService.Current.EncModeCache))
                {
                    throw new DongleEncModeException(Filename, valueEncryptMode, DongleService.Current.EncModeCache);
                }

                if (!EncryptionService.EncryptAndWrite(
                    offset, bytesToWrite,
                    input, Stream, null, null))
                {
                    throw new DongleUSBEncryptionException();
                }
                Stream.Flush();
                return bytesToWrite;
            }
        }

        /// <summary>
        /// Works like the other overload, except that for encrypted files the progress sink and its
        /// ByteProgress are passed to EncryptAndWrite; plain writes report no progress.
        /// </summary>
        public int WriteFile(byte[] input, long offset, int bytesToWrite, IProgress<ByteProgress> progress, ByteProgress byteProgress)
        {
            if (!IsEncrypted)
            {
                if (Stream.SafeFileHandle.IsInvalid)
                    throw new IOException("Could not open file stream.", new System.ComponentModel.Win32Exception());

                Stream.Seek(offset, SeekOrigin.Begin);
                var writeBefore = Stream.Position;
                Stream.Write(input, 0, bytesToWrite);
                var res = (int)(Stream.Position - writeBefore);

                Stream.Flush();

                return res;
            }
            else
            {
                var header = this.Header;
                var valueEncryptMode = header?.MetadataParameters?.ValueEncryptMode;
                if ((valueEncryptMode != null) && (valueEncryptMode != DongleService.Current.EncModeCache))
                {
                    throw new DongleEncModeException(Filename, valueEncryptMode, DongleService.Current.EncModeCache);
                }

                if (!EncryptionService.EncryptAndWrite(
                    offset, bytesToWrite,
                    input, Stream, progress, byteProgress))
                {
                    throw new DongleUSBEncryptionException();
                }
                Stream.Flush();
                return bytesToWrite;
            }
        }

        public void FlushFile()
        {
            Stream.Flush();
        }

        /// <summary>
        /// Does nothing when the file no longer exists. Attributes are applied only when the value
        /// is non-zero. Each time stamp is applied only when it differs from DateTime.MinValue and
        /// this object holds WriteAttributes, and the times are set as UTC values.
        /// </summary>
        public override void SetFileAttributes(DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime, FileAttributes attributes)
        {
            if (!File.Exists(FullPath))
                return;

            if ((int)attributes > 0)
                File.SetAttributes(FullPath, attributes);

            if ((Rights & FileSystemRights.WriteAttributes) == FileSystemRights.WriteAttributes)
            {
                if (creationTime != DateTime.MinValue)
                    File.SetCreationTimeUtc(FullPath, creationTime);

                if (lastAccessTime != DateTime.MinValue)
                    File.SetLastAccessTimeUtc(FullPath, lastAccessTime);

                if (lastWriteTime != DateTime.MinValue)
                    File.SetLastWriteTimeUtc(FullPath, lastWriteTime);
            }
        }

        /// <summary>
        /// With delay true, the stream stays open and the object stays registered; a null Stream
        /// also returns at once. Otherwise a writable stream is flushed and then closed. The stream
        /// is removed from streamUseCache, and this object is removed from ListCache. IsClosed is
        /// set, but Stream still refers to the closed stream.
        /// </summary>
        public void CloseFile(bool delay = false)
        {
            if (delay)
            {
                return;
            }

            if (Stream == null)
            {
                return;
            }
            if (Stream.CanWrite)
            {
                Stream.Flush();
            }

            Stream.Close();
            IsClosed = true;
            try
            {
                lock (streamUseCache)
                {
                    if (streamUseCache.ContainsKey(Stream))
                    {
                        streamUseCache.Remove(Stream);
                    }
                }
                lock (lockListObj)
                {
                    ListCache.Remove(this);
                }
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// 实现关闭
        /// </summary>
        public override void Dispose()
        {
            CloseFile(false);
        }

        /// <summary>
        /// 强制关闭所有的流, 当受到a service stop message 时满足不满足close条件，都执行
        /// </summary>
        public static void Collect()
        {
            // Closes every registered stream, whichever SecFile owns it, ignoring errors from each
            // close, and then empties the registry. ListCache and the Stream property of each
            // SecFile are left unchanged.
            lock (streamUseCache)
            {
                foreach (var keyValuePair in streamUseCache)
                {
                    try
                    {
                        keyValuePair.Key?.Close();
                    }
                    catch (Exception)
                    {// ignored
                    }
                }
                streamUseCache.Clear();
            }
        }
    }

    /// <summary>
    /// 用于操作禁止重用的DelayInvoker
    /// </summary>
    public class SecFileDelayedCloseHandler
    {

    }
}
