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
    private sealed partial class et
    {
        public void Leave() => avr.LeaveGroup(room, avw);
        public void ReportGroup() => avr.Report(new ReportSubject(ReportTarget.Group, null, room.Id, null), room.Id, room);
        public void Delete() => avr.DeleteGroup(room, avw);
        public async void ShareInvite()
        {
            var (link, error) = await s.Groups.InviteLink(roomId, false);
            if (link == null) { avw(error); return; }
            await avr.InviteDialog(room, link, staff);
        }
        public async Task Refresh()
        {
            await s.Groups.RefreshInfo([roomId]);
            avr.ui.TryEnqueue(() =>
            {
                // The refresh is awaited off the UI thread, so by the time this runs the settings
                // page may have been replaced; only redraw if this page is still shown.
                if (!ReferenceEquals(avr.SettingsHost.Content, page)) return;
                var again = s.Chats.FindRoom(roomId);
                // Redraws only when the room object was replaced after the refresh; an unchanged
                // or vanished room leaves the page as it is.
                if (again is not null && again != room) avr.ShowGroupInfo(roomId);
            });
        }
    }

    private sealed class ev
    {
        public UI.ComboBox addBy = null!;
        public et info = null!;
        public async void AddByChanged(object sender, SelectionChangedEventArgs e)
        {
            var failed = await info.s.Groups.SetAddBy(info.roomId, addBy.SelectedIndex == 1 ? "members" : "admins");
            if (failed != null) info.avw(failed);
        }
    }

    private sealed class ew
    {
        public ChatSession s = null!;
        public Room room = null!;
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
            // A failed member fetch on a channel is silent for non-staff, who may not be allowed
            // to list members; groups and staff see the error.
            if (page == null) { if (!room.IsChannel || staff) fail(error); return; }
            foreach (var m in page.Members)
            {
                // Pages can overlap or repeat a member after a role change, so an existing entry
                // is replaced in place rather than duplicated, keeping list order.
                var found = all.FindIndex(x => x.UserId == m.UserId);
                if (found >= 0) all[found] = m; else all.Add(m);
            }
            // A null cursor means the last page was reached; Draw then omits the Show More row.
            next = page.Next;
            Draw();
        }
        public void Draw()
        {
            var rows = all.Select<GroupMember, UIElement>(m => MainWindow.Row(MainWindow.MemberName(m.UserId),
                m.Role == "member" ? null : MainWindow.strings.T(m.Role == "owner" ? "owner" : "admin"),
                () => MainWindow.MemberActions(room, m, refresh ??= () => Reset()), null,
                null, false, "groupInfo.member." + m.UserId,
                MainWindow.MemberName(m.UserId) != m.UserId ? m.UserId : null)).ToList();
            if (next != null) rows.Add(MainWindow.Row(MainWindow.strings.T("Show More"), null, () => LoadPage(), null,
                MainWindow.SendButton.Background, false, "groupInfo.moreMembers"));
            host.Child = Group(rows);
        }
        public async Task Reset() { all.Clear(); next = null; await LoadPage(); }
    }

    private sealed class ez
    {
        public MainWindow MainWindow = null!;
        public ContentDialog dialog = null!;
        public GroupMember member = null!;
        public ChatSession s = null!;
        public Room room = null!;
        public Action reload = null!;
        public StackPanel menu = null!;
        public void AddAction(string text, string id, bool red, Func<Task<string?>> work, bool confirmTransfer = false)
        {
            var action = new fa { ez = this, confirmTransfer = confirmTransfer, work = work };
            var b = new UI.Button { Content = MainWindow.strings.T(text), HorizontalAlignment = HorizontalAlignment.Stretch,
                Foreground = red ? MainWindow.NotSentBrush : null };
            AutomationProperties.SetAutomationId(b, id);
            b.Click += action.Run;
            menu.Children.Add(b);
        }
        public void Message(object _, RoutedEventArgs e) { dialog.Hide(); MainWindow.CloseChatInfo(); MainWindow.OpenChat(member.UserId); }
        public Task<string?> TransferToAdmin() => s.Groups.SetRole(room.Id, member.UserId, "admin");
        public Task<string?> DemoteToMember() => s.Groups.SetRole(room.Id, member.UserId, "member");
        public Task<string?> Promote() => s.Groups.SetRole(room.Id, member.UserId, "owner");
        public Task<string?> Remove() => s.Groups.RemoveMember(room.Id, member.UserId);
    }

    private sealed class fa
    {
        public bool confirmTransfer;
        public Func<Task<string?>> work = null!;
        public ez ez = null!;
        public async void Run(object sender, RoutedEventArgs e)
        {
            var owner = ez;
            // The action menu closes first; only one ContentDialog can be open at a time, so the
            // confirmation or error dialog below could not show otherwise.
            owner.dialog.Hide();
            if (confirmTransfer)
            {
                var confirm = new ContentDialog
                {
                    XamlRoot = owner.MainWindow.Root.XamlRoot,
                    RequestedTheme = owner.MainWindow.Root.ActualTheme,
                    Title = owner.MainWindow.strings.T("Transfer Ownership"),
                    PrimaryButtonText = owner.MainWindow.strings.T("Transfer"),
                    CloseButtonText = owner.MainWindow.strings.T("Cancel"),
                    Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = owner.MainWindow.strings.T(
                        "%@ becomes the owner and you become an admin. Only the new owner can undo this.",
                        owner.MainWindow.MemberName(owner.member.UserId)) },
                };
                // Anything but the Transfer button, including closing the dialog, cancels without
                // calling the server.
                if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
            }
            var error = await work();
            if (error != null)
            {
                var alert = new ContentDialog { XamlRoot = owner.MainWindow.Root.XamlRoot,
                    RequestedTheme = owner.MainWindow.Root.ActualTheme, Content = owner.MainWindow.GroupError(error),
                    CloseButtonText = owner.MainWindow.strings.T("OK") };
                await alert.ShowAsync();
            }
            else
            {
                // Group info is refreshed before reloading members so roles shown after a change
                // come from the server, not local guesses.
                await owner.s.Groups.RefreshInfo([owner.room.Id]);
                owner.reload();
            }
        }
    }

    private sealed class fb
    {
        public List<string> picked = null!;
        public ChatSession s = null!;
        public Room room = null!;
        public TextBlock error = null!;
        public MainWindow MainWindow = null!;
        public ContentDialog dialog = null!;
        public async void Add(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            // Cancelling keeps the dialog open while adding runs and when it fails, so the error
            // can be shown in place; it is hidden explicitly on success.
            args.Cancel = true;   // the dialog stays open until the members are added
            // With nobody picked the button does nothing and the dialog stays open.
            if (picked.Count == 0) return;
            // The deferral holds the dialog's button handling until the server answers; it is
            // completed before the result is checked so a failure does not leave it pending.
            var wait = args.GetDeferral();
            // A copy of the picked list is sent so later changes to the selection do not alter the
            // request in flight.
            var added = await s.Groups.AddMembers(room.Id, picked.ToList());
            wait.Complete();
            if (added.Item2 != null) { error.Text = MainWindow.GroupError(added.Item2); return; }
            dialog.Hide();
        }
    }

    private sealed class fc
    {
        public GroupLink link = null!;
        public MainWindow MainWindow = null!;
        public ContentDialog dialog = null!;
        public bool replace;
        public void Copy(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            // Copying keeps the dialog open and relabels the button, so the user sees the copy
            // happened and can still replace the link.
            args.Cancel = true;
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(link.Url);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            dialog.PrimaryButtonText = MainWindow.strings.T("Copied");
        }
        /// <summary>
        /// Only records the choice; the dialog closes normally and the caller acts on the flag
        /// afterwards.
        /// </summary>
        public void Replace(ContentDialog _, ContentDialogButtonClickEventArgs e) => replace = true;
    }

    private sealed partial class fd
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
        public string Initial()
        {
            var text = name.Text.Trim();
            // Uses the first text element, not the first char, so a surrogate pair or combining
            // sequence stays whole; an empty or blank name shows "?".
            return text.Length == 0 ? "?" : System.Globalization.StringInfo.GetNextTextElement(text).ToUpperInvariant();
        }
        public void DrawTop()
        {
            top.Children.Clear();
            // The drawn initial is remembered so NameChanged can skip redraws while the first
            // letter stays the same.
            var initial = drawnInitial = Initial();
            var avatar = (FrameworkElement)MainWindow.RoomPicture(picture, initial, 100);
            avatar.HorizontalAlignment = HorizontalAlignment.Center;
            top.Children.Add(avatar);
            // The button reads Add when neither a picture nor a colour is set, otherwise Edit.
            var text = picture.Avatar == null && picture.AvatarColor == null ? "Add" : "Edit";
            UI.Button edit = new() { Content = MainWindow.strings.T(text), HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = MainWindow.SendButton.Background, Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0) };
            // Choosing a new picture replaces the draft and redraws, which also updates the Add or
            // Edit label.
            edit.Flyout = MainWindow.AvatarMenu(picture, () => picture, d => { picture = d; DrawTop(); }, false);
            MainWindow.KeepLinkLook(edit);
            AutomationProperties.SetAutomationId(edit, "groupEdit.avatar");
            top.Children.Add(edit);
        }
        public void NameChanged(object _, TextChangedEventArgs e)
        {
            // Saving needs a name that is not only whitespace.
            save.IsEnabled = name.Text.Trim().Length > 0;
            // the initial changes only when the first letter does, not per keystroke
            if (Initial() != drawnInitial) DrawTop();
        }
        public void Cancel(object _, RoutedEventArgs e) => MainWindow.ShowGroupInfo(room.Id);
    }
}
