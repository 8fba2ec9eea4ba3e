namespace Quatezo.Core.Calls;

// Injected clock + timer port.
public interface ICallClock
{
    // Milliseconds, monotonic.
    long NowMs { get; }

    // One-shot timer: Dispose cancels before the delay elapses.
    System.IDisposable Post(int delayMs, System.Action action);
}
