/*
 * Lets the user send files to the open chat by attach menu, paste or drag and drop. Pictures and
 * videos go as media with a scaled preview, and anything else goes as a plain file. The paste,
 * drop and pick entry points all lead to SendPaths, SendMediaFile or SendDocument, which send
 * straight to a peer or publish a post when the peer is a room. JoinChat wires these handlers and
 * the select bar's actions. The file also sets an avatar from a picked file, shows the link,
 * large-video and unusable-picture dialogs, and sends a card button's action after confirming
 * destructive items.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Quatezo.Core;

namespace Quatezo.App;

public sealed partial class MainWindow : Window
{
    private async Task<string?> AskLinkAddress(string? current)
    {
        var address = new TextBox { Text = current ?? "https://", PlaceholderText = "https://" };
        address.MinWidth = 320;
        AutomationProperties.SetAutomationId(address, "richEditor.linkAddress");
        var dialog = new ContentDialog();
        dialog.XamlRoot = Root.XamlRoot;
        dialog.RequestedTheme = Root.ActualTheme;
        dialog.Title = strings.T("Link");
        dialog.Content = address;
        dialog.PrimaryButtonText = strings.T("Done");
        dialog.CloseButtonText = strings.T("Cancel");
        dialog.DefaultButton = ContentDialogButton.Primary;
        // Focus is requested once the box is loaded into the dialog, since it cannot take focus
        // before it is shown.
        address.Loaded += (_, _) => address.Focus(FocusState.Programmatic);
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary ? address.Text : null;
    }

    /// <summary>
    /// Without a XamlRoot no dialog can be shown, so this counts as a refusal; true only when the
    /// user picks Send as File.
    /// </summary>
    private async Task<bool> ConfirmLargeVideo(string reason)
    {
        if (Root.XamlRoot == null) return false;
        var dialog = new ContentDialog();
        dialog.XamlRoot = Root.XamlRoot;
        dialog.RequestedTheme = Root.ActualTheme;
        dialog.Title = strings.T("This video is large");
        dialog.Content = new TextBlock { Text = reason + "\n" + strings.T("It can be sent as a file."), TextWrapping = TextWrapping.Wrap };
        dialog.PrimaryButtonText = strings.T("Send as File");
        dialog.CloseButtonText = strings.T("Cancel");
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    /// <summary>
    /// A cancelled picker leaves the composer text alone; otherwise the text becomes the caption
    /// and is cleared before sending, even if the send later fails.
    /// </summary>
    private async void AttachMedia_Click(object sender, RoutedEventArgs e)
    {
        var path = await Pick([.. PhotoTypes, .. VideoTypes]);
        if (path == null) return;
        var caption = Composer.Text.Trim();
        Composer.Text = "";
        EndEdit();
        await SendMediaFile(path, caption);
    }

    private async void SendMediaAsFile_Click(object sender, RoutedEventArgs e)
    {
        // Photos and these video extensions go through AttachDocument, so they are sent as files
        // rather than as media.
        await AttachDocument([.. PhotoTypes, ".mp4", ".mov", ".m4v", ".webm"]);
    }

    /// <summary>Sends files to the open chat, each as a file, whatever they hold.</summary>
    private async Task AttachDocument(string[] types)
    {
        foreach (var path in await PickFiles(types)) await SendDocument(path);
    }

    /// <summary>Sends one file as a file: a message to a peer, a post in a group or channel.</summary>
    private async Task SendDocument(string path)
    {
        // Peer and session are copied to locals, so later awaits keep using the same chat even if
        // the fields change.
        var peer = openPeer;
        var s = session;
        if (peer == null || s == null) return;
        // A peer gets a direct file send; a room gets a post with empty text and one File payload
        // carrying size and name, and an error from it is only logged.
        if (!RoomKind.IsRoom(peer)) s.SendFile(peer, path);
        else if (await s.Groups.PublishPost(peer, "", null, [(path, new MediaPayload("", MediaPayload.File, Size: new FileInfo(path).Length, Name: Path.GetFileName(path)))], null) is { } error)
            AppLog.Write("post: " + error);
    }

    /// <summary>
    /// Sends a photo, GIF or video with its caption. A video past MaxVideoSeconds or MaxVideoBytes can only go
    /// as a file, once the user agrees.
    /// </summary>
    private async Task SendMediaFile(string path, string caption)
    {
        var peer = openPeer;
        var s = session;
        if (peer == null || s == null) return;
        try
        {
            MediaPayload meta;
            if (IsPicture(path))
            {
                using var stream = File.OpenRead(path).AsRandomAccessStream();
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                var width = decoder.OrientedPixelWidth;
                var height = decoder.OrientedPixelHeight;
                // The preview is drawn from a frame of at most 256 pixels a side, as a video's is.
                var scale = Math.Min(1d, 256d / Math.Max(1u, Math.Max(width, height)));
                // Each scaled side is at least 1 pixel, so 5000x10 becomes 256x1 instead of 256x0.
                var transform = new Windows.Graphics.Imaging.BitmapTransform { ScaledWidth = Math.Max(1u, (uint) (width * scale)), ScaledHeight = Math.Max(1u, (uint) (height * scale)) };
                var pixels = await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, transform,
                    Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation, Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
                // GIFs decode like any picture, so animation is checked separately to choose Gif
                // or Photo.
                var type = await IsAnimatedGif(path) ? MediaPayload.Gif : MediaPayload.Photo;
                // Width and height are the full oriented size, while the thumbnail is built from
                // the scaled pixels; the MIME type is the decoder's first, or null.
                meta = new MediaPayload("", type, decoder.DecoderInformation.MimeTypes.FirstOrDefault(), new FileInfo(path).Length,
                    (int) width, (int) height, null, await Thumbnail(pixels.DetachPixelData(), transform.ScaledWidth, transform.ScaledHeight));
            }
            else
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                var seconds = (await file.Properties.GetVideoPropertiesAsync()).Duration.TotalSeconds;
                var bytes = new FileInfo(path).Length;
                // Either limit is enough to refuse media; when both are exceeded, the reason names
                // the duration.
                if (seconds > MaxVideoSeconds || bytes > MaxVideoBytes)
                {
                    // Integer division in both limits: a byte limit of 1_500_000 reads as 1 MB,
                    // and 150 seconds reads as 2 minutes.
                    var reason = seconds > MaxVideoSeconds
                        ? strings.T("Videos longer than %lld minutes cannot be sent as videos.", MaxVideoSeconds / 60)
                        : strings.T("Videos larger than %@ cannot be sent as videos.", $"{MaxVideoBytes / 1_000_000} MB");
                    if (await ConfirmLargeVideo(reason)) await SendDocument(path);
                    // Returns here whether or not the user agreed, so an oversized video never
                    // reaches the media send.
                    return;
                }
                meta = await VideoPayload(path, seconds, "", MediaPayload.Video);
            }
            // An empty caption is stored as null on the payload, though a room post still receives
            // the plain caption string.
            meta = meta with { Caption = caption.Length > 0 ? caption : null };
            if (!RoomKind.IsRoom(peer)) s.SendMedia(peer, path, meta);
            else if (await s.Groups.PublishPost(peer, caption, null, [(path, meta)], null) is { } error) AppLog.Write("post: " + error);
        }
        catch (Exception ex)
        {
            // A failure to open, decode or read video properties is only logged; the user sees
            // nothing.
            AppLog.Write("send media: " + ex.Message);
        }
    }

    /// <summary>Sends each pasted or dropped file: pictures and videos as media, anything else as a file.</summary>
    private async Task SendPaths(IReadOnlyList<string> paths)
    {
        foreach (var path in paths)
        {
            // The extension is lowercased before the video check; anything unrecognised goes as a
            // file, and each file is awaited in turn so the order is kept.
            if (IsPicture(path) || VideoTypes.Contains(Path.GetExtension(path).ToLowerInvariant())) await SendMediaFile(path, "");
            else await SendDocument(path);
        }
    }

    /// <summary>Files or a picture pasted into the composer are sent; a paste of text stays the editor's.</summary>
    private async void Composer_Paste(object sender, TextControlPasteEventArgs e)
    {
        var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
        // Only files or a bitmap are taken over; a text paste returns with Handled still false, so
        // the editor pastes normally.
        if (!content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)
            && !content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap)) return;
        // Handled is set before the first await, while the event is still being raised, so the
        // editor does not also paste.
        e.Handled = true;
        await SendPaths(await PastedFiles(content));
    }

    /// <summary>Files or a picture dropped on the open chat are sent to it.</summary>
    private async void Chat_Drop(object sender, DragEventArgs e)
    {
        // The dropped data is only readable until the deferral completes.
        var deferral = e.GetDeferral();
        IReadOnlyList<string> paths;
        // The deferral is completed even if reading fails, and sending waits until the paths have
        // been read out.
        try { paths = await PastedFiles(e.DataView); }
        finally { deferral.Complete(); }
        await SendPaths(paths);
    }

    private void Chat_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only while a chat is open and the data holds files or a bitmap;
        // otherwise the drop is refused.
        if (openPeer != null && (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)
            || e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap)))
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
    }

    /// <summary>Hooks the chat's attach menu, paste and drop, and the select bar's actions.</summary>
    private void JoinChat()
    {
        // Each call adds handlers again, so running this twice would act twice on every click,
        // paste and drop.
        AttachMedia.Click += AttachMedia_Click;
        AttachPhotoFile.Click += SendMediaAsFile_Click;
        AttachFiles.Click += async (_, _) => await AttachDocument(["*"]);
        AttachPoll.Click += AttachPoll_Click;
        Composer.Paste += Composer_Paste;
        WallpaperLayer.AllowDrop = true;
        WallpaperLayer.DragOver += Chat_DragOver;
        WallpaperLayer.Drop += Chat_Drop;
        // Delete needs an open peer; delete and forward are started without awaiting them.
        SelectDelete.Click += (_, _) => { if (openPeer is { } peer) _ = DeleteSelectedAsync(PickedMessages(), peer); };
        SelectForward.Click += (_, _) => _ = ForwardMessages(PickedMessages());
        SelectCopy.Click += (_, _) =>
        {
            // Copy acts only when exactly one message is picked.
            if (PickedMessages() is not [var m]) return;
            EndSelecting();
            _ = CopyAttachmentAsync(m.FilePath, m);
        };
    }

    /// <summary>
    /// GIFs, and files IsPicture rejects, are turned into animated avatars; other pictures are
    /// decoded, scaled and cropped. The optional button shows a spinner meanwhile.
    /// </summary>
    private async Task SetAvatarFromFile(string file, Func<ProfileDraft> current, Action<ProfileDraft> set, Button? busy = null)
    {
        try
        {
            if (Path.GetExtension(file).Equals(".gif", StringComparison.OrdinalIgnoreCase) || !IsPicture(file))
            {
                var oldContent = busy?.Content;
                if (busy != null)
                {
                    busy.IsEnabled = false;
                    busy.Content = new ProgressRing { Width = 18, Height = 18, IsActive = true };
                }
                byte[]? animated;
                try
                {
                    animated = await AnimatedGif.Make(file, AnimatedGif.AvatarPixels);
                }
                finally
                {
                    // The button is restored in finally, so it comes back even when Make throws.
                    if (busy != null)
                    {
                        busy.IsEnabled = true;
                        busy.Content = oldContent;
                    }
                }
                // A null result means the file could not be made into an avatar, so the user is
                // told and the draft is unchanged.
                if (animated == null) { await CannotUse(); return; }
                set(current() with { Avatar = animated, AvatarEmoji = null });
                return;
            }

            var bytes = await File.ReadAllBytesAsync(file);
            using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
            {
                await stream.WriteAsync(bytes.AsBuffer());
                // Writing leaves the stream at its end; rewinding lets the decoder read from the
                // start.
                stream.Seek(0);
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                var width = decoder.OrientedPixelWidth;
                var height = decoder.OrientedPixelHeight;
                // Scales the longer side down to WorkingPixel, never up: with WorkingPixel at
                // 1000, 3000x2000 becomes 1000x667 after rounding.
                var scale = Math.Min(1d, (double)AvatarCrop.WorkingPixel / Math.Max(width, height));
                var scaledWidth = Math.Max(1u, (uint) Math.Round(width * scale));
                var scaledHeight = Math.Max(1u, (uint) Math.Round(height * scale));
                var transform = new Windows.Graphics.Imaging.BitmapTransform
                {
                    ScaledWidth = scaledWidth, ScaledHeight = scaledHeight, InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant
                };
                var pixels = (await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, transform,
                    Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation, Windows.Graphics.Imaging.ColorManagementMode.ColorManageToSRgb)).DetachPixelData();
                var cropped = await CropAvatar((int) scaledWidth, (int) scaledHeight, pixels);
                // A null crop means the crop was abandoned; the draft is left as it was and no
                // message is shown.
                if (cropped == null) return;
                set(current() with { Avatar = cropped, AvatarEmoji = null });
            }
        }
        catch (Exception ex)
        {
            // Any failure in reading, decoding or cropping is logged and reported with the same
            // dialog.
            AppLog.Write("avatar: " + ex.Message);
            await CannotUse();
        }
    }

    private async Task CannotUse()
    {
        var dialog = new ContentDialog();
        dialog.XamlRoot = Root.XamlRoot;
        dialog.RequestedTheme = Root.ActualTheme;
        dialog.Content = strings.T("This picture cannot be used.");
        dialog.CloseButtonText = strings.T("OK");
        await dialog.ShowAsync();
    }

    private async void CardAction_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Taps are ignored while messages are being selected.
        if (selecting) return;

        if ((sender as FrameworkElement)?.DataContext is not CardButton buttonData) return;
        var card = buttonData.Card;
        if (card == null) return;
        var item = buttonData.Item;
        if (item == null) return;
        var peer = openPeer;
        if (peer == null) return;
        var s = session;
        if (s == null || Root.XamlRoot == null) return;
        // The tap is claimed only after every check passes, so taps that are ignored still reach
        // other handlers.
        e.Handled = true;
        // A destructive item must be confirmed, with its title used as both the dialog title and
        // the confirm button.
        if (item.Destructive)
        {
            var dialog = new ContentDialog();
            dialog.XamlRoot = Root.XamlRoot;
            dialog.RequestedTheme = Root.ActualTheme;
            dialog.Title = item.Title;
            dialog.PrimaryButtonText = item.Title;
            dialog.CloseButtonText = strings.T("Cancel");
            var confirm = await dialog.ShowAsync();
            if (confirm != ContentDialogResult.Primary) return;
        }
        // The action runs on the thread pool and is not awaited, so the handler returns at once
        // and a failure inside it is not reported here.
        _ = Task.Run(() => { s.SendAction(peer, card, item); });
    }
}
