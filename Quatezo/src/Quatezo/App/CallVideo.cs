using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Threading;
using Quatezo.Core;
using Quatezo.Core.Calls;
using Windows.Win32;
using Windows.Win32.Media.MediaFoundation;

namespace Quatezo.App;

/// <summary>The newest picture of one side of a call's video, as BGRA, handed from a media thread to the window.</summary>
internal sealed class CallPicture
{
    private readonly object gate = new();
    private byte[] bgra = [];
    private int width, height, version;

    public void Put(byte[] from, int w, int h)
    {
        lock (gate)
        {
            if (bgra.Length != from.Length) bgra = new byte[from.Length];
            Buffer.BlockCopy(from, 0, bgra, 0, from.Length);
            (width, height) = (w, h);
            version++;
        }
    }

    /// <summary>The picture's size once it has changed since <paramref name="seen"/>; `into` is the caller's own buffer.</summary>
    public (int Width, int Height)? Take(ref int seen, ref byte[] into)
    {
        lock (gate)
        {
            if (version == seen || width == 0) return null;
            seen = version;
            if (into.Length != bgra.Length) into = new byte[bgra.Length];
            Buffer.BlockCopy(bgra, 0, into, 0, bgra.Length);
            return (width, height);
        }
    }
}

/// <summary>The local camera of a video call: each frame is fitted to the size CallVideoSender asks for, shown in the
/// picture-in-picture and, when the sender takes it, encoded and sent through the call's video link.</summary>
internal sealed class CallVideo : IDisposable
{
    private const int Fps = 30;
    private readonly CameraFeed feed;
    private readonly H264Encoder encoder;
    // The call's one sender, made at the first frame's size: a camera turned on again goes on with its timestamps.
    private readonly Func<int, int, CallVideoSender> senderFor;
    private readonly Thread thread;
    public readonly CallPicture Local = new();
    public event Action? LocalChanged;

    public CallVideo(string cameraId, H264Encoder encoder, Func<int, int, CallVideoSender> senderFor)
    {
        feed = new CameraFeed(cameraId, "[Call]");
        (this.encoder, this.senderFor) = (encoder, senderFor);
        thread = new Thread(Run) { Name = "quatezo-call-camera", IsBackground = true };
        thread.Start();
    }

    private void Run()
    {
        lock (CameraPreview.Camera)
            Send();
    }

    private void Send()
    {
        CallVideoSender? sender = null;
        FrameScaler? scaler = null;
        (int W, int H, int ToW, int ToH) scalerFor = default;
        byte[] bgra = [];
        try
        {
            if (!feed.Open())
            {
                AppLog.Write("[Call] the camera did not open");
                return;
            }
            while (feed.Next(out (int Width, int Height) size) is { } frame)
            {
                try
                {
                    sender ??= senderFor(size.Width, size.Height);
                    sender.UseCamera(size.Width, size.Height);
                    var (w, h) = sender.Size;
                    var now = SystemCallClock.Now;
                    var scaled = frame;
                    if ((w, h) != (size.Width, size.Height))
                    {
                        if (scaler is null || scalerFor != (size.Width, size.Height, w, h))
                        {
                            scaler?.Dispose();
                            scaler = new FrameScaler(H264Encoder.Nv12Type(size.Width, size.Height), w, h);
                            scalerFor = (size.Width, size.Height, w, h);
                        }
                        scaled = scaler.Scale(frame) ?? throw new InvalidOperationException("the frame was not scaled");
                    }
                    try
                    {
                        H264Decoder.ToBgra(scaled, w, h, ref bgra);
                        Local.Put(bgra, w, h);
                        LocalChanged?.Invoke();
                        if (sender.Captured(now))
                            encoder.Encode(scaled, w, h, now, (unit, keyframe) => sender.Encoded(unit, keyframe, now));
                    }
                    finally
                    {
                        if (scaled != frame) Mf.Release(scaled);
                    }
                }
                finally
                {
                    Mf.Release(frame);
                }
            }
        }
        catch (Exception e)
        {
            AppLog.Write("[Call] camera: " + e.Message);
        }
        finally
        {
            scaler?.Dispose();
            feed.Dispose();
        }
    }

