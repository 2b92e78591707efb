namespace VelvoBex.Desktop.PathExtensions
{
    /// <summary>
    /// A path on the drive, such as "\Docs\a.txt".
    /// </summary>
    public class VirtualPath
    {
        public VirtualPath(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public override string ToString() => Path;
    }
}
