namespace Quatezo.Core.Calls;

// Injected clock + timer port.
public interface ICallClock
{
    // Milliseconds, monotonic.
    long NowMs { get; }

    // One-shot timer: Dispose cancels before the delay elapses.
    IDisposable Post(int delayMs, Action action);
}
