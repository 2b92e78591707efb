using System;

namespace VelvoBex.Desktop.FileSystem.Exceptions
{
    /// <summary>
    /// The drive refuses the operation; the driver answers with an access error.
    /// </summary>
    public class AccessDeniedException : UnauthorizedAccessException
    {
        public AccessDeniedException() { }

        public AccessDeniedException(string message) : base(message) { }
    }

    /// <summary>
    /// An on-demand (online only) file could not be had locally.
    /// </summary>
    public class OnDemandException : Exception
    {
    }

    public class VolumeMountTimedOutException : Exception
    {
    }
}
