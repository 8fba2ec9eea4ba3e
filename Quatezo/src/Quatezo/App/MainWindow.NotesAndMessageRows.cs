using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.System;
using Quatezo.Core;

namespace Quatezo.App;

public sealed partial class MainWindow : Window
{
    /// <summary>The phrase test: records a phrase, then shows what speech recognition made of it.</summary>
    private sealed partial class VoiceSettings
    {
        /// <summary>Stops the recording and hands it to speech recognition.</summary>
        internal async Task RecognizeAsync()
        {
            limit?.Stop();
            if (test is null)
                return;
            float[] samples;
            // The recorded buffer is copied under the test's gate because the recording side may
            // still be appending to it; after the copy, the diagnostic can be stopped without a
            // race.
            lock (test.Gate)
                samples = test.Recorded.ToArray();
            owner.StopDiagnostic(false);
            // Clearing the test before the await means a second call during recognition returns at
            // the null check instead of recognizing the same recording twice.
            test = null;
            say.Content = owner.strings.T("Recognizing…");
            say.IsEnabled = false;
            short[] pcm = new short[samples.Length];
            for (int i = 0; i < samples.Length; i++)
                pcm[i] = (short)Math.Clamp(samples[i] * 32767f, -32768f, 32767f);
            Stopwatch watch = Stopwatch.StartNew();
            Transcript? heard = await owner.Speech.Transcribe(SpeechAudio.From48k(pcm));
            say.Content = owner.strings.T("Say a Phrase");
            say.IsEnabled = true;
            // A null transcript and an empty one get different messages: null means recognition
            // failed, while empty text means the audio held no speech.
            if (heard is null || heard.Text.Length == 0)
            {
                result.Text = owner.strings.T(heard is null ? "The recording could not be recognized." : "No speech was recognized.");
                detail.Text = "";
                return;
            }
            result.Text = heard.Text;
            // The elapsed time covers only the recognition call, because the stopwatch starts
            // after the samples are converted.
            detail.Text = string.Format(CultureInfo.CurrentCulture, "{0}, {1:0.0} s", LanguageName(heard.Language), watch.Elapsed.TotalSeconds);
        }

        /// <summary>Drops one language from the transcription languages and lists the rest again.</summary>
        internal void RemoveLanguage(string language)
        {
            // Removes every entry equal to the language and stores the rest, keeping their order;
            // removing a language that is not in the list leaves the list unchanged.
            AppSettings.TranscriptionLanguages = owner.TranscriptLanguages().Where(l => l != language).ToList();
            ShowLanguages();
        }
    }

    /// <summary>The path picked in a file dialog; picking one closes the dialog.</summary>
    private sealed class FileChoice
    {
        internal string? chosen;
        internal ContentDialog dialog = null!;

        internal void Choose(string path)
        {
            chosen = path;
            dialog.Hide();
        }
    }

    /// <summary>A video note's inline player: tap plays or pauses, the ring shows progress,
    /// a double tap opens the note large.</summary>
    private sealed class VideoNoteRing
    {
        internal DispatcherQueueTimerHolder? ticker;
        internal MediaPlayerElement surface = null!;
        internal Rectangle ring = null!;
        internal Border icon = null!;
        internal Border length = null!;
        internal ChatMessage m = null!;
        internal MainWindow owner = null!;
        internal object token = null!;
        internal double perimeter;
        internal double ringWidth;
        internal Action? ended;
        internal Grid holder = null!;

        /// <summary>Back to the still state: no player, the icon and length showing.</summary>
        internal void Reset()
        {
            ticker?.Stop();
            surface.SetMediaPlayer(null);
            surface.Visibility = ring.Visibility = Visibility.Collapsed;
            icon.Visibility = length.Visibility = Visibility.Visible;
        }

