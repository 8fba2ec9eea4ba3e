using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Quatezo.Core;
using Quatezo.Core.Calls;

namespace Quatezo.App;

/// <summary>
/// The chat list and the open chat in their plainest form: rows come from the session's store,
/// names and faces from contacts and profiles, and the transcript is one bubble per message.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Missed calls and message requests not looked at yet, and the message a reply quotes.</summary>
    int unseenMissed;
    int unseenRequests;
    ChatMessage? replyingTo;

    /// <summary>
    /// Follows the session's store, profiles, contacts and call history, so the lists and the open
    /// chat are drawn again as they change. Events come from the client's threads.
    /// </summary>
    void WatchSession(ChatSession s)
    {
        callLog = new CallLog(s.Db);
        callLog.Changed += () => ui.TryEnqueue(() => { ShowCalls(); ShowCallsBadge(); });
        s.Chats.Changed += () => ui.TryEnqueue(() => { if (session == s) { SortChats(); ShowChat(); } });
        s.PeerProfiles.Changed += _ => ui.TryEnqueue(() => { if (session == s) SortChats(); });
        s.Contacts.Changed += () => ui.TryEnqueue(() => { if (session == s) { SortChats(); ShowContacts(); } });
        s.Client.UserSearchResult += json => ui.TryEnqueue(() => { if (session == s) { idSearch?.Invoke(json); ShowPeople(json); } });
    }

    /// <summary>Fills the chat list from the store, the most recent chat first; rows already shown are updated in place.</summary>
    void SortChats()
    {
        if (session is not { } s) return;
        var shown = ChatList.Items.OfType<ChatRow>().ToDictionary(r => r.Peer);
        var chats = s.Chats.Chats();
        ChatList.Items.Clear();
        foreach (var c in chats)
        {
            var fresh = ToChatRow(c);
            if (shown.TryGetValue(c.Peer, out var row)) row.Update(fresh);
            else row = fresh;
            ChatList.Items.Add(row);
            if (c.Peer == openPeer) ChatList.SelectedItem = row;
        }
        unreadShown = chats.Where(c => c.Peer != openPeer).Sum(c => c.Unread);
        if (tab == "chats")
        {
            EmptyState.Visibility = chats.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyTitle.Text = strings!.T("No chats yet");
            EmptyHint.Text = "";
        }
        UpdateBadge();
    }

    /// <summary>Shows the unread count on the chats tab and, with the missed calls, on the taskbar.</summary>
    void UpdateBadge()
    {
        ShowBadge(TabChatsBadge, TabChatsBadgeText, unreadShown);
        ShowTaskbarBadge();
    }

    void ChatList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is ChatRow row) OpenChat(row.Peer);
    }

    /// <summary>Puts a chat on screen; the session reads it, which clears its unread count.</summary>
    void OpenChat(string peer)
    {
        openPeer = peer;
        SettingsHost.Content = null;
        SettingsHost.Visibility = Visibility.Collapsed;
        session?.Open(peer);
        ShowChat();
    }

    /// <summary>Sends the composer's text to the open chat: a message to a peer, a post in a group or channel.</summary>
    async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        var text = Composer.Text.Trim();
        if (text.Length == 0 || openPeer is not { } peer || session is not { } s) return;
        Composer.Text = "";
        if (!RoomKind.IsRoom(peer)) s.Send(peer, text);
        else if (await s.Groups.PublishPost(peer, text, null, [], null) is { } error) AppLog.Write("post: " + error);
        ShowChat();
    }

    /// <summary>Draws the open chat: its title, wallpaper and messages, the newest at the bottom; with none open, the notice.</summary>
    void ShowChat()
    {
        ShowHeaderAvatar();
        if (openPeer is not { } peer || session is not { } s)
        {
            ChatTitleText.Text = "";
            MessageList.ItemsSource = null;
            NothingOpen.Visibility = Visibility.Visible;
            return;
        }
        NothingOpen.Visibility = Visibility.Collapsed;
        ChatTitleText.Text = Name(peer);
        if (connected) ConnectionLine.Text = s.Activity(peer);
        wallpaper = WallpaperPrefs.Shown(peer);
        var dark = Root.ActualTheme == ElementTheme.Dark;
        WallpaperLayer.Background = WallpaperPaint.Gradient(wallpaper, dark) ?? PaneBrush();
        FillWallpaperMenu(WallpaperMenu, peer);
        var own = new SolidColorBrush(WallpaperPaint.Rgb(wallpaper.OwnBubble(dark)));
        var theirs = new SolidColorBrush(WallpaperPaint.Rgb(dark ? 0x2B2B2Bu : 0xFFFFFFu));
        var room = RoomKind.IsRoom(peer) ? s.Chats.FindRoom(peer) : null;
        var bubbles = s.Chats.Messages(peer).Select(m => Bubble(MessageRowOf(m, room, own, theirs))).ToList();
        MessageList.ItemsSource = bubbles;
        if (bubbles.Count > 0) MessageList.ScrollIntoView(bubbles[^1]);
    }

    /// <summary>One message's row: its text or what its media is, who sent it in a group, the time and the delivery mark.</summary>
    MessageRow MessageRowOf(ChatMessage m, Room? room, Brush own, Brush theirs) => new()
    {
        Message = m,
        Body = m.Kind == ChatMessage.KindText ? TextEntity.Masked(m.Body, m.EntitiesJson)
            : m.Kind == ChatMessage.KindSystem ? GroupLine(m) : MediaPreview(m),
        SenderLabel = room is { IsChannel: false } && !m.Outgoing ? Name(m.Sender) : "",
        ForwardLabel = m.Forward is { } f ? strings!.T("Forwarded from %@", f.OriginalSenderName ?? f.OriginalSenderId) : "",
        Side = m.Outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        Fill = m.Outgoing ? own : theirs,
        Caption = m.Edited ? strings!.T("edited %@", Clock(m.TimestampMs)) : Clock(m.TimestampMs),
        MarkGlyph = m.Mark switch
        {
            null => "",
            DeliveryMark.Pending => "\uE823",
            DeliveryMark.NotSent => "\uE783",
            _ => "\uE73E",
        },
        MarkBrush = m.Mark == DeliveryMark.NotSent ? NotSentBrush : ConnectionLine.Foreground,
        SuspectText = m.Suspect ? strings!.T("Not encrypted") : "",
    };

    /// <summary>The bubble a row is drawn as: the transcript has no template, so each row is its own element.</summary>
    static Border Bubble(MessageRow r)
    {
        var panel = new StackPanel { Spacing = 2 };
        if (r.SenderLabel.Length > 0) panel.Children.Add(new TextBlock { Text = r.SenderLabel, FontSize = 12, FontWeight = FontWeights.SemiBold });
        if (r.ForwardLabel.Length > 0) panel.Children.Add(new TextBlock { Text = r.ForwardLabel, FontSize = 12, Opacity = 0.7 });
        panel.Children.Add(new TextBlock { Text = r.Body, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        footer.Children.Add(new TextBlock { Text = r.Caption, FontSize = 11, Opacity = 0.7 });
        if (r.MarkGlyph.Length > 0) footer.Children.Add(new FontIcon { Glyph = r.MarkGlyph, FontSize = 11, Foreground = r.MarkBrush });
        panel.Children.Add(footer);
        if (r.SuspectText.Length > 0) panel.Children.Add(new TextBlock { Text = r.SuspectText, FontSize = 11, Opacity = 0.7 });
        return new Border
        {
            Child = panel, Background = r.Fill, Padding = r.BubblePadding, CornerRadius = new(12), MaxWidth = 480,
            HorizontalAlignment = r.Side, Margin = new(8, 2, 8, 2), DataContext = r,
        };
    }

    /// <summary>The line that stands for a message with no text of its own: what kind of media or file it is.</summary>
    string MediaPreview(ChatMessage m) => m.Kind == ChatMessage.KindFile ? m.FileName ?? strings!.T("File") : m.MediaType switch
    {
        "photo" => strings!.T("Photo"),
        "video" => strings!.T("Video"),
        "gif" => strings!.T("GIF"),
        "voice" => strings!.T("Voice message"),
        "video_note" => strings!.T("Video message"),
        _ => m.Body,
    };

    /// <summary>A group's system line, as the store keeps its text.</summary>
    static string GroupLine(ChatMessage m) => m.Body;

    /// <summary>A message's time: the hour today, the date before that.</summary>
    string Clock(long ms)
    {
        var at = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        return at.ToString(at.Date == DateTime.Today ? "t" : "d", Culture);
    }

    /// <summary>How a peer is named: a room by its title; a person by the contact's name, else their profile's, else their ID.</summary>
    string Name(string peer)
    {
        if (RoomKind.IsRoom(peer))
            return session?.Chats.FindRoom(peer)?.Title is { Length: > 0 } title ? title : peer;
        if (contacts?.Find(peer)?.DisplayName is { } name) return name;
        if (profiles?.Find(peer) is { } p && $"{p.GivenName.Value} {p.FamilyName.Value}".Trim() is { Length: > 0 } own) return own;
        return peer;
    }

    /// <summary>Gives a row its face: the picture of the peer's profile when it has one, over their initial on their colour.</summary>
    ChatRow Avatar(ChatRow row)
    {
        var profile = RoomKind.IsRoom(row.Peer) ? null : profiles?.Find(row.Peer);
        // With no colour chosen, the peer's ID picks one of the palette, the same on every run.
        var color = profile?.AvatarColor ?? ProfileDraft.Palette[row.Peer.Sum(ch => ch) % ProfileDraft.Palette.Count];
        row.AvatarFill = new SolidColorBrush(WallpaperPaint.Rgb(uint.TryParse(color.TrimStart('#'), NumberStyles.HexNumber, null, out var rgb) ? rgb : 0x808080u));
        row.InitialBrush = new SolidColorBrush(Microsoft.UI.Colors.White);
        row.Initial = profile?.AvatarEmoji ?? (row.Title.Length > 0 ? StringInfo.GetNextTextElement(row.Title).ToUpper(Culture) : "");
        row.AvatarKey = $"{row.Peer}|{color}|{profile?.Avatar?.Length ?? 0}";
        if (profile?.Avatar is { } bytes)
        {
            var picture = new BitmapImage();
            picture.SetSource(new MemoryStream(bytes).AsRandomAccessStream());
            row.AvatarPicture = picture;
        }
        return row;
    }

    static Ellipse RoundPicture(ImageSource picture, double side) =>
        new() { Width = side, Height = side, Fill = new ImageBrush { ImageSource = picture, Stretch = Stretch.UniformToFill } };

    /// <summary>A square action of a chat's page: its icon over its label.</summary>
    static Button Tile(string glyph, string label, bool enabled, Action act)
    {
        var icon = new FontIcon { Glyph = glyph, FontSize = 18 };
        var text = new TextBlock { Text = label, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
        var tile = new Button { Content = Stack(Orientation.Vertical, icon, text), IsEnabled = enabled, MinWidth = 72 };
        tile.Click += (_, _) => act();
        return tile;
    }

    /// <summary>How many messages of each shared kind the chat holds.</summary>
    StackPanel SharedSection(string peer)
    {
        var messages = session?.Chats.Messages(peer) ?? [];
        var section = new StackPanel { Spacing = 4, Margin = new(0, TileGap, 0, 0) };
        section.Children.Add(Text(strings!.T("Shared"), 16));
        foreach (var kind in SharedMedia.Kinds)
            section.Children.Add(Text(strings.T("%@: %lld", strings.T(kind.ToString()), messages.Count(m => SharedMedia.Holds(kind, m))), 14, 0.8));
        return section;
    }

    /// <summary>The wallpapers a chat can take; picking one keeps it for the chat and draws the chat again.</summary>
    void FillWallpaperMenu(Flyout menu, string peer)
    {
        var list = new StackPanel { Spacing = 2 };
        var chosen = WallpaperPrefs.Shown(peer).Id;
        foreach (var w in ChatWallpaper.All)
        {
            var item = new RadioButton { Content = strings!.T(w.Name), GroupName = "wallpaper." + peer, IsChecked = w.Id == chosen };
            item.Checked += (_, _) =>
            {
                WallpaperPrefs.SetOwn(peer, w.Id);
                menu.Hide();
                if (peer == openPeer) ShowChat();
            };
            list.Children.Add(item);
        }
        menu.Content = new ScrollViewer { Content = list, MaxHeight = 400 };
    }

    /// <summary>A group's page over the chat: its title, kind, members and description.</summary>
    void ShowGroupInfo(string peer)
    {
        var root = SettingsPage(Name(peer));
        if (session?.Chats.FindRoom(peer) is { } room)
        {
            root.Children.Add(Text(strings!.T(room.IsChannel ? "Channel" : "Group"), 14, 0.7));
            if (room.Members is { } members) root.Children.Add(Text(strings.T("%lld members", members)));
            if (room.Desc is { Length: > 0 } desc) root.Children.Add(Text(desc));
        }
        root.Children.Add(SharedSection(peer));
        var close = new Button { Content = strings!.T("Close") };
        close.Click += (_, _) => CloseChatInfo();
        root.Children.Add(close);
        SettingsHost.Content = root;
        SettingsHost.Visibility = Visibility.Visible;
    }

    /// <summary>Asks why, then sends the report through the session; a refusal goes to the log.</summary>
    async void Report(ReportSubject subject, string from, Room? room = null)
    {
        if (session is not { } s) return;
        var reasons = new RadioButtons { ItemsSource = ReportReason.All.Select(r => strings!.T(r.Title)).ToList(), SelectedIndex = 0 };
        var comment = new TextBox { PlaceholderText = strings!.T("Comment"), MaxLength = ContentReport.CommentMax, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot, RequestedTheme = Root.ActualTheme, Title = strings.T("Report"),
            Content = Stack(Orientation.Vertical, reasons, comment),
            PrimaryButtonText = strings.T("Send"), CloseButtonText = strings.T("Cancel"), DefaultButton = ContentDialogButton.Primary,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var reason = ReportReason.All[Math.Max(0, reasons.SelectedIndex)];
        var text = comment.Text.Trim();
        if (!await Task.Run(() => s.SendReport(subject, reason, text.Length > 0 ? text : null, from, AppVersion)))
            AppLog.Write("report: refused");
    }

    /// <summary>Runs a request whose failure only goes to the log, without holding up the caller.</summary>
    static async void Try(Func<Task> run)
    {
        try { await run(); }
        catch (Exception e) { AppLog.Write("request failed: " + e.Message); }
    }

    /// <summary>
    /// A call needs the call screen and its media (CallMedia, CallAudio, CallBar in MainWindow.Calls.cs
    /// and the parts that use them), which are not in the build yet; until then the attempt is logged.
    /// </summary>
    void StartCall(string peer, string kind) => AppLog.Write($"{kind} call to {peer}: calls are not in this build yet");

    /// <summary>Ends the window's call, if one is under way, and lets its session go.</summary>
    void CloseCall()
    {
        if (call is not { } c) return;
        call = null;
        if (c.State is not (CallState.Idle or CallState.Ended)) c.HangUp();
        c.Cleanup();
    }

    bool CallMatches(CallHistoryEntry e, string query) =>
        query.Length == 0
        || Name(e.Peer).Contains(query, StringComparison.CurrentCultureIgnoreCase)
        || e.Peer.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>The words of a call's row: who, how it went, and when.</summary>
    internal (string Title, string Status, string Time) CallText(CallHistoryEntry e) => (Name(e.Peer), CallStatus(e), Clock(e.TimestampMs));

    /// <summary>Yes-or-no questions, asked over the window.</summary>
    static class Dialogs
    {
        /// <summary>True when the action was chosen; a <paramref name="destructive"/> one is not the default button.</summary>
        internal static async Task<bool> Confirm(MainWindow window, string title, string text, string action, bool destructive = false)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = window.Root.XamlRoot, RequestedTheme = window.Root.ActualTheme, Title = title,
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = action, CloseButtonText = window.strings!.T("Cancel"),
                DefaultButton = destructive ? ContentDialogButton.Close : ContentDialogButton.Primary,
            };
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
    }

    /// <summary>A direct chat is shown by the contact's name, any other by its title or, lacking one, its id.</summary>
    private string ChatTitle(ChatSummary c)
    {
        if (c.Kind != "direct")
            return c.Title is { Length: > 0 } title ? title : c.Peer;
        return Name(c.Peer);
    }

    private ChatRow ToChatRow(ChatSummary c)
    {
        if (c.Kind == "direct")
            profiles?.Load(c.Peer, false);
        return Avatar(new ChatRow
        {
            Peer = c.Peer,
            Title = ChatTitle(c),
            // A chat whose history was cleared has no last message, so its line is empty.
            Preview = c.Last is null ? "" : (c.Last.Kind == "TEXT" ? TextEntity.Masked(c.Last.Body, c.Last.EntitiesJson)
                : c.Last.Kind == "SYSTEM" ? GroupLine(c.Last)
                : MediaPreview(c.Last)).ReplaceLineEndings(" "),
            Time = c.Last is null ? "" : Clock(c.Last.TimestampMs),
            Unread = c.Unread > 0 && c.Peer != openPeer ? c.Unread.ToString(Culture) : "",
            Muted = c.Muted,
        });
    }

    /// <summary>Deletes a chat for yourself, or also from the other side's devices; an open chat is closed first.</summary>
    private async Task ShowDeleteChatOptionsAsync(string peer)
    {
        var s = this.session;
        if (s is null)
        {
            return;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = this.Root.XamlRoot,
            RequestedTheme = this.Root.ActualTheme,
            Title = this.strings.T("Delete Chat"),
            Content = this.strings.T("\"Delete for Both\" also removes the chat from %@'s devices and cannot be undone.", peer),
            PrimaryButtonText = this.strings.T("Delete for Me"),
            SecondaryButtonText = this.strings.T("Delete for Both"),
            CloseButtonText = this.strings.T("Cancel"),
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.None)
        {
            return;
        }
        var both = result == ContentDialogResult.Secondary;
        // An open chat is closed before deletion so the window never keeps showing a conversation
        // whose data is being removed.
        if (this.openPeer == peer)
        {
            this.openPeer = null;
            this.session?.Open(null);
            this.ShowChat();
        }
        // The chosen deletion runs off the UI thread and is not awaited; the dialog result decides
        // between removing the chat everywhere and only locally.
        _ = Task.Run(() => both
            ? s.DeleteChatAsync(peer, everywhere: true)
            : s.DeleteChatLocallyAsync(peer));
    }
}
