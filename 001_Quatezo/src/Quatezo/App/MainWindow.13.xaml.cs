using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Quatezo.Core;

namespace Quatezo.App;

/// <summary>
/// Quatezo's main window.
/// </summary>
public sealed partial class MainWindow : Window
{
    private TrayIcon? tray;

    #region Joined

    /// <summary>Joins a group by its invitation link.</summary>
    private async Task JoinDialog(string initialLink)
    {
        // The dialog keeps this session for its whole life, so a session swapped while it is open
        // does not mix into this join.
        var s = session;
        if (s == null) return;
        var page = new StackPanel { Spacing = 10, Width = 420 };
        page.Children.Add(new TextBlock { Text = strings.T("Invitation link"), FontSize = TileGap, Opacity = 0.6 });
        var linkBox = new TextBox { PlaceholderText = "https://invite.example/g/…", TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetAutomationId(linkBox, "joinGroup.link");
        page.Children.Add(linkBox);
        var paste = new Button { Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { new FontIcon { Glyph = "\uE77F", FontSize = 14 }, new TextBlock { Text = strings.T("Paste Link") } },
        } };
        AutomationProperties.SetAutomationId(paste, "joinGroup.paste");
        page.Children.Add(paste);
        var note = new TextBlock { FontSize = TileGap, Opacity = 0.6, TextWrapping = TextWrapping.Wrap };
        page.Children.Add(note);
        var cardPanel = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        page.Children.Add(cardPanel);
        var error = new TextBlock { Foreground = NotSentBrush, TextWrapping = TextWrapping.Wrap, FontSize = TileGap };
        page.Children.Add(error);
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = strings.T("Join by Link"),
            Content = page,
            PrimaryButtonText = strings.T("Join Group"),
            CloseButtonText = strings.T("Cancel"),
            IsPrimaryButtonEnabled = false,
            DefaultButton = ContentDialogButton.Primary,
        };
        GroupJoinCard? card = null;
        var busy = false;
        // The chat or space the user ended up in, opened once the dialog has closed.
        Room? opened = null;
        void Reset()
        {
            error.Text = "";
            cardPanel.Visibility = Visibility.Collapsed;
            dialog.PrimaryButtonText = strings.T("Join Group");
            card = null;
            dialog.IsPrimaryButtonEnabled = false;
        }
        // Any edit to the link drops the previous card, error and button state, so the primary
        // button never acts on a card for an older link.
        linkBox.TextChanged += (_, _) => Reset();
        paste.Click += async (_, _) =>
        {
            try { linkBox.Text = await Clipboards.ReadTextAsync(); }
            catch { Log.Append("clipboard paste failed"); }
        };
        // Cancel is set first so the dialog stays open while the asynchronous work runs. The
        // handler then closes it with Hide in both branches, even when an error was shown.
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            e.Cancel = true;
            if (card == null)
            {
                busy = true;
                dialog.IsPrimaryButtonEnabled = false;
                try { await client.ReplyAllAvatars(); }
                catch (Exception caught) { error.Text = strings.T(caught.Message); }
                try
                {
                    var existing = s.Chats.FindForRoom(card!.RoomId);
                    if (existing != null)
                    {
                        await existing.Send.ExitAsync(default);
                        await existing.Send.Flush(default);
                    }
                    var chat = await s.GroupJoins.AcceptAsync(card!);
                    var room = s.Chats.FindRoom(card!.RoomId);
                    if (room != null) s.Chats.Rename(room.Id, card!.Name, card!.NameScope);
                    if (chat.Role == null) s.Groups.Avatars.Send(card!.RoomId, null, new Dictionary<string, string>(card!.Space.Avatars));
                    opened = room;
                }
                catch (Exception caught) { error.Text = strings.T(caught.Message); }
                // The busy flag is cleared before Hide, on both the success and failure paths.
                busy = false;
                dialog.Hide();
                return;
            }
            try { opened = await s.GroupJoins.FollowAsync(card!); }
            catch (Exception caught) { error.Text = strings.T(caught.Message); }
            busy = false;
            dialog.Hide();
        };
        // Starts in the empty state: no card, no error, and Join disabled until a card exists.
        Reset();
        // Opens a link the app was started with, once the dialog is on screen.
        if (initialLink.Length > 0) dialog.Opened += async (_, _) =>
        {
            linkBox.Text = initialLink;
            // Waits for the dispatcher to go idle so the work started by setting the text can
            // settle before the card is checked.
            await Dispatcher.AppIdleAsync();
            if (card != null) dialog.PrimaryButtonText = strings.T("Open Group");
        };
        await dialog.ShowAsync();
        // After the dialog closes, avatars cached for a previewed room are dropped unless the user
        // now holds a role there.
        if (card != null
            && s.Chats.FindRoom(card.RoomId)?.Role == null) s.Groups.Avatars.Forget(card.RoomId);
        // The chat is opened only after the dialog has closed, so the two never overlap on screen.
        if (opened != null) { ShowTab("chats"); OpenChat(opened.Id); }
    }

    /// <summary>Resizes a picture and re-encodes it as a JPEG.</summary>
    private static async Task<byte[]> TinyJpeg(uint w, uint h, byte[] bgra, uint outW, uint outH, double quality)
    {
        // The encoder writes into memory, and the result is copied out as a byte array.
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var properties = new Windows.Graphics.Imaging.BitmapPropertySet
        {
            ["ImageQuality"] = new Windows.Graphics.Imaging.BitmapTypedValue(quality, Windows.Foundation.PropertyType.Single),
        };
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, stream, properties);
        // The buffer must hold w × h × 4 bytes in BGRA order. For example, 100 × 50 pixels needs
        // 20000 bytes. Alpha is ignored because JPEG has no transparency, and 96 dpi is fixed
        // metadata.
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, w, h, 96, 96, bgra);
        // The transform is set only when the size changes. Equal sizes encode the pixels unscaled.
        if (outW != w || outH != h)
        {
            encoder.BitmapTransform.ScaledWidth = outW;
            encoder.BitmapTransform.ScaledHeight = outH;
            // Fant interpolation averages source pixels, which keeps downscaled images smooth.
            encoder.BitmapTransform.InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant;
        }
        await encoder.FlushAsync();
        var bytes = new byte[stream.Size];
        // After flushing, the stream position sits at the end, so it is rewound before reading.
        stream.Seek(0);
        using var reader = new Windows.Storage.Streams.DataReader(stream);
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>Leaves a chat, or for an owner offers who inherits it first.</summary>
    private async Task LeaveGroup(Room room, Action<string> fail)
    {
        var s = session;
        if (s == null) return;
        var ask = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = strings.T(room.IsChannel ? "Leave Channel" : "Leave Group"),
            Content = strings.T(room.IsChannel ? "You will stop receiving this channel's posts." : "You will stop receiving this group's messages."),
            PrimaryButtonText = strings.T("Leave"),
            CloseButtonText = strings.T("Cancel"),
        };
        var choice = await ask.ShowAsync();
        if (choice != ContentDialogResult.Primary) return;
        // Leave returns null on success, otherwise a reason string.
        var reason = await s.Groups.Leave(room.Id);
        // An owner cannot leave directly. Ownership goes to a picked member, then the leave is
        // retried once.
        if (reason == "transfer ownership first")
        {
            var successor = await PickSuccessor(room);
            // Dismissing the picker aborts the whole leave without reporting a failure.
            if (successor == null) return;
            var given = await s.Groups.SetRole(room.Id, successor, "owner");
            // If the hand-over fails, its reason is reported and no second leave is tried.
            if (given != null) { fail(given); return; }
            reason = await s.Groups.Leave(room.Id);
        }
        if (reason != null)
        {
            fail(reason!);
            return;
        }
        // The chat info is closed only after a successful leave.
        CloseChatInfo();
    }

    private async Task LinkDeviceDialog()
    {
        var linkClient = client;
        if (linkClient == null) return;
        var text = new TextBox { PlaceholderText = strings.T("Paste the code from the new device") };
        AutomationProperties.SetAutomationId(text, "link.paste");
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = strings.T("Link a Device"),
            Content = text,
            PrimaryButtonText = strings.T("Link"),
            CloseButtonText = strings.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Whitespace is trimmed so a pasted trailing newline does not break the prefix check.
        var code = text.Text.Trim();
        // An ordinal comparison on the prefix rejects text that is not a link code before anything
        // is sent.
        if (!code.StartsWith("quatezo-link:", StringComparison.Ordinal))
        {
            var info = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                RequestedTheme = Root.ActualTheme,
                Title = strings.T("Link a Device"),
                Content = strings.T("This is not a code of a new Quatezo device."),
                CloseButtonText = strings.T("OK"),
            };
            await info.ShowAsync();
            return;
        }
        // The linking runs off the UI thread, retried while the link may not have reached the server yet.
        var ok = await Task.Run(new LinkAcceptance { c = linkClient, text = code }.Accept);
        var result = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = strings.T("Link a Device"),
            Content = ok ? strings.T("The new device can now read and send encrypted messages.") : strings.T("The new device did not answer. Keep its code on the screen and scan again."),
            CloseButtonText = strings.T("OK"),
        };
        await result.ShowAsync();
    }

    #endregion
}
