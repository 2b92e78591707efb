/*
 * Watches a directory tree and turns raw file system notifications into a delayed, one-at-a-time
 * stream of ItemChanged events. Two watchers split the work: one reports directory names, the
 * other file names and write times. Every notification is converted and put on a per-instance
 * queue that a background loop drains. File write notifications first pass a process-wide cache of
 * recent paths that drops repeats and is purged by a static cleanup loop.
 */
#region usings

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;
using Alphaleonis.Win32.Filesystem;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.Common;
using File = Alphaleonis.Win32.Filesystem.File;

#endregion

namespace VelvoBex.Desktop.IO
{
    public class DirectoryWatcher
    {
        /// <summary>
        /// Each watcher's internal buffer is 64 KB, the largest FileSystemWatcher accepts, to lower
        /// the chance of losing notifications during bursts.
        /// </summary>
        private const int ConstInternalBufferSize = 64 * 1024;
        /// <summary>
        /// Shared by all instances: it maps a full path to the local time its last write
        /// notification was seen, and HandleFilterItemChanged uses it to drop repeats.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> FilePathCache;
        /// <summary>
        /// Read on every dequeue, so changing it affects the delay of later items in all instances.
        /// </summary>
        public static TimeSpan DefaultTimeOutSpan;
        private static Task cacheTask;
        private static CancellationTokenSource cacheTaskCancellationSrc;

        static DirectoryWatcher()
        {
            FilePathCache = new ConcurrentDictionary<string, DateTime>();
            DefaultTimeOutSpan = TimeSpan.FromSeconds(1);
            cacheTaskCancellationSrc = new CancellationTokenSource();
            cacheTask = Task.Factory.StartNew(() => DoCleanCacheTask(), TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Every 2 seconds removes entries at least 4 seconds old, so a path that stays quiet that
        /// long is treated as new on its next write notification. Runs until UnInit cancels the
        /// shared token.
        /// </summary>
        private static async void DoCleanCacheTask()
        {
            while (!cacheTaskCancellationSrc.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(2000));
                foreach (var key in FilePathCache.Keys.ToList())
                {
                    if (FilePathCache.TryGetValue(key, out var date))
                    {
                        if ((DateTime.Now - date).TotalMilliseconds >= 4000)
                        {
                            FilePathCache.TryRemove(key, out date);
                        }
                    }
                }
            }
        }

        public static void UnInit()
        {
            cacheTaskCancellationSrc.Cancel();
        }

        public string DirectoryUniformPath { get; private set; }
        private FileSystemWatcher dirWatcher;
        private FileSystemWatcher fileWatcher;
        private Task queueTask;

        private CancellationTokenSource cancellationSrc;
        private ConcurrentQueue<FileSystemItemChangedEventArgs> queue;

        private EventHandler<FileSystemItemChangedEventArgs> ItemChangedHandler;

        public event EventHandler<FileSystemItemChangedEventArgs> ItemChanged
        {
            add { ItemChangedHandler += value; }
            remove { ItemChangedHandler -= value; }
        }

        /// <summary>
        /// The queue loop starts here, but neither watcher raises events until Resume is called.
        /// </summary>
        public DirectoryWatcher(string path)
        {
            DirectoryUniformPath = path;
            queue = new ConcurrentQueue<FileSystemItemChangedEventArgs>();
            cancellationSrc = new CancellationTokenSource();
            queueTask = Task.Factory.StartNew(() => DoQueueTask(), TaskCreationOptions.LongRunning);

            dirWatcher = new FileSystemWatcher(path)
            {
                NotifyFilter = NotifyFilters.DirectoryName,
                InternalBufferSize = ConstInternalBufferSize,
                IncludeSubdirectories = true
            };
            dirWatcher.Renamed += HandleItemChanged;
            dirWatcher.Changed += HandleItemChanged;
            dirWatcher.Created += HandleItemChanged;
            dirWatcher.Deleted += HandleItemChanged;

            fileWatcher = new FileSystemWatcher(path)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                InternalBufferSize = ConstInternalBufferSize,
                IncludeSubdirectories = true
            };
            fileWatcher.Renamed += HandleItemChanged;
            // Only file write notifications go through the repeat filter; creates, deletes and
            // renames are forwarded at once.
            fileWatcher.Changed += HandleFilterItemChanged;
            fileWatcher.Created += HandleItemChanged;
            fileWatcher.Deleted += HandleItemChanged;
        }

        public void Resume()
        {
            fileWatcher.EnableRaisingEvents = true;
            dirWatcher.EnableRaisingEvents = true;
        }

