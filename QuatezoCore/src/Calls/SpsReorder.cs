/*
 * Parse strips the emulation-prevention bytes and walks the SPS and its VUI with a bit reader. It
 * records the picture size, the reference count, and the bit offsets of the VUI flag and the
 * bitstream-restriction flag. TellOf returns only those numbers. InOrder copies the RBSP bits up
 * to the recorded offset into a bit writer, appends the missing VUI tail and the restriction, and
 * closes with trailing bits. It then re-escapes the result behind the original header byte. The
 * offsets are valid only against the unescaped payload that Parse returns with them.
 */
namespace Quatezo.Core.Calls;

// Makes an H.264 SPS declare in-order output: a bitstream restriction
// with max_num_reorder_frames = 0 is added when the SPS lacks one.
// Emulation-prevention bytes (0x000003) are stripped before parsing and
// re-inserted after.
public static class SpsReorder
{
    /// <summary>
    /// The profile_idc values whose SPS carries chroma format, bit depths and scaling matrices
    /// before log2_max_frame_num; leaving one out would misalign every field read after it.
    /// </summary>
    private static readonly HashSet<int> HighProfiles = [100, 110, 122, 244, 44, 83, 86, 118, 128, 138, 139, 134, 135];

    /// <summary>
    /// MaxReorderFrames and MaxDecFrameBuffering are null when the SPS has no bitstream
    /// restriction, and both are set when it has one.
    /// </summary>
    public sealed record Told(int Profile, int Width, int Height,
        int MaxRefFrames, int? MaxReorderFrames, int? MaxDecFrameBuffering);

    /// <summary>Decoder-relevant numbers of an SPS NAL unit (header byte
    /// included); null when not an SPS or unparseable.</summary>
    public static Told? TellOf(byte[] nal) => Parse(nal)?.Told;

    /// <summary>The NAL with a bitstream restriction carrying
    /// num_reorder_frames=0 added; unchanged when it is not a parseable
    /// SPS or already carries a bitstream restriction.</summary>
    public static byte[] InOrder(byte[] nal)
    {
        var parsed = Parse(nal);
        // Returns the same array instance, not a copy, for an unparseable NAL or one whose
        // restriction was already read.
        if (parsed is null || parsed.Told.MaxReorderFrames is not null)
            return nal;
        // The payload has no header byte, so the offsets from Parse index straight into it.
        var src = new Bits(parsed.Payload);
        var outp = new Out();
        // A recorded restriction offset means a VUI exists whose restriction flag was 0; the copy
        // stops just before that flag, so the old 0 and the old trailing bits are dropped.
        if (parsed.RestrictionFlagAt is { } flag)
        {
            outp.Copy(src, 0, flag);                     // through the VUI params
        }
        else
        {
            // With no VUI, everything before the 0 presence flag is copied, and a minimal VUI with
            // every optional part absent is written in its place.
            outp.Copy(src, 0, parsed.VuiFlagAt);         // up to the VUI presence flag
            outp.U(1, 1);                                // vui_parameters_present_flag
            outp.U(0, 4);                                // no aspect ratio, overscan, signal type, chroma loc
            outp.U(0, 1);                                // no timing info
            outp.U(0, 2);                                // no NAL/VCL HRD
            outp.U(0, 1);                                // pic_struct_present_flag
        }
        outp.U(1, 1);                                    // bitstream_restriction_flag
        outp.U(1, 1);                                    // motion_vectors_over_pic_boundaries
        outp.Ue(2);                                      // max_bytes_per_pic_denom
        outp.Ue(1);                                      // max_bits_per_mb_denom
        outp.Ue(16);                                     // log2_max_mv_length_horizontal
        outp.Ue(16);                                     // log2_max_mv_length_vertical
        outp.Ue(0);                                      // max_num_reorder_frames
        // At least 1: for example, MaxRefFrames 0 gives 1 and MaxRefFrames 4 gives 4.
        outp.Ue(Math.Max(parsed.Told.MaxRefFrames, 1));  // max_dec_frame_buffering
        // ToBytes adds the trailing bits, and Escape puts the original header byte back in front.
        return Escape(nal[0], outp.ToBytes());
    }

    private sealed record Parsed(byte[] Payload, Told Told, int VuiFlagAt, int? RestrictionFlagAt);

