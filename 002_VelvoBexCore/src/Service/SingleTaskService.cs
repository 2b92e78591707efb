/*
 * Runs named callbacks on a shared one-second timer, each at its own interval in seconds. Add
 * creates the registry and timer on first use and ignores a name already present. Each tick
 * advances every key's counter and runs its callback once its interval is reached. A callback
 * returning false is dropped, one that throws is logged and kept, and Stop halts only the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using VelvoBex.Core.Utils;

namespace VelvoBex.Core.Service
{
    /// <summary>
    /// 一些公用的单例任务调度服务
    /// </summary>
    public class SingleTaskService
    {
        // key是key的名字，key的value是上次启动和执行持续的秒数，value是func
        private static ConcurrentDictionary<SingleTaskKey,Func<bool>> funcsDic;

        private static Timer timer;

        private static volatile object lockTimer;
       
        static SingleTaskService()
        {
            lockTimer = new object();
        }

        /// <summary>
        /// The null checks run under lockTimer, so concurrent first calls create one dictionary
        /// and one timer.
        /// </summary>
        public static void Add(SingleTaskKey key,Func<bool> func)
        {
            lock (lockTimer)
            {
                if (funcsDic == null)
                {
                    funcsDic = new ConcurrentDictionary<SingleTaskKey, Func<bool>>();
                    
                }

                if (timer == null)
                {
                    timer = new Timer(HandleTimerExecute, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                }

                // 如果插入的项目存在相同名称，就会取消这个插入操作
                foreach (var p in funcsDic)
                {
                    // SingleTaskKey does not override Equals or GetHashCode, so the dictionary
                    // matches keys by reference; names are compared by hand here and in Remove,
                    // and the first registration of a name wins.
                    if (p.Key.Name == key.Name)
                    {
                        return;
                    }
                }
                if (!funcsDic.TryAdd(key, func))
                {
                    funcsDic.TryAdd(key, func);
                }
            }
        }

        // 需要根据名称来取消，不然取消不了
        public static void Remove(string name)
        {
            if (funcsDic == null)
            {
                return;
            }

            lock (lockTimer)
            {
                SingleTaskKey sameKey = null;

                foreach (var p in funcsDic)
                {
                    if (p.Key.Name == name)
                    {
                        sameKey = p.Key;
                    }
                }

                if (sameKey != null)
                {
                    funcsDic.TryRemove(sameKey, out _);
                }
            }
        }

        // 停止单例服务
        public static void Stop()
        {
            lock (lockTimer)
            {
                if (timer == null) return;

                // Registered callbacks stay in funcsDic; a later Add sees the null timer, starts a
                // new one, and they resume.
                timer.Dispose();
                timer = null;
            }
        }

        // 执行一次，秒数+1
        private static void HandleTimerExecute(object para)
        {
            // Holding lockTimer while callbacks run serializes overlapping ticks and keeps Add and
            // Remove from interleaving; Monitor is reentrant, so a callback may call them on its
            // own thread, and the ToList snapshot tolerates removals mid-loop.
            lock (lockTimer)
            {
                foreach (var pair in funcsDic.ToList())
                {
                    var key = pair.Key;
                    var func = pair.Value;
                    // Example with Seconds 3 and Count 0: ticks one and two raise Count to 1 and
                    // 2; on tick three 2+1 is not below 3, so Count resets and the callback runs,
                    // every three seconds. A Seconds of 1 or less runs it every tick, and a higher
                    // starting Count brings the first run forward.
                    if (key.Count + 1 < key.Seconds)
                    {
                        key.Count += 1;
                    }
                    else
                    {
                        key.Count = 0;
                        try
                        {
                            if (!func())
                            {
                                funcsDic.TryRemove(key, out _);
                            }
                        }
                        catch (Exception e)
                        {
                            LogOutHelper.ClientLog.Error($"singletask:{key.Name}",e);
                        }
                        
                    }
                }
            }
        }
    }

    public class SingleTaskKey
    {
        public int Count { get; set; }
        public int Seconds { get; set; }
        public string Name { get; set; }

        public SingleTaskKey(string name, int seconds, int count)
        {
            Name = name;
            Seconds = seconds;
            Count = count;
        }
    }
}
