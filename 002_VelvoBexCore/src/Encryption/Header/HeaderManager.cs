/*
 * Builds, writes and parses the fixed 4096-byte block at the start of an encrypted file, and reads
 * or patches single fields in it. The layout is a constant 16-byte marker, then a caller-supplied
 * 16-byte encrypted GUID, then an 8-byte Int64 length, then UTF-8 "key = value\n" lines
 * zero-padded to the end. WriteHeader lays out the whole block; GetHeader, ReadIstGuid,
 * ReadEncGuid and ReadEof read parts of it back, and UpdateEof rewrites only the length. Methods
 * that touch the stream seek to absolute offsets first and leave the position moved, so callers
 * must seek again before working on file data.
 */
using VelvoBex.Core.Utils;
using System;
using System.IO;
using System.Text;

namespace VelvoBex.Core.Encryption.Header
{
    /// <summary>
    /// All members are static and the class keeps no mutable state; each stream method works only
    /// on the FileStream passed to it.
    /// </summary>
    public class HeaderManager
    {
        #region Const

        /// <summary>
        /// in line mark
        /// </summary>
        private const string LF = "\n";

        /// <summary>
        /// Header Length.
        /// </summary>
        public const int HEADER_LENGTH = 4096;

        /// <summary>
        /// Guid Length
        /// </summary>
        public const int GUID_LENGTH = 16;

        /// <summary>
        /// End of file length
        /// </summary>
        private const int EOF_LENGTH = 8;

        #endregion

        #region Prop

        /// <summary>
        /// Guid
        /// </summary>
        internal static byte[] IST_GUID
        {
            get
            {
                // A new array is built on each read of the property, so a caller that changes the
                // returned bytes cannot alter the marker that WriteHeader writes or EqualsIstGuid
                // compares against.
                return new byte[] { 0xFA, 0x0D, 0x2D, 0x31, 0xBF, 0x4F, 0x4B, 0x07, 0xBD, 0x7D, 0xAF, 0xDD, 0x6A, 0x57, 0x9E, 0x5C };
            }
        }

        /// <summary>
        /// These key prefixes include the " = " separator. GetHeader splits on '=' and trims
        /// spaces, so a line written as "encrypt_mode = xts" is read back as "xts".
        /// </summary>
        private const string KeyIsNameEncrypted = "filename_encrypted = ";
        private const string KeySoftwareVersion = "software_version = ";
        private const string KeyHardwareVersion = "hardware_version = ";
        private const string KeyFileExt = "file_extension = ";
        private const string KeySerialNum = "s/n = ";
        private const string KeyEncryptMode = "encrypt_mode = ";


        #endregion

        #region Public Method
        /// <summary>
        /// create header 
        /// </summary>
        public static Header CreateHeader(HeaderMetadata metadata)
        {
            // Only wraps the metadata in a Header; nothing reaches a file until WriteHeader is
            // called with the result.
            return new Header()
            {
                MetadataParameters = metadata
            };
        }


