using System.Buffers.Binary;

namespace Quatezo.Core;

/// A voice message: decoding a recording for listening, the waveform drawn from its
/// levels, and the WAV file it is played from.
public static class VoiceMessage
{
    public const int Bars = 64;
    const int MaxFrame = 5760; //the longest frame Opus puts in one packet

    /// The decoded samples of a piece: the pre-skip of its opening frames swallowed, and
    /// no more samples than the granule position promises. Null when the bytes are not
    /// a recording this writer made.
    public static (short[] Pcm, byte[] Waveform)? Decode(ReadOnlySpan<byte> ogg, IOpusDecoder decoder)
    {
        var stream = OggOpusReader.Parse(ogg);
        if (stream == null) return null;
        var skip = stream.PreSkip;
        // With a granule no greater than pre-skip the limit is lifted and every decoded sample is
        // kept.
        var remaining = stream.Granule > stream.PreSkip ? stream.Granule - stream.PreSkip : long.MaxValue;
        var samples = new List<short>();
        var levels = new List<float>();
        // One buffer of the largest frame, 120 ms at 48 kHz, reused for each packet.
        var mono = new short[MaxFrame];
        foreach (var packet in stream.Packets)
        {
            if (remaining <= 0) break;
            var decoded = decoder.Decode(packet, mono);
            if (decoded <= 0) continue;
            // Pre-skip can span several packets; each one consumes what it can, e.g. 312 of a 960
            // frame.
            var lead = Math.Min(skip, decoded);
            skip -= lead;
            var take = (int)Math.Min(decoded - lead, remaining);
            if (take <= 0) continue;
            remaining -= take;
            var energy = 0d;
            for (var i = lead; i < lead + take; i++)
            {
                samples.Add(mono[i]);
                var v = mono[i] / 32768d;
                energy += v * v;
            }
            // One level per packet that kept samples, the RMS of only those samples.
            levels.Add((float)Math.Sqrt(energy / take));
        }
        return (samples.ToArray(), Waveform(levels));
    }

    /// Levels condensed to the waveform Telegram carries, each 0–255 against the loudest
    /// stretch — what the client draws the shape of a note from.
    public static byte[] Waveform(IReadOnlyList<float> levels)
    {
        if (levels.Count == 0) return new byte[Bars];
        var averages = new float[Bars];
        for (var i = 0; i < Bars; i++)
        {
            var from = i * levels.Count / Bars;
            // Each bar gets at least one level; with 10 levels bar 0 covers index 0 and bar 7
            // index 1.
            var until = Math.Min(Math.Max(from + 1, (i + 1) * levels.Count / Bars), levels.Count);
            averages[i] = until > from ? levels.Skip(from).Take(until - from).Average() : 0;
        }
        // The floor keeps silence from dividing by zero; every bar is then 0.
        var peak = Math.Max(averages.Max(), 0.0001f);
        // The loudest bar maps to 255; one at half its level maps to 127.
        return averages.Select(v => (byte)Math.Min(255, v / peak * 255)).ToArray();
    }

    /// A little-endian 16-bit mono PCM RIFF at 48 kHz — what playback knows how to play.
    public static byte[] Wav(short[] pcm)
    {
        var output = new byte[44 + pcm.Length * 2];
        var span = output.AsSpan();
        "RIFF"u8.CopyTo(span);
        // RIFF size is the file length less the 8 bytes of "RIFF" and this field.
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], (uint)(36 + pcm.Length * 2));
        "WAVEfmt "u8.CopyTo(span[8..]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(span[20..], 1);                          //PCM
        BinaryPrimitives.WriteUInt16LittleEndian(span[22..], 1);                          //channels
        BinaryPrimitives.WriteUInt32LittleEndian(span[24..], OggOpus.SampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(span[28..],
            96_000); //byte rate: sampling rate * channels * 2
        BinaryPrimitives.WriteUInt16LittleEndian(span[32..], 2);                          //block align
        BinaryPrimitives.WriteUInt16LittleEndian(span[34..], 16);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[40..], (uint)(pcm.Length * 2));
        // Copies the samples' memory as-is, which is little-endian only on little-endian hardware.
        System.Runtime.InteropServices.MemoryMarshal.AsBytes(pcm.AsSpan()).CopyTo(span[44..]);
        return output;
    }
}

/// One recording: microphone samples in, encoded frames out and Level updated for the
/// meter.
public sealed class VoiceRecording
{
    public const int FrameSamples = 960; //20 ms at 48 kHz — one Opus packet
    public const int BitRate = 32_000;
    readonly IOpusEncoder encoder;
    readonly OggOpusWriter writer;
    readonly int preSkip;
    readonly List<short> pending = [];
    readonly List<float> levels = new();
    long inputSamples;

    public VoiceRecording(IOpusEncoder encoder, Stream output)
    {
        this.encoder = encoder;
        // The encoder's lookahead becomes the header's pre-skip, which playback discards.
        preSkip = encoder.Lookahead;
        writer = new OggOpusWriter(output, preSkip);
    }

    /// How much has been recorded, in milliseconds.
    public long DurationMs => inputSamples * 1000 / OggOpus.SampleRate;
    /// Loudness of the frame just closed, 0–1: what the composer's meter shows.
    public float Level { get; private set; }

    public void Feed(ReadOnlySpan<short> samples)
    {
        pending.AddRange(samples);
        inputSamples += samples.Length;
        while (pending.Count >= FrameSamples)
        {
            var frame = pending.GetRange(0, FrameSamples).ToArray();
            pending.RemoveRange(0, FrameSamples);
            var energy = 0d;
            foreach (var s in frame)
            {
                var v = s / 32768d;
                energy += v * v;
            }
            var rms = (float)Math.Sqrt(energy / FrameSamples);
            levels.Add(rms);
            // Scaled by four so speech fills the meter; an RMS of 0.25 or more shows full.
            Level = Math.Min(1, rms * 4);
            var packet = encoder.Encode(frame);
            // A frame with no packet adds no samples to the writer, so the length can fall short.
            if (packet != null) writer.Append(packet, FrameSamples);
        }
    }

    /// Finishes the file — the last partial frame zero-padded, an end-of-stream page — and
    /// hands back the length in milliseconds and the waveform. Null when nothing was
    /// recorded, so the caller drops the file instead of sending an empty note.
    public (long DurationMs, byte[] Waveform)? Finish()
    {
        if (inputSamples == 0)
        {
            writer.Dispose();
            return null;
        }
        // Encode padded frames until the audio plus the encoder's pre-skip is covered.
        var finalGranule = inputSamples + preSkip;
        var written = writer.SamplesWritten;
        while (written < finalGranule)
        {
            // Pads the rest with silence; a full frame of zeros when nothing is pending.
            pending.AddRange(new short[FrameSamples - pending.Count]);
            var packet = encoder.Encode(pending.ToArray());
            if (packet == null) break;
            // The last packet counts only up to the final granule, so the end trims the padding.
            var allotted = (int)Math.Min(FrameSamples, finalGranule - written);
            writer.Append(packet, allotted);
            written += allotted;
            pending.Clear();
        }
        writer.Finish();
        writer.Dispose();
        return (DurationMs, VoiceMessage.Waveform(levels));
    }
}