    // Sequence parameter set (7.3.2.1.1) and its VUI up to the bitstream
    // restriction. Null when the NAL is short or malformed.
    private static Parsed? Parse(byte[] nal)
    {
        // The low five bits of the header byte are nal_unit_type; fewer than four bytes cannot
        // hold a header plus the profile, constraint and level bytes.
        if (nal.Length < 4 || (nal[0] & 0x1F) != AnnexB.Sps)
            return null;
        try
        {
            var rbsp = Unescape(nal);
            var bits = new Bits(rbsp);
            int profile = bits.U(8);
            bits.U(8);                                   // constraint flags + reserved
            bits.U(8);                                   // level
            bits.Ue();                                   // sps_id
            if (HighProfiles.Contains(profile))
            {
                int chroma = bits.Ue();
                if (chroma == 3) bits.U(1);              // separate_colour_plane_flag
                bits.Ue(); bits.Ue(); bits.U(1);         // bit depths, qpprime_y
                // Eight lists are read for chroma formats other than 3 and twelve for 3; the first
                // six hold 16 entries and the rest hold 64.
                if (bits.U(1) == 1)                      // scaling_matrix_present
                    for (int i = 0, n = chroma != 3 ? 8 : 12; i < n; i++)
                        if (bits.U(1) == 1)
                            SkipScalingList(bits, i < 6 ? 16 : 64);
            }
            bits.Ue();                                   // log2_max_frame_num
            // Type 0 reads one lsb length, type 1 reads a flag, two offsets and a counted list of
            // offsets, and any other type reads nothing.
            switch (bits.Ue())                           // pic_order_cnt_type
            {
                case 0: bits.Ue(); break;
                case 1:
                {
                    bits.U(1); bits.Se(); bits.Se();
                    int c = bits.Ue();
                    for (int j = 0; j < c; j++) bits.Se();
                    break;
                }
            }
            int refFrames = bits.Ue();                   // max_num_ref_frames
            bits.U(1);                                   // gaps_in_frame_num
            // Both sizes are stored minus one and counted in macroblocks.
            int mbW = bits.Ue() + 1, mbH = bits.Ue() + 1;
            int frameMbsOnly = bits.U(1);
            if (frameMbsOnly == 0) bits.U(1);            // mb_adaptive_frame_field
            bits.U(1);                                   // direct_8x8_inference
            int cropL = 0, cropT = 0;
            if (bits.U(1) == 1)                          // frame_cropping
            {
                int l = bits.Ue(), r = bits.Ue(), t = bits.Ue(), b = bits.Ue();
                cropL = (l + r) * 2;
                // Worked example: 120×68 macroblocks with frame_mbs_only=1 and a bottom crop of 4
                // give cropT=8, width=1920 and height=68*16-8=1080. With frame_mbs_only=0 the
                // height and the vertical crop double.
                cropT = (t + b) * 2 * (2 - frameMbsOnly);
            }
            int width = mbW * 16 - cropL, height = mbH * 16 * (2 - frameMbsOnly) - cropT;
            // The offset is taken before the flag is read, so a copy that stops here leaves the
            // flag out.
            int vuiFlagAt = bits.At;
            if (bits.U(1) == 0)                          // vui_parameters_present
                return new Parsed(rbsp, new Told(profile, width, height, refFrames, null, null), vuiFlagAt, null);
            // Short-circuit: aspect_ratio_idc is read only when its flag is 1, and the two 16-bit
            // SAR dimensions follow only for idc 255.
            if (bits.U(1) == 1 && bits.U(8) == 255) { bits.U(16); bits.U(16); }   // AR idc + sar dims
            if (bits.U(1) == 1) bits.U(1);               // overscan_appropriate
            if (bits.U(1) == 1)                          // video_signal_type
            {
                bits.U(3); bits.U(1);
                if (bits.U(1) == 1) bits.U(8 + 8 + 8);   // colour description
            }
            if (bits.U(1) == 1) { bits.Ue(); bits.Ue(); }         // chroma sample loc
            if (bits.U(1) == 1) { bits.U(32); bits.U(32); bits.U(1); }   // timing info
            int hasNal = bits.U(1);
            if (hasNal == 1) SkipHrd(bits);              // nal_hrd_parameters
            int hasVcl = bits.U(1);
            if (hasVcl == 1) SkipHrd(bits);              // vcl_hrd_parameters
            // low_delay_hrd exists only when at least one HRD block was present.
            if (hasNal == 1 || hasVcl == 1) bits.U(1);   // low_delay_hrd
            bits.U(1);                                   // pic_struct_present
            int restrictionFlagAt = bits.At;
            // A 0 here leaves MaxReorderFrames null, which tells InOrder to add a restriction.
            if (bits.U(1) == 0)                          // bitstream_restriction_flag
                return new Parsed(rbsp, new Told(profile, width, height, refFrames, null, null),
                    vuiFlagAt, restrictionFlagAt);
            bits.U(1);                                   // motion_vectors_over_pic_bdr
            bits.Ue(); bits.Ue(); bits.Ue(); bits.Ue(); // the four denominators/lengths
            int reorder = bits.Ue();                     // max_num_reorder_frames
            int dpb = bits.Ue();                         // max_dec_frame_buffering
            return new Parsed(rbsp, new Told(profile, width, height, refFrames, reorder, dpb),
                vuiFlagAt, restrictionFlagAt);
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts at index 1 to skip the header. A 03 after two zeros is dropped and the count is
    /// reset, so 00 00 03 01 becomes 00 00 01.
    /// </summary>
    private static byte[] Unescape(byte[] nal)
    {
        var output = new List<byte>(nal.Length);
        int zeroes = 0;
        for (int i = 1; i < nal.Length; i++)
        {
            byte b = nal[i];
            if (zeroes >= 2 && b == 3) { zeroes = 0; continue; }
            output.Add(b);
            zeroes = b == 0 ? zeroes + 1 : 0;
        }
        return [.. output];
    }

    /// <summary>
    /// Inserts 03 before any byte of 3 or less that follows two zeros, so a payload of 00 00 01
    /// becomes 00 00 03 01.
    /// </summary>
    private static byte[] Escape(byte header, byte[] payload)
    {
        var output = new List<byte>(payload.Length + 8) { header };
        int zeroes = 0;
        foreach (byte b in payload)
        {
            if (zeroes >= 2 && b <= 3) { output.Add(3); zeroes = 0; }
            output.Add(b);
            zeroes = b == 0 ? zeroes + 1 : 0;
        }
        return [.. output];
    }

    /// <summary>
    /// Consumes signed deltas only until the next scale reaches 0; the entries after that read no
    /// bits, as the syntax requires.
    /// </summary>
    private static void SkipScalingList(Bits bits, int size)
    {
        int last = 8, next = 8;
        for (int j = 0; j < size; j++)
        {
            if (next != 0) next = (last + bits.Se() + 256) % 256;
            last = next == 0 ? last : next;
        }
    }

    private static void SkipHrd(Bits bits)
    {
        // cpb_cnt is stored minus one, and each entry reads two Exp-Golomb values and a one-bit
        // cbr flag.
        int count = bits.Ue() + 1;
        bits.U(4); bits.U(4);                            // bit/cpb scales
        for (int i = 0; i < count; i++)
        {
            bits.Ue(); bits.Ue(); bits.U(1);             // values; vbr_cbr
        }
        bits.U(5); bits.U(5); bits.U(5); bits.U(5);      // delay lengths
    }

    // Bit reader over the RBSP bytes.
    private sealed class Bits(byte[] bytes)
    {
        public readonly byte[] Bytes = bytes;
        public int At;

        /// <summary>
        /// Reads MSB-first from the bit offset At and advances At by count.
        /// </summary>
        public int U(int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++)
            {
                v = (v << 1) | ((Bytes[At >> 3] >> (7 - (At & 7))) & 1);
                At++;
            }
            return v;
        }

        public int Ue()
        {
            // Exp-Golomb: counts the leading zeros, then adds that many bits to 2^lead-1. For
            // example, 00111 gives lead 2, then 3+3=6.
            int lead = 0;
            while (U(1) == 0) if (++lead > 31) throw new FormatException();
            return (1 << lead) - 1 + (lead > 0 ? U(lead) : 0);
        }

        /// <summary>
        /// Maps codes 1, 2, 3, 4 to +1, -1, +2, -2.
        /// </summary>
        public int Se() { int code = Ue(); return (code & 1) == 1 ? (code + 1) / 2 : -(code / 2); }
    }

    // BitWriter + rbsp_trailing_bits; the escape is re-applied by Escape.
    private sealed class Out
    {
        private readonly List<bool> bits = [];

        public void U(int value, int count)
        {
            for (int i = count - 1; i >= 0; i--)
                bits.Add(((value >> i) & 1) == 1);
        }

        public void Ue(int value)
        {
            // Writes width-1 zeros, then value+1 in width bits. For example, 16 becomes 17
            // (10001), written as 0000 10001, and 0 becomes a single 1.
            int v = value + 1;
            int width = 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)v);
            U(0, width - 1);
            U(v, width);
        }

        public void Copy(Bits from, int start, int end)
        {
            // Copies the bits at positions start up to but excluding end.
            for (int i = start; i < end; i++)
                bits.Add(((from.Bytes[i >> 3] >> (7 - (i & 7))) & 1) == 1);
        }

        public byte[] ToBytes()
        {
            // rbsp_trailing_bits: a stop bit of 1, then zeros up to the next byte boundary.
            bits.Add(true);
            while (bits.Count % 8 != 0) bits.Add(false);
            var output = new byte[bits.Count / 8];
            for (int i = 0; i < output.Length; i++)
                for (int j = 0; j < 8; j++)
                    output[i] = (byte)((output[i] << 1) | (bits[i * 8 + j] ? 1 : 0));
            return output;
        }
    }
}
