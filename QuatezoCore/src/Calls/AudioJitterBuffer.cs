namespace Quatezo.Core.Calls;

/// <summary>
/// One dedicated playout thread that pulls a frame every turn. The device sink blocks to
/// realtime, so the thread also self-paces against the absolute deadline of performed turns,
/// sleeping whenever it runs more than the allowed lead ahead.
/// </summary>
public sealed class AudioJitterBuffer : IDisposable
{
    /// <summary>
    /// 960 samples at 48 kHz is 20 ms of audio per frame.
    /// </summary>
    public const int FrameSamples = 960;

    /// <summary>
    /// 960 * 1000 / 48,000 = 20, an exact integer, so the pacing arithmetic does not drift.
    /// </summary>
    private const int FrameMs = FrameSamples * 1000 / 48_000;
    /// <summary>
    /// The playout loop may run at most this far ahead of wall-clock time, which is six frames of
    /// 20 ms.
    /// </summary>
    private const int MaxAheadMs = 120;

    private readonly ICallOpusDecoder decoder;
    private readonly AudioPlayoutQueue queue = new();
    private readonly object gate = new();
    /// <summary>
    /// Decode output is reused every turn. Only the playout thread touches pcm and the decoder.
    /// </summary>
    private readonly short[] pcm = new short[FrameSamples];
    /// <summary>
    /// This stays all zero and is written whenever a turn produces no audible frame.
    /// </summary>
    private readonly short[] silence = new short[FrameSamples];
    private readonly ICallAudioSink sink;
    private readonly Thread thread;

    private volatile bool running = true;

    public AudioJitterBuffer(ICallOpusDecoder decoder, ICallAudioSink sink)
    {
        this.decoder = decoder;
        this.sink = sink;
        // Highest priority and a dedicated thread keep playout steady. IsBackground keeps this
        // thread from holding the process open.
        thread = new Thread(Playout) { Name = "quatezo-audio-playout", IsBackground = true, Priority = ThreadPriority.Highest };
        thread.Start();
    }

    /// <summary>Frames held in the queue.</summary>
    public int BufferedFrameCount
    {
        // The queue is shared between Push callers and the playout thread, so every access goes
        // through gate.
        get { lock (gate) { return queue.Depth; } }
    }

    public void Push(int seq, byte[] payload)
    {
        // The timestamp is taken outside the lock, so time spent waiting for gate is not counted
        // as transit delay.
        var arrived = SystemCallClock.Now;
        lock (gate) { queue.Push(seq, payload, arrived); }
    }

    /// <summary>Queue counters since the last call.</summary>
    public AudioPlayoutQueue.Counters TakeCounters() { lock (gate) { return queue.TakeCounters(); } }

    public void Dispose()
    {
        running = false;
        // The wait is bounded at 500 ms, in case the sink is blocked. The thread ends after its
        // current turn once it sees running false.
        thread.Join(500);
    }

    private void Playout()
    {
        // Pacing uses an absolute origin rather than per-turn sleeps, so timing error does not
        // accumulate. After 100 turns the target time is origin + 2000 ms.
        var origin = SystemCallClock.Now;
        long performed = 0;
        while (running)
        {
            AudioPlayoutQueue.Turn turn;
            // Only the pull is under the lock. Decoding and the blocking sink write happen outside
            // it, so Push is never stalled by playout.
            lock (gate) { turn = queue.Pull(); }

            // a discarded packet is still decoded, unheard, so the decoder state stays in step
            var discard = turn.Discard;
            if (discard is not null) decoder.Decode(discard, pcm);

            // A failed decode of a present packet falls back to concealment, so a corrupt payload
            // becomes a concealed frame rather than silence.
            bool audible = turn.Step switch
            {
                AudioPlayoutQueue.Step.Play p => decoder.Decode(p.Payload, pcm) > 0 || decoder.Conceal(pcm) > 0,
                AudioPlayoutQueue.Step.Conceal => decoder.Conceal(pcm) > 0,
                // a failed recovery conceals the same turn, so the sink always sees a frame
                AudioPlayoutQueue.Step.Recover r => Recovered(r.Following, pcm) || decoder.Conceal(pcm) > 0,
                _ => false,
            };
            // Exactly one frame is written per turn, so performed counts frames handed to the
            // sink.
            sink.Write(audible ? pcm : silence);
            performed++;

            // For example, at performed = 10 the target is origin + 200 ms. If the clock reads
            // origin + 50, ahead is 150 and the thread sleeps 30 ms.
            var ahead = origin + performed * FrameMs - SystemCallClock.Now;
            if (ahead > MaxAheadMs) Thread.Sleep((int)(ahead - MaxAheadMs));
        }
    }

    /// <summary>Rebuilds a lost frame from the following packet's FEC data. On failure the
    /// queue is left as-is and false is returned; on success the queue notes the recovery.</summary>
    private bool Recovered(byte[] following, short[] into)
    {
        // A non-positive result means no samples were rebuilt. The recovery is then not counted,
        // and the caller conceals instead.
        if (decoder.Recover(following, into) <= 0) return false;
        lock (gate) { queue.NoteRecovered(); }
        return true;
    }
}
