namespace Quatezo.Core.Calls;

// All durations are milliseconds. The queue never sleeps and never reads a
// clock; the caller supplies arrival times and turns each answer into a tick
// on its own timer, so every decision below is reproducible.
public sealed class AudioPlayoutQueue
{
    /// <summary>
    /// Twenty milliseconds per frame, so sequence numbers convert to expected send times at this
    /// rate.
    /// </summary>
    public const double FrameMs = 20;

    /// <summary>
    /// Arrivals remembered for the spread estimate; at one per frame this is five seconds of
    /// history.
    /// </summary>
    private const int TransitWindow = 250;

    public const int MinTarget = 3;

    public const int MaxTarget = 20;

    // Frames this far ahead of what is wanted mean the queue is building a
    // backlog, and everything but the newest Target frames is dropped.
    public const int OverflowMargin = 25;

    public int Target { get; private set; } = MinTarget;

    /// <summary>
    /// One shared instance each, since these steps carry no payload.
    /// </summary>
    private static readonly Step ConcealStep = new Step.Conceal();
    private static readonly Step SilenceStep = new Step.Silence();

    private readonly Dictionary<int, byte[]> frames = [];
    private readonly double[] transit = new double[TransitWindow];

    private int? next;
    private bool started;
    private bool startedBefore;
    private bool waitedForGap;
    private int emptyPulls;
    private int pullsSinceSkip;
    private int pushesSinceRetarget;

    private int transitCount;
    private int transitAt;

    private Counters counters = new();

    public int Depth => frames.Count;

    public void Push(int seq, byte[] payload, double nowMs)
    {
        NoteArrival(seq, nowMs);

        // The first packet seen fixes where playback begins.
        next ??= seq;
        if (seq < next.Value)
        {
            // A gap passed before the packet got here. Once playback has
            // started it belongs to experience already past and is only
            // counted. Before that it is simply handed out when its turn
            // comes, whatever order the push came in.
            if (started)
            {
                counters.Late += 1;
                return;
            }

            next = seq;
        }

        // A duplicate sequence number replaces the payload held for it.
        frames[seq] = payload;

        if (frames.Count <= Target + OverflowMargin)
        {
            return;
        }

        // Keeps the newest Target sequence numbers. With Target 3 and 29 frames held, 26 are
        // dropped.
        var keep = frames.Keys.Order().TakeLast(Target).ToHashSet();
        counters.Overflowed += frames.Count - keep.Count;
        foreach (var key in frames.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            frames.Remove(key);
        }

        // Playback resumes at the oldest survivor, so the dropped span is never waited on.
        next = keep.Min();
    }

