/*
 * Computes avatar crop geometry and pixels for a square viewport over a w by h image. CoverScale
 * fits the shorter side to the viewport, and zoom multiplies that scale. Clamped limits the pan
 * offsets, and Square turns zoom and offsets into a source rectangle. Render resamples that
 * rectangle into a BGRA square, and HasTransparency scans alpha bytes.
 */
using System;

namespace Quatezo.Core;

// Pure avatar crop math.
public readonly record struct CropSquare(double X, double Y, double Side);

public static class AvatarCrop
{
    public const double MaxZoom = 4.0;
    public const int WorkingPixel = 2048;
    public static readonly int[] OutputSides = { 512, 384, 256, 192 };

    /// <summary>
    /// For a 1000x500 image in a 256 viewport the scale is 256/500 = 0.512, so the 500-pixel side
    /// exactly spans the viewport.
    /// </summary>
    public static double CoverScale(double w, double h, double viewport) => viewport / Math.Min(w, h);
    /// <summary>
    /// Lets zoom drop below 1; for a 3x4 image the floor is 3/5 = 0.6.
    /// </summary>
    public static double MinZoom(double w, double h) => Math.Min(w, h) / Math.Sqrt(w * w + h * h);
    public static double ClampZoom(double zoom, double w, double h) => Math.Clamp(zoom, MinZoom(w, h), MaxZoom);

    public static (double X, double Y) Clamped(double x, double y, double zoom, double w, double h, double viewport)
    {
        double scale = CoverScale(w, h, viewport) * zoom;
        // The pan limit is half the scaled image's overflow past the viewport, so an axis that
        // does not overflow is pinned to offset 0.
        double maxX = Math.Max(0, (w * scale - viewport) / 2);
        double maxY = Math.Max(0, (h * scale - viewport) / 2);
        return (Math.Clamp(x, -maxX, maxX), Math.Clamp(y, -maxY, maxY));
    }

    // Source-image rect for the viewport square, in original pixels.
    public static CropSquare Square(double w, double h, double viewport, double zoom, double x, double y)
    {
        double scale = CoverScale(w, h, viewport) * zoom;
        // Side in source pixels; at zoom 1 on a 1000x500 image it is 500.
        double side = viewport / scale;
        // A positive offset moves the rectangle left or up in the source; centred zoom 1 on
        // 1000x500 gives X=250, Y=0.
        return new CropSquare(w / 2 - x / scale - side / 2, h / 2 - y / scale - side / 2, side);
    }

    // Bilinear resample of a BGRA image into a square output. Samples outside the image
    // contribute nothing. When transparent, the accumulated alpha is kept; otherwise the
    // result is composited onto white and made fully opaque.
    public static byte[] Render(byte[] bgra, int w, int h, CropSquare crop, int output, bool transparent)
    {
        var dest = new byte[output * output * 4];
        double scale = crop.Side / output;
        for (int outY = 0; outY < output; outY++)
        {
            // The +0.5 and -0.5 map output pixel centres onto source pixel centres.
            double sy = crop.Y + (outY + 0.5) * scale - 0.5;
            for (int outX = 0; outX < output; outX++)
            {
                double sx = crop.X + (outX + 0.5) * scale - 0.5;

                double r = 0, g = 0, b = 0, a = 0;
                int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
                double fx = sx - x0, fy = sy - y0;
                for (int dy = 0; dy < 2; dy++)
                {
                    int y = y0 + dy;
                    for (int dx = 0; dx < 2; dx++)
                    {
                        int x = x0 + dx;
                        double weight = (dx == 1 ? fx : 1 - fx) * (dy == 1 ? fy : 1 - fy);
                        // Out-of-image taps are dropped, so their weight is lost and edge pixels
                        // get partial alpha.
                        if (weight == 0 || x < 0 || y < 0 || x >= w || y >= h) continue;
                        int p = (y * w + x) * 4;
                        b += bgra[p] * weight; g += bgra[p + 1] * weight;
                        r += bgra[p + 2] * weight; a += bgra[p + 3] * weight;
                    }
                }

                int q = (outY * output + outX) * 4;
                // Adds 255 minus the accumulated alpha to each channel, so a pixel with no samples
                // becomes pure white.
                double bg = transparent ? 0 : 255 - a;
                dest[q] = (byte)Math.Round(Math.Min(255, b + bg));
                dest[q + 1] = (byte)Math.Round(Math.Min(255, g + bg));
                dest[q + 2] = (byte)Math.Round(Math.Min(255, r + bg));
                dest[q + 3] = transparent ? (byte)Math.Round(Math.Min(255, a)) : (byte)255;
            }
        }
        return dest;
    }

    // Whether any pixel of the image is not fully opaque.
    public static bool HasTransparency(byte[] bgra)
    {
        // Index 3 is the first pixel's alpha byte; an empty array yields false.
        for (int i = 3; i < bgra.Length; i += 4)
        {
            if (bgra[i] < 255) return true;
        }
        return false;
    }
}
