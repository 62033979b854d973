/*
 * Queues posted callbacks and runs them one at a time on whichever thread calls
 * RunOnCurrentThread. That call blocks while the queue is empty and returns once Complete has been
 * called and the queue is drained. A Post after Complete throws, because adding to a completed
 * BlockingCollection throws.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace ObbeRo.includes.printing.HtmlToPDF
{
    public sealed class SingleThreadSynchronizationContext : SynchronizationContext
    {
        private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> queue =
            new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback d, object state)
        {
            queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
        }

        public void RunOnCurrentThread()
        {
            // TryTake with an infinite timeout returns false only after CompleteAdding has been
            // called and the queue is empty, which ends the loop.
            while (queue.TryTake(out var workItem, Timeout.Infinite))
                workItem.Key(workItem.Value);
        }

        public void Complete() { queue.CompleteAdding(); }
    }
}