    public Turn Pull()
    {
        if (this.next is not { } next)
        {
            return new Turn(null, SilenceStep);
        }

        if (!started)
        {
            // Before playback starts, silence until Target frames have built up.
            if (frames.Count < Target)
            {
                return new Turn(null, SilenceStep);
            }

            // The first packet of a call starts at the floor and lets
            // measurement earn the slack back.
            if (!startedBefore)
            {
                startedBefore = true;
                transitCount = transitAt = 0;
                Target = MinTarget;
                counters.TargetPeakMs = 0;
            }

            started = true;
        }

        if (frames.Remove(next, out var payload))
        {
            this.next = next + 1;
            emptyPulls = 0;
            waitedForGap = false;
            counters.Played += 1;
            // Target is in frames but is multiplied by MaxTarget rather than FrameMs, so this sum
            // is in units of 20 per frame.
            counters.TargetSumMs += Target * MaxTarget;

            pullsSinceSkip += 1;
            var backlog = frames.Count - Target;
            // Skip period by backlog: 10 or more skips every 2nd pull, 4 to 9 every 5th, 2 or 3
            // every 15th, fewer never.
            var period = backlog >= 10 ? 2 : backlog >= 4 ? 5 : backlog >= 2 ? 15 : int.MaxValue;
            if (pullsSinceSkip >= period && frames.Remove(next + 1, out var discard))
            {
                // The frame due now is handed back and the one after it is
                // played in its place, so the backlog shrinks by a frame. The
                // larger the backlog, the more often this happens; below two
                // frames of backlog it stops.
                this.next = next + 2;
                pullsSinceSkip = 0;
                counters.Skipped += 1;
                // The skip only happens when the following frame is present; otherwise the period
                // is checked again on the next pull.
                return new Turn(payload, new Step.Play(discard!));
            }

            return new Turn(null, new Step.Play(payload));
        }

        if (frames.Count == 0)
        {
            // Nothing is queued. The first three empty turns are concealed,
            // later ones are silence, and after more than ten the call counts
            // as stopped, so the next packet waits for the buffer to fill again.
            emptyPulls += 1;
            if (emptyPulls > 10)
            {
                started = false;
            }

            return new Turn(null, emptyPulls <= 3 ? ConcealStep : SilenceStep);
        }

        // The frame due next is missing but later ones are here.
        var oldest = frames.Keys.Min();

        // A single queued frame means the gap may just be reordering, so it gets one pull of grace
        // before skipping.
        if (!waitedForGap && frames.Count == 1)
        {
            // Only one frame past the gap has arrived, so the missing one
            // gets one pull to come in late.
            waitedForGap = true;
            return new Turn(null, ConcealStep);
        }

        waitedForGap = false;
        counters.Concealed += 1;

        // A gap of more than five frames jumps straight to the oldest frame
        // held; a shorter one steps over the missing frame. When the frame
        // after it is here, the caller can rebuild the lost one from it.
        this.next = oldest - next > 5 ? oldest : next + 1;

        // This uses the local next, the missing frame's number, so next + 1 is the frame just
        // after the gap.
        if (!frames.TryGetValue(next + 1, out var following))
        {
            return new Turn(null, ConcealStep);
        }

        return new Turn(null, new Step.Recover(following));
    }

    public void NoteRecovered() => counters.Recovered += 1;

    // Counters start from a fresh instance rather than resetting the one here,
    // so TargetPeakMs simply begins again at zero for the next call.
    public Counters TakeCounters()
    {
        var drained = counters;
        counters = new Counters();
        return drained;
    }

    private void NoteArrival(int seq, double nowMs)
    {
        // Arrival time minus send time. The constant offset cancels in the spread, leaving only
        // jitter.
        transit[transitAt] = nowMs - seq * FrameMs;
        transitAt = (transitAt + 1) % TransitWindow;
        if (transitCount < TransitWindow)
        {
            transitCount += 1;
        }

        // The target is recomputed once every ten pushes, not on every push.
        if (++pushesSinceRetarget < 10)
        {
            return;
        }

        pushesSinceRetarget = 0;
        var minTransit = transit[0];
        var maxTransit = transit[0];
        for (var i = 1; i < transitCount; i += 1)
        {
            minTransit = Math.Min(minTransit, transit[i]);
            maxTransit = Math.Max(maxTransit, transit[i]);
        }

        // A spread of 45 ms gives ceil(2.25) + 2 = 5 frames.
        var wanted = (int)Math.Ceiling((maxTransit - minTransit) / FrameMs) + 2;
        wanted = Math.Clamp(wanted, MinTarget, MaxTarget);
        // Grows at once but shrinks by only one frame per recompute, so a brief calm does not
        // drain the slack.
        Target = wanted > Target ? wanted : Math.Max(wanted, Target - 1);
        // Uses the same Target * MaxTarget scale as TargetSumMs.
        counters.TargetPeakMs = Math.Max(counters.TargetPeakMs, Target * MaxTarget);
    }

    public abstract record Step
    {
        public sealed record Play(byte[] Payload) : Step;

        public sealed record Conceal : Step;

        public sealed record Recover(byte[] Following) : Step;

        public sealed record Silence : Step;
    }

    // Every turn says which payload, if any, goes back to the caller's free
    // list. A value type, so the turn itself allocates nothing.
    public readonly record struct Turn(byte[]? Discard, Step Step);

    public sealed class Counters
    {
        public int Played;
        public int Concealed;
        public int Recovered;
        public int Late;
        public int Skipped;
        public int Overflowed;

        public int TargetPeakMs;
        // Milliseconds, summed per played frame.
        public int TargetSumMs;

        /// <summary>
        /// Integer division. Zero before anything has played.
        /// </summary>
        public int AverageTargetMs => Played > 0 ? TargetSumMs / Played : 0;
    }
}
