namespace Quatezo.Core.Calls;

// The microphone comes back in device-sized blocks, the encoder wants packet
// frames.
public sealed class CallCaptureFrames
{
    private readonly short[] frame = new short[CallAudioSender.FrameSamples];
    private int filled;

    public void Add(ReadOnlySpan<float> samples, Action<short[]> emit)
    {
        foreach (var sample in samples)
        {
            // Clamps before casting, so out-of-range floats saturate rather than wrap.
            frame[filled++] = (short)Math.Clamp(sample * 32767f, -32768f, 32767f);
            if (filled < frame.Length)
            {
                continue;
            }

            filled = 0;
            // The same array is reused for the next frame, so emit must copy it if it keeps the
            // samples.
            emit(frame);
        }
    }
}
