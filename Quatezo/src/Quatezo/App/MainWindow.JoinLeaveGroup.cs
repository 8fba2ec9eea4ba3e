/*
 * Builds the dialogs for joining a group by invitation link, leaving a chat (with an ownership
 * handover for an owner), choosing contacts to add, and accepting a device-link code, plus a
 * helper that resizes raw pixels into JPEG bytes. The dialogs read the current session or client
 * when they start and return at once when none is set. In the join dialog, the link box's edit
 * handler, the primary button and the Opened handler share local state (card, link, joined,
 * opened), which Reset clears on every edit. Leaving asks for confirmation first; when the service
 * answers that an owner must transfer, it picks a successor, hands over the owner role and tries
 * to leave again.
 */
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
using H.NotifyIcon.Core;
using Quatezo.Core;
using Windows.ApplicationModel.DataTransfer;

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
        // The session is read once, so every handler below works on this same session even if the
        // field changes while the dialog is open.
        var s = session;
        if (s == null) return;
        var page = new StackPanel { Spacing = 10, Width = 420 };
        page.Children.Add(new TextBlock { Text = strings.T("Invitation link"), FontSize = 12, Opacity = 0.6 });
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
        var note = new TextBlock { FontSize = 12, Opacity = 0.6, TextWrapping = TextWrapping.Wrap };
        page.Children.Add(note);
        // Hidden until a lookup returns group details, then filled with the group's name, kind,
        // member count and description.
        var cardPanel = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        page.Children.Add(cardPanel);
        var error = new TextBlock { Foreground = NotSentBrush, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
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
        // card holds the lookup result for the current text, and busy is set only while Join runs.
        GroupInfo? card = null;
        var busy = false;
        // The chat or space the user ended up in, opened once the dialog has closed.
        Room? opened = null;
        // The parsed link of the card, and the room when the user already belongs to it.
        GroupLink? link = null;
        Room? joined = null;
        // Returns the dialog to its empty state: no error or note, card hidden, primary button
        // labelled Join Group and disabled.
        void Reset()
        {
            error.Text = "";
            note.Text = "";
            cardPanel.Visibility = Visibility.Collapsed;
            dialog.PrimaryButtonText = strings.T("Join Group");
            card = null;
            link = null;
            joined = null;
            dialog.IsPrimaryButtonEnabled = false;
        }
        // Any edit to the link drops the previous card, error and button state, so the primary
        // button never acts on a card for an older link; then the new link is looked up.
        linkBox.TextChanged += async (_, _) =>
        {
            Reset();
            var typed = linkBox.Text;
            // Blank or whitespace-only text leaves the dialog reset without showing an error.
            if (typed.Trim().Length == 0) return;
            if (GroupLink.Parse(typed) is not { } parsed) { error.Text = strings.T("This is not a group invitation link."); return; }
            // A group the user already belongs to needs no network lookup; the primary button
            // becomes Open Group, and clicking it opens the held room without joining.
            if (s.Groups.JoinedRoom(parsed) is { } held)
            {
                joined = held;
                note.Text = strings.T("You are already in %@.", Name(held.Id));
                dialog.PrimaryButtonText = strings.T("Open Group");
                dialog.IsPrimaryButtonEnabled = true;
                return;
            }
            note.Text = strings.T("Checking the link…");
            // Peek gives either the group details or a failure text, while the note tells the user
            // that the check is running.
            var (info, failure) = await s.Groups.Peek(parsed);
            // A later edit has already started its own lookup.
            if (linkBox.Text != typed) return;
            note.Text = "";
            // A non-empty failure is turned into a message by GroupError; a null or empty one gets
            // the generic dead-link text.
            if (info == null) { error.Text = failure is { Length: > 0 } ? GroupError(failure) : strings.T("This link does not work any more."); return; }
            card = info;
            link = parsed;
            cardPanel.Children.Clear();
            // A group without a name is shown under its room id.
            cardPanel.Children.Add(Text(info.Name ?? info.RoomId, 18));
            cardPanel.Children.Add(Text(strings.T(info.Type == RoomKind.Channel ? "Channel" : "Group"), 14, 0.7));
            // The member count and the description appear only when the lookup supplies them.
            if (info.Members is { } members) cardPanel.Children.Add(Text(strings.T("%lld members", members), 14, 0.7));
            if (info.Desc is { Length: > 0 } desc) cardPanel.Children.Add(Text(desc));
            cardPanel.Visibility = Visibility.Visible;
            dialog.IsPrimaryButtonEnabled = true;
        };
        paste.Click += async (_, _) =>
        {
            // Setting the text fires the TextChanged handler, so a pasted link is looked up like a
            // typed one; clipboard errors are only logged.
            try { linkBox.Text = await Clipboard.GetContent().GetTextAsync(); }
            catch { AppLog.Write("clipboard paste failed"); }
        };
        // Cancel is set first so the dialog stays open while the asynchronous work runs. The
        // handler closes it with Hide once there is a room to open; a refusal stays on screen.
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            e.Cancel = true;
            // When already a member, the held room is opened without calling Join.
            if (joined != null) { opened = joined; dialog.Hide(); return; }
            // With no card for the current text, the click does nothing and the dialog stays open.
            if (link == null) return;
            busy = true;
            // Disabled while Join runs, so a second click cannot start another join.
            dialog.IsPrimaryButtonEnabled = false;
            // Join adopts the room with its name, role and picture, so it opens as it is.
            var (room, failure) = await s.Groups.Join(link);
            busy = false;
            // On failure the error is shown and the button is enabled again, so the user can retry
            // without closing the dialog.
            if (room == null) { error.Text = failure is { Length: > 0 } ? GroupError(failure) : strings.T("Joining failed."); dialog.IsPrimaryButtonEnabled = true; return; }
            opened = room;
            dialog.Hide();
        };
        // Applies the empty state before the dialog first appears.
        Reset();
        // Opens a link the app was started with, once the dialog is on screen.
        if (initialLink.Length > 0) dialog.Opened += async (_, _) =>
        {
            // Assigning the text fires the TextChanged handler, which starts the lookup for this
            // link.
            linkBox.Text = initialLink;
            var idle = new TaskCompletionSource();
            // The awaited task completes only when the dispatcher reaches this low-priority item,
            // after the work already queued ahead of it.
            ui.TryEnqueue(DispatcherQueuePriority.Low, idle.SetResult);
            await idle.Task;
            // The primary button is relabelled only if the lookup has produced a card by then;
            // joined stays null, so a click still goes through Join.
            if (card != null) dialog.PrimaryButtonText = strings.T("Open Group");
        };
        await dialog.ShowAsync();
        // When a card was looked up but the user has no role in that room (not found, or without a
        // role), its entry in Groups.Avatars is dropped.
        if (card != null
            && s.Chats.FindRoom(card.RoomId)?.Role == null) s.Groups.Avatars.Forget(card.RoomId);
        // The room opens only after the dialog has closed, on the chats tab.
        if (opened != null) { ShowTab("chats"); OpenChat(opened.Id); }
    }

    /// <summary>Resizes a picture and re-encodes it as a JPEG.</summary>
    private static async Task<byte[]> TinyJpeg(uint w, uint h, byte[] bgra, uint outW, uint outH, double quality)
    {
        // The JPEG is built in memory: the BGRA pixels are encoded with alpha ignored at 96 DPI,
        // and quality is passed as a Single ImageQuality property.
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var properties = new Windows.Graphics.Imaging.BitmapPropertySet
        {
            ["ImageQuality"] = new Windows.Graphics.Imaging.BitmapTypedValue(quality, Windows.Foundation.PropertyType.Single),
        };
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, stream, properties);
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, w, h, 96, 96, bgra);
        // Scaling is set only when the output size differs; for example, a 640×480 input with outW
        // 160 and outH 120 is scaled with Fant interpolation, while equal sizes are encoded
        // unscaled.
        if (outW != w || outH != h)
        {
            encoder.BitmapTransform.ScaledWidth = outW;
            encoder.BitmapTransform.ScaledHeight = outH;
            encoder.BitmapTransform.InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant;
        }
        await encoder.FlushAsync();
        var bytes = new byte[stream.Size];
        // Rewinds the stream so the reader starts at the first encoded byte; the whole stream is
        // then loaded into an array of its exact size.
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
        // Leave returns null on success and a reason text otherwise; only OwnerMustTransfer leads
        // to a successor being picked.
        var reason = await s.Groups.Leave(room.Id);
        if (reason == GroupService.OwnerMustTransfer)
        {
            var successor = await PickSuccessor(room);
            // Cancelling the picker stops here without an error, leaving the user in the group.
            if (successor == null) return;
            // SetRole also returns null on success; if the handover fails, its error is reported
            // and no second leave is attempted.
            var given = await s.Groups.SetRole(room.Id, successor, "owner");
            if (given != null) { fail(given); return; }
            // The second leave runs after the role has been handed over, and its outcome goes
            // through the same check as a first attempt.
            reason = await s.Groups.Leave(room.Id);
        }
        if (reason != null)
        {
            fail(reason);
            return;
        }
        // The chat info view is closed only once the leave has succeeded.
        CloseChatInfo();
    }

    /// <summary>Asks an owner who takes the group over before leaving: one of the other members, null on Cancel.</summary>
    private async Task<string?> PickSuccessor(Room room)
    {
        if (session is not { } s) return null;
        var (page, failure) = await s.Groups.Members(room.Id, null);
        // A failed member fetch is only logged, so the list is empty and only Cancel can close the
        // dialog.
        if (page == null) AppLog.Write("members: " + failure);
        // The current user is left out, so an owner cannot pick themselves.
        var others = (page?.Members ?? []).Where(m => m.UserId != user).ToList();
        // The displayed names keep the order of others, so a selected index maps directly to a
        // member's user id.
        var list = new ListView { ItemsSource = others.Select(m => Name(m.UserId)).ToList(), SelectionMode = ListViewSelectionMode.Single, MaxHeight = 360 };
        AutomationProperties.SetAutomationId(list, "leaveGroup.successor");
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = strings.T("Transfer Ownership"),
            Content = Stack(Orientation.Vertical, Text(strings.T("Pick who becomes the owner before you leave.")), list),
            PrimaryButtonText = strings.T("Transfer"),
            CloseButtonText = strings.T("Cancel"),
            IsPrimaryButtonEnabled = false,
        };
        list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedIndex >= 0;
        // The index is valid on Transfer, because the button is enabled only while an item is
        // selected.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? others[list.SelectedIndex].UserId : null;
    }

    /// <summary>The contacts not in the group yet, a box each that puts the contact in or takes them out of <paramref name="picked"/>.</summary>
    private UIElement MemberPicker(List<string> picked, HashSet<string> existing)
    {
        var list = new StackPanel { Spacing = 4 };
        // With no contacts set, the loop has nothing to show and the placeholder below appears.
        foreach (var c in contacts?.All() ?? [])
        {
            if (existing.Contains(c.QuatezoId)) continue;
            var box = new CheckBox { Content = c.DisplayName ?? c.QuatezoId };
            AutomationProperties.SetAutomationId(box, "addMembers." + c.QuatezoId);
            // Each box adds its contact's id to the shared picked list when checked and removes it
            // when unchecked, so the caller reads the final selection from that list.
            box.Checked += (_, _) => picked.Add(c.QuatezoId);
            box.Unchecked += (_, _) => picked.Remove(c.QuatezoId);
            list.Children.Add(box);
        }
        // A placeholder line appears when every contact is already a member or none exist.
        if (list.Children.Count == 0) list.Children.Add(Text(strings.T("No contacts to add"), 14, 0.7));
        return list;
    }

    /// <summary>
    /// Accepts a code shown on a new device, runs the linking through LinkAcceptance and reports
    /// the outcome in a further dialog.
    /// </summary>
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
        var code = text.Text.Trim();
        // An ordinal prefix check rejects any other text before linking starts, showing an
        // explanation instead.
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
        // A false result asks the user to keep the new device's code on screen and scan again.
        var result = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = strings.T("Link a Device"),
            Content = ok ? strings.T("The new device can now read and send encrypted messages.") : strings.T("The new device did not answer. Keep its code on the screen and scan again."),
            CloseButtonText = strings.T("OK"),
        };
        // The page stayed live during the retries, so another dialog may be open by now.
        try { await result.ShowAsync(); }
        catch (Exception e) { AppLog.Write("link: " + e.Message); }
    }

    #endregion
}
