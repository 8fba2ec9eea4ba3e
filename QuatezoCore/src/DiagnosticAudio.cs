namespace Quatezo.Core;

/// <summary>Audio helpers for diagnostics: the codec round trip and the mic level.</summary>
public static class DiagnosticAudio
{
    /// <summary>
    /// Samples per codec frame; every frame passed to the encoder has exactly this length.
    /// </summary>
    public const int FrameSamples = 960;
    public const int MaxSeconds = 30;

    /// <summary>Encodes and decodes back through the production codec frame by frame; frames that
    /// fail to encode or decode stay silent.</summary>
    public static float[] RoundTrip(IReadOnlyList<float> pcm, IOpusEncoder encoder, IOpusDecoder decoder)
    {
        // Rounded up so the last partial frame is kept, zero-padded; 2000 samples give 3 frames
        // and 2880 output samples.
        var frames = (pcm.Count + FrameSamples - 1) / FrameSamples;
        var output = new float[frames * FrameSamples];
        var input = new short[FrameSamples];
        var back = new short[FrameSamples];
        for (var f = 0; f < frames; f++)
        {
            for (var index = 0; index < FrameSamples; index++)
            {
                var i = f * FrameSamples + index;
                // Clamped because input above 1.0 would overflow a 16-bit sample.
                input[index] = i < pcm.Count ? (short)Math.Clamp(pcm[i] * 32767f, -32768f, 32767f) : (short)0;
            }
            var bytes = encoder.Encode(input);
            if (bytes == null || decoder.Decode(bytes, back) <= 0) continue;
            for (var index = 0; index < FrameSamples; index++)
                output[f * FrameSamples + index] = back[index] / 32768f;
        }
        return output;
    }

    /// <summary>RMS through a fourth-root curve so normal speech fills the meter.</summary>
    public static float Level(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0) return 0;
        double sum = 0;
        foreach (var sample in samples) sum += sample * sample;
        // The fourth root lifts quiet input: a mean square of 0.0001 gives an RMS of 0.01 and a
        // level of 0.1. Capped at 1.
        return (float)Math.Min(1, Math.Sqrt(Math.Sqrt(sum / samples.Length)));
    }
}
