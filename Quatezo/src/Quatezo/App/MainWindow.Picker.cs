using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Quatezo.Core;
using Windows.Graphics.Imaging;

namespace Quatezo.App;

/// <summary>
/// The media picker: tabs over the emoji panel and the GIF and sticker libraries. The composer's
/// emoji button opens it to send a pick; the animated avatar opens it to choose one.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>The picker's tabs, named "emoji", "gif" and "stickers"; a tab without its pick is left out.</summary>
    private UIElement MediaPickerPanel(string[] tabs, Action<string> gif, Action<string> sticker, Action<string>? emoji)
    {
        LibraryList = new StackPanel { Spacing = 8 };
        var page = new ScrollViewer { Width = 460, Height = 420 };
        var bar = new SelectorBar();
        foreach (var tab in tabs.Where(t => t != "emoji" || emoji is not null))
            bar.Items.Add(new SelectorBarItem
            {
                Text = strings!.T(tab switch { "emoji" => "Emoji", "gif" => "GIFs", _ => "Stickers" }),
                Tag = tab,
            });
        bar.SelectionChanged += (_, _) =>
        {
            switch (bar.SelectedItem?.Tag as string)
            {
                case "emoji":
                    page.Content = EmojiPanel(emoji!);
                    break;
                // The libraries exist while an account is signed in; the tab stays empty before.
                case "gif" when gifLibrary is { } g:
                    page.Content = LibraryList;
                    _ = Library(g, PickerCell, gif);
                    break;
                case "stickers" when stickerLibrary is { } st:
                    page.Content = LibraryList;
                    _ = Library(st, PickerCell, sticker);
                    break;
                default:
                    page.Content = null;
                    break;
            }
        };
        if (bar.Items.Count > 0) bar.SelectedItem = bar.Items[0];
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(bar);
        panel.Children.Add(page);
        return panel;
    }

    /// <summary>The composer's emoji button: an emoji goes into the text at the caret, a GIF or
    /// sticker is sent to the open chat at once.</summary>
    private void EmojiButtonEvents()
    {
        EmojiButton.Click += (_, _) =>
        {
            var flyout = new Flyout();
            async void Send(string path, string type)
            {
                flyout.Hide();
                if (openPeer is not { } peer) return;
                var mime = "image/" + Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
                // The size goes with it, so the chat lays the picture out before it has arrived.
                (int, int)? size = null;
                try
                {
                    using var stream = File.OpenRead(path).AsRandomAccessStream();
                    var decoder = await BitmapDecoder.CreateAsync(stream);
                    size = ((int)decoder.PixelWidth, (int)decoder.PixelHeight);
                }
                catch (Exception e) { AppLog.Write("picked media: " + e.Message); }
                // The file may have gone from the library since it was listed.
                try { await SendMediaTo(peer, path, new MediaPayload("", type, mime, W: size?.Item1, H: size?.Item2)); }
                catch (Exception e) { AppLog.Write("send media: " + e.Message); }
            }
            flyout.Content = MediaPickerPanel(["emoji", "gif", "stickers"],
                path => Send(path, MediaPayload.Gif),
                path => Send(path, MediaPayload.Sticker),
                e => Composer.Document.Selection.TypeText(e));
            flyout.ShowAt(EmojiButton);
        };
    }
}
