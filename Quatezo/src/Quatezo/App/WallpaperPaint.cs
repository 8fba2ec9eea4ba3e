using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Quatezo.Core;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;

namespace Quatezo.App;

// Paints a chat wallpaper: the theme's vertical gradient plus a whisper of
// dots. The dot grid is cheap enough to paint per pixel; the raster tiles are
// downscaled by the platform codec into a third-size buffer that is tiled
// across the target.

internal static class WallpaperPaint
{
    public static Color Rgb(uint value) => Color.FromArgb(255,
        (byte)(value >> 16), (byte)(value >> 8), (byte)value);

    // The flat gradient. Null for no wallpaper — the caller leaves its own
    // theme brush in place.
    public static Brush? Gradient(ChatWallpaper wallpaper, bool dark)
    {
        if (wallpaper.IsNone) return null;

        return new LinearGradientBrush
        {
            StartPoint = new(0.5, 0),
            EndPoint = new(0.5, 1),
            GradientStops =
            {
                new GradientStop { Color = Rgb(dark ? wallpaper.DarkTop : wallpaper.LightTop), Offset = 0 },
                new GradientStop { Color = Rgb(dark ? wallpaper.DarkBottom : wallpaper.LightBottom), Offset = 1 },
            },
        };
    }

    // The dot pass as a bitmap at native size: faint BGRA dots over a
    // transparent canvas.
    public static WriteableBitmap? Dots(ChatWallpaper wallpaper, bool dark, int width, int height,
        double scale)
    {
        if (wallpaper.IsNone || !wallpaper.Dots || width <= 0 || height <= 0) return null;

        // Four bytes per pixel; untouched bytes stay zero, which leaves those pixels fully
        // transparent.
        var pixels = new byte[width * height * 4];

        double spacing = 22 * scale;
        double radius = 1.3 * scale;
        // The dots are near-transparent so they only tint the gradient drawn beneath.
        byte alpha = 18;
        byte blue = dark ? (byte)18 : (byte)5;
        byte green = dark ? (byte)18 : (byte)3;
        byte red = dark ? (byte)18 : (byte)1;

        // A checkerboard: odd rows shift half a spacing.
        int row = 0;
        for (double cy = spacing / 2; cy < height; cy += spacing, row++)
        {
            // Odd rows start a full spacing in, half a spacing further than even rows, which
            // staggers the dots.
            double cx = row % 2 == 0 ? spacing / 2 : spacing;

            for (double x = cx; x < width; x += spacing)
            {
                // The bounding square around each dot is truncated to whole pixels; the bounds
                // check below drops any part that falls off the canvas.
                int x0 = (int)(x - radius), y0 = (int)(cy - radius);
                int x1 = (int)(x + radius), y1 = (int)(cy + radius);

                for (int py = y0; py <= y1; py++)
                {
                    for (int px = x0; px <= x1; px++)
                    {
                        if (px < 0 || py < 0 || px >= width || py >= height) continue;

                        double dx = px - x, dy = py - cy;
                        // Only pixels within the radius are painted, so each square becomes a
                        // round dot.
                        if (dx * dx + dy * dy > radius * radius) continue;

                        int idx = (py * width + px) * 4;
                        pixels[idx] = blue;
                        pixels[idx + 1] = green;
                        pixels[idx + 2] = red;
                        pixels[idx + 3] = alpha;
                    }
                }
            }
        }

        return ToBitmap(pixels, width, height);
    }

    // The stock pattern: decode the matching raster, shrink it to a third
    // (the codec's interpolating downscale), then tile that across the
    // target. Null for names without a raster — the flat gradient holds.
    public static async Task<WriteableBitmap?> Tile(ChatWallpaper wallpaper, bool dark,
        int width, int height, double scale)
    {
        if (wallpaper.Tile is not { } name || width <= 0 || height <= 0) return null;

        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Wallpapers",
            name + "-" + (dark ? "dark" : "light") + ".png");
        if (!File.Exists(path)) return null;

        const uint factor = 3;
        using var stream = File.OpenRead(path);
        var decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
        // Source pixels are scaled by the display scale, then divided by the factor; a 300×240
        // raster at scale 1.5 gives a 150×120 tile. Max(1, …) keeps a tiny raster from scaling to
        // zero width or height.
        uint tileWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale / factor));
        uint tileHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale / factor));

        // Premultiplied BGRA matches the layout of a WriteableBitmap's pixel buffer, so the tiled
        // bytes can be copied across unchanged.
        var provider = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            new BitmapTransform { ScaledWidth = tileWidth, ScaledHeight = tileHeight,
                InterpolationMode = BitmapInterpolationMode.Fant },
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        var small = provider.DetachPixelData();

        var pixels = new byte[width * height * 4];
        int rowBytes = (int)tileWidth * 4;
        for (int y = 0; y < height; y++)
        {
            // The row wraps modulo the tile height, so the target is filled vertically by
            // repeating the tile's rows.
            int src = (int)(y % tileHeight) * rowBytes;
            int dst = y * width * 4;
            // Each row is filled by repeated copies of one tile row; the last copy is clipped to
            // the bytes left in the target row, so a width that isn't a multiple of the tile width
            // never writes past the row's end.
            for (int x = 0; x < width; x += (int)tileWidth)
                System.Buffer.BlockCopy(small, src, pixels, dst + x * 4, Math.Min(rowBytes, (width - x) * 4));
        }
        return ToBitmap(pixels, width, height);
    }

    internal static WriteableBitmap ToBitmap(byte[] pixels, int width, int height)
    {
        // The buffer is written as a whole, so pixels must hold exactly width × height × 4 bytes.
        var bitmap = new WriteableBitmap(width, height);
        using (var stream = bitmap.PixelBuffer.AsStream())
            stream.Write(pixels, 0, pixels.Length);
        bitmap.Invalidate();
        return bitmap;
    }
}
