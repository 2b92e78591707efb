using System;
using System.IO;
using VelvoBex.Core.Utils;
using VelvoBex.Core.Enitity;
using VelvoBex.Core.Connection;
using System.Net;

namespace VelvoBex.Core.Encryption
{
    public class EncryptionService
    {
        #region singleton

        private static EncryptionService _instance;

        public static EncryptionService Instance
        {
            get
            {
                // The instance is created on first access.
                return _instance ?? (_instance = new EncryptionService());
            }
        }
        #endregion

        #region constants



        /// <summary>
        /// Length of Key and InitKey in bytes.
        /// </summary>
        public const int ONE_TIME_ENCBYTE_LENGTH = 32;

        public const int XTS_SECTOR_SIZE = 4096;
        public const int ECB_SECTOR_SIZE = 53248;
        public const int AES_BLOCK_SIZE = 512;
        
        public static int SECTOR_SIZE = XTS_SECTOR_SIZE;

        private const string FILE_ENC_END_NAME = ".nc";
        #endregion constants


        /// <summary>
        /// SECTOR_SIZE is static and shared by every call. It must match the mode the file was
        /// written with. Any mode other than "ecb" or "xts" leaves it unchanged. 53248 is 13 ×
        /// 4096, so both sizes are multiples of AES_BLOCK_SIZE.
        /// </summary>
        public static void SetSECTOR_SIZE(string encMode)
        {
            if (encMode == "ecb")
            {
                SECTOR_SIZE = ECB_SECTOR_SIZE;
            }
            else if (encMode == "xts")
            {
                SECTOR_SIZE = XTS_SECTOR_SIZE;
            }
        }

        /// <summary>
        /// Encrypt and write the data to an opened file stream to a specified position and data length.
        /// Data will encrypted and write routinely by the xts sector size.
        /// Alignment supported.
        /// </summary>
        /// <param name="position">From file begin plus the header size.</param>
        /// <param name="length">Sum of bytes, with possibility to be 0</param>
        /// <param name="buffer">Byte buffer with valid data</param>
        /// <param name="stream">The allready opened stream of the file </param>
        /// <returns></returns>
        public static bool EncryptAndWrite(long Position, int Length, byte[] Buffer, FileStream Stream, IProgress<ByteProgress> progress = null, ByteProgress byteProgress = null)
        {
            // The first XTS_SECTOR_SIZE bytes of the file are a header, so data offsets are
            // shifted past it. This is always 4096, even when SECTOR_SIZE is the ECB size.
            Position += XTS_SECTOR_SIZE;

            bool result = true;
            int movedLeft;
            int movedRight;
            long newPos;
            int newLength;
            bool moved = AlignByteRange(Position, Length, out movedLeft, out movedRight, out newPos, out newLength);

            int buffers_count = 0;
            int sectors = newLength / SECTOR_SIZE;
            if (newLength % SECTOR_SIZE > 0)
            {
                sectors++;
            }
            byte[] InputBuffer;
            byte[] OutputBuffer;
            if (sectors > 1)
            {
                InputBuffer = new byte[SECTOR_SIZE];
                OutputBuffer = new byte[SECTOR_SIZE];
            }
            else
            {
                InputBuffer = new byte[newLength];
                OutputBuffer = new byte[newLength];
            }

            // The range does not start or end on a boundary. Each sector is read and decrypted
            // first, then the caller's bytes are written over part of it, so bytes outside the
            // range survive re-encryption.
            if (moved)
            {
                for (int i = 0; i < sectors; i++)
                {
                    Stream.Seek(newPos, SeekOrigin.Begin);

                    // Only the bytes actually read are decrypted. Near the end of the file this
                    // can be fewer than asked for.
                    result = DongleService.Current.DecryptData(newLength > SECTOR_SIZE ? Stream.Read(OutputBuffer, 0, SECTOR_SIZE) : Stream.Read(OutputBuffer, 0, newLength), OutputBuffer, InputBuffer);
                    if (!result)
                    {
                        return result;
                    }

                    int input_count;
                    
                    if (i == 0)
                    {
                        // When a single sector is used, the whole Length goes in at offset
                        // movedLeft. Otherwise the first sector takes whatever fits after
                        // movedLeft.
                        int firstCount = sectors == 1 ? Length : (SECTOR_SIZE - movedLeft);
                        Array.Copy(Buffer, 0, InputBuffer, movedLeft, firstCount);
                        buffers_count = firstCount;
                    }
                    else if (i == (sectors - 1))
                    {
                        Array.Copy(Buffer, buffers_count, InputBuffer, 0, Length - buffers_count);
                        buffers_count = Length;
                    }
                    else
                    {
                        Array.Copy(Buffer, buffers_count, InputBuffer, 0, SECTOR_SIZE);
                        buffers_count += SECTOR_SIZE;
                    }
                
                    // newLength is reduced by one sector per pass, so in the last pass it holds
                    // the padded remainder to write.
                    input_count = (i == (sectors - 1)) ? newLength : SECTOR_SIZE;

                    result = DongleService.Current.EncryptData(input_count, InputBuffer, OutputBuffer);
                    if (!result)
                    {
                        return result;
                    }

                    Stream.Seek(newPos, SeekOrigin.Begin);
                    Stream.Write(OutputBuffer, 0, input_count);

                    newPos += SECTOR_SIZE;
                    newLength -= SECTOR_SIZE;
                    // A non-null byteProgress requires a non-null progress, because Report is
                    // called without a check.
                    if (byteProgress != null)
                    {
                        byteProgress.Current += input_count;
                        progress.Report(byteProgress.Clone());
                    }
                }
            }
            else if (sectors == 1)
            {
                result = DongleService.Current.EncryptData(Length, Buffer, OutputBuffer);
                if (!result)
                {
                    return result;
                }
                Stream.Seek(Position, SeekOrigin.Begin);
                Stream.Write(OutputBuffer, 0, Length);
                if (byteProgress != null)
                {
                    byteProgress.Current += Length;
                    progress.Report(byteProgress.Clone());
                }
            }
            else
            {
                // The range is aligned over several sectors. Every sector except the last is full,
                // and the last takes what is left of newLength. With length 0 no sector is
                // processed and true is returned.
                int input_count = SECTOR_SIZE;

                for (int i = 0; i < sectors; i++)
                {
                    if (i == (sectors - 1))
                    {
                        int sum = newLength - buffers_count;
                        Array.Copy(Buffer, buffers_count, InputBuffer, 0, sum);
                        input_count = sum;
                    }
                    else
                    {
                        Array.Copy(Buffer, buffers_count, InputBuffer, 0, SECTOR_SIZE);
                        buffers_count += SECTOR_SIZE;
                    }

                    result = DongleService.Current.EncryptData(input_count, InputBuffer, OutputBuffer);
                    if (!result)
                    {
                        return result;
                    }
                    Stream.Seek(newPos, SeekOrigin.Begin);
                    Stream.Write(OutputBuffer, 0, input_count);

                    newPos += SECTOR_SIZE;
                    if (byteProgress != null)
                    {
                        byteProgress.Current += input_count;
                        progress.Report(byteProgress.Clone());
                    }
                }
            }

            Stream.Flush();
            return result;
        }

