namespace Quatezo.Core.Calls;

// A mono pcm16 ring: the writer waits while it is full, and a shortfall on
// the reading side is padded with silence rather than waited on. Underruns
// are counted.
public sealed class CallPlayoutRing : ICallAudioSink
{
    private readonly short[] ring;
    private readonly object gate;
    private int head;
    private int count;
    private bool closed;
    private int underruns;

    public CallPlayoutRing(int capacitySamples)
    {
        // Capacity is in samples, not bytes or milliseconds.
        ring = new short[capacitySamples];
        gate = new object();
    }

    public int Underruns
    {
        get
        {
            lock (gate)
            {
                return underruns;
            }
        }
    }

    public void Write(short[] pcm)
    {
        lock (gate)
        {
            var offset = 0;
            // Close ends the wait; whatever of pcm has not been copied yet is dropped.
            while (!closed)
            {
                if (count == ring.Length)
                {
                    // Blocks until Read frees space or Close is called.
                    Monitor.Wait(gate);
                    continue;
                }

                // Copies as much as fits now. A write larger than the ring goes in over several
                // waits.
                var chunk = Math.Min(pcm.Length - offset, ring.Length - count);
                for (var i = 0; i < chunk; i += 1)
                {
                    ring[(head + count + i) % ring.Length] = pcm[offset + i];
                }

                count += chunk;
                offset += chunk;
                if (offset == pcm.Length)
                {
                    return;
                }
            }
        }
    }

    public void Read(Span<float> into)
    {
        lock (gate)
        {
            var take = Math.Min(into.Length, count);
            for (var i = 0; i < take; i += 1)
            {
                // Scales pcm16 to [-1, 1).
                into[i] = ring[(head + i) % ring.Length] / 32768f;
            }

            into[take..].Clear();
            head = (head + take) % ring.Length;
            count -= take;

            // A shortfall after Close is the shutdown tail, not a fault.
            if (take < into.Length && !closed)
            {
                underruns += 1;
            }

            // Wakes a writer blocked on a full ring.
            Monitor.PulseAll(gate);
        }
    }

    public void Close()
    {
        lock (gate)
        {
            closed = true;
            Monitor.PulseAll(gate);
        }
    }
}
