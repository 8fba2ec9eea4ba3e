/*
 * Gives a millisecond clock from one stopwatch shared by every instance, plus one-shot delayed
 * actions whose timer hands each action to the dispatch.
 */
using System.Diagnostics;

namespace Quatezo.Core.Calls;

// Timer callbacks land on thread pool threads, so every one is handed to the
// dispatch given at construction.
public sealed class SystemCallClock : ICallClock
{
    private static readonly Stopwatch Watch = Stopwatch.StartNew();

    private Action<Action> dispatch;

    public SystemCallClock(Action<Action> dispatch)
    {
        this.dispatch = dispatch;
    }

    public long NowMs => Watch.ElapsedMilliseconds;

    public static long Now => Watch.ElapsedMilliseconds;

    public IDisposable Post(int delayMs, Action action)
    {
        var posted = new Posted();
        // A negative delay fires at once, and the infinite period makes the timer fire only once.
        posted.Timer = new Timer(
            _ => dispatch(() =>
            {
                if (!posted.Cancelled)
                {
                    action();
                }
            }),
            state: null,
            Math.Max(0, delayMs),
            Timeout.Infinite);

        return posted;
    }

    private sealed class Posted : IDisposable
    {
        public volatile bool Cancelled;
        public Timer? Timer;

        public void Dispose()
        {
            // The flag is checked inside the dispatched action, so cancelling also stops a
            // callback already handed to the dispatch.
            Cancelled = true;
            Timer?.Dispose();
        }
    }
}