        /// <summary>
        /// Aligned decrypting of a data range in a stream of a file.
        /// It avoids the decryption of all data within this file.
        /// </summary>
        /// <param name="Position">From file begin plus the header size.</param>
        /// <param name="Length">Sum of bytes, with possibility to be 0</param>
        /// <param name="Buffer">Byte buffer with valid data</param>
        /// <param name="Stream">The allready opened stream of the file </param>
        /// <returns></returns>
        public static bool ReadAndDecrypt(long Position, int Length, byte[] Buffer, FileStream Stream)
        {
            // This applies the same header offset and alignment as EncryptAndWrite, so both
            // methods use the same sector boundaries.
            Position += XTS_SECTOR_SIZE;

            //here reading file positions
            bool result = true;
            int movedLeft;
            int movedRight;
            long newPos;
            int newLength;
            AlignByteRange(Position, Length, out movedLeft, out movedRight, out newPos, out newLength);

            int buffers_count = 0;
            int sectors = newLength / SECTOR_SIZE;
            if (newLength % SECTOR_SIZE > 0)
            {
                sectors++;
            }

            byte[] InputBuffer;
            byte[] OutputBuffer;
            if (sectors > 1)
            {
                InputBuffer = new byte[SECTOR_SIZE];
                OutputBuffer = new byte[SECTOR_SIZE];
            }
            else
            {
                InputBuffer = new byte[newLength];
                OutputBuffer = new byte[newLength];
            }

            for (int i = 0; i < sectors; i++)
            {
                Stream.Seek(newPos, SeekOrigin.Begin);

                int inputCount;
                // newLength counts down the padded bytes still to read, so the last read is cut to
                // the remainder.
                if (newLength > SECTOR_SIZE)
                {
                    inputCount = Stream.Read(OutputBuffer, 0, SECTOR_SIZE);
                    newLength -= SECTOR_SIZE;
                }
                else
                {
                    inputCount = Stream.Read(OutputBuffer, 0, newLength);
                    newLength = 0;
                }

                result = DongleService.Current.DecryptData(inputCount, OutputBuffer, InputBuffer);
                if (!result)
                {
                    return result;
                }

                if (i == 0)
                {
                    int firstCount = (sectors == 1) ? Length : (SECTOR_SIZE - movedLeft);
                    Array.Copy(InputBuffer, movedLeft, Buffer, buffers_count, firstCount);
                    buffers_count += firstCount;
                }
                else if (i == (sectors - 1))
                {
                    int lastCount = Length - buffers_count;
                    Array.Copy(InputBuffer, 0, Buffer, buffers_count, lastCount);
                    // After the last sector the count is set to the end of Buffer.
                    buffers_count = Buffer.Length;
                }
                else
                {
                    Array.Copy(InputBuffer, 0, Buffer, buffers_count, SECTOR_SIZE);
                    buffers_count += SECTOR_SIZE;
                }

                newPos += SECTOR_SIZE;
            }

            return result;
        }

