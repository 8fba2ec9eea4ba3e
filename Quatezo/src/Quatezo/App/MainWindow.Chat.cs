using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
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
    /// <summary>When the user's typing was last told to the open chat; MinValue while it is not.</summary>
    DateTime typingSent = DateTime.MinValue;

    /// <summary>
    /// Follows the session's store, profiles, contacts and call history, so the lists and the open
    /// chat are drawn again as they change. Events come from the client's threads.
    /// </summary>
    void WatchSession(ChatSession s)
    {
        callLog = new CallLog(s.Db);
        s.Chats.Changed += () => ui.TryEnqueue(() => { if (session == s) { SortChats(); ShowChat(); } });
        s.PeerProfiles.Changed += _ => ui.TryEnqueue(() => { if (session == s) SortChats(); });
        // Typing and presence only change the line under the open chat's title, so the messages are not drawn again.
        s.ActivityChanged += peer => ui.TryEnqueue(() => { if (session == s && peer == openPeer && connected) ConnectionLine.Text = s.Activity(peer); });
        s.Contacts.Changed += () => ui.TryEnqueue(() => { if (session == s) { SortChats(); ShowContacts(); } });
        s.Client.UserSearchResult += json => ui.TryEnqueue(() => { if (session == s) { idSearch?.Invoke(json); ShowPeople(json); } });
        WatchProfile(s);
        StartCalls(s);
    }

    /// <summary>Fills the chat list from the store, the most recent chat first; rows already shown are updated in place.</summary>
    void SortChats()
    {
        if (session is not { } s) return;
        var shown = ChatList.Items.OfType<ChatRow>().ToDictionary(r => r.Peer);
        var chats = s.Chats.Chats();
        var listed = chats.ToList();
        KeepMatching(listed, SearchBox.Text.Trim());
        ChatList.Items.Clear();
        foreach (var c in listed)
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
        SendOwnTyping(false);
        EndSelecting();
        EndEdit();
        openPeer = peer;
        CloseSettingsPage();
        session?.Open(peer);
        ShowChat();
    }

    /// <summary>Sends the composer's text to the open chat: a message to a peer, a post in a group or channel.</summary>
    async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        var text = Composer.Text.Trim();
        if (text.Length == 0 || openPeer is not { } peer || session is not { } s) return;
        Composer.Text = "";
        SendOwnTyping(false);
        var quote = replyingTo is { } m ? [new QuoteItem(m.Id, m.Outgoing ? user : m.Sender, null, QuoteItem.Take(m.Kind == ChatMessage.KindText ? TextEntity.Masked(m.Body, m.EntitiesJson) : MediaPreview(m), QuoteItem.MaxTextLength), m.TimestampMs)] : (QuoteItem[]?)null;
        EndEdit();
        if (!RoomKind.IsRoom(peer)) s.Send(peer, text, quote: quote);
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
        // Safety codes and verification are between two people, so a room has neither.
        LockButton.Visibility = RoomKind.IsRoom(peer) ? Visibility.Collapsed : Visibility.Visible;
        // Polls are room posts; a direct chat has no way to carry one.
        AttachPoll.Visibility = RoomKind.IsRoom(peer) ? Visibility.Visible : Visibility.Collapsed;
        VerifiedMark.Visibility = !RoomKind.IsRoom(peer) && client?.PeerVerified(peer) == true ? Visibility.Visible : Visibility.Collapsed;
        if (connected) ConnectionLine.Text = s.Activity(peer);
        wallpaper = WallpaperPrefs.Shown(peer);
        var dark = Root.ActualTheme == ElementTheme.Dark;
        WallpaperLayer.Background = WallpaperPaint.Gradient(wallpaper, dark) ?? PaneBrush();
        FillWallpaperMenu(WallpaperMenu, peer);
        var own = new SolidColorBrush(WallpaperPaint.Rgb(wallpaper.OwnBubble(dark)));
        var theirs = new SolidColorBrush(WallpaperPaint.Rgb(dark ? 0x2B2B2Bu : 0xFFFFFFu));
        var room = RoomKind.IsRoom(peer) ? s.Chats.FindRoom(peer) : null;
        // A room the user left, was removed from, or that was deleted keeps its history but takes no
        // messages; only a left one can be joined again, by a new invitation.
        var closed = room is { State: RoomKind.Left or RoomKind.Deleted };
        RoomClosedPanel.Visibility = closed ? Visibility.Visible : Visibility.Collapsed;
        ComposerArea.Visibility = closed || selecting ? Visibility.Collapsed : Visibility.Visible;
        RoomClosedBar.Text = room?.State == RoomKind.Deleted ? strings!.T(room.IsChannel ? "This channel was deleted." : "This group was deleted.")
            : strings!.T("You are no longer a member.");
        RejoinButton.Visibility = room?.State == RoomKind.Left ? Visibility.Visible : Visibility.Collapsed;
        DrawFullRows(s.Chats.Messages(peer), room, own, theirs);
    }


    /// <summary>A right-tap or long press on a message starts selecting, with that message picked.</summary>
    bool StartSelecting(object source)
    {
        if (selecting || (source as FrameworkElement)?.DataContext is not MessageRow row) return false;
        selecting = true;
        MessageList.SelectionMode = ListViewSelectionMode.Multiple;
        if (MessageList.Items.OfType<Border>().FirstOrDefault(b => b.DataContext == row) is { } bubble) MessageList.SelectedItems.Add(bubble);
        ShowSelection();
        return true;
    }

    /// <summary>The messages picked, in the chat's order; a system or hidden row carries nothing to act on.</summary>
    List<ChatMessage> PickedMessages() =>
        MessageList.Items.OfType<Border>().Where(MessageList.SelectedItems.Contains).Select(b => ((MessageRow)b.DataContext).Message)
            .Where(m => m.Kind != ChatMessage.KindSystem && !m.ModerationHidden).ToList();

    /// <summary>The select bar in place of the composer: how many are picked, and what can be done with them.</summary>
    void ShowSelection()
    {
        var count = MessageList.SelectedItems.Count;
        SelectBar.Visibility = Visibility.Visible;
        ComposerArea.Visibility = Visibility.Collapsed;
        SelectCount.Text = strings!.T("%lld selected", count);
        SelectForwardText.Text = strings.T("Forward");
        SelectQuoteText.Text = strings.T("Quote");
        SelectCopyText.Text = strings.T("Copy");
        SelectDeleteText.Text = strings.T("Delete");
        SelectForward.IsEnabled = SelectDelete.IsEnabled = count > 0;
        SelectCopy.IsEnabled = count == 1;
        // A group post carries no quote, so a reply there would be sent without it.
        SelectQuote.IsEnabled = count == 1 && openPeer is { } peer && !RoomKind.IsRoom(peer);
    }

    /// <summary>Leaves selecting: nothing picked, the select bar gone and the composer back.</summary>
    void EndSelecting()
    {
        if (!selecting) return;
        selecting = false;
        MessageList.SelectionMode = ListViewSelectionMode.None;
        SelectBar.Visibility = Visibility.Collapsed;
        ComposerArea.Visibility = RoomClosedPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Quote: the picked message is what the next send replies to, shown over the composer.</summary>
    void SelectQuote_Click(object sender, RoutedEventArgs e)
    {
        if (PickedMessages() is not [var m]) return;
        EndSelecting();
        editing = null;
        replyingTo = m;
        EditTitle.Text = strings!.T("Reply to %@", m.Outgoing ? strings.T("You") : Name(m.Sender));
        EditPreview.Text = m.Kind == ChatMessage.KindText ? TextEntity.Masked(m.Body, m.EntitiesJson) : MediaPreview(m);
        EditStrip.Visibility = Visibility.Visible;
        Composer.Focus(FocusState.Programmatic);
    }

    /// <summary>Ends an edit or a reply: the strip over the composer goes and the next send is a plain message.</summary>
    void EndEdit()
    {
        editing = null;
        replyingTo = null;
        EditStrip.Visibility = Visibility.Collapsed;
    }

    /// <summary>Tells the open chat that the user types, again before the notice lapses there, and that they stopped once the text is gone.</summary>
    void SendOwnTyping(bool typing)
    {
        if (openPeer is not { } peer || client is not { } c) return;
        var now = DateTime.UtcNow;
        if (typing ? now - typingSent < GroupTyping.Lifetime / 2 : typingSent == DateTime.MinValue) return;
        typingSent = typing ? now : DateTime.MinValue;
        if (RoomKind.IsRoom(peer)) c.SendGroupTyping(peer, typing);
        else c.SendTyping(peer, typing ? (int)PeerActivity.Typing : 0);
    }

    /// <summary>The picture files the app sends as photos, and the videos.</summary>
    static readonly string[] PhotoTypes = [".jpg", ".jpeg", ".png", ".gif", ".heic", ".webp", ".bmp"];
    static readonly string[] VideoTypes = [".mp4", ".mov", ".m4v", ".webm"];

    static bool IsPicture(string path) => PhotoTypes.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// The bubble a row is drawn as: the transcript has no template, so each row is its own element. A row with a
    /// view shows it, never its raw Body (which holds spoilers unmasked); a card's buttons go to <paramref name="cardTapped"/>.
    /// </summary>
    static Border Bubble(MessageRow r, TappedEventHandler? cardTapped = null)
    {
        var panel = new StackPanel { Spacing = 2 };
        if (r.SenderLabel.Length > 0) panel.Children.Add(new TextBlock { Text = r.SenderLabel, FontSize = 12, FontWeight = FontWeights.SemiBold });
        if (r.ForwardLabel.Length > 0) panel.Children.Add(new TextBlock { Text = r.ForwardLabel, FontSize = 12, Opacity = 0.7 });
        foreach (var q in r.Quote)
            panel.Children.Add(new Border
            {
                BorderBrush = r.MarkBrush, BorderThickness = new(2, 0, 0, 0), Padding = new(6, 0, 0, 0),
                Child = Stack(Orientation.Vertical, new TextBlock { Text = q.Name, FontSize = 12, FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = q.Text, FontSize = 12, Opacity = 0.8, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis }),
            });
        panel.Children.Add(r.BodyView ?? new TextBlock { Text = r.Body, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        if (r.WaitingText.Length > 0) panel.Children.Add(new TextBlock { Text = r.WaitingText, FontSize = 12, FontStyle = Windows.UI.Text.FontStyle.Italic, Opacity = 0.7 });
        foreach (var b in r.CardButtons)
        {
            var button = new Button { Content = b.Title, Foreground = b.Foreground, DataContext = b, HorizontalAlignment = HorizontalAlignment.Stretch };
            if (cardTapped is not null) button.Tapped += cardTapped;
            panel.Children.Add(button);
        }
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right, Visibility = r.FooterShown };
        footer.Children.Add(new TextBlock { Text = r.Caption, FontSize = 11, Opacity = 0.7 });
        if (r.MarkGlyph.Length > 0) footer.Children.Add(new FontIcon { Glyph = r.MarkGlyph, FontSize = 11, Foreground = r.MarkBrush });
        if (r.SecondCheck == Visibility.Visible) footer.Children.Add(new FontIcon { Glyph = r.MarkGlyph, FontSize = 11, Foreground = r.MarkBrush, Margin = new(-8, 0, 0, 0) });
        panel.Children.Add(footer);
        if (r.SuspectText.Length > 0) panel.Children.Add(new TextBlock { Text = r.SuspectText, FontSize = 11, Opacity = 0.7 });
        if (r.Reactions.Count > 0)
        {
            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            foreach (var c in r.Reactions)
                chips.Children.Add(new Border { Child = new TextBlock { Text = c.Text, FontSize = 12 }, Padding = new(6, 2, 6, 2), CornerRadius = new(10), BorderBrush = c.Outline, BorderThickness = new(c.Outline is null ? 0 : 1) });
            panel.Children.Add(chips);
        }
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
        "sticker" => strings!.T("Sticker"),
        "voice" => strings!.T("Voice message"),
        "video_note" => strings!.T("Video message"),
        _ => m.Body,
    };

    /// <summary>A group's system line: what its event did, said as a sentence of the strings file.</summary>
    string GroupLine(ChatMessage m, bool channel)
    {
        var body = GroupEventBody.Parse(m.Body);
        var members = body?.Members ?? [];
        string Who(string id, bool first = false) => id == user ? strings!.T(first ? "You" : "you") : Name(id);
        var who = Who(m.Sender, true);
        var whom = string.Join(", ", members.Select(id => Who(id)));
        // A member named alone as the one who did it joined, left or changed their own role.
        var self = members.Count == 1 && members[0] == m.Sender;
        var role = strings!.T(body?.Role == RoomKind.Admin ? "an admin" : "a member");
        return m.SystemKind switch
        {
            GroupEventKind.Created => strings.T(channel || body?.Type == RoomKind.Channel ? "%@ created the channel" : "%@ created the group", who),
            GroupEventKind.MemberAdded => self ? strings.T("%@ joined", who) : strings.T("%@ added %@", who, whom),
            GroupEventKind.MemberRemoved => self ? strings.T("%@ left", who) : strings.T("%@ removed %@", who, whom),
            GroupEventKind.RoleChanged => self ? strings.T("%@ became %@", who, role) : strings.T("%@ made %@ %@", who, whom, role),
            GroupEventKind.OwnerChanged => strings.T("%@ is now the owner", body?.Owner is { } owner ? Who(owner, true) : whom),
            GroupEventKind.MetaChanged => body?.Name is { Length: > 0 } name
                ? strings.T(channel ? "%@ renamed the channel to “%@”" : "%@ renamed the group to “%@”", who, name)
                : body?.Avatar != null ? strings.T("%@ changed the picture", who) : strings.T("%@ changed the details", who),
            GroupEventKind.Deleted => strings.T(channel ? "%@ deleted the channel" : "%@ deleted the group", who),
            _ => strings.T("%@ changed the group", who),
        };
    }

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

    /// <summary>Gives a row its face: the picture of the peer's profile, or of the room, when it has one, over their initial on their colour.</summary>
    ChatRow Avatar(ChatRow row)
    {
        var profile = RoomKind.IsRoom(row.Peer) ? (session is { } s ? RoomPicture(s, row.Peer) : null) : profiles?.Find(row.Peer);
        // With no colour chosen, the peer's ID picks one of the palette, the same on every run.
        var color = profile?.AvatarColor ?? ProfileDraft.Palette[row.Peer.Sum(ch => ch) % ProfileDraft.Palette.Count];
        row.AvatarFill = new SolidColorBrush(WallpaperPaint.Rgb(uint.TryParse(color.TrimStart('#'), NumberStyles.HexNumber, null, out var rgb) ? rgb : 0x808080u));
        row.InitialBrush = new SolidColorBrush(Microsoft.UI.Colors.White);
        row.Initial = profile?.AvatarEmoji ?? (row.Title.Length > 0 ? StringInfo.GetNextTextElement(row.Title).ToUpper(Culture) : "");
        row.AvatarKey = $"{row.Peer}|{color}|{profile?.AvatarEmoji}|{profile?.Avatar?.Length ?? 0}";
        if (profile?.Avatar is { } bytes)
        {
            var picture = new BitmapImage();
            picture.SetSource(new MemoryStream(bytes).AsRandomAccessStream());
            row.AvatarPicture = picture;
        }
        return row;
    }

    /// <summary>A room's picture, colour and emoji as held here, in the fields a profile keeps them.</summary>
    static ProfileDraft RoomPicture(ChatSession s, string room)
    {
        var (image, color, emoji) = s.Groups.Avatars.Picture(room);
        return new ProfileDraft { Avatar = image, AvatarColor = color, AvatarEmoji = emoji };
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
        if (session is not { } s) return section;
        // The groups in common fill their row once the server has answered.
        var groups = new CommonGroups { owner = this, peer = peer, s = s, common = new ContentControl() };
        var rows = new List<UIElement>();
        foreach (var kind in SharedMedia.Kinds)
        {
            var entry = new SharedMediaEntry { kind = kind, groups = groups };
            var count = messages.Count(entry.Holds);
            rows.Add(Row(strings.T(kind.ToString()), count.ToString(Culture), count > 0 ? entry.Open : null));
        }
        // Groups in common are a person's; a room's page has none.
        if (!RoomKind.IsRoom(peer))
        {
            rows.Add(groups.common);
            _ = groups.Load();
        }
        section.Children.Add(Group(rows));
        return section;
    }

    /// <summary>The groups the user shares with the peer; a click opens one.</summary>
    void ShowCommonGroups(string peer, IReadOnlyList<Room> rooms)
    {
        var page = SettingsPage(strings!.T("Groups in Common"));
        page.Children.Add(Group(rooms.Select(r => Row(r.Title ?? r.Id, null, () => OpenChat(r.Id)))));
        SettingsHost.Content = page;
        SettingsHost.Visibility = Visibility.Visible;
    }

    /// <summary>One kind of what the chat shared, newest first: pictures as a grid, the rest a line each.</summary>
    void ShowSharedList(string peer, SharedKind kind)
    {
        if (session is not { } s) return;
        var page = SettingsPage(strings!.T(kind.ToString()));
        var items = s.Chats.Messages(peer).Where(m => SharedMedia.Holds(kind, m)).Reverse().ToList();
        if (SharedMedia.IsGrid(kind))
        {
            var grid = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = SharedCell, ItemHeight = SharedCell };
            foreach (var m in items)
            {
                var cell = new Button { Padding = new(0), Margin = new(2), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                // A video's file is no picture: it shows its preview.
                var picture = m.MediaType == MediaPayload.Video ? PictureOf(m.Thumb)
                    : Downloaded(m) ? new BitmapImage(new Uri(m.FilePath!)) : null;
                cell.Content = picture is not null
                    ? new Image { Source = picture, Stretch = Stretch.UniformToFill }
                    : Text(MediaPreview(m), 12, 0.7);
                cell.Click += (_, _) => OpenShared(m);
                grid.Children.Add(cell);
            }
            page.Children.Add(grid);
        }
        else page.Children.Add(Group(items.Select(m => Row(MediaPreview(m), Clock(m.TimestampMs), () => OpenShared(m)))));
        SettingsHost.Content = page;
        SettingsHost.Visibility = Visibility.Visible;
    }

    /// <summary>Opens a shared file with its app; one not here yet is downloaded first.</summary>
    void OpenShared(ChatMessage m)
    {
        if (Downloaded(m)) OpenDownloaded(m.FilePath!);
        else if (Fetchable(m)) session?.Download(m.FileId);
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
        root.Children.Add(Face(peer));
        if (session is { } s && s.Chats.FindRoom(peer) is { } room)
        {
            root.Children.Add(Text(strings!.T(room.IsChannel ? "Channel" : "Group"), 14, 0.7));
            if (room.Members is { } members) root.Children.Add(Text(strings.T("%lld members", members)));
            if (room.Desc is { Length: > 0 } desc) root.Children.Add(Text(desc));
            GroupPage(root, room, s);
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
    /// Calls <paramref name="peer"/> through the session's CallSession. A one-to-one call gets a room of its own, "call-" and
    /// a fresh GUID, as the Core call tests do: the room only carries this call's media, both sides join it from the invite,
    /// and a new one for each call keeps a late frame of an earlier call out of the next.
    /// </summary>
    void StartCall(string peer, string kind) => call?.StartCall(peer, "call-" + Guid.NewGuid().ToString("N"), kind);

    /// <summary>Ends the window's call, if one is under way, and lets its session go.</summary>
    void CloseCall()
    {
        if (call is not { } c) return;
        call = null;
        CallBar.End(c);
        c.Cleanup();
        CallClosed();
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
        if (c.Kind != RoomKind.Direct)
            return c.Title is { Length: > 0 } title ? title : c.Peer;
        return Name(c.Peer);
    }

    private ChatRow ToChatRow(ChatSummary c)
    {
        if (c.Kind == RoomKind.Direct)
            profiles?.Load(c.Peer, false);
        return Avatar(new ChatRow
        {
            Peer = c.Peer,
            Title = ChatTitle(c),
            // A chat whose history was cleared has no last message, so its line is empty.
            Preview = c.Last is null ? "" : (c.Last.Kind == ChatMessage.KindText ? TextEntity.Masked(c.Last.Body, c.Last.EntitiesJson)
                : c.Last.Kind == ChatMessage.KindSystem ? GroupLine(c.Last, c.Kind == RoomKind.Channel)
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
            this.SendOwnTyping(false);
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
