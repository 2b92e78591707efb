/*
 * Serves named streams of files on the virtual volume by mapping each stream path, such as
 * "\a.txt:meta", to the same stream on the host file that GetPath resolves. The overridden
 * operations hand paths that aren't named streams to VirtualFileOperations. Create and open wrap
 * the host stream in a NamedStreamContext whose Counter counts the opens sharing one handle. Close
 * decrements that Counter and, at zero, closes the stream and frees the GCHandle. Read, write and
 * set-size use the context's stream when there is one, else a temporary stream from ReadNameStream
 * that they close afterwards. EnumerateNamedStreams walks the host file's streams with BackupRead
 * and BackupSeek, one stream per call, and keeps the backup state in an AlternateDataStreamContext
 * between calls.
 */
using Alphaleonis.Win32.Filesystem;
using callback.CBFSConnect;
using VelvoBex.Core;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.Common;
using VelvoBex.Desktop.FileSystem.Context;
using VelvoBex.Desktop.FileSystem.Delegate;
using VelvoBex.Desktop.IO;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using File = Alphaleonis.Win32.Filesystem.File;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using IN_FileMode = System.IO.FileMode;
using IN_FileAccess = System.IO.FileAccess;
using IN_FileShare = System.IO.FileShare;
using VelvoBex.Core.Utils.IO;
using static VelvoBex.Core.Utils.NativeMethods;

namespace VelvoBex.Desktop.FileSystem.Operations
{
    /// <summary>
    /// Only the overrides check IsNamedStream; EnumerateNamedStreams and
    /// CloseNamedStreamsEnumeration are plain public methods rather than overrides.
    /// </summary>
    public class NamedStreamFileOperations : VirtualFileOperations
    {
        public NamedStreamFileOperations(Volume volume, EvvoLinCore core, IFileSystemDelegate systemDelegate) : base(volume, core, systemDelegate) { }