        internal void Toggle()
        {
            string? path = m.FilePath;
            if (path is null || !File.Exists(path))
            {
                if (Fetchable(m))
                    owner.session?.Download(m.FileId);
                return;
            }
            // The token, not the player, ties a playing note to this ring, so a tap on the ring
            // that owns the playing note only pauses or resumes it.
            if (owner.notePlaying is { } current && Equals(current.Item2, token))
            {
                if (current.Item1.PlaybackSession.PlaybackState == MediaPlaybackState.Playing)
                {
                    current.Item1.Pause();
                    icon.Visibility = Visibility.Visible;
                    return;
                }
                current.Item1.Play();
                icon.Visibility = Visibility.Collapsed;
                return;
            }
            // Only one note plays at a time: the note from another ring is paused and its player
            // let go before this one starts, and the voice player is paused as well.
            if (owner.notePlaying is { } other)
            {
                other.Item1.Pause();
                other.Item1.Source = null;
                other.Item1.Dispose();
            }
            owner.voicePlayer?.Pause();
            MediaPlayer player = new() { Source = MediaSource.CreateFromUri(new Uri(path)) };
            owner.notePlaying = (player, token);
            Show(player);
            // MediaEnded is raised off the UI thread, so the work is queued on the UI queue. The
            // check inside skips a player that has since been replaced or stopped, so this ring is
            // not reset and the newer player is not disposed.
            player.MediaEnded += (_, _) => owner.ui.TryEnqueue(() =>
            {
                if (owner.notePlaying is not { } now || now.Item1 != player)
                    return;
                owner.notePlaying = null;
                (owner.noteView ?? this).Reset();
                player.Dispose();
                ended?.Invoke();
            });
            player.Play();
        }

        /// <summary>Shows the note's player in this ring with its progress; also a view drawn anew
        /// over a note still playing.</summary>
        internal void Show(MediaPlayer player)
        {
            // The view drawn before this one lets the player and its progress timer go.
            if (owner.noteView is { } old && old != this) old.Reset();
            owner.noteView = this;
            surface.SetMediaPlayer(player);
            surface.Visibility = ring.Visibility = Visibility.Visible;
            icon.Visibility = length.Visibility = Visibility.Collapsed;
            ticker = new DispatcherQueueTimerHolder(owner.DispatcherQueue, TimeSpan.FromMilliseconds(50), () =>
            {
                MediaPlaybackSession playback = player.PlaybackSession;
                // Before the media reports a duration, NaturalDuration is zero, so progress stays
                // 0 instead of dividing by zero.
                double progress = playback.NaturalDuration > TimeSpan.Zero
                    ? Math.Clamp(playback.Position / playback.NaturalDuration, 0d, 1d)
                    : 0d;
                // The dash array is measured in stroke widths, so the lengths are divided by
                // ringWidth. The first dash covers the played part of the perimeter, and the gap
                // of twice the perimeter keeps a second dash from showing. With a perimeter of
                // 100, a width of 4 and progress 0.25, the array is {6.25, 50}.
                ring.StrokeDashArray = new DoubleCollection
                {
                    progress * perimeter / ringWidth,
                    perimeter / ringWidth * 2d,
                };
            });
        }

        internal void OnTapped(object sender, TappedRoutedEventArgs e)
        {
            // The tap is marked handled so it does not also reach the row beneath the ring.
            e.Handled = true;
            Toggle();
        }

        internal void OnDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            e.Handled = true;
            string? path = m.FilePath;
            if (path is null || !File.Exists(path))
                return;
            // Stops this ring's own playback before the large view opens, so the note does not
            // play in two places.
            StopOwn();
            owner.ShowNoteLarge(m);
        }

        internal void OnInvoked(object sender, RoutedEventArgs e) => Toggle();

