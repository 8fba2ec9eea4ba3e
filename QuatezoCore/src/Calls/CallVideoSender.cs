namespace Quatezo.Core.Calls;

/// <summary>The outgoing half of a call's video: polls the link's target for bitrate, pause, frame-rate divisor and quality step, has the encoder follow
/// each change, re-fits the encoder's size when the step or the camera's native size changes, and asks for keyframes when the link needs one.</summary>
public sealed class CallVideoSender
{
    private const long PollMs = 1000L;

    // How often a keyframe may be asked for when the link keeps reporting that it needs one.
    private const long KeyframeAskEveryMs = 500L;

    private const int Align = 16;

    private const int SendOk = 0;

    private const int SendTooLarge = -3;

    private const int SendIdrPending = 2;

    private const int SendFrameRejected = 3;

    private readonly ICallVideoLink link;

    private readonly ICallVideoEncoder encoder;

    private int cameraWidth;

    private int cameraHeight;

    private long? lastPollMs;
    private long? lastKeyframeAskMs;

    // The bitrate the encoder is being told to produce — the link's target when it has one, else the ceiling.
    private int regulatedBitrate;
    private int captured;
    private int? step;

    /// <summary>Whether video is currently paused, as of the last poll of the link's target.</summary>
    public bool Paused { get; private set; }

    /// <summary>The encoder's current width and height. Changes when <see cref="UseCamera"/> reports a new native size, or when a new quality step changes
    /// the budget.</summary>
    public (int Width, int Height) Size { get; private set; }

    /// <summary>The bitrate the encoder is currently being told.</summary>
    public int Bitrate => regulatedBitrate;

    /// <summary>How many frames this sender has sent successfully over its whole life.</summary>
    public int Sent { get; private set; }

    /// <summary>How many frames the link refused for being too large.</summary>
    public int TooLarge { get; private set; }

    /// <summary>Raised when the encoder's size changes mid-call, with the new width and height.</summary>
    public event Action<int, int> Resized;

    private long firstMs = -1L;
    private int frameDivisor = 1;

    public CallVideoSender(ICallVideoLink link, ICallVideoEncoder encoder, int cameraWidth, int cameraHeight, int ceilingBps)
    {
        (this.link, this.encoder, this.cameraWidth, this.cameraHeight) = (link, encoder, cameraWidth, cameraHeight);

        link.SetVideoBitrateRange(link.VideoQualityFloor(), ceilingBps, ceilingBps);
        var initial = link.Target();
        // A link with no target yet starts the encoder at the ceiling.
        regulatedBitrate = initial.VideoBitrateBps > 0 ? initial.VideoBitrateBps : ceilingBps;
        step = initial.QualityStep;
        Size = Budget(step);
    }

    // The size for a quality step: the camera size fitted to the step's pixel budget, or the camera size itself when the step has none.
    private (int Width, int Height) Budget(int? at)
        => at is int i && link.StepSize(i) is { } cap
            ? VideoFit.Fit(cameraWidth, cameraHeight, (long)cap.Item1 * cap.Item2, Align)
            : (cameraWidth, cameraHeight);

    /// <summary>Rebinds the sender to the camera's native frame size. A no-op when the size is unchanged, and raises <see cref="Resized"/> only when the
    /// fitted size actually changes.</summary>
    public void UseCamera(int width, int height)
    {
        if (width == cameraWidth && height == cameraHeight) return;
        (cameraWidth, cameraHeight) = (width, height);
        var fitted = Budget(step);
        if (fitted == Size) return;
        Size = fitted;
        Resized?.Invoke(fitted.Width, fitted.Height);
    }

    /// <summary>Whether the frame just captured should be encoded and sent rather than dropped for pause or the frame-rate divisor. Call it for every
    /// captured frame.</summary>
    public bool Captured(long nowMs)
    {
        // The first captured or encoded frame fixes the zero point of the presentation time
        // stamps.
        if (firstMs < 0) firstMs = nowMs;
        Follow(nowMs);
        captured++;
        // With a divisor of 2, every second captured frame is sent; paused frames still advance
        // the count.
        return !Paused && captured % frameDivisor == 0;
    }

    /// <summary>Hands an encoded unit to the link, with its presentation time stamp and whether it is a keyframe, and applies the link's verdict.</summary>
    public int Encoded(byte[] unit, bool keyframe, long nowMs)
    {
        if (firstMs < 0) firstMs = nowMs;
        // Time stamps count milliseconds since the first frame and are clamped at zero should the
        // clock go back.
        var status = link.Send(unit, (uint)Math.Max(0L, nowMs - firstMs), keyframe);
        if (status == SendOk)
        {
            Sent++;
        }
        else if (status == SendTooLarge)
        {
            TooLarge++;

            // Forget the last poll, so the next frame reads the link's target again.
            lastPollMs = null;
        }
        else if (status is SendIdrPending or SendFrameRejected)
        {
            // The far end needs a keyframe; ask for one, at most once per KeyframeAskEveryMs.
            if (lastKeyframeAskMs is null || nowMs - lastKeyframeAskMs.Value >= KeyframeAskEveryMs)
            {
                lastKeyframeAskMs = nowMs;
                encoder.RequestKeyframe();
            }
        }

        return status;
    }

    // Reads the link's target at most once per PollMs and has the encoder follow it.
    private void Follow(long nowMs)
    {
        if (lastPollMs is { } last && nowMs - last < PollMs)
        {
            return;
        }
        lastPollMs = nowMs;
        var target = link.Target();
        // A target with no bitrate leaves pause, divisor and step unchanged until a later poll.
        if (target.VideoBitrateBps <= 0) return;
        if (target.VideoBitrateBps != regulatedBitrate)
        {
            regulatedBitrate = target.VideoBitrateBps;
            encoder.SetBitrate(regulatedBitrate);
        }
        // A keyframe is asked for on resume, as the far end has had no frames to decode from while
        // paused.
        if (Paused && !target.VideoPaused) encoder.RequestKeyframe();
        Paused = target.VideoPaused;
        frameDivisor = target.FpsDivisor;
        if (target.QualityStep != step)
        {
            step = target.QualityStep;
            var fitted = Budget(step);
            if (fitted != Size)
            {
                Size = fitted;
                Resized?.Invoke(fitted.Width, fitted.Height);
            }
        }
    }
}
