using System;
using System.Threading.Tasks;

namespace VelvoBex.Commons
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for the task, but no longer than the timeout.
        /// </summary>
        public static async Task WithTimeout<T>(this Task<T> task, TimeSpan timeout)
        {
            await Task.WhenAny(task, Task.Delay(timeout));
        }
    }
}
