/*
 * Builds, inside MainWindow, the info page of a group or channel, its paged member list, a dialog
 * of actions for each member, and the form for editing the group. GroupPage fills a StackPanel
 * with rows. The rows' handlers live in small holder classes that keep the room, the session and
 * the controls they act on. Each change goes through s.Groups, which returns an error string or
 * null. An error is shown through GroupError: on the page, in the form or in an alert. After a
 * change succeeds, the page is usually drawn again with ShowGroupInfo, so roles and titles come
 * from the refreshed room.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Quatezo.Core;
using Windows.ApplicationModel.DataTransfer.DragDrop;
using Microsoft.Windows.Storage.Pickers;
using WinRT.Interop;
using UI = Microsoft.UI.Xaml.Controls;

namespace Quatezo.App;

public sealed partial class MainWindow
{
    private sealed partial class GroupInfoPage
    {
        public MainWindow owner = null!;
        public Room room = null!;
        /// <summary>Shows a failure on the page.</summary>
        public Action<string> fail = null!;
        public ChatSession s = null!;
        /// <summary>
        /// Kept apart from room so that Refresh can look the room up again by id.
        /// </summary>
        public string roomId = null!;
        /// <summary>The user is the room's owner or an admin.</summary>
        public bool staff;
        /// <summary>The page's root as put into SettingsHost.</summary>
        public object page = null!;
        public void Leave() => owner.LeaveGroup(room, fail);
        public void ReportGroup() => owner.Report(new ReportSubject(ReportTarget.Room, null, room.Id, null), room.Id, room);
        public void Delete() => owner.DeleteGroup(room, fail);
        public async void ShareInvite()
        {
            var (link, error) = await s.Groups.InviteLink(roomId, false);
            // With no link the error goes to the page and no dialog opens.
            if (link == null) { fail(error); return; }
            await owner.InviteDialog(room, link, staff);
        }
        /// <summary>
        /// Fetches fresh group info, then on the UI thread redraws the page only if it is still
        /// showing and the session now holds a newer room.
        /// </summary>
        public async Task Refresh()
        {
            await s.Groups.RefreshInfo([roomId]);
            owner.ui.TryEnqueue(() =>
            {
                // If the user has moved to another page meanwhile, the late refresh does nothing
                // instead of pulling them back.
                if (!ReferenceEquals(owner.SettingsHost.Content, page)) return;
                var again = s.Chats.FindRoom(roomId);
                // A null lookup leaves the page as drawn; only a room that differs from the one
                // drawn causes a full redraw.
                if (again is not null && again != room) owner.ShowGroupInfo(roomId);
            });
        }
    }

    private sealed class AddByPicker
    {
        public UI.ComboBox addBy = null!;
        public GroupInfoPage info = null!;
        public async void AddByChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 sends "members" and any other index sends "admins"; on failure the box keeps
            // its new selection and only the error is shown.
            var failed = await info.s.Groups.SetAddBy(info.roomId, addBy.SelectedIndex == 1 ? "members" : "admins");
            if (failed != null) info.fail(failed);
        }
    }

    private sealed class GroupMemberList
    {
        public ChatSession s = null!;
        public Room room = null!;
        /// <summary>
        /// Cursor for the next page: null asks for the first page, and after a load null means no
        /// pages remain.
        /// </summary>
        public long? next;
        public bool staff;
        public Action<string> fail = null!;
        public List<GroupMember> all = null!;
        public MainWindow MainWindow = null!;
        public Border host = null!;
        public Action? refresh;
        public async Task LoadPage()
        {
            var (page, error) = await s.Groups.Members(room.Id, next);
            // A failed load is reported for groups and to staff; a plain channel subscriber just
            // sees an empty list.
            if (page == null) { if (!room.IsChannel || staff) fail(error); return; }
            foreach (var m in page.Members)
            {
                // Members are merged by user id, so one returned again replaces its old entry
                // instead of appearing twice.
                var found = all.FindIndex(x => x.UserId == m.UserId);
                if (found >= 0) all[found] = m; else all.Add(m);
            }
            next = page.Next;
            Draw();
        }
        public void Draw()
        {
            // Plain members get no role label. If refresh is unset, the first use stores a Reset
            // of this list as the reload action.
            var rows = all.Select<GroupMember, UIElement>(m => MainWindow.Row(MainWindow.Name(m.UserId),
                m.Role == "member" ? null : MainWindow.strings.T(m.Role == "owner" ? "owner" : "admin"),
                () => MainWindow.MemberActions(room, m, refresh ??= () => Reset()), null,
                null, false, "groupInfo.member." + m.UserId,
                MainWindow.Name(m.UserId) != m.UserId ? m.UserId : null)).ToList();
            // The "Show More" row is added only while a cursor remains; tapping it loads the next
            // page, which redraws the whole list.
            if (next != null) rows.Add(MainWindow.Row(MainWindow.strings.T("Show More"), null, () => LoadPage(), null,
                MainWindow.SendButton.Background, false, "groupInfo.moreMembers"));
            host.Child = Group(rows);
        }
        /// <summary>
        /// Starts over from the first page, dropping every member loaded so far.
        /// </summary>
        public async Task Reset() { all.Clear(); next = null; await LoadPage(); }
    }

    private sealed class MemberActionMenu
    {
        public MainWindow MainWindow = null!;
        public ContentDialog dialog = null!;
        public GroupMember member = null!;
        public ChatSession s = null!;
        public Room room = null!;
        public Action reload = null!;
        public StackPanel menu = null!;
        /// <summary>
        /// Each button gets its own MemberAction holding its work; red is used for the destructive
        /// remove.
        /// </summary>
        public void AddAction(string text, string id, bool red, Func<Task<string?>> work, bool confirmTransfer = false)
        {
            var action = new MemberAction { actions = this, confirmTransfer = confirmTransfer, work = work };
            var b = new UI.Button { Content = MainWindow.strings.T(text), HorizontalAlignment = HorizontalAlignment.Stretch,
                Foreground = red ? MainWindow.NotSentBrush : null };
            AutomationProperties.SetAutomationId(b, id);
            b.Click += action.Run;
            menu.Children.Add(b);
        }
        /// <summary>
        /// Closes the action dialog and the chat info before opening a direct chat with the member.
        /// </summary>
        public void Message(object _, RoutedEventArgs e) { dialog.Hide(); MainWindow.CloseChatInfo(); MainWindow.OpenChat(member.UserId); }
        public Task<string?> MakeAdmin() => s.Groups.SetRole(room.Id, member.UserId, "admin");
        public Task<string?> DemoteToMember() => s.Groups.SetRole(room.Id, member.UserId, "member");
        /// <summary>
        /// Ownership goes through the same role call with "owner"; the confirmation text says the
        /// current user becomes an admin.
        /// </summary>
        public Task<string?> TransferOwnership() => s.Groups.SetRole(room.Id, member.UserId, "owner");
        public Task<string?> Remove() => s.Groups.RemoveMember(room.Id, member.UserId);
    }

    private sealed class MemberAction
    {
        public bool confirmTransfer;
        public Func<Task<string?>> work = null!;
        public MemberActionMenu actions = null!;
        public async void Run(object sender, RoutedEventArgs e)
        {
            // The action dialog is hidden first because WinUI allows only one ContentDialog open
            // at a time, and a confirmation or alert may follow.
            actions.dialog.Hide();
            if (confirmTransfer)
            {
                var confirm = new ContentDialog
                {
                    XamlRoot = actions.MainWindow.Root.XamlRoot,
                    RequestedTheme = actions.MainWindow.Root.ActualTheme,
                    Title = actions.MainWindow.strings.T("Transfer Ownership"),
                    PrimaryButtonText = actions.MainWindow.strings.T("Transfer"),
                    CloseButtonText = actions.MainWindow.strings.T("Cancel"),
                    Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = actions.MainWindow.strings.T(
                        "%@ becomes the owner and you become an admin. Only the new owner can undo this.",
                        actions.MainWindow.Name(actions.member.UserId)) },
                };
                // Any answer but the primary button, such as Cancel, drops the action without
                // calling work.
                if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
            }
            var error = await work();
            if (error != null)
            {
                var alert = new ContentDialog { XamlRoot = actions.MainWindow.Root.XamlRoot,
                    RequestedTheme = actions.MainWindow.Root.ActualTheme, Content = actions.MainWindow.GroupError(error),
                    CloseButtonText = actions.MainWindow.strings.T("OK") };
                await alert.ShowAsync();
            }
            else
            {
                // The room info is refreshed before reload so that the redraw sees the new roles.
                await actions.s.Groups.RefreshInfo([actions.room.Id]);
                actions.reload();
            }
        }
    }

    private sealed class AddMembersDialog
    {
        public List<string> picked = null!;
        public ChatSession s = null!;
        public Room room = null!;
        public TextBlock error = null!;
        public MainWindow MainWindow = null!;
        public ContentDialog dialog = null!;
        public async void Add(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            args.Cancel = true;   // the dialog stays open until the members are added
            // With nobody picked the click does nothing and the dialog stays open.
            if (picked.Count == 0) return;
            // The deferral keeps the button event pending until the add request returns.
            var wait = args.GetDeferral();
            var added = await s.Groups.AddMembers(room.Id, picked.ToList());
            wait.Complete();
            // On failure the error shows inside the still open dialog, so the user can change the
            // pick and try again.
            if (added.Item2 != null) { error.Text = MainWindow.GroupError(added.Item2); return; }
            dialog.Hide();
        }
    }

    private sealed class InviteLinkDialog
    {
        public GroupLink link = null!;
        public MainWindow MainWindow = null!;
        public ContentDialog dialog = null!;
        public bool replace;
        public void Copy(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            // Copying keeps the dialog open and relabels the button to confirm the copy.
            args.Cancel = true;
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(link.Url);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            dialog.PrimaryButtonText = MainWindow.strings.T("Copied");
        }
        /// <summary>
        /// Only records the choice; the click is not cancelled, so the dialog closes.
        /// </summary>
        public void Replace(ContentDialog _, ContentDialogButtonClickEventArgs e) => replace = true;
    }

    private sealed partial class GroupEditForm
    {
        public UI.TextBox name = null!;
        public string drawnInitial = null!;
        public UI.StackPanel top = null!;
        public MainWindow MainWindow = null!;
        public ProfileDraft picture = null!;
        public UI.Button save = null!;
        public Room room = null!;
        public UI.TextBox desc = null!;
        public ProfileDraft before = null!;
        public UI.TextBlock error = null!;
        public ChatSession s = null!;
        /// <summary>
        /// Returns the first text element of the trimmed name in upper case, so "anna" gives "A", a
        /// combined character counts as one, and a blank name gives "?".
        /// </summary>
        public string Initial()
        {
            var text = name.Text.Trim();
            return text.Length == 0 ? "?" : StringInfo.GetNextTextElement(text).ToUpperInvariant();
        }
        public void DrawTop()
        {
            // The header is rebuilt from scratch so avatar and button label always match the
            // current draft picture and initial.
            top.Children.Clear();
            // drawnInitial is what NameChanged compares against to skip needless redraws.
            var initial = drawnInitial = Initial();
            var avatar = MainWindow.OwnAvatar(picture, 100, initial);
            avatar.HorizontalAlignment = HorizontalAlignment.Center;
            top.Children.Add(avatar);
            // "Add" appears only when the draft has neither an image nor a color.
            var text = picture.Avatar == null && picture.AvatarColor == null ? "Add" : "Edit";
            UI.Button edit = new() { Content = MainWindow.strings.T(text), HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = MainWindow.SendButton.Background, Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0) };
            // The menu reads the current draft and, on a choice, replaces it and redraws the
            // header.
            edit.Flyout = MainWindow.AvatarMenu(picture, () => picture, d => { picture = d; DrawTop(); }, false);
            MainWindow.KeepLinkLook(edit);
            AutomationProperties.SetAutomationId(edit, "groupEdit.avatar");
            top.Children.Add(edit);
        }
        public void NameChanged(object _, TextChangedEventArgs e)
        {
            // Save stays disabled while the trimmed name is empty.
            save.IsEnabled = name.Text.Trim().Length > 0;
            // the initial changes only when the first letter does, not per keystroke
            if (Initial() != drawnInitial) DrawTop();
        }
        public void Cancel(object _, RoutedEventArgs e) => MainWindow.ShowGroupInfo(room.Id);
        public async void Save(object _, RoutedEventArgs e)
        {
            // Disabled during the requests so a second click cannot send them twice.
            save.IsEnabled = false;
            error.Text = "";
            var title = name.Text.Trim();
            var about = desc.Text.Trim();
            string? failed = null;
            // An unchanged name and description are not sent, so saving only a picture adds no
            // rename line to the chat.
            if (title != room.Title || about != (room.Desc ?? "")) failed = await s.Groups.Rename(room.Id, title, about);
            // The picture is sent only if any of its three parts differs from before and the
            // rename succeeded or was skipped.
            if (failed == null && (picture.Avatar != before.Avatar || picture.AvatarColor != before.AvatarColor
                || picture.AvatarEmoji != before.AvatarEmoji))
                failed = await s.Groups.SetAvatar(room.Id, picture.Avatar, picture.AvatarColor, picture.AvatarEmoji);
            // On failure the form stays open with the error shown and Save enabled again.
            if (failed != null) { error.Text = MainWindow.GroupError(failed); save.IsEnabled = true; return; }
            MainWindow.ShowGroupInfo(room.Id);
        }
    }

    /// <summary>The group page's rows under its facts: what staff may change, the members, and leaving,
    /// reporting and deleting.</summary>
    private void GroupPage(StackPanel root, Room room, ChatSession s)
    {
        var failure = new TextBlock { Foreground = NotSentBrush, TextWrapping = TextWrapping.Wrap };
        // Owners and admins count as staff; any other role sees fewer rows.
        var staff = room.Role is RoomKind.Owner or RoomKind.Admin;
        var info = new GroupInfoPage { owner = this, room = room, s = s, roomId = room.Id, staff = staff, page = root,
            fail = e => failure.Text = GroupError(e) };
        var rows = new List<UIElement>();
        if (staff) rows.Add(Row(strings!.T("Edit"), null, () => ShowGroupEdit(room), "\uE70F", null, false, "groupInfo.edit"));
        // The add row shows for staff, or for anyone when the room lets all members add people.
        if (staff || room.AddBy == "members")
            rows.Add(Row(strings!.T(room.IsChannel ? "Add Subscribers" : "Add Members"), null, () => _ = AddGroupMembers(room),
                "\uE8FA", null, false, "groupInfo.add"));
        if (staff)
        {
            rows.Add(Row(strings!.T("Invitation Link"), null, info.ShareInvite, "\uE71B", null, false, "groupInfo.invite"));
            // Index 1 lets every member add people, index 0 only the owner and admins.
            var addBy = new AddByPicker { info = info, addBy = new UI.ComboBox { ItemsSource = new[] { strings.T("Admins"), strings.T("All Members") },
                SelectedIndex = room.AddBy == "members" ? 1 : 0 } };
            addBy.addBy.SelectionChanged += addBy.AddByChanged;
            rows.Add(Row(strings.T(room.IsChannel ? "Who Can Add Subscribers" : "Who Can Add Members"), addBy.addBy, null, null, null, false,
                "groupInfo.addBy"));
        }
        // The group of top rows is added only when at least one row qualified.
        if (rows.Count > 0) root.Children.Add(Group(rows));
        root.Children.Add(Heading(strings!.T(room.IsChannel ? "Subscribers" : "Members")));
        // A member action can change the user's own role too, so the whole page is drawn again from the refreshed room.
        var members = new GroupMemberList { s = s, room = room, staff = staff, fail = info.fail, all = [], MainWindow = this, host = new Border(),
            refresh = () => ShowGroupInfo(room.Id) };
        root.Children.Add(members.host);
        // Started without waiting; the members appear in host once the first page arrives.
        _ = members.LoadPage();
        var exits = new List<UIElement>();
        // Leaving is offered only when the user holds a role in the room.
        if (room.Role != null)
            exits.Add(Row(strings.T(room.IsChannel ? "Leave Channel" : "Leave Group"), null, info.Leave, null, NotSentBrush, false, "groupInfo.leave"));
        // Reporting is offered only when a moderation account is set.
        if (ModerationAccount.Length > 0) exits.Add(Row(strings.T("Report"), null, info.ReportGroup, null, NotSentBrush, false, "groupInfo.report"));
        // Only the owner can delete; admins see leave and report only.
        if (room.Role == RoomKind.Owner)
            exits.Add(Row(strings.T(room.IsChannel ? "Delete Channel" : "Delete Group"), null, info.Delete, null, NotSentBrush, false, "groupInfo.delete"));
        if (exits.Count > 0) root.Children.Add(Group(exits));
        // The failure text sits at the bottom and is set through info.fail by any row's handler.
        root.Children.Add(failure);
        Try(info.Refresh);
    }

    /// <summary>One member's actions: message them and, by the viewer's role, change their role or remove them;
    /// none for yourself.</summary>
    void MemberActions(Room room, GroupMember member, Action reload)
    {
        // No session, or the member being the user, opens nothing.
        if (session is not { } s || member.UserId == user) return;
        var menu = new StackPanel { Spacing = 8, MinWidth = 280 };
        var actions = new MemberActionMenu { MainWindow = this, member = member, s = s, room = room, reload = reload, menu = menu,
            dialog = new ContentDialog { XamlRoot = Root.XamlRoot, RequestedTheme = Root.ActualTheme, Title = Name(member.UserId),
                Content = menu, CloseButtonText = strings!.T("Cancel") } };
        var message = new UI.Button { Content = strings.T("Message"), HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(message, "groupMember.message");
        message.Click += actions.Message;
        menu.Children.Add(message);
        // An owner member gets only the Message button, whatever the viewer's role.
        if (member.Role != RoomKind.Owner)
        {
            if (room.Role == RoomKind.Owner)
            {
                if (member.Role == RoomKind.Admin) actions.AddAction("Remove Admin", "groupMember.demote", false, actions.DemoteToMember);
                else actions.AddAction("Make Admin", "groupMember.admin", false, actions.MakeAdmin);
                actions.AddAction("Transfer Ownership", "groupMember.owner", false, actions.TransferOwnership, confirmTransfer: true);
            }
            // For example, an admin viewing another admin gets Message and the remove button, but
            // no role or transfer buttons.
            if (room.Role is RoomKind.Owner or RoomKind.Admin)
                actions.AddAction(room.IsChannel ? "Remove Subscriber" : "Remove from Group", "groupMember.remove", true, actions.Remove);
        }
        _ = actions.dialog.ShowAsync();
    }

    /// <summary>The group's edit page: its picture, name and description, saved together.</summary>
    void ShowGroupEdit(Room room)
    {
        if (session is not { } s) return;
        var root = SettingsPage(strings!.T(room.IsChannel ? "Edit Channel" : "Edit Group"));
        // The picture as saved now; Save compares the draft against it to decide whether to send
        // the avatar.
        var before = RoomPicture(s, room.Id);
        var edit = new GroupEditForm
        {
            MainWindow = this, room = room, s = s, before = before,
            // A copy, so a change made to the draft in place still differs from what was there.
            picture = before with { },
            top = new StackPanel { Spacing = 8 },
            name = new UI.TextBox { Header = strings.T("Name"), Text = room.Title ?? "", MaxLength = GroupService.NameMax },
            desc = new UI.TextBox { Header = strings.T("Description"), Text = room.Desc ?? "", MaxLength = GroupService.DescMax,
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap },
            error = new TextBlock { Foreground = NotSentBrush, TextWrapping = TextWrapping.Wrap },
            save = new UI.Button { Content = strings.T("Save") },
        };
        edit.DrawTop();
        edit.name.TextChanged += edit.NameChanged;
        // Sets the first state of Save by the same rule NameChanged applies on each edit.
        edit.save.IsEnabled = edit.name.Text.Trim().Length > 0;
        edit.save.Click += edit.Save;
        var cancel = new UI.Button { Content = strings.T("Cancel") };
        cancel.Click += edit.Cancel;
        AutomationProperties.SetAutomationId(edit.name, "groupEdit.name");
        AutomationProperties.SetAutomationId(edit.desc, "groupEdit.desc");
        AutomationProperties.SetAutomationId(edit.save, "groupEdit.save");
        // Layout order: picture header, name, description, error text, then Save and Cancel side
        // by side.
        foreach (var part in new UIElement[] { edit.top, edit.name, edit.desc, edit.error, Stack(Orientation.Horizontal, edit.save, cancel) })
            root.Children.Add(part);
        SettingsHost.Content = root;
        SettingsHost.Visibility = Visibility.Visible;
    }
}
