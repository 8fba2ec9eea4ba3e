namespace Quatezo.Core.Calls;

/// <summary>
/// Call-side decoder port adding loss handling to plain Decode.
/// </summary>
public interface ICallOpusDecoder
{
    /// <summary>Decoded sample count, or a negative rc.</summary>
    int Decode(byte[] packet, short[] pcm);

    /// <summary>Concealment for one missing frame.</summary>
    int Conceal(short[] pcm);

    /// <summary>In-band FEC recovery: a lost frame is reconstructed from
    /// the packet that follows it.</summary>
    int Recover(byte[] following, short[] pcm);
}
