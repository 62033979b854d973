/*
 * Runs an async function to completion on the calling thread by installing a single-thread
 * synchronization context, so each await resumes on this thread instead of a pool thread. When the
 * task finishes, its continuation ends the message loop. GetResult then rethrows any exception,
 * and the previous context is restored in every case.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace ObbeRo.includes.printing.HtmlToPDF
{
    public static class AsyncContext
    {
        public static void Run(Func<Task> func)
        {
            var prevCtx = SynchronizationContext.Current;
            try
            {
                var syncCtx = new SingleThreadSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(syncCtx);

                var task = func();
                // This continuation runs on the default scheduler, not in the loop, so it can end
                // the loop while the loop is blocked waiting for work.
                task.ContinueWith(delegate { syncCtx.Complete(); }, TaskScheduler.Default);

                syncCtx.RunOnCurrentThread();
                task.GetAwaiter().GetResult();
            }
            finally { SynchronizationContext.SetSynchronizationContext(prevCtx); }
        }
    }
}
