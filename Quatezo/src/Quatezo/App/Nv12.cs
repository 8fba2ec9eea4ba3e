using Windows.Win32;
using Windows.Win32.Media.MediaFoundation;

namespace Quatezo.App;

// NV12 frames: a full-size luma plane, then one plane of interleaved U and V at half the
// width and half the height.
internal static unsafe class Nv12
{
    // The bytes of a contiguous buffer and its row stride; a buffer without a 2D view is taken
    // as packed, its stride equal to the width.
    public static byte* Lock(IMFMediaBuffer buffer, int width, out int stride)
    {
        byte* data;
        if (buffer is IMF2DBuffer two)
            two.Lock2D(&data, out stride);
        else
        {
            buffer.Lock(&data, null, null);
            stride = width;
        }
        return data;
    }

    public static void Unlock(IMFMediaBuffer buffer)
    {
        if (buffer is IMF2DBuffer two)
            two.Unlock2D();
        else
            buffer.Unlock();
    }

    // A new packed NV12 buffer of the given size, locked for filling; Seal makes it a sample.
    public static byte* NewBuffer(int width, int height, out IMFMediaBuffer buffer)
    {
        Mf.Check(PInvoke.MFCreateMemoryBuffer((uint)(width * height * 3 / 2), out buffer));
        byte* data;
        buffer.Lock(&data, null, null);
        return data;
    }

    // Unlocks a buffer from NewBuffer and hands it over to a new sample the caller releases.
    public static IMFSample Seal(IMFMediaBuffer buffer, int width, int height)
    {
        try
        {
            buffer.Unlock();
            buffer.SetCurrentLength((uint)(width * height * 3 / 2));
            Mf.Check(PInvoke.MFCreateSample(out IMFSample sample));
            sample.AddBuffer(buffer);
            return sample;
        }
        finally
        {
            Mf.Release(buffer);
        }
    }

    // Bilinear resize of both planes into a packed target.
    public static void Resize(byte* source, int stride, int width, int height, byte* target, int toWidth, int toHeight)
    {
        Plane(source, stride, width, height, 1, target, toWidth, toWidth, toHeight);
        Plane(source + (long)stride * height, stride, width / 2, height / 2, 2,
            target + (long)toWidth * toHeight, toWidth, toWidth / 2, toHeight / 2);
    }

    // One plane of `channels` interleaved bytes per pixel; positions in 16.16 fixed point.
    private static void Plane(byte* source, int stride, int width, int height, int channels,
        byte* target, int toStride, int toWidth, int toHeight)
    {
        long stepX = ((long)width << 16) / toWidth, stepY = ((long)height << 16) / toHeight;
        for (int y = 0; y < toHeight; y++)
        {
            long sy = Math.Max(0, y * stepY + stepY / 2 - 0x8000);
            int y0 = Math.Min((int)(sy >> 16), height - 1), y1 = Math.Min(y0 + 1, height - 1);
            int fy = (int)(sy & 0xFFFF);
            byte* row0 = source + (long)y0 * stride, row1 = source + (long)y1 * stride;
            byte* output = target + (long)y * toStride;
            for (int x = 0; x < toWidth; x++)
            {
                long sx = Math.Max(0, x * stepX + stepX / 2 - 0x8000);
                int x0 = Math.Min((int)(sx >> 16), width - 1), x1 = Math.Min(x0 + 1, width - 1);
                int fx = (int)(sx & 0xFFFF);
                for (int c = 0; c < channels; c++)
                {
                    int top = row0[x0 * channels + c] * (0x10000 - fx) + row0[x1 * channels + c] * fx;
                    int bottom = row1[x0 * channels + c] * (0x10000 - fx) + row1[x1 * channels + c] * fx;
                    output[x * channels + c] = (byte)((((long)top >> 8) * (0x10000 - fy) + ((long)bottom >> 8) * fy) >> 24);
                }
            }
        }
    }

    // The frame as BGRA, shrunk by a whole factor until its longer side is at most `max`.
    // `bgra` is the caller's buffer, replaced only when the size changes.
    public static (int Width, int Height, int Side) ToBgraSmall(IMFSample sample, int width, int height, int max, ref byte[] bgra)
    {
        int step = Math.Max(1, (Math.Max(width, height) + max - 1) / max);
        int w = width / step, h = height / step;
        if (bgra.Length != w * h * 4)
            bgra = new byte[w * h * 4];

        sample.ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
        try
        {
            byte* source = Lock(buffer, width, out int stride);
            try
            {
                byte* chroma = source + (long)stride * height;
                fixed (byte* target = bgra)
                {
                    for (int y = 0; y < h; y++)
                    {
                        byte* luma = source + (long)y * step * stride;
                        byte* uv = chroma + (long)(y * step / 2) * stride;
                        byte* output = target + (long)y * w * 4;
                        for (int x = 0; x < w; x++)
                        {
                            int sx = x * step;
                            // BT.601 at video range, the cameras' usual.
                            int c = (luma[sx] - 16) * 298;
                            int u = uv[sx & ~1] - 128, v = uv[(sx & ~1) + 1] - 128;
                            output[x * 4] = Clamp((c + 516 * u + 128) >> 8);
                            output[x * 4 + 1] = Clamp((c - 100 * u - 208 * v + 128) >> 8);
                            output[x * 4 + 2] = Clamp((c + 409 * v + 128) >> 8);
                            output[x * 4 + 3] = 255;
                        }
                    }
                }
            }
            finally
            {
                Unlock(buffer);
            }
        }
        finally
        {
            Mf.Release(buffer);
        }
        return (w, h, Math.Max(w, h));

        static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
    }
}
