/*
 * Shows a profile's photos in a dark full-page dialog and builds the Privacy and Language settings
 * pages. It also holds small helper objects that handler lambdas use for video and voice recording
 * results, the report dialog, the backup switch, links, groups in common, shared media and call
 * signaling. Each helper carries references to the window and its session objects so its methods
 * can be wired straight to events. Work from other threads reaches the interface through
 * `ui.TryEnqueue`, sometimes only while the related recorder or call is still the current one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Quatezo.Core;
using Quatezo.Core.Calls;
using Quatezo.Core.Store;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using Windows.System;

namespace Quatezo.App;

public sealed partial class MainWindow : Window
{
    private RecordPhase recordPhase;
    /// <summary>
    /// The recorder in progress; `VideoNoteEvents.Failed` compares against it so that a failure
    /// from a recorder that has since been replaced cancels nothing.
    /// </summary>
    private VideoNoteRecorder? videoNote;

    // MARK: - Profile photo viewer

    /// <summary>
    /// Shows a profile's photos large in a dark dialog, from the one at <paramref name="at"/>;
    /// one's own can be deleted there. Pictures fill in as ProfileMedia receives them.
    /// </summary>
    private async Task ShowPhotoViewer(ProfileMedia media, List<string> ids, int at, string username, bool own)
    {
        // With no photo ids, no dialog is opened at all.
        if (ids.Count == 0) return;
        // One viewer object holds the index, the id list and the controls, so `Show` and every
        // button, tap and key handler read and change the same state.
        var viewer = new ProfileViewer
        {
            owner = this, media = media, ids = ids, at = at, username = username, own = own,
            page = new Grid { Width = 560, Height = 480, Background = new SolidColorBrush(Colors.Black) },
            thumbs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center },
        };
        // The dialog is assigned after the viewer exists because `Show` and the close button call
        // `dialog.Hide`; the photo page sits above the thumbnail strip.
        viewer.dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Content = new StackPanel { Spacing = 8, Children = { viewer.page, viewer.thumbs } },
        };
        viewer.dialog.KeyUp += viewer.OnKeyUp;
        // The viewer subscribes before the first draw so media that arrives while the dialog is
        // open redraws it; the `finally` unsubscribes once `ShowAsync` returns on close, so a
        // closed viewer is no longer redrawn.
        media.Changed += viewer.Refresh;
        viewer.Show();
        try { await viewer.dialog.ShowAsync(); }
        finally { media.Changed -= viewer.Refresh; }
    }

    /// <summary>A peer's profile photos, when the profile loaded for them has any; a room has none.</summary>
    private void ShowPeerPhotos(string peer)
    {
        // Returns without a dialog when there is no media service, no profile found for the peer,
        // or a profile whose `Media` is null or empty.
        if (profileMedia is not { } media || profiles?.Find(peer)?.Media is not { Count: > 0 } photos) return;
        List<string> ids = [.. photos.Select(m => m.Id)];
        // The viewer's strip shows thumbnails held, so the peer's are asked for.
        media.NeedThumbs(peer, ids);
        // Fire and forget: the task only completes when the dialog closes.
        _ = ShowPhotoViewer(media, ids, 0, peer, own: false);
    }

    private sealed partial class ProfileViewer
    {
        public MainWindow owner = null!;
        public ProfileMedia media = null!;
        public List<string> ids = null!;
        /// <summary>
        /// Index into `ids` of the photo shown; `Show` clamps it and the arrows wrap it around.
        /// </summary>
        public int at;
        public string username = "";
        public bool own;
        public Grid page = null!;
        public StackPanel thumbs = null!;
        public ContentDialog dialog = null!;

        /// <summary>
        /// Rebuilds the page and the strip from scratch on each call: on open, after navigation,
        /// after a delete and from `Refresh`. Any open delete prompt is therefore dropped by the
        /// `Clear`.
        /// </summary>
        internal void Show()
        {
            page.Children.Clear();
            // Deleting the only remaining photo empties the list, so the dialog closes itself.
            if (ids.Count == 0) { dialog.Hide(); return; }
            // After a delete the index can point past the end, for example `at` 2 with 3 ids
            // becomes 2 with 2 ids and is clamped to 1, the new last photo.
            at = Math.Clamp(at, 0, ids.Count - 1);
            var id = ids[at];
            // The full file is preferred. Otherwise the thumbnail, if held, is shown under a
            // spinner and the file is requested; its arrival raises `Changed`, which redraws
            // through `Refresh`.
            var full = media.File(id);
            if (full != null)
                page.Children.Add(new Image { Source = Picture(full),
                    Stretch = Stretch.Uniform });
            else
            {
                var small = media.Thumb(id);
                if (small != null) page.Children.Add(new Image { Source = Picture(small),
                    Stretch = Stretch.Uniform });
                page.Children.Add(new ProgressRing { IsActive = true, Width = 32, Height = 32,
                    Foreground = new SolidColorBrush(Colors.White) });
                // Requested under the profile's username. This runs again on each redraw while the
                // file is still missing.
                media.NeedFile(username, id);
            }
            // Added after the image so that in the `Grid` it draws on top of the picture.
            page.Children.Add(BarButton("\uE711", HorizontalAlignment.Right,
                "profileMedia.viewer.close", () => dialog.Hide()));
            // Deleting is offered only on one's own profile and only while `media.Changing` is
            // false.
            if (own && !media.Changing)
                page.Children.Add(BarButton("\uE74D", HorizontalAlignment.Left,
                    "profileMedia.viewer.delete", () =>
                    {
                        // The confirmation is an overlay on the page rather than a second dialog;
                        // `id` is the one captured by this draw.
                        var ask = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 16) };
                        ask.Children.Add(new TextBlock { Text = owner.strings.T("Delete this photo?"),
                            Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center });
                        var row = new StackPanel { Orientation = Orientation.Horizontal,
                            Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
                        var del = new Button { Content = owner.strings.T("Delete"), Foreground = owner.NotSentBrush };
                        // The id is removed locally at the current index, then `Show` clamps the
                        // index and redraws, or closes the dialog if no photos remain.
                        del.Click += (_, _) => { media.Delete(id); ids.RemoveAt(at); Show(); };
                        row.Children.Add(del);
                        var keep = new Button { Content = owner.strings.T("Cancel") };
                        // Cancel only removes the overlay and leaves the photo as it was.
                        keep.Click += (_, _) => page.Children.Remove(ask);
                        row.Children.Add(keep);
                        ask.Children.Add(row);
                        page.Children.Add(ask);
                    }));
            if (ids.Count > 1)
            {
                var arrows = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, TileGap) };
                arrows.Children.Add(BarButton("\uE76B", HorizontalAlignment.Center,
                    "profileMedia.viewer.previous",
                    () => { at = (at - 1 + ids.Count) % ids.Count; Show(); }));
                arrows.Children.Add(BarButton("\uE76C", HorizontalAlignment.Center,
                    "profileMedia.viewer.next",
                    () => { at = (at + 1) % ids.Count; Show(); }));
                page.Children.Add(arrows);
            }
            thumbs.Children.Clear();
            // The strip is cleared in every case but only filled when there is more than one
            // photo.
            if (ids.Count > 1)
                for (int i = 0; i < ids.Count; i++)
                {
                    // A copy per pass, because the `for` variable is shared by every iteration and
                    // each lambda would otherwise see its final value.
                    int index = i;
                    // The current cell is fully opaque with a 2-pixel white border, the others are
                    // dimmed to 0.55 with no border, and a cell without a thumbnail stays an empty
                    // translucent square.
                    var cell = new Border { Width = 52, Height = 52, CornerRadius = new CornerRadius(8),
                        Opacity = i == at ? 1 : 0.55,
                        BorderBrush = new SolidColorBrush(Colors.White),
                        BorderThickness = new Thickness(i == at ? 2 : 0),
                        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 255, 255)),
                        Child = media.Thumb(ids[i]) is { } tb
                            ? new Image { Source = Picture(tb), Stretch = Stretch.UniformToFill }
                            : null };
                    cell.Tapped += (_, _) => { at = index; Show(); }; // switch the pictures
                    thumbs.Children.Add(cell);
                }
        }

        /// <summary>
        /// Redraws through the window's `ui` queue, so a `Changed` raised on any thread reaches
        /// `Show` on that queue.
        /// </summary>
        internal void Refresh()
        {
            owner.ui.TryEnqueue(Show);
        }

        /// <summary>
        /// The arrow keys do what the arrow buttons do; with fewer than two photos they are
        /// ignored.
        /// </summary>
        internal void OnKeyUp(object sender, KeyRoutedEventArgs key)
        {
            if (ids.Count < 2) return;
            if (key.Key == VirtualKey.Left)
            { at = (at - 1 + ids.Count) % ids.Count; Show(); }
            else if (key.Key == VirtualKey.Right)
            { at = (at + 1) % ids.Count; Show(); }
        }
    }

    /// <summary>
    /// Receives a video recorder's callbacks and moves them onto the interface queue.
    /// </summary>
    private sealed class VideoNoteEvents
    {
        public MainWindow owner; public VideoNoteRecorder note;

        internal void Changed()
        {
            // Coalesces redraws: any number of `Changed` calls before the queued draw runs give
            // one `DrawNote`. The flag is cleared before drawing, so a change during the draw
            // schedules another.
            if (owner.noteDrawPending) return;
            owner.noteDrawPending = true;
            owner.ui.TryEnqueue(() => { owner.noteDrawPending = false; owner.DrawNote(note); });
        }

        internal void Failed()
        {
            // Checked on the interface queue, so a failure from a recorder that is no longer
            // `videoNote` leaves the current recording alone.
            owner.ui.TryEnqueue(() => { if (owner.videoNote == note) owner.CancelRecording(); });
        }
    }

    /// <summary>
    /// Ends a recording and turns any exception into a logged, empty result.
    /// </summary>
    private sealed class RecordingResults
    {
        public VideoNoteRecorder note; public MainWindow owner;

        internal bool FinishVideoNote()
        {
            // A thrown exception is logged and reported as `false`, the same as an unsuccessful
            // finish.
            try { return note.Finish(); }
            catch (Exception ex) { AppLog.Write("video message: " + ex.Message); return false; }
        }

        internal (long, byte[])? FinishVoiceNote()
        {
            // Read under `recordGate`; with no recorder the result is null. The `finally` disposes
            // the recorder after success, failure or null alike.
            try { lock (owner.recordGate) return owner.recording?.Finish(); }
            catch (Exception ex)
            {
                AppLog.Write("voice recording: " + ex.Message);
                return null;
            }
            finally { owner.DisposeRecorder(); }
        }
    }

    /// <summary>
    /// State behind the report dialog's handlers.
    /// </summary>
    private sealed class ReportDialog
    {
        public ContentDialog dialog; public RadioButtons reasons;
        public ChatSession s; public ReportSubject subject; public ReportReason reason; public string? text; public string from; public Contacts list; public string blockable;
        /// <summary>
        /// The primary button is enabled only while a `RadioButton` reason is selected.
        /// </summary>
        internal void OnReasonChanged(object sender, SelectionChangedEventArgs e) { dialog.IsPrimaryButtonEnabled = reasons.SelectedItem is RadioButton; }
        /// <summary>
        /// Returns `SendReport`'s result, with the app version attached to the report.
        /// </summary>
        internal bool Send() { return s.SendReport(subject, reason, text, from, AppVersion); }
        internal void Block() { list.SetBlocked(blockable, true); }
    }

    private sealed class PrivacySettings
    {
        public MainWindow owner; public QuatezoClient c; public Contacts list;

        internal void SetReadReceipts(bool on)
        {
            // The setting is saved, applied to the session's chat list if there is one, and the
            // open chat is redrawn so its read marks follow at once.
            AppSettings.ReadReceipts = on;
            if (owner.session is { } s) s.Chats.ShowRead = on;
            if (owner.openPeer != null) owner.ShowChat();
        }

        internal void SetShowActivity(bool on)
        {
            // The switch means "show", while the contacts store "hide", so the value is inverted.
            // The store call runs in the background and is not awaited.
            bool hide = !on;
            _ = Task.Run(() => list.SetHideActivity(hide));
        }

        internal UIElement BlockedRow(string id)
        {
            var unblock = new Button { Content = owner.strings.T("Unblock") };
            unblock.Click += async (_, _) =>
            {
                // After the background unblock finishes, the whole Privacy page is rebuilt so the
                // row disappears.
                await Task.Run(() => list.SetBlocked(id, false));
                owner.SettingsHost.Content = owner.PrivacyPage();
            };
            // The raw id is shown as the detail only when the display name differs from it.
            return owner.Row(owner.Name(id), unblock, detail: owner.Name(id) != id ? id : null);
        }
    }

    /// <summary>
    /// Turns the chat backup on straight away but asks before turning it off.
    /// </summary>
    private sealed class BackupToggle
    {
        public ToggleSwitch backup; public PrivacySettings settings;

        internal async void Toggle(bool on)
        {
            // Turning the backup on needs no confirmation.
            if (on) { _ = Task.Run(() => settings.c.SetBackupOn(true)); return; }
            var owner = settings.owner;
            var dialog = new ContentDialog { XamlRoot = owner.Root.XamlRoot, RequestedTheme = owner.Root.ActualTheme,
                Title = owner.strings.T("Turn Off Chat Backup?"),
                Content = owner.strings.T("Without the backup, your chats cannot be brought back on a new phone."),
                PrimaryButtonText = owner.strings.T("Turn Off"), CloseButtonText = owner.strings.T("Cancel") };
            // Any result other than the primary button puts the switch back on.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary) _ = Task.Run(() => settings.c.SetBackupOn(false));
            else backup.IsOn = true;
        }
    }

    /// <summary>
    /// Builds the rows of the Language page.
    /// </summary>
    private sealed class LanguageChoices
    {
        public MainWindow owner; public string current;

        internal UIElement Choice(string code, string title)
        {
            // The check mark goes on the row matching `current`, which is captured when the page
            // is built.
            return owner.Row(title, current == code ? owner.Check() : null, () =>
            {
                // Choosing the language already in use does nothing.
                if (AppSettings.Language == code) return;
                // The new code is saved first. The strings are then reloaded and the window, the
                // settings list and this page are rebuilt with them, so the check mark moves.
                AppSettings.Language = code;
                owner.strings = LoadStrings();
                owner.ApplyStrings();
                owner.ShowSettingsItems();
                owner.Refresh();
                owner.SettingsHost.Content = owner.LanguagePage();
            }, accessibleName: "language." + (code.Length == 0 ? "system" : code));
        }

        internal UIElement Choice(string code)
        {
            // The row's title is the language's own name, from `NativeName`.
            return Choice(code, NativeName(code));
        }
    }

    /// <summary>The privacy page: read receipts, activity, the chat backup and the blocked people.</summary>
    private StackPanel PrivacyPage()
    {
        // Without a client or contacts, the page holds only its title.
        var page = SettingsPage(strings!.T("Privacy"));
        if (client is not { } c || contacts is not { } list) return page;
        var settings = new PrivacySettings { owner = this, c = c, list = list };
        var receipts = new ToggleSwitch { IsOn = AppSettings.ReadReceipts };
        receipts.Toggled += (_, _) => settings.SetReadReceipts(receipts.IsOn);
        var activity = new ToggleSwitch { IsOn = !list.HideActivity };
        activity.Toggled += (_, _) => settings.SetShowActivity(activity.IsOn);
        page.Children.Add(Group(Row(strings.T("Read Receipts"), receipts, accessibleName: "privacy.readReceipts"),
            Row(strings.T("Show Activity"), activity, accessibleName: "privacy.activity")));
        // The switch starts on only when `BackupState` is exactly "on"; any other state shows it
        // off.
        var backup = new ToggleSwitch { IsOn = c.BackupState == "on" };
        var toggle = new BackupToggle { backup = backup, settings = settings };
        backup.Toggled += (_, _) => toggle.Toggle(backup.IsOn);
        page.Children.Add(Group(Row(strings.T("Chat Backup"), backup, accessibleName: "privacy.backup")));
        var blocked = list.Blocked();
        page.Children.Add(Heading(strings.T("Blocked")));
        // One row per blocked id, or a footnote when the list is empty.
        page.Children.Add(blocked.Count > 0 ? Group(blocked.Select(settings.BlockedRow)) : Footnote(strings.T("No one is blocked.")));
        return page;
    }

    /// <summary>The language page: the system's language, then each language the app has strings for, in its own name.</summary>
    private StackPanel LanguagePage()
    {
        var page = SettingsPage(strings!.T("Language"));
        var choices = new LanguageChoices { owner = this, current = AppSettings.Language };
        // The system-language row comes first, with the empty code.
        var rows = new List<UIElement> { choices.Choice("", strings.T("System Language")) };
        // Each .json file in the strings folder is one language, with the file name as its code;
        // the files are sorted by path.
        foreach (var file in Directory.GetFiles(StringsFolder, "*.json").Order())
            rows.Add(choices.Choice(Path.GetFileNameWithoutExtension(file)));
        page.Children.Add(Group(rows));
        return page;
    }

    /// <summary>
    /// Holds a link dialog's window and the dialog itself for the link buttons and the close
    /// handler.
    /// </summary>
    private sealed class LinkDialog
    {
        public MainWindow owner; public ContentDialog dialog;
        /// <summary>
        /// The title is translated. The URL must be absolute, otherwise the `Uri` constructor
        /// throws.
        /// </summary>
        internal HyperlinkButton Link(string title, string url) { var b = new HyperlinkButton { Content = owner.strings.T(title), NavigateUri = new Uri(url) }; b.FontSize = 11; b.Padding = new Thickness(4, 2, 4, 2); b.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 122, 255)); return b; }
        internal void Close(object sender, RoutedEventArgs e) { dialog.Hide(); }
    }

    /// <summary>
    /// Fills in the "Groups in Common" row for a peer once the lookup completes.
    /// </summary>
    private sealed class CommonGroups
    {
        public MainWindow owner; public string peer; public ChatSession s; public ContentControl common;

        internal async Task Load()
        {
            var ids = await s.Groups.CommonGroups(peer);
            // Ids without a room are dropped by `OfType`, and only rooms whose `State` is null are
            // kept.
            var rooms = ids.Select(id => s.Chats.FindRoom(id)).OfType<Room>().Where(r => r.State == null).ToList();
            owner.ui.TryEnqueue(() =>
            {
                // The row opens the list only when there is at least one room; the count is
                // formatted with the window's culture.
                Action? open = rooms.Count > 0 ? new Action(() => owner.ShowCommonGroups(peer, rooms)) : null;
                common.Content = owner.Row(owner.strings.T("Groups in Common"),
                    rooms.Count.ToString(owner.Culture), open, "\uE716");
            });
        }
    }

    /// <summary>
    /// One kind of shared media for a peer: it tests messages and opens that kind's list.
    /// </summary>
    private sealed class SharedMediaEntry
    {
        public SharedKind kind; public CommonGroups groups;
        internal bool Holds(ChatMessage m)
        {
            return SharedMedia.Holds(kind, m);
        }
        internal void Open() { groups.owner.ShowSharedList(groups.peer, kind); }
    }

    private sealed partial class CallSignals
    {
        public MainWindow owner; public QuatezoClient c; public CallSession phone; public CallMedia media; public Database? db;
        /// <summary>
        /// Runs on the interface queue whatever the current call is, unlike `IfCurrent`.
        /// </summary>
        internal void Enqueue(Action a) { owner.ui.TryEnqueue(() => { a(); }); }
        internal bool KeysReady() { return c.KeysState == "ready"; }
        internal void Adopt() { owner.AdoptCall(phone, media, db); }
        internal void IfCurrent(Action a)
        {
            // Signals are dropped once the window's `call` is no longer this session, so a
            // finished call ignores late events.
            owner.ui.TryEnqueue(() => { if (owner.call == phone) a(); }); // run on interface thread
        }
        internal void OnInvite(string id, string caller, string room, string kind) { IfCurrent(() => phone.OnCallInvite(id, caller, room, kind)); }
        internal void OnCancelled(string id, string reason) { IfCurrent(() => phone.OnCallCancelled(id, reason)); }
        internal void OnInviteAck(string id, string callee, string room, string kind) { IfCurrent(() => phone.OnInviteAck(id, callee, room, kind)); }
        /// <summary>
        /// Only the id is passed on; the answer text is not used here.
        /// </summary>
        internal void OnAnswered(string id, string answer) { IfCurrent(() => phone.OnCallAnswered(id)); }
        internal void OnEnded(string id, string reason) { IfCurrent(() => phone.OnCallEnded(id, reason)); }
        internal void OnTimeout(string id, string reason) { IfCurrent(() => phone.OnCallTimeout(id, reason)); }
    }
}