        /// <summary>
        /// analysis the Header 
        /// </summary>
        public static Header GetHeader(string fullPath, FileStream stream)
        {
            //init Header
            Header header = new Header()
            {
                MetadataParameters = new HeaderMetadata()
            };

            // A null or unreadable stream returns metadata as the HeaderMetadata constructor
            // leaves it, not the fallback values assigned further down.
            if (stream == null || !stream.CanRead)
            {
                return header;
            }

            // check file
            if (stream.Length < HEADER_LENGTH)
            {
                // Files shorter than the full header take the same early exit, with
                // CacheFileLength left at 0.
                return header;
            }

            // read
            stream.Seek(32, SeekOrigin.Begin);
            // The length field starts right after the two 16-byte GUIDs, at byte 32.
            var bytePlainEOF = new byte[EOF_LENGTH];
            stream.Read(bytePlainEOF, 0, bytePlainEOF.Length);
            // Passing false keeps SetFileLength from writing the value just read back to the file;
            // only CacheFileLength is set.
            header.SetFileLength(stream, BitConverter.ToInt64(bytePlainEOF, 0), false);

            stream.Seek(GUID_LENGTH + GUID_LENGTH + EOF_LENGTH, SeekOrigin.Begin);
            // The text area runs from byte 40 to the end of the header: 4096 - 8 - 16 - 16 = 4056
            // bytes, including the zero padding that WriteHeader leaves.
            var byteHeaderPlain = new byte[HEADER_LENGTH - EOF_LENGTH - GUID_LENGTH - GUID_LENGTH];
            stream.Read(byteHeaderPlain, 0, byteHeaderPlain.Length);
            var headerPlainText = Encoding.UTF8.GetString(byteHeaderPlain);
            // Six lines written with a trailing '\n' split into 7 parts, with the zero padding in
            // the last part; any other count, or a first or second line without '=', falls back
            // to the defaults below.
            var headerParameters = headerPlainText?.Split('\n');
            if (headerParameters != null && headerParameters.Length == 7
                && headerParameters[0].Contains("=") && headerParameters[1].Contains("="))
            {
                // Example: "filename_encrypted = true" splits into "filename_encrypted " and "
                // true", and trimming gives "true", so the flag is set. Any other text, even
                // "True", gives false.
                header.MetadataParameters.ValueIsNameEncrypted = headerParameters[0].Split('=')[1].Trim(' ') == "true";
                // Takes the text between the first '=' and any second one, with spaces trimmed,
                // such as "xts".
                header.MetadataParameters.ValueEncryptMode = headerParameters[1].Split('=')[1].Trim(' ');
                // Only the first two lines are parsed. Whatever the file stores for software
                // version, hardware version, extension and serial number is replaced by these
                // fixed strings.
                header.MetadataParameters.ValueSoftwareVersion = "*****";
                header.MetadataParameters.ValueHardwareVersion = "*";
                header.MetadataParameters.ValueFileExt = "****";
                header.MetadataParameters.ValueSerialNum = "*************";
            }
            else
            {
                // Fallback for text that fails the shape check: name not encrypted and mode "xts".
                header.MetadataParameters.ValueIsNameEncrypted = false;
                header.MetadataParameters.ValueEncryptMode = "xts";
                header.MetadataParameters.ValueSoftwareVersion = "*****";
                header.MetadataParameters.ValueHardwareVersion= "*";
                header.MetadataParameters.ValueFileExt= "****";
                header.MetadataParameters.ValueSerialNum= "*************";
            }

            return header;
        }

