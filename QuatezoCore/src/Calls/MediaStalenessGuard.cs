namespace Quatezo.Core.Calls;

// Media staleness check. The baseline is the lowest gap between the
// observer clock and the frame pts seen so far, so constant latency is
// compensated and only the variable excess above it counts. The
// baseline only lowers (Math.Min).
public sealed class MediaStalenessGuard(double maxStaleMs, long anchorMs)
{
    private long anchorMs = anchorMs;

    /// <summary>The configured excess threshold, constant per session.</summary>
    public double MaxStaleMs { get; } = maxStaleMs;

    /// <summary>The lowest gap seen so far (ms); never rises. Null
    /// before the first Check.</summary>
    public double? BaselineMs { get; private set; }

    /// <param name="ptsMs">The frame's pts in milliseconds.</param>
    /// <param name="nowMs">The observer clock at the same instant.</param>
    public Result Check(long ptsMs, long nowMs)
    {
        // A smaller gap means the frame arrived relatively earlier; the smallest gap marks the
        // best case path delay.
        double gapMs = GapMs(ptsMs, nowMs);
        // The first Check sets the baseline to its own gap, so it always reports zero drift.
        double baseline = Math.Min(BaselineMs ?? gapMs, gapMs);
        BaselineMs = baseline;
        // Never negative, since the baseline is at most the current gap. Example: baseline 40, gap
        // 190 gives drift 150.
        double driftMs = gapMs - baseline;
        return new Result(driftMs > MaxStaleMs, gapMs, driftMs);
    }

    /// <summary>Pure gap, for the debug log; Check alone updates the
    /// baseline.</summary>
    public double GapMs(long ptsMs, long nowMs) => (double)(nowMs - anchorMs) - ptsMs;

    public readonly record struct Result(bool IsStale, double GapMs, double DriftMs);
}
