namespace Quatezo.Core.Calls;

/// <summary>The video channel of the call a <see cref="CallSession"/> holds, over the session's <see cref="QuatezoClient"/>: frames go out under the
/// session's own stream id.</summary>
public sealed class CallVideoLink(QuatezoClient client, CallSession session) : ICallVideoLink
{
    public void SetVideoBitrateRange(int floorBps, int startBps, int ceilingBps) => client.SetVideoBitrateRange(floorBps, startBps, ceilingBps);

    public int VideoQualityFloor() => QuatezoClient.VideoQualityFloor();

    public CallMediaTarget Target() => client.MediaTarget();

    // The library packs a step's frame size as width << 32 | height, nothing at or below zero; CallVideoSender multiplies the pair into the step's
    // pixel budget, so the pair is width and height.
    public (int Width, int Height)? StepSize(int step) =>
        QuatezoClient.VideoQualityStepSize(step) is var size and > 0 ? ((int)(size >> 32), (int)(size & 0xFFFFFFFFL)) : null;

    public int Send(byte[] unit, uint ptsMs, bool keyframe) => client.SendVideoFrame(session.LocalStreamId, ptsMs, keyframe, unit);
}
