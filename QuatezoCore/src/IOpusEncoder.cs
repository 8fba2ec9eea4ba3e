namespace Quatezo.Core;

// Opus encode/decode ports; libopus backs them through P/Invoke.
public interface IOpusEncoder
{
    /// <summary>One frame of 16-bit samples; null when the encoder
    /// yields nothing for the frame.</summary>
    byte[]? Encode(short[] frame);

    /// <summary>The encoder lookahead (codec delay) in 48 kHz samples.</summary>
    int Lookahead { get; }
}

/// <summary>
/// Plain decode port without concealment or FEC.
/// </summary>
public interface IOpusDecoder
{
    /// <summary>Decoded sample count, or a negative rc.</summary>
    int Decode(byte[] packet, short[] pcm);
}
