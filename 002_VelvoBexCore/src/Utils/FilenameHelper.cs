/*
 * String helpers for two naming rules: items marked by the .ist extension, and a per-folder header
 * file named ISFolderKey.ish. Checks ignore case, while adding and removing the extension are
 * plain string operations.
 */
using System;

namespace VelvoBex.Core.Utils
{
	public static class FilenameHelper
	{
		public const string FolderHeaderFilename = "ISFolderKey.ish";
		public const string FileExtension = ".ist";
		public static bool HasIScryptorExtension(this string name)
		{
			// Lower-casing first makes "A.IST" match as well.
			return name.ToLowerInvariant().EndsWith(FileExtension);
		}

		public static bool HasIScryptorHeaderExtension(string name)
		{
			return name.ToLowerInvariant().EndsWith(".ish");
		}

		public static bool IsIScryptorHeaderFilename(string name)
		{
			return name.ToLowerInvariant().Equals(FolderHeaderFilename.ToLowerInvariant());
		}

		public static string AddIScryptorExtension(string filename)
		{
			return filename + FileExtension;
		}

		public static string AddIScryptorHeaderFilename(string path)
		{
			return Alphaleonis.Win32.Filesystem.Path.Combine(path, FolderHeaderFilename);
		}

		public static string RemoveIScryptorExtensionIfRequired(string filename)
		{
			if (!HasIScryptorExtension(filename))
			{
				return filename;
			}
			// Strips exactly the extension's length, so "doc.txt.ist" becomes "doc.txt"; names
			// without the extension come back unchanged.
			return filename.Substring(0, filename.Length - FileExtension.Length);
		}
	}
}
