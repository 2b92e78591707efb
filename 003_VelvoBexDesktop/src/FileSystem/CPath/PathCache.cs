using System;
using System.Collections.Concurrent;
using System.Linq;

namespace VelvoBex.Desktop.FileSystem.CPath
{
    /// <summary>
    /// Remembers which physical item a virtual path was found at, so a lookup need not try the
    /// plain, ".ist" and encoded names again.
    /// </summary>
    public class PathCache
    {
        public static PathCache Current { get; } = new PathCache();

        private readonly ConcurrentDictionary<string, string> physicalByVirtual =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool TryGetPhysicalPath(string virtualPath, out string physicalPath)
        {
            return physicalByVirtual.TryGetValue(virtualPath, out physicalPath);
        }

        public void Add(string virtualPath, string physicalPath)
        {
            physicalByVirtual[virtualPath] = physicalPath;
        }

        public bool ContainsPhysicalPath(string physicalPath)
        {
            return physicalByVirtual.Values.Any(o => string.Equals(o, physicalPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Forgets the item under either path; for a directory, everything below it too.
        /// </summary>
        public void InvalidatePaths(string virtualPath, string physicalPath, bool isDirectory)
        {
            foreach (var pair in physicalByVirtual.ToList())
            {
                if (string.Equals(pair.Key, virtualPath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(pair.Value, physicalPath, StringComparison.OrdinalIgnoreCase)
                    || (isDirectory && (Common.PathUtil.IsParent(virtualPath, pair.Key) || Common.PathUtil.IsParent(physicalPath, pair.Value))))
                {
                    physicalByVirtual.TryRemove(pair.Key, out _);
                }
            }
        }

        public void Clear()
        {
            physicalByVirtual.Clear();
        }
    }
}
