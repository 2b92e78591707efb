using System;
using System.Runtime.InteropServices;

namespace VelvoBex.Core.Utils
{
	public class FileIOHelper
	{
		/// <summary>
		///Delete operation
		/// </summary>
		public const int FO_DELETE = 3;
		/// <summary>
		/// Allow undo operations
		/// </summary>
		public const int FOF_ALLOWUNDO = 0x40;
		/// <summary>
		/// No confirmation pops up
		/// </summary>
		public const int FOF_NOCONFIRMATION = 0x0010;
		/// <summary>
		/// The SHFileOperation function creates copies, moves, renames, or deletes a file system object.
		/// </summary>
		/// <param name="FileOp">
		/// [in, out] Pointer to an SHFILEOPSTRUCT structure that contains information this function needs to carry out the specified file operation.
		/// </param>
		/// <returns>Returns zero if successful, or nonzero otherwise.</returns>
		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		public static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);

		/// <summary>
		/// Send a file to the recycle bin
		/// </summary>
		/// <param name="file">File path to delete</param>
		/// <param name="showConfirmDialog">Whether to bring up the confirmation dialog box after deleting</param>
		public static void DeleteFileToRecyclebin(string file, bool showConfirmDialog = false)
		{
			SHFILEOPSTRUCT fileop = new SHFILEOPSTRUCT();
			// FO_DELETE with FOF_ALLOWUNDO sends the item to the recycle bin rather than removing
			// it permanently.
			fileop.wFunc = FO_DELETE;              //Delete operation
			fileop.fFlags = FOF_ALLOWUNDO;    //Allow undo operations
			if (!showConfirmDialog)
			{
				fileop.fFlags |= FOF_NOCONFIRMATION;	//No confirmation popup
			}
			// pFrom is a list of names each ended by a null, with an extra null marking the end;
			// without the double terminator the shell reads past the string.
			fileop.pFrom = file + '\0' + '\0';
			// The return value is ignored, so failures are silent; the path should be fully
			// qualified for undo to reach the recycle bin.
			SHFileOperation(ref fileop);
		}

		/// <summary>
		/// The default packing matches the native 64-bit layout of this struct, which this AnyCPU
		/// program gets on 64-bit Windows (32-bit Windows packs it to 1); changing field order or
		/// packing breaks marshalling.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct SHFILEOPSTRUCT
		{
			/// <summary>
			/// Handle to the window used to display progress information.
			/// </summary>
			public IntPtr hwnd;
			/// <summary>
			/// Value indicating which operation to perform.
			/// </summary>
			[MarshalAs(UnmanagedType.U4)]
			public int wFunc;
			/// <summary>
			/// Pointer to buffer containing the names of one or more source files
			/// </summary>
			public String pFrom;
			/// <summary>
			/// Pointer to buffer containing the name of the destination file. 
			/// </summary>
			public String pTo;
			/// <summary>
			/// Option flags that control the file copy operation.
			/// </summary>
			public short fFlags;
			/// <summary>
			/// Value that receives TRUE if the user aborted any file operations before they were completed. 
			/// </summary>
			[MarshalAs(UnmanagedType.Bool)]
			public Boolean fAnyOperationsAborted;
			/// <summary>
			/// Reserved; must be zero.
			/// </summary>
			public IntPtr hNameMappings; 
			/// <summary>
			/// Pointer to a null-delimited string that is displayed in the title bar of the progress dialog box.
			/// </summary>
			public string lpszProgressTitle; 
		}
	}
}
