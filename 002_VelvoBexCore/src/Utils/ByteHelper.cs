/*
 * Compresses and decompresses whole byte arrays in memory with GZip. Decompress turns Compress
 * output back into the original bytes.
 */
using System.IO;
using System.IO.Compression;

namespace VelvoBex.Core.Utils
{
	public class ByteHelper
	{
		public static byte[] Compress(byte[] data)
		{
			using (var input = new MemoryStream())
			using (var compressionStream = new GZipStream(input, CompressionMode.Compress))
			{
				compressionStream.Write(data, 0, data.Length);
				// Closing the GZip stream flushes its last block and trailer into the buffer
				// before ToArray reads it; ToArray still works on the closed MemoryStream.
				compressionStream.Close();
				return input.ToArray();
			}
		}

		public static byte[] Decompress(byte[] data)
		{
			using (var stream = new MemoryStream(data))
			using (var decompressionStream = new GZipStream(stream, CompressionMode.Decompress))
			using (var output = new MemoryStream())
			{
				decompressionStream.CopyTo(output);
				return output.ToArray();
			}
		}
	}
}
