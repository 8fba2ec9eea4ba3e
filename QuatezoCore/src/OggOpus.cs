using System.Buffers.Binary;

namespace Quatezo.Core;

/// The Ogg container and its Opus logical bitstream — what a voice message is stored as.
public static class OggOpus
{
    /// Opus runs at 48 kHz whatever the piece's real rate is — the header says so.
    public const int SampleRate = 48_000;

    static readonly uint[] Table = Enumerable.Range(0, 256).Select(i =>
    {
        // Table for the MSB-first polynomial 0x04C11DB7, a non-reflected CRC-32 whose register
        // starts at zero.
        var r = (uint)(i << 24);
        for (var bit = 0; bit < 8; bit++)
            r = (r & 0x8000_0000u) != 0 ? (r << 1) ^ 0x04C1_1DB7u : r << 1;
        return r;
    }).ToArray();

    /// The CRC with which every page closes — MSB-first CRC-32 over the whole page.
    public static uint Crc(ReadOnlySpan<byte> bytes)
    {
        var crc = 0u;
        // This must run with the four CRC bytes still zero, as the page writer leaves them.
        foreach (var b in bytes) crc = (crc << 8) ^ Table[((int)(crc >>> 24) ^ b) & 0xFF];
        return crc;
    }
}

/// Writes Opus packets as an Ogg stream: the identification header, the comment header
/// and then the packets, paged. Mapping family 0 and a single stream.
public sealed class OggOpusWriter : IDisposable
{
    readonly Stream output;
    /// <summary>
    /// Serial is drawn from 1 through uint.MaxValue, so it is never zero.
    /// </summary>
    readonly uint serial = (uint)Random.Shared.NextInt64(1, (long)uint.MaxValue + 1);
    readonly List<byte[]> pending = [];
    uint sequence;
    long granule;
    int pendingBytes;
    /// Audio samples behind the packets appended so far — what the length of a piece is
    /// counted from.
    public long SamplesWritten { get; private set; }

    public OggOpusWriter(Stream output, int preSkip, int channels = 1)
    {
        this.output = output;
        // Version 1 follows the magic, then the channel count.
        var head = new List<byte>("OpusHead"u8.ToArray()) { 1, (byte)channels };
        head.AddRange(Le16((ushort)preSkip));
        head.AddRange(Le32(OggOpus.SampleRate));
        head.AddRange(Le16(0));          //output gain: unity
        head.Add(0);                     //mapping family 0, one stream
        // Flag 0x02 marks the beginning of the stream; both header pages carry granule 0.
        WritePage([head.ToArray()], 0x02, 0);
        var vendor = System.Text.Encoding.UTF8.GetBytes("Quatezo");
        var tags = new List<byte>("OpusTags"u8.ToArray());
        tags.AddRange(Le32((uint)vendor.Length));
        tags.AddRange(vendor);
        tags.AddRange(Le32(0));          //no comments
        WritePage([tags.ToArray()], 0, 0);
    }

    /// One encoded frame; a page closes after 50 packets or 4000 bytes, well below
    /// Ogg's 255-segment full page.
    public void Append(byte[] packet, int samples)
    {
        pending.Add(packet);
        pendingBytes += packet.Length;
        SamplesWritten += samples;
        // The granule counts pre-skip as well, since the recording appends frames up to audio plus
        // pre-skip.
        granule += samples;
        // 4000 bytes span at most about 16 segments each of 255; 50 packets add at most 50 more,
        // staying under 255.
        if (pending.Count >= 50 || pendingBytes >= 4000) Flush();
    }

    /// The last page — the one that tells the decoder where the piece ends.
    public void Finish() => Flush(0x04 /*end of stream*/, force: true);

    public void Dispose() => output.Dispose();

    void Flush(int flags = 0, bool force = false)
    {
        // Force writes an empty end-of-stream page even when nothing is pending.
        if (pending.Count == 0 && !force) return;
        WritePage(pending, flags, granule);
        pending.Clear();
        pendingBytes = 0;
    }

    void WritePage(IReadOnlyList<byte[]> packets, int flags, long pageGranule)
    {
        var segments = new List<byte>();
        foreach (var packet in packets)
        {
            segments.AddRange(Enumerable.Repeat((byte)255, packet.Length / 255));
            // A packet whose length is a multiple of 255 still gets a 0 segment, marking its end.
            segments.Add((byte)(packet.Length % 255));
        }
        if (segments.Count > 255) throw new InvalidOperationException("an Ogg page holds at most 255 segments");
        var page = new List<byte>("OggS"u8.ToArray()) { 0, (byte)flags };
        page.AddRange(Le64((ulong)pageGranule));
        page.AddRange(Le32(serial));
        page.AddRange(Le32(sequence));
        page.AddRange(new byte[4]);      //CRC placeholder while it is computed
        page.Add((byte)segments.Count);
        page.AddRange(segments);
        foreach (var packet in packets) page.AddRange(packet);
        var bytes = page.ToArray();
        // The CRC sits at offset 22 and is computed over the page with those bytes zero.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(22), OggOpus.Crc(bytes));
        output.Write(bytes);
        sequence++;
    }

    static byte[] Le16(ushort v) { var b = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); return b; }
    static byte[] Le32(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); return b; }
    static byte[] Le64(ulong v) { var b = new byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); return b; }
}

/// Reads back a recording this writer made — pages and the packets inside them, the two
/// headers first — which is all listening needs: the headers say how to decode, the
/// granule positions say how long it is.
public sealed class OggOpusReader
{
    public int PreSkip { get; }
    public IReadOnlyList<byte[]> Packets { get; }
    public long Granule { get; }
    public double DurationSeconds => Math.Max(0, Granule - PreSkip) / (double)OggOpus.SampleRate;

    OggOpusReader(int preSkip, IReadOnlyList<byte[]> packets, long granule)
    {
        PreSkip = preSkip;
        Packets = packets;
        Granule = granule;
    }

    /// Pages in order; packets assembled across their segments the way Ogg defines them.
    /// Null when the bytes are not Ogg at all or the first header is not Opus's.
    public static OggOpusReader? Parse(ReadOnlySpan<byte> bytes)
    {
        var offset = 0;
        var packets = new List<byte[]>();
        var current = new List<byte>();
        var granule = 0L;
        // Stops when fewer than 27 bytes remain; a short trailing fragment is ignored.
        while (offset + 27 <= bytes.Length)
        {
            if (!bytes.Slice(offset, 4).SequenceEqual("OggS"u8)) return null;
            var segmentCount = bytes[offset + 26];
            var table = offset + 27;
            if (table + segmentCount > bytes.Length) return null;
            var at = table + segmentCount;
            var position = BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(offset + 6, 8));
            for (var i = 0; i < segmentCount; i++)
            {
                var length = bytes[table + i];
                if (at + length > bytes.Length) return null;
                current.AddRange(bytes.Slice(at, length));
                at += length;
                // A segment shorter than 255 closes the packet; a packet still open at the end is
                // dropped.
                if (length < 255)
                {
                    packets.Add(current.ToArray());
                    current.Clear();
                }
            }
            // A granule of all ones means no packet ends on that page, so the previous value
            // stands.
            if (position != ulong.MaxValue) granule = (long)position;
            offset = at;
        }
        if (packets.Count < 2 || packets[0].Length < 19 || !packets[0].AsSpan(0, 8).SequenceEqual("OpusHead"u8))
            return null;
        // Pre-skip is little-endian at bytes 10–11 of OpusHead; the two header packets are
        // dropped.
        return new OggOpusReader(packets[0][10] | (packets[0][11] << 8), packets.Skip(2).ToList(), granule);
    }
}
