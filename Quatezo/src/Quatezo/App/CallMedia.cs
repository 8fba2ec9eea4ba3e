using System;
using System.Threading.Tasks;
using Quatezo.Core;
using Quatezo.Core.Calls;

namespace Quatezo.App;

public sealed partial class MainWindow
{
    /// <summary>The app's side of a call's media, as the CallSession drives it: received audio through a jitter buffer
    /// into the playout ring CallAudio plays, received video through the H.264 decoder into <see cref="Video"/>, and the
    /// microphone and camera sent while a call is live.</summary>
    private sealed class CallMedia : ICallMedia
    {
        // 200 ms of 48 kHz mono: room for the jitter buffer's lead of six frames and then some.
        private const int PlayoutSamples = 9600;
        private readonly QuatezoClient client;
        private readonly object gate = new();
        private CallPlayoutRing? ring;
        private Opus.Decoder? decoder;
        private AudioJitterBuffer? jitter;
        private H264Decoder? remote;
        private CallVideo? camera;
        // The call's video encoder and sender, kept while the camera is turned off and on.
        private H264Encoder? videoEncoder;
        private CallVideoSender? videoSender;
        public CallSession phone = null!;
        public readonly CallAudio Audio;

        /// <summary>Raised on a media thread whenever the remote picture changes or goes.</summary>
        public event Action? VideoChanged;
        /// <summary>Raised on the camera's thread with every local picture.</summary>
        public event Action? LocalVideoChanged;

        public CallMedia(QuatezoClient client)
        {
            this.client = client;
            Audio = new CallAudio(client);
        }

        /// <summary>The remote picture, null while no video is received.</summary>
        public CallPicture? Video { get { lock (gate) return remote?.Picture; } }

        public CallPicture? Local => camera?.Local;

        public bool CameraOn => camera is not null;

        public void Start(string kind, uint localStreamId)
        {
            Stop();
            CallPlayoutRing playout;
            lock (gate)
            {
                ring = playout = new CallPlayoutRing(PlayoutSamples);
                decoder = new Opus.Decoder();
                jitter = new AudioJitterBuffer(decoder, playout);
            }
            // Core unmutes a new call without telling the media, so each call starts unmuted here too.
            Audio.Muted = false;
            Audio.Start(kind, localStreamId, playout);
            if (kind == "video") SetCamera(true);
        }

        public void Stop()
        {
            SetCamera(false);
            Audio.Stop();
            lock (gate)
            {
                // The ring closes first, so a playout thread waiting on a full ring lets go before the jitter buffer waits for it.
                ring?.Close();
                jitter?.Dispose();
                decoder?.Dispose();
                remote?.Dispose();
                (ring, jitter, decoder, remote) = (null, null, null, null);
            }
            // Disposed once the camera's thread has let go, which may take the camera's opening.
            if (videoEncoder is { } e) Task.Run(() => { lock (CameraPreview.Camera) e.Dispose(); });
            (videoEncoder, videoSender) = (null, null);
            VideoChanged?.Invoke();
        }

        public void SetMuted(bool muted) => Audio.Muted = muted;

        public void PushAudio(int seq, byte[] payload)
        {
            lock (gate) jitter?.Push(seq, payload);
        }

        public void PushVideo(byte[] payload, bool keyframe, uint pts)
        {
            bool drawn;
            lock (gate)
            {
                // Video only while the call's media runs; the decoder comes with the first frame.
                if (ring is null) return;
                try
                {
                    remote ??= new H264Decoder();
                    drawn = remote.Decode(payload, keyframe);
                }
                catch (Exception e)
                {
                    AppLog.Write("[Call] video decode: " + e.Message);
                    return;
                }
            }
            if (drawn) VideoChanged?.Invoke();
        }

        /// <summary>Turns the local camera on or off while the call runs.</summary>
        public void SetCamera(bool on)
        {
            if (on == CameraOn) return;
            if (camera is { } c)
            {
                camera = null;
                c.Dispose();
            }
            else
            {
                var encoder = videoEncoder ??= new H264Encoder();
                var v = new CallVideo(AppSettings.CameraId, encoder, (w, h) =>
                {
                    if (videoSender is null)
                    {
                        videoSender = new CallVideoSender(new CallVideoLink(client, phone), encoder, w, h, QuatezoClient.VideoQualityCeiling(w, h));
                        encoder.SetBitrate(videoSender.Bitrate);
                    }
                    return videoSender;
                });
                v.LocalChanged += () => LocalVideoChanged?.Invoke();
                camera = v;
            }
            LocalVideoChanged?.Invoke();
        }
    }
}
