/*
 * Waits for a task up to a timeout, returning true if it finished first and false if the delay
 * elapsed or ct was cancelled. The task itself keeps running, and its exception is not rethrown.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace util.fiscal.io
{
    public static class TaskExtensions
    {
        /// <summary>
        /// WhenAny hands back whichever task completes first. A cancelled ct completes the delay
        /// task as cancelled, so cancellation also gives false rather than throwing.
        /// </summary>
        public static async Task<bool> WaitAsync<T>(this Task<T> t, TimeSpan timeout, CancellationToken ct = default(CancellationToken))
            => await Task.WhenAny(t, Task.Delay(timeout, ct)) == t;

        public static async Task<bool> WaitAsync(this Task t, TimeSpan timeout, CancellationToken ct = default(CancellationToken))
            => await Task.WhenAny(t, Task.Delay(timeout, ct)) == t;
    }
}
