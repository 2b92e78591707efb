/*
 * Exception carrying a file name plus the file's and the dongle's mode labels; it passes no
 * message to the base Exception, so Message is the default text.
 */
using System;

namespace VelvoBex.Core.Exceptions
{
    public class DongleEncModeException:Exception
    {
        public string FileName { get; set; }
        public string FileEncMode { get; set; }
        public string DongleEncMode { get; set; }

        public DongleEncModeException(string filename, string fileEncMode, string dongleEncMode)
        {
            FileName = filename;
            FileEncMode = fileEncMode;
            DongleEncMode = dongleEncMode;
        }

    }
}
