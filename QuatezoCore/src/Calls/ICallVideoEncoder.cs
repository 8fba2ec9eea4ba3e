/*
 * Video encoder port that lets callers change the bitrate and request a keyframe.
 */
namespace Quatezo.Core.Calls;

public interface ICallVideoEncoder
{
    void SetBitrate(int bps);
    void RequestKeyframe();
}