        #region File
        public override void DoCreateFile(Cbfs sender, string fileName, FileSystemRights desiredAccess, FileAttributes attributes,
            FileShare shareMode, CbfsCreateFileEventArgs args)
        {
            if (!IsNamedStream(fileName))
            {
                base.DoCreateFile(sender, fileName, desiredAccess, attributes, shareMode, args);
                return;
            }
            try
            {
                // If CBFS already holds a context for this file, it is reused and only its Counter
                // grows, so one host handle serves several opens.
                var context = (NamedStreamContext)CbfsContext.GetContextFromIntPtr(args.FileContext);
                if (context == null)
                {
                    var path = ConvertPath(fileName);
                    // IN_FileMode.Create truncates an existing stream to zero length or makes a
                    // new one; OpenOrCreateFileStream can return null, leaving the context's
                    // Stream null.
                    context = new NamedStreamContext(OpenOrCreateFileStream(path, IN_FileMode.Create));
                }
                // Each create or open adds one and DoCloseFile subtracts one, releasing the stream
                // at zero, so the two must pair.
                context.Counter++;

                // Only a new context is stored, and the handle that GetIntPtr gives stays in
                // FileContext until DoCloseFile frees it.
                if (args.FileContext == IntPtr.Zero)
                    args.FileContext = context.GetIntPtr();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public override void DoOpenFile(Cbfs sender, string fileName, FileSystemRights desiredAccess, FileAttributes attributes,
            FileShare shareMode, CbfsOpenFileEventArgs args)
        {
            if (!IsNamedStream(fileName))
            {
                base.DoOpenFile(sender, fileName, desiredAccess, attributes, shareMode, args);
                return;
            }
            try
            {
                var context = (NamedStreamContext)CbfsContext.GetContextFromIntPtr(args.FileContext);
                if (context == null)
                {
                    var path = ConvertPath(fileName);
                    // Unlike DoCreateFile, Open mode fails when the stream doesn't exist on the
                    // host file yet.
                    context = new NamedStreamContext(OpenOrCreateFileStream(path, IN_FileMode.Open));
                }
                context.Counter++;

                if (args.FileContext == IntPtr.Zero)
                    args.FileContext = context.GetIntPtr();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public override void DoCleanupFile(Cbfs sender, CbfsCleanupFileEventArgs args)
        {
            // Named streams get no cleanup work; their handle lives on until DoCloseFile.
            if (!IsNamedStream(args.FileName))
                base.DoCleanupFile(sender, args);
        }

        public override void DoCloseFile(Cbfs sender, CbfsCloseFileEventArgs args)
        {
            if (!IsNamedStream(args.FileName))
            {
                base.DoCloseFile(sender, args);
                return;
            }

            try
            {
                var context = (NamedStreamContext)CbfsContext.GetContextFromIntPtr(args.FileContext);
                // Trace: two opens leave Counter at 2; the first close makes it 1 and keeps the
                // stream, the second makes it 0 and closes it.
                context.Counter--;
                if (context.Counter == 0)
                {
                    if (context.Stream != null)
                    {
                        context.Stream.Close();
                    }
                    // Frees the GCHandle that DoCreateFile or DoOpenFile stored in FileContext;
                    // the pointer must not be used after this.
                    GCHandle.FromIntPtr(args.FileContext).Free();
                }
            }
            catch (Exception)
            {
                throw;
            }

        }

        public override void DoGetFileInfo(Cbfs sender, CbfsGetFileInfoEventArgs args, ref bool? isEncrypted, ref OnDemandState? onDemandState)
        {
            string filePath =  args.FileName;
            if (!IsNamedStream(filePath))
            {
                base.DoGetFileInfo(sender, args, ref isEncrypted, ref onDemandState);
                return;
            }
            // Set first so that a host file without the stream returns with the file reported
            // absent.
            args.FileExists = false;

            string realFilePath = GetRealPath(filePath);
            var streamName = PathUtil.GetNamedStreamName(filePath);

            var fileInfo = new FileInfo(realFilePath);

            // Lists the host file's streams and matches by exact, case-sensitive name; no match
            // leaves FileExists false.
            var streams = File.EnumerateAlternateDataStreams(realFilePath).ToList();

            var streamInfo = streams.FirstOrDefault(o => o.StreamName == streamName);
            if (streamInfo == null)
                return;
            args.FileExists = true;
            args.FileId = 0;
            args.HardLinkCount = 1;
            args.CreationTime = DateTime.Now;
            args.LastAccessTime = DateTime.Now;
            args.LastWriteTime = DateTime.Now;
            // Both sizes come from the host stream's size.
            args.AllocationSize = streamInfo.Size;
            args.Size = streamInfo.Size;
            // RealFileName is a backslash followed by the StreamName that matched.
            args.RealFileName = "\\"+streamInfo.StreamName;
        }


        public override void DoCanFileBeDeleted(Cbfs sender, CbfsCanFileBeDeletedEventArgs args)
        {
            if (!IsNamedStream(args.FileName))
            {
                base.DoCanFileBeDeleted(sender, args);
                return;
            }
            // Deleting a named stream is allowed without checks; DoDeleteFile then removes it from
            // the host file.
            args.CanBeDeleted = true;
        }

        public override void DoDeleteFile(Cbfs sender, CbfsDeleteFileEventArgs args)
        {
            if (!IsNamedStream(args.FileName))
            {
                base.DoDeleteFile(sender, args);
                return;
            }
            try
            {
                var path = ConvertPath(args.FileName);
                // Deleting a "host:stream" path removes only that stream, and the host file stays.
                File.Delete(path);
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region Read/Write
        public override void DoReadFile(Cbfs sender, CbfsReadFileEventArgs args)
        {
            if (!IsNamedStream(args.FileName))
            {
                base.DoReadFile(sender, args);
                return;
            }
            FileStream stream = null;
            bool isNew = false;
            try
            {
                // Requests above int.MaxValue are capped, because the buffer offsets below are
                // ints.
                int bytesToRead = int.MaxValue;
                if (args.BytesToRead <= int.MaxValue)
                    bytesToRead = (int)args.BytesToRead;

                // Uses the context's open stream when there is one; otherwise isNew is true and
                // the finally block closes the temporary stream.
                stream = ReadNameStream(args.FileContext, args.FileName, out isNew);
                stream.Seek(args.Position, SeekOrigin.Begin);
                // The chunk holds at most BUFFER_SIZE bytes, so a large read is copied in pieces;
                // with a chunk size of 4096, a 10000-byte read takes 4096, 4096 and 1808.
                byte[] buffer = new byte[Math.Min(BUFFER_SIZE, bytesToRead)];
                int index = 0;
                while (bytesToRead > 0)
                {
                    int bufferSize = stream.Read(buffer, 0, Math.Min(bytesToRead, buffer.Length));
                    // A read of 0 means the end of the stream, so BytesRead can come back below
                    // BytesToRead.
                    if (bufferSize <= 0)
                        break;
                    // index is the offset into the CBFS buffer and is advanced after each chunk.
                    Marshal.Copy(buffer, 0, new IntPtr(args.Buffer.ToInt64() + index), bufferSize);
                    bytesToRead -= bufferSize;
                    index += bufferSize;
                }
                args.BytesRead = index;
            }
            catch (Exception ex)
            {
                // Errors become a result code for CBFS instead of propagating, unlike DoWriteFile,
                // which rethrows.
                args.ResultCode = CBFSUtils.ExceptionToErrorCode(ex);
            }
            finally
            {
                if (isNew && stream != null)
                    stream.Close();
            }
        }

        public override void DoWriteFile(Cbfs sender, CbfsWriteFileEventArgs args)
        {
            if (!IsNamedStream(args.FileName))
            {
                base.DoWriteFile(sender, args);
                return;
            }
            FileStream stream = null;
            bool isNew = false;
            try
            {
                stream = ReadNameStream(args.FileContext, args.FileName, out isNew);
                // An invalid handle is reported with the last Win32 error, and nothing is written.
                if (stream.SafeFileHandle.IsInvalid)
                {
                    args.ResultCode = Marshal.GetLastWin32Error();
                    return;
                }

                int bytesToWrite = int.MaxValue;
                if (args.BytesToWrite <= int.MaxValue)
                    bytesToWrite = (int)args.BytesToWrite;

                stream.Seek(args.Position, SeekOrigin.Begin);

                // The start position is kept so that BytesWritten is the distance the stream
                // moved.
                long currentPosition = args.Position;

                byte[] buffer = new byte[Math.Min(BUFFER_SIZE, bytesToWrite)];
                int index = 0;
                while (bytesToWrite > 0)
                {
                    int bufferSize = Math.Min(bytesToWrite, buffer.Length);
                    // Copies from the CBFS buffer into the managed chunk, the reverse direction of
                    // DoReadFile.
                    Marshal.Copy(new IntPtr(args.Buffer.ToInt64() + index), buffer, 0, bufferSize);
                    stream.Write(buffer, 0, bufferSize);
                    bytesToWrite -= bufferSize;
                    index += bufferSize;
                }
                // Trace: Position 100 and 300 bytes written leave the stream at 400, so
                // BytesWritten is 300.
                args.BytesWritten = (int)(stream.Position - currentPosition);

                // Flushes after each write so the host stream holds the data while the handle
                // stays open.
                stream.Flush();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (isNew && stream != null)
                    stream.Close();
            }
        }
        #endregion

        #region FileStream ReadWrite Operations

        public override void DoFlushFile(Cbfs sender, CbfsFlushFileEventArgs args)
        {
            if (!IsNamedStream(args.FileName))
            {
                base.DoFlushFile(sender, args);
                return;
            }
            try
            {
                var context = (NamedStreamContext)CbfsContext.GetContextFromIntPtr(args.FileContext);
                // A missing context means no handle is open, so there is nothing to flush.
                if (context != null)
                    context.Stream.Flush();
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        public override void DoSetEndOfFile(Cbfs sender, CbfsSetFileSizeEventArgs args)
        {
            if (!IsNamedStream(args.FileName))
            {
                base.DoSetEndOfFile(sender, args);
                return;
            }
            FileStream stream = null;
            bool isNew = false;
            try
            {
                stream = ReadNameStream(args.FileContext, args.FileName, out isNew);
                // SetLength truncates or extends the host stream to args.Size.
                stream.SetLength(args.Size);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (isNew && stream != null)
                    stream.Close();
            }
        }

        public override void DoSetFileAttributes(Cbfs sender, CbfsSetFileAttributesEventArgs args)
        {
            if (!IsNamedStream(args.FileName))
            {
                base.DoSetFileAttributes(sender, args);
                return;
            }
            FileStream stream = null;
            bool isNew = false;
            try
            {
                stream = ReadNameStream(args.FileContext, args.FileName, out isNew);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (isNew && stream != null)
                    stream.Close();
            }
        }


        #endregion

        public void EnumerateNamedStreams(Cbfs sender, CbfsEnumerateNamedStreamsEventArgs args)
        {
            // For the name "//" no stream is reported and no context is made.
            if (args.FileName == "//")
            {
                args.NamedStreamFound = false;
                return;
            }
            // Scratch buffer for stream headers and names; a name longer than 1024 bytes is cut to
            // fit, and the buffer is freed in the finally block.
            IntPtr winStreamBufferPointer = Marshal.AllocHGlobal(1024);
            AlternateDataStreamContext context = null;
            IntPtr ptrToContext = IntPtr.Zero;
            uint discard = 0;

            try
            {
                // The first call of an enumeration has no context and opens the host file; later
                // calls get the context back from EnumerationContext.
                context = (AlternateDataStreamContext)CbfsContext.GetContextFromIntPtr(args.EnumerationContext);
                if (context == null)
                {
                    // FILE_FLAG_BACKUP_SEMANTICS
                    var fileHandle = NativeMethods.CreateFile(GetPath(args.FileName),
                        IN_FileAccess.Read, IN_FileShare.None, IntPtr.Zero, IN_FileMode.Open, 0x02000000u, IntPtr.Zero);
                    context = new AlternateDataStreamContext(fileHandle);
                    args.EnumerationContext = context.GetIntPtr();
                }
                // The backup state of the previous call is carried on, so each call reports the
                // next stream.
                ptrToContext = context.Context;
                args.NamedStreamFound = false;
                bool enumerationOccurred = false;
                // Reads each backup stream's header and skips its data until an alternate data
                // stream turns up, or until BackupRead or BackupSeek fails at the end.
                while (!args.NamedStreamFound)
                {
                    // Reads only the Win32StreamID header; the stream's name and data follow it in
                    // the backup data.
                    if (!NativeMethods.BackupRead(context.hFile, winStreamBufferPointer,
                        (uint)Marshal.SizeOf(typeof(Win32StreamID)), ref discard, false, true, ref ptrToContext))
                        break;

                    enumerationOccurred = true;

                    Win32StreamID winStreamId = (Win32StreamID)Marshal.PtrToStructure(
                        winStreamBufferPointer, typeof(Win32StreamID));


                    if (winStreamId.dwStreamId == StreamType.AlternateData)
                    {
                        args.NamedStreamFound = true;
                        args.StreamSize = winStreamId.Size;
                        args.StreamAllocationSize = winStreamId.Size;
                        // Reads the stream name into the scratch buffer; discard receives the byte
                        // count, which is halved to count UTF-16 characters, so 10 bytes give 5
                        // characters.
                        NativeMethods.BackupRead(context.hFile, winStreamBufferPointer, (uint)Math.Min(1024, winStreamId.dwStreamNameSize), ref discard, false, true, ref ptrToContext);
                        args.StreamName = Marshal.PtrToStringUni(winStreamBufferPointer, (int)discard / 2);
                    }

                    uint lowSeek = 0; uint highSeek = 0;
                    // Skips the stream's data with its 64-bit size split into low and high 32-bit
                    // halves, so the next BackupRead lands on the next header.
                    if (!NativeMethods.BackupSeek(context.hFile, (uint)(winStreamId.Size & 0xffffffff),
                        (uint)(winStreamId.Size >> 32), ref lowSeek, ref highSeek, ref ptrToContext))
                        break;
                }
                if (enumerationOccurred && !args.NamedStreamFound)
                {
                    // Once no stream is left, calling BackupRead with abort set to true releases
                    // the state that BackupRead kept between calls.
                    NativeMethods.BackupRead(context.hFile, IntPtr.Zero, 0, ref discard, true, false, ref ptrToContext);
                }

            }
            finally
            {
                Marshal.FreeHGlobal(winStreamBufferPointer);
                // When no stream was found the enumeration is over: the handle is closed, the
                // GCHandle is freed and the context is zeroed, leaving
                // CloseNamedStreamsEnumeration nothing to free.
                if (!args.NamedStreamFound)
                {
                    context.hFile.Close();
                    GCHandle.FromIntPtr(args.EnumerationContext).Free();
                    args.EnumerationContext = IntPtr.Zero;
                }
                else
                {
                    // Saves the advanced backup state so the next call starts after this stream.
                    context.Context = ptrToContext;
                }
            }
        }

        public void CloseNamedStreamsEnumeration(Cbfs sender, CbfsCloseNamedStreamsEnumerationEventArgs args)
        {
            // A zero context means EnumerateNamedStreams already released everything when it
            // reached the end.
            if (args.EnumerationContext != IntPtr.Zero)
            {
                var context = (AlternateDataStreamContext)CbfsContext.GetContextFromIntPtr(args.EnumerationContext);
                if (context != null)
                {
                    context.hFile.Close();
                    GCHandle.FromIntPtr(args.EnumerationContext).Free();
                }
            }
        }

        #region name stream operation

        private bool IsNamedStream(string path)
        {
            // The root path "\" is never treated as a named stream, whatever PathUtil reports.
            return path != @"\" && PathUtil.IsNamedStreamName(path);
        }

        private string ConvertPath(string namestreamFileName)
        {
            // Splits on ':'. For example, "\a.txt:meta" gives "\a.txt", mapped through GetPath,
            // with ":meta" appended, the host file's named stream. Any third part, such as a
            // stream type, is ignored.
            var parts = namestreamFileName.Split(':');
            return GetPath(parts[0]) + ":" + parts[1];
        }

        private string GetRealPath(string namestreamPath)
        {
            var parts = namestreamPath.Split(':');
            // Drops the stream part and maps the host file, so "\a.txt:meta" gives
            // GetPath("\a.txt").
            return GetPath(parts[0]);
        }


        /// <summary>
        /// Opens with read-write access and shares read, write and delete, so other opens of the
        /// same stream aren't blocked.
        /// </summary>
        private FileStream OpenOrCreateFileStream(string path, IN_FileMode fileMode)
        {
            try
            {
                return File.Open(path, fileMode, IN_FileAccess.ReadWrite, IN_FileShare.Read | IN_FileShare.Write |
                                                                                  IN_FileShare.Delete);
            }
            catch (COMException e)
            {
                // Only a COM error whose low 16 bits equal 1920 is absorbed, and then the result
                // is null; any other error is rethrown.
                if ((e.HResult & 0x0000FFFF) != 1920) { throw e; }
            }
            return null;
        }

        /// <summary>
        /// Returns the context's open stream with isNew false, or a stream opened only for this
        /// call with isNew true, which the caller must close. It can be null when
        /// OpenOrCreateFileStream absorbed an error.
        /// </summary>
        private FileStream ReadNameStream(IntPtr contextPtr, string filename, out bool isNew)
        {
            isNew = false;
            var context = (NamedStreamContext)CbfsContext.GetContextFromIntPtr(contextPtr);
            if (context?.Stream != null)
                return context.Stream;

            var path = ConvertPath(filename);
            var s = OpenOrCreateFileStream(path, IN_FileMode.Open);

            isNew = true;
            return s;
        }

        #endregion
    }
}
