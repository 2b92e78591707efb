// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem), which calls kernel32 and so works only on
// Windows. It holds only the members that this project calls and hands each on to System.IO.
namespace Alphaleonis.Win32.Filesystem
{
    public static class Path
    {
        public static string Combine(params string[] paths) => System.IO.Path.Combine(paths);
    }

    public static class File
    {
    }

    public static class Directory
    {
    }
}
