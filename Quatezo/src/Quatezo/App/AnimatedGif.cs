using System.Runtime.InteropServices.WindowsRuntime;
using Quatezo.Core;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Quatezo.App;

/// <summary>
/// Animated avatars through WinRT imaging: each frame of a GIF (or the one frame of another picture)
/// is drawn onto the picture's canvas as the GIF says, cut to the centred square and written as a
/// looping GIF of that side.
/// </summary>
internal static class AnimatedGif
{
    /// <summary>The side of an animated avatar.</summary>
    public const int AvatarPixels = 256;

    /// <summary>The square GIF, or null when the file cannot be decoded.</summary>
    public static async Task<byte[]?> Make(string file, int side)
    {
        try
        {
            using var input = new InMemoryRandomAccessStream();
            await input.WriteAsync((await File.ReadAllBytesAsync(file)).AsBuffer());
            input.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(input);
            var gif = decoder.DecoderInformation.CodecId == BitmapDecoder.GifDecoderId;
            // A GIF's frames are drawn on its logical screen; other pictures are their one frame.
            var screen = gif ? await decoder.BitmapContainerProperties.GetPropertiesAsync(["/logscrdesc/Width", "/logscrdesc/Height"]) : null;
            int w = Number(screen, "/logscrdesc/Width", (int)decoder.PixelWidth), h = Number(screen, "/logscrdesc/Height", (int)decoder.PixelHeight);
            var crop = AvatarCrop.Square(w, h, side, 1, 0, 0);
            var canvas = new byte[w * h * 4];

            using var output = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.GifEncoderId, output);
            // The NETSCAPE2.0 extension with a loop count of 0: play forever.
            await encoder.BitmapContainerProperties.SetPropertiesAsync(new BitmapPropertySet
            {
                ["/appext/Application"] = new BitmapTypedValue(System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0"), PropertyType.UInt8Array),
                ["/appext/Data"] = new BitmapTypedValue(new byte[] { 3, 1, 0, 0, 0 }, PropertyType.UInt8Array),
            });
            for (uint i = 0; i < decoder.FrameCount; i++)
            {
                var frame = await decoder.GetFrameAsync(i);
                var meta = gif ? await frame.BitmapProperties.GetPropertiesAsync(["/imgdesc/Left", "/imgdesc/Top", "/grctlext/Delay", "/grctlext/Disposal"]) : null;
                int left = Number(meta, "/imgdesc/Left", 0), top = Number(meta, "/imgdesc/Top", 0);
                int fw = (int)frame.PixelWidth, fh = (int)frame.PixelHeight;
                var pixels = (await frame.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, new BitmapTransform(),
                    ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage)).DetachPixelData();
                var disposal = Number(meta, "/grctlext/Disposal", 1);
                var before = disposal == 3 ? (byte[])canvas.Clone() : null;
                for (var y = 0; y < fh && top + y < h; y++)
                    for (var x = 0; x < fw && left + x < w; x++)
                    {
                        int s = (y * fw + x) * 4, d = ((top + y) * w + left + x) * 4;
                        // Premultiplied "over": the frame's pixel plus what its transparency lets through.
                        var through = 255 - pixels[s + 3];
                        for (var c = 0; c < 4; c++) canvas[d + c] = (byte)(pixels[s + c] + canvas[d + c] * through / 255);
                    }

                if (i > 0) await encoder.GoToNextFrameAsync();
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)side, (uint)side, 96, 96,
                    AvatarCrop.Render(canvas, w, h, crop, side, true));
                // Each written frame is whole, so it is cleared before the next (disposal 2).
                await encoder.BitmapProperties.SetPropertiesAsync(new BitmapPropertySet
                {
                    ["/grctlext/Delay"] = new BitmapTypedValue((ushort)Number(meta, "/grctlext/Delay", 10), PropertyType.UInt16),
                    ["/grctlext/Disposal"] = new BitmapTypedValue((byte)2, PropertyType.UInt8),
                });

                // Disposal 2 clears the frame's area for the next one, 3 restores what was under it.
                if (disposal == 2)
                    for (var y = top; y < Math.Min(h, top + fh); y++)
                        Array.Clear(canvas, (y * w + left) * 4, Math.Max(0, Math.Min(fw, w - left)) * 4);
                if (before != null) canvas = before;
            }
            await encoder.FlushAsync();

            using var result = new MemoryStream();
            await output.GetInputStreamAt(0).AsStreamForRead().CopyToAsync(result);
            return result.ToArray();
        }
        catch (Exception e)
        {
            AppLog.Write("animated avatar: " + e.Message);
            return null;
        }
    }

    /// <summary>A numeric GIF property, or the fallback when the picture does not give it.</summary>
    static int Number(BitmapPropertySet? properties, string key, int fallback) =>
        properties != null && properties.TryGetValue(key, out var v) && v.Value is IConvertible n ? n.ToInt32(null) : fallback;
}
