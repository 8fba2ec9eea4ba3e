/*
 * Records a square video message into one file. A background thread first opens a Media Foundation
 * sink writer with an H.264 stream and an AAC stream, then opens the camera. Each frame is cropped
 * to a centred square, scaled to Side by Side NV12 and written, while FeedAudio turns float
 * microphone samples into 16-bit PCM for the audio stream. The lock `gate` guards everything the
 * worker and callers share: the writer, clock, audio count, finished flag and preview picture.
 * Close finalizes the file at most once and only if a frame was written, and Finish stops the
 * camera, waits for the worker and reports the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Win32;
using Windows.Win32.Media.MediaFoundation;

namespace Quatezo.App;

// A round video message.
//
// A square H.264 stream and AAC beside it, written to one file. The encoder is built
// as soon as recording starts, before the camera is opened.
internal sealed class VideoNoteRecorder : IDisposable
{
    /// <summary>
    /// Side is the width and height of both H.264 media types and of every scaled frame.
    /// </summary>
    public const int Side = 512;
    public const int MaxSeconds = 120;

    private const int SampleRate = 48000;
    private const int Fps = 30;
    private const int VideoBitrate = 1_200_000;
    /// <summary>
    /// The AAC output's average byte rate: 12000 bytes a second is 96 kbit/s.
    /// </summary>
    private const int AudioBytesPerSecond = 12000;

    private readonly string path;
    private readonly CameraFeed feed;
    private IMFSinkWriter? writer;
    /// <summary>
    /// Stream indexes returned by AddStream, passed to every WriteSample.
    /// </summary>
    private uint videoStream, audioStream;
    /// <summary>
    /// Set only after Finalize succeeds; Finish reads it to decide whether the file is worth
    /// keeping.
    /// </summary>
    private bool written;

    private readonly object gate = new();
    private readonly Stopwatch clock = new();
    private readonly Thread thread;
    private FrameScaler? scaler;
    /// <summary>
    /// The input size the current scaler was built for; a different crop size rebuilds it.
    /// </summary>
    private (int W, int H) scalerFor;
    /// <summary>
    /// Mono samples written so far; the next audio timestamp is derived from it.
    /// </summary>
    private long audioSamples;
    /// <summary>
    /// Set by Close or Dispose; once set, neither audio nor video is written again.
    /// </summary>
    private bool finished;

    // The newest square picture, 256 px across, read by the preview. Reused, so no
    // allocation per frame.
    private byte[] picture = [];
    /// <summary>
    /// Zero until the first frame, and Take returns null while it is zero.
    /// </summary>
    private int pictureSide;
    /// <summary>
    /// Incremented per frame; Take compares it with the caller's last seen value.
    /// </summary>
    private int pictureVersion;

    // The picture of the first frames, kept as it is shown.
    private const int PreviewFrame = 10;
    /// <summary>
    /// Frames written so far; First is replaced for each of the first PreviewFrame frames, so it
    /// ends up holding the tenth, or the last if fewer arrived.
    /// </summary>
    private int frames;
    /// <summary>
    /// Besides the preview, a non-null First is what lets Close finalize the file.
    /// </summary>
    public (byte[] Bgra, int Side)? First { get; private set; }

    public event Action? PictureReady;
    public event Action? Failed;

    public long ElapsedMs => clock.ElapsedMilliseconds;

    /// <summary>
    /// The worker starts at once, and the encoder is opened on it, not on the calling thread.
    /// </summary>
    public VideoNoteRecorder(string path, string cameraId)
    {
        this.path = path;
        feed = new CameraFeed(cameraId, "[Video message]");
        thread = new Thread(Run) { Name = "quatezo-video-message", IsBackground = true };
        thread.Start();
    }

    // ---- encoder -------------------------------------------------------------------

    private void Open()
    {
        // MF_VERSION
        Mf.Check(PInvoke.MFStartup(0x20070u, 0));
        // Hardware transforms are allowed for the encoders; the attribute store is released once
        // the writer has been created.
        Mf.Check(PInvoke.MFCreateAttributes(out IMFAttributes? attributes, 2));
        Mf.SetUInt32(attributes!, PInvoke.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
        Mf.Check(PInvoke.MFCreateSinkWriterFromURL(path, null, attributes, out IMFSinkWriter writer));
        Mf.Release(attributes!);
        this.writer = writer;

        videoStream = AddVideo();
        audioStream = AddAudio();
        // Both streams and their input types must be in place before BeginWriting, since no stream
        // can be added afterwards.
        writer.BeginWriting();
    }

    private uint AddVideo()
    {
        Mf.Check(PInvoke.MFCreateMediaType(out IMFMediaType output));
        Mf.SetGuid(output, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Video);
        Mf.SetGuid(output, PInvoke.MF_MT_SUBTYPE, PInvoke.MFVideoFormat_H264);
        Mf.SetUInt32(output, PInvoke.MF_MT_AVG_BITRATE, VideoBitrate);
        Describe(output);
        writer!.AddStream(output, out uint stream);

        Mf.Check(PInvoke.MFCreateMediaType(out IMFMediaType input));
        Mf.SetGuid(input, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Video);
        Mf.SetGuid(input, PInvoke.MF_MT_SUBTYPE, PInvoke.MFVideoFormat_NV12);
        Describe(input);
        // Pairing the NV12 input with the H.264 output makes the writer insert an encoder between
        // them.
        writer.SetInputMediaType(stream, input, null);
        Mf.Release(output);
        Mf.Release(input);
        return stream;

        // Both video types share 512 x 512, 30 fps, square pixels and progressive frames, so the
        // writer only has to encode, not resize.
        void Describe(IMFMediaType type)
        {
            Mf.SetPair(type, PInvoke.MF_MT_FRAME_SIZE, Side, Side);
            Mf.SetPair(type, PInvoke.MF_MT_FRAME_RATE, Fps, 1);
            Mf.SetPair(type, PInvoke.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            Mf.SetUInt32(type, PInvoke.MF_MT_INTERLACE_MODE, (uint)MFVideoInterlaceMode.MFVideoInterlace_Progressive);
        }
    }

    private uint AddAudio()
    {
        Mf.Check(PInvoke.MFCreateMediaType(out IMFMediaType output));
        Mf.SetGuid(output, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Audio);
        Mf.SetGuid(output, PInvoke.MF_MT_SUBTYPE, PInvoke.MFAudioFormat_AAC);
        Mf.SetUInt32(output, PInvoke.MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
        Mf.SetUInt32(output, PInvoke.MF_MT_AUDIO_SAMPLES_PER_SECOND, SampleRate);
        Mf.SetUInt32(output, PInvoke.MF_MT_AUDIO_NUM_CHANNELS, 1);
        Mf.SetUInt32(output, PInvoke.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, AudioBytesPerSecond);
        writer!.AddStream(output, out uint stream);

        Mf.Check(PInvoke.MFCreateMediaType(out IMFMediaType input));
        Mf.SetGuid(input, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Audio);
        Mf.SetGuid(input, PInvoke.MF_MT_SUBTYPE, PInvoke.MFAudioFormat_PCM);
        Mf.SetUInt32(input, PInvoke.MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
        Mf.SetUInt32(input, PInvoke.MF_MT_AUDIO_SAMPLES_PER_SECOND, SampleRate);
        Mf.SetUInt32(input, PInvoke.MF_MT_AUDIO_NUM_CHANNELS, 1);
        // One 16-bit mono sample is 2 bytes, so 48000 samples a second are 96000 bytes.
        Mf.SetUInt32(input, PInvoke.MF_MT_AUDIO_BLOCK_ALIGNMENT, 2);
        Mf.SetUInt32(input, PInvoke.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, SampleRate * 2);
        writer.SetInputMediaType(stream, input, null);
        Mf.Release(output);
        Mf.Release(input);
        return stream;
    }

    // Sound from the microphone, timed by the samples already written.
    public unsafe void FeedAudio(float[] samples)
    {
        // An empty block would make a zero-length sample, so it is skipped.
        if (samples.Length == 0)
            return;

        // The sink writer's own PCM input, copied out of the capture's float samples. It
        // converts to AAC itself.
        var pcm = new short[samples.Length];
        // Each float is scaled and clamped: 0.5 becomes 16383, 1.2 clamps to 32767 and -1 becomes
        // -32767.
        for (int i = 0; i < samples.Length; i++)
            pcm[i] = (short)Math.Clamp(samples[i] * 32767f, short.MinValue, short.MaxValue);

        uint bytes = (uint)(pcm.Length * sizeof(short));
        // The buffer is built outside the lock, so `gate` is held only for the timestamp and the
        // write.
        Mf.Check(PInvoke.MFCreateMemoryBuffer(bytes, out IMFMediaBuffer buffer));
        byte* data;
        buffer.Lock(&data, null, null);
        fixed (short* source = pcm)
            Buffer.MemoryCopy(source, data, bytes, bytes);
        buffer.Unlock();
        buffer.SetCurrentLength(bytes);

        Mf.Check(PInvoke.MFCreateSample(out IMFSample sample));
        sample.AddBuffer(buffer);
        // AddBuffer takes its own reference, so the local one is released here.
        Mf.Release(buffer);

        lock (gate)
        {
            // Audio that arrives before the camera has started the clock, or after the end, is
            // dropped, so sound and video both start at zero.
            if (finished || writer is null || !clock.IsRunning)
            {
                Mf.Release(sample);
                return;
            }
            // Times are in 100-ns units: after 48000 samples ticks is 10,000,000 (one second), and
            // a 480-sample block lasts 100,000 ticks.
            long ticks = audioSamples * 10_000_000L / SampleRate;
            sample.SetSampleTime(ticks);
            sample.SetSampleDuration(pcm.Length * 10_000_000L / SampleRate);
            // The count advances even when the write below fails, so later audio keeps its place
            // in time.
            audioSamples += pcm.Length;
            try { writer.WriteSample(audioStream, sample); }
            catch (COMException e) { AppLog.Write("[Video message] sound: " + e.Message); }
        }
        Mf.Release(sample);
    }

    // ---- camera and frames ----------------------------------------------------------

    private void Run()
    {
        try
        {
            // Opening under the lock keeps FeedAudio from writing to a writer that has not yet
            // begun writing.
            lock (gate)
                Open();

            // If the camera cannot open, Close still runs in finally but finds First null and does
            // not finalize.
            if (!feed.Open())
            {
                Failed?.Invoke();
                return;
            }
            // The clock starts once the camera is open, not with the encoder.
            lock (gate)
                clock.Start();

            byte[] bgra = [];
            while (feed.Next(out (int Width, int Height) size) is { } frame)
            {
                // Stopwatch ticks converted to 100-ns units, taken as soon as the frame arrives.
                long ticks = clock.ElapsedTicks * 10_000_000L / Stopwatch.Frequency;
                try
                {
                    using Owned cropped = Square(frame, size.Width, size.Height, out int side);
                    IMFSample scaled = Scale(cropped.Sample, side);
                    try
                    {
                        // The preview conversion happens outside the lock, into the worker's own
                        // bgra buffer.
                        int shownSide = Nv12.ToBgraSmall(scaled, Side, Side, 256, ref bgra).Side;
                        lock (gate)
                        {
                            // Breaking here still releases the scaled sample and the frame through
                            // the finally blocks.
                            if (finished || writer is null)
                                break;
                            scaled.SetSampleTime(ticks);
                            // One frame at 30 fps: 10,000,000 / 30 = 333333 hundred-nanosecond
                            // units.
                            scaled.SetSampleDuration(333333);
                            writer.WriteSample(videoStream, scaled);

                            // The shared picture is reallocated only when its size changes.
                            if (picture.Length != bgra.Length)
                                picture = new byte[bgra.Length];
                            Buffer.BlockCopy(bgra, 0, picture, 0, bgra.Length);
                            pictureSide = shownSide;
                            pictureVersion++;

                            frames++;
                            // Kept exactly as shown.
                            if (frames <= PreviewFrame)
                                First = ((byte[])bgra.Clone(), shownSide);
                        }
                        // Raised after the lock is released, so handlers do not run while holding
                        // `gate`.
                        PictureReady?.Invoke();
                    }
                    finally
                    {
                        Mf.Release(scaled);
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
            // Any failure, whether in Open, cropping or scaling, ends recording and raises Failed.
            AppLog.Write("[Video message] camera: " + e);
            Failed?.Invoke();
        }
        finally
        {
            // The scaler and camera are released before Close finalizes the file.
            scaler?.Dispose();
            feed.Dispose();
            Close();
        }
    }

    private void Close()
    {
        lock (gate)
        {
            // Finalized only by the first to finish, and only once a frame was written.
            bool first = !finished;
            // If Dispose already set finished, first is false, the writer is released unfinalized
            // and the recording is discarded.
            finished = true;
            IMFSinkWriter? w = writer;
            if (w is null)
                return;
            writer = null;
            if (first && First is not null)
            {
                // Written is set only if Finalize returns without throwing.
                try { w.Finalize(); written = true; }
                catch (COMException e)
                {
                    AppLog.Write("[Video message] the file was not written: " + e.Message);
                }
            }
            Mf.Release(w);
        }
    }

    // The newest picture, once it has changed. `into` is the caller's own buffer.
    public int? Take(ref int seen, ref byte[] into)
    {
        lock (gate)
        {
            // Nothing new, or no frame yet: the caller's seen and buffer stay untouched.
            if (pictureVersion == seen || pictureSide == 0)
                return null;
            seen = pictureVersion;
            // The caller's buffer is replaced only when its length differs.
            if (into.Length != picture.Length)
                into = new byte[picture.Length];
            Buffer.BlockCopy(picture, 0, into, 0, picture.Length);
            return pictureSide;
        }
    }

    // Square and centred, by cropping — never by stretching.
    private static unsafe Owned Square(IMFSample frame, int width, int height, out int side)
    {
        // Side and offsets are kept even so the half-resolution chroma stays aligned: 640 x 480
        // gives side 480, left 80, top 0.
        side = Math.Min(width, height) & ~1;
        int left = ((width - side) / 2) & ~1, top = ((height - side) / 2) & ~1;

        // NV12 size: a side-squared luma plane plus half as much chroma; 480 gives 345600 bytes.
        int square = side * side * 3 / 2;
        Mf.Check(PInvoke.MFCreateMemoryBuffer((uint)square, out IMFMediaBuffer output));
        frame.ConvertToContiguousBuffer(out IMFMediaBuffer input);
        try
        {
            byte* source;
            int stride;
            // A 2D buffer reports its own row stride; otherwise rows are taken as exactly width
            // bytes.
            if (input is IMF2DBuffer two)
                two.Lock2D(&source, out stride);
            else
            {
                input.Lock(&source, null, null);
                stride = width;
            }
            byte* target;
            output.Lock(&target, null, null);
            try
            {
                // The luma plane, then the interleaved chroma beneath it.
                for (int row = 0; row < side; row++)
                    Buffer.MemoryCopy(source + (long)(top + row) * stride + left,
                        target + (long)row * side, side, side);
                // Chroma starts after height luma rows of stride bytes; its rows hold interleaved
                // U and V, so the even left offset keeps each pair together.
                byte* chromaIn = source + (long)stride * height;
                byte* chromaOut = target + (long)side * side;
                // Half as many chroma rows, each side bytes long, that is side/2 U and V pairs.
                for (int row = 0; row < side / 2; row++)
                    Buffer.MemoryCopy(chromaIn + (long)(top / 2 + row) * stride + left,
                        chromaOut + (long)row * side, side, side);
            }
            finally
            {
                output.Unlock();
                if (input is IMF2DBuffer locked2D)
                    locked2D.Unlock2D();
                else
                    input.Unlock();
            }
            output.SetCurrentLength((uint)square);
            Mf.Check(PInvoke.MFCreateSample(out IMFSample sample));
            sample.AddBuffer(output);
            return new Owned(sample);
        }
        finally
        {
            Mf.Release(input);
            // The sample keeps its own reference to output, so releasing it here leaves the
            // returned sample intact.
            Mf.Release(output);
        }
    }

    private IMFSample Scale(IMFSample square, int side)
    {
        // The scaler is built for this size and reused; size and rate are given up front.
        if (scaler is null || scalerFor != (side, side))
        {
            scaler?.Dispose();
            Mf.Check(PInvoke.MFCreateMediaType(out IMFMediaType input));
            Mf.SetGuid(input, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Video);
            Mf.SetGuid(input, PInvoke.MF_MT_SUBTYPE, PInvoke.MFVideoFormat_NV12);
            Mf.SetPair(input, PInvoke.MF_MT_FRAME_SIZE, (uint)side, (uint)side);
            Mf.SetPair(input, PInvoke.MF_MT_FRAME_RATE, Fps, 1);
            Mf.SetPair(input, PInvoke.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            Mf.SetUInt32(input, PInvoke.MF_MT_INTERLACE_MODE, (uint)MFVideoInterlaceMode.MFVideoInterlace_Progressive);
            scaler = new FrameScaler(input, Side, Side);
            Mf.Release(input);
            scalerFor = (side, side);
        }
        // A null result throws, which Run's catch turns into the end of recording and a Failed
        // event.
        return scaler.Scale(square) ?? throw new InvalidOperationException("the frame was not scaled");
    }

    // Stops, waits for the worker, and says whether there is a file worth keeping.
    public bool Finish()
    {
        // Stopping the feed lets the worker's loop end and run Close; the join waits at most five
        // seconds, after which written is read as it stands.
        feed.Stop();
        thread.Join(5000);
        return written && File.Exists(path);
    }

    public void Dispose()
    {
        // Setting finished first makes the worker stop at its next frame and Close skip Finalize,
        // so disposing without Finish discards the recording.
        lock (gate)
            finished = true;
        feed.Stop();
    }

    // Owns a sample and releases it.
    private sealed class Owned(IMFSample sample) : IDisposable
    {
        public IMFSample Sample { get; } = sample;
        /// <summary>
        /// Releases the wrapped sample, used by Square's caller through `using`.
        /// </summary>
        public void Dispose() => Mf.Release(Sample);
    }
}
