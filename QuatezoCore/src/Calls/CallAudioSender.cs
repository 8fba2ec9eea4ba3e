namespace Quatezo.Core.Calls;

// Encodes the microphone into the call on whole frames, stamps each packet
// with a timestamp paced on the capture clock, and follows the call's bitrate
// and loss targets.
public sealed class CallAudioSender
{
    /// <summary>
    /// 960 samples at 48 kHz is one 20 ms frame.
    /// </summary>
    public const int FrameSamples = 960; // 20 ms at 48 kHz.

    private const int SilentFramesToWarn = 50;

    private readonly ICallOpusEncoder encoder;
    private readonly int bitrateCeiling;
    private readonly Func<byte[], uint, bool> send;
    private readonly Func<CallMediaTarget> target;

    private bool first = true;
    private long lastPts;
    private long lastCaptureMs;
    private int framesSinceLossCheck;
    private int encoderLossPercent;
    private int regulatedBitrate;
    private int silentFrames;

    public volatile bool Muted;

    public CallAudioSender(
        ICallOpusEncoder encoder,
        int bitrateCeiling,
        Func<byte[], uint, bool> send,
        Func<CallMediaTarget> target,
        long startMs)
    {
        lastCaptureMs = startMs;
        this.encoder = encoder;
        this.bitrateCeiling = bitrateCeiling;
        this.send = send;
        this.target = target;
        encoder.SetBitrate(bitrateCeiling);
    }

    public event Action<bool>? SilenceChanged;

    public bool SeemsSilent { get; private set; }

    public void Feed(short[] frame, long nowMs)
    {
        // The timestamp advances by the capture time between frames, at least
        // one and at most 200 after a long stall.
        var nominal = nowMs - lastCaptureMs;
        // The first frame steps by the raw gap, floored at zero. After that, a gap of zero or less
        // counts as 1, one above 500 counts as 200, and anything else is taken as is.
        var step = first ? Math.Max(0, nominal) : nominal <= 0 ? 1 : nominal > 500 ? 200 : nominal;

        var pts = lastPts + step;
        first = false;
        lastPts = pts;
        lastCaptureMs = nowMs;

        // The timestamp still advances while muted, so it does not jump back when unmuted.
        if (Muted)
        {
            return;
        }

        // Bitrate and loss targets are read once every 50 frames, reusing the silence threshold as
        // the interval.
        if (++framesSinceLossCheck >= SilentFramesToWarn)
        {
            framesSinceLossCheck = 0;
            var current = target();

            // A zero or negative bitrate from the target leaves the encoder unchanged.
            if (current.AudioBitrateBps > 0 && current.AudioBitrateBps != regulatedBitrate)
            {
                // Never past what opened the call.
                regulatedBitrate = current.AudioBitrateBps;
                encoder.SetBitrate(Math.Min(current.AudioBitrateBps, bitrateCeiling));
            }

            if (current.AudioLossPercent != encoderLossPercent)
            {
                encoderLossPercent = current.AudioLossPercent;
                // FEC turns on for any loss above zero.
                encoder.SetFec(current.AudioLossPercent > 0);
                encoder.SetPacketLossPercent(current.AudioLossPercent);
            }
        }

        var packet = encoder.Encode(frame);
        if (packet is null || packet.Length <= 0)
        {
            return;
        }

        // The timestamp is truncated to 32 bits and wraps.
        send(packet, (uint)pts);

        // Quiet mic frames encode to packets of at most two bytes. Fifty of
        // them in a row is a mic that seems to deliver only silence, and the
        // event says so.
        if (packet.Length <= 2)
        {
            // Uses == rather than >=, so the event fires once per silent run.
            if (++silentFrames == SilentFramesToWarn && !SeemsSilent)
            {
                SeemsSilent = true;
                SilenceChanged?.Invoke(true);
            }

            return;
        }

        // Any larger packet ends the silent run and clears the flag.
        silentFrames = 0;
        if (SeemsSilent)
        {
            SeemsSilent = false;
            SilenceChanged?.Invoke(false);
        }
    }
}
