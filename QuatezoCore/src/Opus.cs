using System.Runtime.InteropServices;

namespace Quatezo.Core;

// libopus through P/Invoke: a mono 48 kHz decoder and VoIP encoder.
public static class Opus
{
    private const string Lib = "opus";

    private const int ApplicationVoip = 2048;
    private const int SetBitrateRequest = 4002;
    private const int SetVbr = 4006;
    private const int SetInbandFec = 4012;
    private const int SetPacketLossPerc = 4014;
    private const int GetLookahead = 4027;

    [DllImport(Lib, EntryPoint = "opus_decoder_create")]
    private static extern nint opus_decoder_create(int fs, int channels, out int error);

    [DllImport(Lib, EntryPoint = "opus_decode")]
    private static extern int opus_decode(nint st, byte[]? data, int len,
        short[] pcm, int frameSize, int decodeFec);

    [DllImport(Lib, EntryPoint = "opus_decoder_destroy")]
    private static extern void opus_decoder_destroy(nint st);

    [DllImport(Lib, EntryPoint = "opus_encoder_create")]
    private static extern nint opus_encoder_create(int fs, int channels, int application, out int error);

    [DllImport(Lib, EntryPoint = "opus_encode")]
    private static extern int opus_encode(nint st, short[] pcm, int frameSize,
        byte[] data, int maxBytes);

    [DllImport(Lib, EntryPoint = "opus_encoder_destroy")]
    private static extern void opus_encoder_destroy(nint st);

    [DllImport(Lib, EntryPoint = "opus_encoder_ctl")]
    private static extern int opus_encoder_ctl(nint st, int request, int value);

    [DllImport(Lib, EntryPoint = "opus_encoder_ctl")]
    private static extern int opus_encoder_ctl_get(nint st, int request, out int value);

    public sealed class Decoder : IOpusDecoder, Calls.ICallOpusDecoder, IDisposable
    {
        private nint handle;

        public Decoder()
        {
            // 48 kHz mono; buffers passed to Decode must be sized in samples per channel at that
            // rate.
            handle = opus_decoder_create(OggOpus.SampleRate, 1, out int error);
            if (handle == nint.Zero || error != 0)
                throw new InvalidOperationException("opus decoder: " + error);
        }

        /// <summary>
        /// pcm.Length is the most samples the call may write; it must cover the packet's frame
        /// duration or libopus returns an error.
        /// </summary>
        public int Decode(byte[] packet, short[] pcm) =>
            opus_decode(handle, packet, packet.Length, pcm, pcm.Length, 0);

        /// <summary>Packet loss concealment for a missing frame (len=0,
        /// decode_fec=0).</summary>
        public int Conceal(short[] pcm) => opus_decode(handle, null, 0, pcm, pcm.Length, 0);

        /// <summary>In-band FEC recovery: the lost frame is decoded from
        /// the following packet with decode_fec=1. Returns the decoder rc
        /// unchanged.</summary>
        public int Recover(byte[] following, short[] pcm) =>
            opus_decode(handle, following, following.Length, pcm, pcm.Length, 1);

        public void Dispose()
        {
            // Zeroing the handle makes repeated Dispose calls harmless.
            if (handle != nint.Zero) opus_decoder_destroy(handle);
            handle = nint.Zero;
        }
    }

    public sealed class Encoder : IOpusEncoder, Calls.ICallOpusEncoder, IDisposable
    {
        private nint handle;
        /// <summary>
        /// One reused buffer caps a packet at 4096 bytes; Encode returns a slice copy so callers
        /// never share it.
        /// </summary>
        private readonly byte[] output = new byte[4096];

        public Encoder(int bitRate)
        {
            handle = opus_encoder_create(OggOpus.SampleRate, 1, ApplicationVoip, out int error);
            if (handle == nint.Zero || error != 0)
                throw new InvalidOperationException("opus encoder: " + error);
            // Ctl return codes are ignored here; only creation failure throws.
            opus_encoder_ctl(handle, SetBitrateRequest, bitRate);
            opus_encoder_ctl(handle, SetVbr, 1);
        }

        public int Lookahead
        {
            // 312 samples is used when the query fails.
            get => opus_encoder_ctl_get(handle, GetLookahead, out int value) < 0 ? 312 : value;
        }

        public void SetBitrate(int bitRate) => opus_encoder_ctl(handle, SetBitrateRequest, bitRate);

        /// <summary>In-band FEC (LBRR): the encoder embeds a low-bitrate
        /// copy of frame n inside frame n+1, so one lost packet can be
        /// recovered via Recover. The packet grows by the LBRR bytes.</summary>
        public void SetFec(bool on) => opus_encoder_ctl(handle, SetInbandFec, on ? 1 : 0);

        /// <summary>The expected loss (%) the FEC budget is sized to.</summary>
        public void SetPacketLossPercent(int percent) => opus_encoder_ctl(handle, SetPacketLossPerc, percent);

        /// <summary>One frame; a copy of the encoded packet, or null when
        /// the encoder yields nothing.</summary>
        public byte[]? Encode(short[] frame)
        {
            // frame.Length is the frame size in samples; it must be a duration Opus accepts at 48
            // kHz, such as 960 for 20 ms.
            int payload = opus_encode(handle, frame, frame.Length, output, output.Length);
            return payload <= 0 ? null : output[..payload];
        }

        public void Dispose()
        {
            if (handle != nint.Zero) opus_encoder_destroy(handle);
            handle = nint.Zero;
        }
    }
}