        /// <summary>
        /// write metadata
        /// </summary> 
        /// <param name="encryptedGuid">encrypted guid</param>
        public static bool WriteHeader(FileStream stream, Byte[] encryptedGuid, Header header)
        {
            byte[] buffer = null;
            // A new array is zero-filled, so every byte after the last metadata line stays 0 up to
            // 4096. That padding is what GetHeader finds after the final '\n'.
            byte[] bufferAllHead = new byte[HEADER_LENGTH];
            int offset = 0;
            try
            {
                // The whole block is written from byte 0, replacing whatever the first 4096 bytes
                // held.
                stream.Seek(0, SeekOrigin.Begin);

                // ist guid
                Array.Copy(IST_GUID, 0, bufferAllHead, offset, GUID_LENGTH);
                offset += GUID_LENGTH;

                // encrypted guid
                Array.Copy(encryptedGuid, 0, bufferAllHead, offset, encryptedGuid.Length);
                // The offset moves a fixed 16 bytes whatever encryptedGuid's length is, so the
                // length field always starts at byte 32, where the readers look for it.
                offset += GUID_LENGTH;

                // file length
                buffer = BitConverter.GetBytes(stream.Length);
                // The stored value is the stream's length before this write, in BitConverter's
                // machine byte order. Example: an empty new file stores 0 here and is 4096 bytes
                // long afterwards.
                Array.Copy(buffer, 0, bufferAllHead, offset, EOF_LENGTH);
                offset += EOF_LENGTH;

                // write metadata parameters
                buffer = Encoding.UTF8.GetBytes(KeyIsNameEncrypted + header.MetadataParameters.ValueIsNameEncrypted.ToString().ToLower() + "\n");
                // Example: with a true flag this line is "filename_encrypted = true\n", 26 bytes,
                // moving offset from 40 to 66.
                Array.Copy(buffer, 0, bufferAllHead, offset, buffer.Length);
                offset += buffer.Length;

                // The mode line must stay second, because GetHeader reads the mode by position
                // from the second line.
                buffer = Encoding.UTF8.GetBytes(KeyEncryptMode + header.MetadataParameters.ValueEncryptMode + "\n");
                Array.Copy(buffer, 0, bufferAllHead, offset, buffer.Length);
                offset += buffer.Length;

                buffer = Encoding.UTF8.GetBytes(KeySoftwareVersion + header.MetadataParameters.ValueSoftwareVersion + "\n");
                Array.Copy(buffer, 0, bufferAllHead, offset, buffer.Length);
                offset += buffer.Length;

                buffer = Encoding.UTF8.GetBytes(KeyHardwareVersion + header.MetadataParameters.ValueHardwareVersion + "\n");
                Array.Copy(buffer, 0, bufferAllHead, offset, buffer.Length);
                offset += buffer.Length;

                buffer = Encoding.UTF8.GetBytes(KeyFileExt + header.MetadataParameters.ValueFileExt + "\n");
                Array.Copy(buffer, 0, bufferAllHead, offset, buffer.Length);
                offset += buffer.Length;

                // Write SN
                buffer = Encoding.UTF8.GetBytes(KeySerialNum + header.MetadataParameters.ValueSerialNum + "\n");
                // The six lines in this order produce the seven split parts GetHeader checks for;
                // adding or removing a line changes that count.
                Array.Copy(buffer, 0, bufferAllHead, offset, buffer.Length);
                offset += buffer.Length;
                //Fill 0
                // write header
                stream.Write(bufferAllHead, 0, bufferAllHead.Length);
                // Flush pushes the FileStream's buffer out, so the header reaches the file before
                // true is returned.
                stream.Flush();

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as false. If Array.Copy throws because the
                // lines run past 4096 bytes, nothing has been written, since the single Write
                // comes after all the copies.
                LogOutHelper.ClientLog.Error(ex);
                return false;
            }
        }
        /// <summary>
        /// 判断一个数组中的几个字节与istGuid的相应字节是否相等
        /// </summary>
        /// <param name="inputGuid">待比较的数组</param>
        /// <returns>相等，返回true，否则，返回false</returns>
        public static bool EqualsIstGuid(byte[] inputGuid)
        {
            bool result = true;
            // A null array, or any length other than 16, counts as no match; true needs all 16
            // bytes to be equal.
            if (inputGuid == null)
            {
                result = false;
            }
            else if (inputGuid.Length != GUID_LENGTH)
            {
                result = false;
            }
            else
            {
                for (int i = 0; i < GUID_LENGTH; i++)
                {
                    if (inputGuid[i] != IST_GUID[i])
                    {
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// read ist guid
        /// </summary>
        public static bool ReadIstGuid(FileStream fs, ref byte[] guid)
        {
            try
            {
                // Files shorter than the full header return false without reading, leaving guid as
                // it was.
                if (fs.Length < HEADER_LENGTH)
                {
                    return false;
                }

                fs.Seek(0, SeekOrigin.Begin);
                // Fills the caller's array, which must hold at least 16 bytes, with the marker
                // from bytes 0–15; no new array is created.
                fs.Read(guid, 0, GUID_LENGTH);

                return true;
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// read encrypt guid
        /// </summary>
        public static bool ReadEncGuid(FileStream fs, ref byte[] encGuid)
        {
            try
            {
                // Same length rule as ReadIstGuid: short files return false and encGuid is left
                // untouched.
                if (fs.Length < HEADER_LENGTH)
                {
                    return false;
                }

                // seek read
                fs.Seek(GUID_LENGTH, SeekOrigin.Begin);
                // Bytes 16–31 hold the encrypted GUID that WriteHeader placed after the marker.
                fs.Read(encGuid, 0, GUID_LENGTH);

                return true;
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false and leaves endOfFile unchanged for short files or when the stream throws.
        /// On success, it holds the Int64 decoded from bytes 32–39.
        /// </summary>
        public static bool ReadEof(FileStream fs, ref long endOfFile)
        {
            byte[] tempBuff = new byte[EOF_LENGTH];

            try
            {
                if (fs.Length < HEADER_LENGTH)
                {
                    return false;
                }

                // seek read
                fs.Seek(32, SeekOrigin.Begin);
                fs.Read(tempBuff, 0, EOF_LENGTH);

                endOfFile = BitConverter.ToInt64(tempBuff, 0);

                return true;
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Overwrites only bytes 32–39, leaving the GUIDs and metadata lines as they are. Files
        /// shorter than 4096 bytes are not touched, and the call returns false.
        /// </summary>
        public static bool UpdateEof(FileStream fs, long newEndOfFile)
        {
            try
            {
                if (fs.Length >= HEADER_LENGTH)
                {
                    // seek write
                    fs.Seek(32, SeekOrigin.Begin);
                    var newEofBytes = BitConverter.GetBytes(newEndOfFile);
                    fs.Write(newEofBytes, 0, newEofBytes.Length);
                    // Flushing sends the new length to the file before true is returned; the
                    // stream is left positioned at byte 40.
                    fs.Flush();

                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error(ex);
                return false;
            }
        }

        #endregion
    }
}
