using System.Collections.Generic;

namespace Quatezo.Core.Calls;

/// <summary>H.264 Annex-B NAL unit splitting and joining.</summary>
public static class AnnexB
{
    /// <summary>A coded slice that is not an IDR.</summary>
    public const int Slice = 1;

    /// <summary>An IDR — a frame decodable without any earlier one.</summary>
    public const int IdrSlice = 5;

    /// <summary>A sequence parameter set.</summary>
    public const int Sps = 7;

    /// <summary>A picture parameter set.</summary>
    public const int Pps = 8;

    /// <summary>The NAL type of a unit — its first byte's low five bits. Zero for an empty unit.</summary>
    public static int Type(ReadOnlySpan<byte> nal) => nal.IsEmpty ? 0 : nal[0] & 0x1F;

    /// <summary>Splits a stream into its NAL units at each 00 00 01 start code. Zero bytes trailing a unit that another start code follows are dropped
    /// with it.</summary>
    public static List<byte[]> Split(ReadOnlySpan<byte> data)
    {
        var starts = new List<int>();
        // The scan stops two bytes before the end, so a start code needs all three bytes inside
        // the data.
        for (int i = 0; i + 2 < data.Length;)
        {
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                starts.Add(i + 3);
                // Skipping past the start code keeps the scan from matching inside it.
                i += 3;
            }
            else
            {
                i++;
            }
        }

        var units = new List<byte[]>(starts.Count);
        for (int s = 0; s < starts.Count; s++)
        {
            int end = s + 1 < starts.Count ? starts[s + 1] - 3 : data.Length;
            // Only units followed by another start code are trimmed, which removes the leading
            // zero of a four-byte start code; the last unit keeps trailing zeros.
            while (s + 1 < starts.Count && end > starts[s] && data[end - 1] == 0)
            {
                end--;
            }
            units.Add(data.Slice(starts[s], end - starts[s]).ToArray());
        }
        return units;
    }

    /// <summary>The inverse of <see cref="Split"/>: units back to one stream, each with its own four-byte start code.</summary>
    public static byte[] Join(IEnumerable<byte[]> units)
    {
        using var stream = new MemoryStream();
        foreach (var unit in units)
        {
            // Each unit gets 00 00 00 01, so Split of this output gives the units back, the extra
            // zero being trimmed.
            stream.Write(new byte[] { 0, 0, 0, 1 });
            stream.Write(unit);
        }
        return stream.ToArray();
    }
}