    public void Dispose() => feed.Stop();
}

/// <summary>One of Media Foundation's H.264 transforms, fed a sample at a time; what comes out goes to a callback.</summary>
internal sealed unsafe class H264Transform : IDisposable
{
    public readonly IMFTransform Mft;

    public H264Transform(Guid clsid)
    {
        // MF_VERSION
        Mf.Check(PInvoke.MFStartup(0x20070u, 0));
        Mft = (IMFTransform)Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true)!)!;
    }

    /// <summary>A source-generated object's interface pointer, for the classic transform; the caller releases it.</summary>
    private static nint Pointer<T>(T value) => (nint)ComInterfaceMarshaller<T>.ConvertToUnmanaged(value);

    public void SetType(bool input, IMFMediaType type)
    {
        var p = Pointer(type);
        try
        {
            if (input) Mft.SetInputType(0, p, 0);
            else Mft.SetOutputType(0, p, 0);
        }
        finally { Marshal.Release(p); }
    }

    /// <summary>The transform's first output type, or null when it has none yet.</summary>
    public IMFMediaType? FirstOutputType()
    {
        if (Mft.GetOutputAvailableType(0, 0, out var p) < 0) return null;
        try { return UniqueComInterfaceMarshaller<IMFMediaType>.ConvertToManaged((void*)p); }
        finally { Marshal.Release(p); }
    }

    public void Begin()
    {
        Mft.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0);
        Mft.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0);
    }

    /// <summary>Feeds <paramref name="input"/> and drains the output until the transform wants more; a stream change
    /// (the decoder learning the picture's size) lets <paramref name="streamChanged"/> set the output type anew.</summary>
    public void Run(IMFSample input, Action<IMFSample> output, Action? streamChanged = null)
    {
        var sample = Pointer(input);
        try { Marshal.ThrowExceptionForHR(Mft.ProcessInput(0, sample, 0)); }
        finally { Marshal.Release(sample); }
        var changed = false;
        while (true)
        {
            MFT_OUTPUT_STREAM_INFO info;
            Mft.GetOutputStreamInfo(0, &info);
            IMFSample? mine = null;
            // A transform that does not bring its own samples writes into one of the size it asks for.
            if ((info.dwFlags & PInvoke.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES) == 0)
            {
                Mf.Check(PInvoke.MFCreateSample(out mine));
                Mf.Check(PInvoke.MFCreateMemoryBuffer(Math.Max(info.cbSize, 1u), out IMFMediaBuffer buffer));
                mine.AddBuffer(buffer);
                Mf.Release(buffer);
            }
            var data = new MFT_OUTPUT_DATA_BUFFER { pSample = mine is null ? 0 : Pointer(mine) };
            uint status;
            var hr = Mft.ProcessOutput(0, 1, &data, &status);
            if (data.pEvents != 0) Marshal.Release(data.pEvents);
            var got = data.pSample == 0 ? null : UniqueComInterfaceMarshaller<IMFSample>.ConvertToManaged((void*)data.pSample);
            if (data.pSample != 0) Marshal.Release(data.pSample);
            try
            {
                if (hr == PInvoke.MF_E_TRANSFORM_NEED_MORE_INPUT) return;
                // One change per input: a transform that keeps asking has not taken the new type, and that fails below.
                if (hr == PInvoke.MF_E_TRANSFORM_STREAM_CHANGE && streamChanged is not null && !changed)
                {
                    changed = true;
                    streamChanged();
                    continue;
                }
                Marshal.ThrowExceptionForHR(hr);
                if (got is not null) output(got);
            }
            finally
            {
                // Each wrapper holds its own reference, even where both stand for one sample.
                if (mine is not null) Mf.Release(mine);
                if (got is not null) Mf.Release(got);
            }
        }
    }

    public static unsafe byte[] Bytes(IMFSample sample)
    {
        sample.ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
        try
        {
            byte* data;
            uint length;
            buffer.Lock(&data, null, &length);
            try { return new ReadOnlySpan<byte>(data, (int)length).ToArray(); }
            finally { buffer.Unlock(); }
        }
        finally
        {
            Mf.Release(buffer);
        }
    }

    public static unsafe IMFSample Sample(byte[] bytes)
    {
        Mf.Check(PInvoke.MFCreateMemoryBuffer((uint)bytes.Length, out IMFMediaBuffer buffer));
        byte* data;
        buffer.Lock(&data, null, null);
        bytes.CopyTo(new Span<byte>(data, bytes.Length));
        buffer.Unlock();
        buffer.SetCurrentLength((uint)bytes.Length);
        Mf.Check(PInvoke.MFCreateSample(out IMFSample sample));
        sample.AddBuffer(buffer);
        Mf.Release(buffer);
        return sample;
    }

    public void Dispose() => Mf.Release(Mft);
}

