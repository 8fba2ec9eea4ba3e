/*
 * Builds the metadata payload for a video message and tries to attach a small JPEG preview.
 * VideoPayload reads the dimensions from the file's video properties and grabs an early frame
 * through a media composition. It decodes that frame to BGRA pixels and passes them to Thumbnail.
 * Thumbnail re-encodes the pixels, lowering quality and then size, until the base64 fits the
 * payload limit. Any preview failure is logged, and the payload is still returned with a null
 * thumbnail.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Quatezo.Core;
using Windows.Graphics.Imaging;
using Windows.Media.Editing;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Quatezo.App;

public sealed partial class MainWindow : Window
{
    /// Reads a video's size and length and renders a small preview frame for it.
    private static async Task<MediaPayload> VideoPayload(string path, double seconds, string id, string type)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
        VideoProperties properties = await file.Properties.GetVideoPropertiesAsync();
        int width = (int)properties.Width;
        int height = (int)properties.Height;
        // Swaps the dimensions so they describe the frame as displayed, so a rotated 1920x1080
        // clip reports 1080x1920.
        if (properties.Orientation == VideoOrientation.Rotate90 || properties.Orientation == VideoOrientation.Rotate270)
        {
            (width, height) = (height, width);
        }
        string? thumbnail = null;
        try
        {
            // The frame is taken at half the duration capped at 100 ms, so a 0.1 s clip samples at
            // 50 ms.
            MediaComposition composition = new();
            composition.Clips.Add(await MediaClip.CreateFromFileAsync(file));
            // For a 1920x1080 video the scale is 256/1920, giving a 256x144 frame; smaller videos
            // keep their own size.
            double scale = Math.Min(1d, 256d / Math.Max(1, Math.Max(width, height)));
            using ImageStream frame = await composition.GetThumbnailAsync(
                TimeSpan.FromMilliseconds(Math.Min(100d, seconds * 500d)),
                Math.Max(1, (int)(width * scale)),
                Math.Max(1, (int)(height * scale)),
                VideoFramePrecision.NearestFrame);
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(frame);
            PixelDataProvider pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                new BitmapTransform(),
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);
            thumbnail = await Thumbnail(pixels.DetachPixelData(), decoder.PixelWidth, decoder.PixelHeight);
        }
        catch (Exception error)
        {
            AppLog.Write("video preview: " + error.Message);
        }
        // The duration is stored in milliseconds, so 2.5 s becomes 2500.
        return new MediaPayload(id, type, "video/mp4", new FileInfo(path).Length, width, height, (long)(seconds * 1000d), thumbnail, null, null, null, null, false, null, null);
    }

    /// The small JPEG preview a media message carries, as base64 no longer than the payload
    /// allows; null when even the smallest try does not fit.
    private static async Task<string?> Thumbnail(byte[] bgra, uint w, uint h)
    {
        // Starts at 128 pixels on the longer side; lowers the quality first, then the size.
        double scale = Math.Min(1d, 128d / Math.Max(1u, Math.Max(w, h)));
        double quality = 0.7;
        while (true)
        {
            // For a 256x144 source the first try is 128x72.
            uint outW = Math.Max(1u, (uint)(w * scale)), outH = Math.Max(1u, (uint)(h * scale));
            string base64 = Convert.ToBase64String(await TinyJpeg(w, h, bgra, outW, outH, quality));
            if (base64.Length <= MediaPayload.ThumbMaxLength)
            {
                return base64;
            }
            // Quality runs 0.7, 0.55, 0.4. After that, each failed try shrinks both sides by a
            // quarter.
            if (quality > 0.5)
            {
                quality -= 0.15;
            }
            else if (Math.Max(outW, outH) > 16)
            {
                scale *= 0.75;
            }
            else
            {
                // Reached once the longer side is 16 pixels or less at the lowest quality and the
                // result is still too long.
                return null;
            }
        }
    }
}
