using System;
using Avalonia.Threading;
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Handlers;

namespace ObbeRo.Mac.Browser;

/// <summary>
/// Cef asks for its next turn here, and this answers on cef's terms: a request
/// at or under zero runs it now, and anything else waits at most
/// <see cref="MaxDelayMs"/>. After every turn the next one follows within
/// <see cref="MaxDelayMs"/>.
///
/// The timer is Avalonia's, on Avalonia's thread.
/// </summary>
internal sealed class MessagePump : BrowserProcessHandler
{
    private const int MaxDelayMs = 33;

    // A request that arrives during a turn is answered right after it ends.
    private bool working;
    private bool askedDuringWork;

    public MessagePump()
    {
        timer.Tick += (_, _) => DoWork();
    }

    protected override void OnScheduleMessagePumpWork(long delayMs)
    {
        // Cef may call from any thread; posting moves the decision onto the UI thread, where
        // working and the timer are touched.
        Dispatcher.UIThread.Post(() => Schedule(delayMs));
    }

    private void Schedule(long delayMs)
    {
        if (working)
        {
            // DoMessageLoopWork can ask again while it runs; a nested turn is not started, the
            // request is remembered instead.
            askedDuringWork = true;
            return;
        }
        if (delayMs <= 0)
            DoWork();
        else
            RunIn(Math.Min(delayMs, MaxDelayMs));
    }

    private void DoWork()
    {
        // Stops a pending timer so a turn requested now is not followed by a second, timer-driven
        // one.
        timer.Stop();

        working = true;
        askedDuringWork = false;
        CefRuntime.DoMessageLoopWork();
        working = false;

        if (askedDuringWork)
            Dispatcher.UIThread.Post(DoWork);
        else
            RunIn(MaxDelayMs);
    }

    private void RunIn(long delayMs)
    {
        timer.Stop();
        timer.Interval = TimeSpan.FromMilliseconds(delayMs);
        timer.Start();
    }

    private readonly DispatcherTimer timer = new DispatcherTimer();
}