/// <summary>The call's H.264 encoder (Media Foundation's software MFT), opened at the size CallVideoSender fits and
/// opened again when it changes; ICodecAPI carries the bitrate the sender follows and the keyframes it asks for.</summary>
internal sealed class H264Encoder : ICallVideoEncoder, IDisposable
{
    private H264Transform? transform;
    private (int W, int H) size;
    private int bitrate = 1_000_000;

    public static IMFMediaType Nv12Type(int w, int h) => VideoType(PInvoke.MFVideoFormat_NV12, w, h);

    private static IMFMediaType VideoType(Guid subtype, int w, int h)
    {
        Mf.Check(PInvoke.MFCreateMediaType(out IMFMediaType type));
        Mf.SetGuid(type, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Video);
        Mf.SetGuid(type, PInvoke.MF_MT_SUBTYPE, subtype);
        Mf.SetPair(type, PInvoke.MF_MT_FRAME_SIZE, (uint)w, (uint)h);
        Mf.SetPair(type, PInvoke.MF_MT_FRAME_RATE, 30, 1);
        Mf.SetPair(type, PInvoke.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
        Mf.SetUInt32(type, PInvoke.MF_MT_INTERLACE_MODE, (uint)MFVideoInterlaceMode.MFVideoInterlace_Progressive);
        return type;
    }

    public void SetBitrate(int bps)
    {
        bitrate = bps;
        (transform?.Mft as ICodecAPI)?.SetValue(PInvoke.CODECAPI_AVEncCommonMeanBitRate, (uint)bps);
    }

    public void RequestKeyframe() =>
        (transform?.Mft as ICodecAPI)?.SetValue(PInvoke.CODECAPI_AVEncVideoForceKeyFrame, 1u);

    /// <summary>Encodes one NV12 frame of w × h taken at <paramref name="nowMs"/>; each unit out goes to <paramref name="unit"/>
    /// with whether it holds an IDR slice.</summary>
    public void Encode(IMFSample nv12, int w, int h, long nowMs, Action<byte[], bool> unit)
    {
        if (transform is null || size != (w, h)) Open(w, h);
        nv12.SetSampleTime(nowMs * 10_000);
        nv12.SetSampleDuration(10_000_000 / 30);
        transform!.Run(nv12, s =>
        {
            var bytes = H264Transform.Bytes(s);
            unit(bytes, AnnexB.Split(bytes).Any(n => AnnexB.Type(n) == AnnexB.IdrSlice));
        });
    }

    private void Open(int w, int h)
    {
        transform?.Dispose();
        var t = new H264Transform(PInvoke.CLSID_CMSH264EncoderMFT);
        // The encoder takes its output type first, then the input it is to accept.
        var output = VideoType(PInvoke.MFVideoFormat_H264, w, h);
        Mf.SetUInt32(output, PInvoke.MF_MT_AVG_BITRATE, (uint)bitrate);
        t.SetType(false, output);
        var input = Nv12Type(w, h);
        t.SetType(true, input);
        Mf.Release(output);
        Mf.Release(input);
        t.Begin();
        (transform, size) = (t, (w, h));
        SetBitrate(bitrate);
    }

    public void Dispose() => transform?.Dispose();
}

/// <summary>The call's H.264 decoder: received units in, the newest picture out as BGRA in <see cref="Picture"/>.</summary>
internal sealed class H264Decoder : IDisposable
{
    private readonly H264Transform transform = new(PInvoke.CLSID_CMSH264DecoderMFT);
    private int width, height;
    private byte[] bgra = [];
    public readonly CallPicture Picture = new();

