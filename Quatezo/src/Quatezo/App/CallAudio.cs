using System;
using System.Threading.Tasks;
using Quatezo.Core;
using Quatezo.Core.Calls;
using Windows.Devices.Enumeration;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Media.Render;

namespace Quatezo.App;

public sealed partial class MainWindow
{
    /// <summary>A call's sound: one AudioGraph at 48 kHz mono. The microphone chosen in settings is cut into 20 ms
    /// frames, Opus-encoded and sent through the client; the speaker plays what the call's playout ring holds.</summary>
    private sealed class CallAudio
    {
        private readonly QuatezoClient client;
        private AudioGraph? graph;
        private CallAudioSender? sender;
        private Opus.Encoder? encoder;
        // Held while the audio thread feeds the encoder and while Stop disposes it.
        private readonly object gate = new();
        // Bumped by every Start and Stop, so a graph still being built for an earlier start is thrown away.
        private int generation;
        private bool muted;
        private (string Kind, uint Stream, CallPlayoutRing Ring)? running;
        private DeviceInformation? speaker;

        public event Action<bool>? SilenceChanged;

        public CallAudio(QuatezoClient client) => this.client = client;

        public bool Muted
        {
            set
            {
                muted = value;
                if (sender is { } s) s.Muted = value;
            }
        }

        /// <summary>Plays through <paramref name="device"/> (null: the system's communications default) from now on.</summary>
        public void UseSpeaker(DeviceInformation? device)
        {
            speaker = device;
            if (running is { } r) Start(r.Kind, r.Stream, r.Ring);
        }

        public async void Start(string kind, uint stream, CallPlayoutRing ring)
        {
            // A restart of the same stream (another speaker) keeps the sender, so its timestamps go on where they were.
            Stop(running?.Stream == stream);
            var mine = generation;
            running = (kind, stream, ring);
            try
            {
                var format = AudioEncodingProperties.CreatePcm(48000, 1, 32);
                format.Subtype = MediaEncodingSubtypes.Float;
                var settings = new AudioGraphSettings(AudioRenderCategory.Communications)
                {
                    EncodingProperties = format,
                    PrimaryRenderDevice = speaker,
                    QuantumSizeSelectionMode = QuantumSizeSelectionMode.LowestLatency,
                };
                var made = await AudioGraph.CreateAsync(settings);
                if (made.Status != AudioGraphCreationStatus.Success) throw new InvalidOperationException("audio graph: " + made.Status);
                var g = made.Graph;
                var microphone = await ChosenMicrophoneAsync();
                // With no microphone chosen in settings, the system's default one.
                var mic = microphone is null
                    ? await g.CreateDeviceInputNodeAsync(MediaCategory.Communications, g.EncodingProperties)
                    : await g.CreateDeviceInputNodeAsync(MediaCategory.Communications, g.EncodingProperties, microphone);
                var output = await g.CreateDeviceOutputNodeAsync();
                // Without a microphone the call is still heard: only the output is needed.
                if (mine != generation || output.Status != AudioDeviceNodeCreationStatus.Success)
                {
                    if (mine == generation) AppLog.Write($"[Call] audio devices: {mic.Status} {output.Status}");
                    g.Dispose();
                    return;
                }

                if (mic.Status != AudioDeviceNodeCreationStatus.Success) AppLog.Write($"[Call] no microphone: {mic.Status}");
                else
                {
                    var bitrate = CallSession.AudioBitrateFor(kind);
                    encoder ??= new Opus.Encoder(bitrate);
                    if (sender is null)
                    {
                        sender = new CallAudioSender(encoder, bitrate, (packet, pts) => client.SendAudioFrame(stream, pts, packet), client.MediaTarget, SystemCallClock.Now)
                        {
                            Muted = muted,
                        };
                        sender.SilenceChanged += silent => SilenceChanged?.Invoke(silent);
                    }
                    var s = sender;
                    var frames = new CallCaptureFrames();
                    var tap = g.CreateFrameOutputNode(g.EncodingProperties);
                    mic.DeviceInputNode.AddOutgoingConnection(tap);
                    g.QuantumStarted += (_, _) => frames.Add(ReadFrame(tap), pcm =>
                    {
                        // A sender that Stop has let go has a disposed encoder.
                        lock (gate)
                            if (sender == s) s.Feed(pcm, SystemCallClock.Now);
                    });
                }

                var feed = g.CreateFrameInputNode(g.EncodingProperties);
                feed.AddOutgoingConnection(output.DeviceOutputNode);
                feed.QuantumStarted += (node, args) =>
                {
                    var samples = new float[args.RequiredSamples];
                    ring.Read(samples);
                    node.AddFrame(WriteFrame(samples));
                };
                graph = g;
                g.Start();
            }
            catch (Exception ex)
            {
                AppLog.Write("[Call] audio: " + ex.Message);
            }
        }

        public void Stop(bool keepSender = false)
        {
            generation++;
            running = null;
            graph?.Stop();
            graph?.Dispose();
            graph = null;
            if (keepSender) return;
            lock (gate)
            {
                encoder?.Dispose();
                (sender, encoder) = (null, null);
            }
        }
    }
}
