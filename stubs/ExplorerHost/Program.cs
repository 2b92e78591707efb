// Example that does Explorer's part for the overlay plug-in and no more: it creates the handler
// and prints, for each path on its command line, whether the path gets the overlay.
// Usage: ExplorerHost.exe <path> [<path> ...]
using System;
using System.IO;
using SharpShell.Interop;
using VelvoBex.ShellExt;

namespace ExplorerHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var handler = new EncryptedFileStateOverlayHandler();
            handler.GetPriority(out var priority);
            Console.WriteLine("priority " + priority);
            foreach (var path in args)
            {
                var attributes = Directory.Exists(path) ? FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL;
                Console.WriteLine((handler.IsMemberOf(path, attributes) ? "overlay    " : "no overlay ") + path);
            }
            return 0;
        }
    }
}