    public H264Decoder()
    {
        Mf.Check(PInvoke.MFCreateMediaType(out IMFMediaType input));
        Mf.SetGuid(input, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Video);
        Mf.SetGuid(input, PInvoke.MF_MT_SUBTYPE, PInvoke.MFVideoFormat_H264);
        transform.SetType(true, input);
        Mf.Release(input);
        PickOutput();
        transform.Begin();
    }

    // The decoder lists NV12 first among its outputs, and NV12 is what ToBgra reads.
    private void PickOutput()
    {
        if (transform.FirstOutputType() is not { } type) return;
        transform.SetType(false, type);
        Mf.Release(type);
    }

    /// <summary>True when the unit gave a new picture. Units before the first keyframe's SPS cannot be decoded and are dropped.</summary>
    public bool Decode(byte[] unit, bool keyframe)
    {
        if (keyframe)
        {
            var nals = AnnexB.Split(unit);
            foreach (var n in nals)
                if (AnnexB.Type(n) == AnnexB.Sps && SpsReorder.TellOf(n) is { } told)
                    (width, height) = (told.Width, told.Height);
            // An SPS that declares in-order output lets the decoder hand each picture out at once.
            unit = AnnexB.Join(nals.Select(n => AnnexB.Type(n) == AnnexB.Sps ? SpsReorder.InOrder(n) : n));
        }
        if (width == 0) return false;
        var drawn = false;
        var sample = H264Transform.Sample(unit);
        try
        {
            transform.Run(sample, s =>
            {
                ToBgra(s, width, height, ref bgra);
                Picture.Put(bgra, width, height);
                drawn = true;
            }, PickOutput);
        }
        finally
        {
            Mf.Release(sample);
        }
        return drawn;
    }

    /// <summary>An NV12 picture of w × h to BGRA. The planes may be padded: rows to the pitch, the luma plane's height to
    /// a multiple of 16, as the decoder lays them out; the buffer's length tells which.</summary>
    public static unsafe void ToBgra(IMFSample sample, int w, int h, ref byte[] bgra)
    {
        var nv12 = H264Transform.Bytes(sample);
        int aw = (w + 15) & ~15, ah = (h + 15) & ~15;
        var (pitch, rows) = nv12.Length < aw * ah * 3 / 2 ? (w, h) : (aw, ah);
        if (nv12.Length < pitch * rows * 3 / 2) return;
        if (bgra.Length != w * h * 4) bgra = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            int luma = nv12[y * pitch + x] - 16, at = pitch * rows + (y / 2) * pitch + (x & ~1);
            int u = nv12[at] - 128, v = nv12[at + 1] - 128, c = 298 * luma, o = (y * w + x) * 4;
            bgra[o] = (byte)Math.Clamp((c + 516 * u + 128) >> 8, 0, 255);
            bgra[o + 1] = (byte)Math.Clamp((c - 100 * u - 208 * v + 128) >> 8, 0, 255);
            bgra[o + 2] = (byte)Math.Clamp((c + 409 * v + 128) >> 8, 0, 255);
            bgra[o + 3] = 255;
        }
    }

    public void Dispose() => transform.Dispose();
}
