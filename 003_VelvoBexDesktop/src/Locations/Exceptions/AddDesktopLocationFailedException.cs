/*
 * Defines the errors raised when a folder cannot be added as a desktop location. Each one carries
 * the rejected path and overrides ErrorCode with a fixed number. Because the base constructor is
 * protected, only the subclasses are created, and catching AddDesktopLocationFailedException
 * handles all of them.
 */
using VelvoBex.Core.Exceptions;

namespace VelvoBex.Desktop.Locations.Exceptions
{
    public class AddDesktopLocationFailedException : DetailException
    {
        public override int ErrorCode
        {
            get { return 100; }
        }
        public string Path { get; private set; }
        /// <summary>
        /// Protected, so only the subclasses below can be created; Path is set once here.
        /// </summary>
        protected AddDesktopLocationFailedException(string path)
        {
            this.Path = path;
        }
    }

    /// <summary>
    /// CheckAddPathValid throws this both for an identical stored path and for a folder name that
    /// equals an existing one, ignoring case.
    /// </summary>
    public class AddDesktopLocationFolderAlreadyExistsException : AddDesktopLocationFailedException
    {
        public override int ErrorCode
        {
            get { return 101; }
        }
        public AddDesktopLocationFolderAlreadyExistsException(string path) : base(path)
        {
            
        }
    }

    /// <summary>
    /// Thrown when the path starts with the volume drive letter from Core.VolumeSettings.
    /// </summary>
    public class AddDesktopLocationFolderIsOnIScryptorDriveException : AddDesktopLocationFailedException
    {
        public override int ErrorCode
        {
            get { return 102; }
        }
        public AddDesktopLocationFolderIsOnIScryptorDriveException(string path) : base(path)
        {

        }
    }

    /// <summary>
    /// Rootfoldername holds the Name of the stored location that CheckAddPathValid found nested in
    /// the new path; that Name may be null.
    /// </summary>
    public class AddDesktopLocationFolderIsParentFolderOfExistingException : AddDesktopLocationFailedException
    {
        public override int ErrorCode
        {
            get { return 102; }
        }
        public string Rootfoldername { get; private set; }
        public AddDesktopLocationFolderIsParentFolderOfExistingException(string path, string rootfoldername) : base(path)
        {
            this.Rootfoldername = rootfoldername;
        }
    }

    /// <summary>
    /// Same as the parent-folder case, but for a new path that lies inside an existing location.
    /// </summary>
    public class AddDesktopLocationFolderIsSubFolderOfExistingException : AddDesktopLocationFailedException
    {
        public override int ErrorCode
        {
            get { return 103; }
        }
        public string Rootfoldername { get; private set; }
        public AddDesktopLocationFolderIsSubFolderOfExistingException(string path, string rootfolder) : base(path)
        {
            this.Rootfoldername = rootfolder;
        }
    }

    /// <summary>
    /// The first check in CheckAddPathValid throws this when the directory does not exist.
    /// </summary>
    public class AddDesktopLocationFolderNotFoundException : AddDesktopLocationFailedException
    {
        public override int ErrorCode
        {
            get { return 103; }
        }
        public AddDesktopLocationFolderNotFoundException(string path) : base(path)
        {

        }
    }

    public class AddDesktopLocationNotWhitelistedException : AddDesktopLocationFailedException
    {
        public override int ErrorCode
        {
            get { return 103; }
        }
        public AddDesktopLocationNotWhitelistedException(string path) : base(path)
        {

        }
    }
}