        internal void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unloaded can fire while the holder is still in the tree, for example when a list
            // recycles or re-parents it. Playback is stopped only once the holder is really gone.
            if (holder.IsLoaded)
                return;
            StopOwn();
            ticker?.Stop();
        }

        private void StopOwn()
        {
            // A view drawn since over the same note has taken its player.
            if (owner.notePlaying is { } current && Equals(current.Item2, token) && owner.noteView == this)
            {
                owner.notePlaying = null;
                Reset();
                current.Item1.Pause();
                current.Item1.Dispose();
            }
        }
    }

    /// <summary>The enlarged voice note: dragged by hand, closed by Escape or a tap on the shade.</summary>
    private sealed class NoteOverlay
    {
        internal Popup? popup;
        internal MainWindow owner = null!;
        internal object token = null!;
        internal TranslateTransform move = null!;
        internal Grid shade = null!;

        internal void Close()
        {
            // Close can be reached by both Escape and a shade tap, so a popup that is already
            // closed is left alone.
            if (popup is null || !popup.IsOpen)
                return;
            popup.IsOpen = false;
            // Clears the window's reference only if it still points at this popup, so a newer
            // overlay opened since is kept.
            if (owner.noteLarge == popup)
                owner.noteLarge = null;
            if (owner.notePlaying is { } current && current.Item2 == token)
            {
                owner.notePlaying = null;
                current.Item1.Pause();
                current.Item1.Dispose();
            }
        }

        internal void OnManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
        {
            move.X += e.Delta.Translation.X;
            move.Y += e.Delta.Translation.Y;
        }

        internal void OnShadeTapped(object sender, TappedRoutedEventArgs e)
        {
            // Only a tap on the shade itself closes the overlay; a tap that starts on the note
            // inside has some other element as its source.
            if (e.OriginalSource == shade)
                Close();
        }

        internal void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Escape)
                Close();
        }
    }

    /// <summary>Where to forward messages: an account typed in, or a chat picked from the list.</summary>
    private sealed class ForwardPicker
    {
        internal Button send = null!;
        internal TextBox field = null!;
        internal string from = null!;
        internal string? target;
        internal ContentDialog dialog = null!;
        internal ChatSession s = null!;
        internal MainWindow owner = null!;
        internal TextBox search = null!;
        internal ListView chats = null!;
        internal List<(string, string)> all = null!;
        internal string picked = null!;
        internal IReadOnlyList<ChatMessage> messages = null!;

        internal void OnFieldChanged(object sender, TextChangedEventArgs e) =>
            send.IsEnabled = field.Text.Trim().Length > 0 && field.Text.Trim() != from;

        internal void OnSendClick(object sender, RoutedEventArgs e)
        {
            target = field.Text.Trim().ToLowerInvariant();
            dialog.Hide();
        }

        internal bool IsForwardable(ChatSummary c)
        {
            // A chat can take forwards only if it is not the source chat and its State is null. A
            // room must also be found and must not be a channel.
            if (c.Peer != from && c.State is null)
            {
                if (RoomKind.IsRoom(c.Peer))
                    return s.Chats.FindRoom(c.Peer) is { } room && !room.IsChannel;
                return true;
            }
            return false;
        }

        internal (string, string) ToEntry(ChatSummary c) => (c.Peer, owner.Name(c.Peer));

        internal void ShowChats()
        {
            string q = search.Text.Trim();
            chats.Items.Clear();
            foreach ((string peer, string name) in all.Where(c =>
                q.Length == 0
                || c.Item2.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || !RoomKind.IsRoom(c.Item1) && c.Item1.Contains(q.ToLowerInvariant(), StringComparison.Ordinal)))
                chats.Items.Add(new TextBlock { Text = name, Tag = peer });
        }

        internal void OnSearchChanged(object sender, TextChangedEventArgs e) => ShowChats();

        internal void OnChatClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is TextBlock { Tag: string peer })
            {
                target = peer;
                dialog.Hide();
            }
        }

        internal void Forward() => s.Forward(from, picked, messages);
    }

    private static void MarkMediaPlayed(ChatSession s, string peer, ChatMessage m) => s.MediaPlayed(peer, m);

    /// <summary>Whether a message's file can be fetched now: it has one, and no download of it is under way.</summary>
    private static bool Fetchable(ChatMessage m) => m.FileId is not null && m.FileState != ChatStore.FileDownloading;

    /// <summary>The samples and waveform of a voice note file; null when it cannot be decoded.</summary>
    private static (short[], byte[])? DecodeVoiceFile(string path)
    {
        try
        {
            using Quatezo.Core.Opus.Decoder decoder = new();
            return VoiceMessage.Decode(File.ReadAllBytes(path), decoder);
        }
        catch (Exception e)
        {
            AppLog.Write("voice decode: " + e.Message);
            return null;
        }
    }

    private static void SaveWaveform(ChatSession store, string fileId, (short[], byte[]) audio) =>
        store.Chats.SetWaveform(fileId, audio.Item2);

    private bool MatchesChatQuery(ChatSummary c, string query) =>
        query.Length == 0
        || ChatTitle(c).Contains(query, StringComparison.CurrentCultureIgnoreCase)
        || c.Peer.Contains(query, StringComparison.OrdinalIgnoreCase);

    private bool IsOpenChat(ChatRow r) => r.Peer == openPeer;

    private bool IsNewMember(string id, HashSet<string> known) =>
        id.Length > 0 && id != user && !known.Contains(id);

    private static bool IsGroupUnjoined(ChatSession s, GroupInfo g) =>
        s.Chats.FindRoom(g.RoomId) is not { State: null };

    private static bool DeleteChat(ChatSession s, string peer, bool both) => s.DeleteChat(peer, both);

    private static void DeleteMessages(ChatSession s, string peer, IReadOnlyList<ChatMessage> messages, bool everyone)
    {
        foreach (ChatMessage m in messages)
            s.Delete(peer, m, everyone);
    }

    /// <summary>The transcript row for one message: its bubble, quote, delivery mark, card buttons and reactions.</summary>
    private MessageRow ToMessageRow(ChatMessage m, Room? room, Brush label, Brush accent, Brush own, Brush theirs)
    {
        if (m.Kind == ChatMessage.KindSystem || m.ModerationHidden)
            return SystemRow(m, room, label);

        ForwardedMeta? forward = m.Forward;
        // Card buttons are built only for messages from the moderation account whose actions load
        // as a card; a blank sender never qualifies.
        List<CardButton> buttons = m.ActionsJson is { } actions && m.Sender.Length > 0 && m.Sender == ModerationAccount
            && ActionCard.Load(actions) is { } card
            ? card.Items.Select(i => new CardButton
            {
                Card = card,
                Item = i,
                Title = i.Title,
                Foreground = i.Destructive ? NotSentBrush : accent,
            }).ToList()
            : [];
        return new()
        {
            SenderLabel = room is not null && !room.IsChannel && !m.Outgoing ? Name(m.Sender) : "",
            Message = m,
            Body = m.Body,
            BodyView = MediaBlock(m, label, accent),
            WaitingText = !m.Waiting ? ""
                : m.Lost ? strings.T("Sent before this device was linked")
                : strings.T("Waiting for the key…"),
            SuspectText = m.Suspect ? strings.T("Not encrypted") : "",
            ForwardLabel = forward is not null
                ? strings.T("Forwarded from %@", forward.OriginalSenderName ?? forward.OriginalSenderId)
                : "",
            Quote = (m.Quote ?? []).Select(ToQuoteLine).ToList(),
            Side = m.Outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Fill = StandsOnChat(m) ? null : m.Outgoing ? own : theirs,
            BubblePadding = StandsOnChat(m) ? new Thickness(0) : new Thickness(10, 8, 10, 8),
            Caption = m.Edited ? strings.T("edited %@", Clock(m.TimestampMs)) : Clock(m.TimestampMs),
            MarkGlyph = m.Mark switch
            {
                null => "",
                DeliveryMark.Pending => "\uE823",
                DeliveryMark.NotSent => "\uE783",
                _ => "\uE73E",
            },
            MarkBrush = m.Mark switch
            {
                DeliveryMark.Delivered or DeliveryMark.Read => SendButton.Background,
                DeliveryMark.NotSent => NotSentBrush,
                _ => ConnectionLine.Foreground,
            },
            SecondCheck = m.Mark.GetValueOrDefault() == DeliveryMark.Read ? Visibility.Visible : Visibility.Collapsed,
            CardButtons = buttons,
            Reactions = (m.Reactions ?? []).Select(r => new ReactionChip
            {
                Message = m,
                Emoji = r.Emoji,
                Text = r.Count > 1 ? $"{r.Emoji} {r.Count}" : r.Emoji,
                Outline = r.Mine ? SendButton.Background : null,
            }).ToList(),
        };
    }

    /// <summary>A group's system line, or a message moderation hid: a centred line with no bubble and no footer.</summary>
    private MessageRow SystemRow(ChatMessage m, Room? room, Brush label)
    {
        string text = m.ModerationHidden ? strings.T("This message was hidden by moderation") : GroupLine(m, room?.IsChannel == true);
        return new()
        {
            Message = m,
            Body = text,
            BodyView = new TextBlock { Text = text, Foreground = label, Opacity = 0.7, FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
            Side = HorizontalAlignment.Center,
            BubblePadding = new Thickness(0),
            FooterShown = Visibility.Collapsed,
            MarkBrush = label,
        };
    }

    /// <summary>Stickers and round video notes stand on the wallpaper without a bubble.</summary>
    private static bool StandsOnChat(ChatMessage m) => m.MediaType is MediaPayload.Sticker or MediaPayload.VideoNote;

    /// <summary>Who a quote names: the name it carries, else how this window names its sender.</summary>
    private string QuoteName(QuoteItem q) =>
        q.SenderName is { Length: > 0 } name ? name : q.SenderId is { Length: > 0 } id ? Name(id) : "";

    /// <summary>
    /// What the bubble shows of its message: the text with its formatting, spoilers masked and links opened only
    /// after ConfirmOpenAsync; for media, what it is above the caption.
    /// </summary>
    private UIElement? MediaBlock(ChatMessage m, Brush label, Brush accent)
    {
        var text = m.Body.Length == 0 ? null
            : RichText.Build(m.Body, TextEntity.Parse(m.EntitiesJson), label, accent, label, 14, (address, shown, typed) => _ = OpenLinkAsync(address, shown));
        // A poll post is stored as a text message, so only a text without a view is the text alone.
        var view = MediaView(m, label, accent);
        if (m.Kind == ChatMessage.KindText && view is null) return text;
        var block = new StackPanel { Spacing = 4 };
        block.Children.Add(view ?? new TextBlock { Text = MediaPreview(m), Foreground = label, Opacity = 0.8, TextWrapping = TextWrapping.Wrap });
        // A kind MediaPreview does not name already shows its text as that line.
        if (text is not null && (view is not null || MediaPreview(m) != m.Body)) block.Children.Add(text);
        return block;
    }

    /// <summary>Opens a message's link in the browser once the user agrees to the address it really has.</summary>
    private async Task OpenLinkAsync(string address, string shown)
    {
        if (await ConfirmOpenAsync(address, shown) && Uri.TryCreate(LinkAddress.Clean(address), UriKind.Absolute, out var uri))
            await Launcher.LaunchUriAsync(uri);
    }

    /// <summary>Draws the open chat's messages as full rows; while selecting, the picked ones stay picked.</summary>
    private void DrawFullRows(IReadOnlyList<ChatMessage> messages, Room? room, Brush own, Brush theirs)
    {
        var picked = selecting ? PickedMessages().Select(m => m.Id).ToHashSet() : [];
        var label = (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
        var accent = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"];
        var bubbles = messages.Select(m => Bubble(ToMessageRow(m, room, label, accent, own, theirs), CardAction_Tapped)).ToList();
        MessageList.ItemsSource = bubbles;
        foreach (var bubble in bubbles.Where(b => IsPicked((MessageRow)b.DataContext, picked)))
            MessageList.SelectedItems.Add(bubble);
        if (bubbles.Count > 0) MessageList.ScrollIntoView(bubbles[^1]);
    }

    private void KeepMatching(List<ChatSummary> chats, string query) => chats.RemoveAll(c => !MatchesChatQuery(c, query));

    private QuoteLine ToQuoteLine(QuoteItem q) =>
        new() { MessageId = q.MessageId, Name = QuoteName(q), Text = q.Text };

    private static bool IsPicked(MessageRow r, HashSet<string> picked) =>
        r.Message is { } m && picked.Contains(m.Id);
}
