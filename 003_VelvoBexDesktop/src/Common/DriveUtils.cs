using System;
using System.IO;
using System.Linq;

namespace VelvoBex.Desktop.Common
{
    public static class DriveUtils
    {
        /// <summary>
        /// True when a drive with this letter is already present.
        /// </summary>
        public static bool IsDriveLetterInUse(string driveLetter)
        {
            var letter = driveLetter.TrimEnd('\\', '/');
            return DriveInfo.GetDrives().Any(o => o.Name.TrimEnd('\\', '/').Equals(letter, StringComparison.OrdinalIgnoreCase));
        }
    }
}
