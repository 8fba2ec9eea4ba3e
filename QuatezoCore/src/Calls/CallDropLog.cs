namespace Quatezo.Core.Calls;

// A queue that keeps dropping is the same fault over and over. One line per
// second says it all without the log filling up.
public sealed class CallDropLog
{
    private const long WindowMs = 1_000;

    private readonly Func<long> nowMs;
    private readonly object gate;

    private int pending;
    private int total;
    private long? lastLineMs;

    public CallDropLog(Func<long> nowMs)
    {
        this.nowMs = nowMs;
        gate = new object();
    }

    public string? Note(Func<string> detail)
    {
        lock (gate)
        {
            total += 1;
            pending += 1;
            var now = nowMs();
            // Within a second of the last line, the drop is only counted.
            if (lastLineMs is { } at && now - at < WindowMs)
            {
                return null;
            }

            var queued = pending;
            pending = 0;
            lastLineMs = now;
            // Example: five drops within a window give one line on the next drop after it closes,
            // reporting 5 or more.
            return queued == 1 ? detail() : $"{detail()} ({queued} since the last such line)";
        }
    }

    // Everything lost since this was last read, so the call's own report is
    // whole even where its log lines were held back.
    public int TakeTotal()
    {
        lock (gate)
        {
            int taken = total;
            total = pending = 0;
            // Resetting the window lets the next drop log at once.
            lastLineMs = default;
            return taken;
        }
    }
}