        // Move the given byte range to the best fit of encryption sector size.
        // Important: Keep in mind that the mathematical asymptote of the xts is 512,
        // so any byte range move should be orientated to a multiple of 512 (AES_BLOCK_SIZE).
        // Returns true if the range had to be moved.
        private static bool AlignByteRange(long Position, int Length, out int _movedLeft, out int _movedRight, out long _newPos, out int _newLength)
        {
            int remainder = 0;

            // The header size is removed again so sectors are counted from the start of the data,
            // not the file. Example with SECTOR_SIZE 4096: caller position 1000 and length 100
            // become Position 5096, movedLeft 1000, newPos 4096 and length 1100. 1100 % 512 = 76,
            // so movedRight is 436 and newLength is 1536.
            _movedLeft = (int)((Position - XTS_SECTOR_SIZE) % SECTOR_SIZE);
            _newPos = Position - _movedLeft;
            _newLength = Length + _movedLeft;

            remainder = _newLength % AES_BLOCK_SIZE;

            if (remainder == 0)
            {
                _movedRight = 0;
            }
            else
            {
                // The right end is padded only to the next AES_BLOCK_SIZE multiple, not to a full
                // sector, so the last sector may be shorter than SECTOR_SIZE.
                _movedRight = AES_BLOCK_SIZE - remainder;
            }

            _newLength = _newLength + _movedRight;

            if (_movedLeft != 0 || _movedRight != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rounds the given length to the value of xts sector size. (base 512)
        /// </summary>
        /// <param name="length">Bytes to round</param>
        /// <returns>Rounded number of bytes</returns>
        public static long Round2XtsSectorSize(long length)
        {
            // This rounds up to AES_BLOCK_SIZE, not to SECTOR_SIZE. Example: 1000 becomes 1024,
            // and 1024 stays 1024.
            long mod = length % AES_BLOCK_SIZE;

            if (mod != 0)
            {
                long padding = AES_BLOCK_SIZE - mod;
                length = length + padding;
            }

            return length;
        }

        /// <summary>
        /// Same as IsEncryptedFolder!
        /// Only use if the path is identified as a file!
        /// </summary>
        public static bool IsEncryptedParent(string path)
        {
            return IsEncryptedFolder(Path.GetDirectoryName(path));
        }

        public static bool IsEncryptedFolder(string path)
        {
            // A folder counts as encrypted only when its header file exists.
            string headerFilename = FilenameHelper.AddIScryptorHeaderFilename(path);

            return File.Exists(headerFilename);
        }

        public static bool IsEncryptedString(string s, out string deStr)
        {
            try
            {
                // DecodeName returns "" for a name without the suffix or one that fails to
                // decrypt. An empty or blank result means "not encrypted", and the input is passed
                // back unchanged.
                string decoded = DecodeName(s);
                if(!string.IsNullOrWhiteSpace(decoded))
                {
                    deStr = decoded;
                    return true;
                }
            }
            catch(Exception e)
            {
                LogOutHelper.ClientLog.Error("IsEncryptedString", e);
            }

            deStr = s;
            return false;
        }

        public static string EncodeName(string name)
        {
            // UrlEncode escapes characters of the ciphertext string that are not allowed in URLs,
            // and DecodeName reverses this before decrypting. The ".nc" suffix marks the name as
            // encoded.
            return WebUtility.UrlEncode(DataEncryption.AESEncryptString(name)) + FILE_ENC_END_NAME;
        }

        public static string DecodeName(string name)
        {
            try
            {
                if (!name.EndsWith(FILE_ENC_END_NAME))
                {
                    return "";
                }

                // This removes the three characters of FILE_ENC_END_NAME.
                name = name.Substring(0, name.Length - FILE_ENC_END_NAME.Length);

                return DataEncryption.AESDecryptString(WebUtility.UrlDecode(name));
            }
            catch(Exception)
            {
                return "";
            }
        }

    }
}
