/*
 * Notifies Explorer through SHChangeNotify. RefreshIconCache announces an association change so
 * that icons are redrawn, and RefreshDir announces that one folder's contents changed.
 */
using System;
using System.Runtime.InteropServices;

namespace VelvoBex.Core.Utils
{
    /// <summary>
    /// Tells Explorer that icons or a folder changed. Where shell32 is absent the call is logged
    /// and skipped.
    /// </summary>
    public static class ShellInteropUtils
    {
        private const int SHCNE_UPDATEDIR = 0x00001000;
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;
        private const uint SHCNF_PATHW = 0x0005;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public static void RefreshIconCache()
        {
            // No item is sent with this event, so no string is marshalled.
            Notify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, null);
        }

        public static void RefreshDir(string path)
        {
            Notify(SHCNE_UPDATEDIR, SHCNF_PATHW, path);
        }

        private static void Notify(int eventId, uint flags, string path)
        {
            // The path is copied into unmanaged memory as UTF-16, which is what the SHCNF_PATHW
            // flag declares.
            var item = path == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(path);
            try
            {
                SHChangeNotify(eventId, flags, item, IntPtr.Zero);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Only a missing shell32 library or entry point is swallowed here; any other
                // exception propagates to the caller.
                LogOutHelper.ClientLog.Info("SHChangeNotify skipped: " + ex.Message);
            }
            finally
            {
                // Runs even when the call throws, so the marshalled path is always freed.
                if (item != IntPtr.Zero) Marshal.FreeHGlobal(item);
            }
        }
    }
}
