/*
 * Opus encoder port with bitrate, in-band FEC and expected-loss settings; Encode may return null.
 */
namespace Quatezo.Core.Calls;

public interface ICallOpusEncoder
{
    byte[]? Encode(short[] frame);
    void SetBitrate(int bitRate);
    void SetFec(bool on);
    void SetPacketLossPercent(int percent);
}