        public void Suspend()
        {
            fileWatcher.EnableRaisingEvents = false;
            dirWatcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// Cancels the queue loop first, then disables, unhooks and disposes both watchers. An item
        /// already dequeued while the loop is waiting can still be delivered.
        /// </summary>
        public void Stop()
        {
            cancellationSrc.Cancel();
            Suspend();
            fileWatcher.Renamed -= HandleItemChanged;
            fileWatcher.Changed -= HandleFilterItemChanged;
            fileWatcher.Created -= HandleItemChanged;
            fileWatcher.Deleted -= HandleItemChanged;
            dirWatcher.Renamed -= HandleItemChanged;
            dirWatcher.Changed -= HandleItemChanged;
            dirWatcher.Created -= HandleItemChanged;
            dirWatcher.Deleted -= HandleItemChanged;
            fileWatcher.Dispose();
            dirWatcher.Dispose();
        }

        public bool IsWatchingPath(string path)
        {
            return PathUtil.IsParentOrEqual(DirectoryUniformPath, path);
        }

        /// <summary>
        /// Polls every 20 ms and handles at most one item per pass, holding each for
        /// DefaultTimeOutSpan before raising ItemChanged, so delivery is serial and paced. With the
        /// default of 1 second, a rename's Deleted and Created items arrive about a second apart.
        /// </summary>
        private async void DoQueueTask()
        {
            while (!cancellationSrc.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(20));

                if (queue.TryDequeue(out var item))
                {
                    await Task.Delay(DefaultTimeOutSpan);
                    ItemChangedHandler?.Invoke(this, item);
                }
            }
        }

        /// <summary>
        /// A repeat moves the cache entry to now and is forwarded only if the file's last write
        /// time is more than 200 ms after the previously cached time. Example: a first notice at T
        /// is cached and forwarded; a second at T+50 ms with last write T+10 ms gives 10 ms and is
        /// dropped; a write at T+300 ms gives 300 ms and is forwarded. Both times are local.
        /// </summary>
        private void HandleFilterItemChanged(object sender, FileSystemEventArgs e)
        {
            if (FilePathCache.TryGetValue(e.FullPath, out var date))
            {
                var now = DateTime.Now;
                var lastwrite = File.GetLastWriteTime(e.FullPath);

                // TryUpdate replaces the entry only if it still holds the value read above, so a
                // concurrent update from another callback is not overwritten.
                FilePathCache.TryUpdate(e.FullPath, now, date);

                if (lastwrite.Subtract(date).TotalMilliseconds > 200)
                {
                    HandleItemChanged(sender, e);
                }
            }
            else
            {
                FilePathCache.TryAdd(e.FullPath, DateTime.Now);

                HandleItemChanged(sender, e);
            }
        }

        /// <summary>
        /// Whether an item is a directory comes from which watcher raised the event. A rename is
        /// split into a Deleted item for the old path followed by a Created item for the new path,
        /// both stamped with the same time. Only the Created half sets the final constructor flag.
        /// </summary>
        private void HandleItemChanged(object sender, FileSystemEventArgs e)
        {
            var utctime = EnvironmentUtils.GetUTCTimeCache();
            if (e is RenamedEventArgs renameEvent)
            {
                var isDir = sender == dirWatcher;
                var deletedArgs = new FileSystemItemChangedEventArgs(renameEvent.OldFullPath,
                    FileSystemItemChangedType.Deleted,
                    utctime, isDir,
                    false);
                var createdArgs = new FileSystemItemChangedEventArgs(renameEvent.FullPath,
                    FileSystemItemChangedType.Created,
                    utctime, isDir,
                    true);

                Enqueue(deletedArgs);

                Enqueue(createdArgs);
            }
            else
            {
                var path = e.FullPath;
                var changeType = ToFileSystemItemChangedType(e.ChangeType);
                var isDir = sender == dirWatcher;

                var eventArgs = new FileSystemItemChangedEventArgs(path, changeType, utctime, isDir, false);

                Enqueue(eventArgs);
            }
        }

        /// <summary>
        /// Items whose PhysicalPath contains the literal cache-folder segment are discarded and
        /// never raised.
        /// </summary>
        private void Enqueue(FileSystemItemChangedEventArgs args)
        {
            if (!args.PhysicalPath.Contains(@"\.dropbox.cache\"))
            {
                queue.Enqueue(args);
            }
        }

        /// <summary>
        /// Maps single change kinds one to one; any other value, such as a combination of flags,
        /// falls back to Changed.
        /// </summary>
        private FileSystemItemChangedType ToFileSystemItemChangedType(WatcherChangeTypes types)
        {
            switch (types)
            {
                case WatcherChangeTypes.Created:
                    return FileSystemItemChangedType.Created;
                case WatcherChangeTypes.Changed:
                    return FileSystemItemChangedType.Changed;
                case WatcherChangeTypes.Deleted:
                    return FileSystemItemChangedType.Deleted;
                case WatcherChangeTypes.Renamed:
                    return FileSystemItemChangedType.Renamed;
                case WatcherChangeTypes.All:
                    return FileSystemItemChangedType.All;
            }

            return FileSystemItemChangedType.Changed;
        }
    }
}
