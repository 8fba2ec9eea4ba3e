using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Quatezo.Core;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Networking.Connectivity;
using Path = System.IO.Path;

namespace Quatezo.App;

/// <summary>
/// The media of a message in the open chat, each drawn from what the store keeps of it: photos,
/// GIFs and stickers, videos, voice messages, video messages, files, polls, and a post's files.
/// What is not here yet is fetched through the session's download.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>The files already asked for while shown, so a refused download is not asked again on every redraw.</summary>
    private readonly HashSet<string> fetched = [];
    /// <summary>Draws the playing voice message's progress into its newest view (the chat is redrawn while it plays).</summary>
    private Action<double>? voiceDraw;

    /// <summary>The view of a message's media or poll; null for a message with neither.</summary>
    private UIElement? MediaView(ChatMessage m, Brush label, Brush accent)
    {
        if (m.Poll is { } poll) return PollView(m, poll, label, accent);
        if (m.PostFiles is { Count: > 0 } files)
        {
            var stack = new StackPanel { Spacing = 4 };
            foreach (var f in files)
                if (MediaView(m with
                    {
                        Kind = f.MediaType is null ? ChatMessage.KindFile : ChatMessage.KindMedia, PostFiles = null,
                        MediaType = f.MediaType, FileId = f.FileId, FilePath = f.FilePath, FileState = f.State,
                        FileSize = f.Size, Width = f.Width, Height = f.Height, DurationMs = f.DurationMs, Thumb = f.Thumb,
                    }, label, accent) is { } view)
                    stack.Children.Add(view);
            return stack;
        }
        if (m.Kind == ChatMessage.KindFile) return FileView(m, label, accent);
        if (m.Kind != ChatMessage.KindMedia) return null;
        return m.MediaType switch
        {
            MediaPayload.Voice => VoiceView(m, label, accent),
            MediaPayload.VideoNote => VideoNoteView(m),
            MediaPayload.Video => PictureView(m, accent, video: true),
            MediaPayload.Photo or MediaPayload.Gif or MediaPayload.Sticker => PictureView(m, accent, video: false),
            _ => FileView(m, label, accent),
        };
    }

    private static bool Downloaded(ChatMessage m) => m.FilePath is { } path && File.Exists(path);

    /// <summary>Opens a downloaded file in the app the system has for it.</summary>
    private static async void OpenDownloaded(string path)
    {
        try { await Windows.System.Launcher.LaunchFileAsync(await Windows.Storage.StorageFile.GetFileFromPathAsync(path)); }
        catch (Exception e) { AppLog.Write("open file: " + e.Message); }
    }

    /// <summary>Pictures, voice and video messages are fetched as soon as they are shown, videos too unless the
    /// connection is metered and the storage setting keeps them off it; files on request.</summary>
    private void FetchShown(ChatMessage m)
    {
        if (!Downloaded(m) && Fetchable(m) && m.FileState == ChatStore.FileIdle && fetched.Add(m.FileId!)) session?.Download(m.FileId);
    }

    /// <summary>Whether the system counts the internet connection as charged by use.</summary>
    private static bool Metered() =>
        NetworkInformation.GetInternetConnectionProfile()?.GetConnectionCost().NetworkCostType is NetworkCostType.Fixed or NetworkCostType.Variable;

    private static ImageSource? PictureOf(byte[]? data)
    {
        if (data is not { Length: > 0 }) return null;
        var picture = new BitmapImage();
        picture.SetSource(new MemoryStream(data).AsRandomAccessStream());
        return picture;
    }

    /// <summary>A photo, GIF, sticker or video: the file when it is here (a GIF animates), else its
    /// small preview. A tap opens the file in its app, or fetches it.</summary>
    private UIElement PictureView(ChatMessage m, Brush accent, bool video)
    {
        if (!video || session?.VideosOnMetered == true || !Metered()) FetchShown(m);
        var most = m.MediaType == MediaPayload.Sticker ? StickerShown : MediaMaxWidth;
        double w = m.Width ?? most, h = m.Height ?? most;
        var scale = Math.Min(1d, Math.Min(most / Math.Max(1d, w), most / Math.Max(1d, h)));
        var picture = new Image
        {
            Source = !video && Downloaded(m) ? new BitmapImage(new Uri(m.FilePath!)) : PictureOf(m.Thumb),
            Stretch = Stretch.UniformToFill,
        };
        var cell = new Grid
        {
            Width = Math.Max(48, w * scale), Height = Math.Max(48, h * scale),
            Background = m.MediaType == MediaPayload.Sticker ? null : Tile(),
            CornerRadius = new CornerRadius(TileRadius),
        };
        cell.Children.Add(picture);
        if (video || !Downloaded(m))
            cell.Children.Add(MediaBadge(m.FileState == ChatStore.FileDownloading ? null : Downloaded(m) ? "\uE768" : "\uE896",
                m.DurationMs is { } ms ? TimeSpan.FromMilliseconds(ms).ToString(@"m\:ss") : null));
        if (m.Spoiler)
        {
            var cover = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(235, 40, 40, 40)),
                Child = new TextBlock { Text = strings!.T("Contains a spoiler"), Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            cover.Tapped += (_, e) => { e.Handled = true; cell.Children.Remove(cover); };
            cell.Children.Add(cover);
        }
        cell.Tapped += (_, e) =>
        {
            e.Handled = true;
            if (Downloaded(m)) OpenDownloaded(m.FilePath!);
            else if (Fetchable(m)) session?.Download(m.FileId);
        };
        return cell;
    }

    /// <summary>The stickers' side in a chat.</summary>
    private const double StickerShown = 160d;

    /// <summary>What lies over a picture: a glyph in a dark circle (or a spinner while it downloads) and the length.</summary>
    private static UIElement MediaBadge(string? glyph, string? length)
    {
        var over = new Grid();
        var white = new SolidColorBrush(Microsoft.UI.Colors.White);
        var dark = new SolidColorBrush(Windows.UI.Color.FromArgb(140, 0, 0, 0));
        over.Children.Add(glyph is null
            ? new ProgressRing { IsActive = true, Width = 32, Height = 32, Foreground = white }
            : new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(22), Background = dark,
                Child = new FontIcon { Glyph = glyph, Foreground = white, FontSize = 18 },
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        if (length is not null)
            over.Children.Add(new Border { Background = dark, CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(6), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = length, FontSize = 11, Foreground = white } });
        return over;
    }

    /// <summary>A file: its name and size, and one button that downloads it, shows it coming, or opens it.</summary>
    private UIElement FileView(ChatMessage m, Brush label, Brush accent)
    {
        var here = Downloaded(m);
        var coming = m.FileState == ChatStore.FileDownloading;
        var action = new Button
        {
            Width = 40, Height = 40, Padding = new Thickness(0), CornerRadius = new CornerRadius(20),
            Content = coming ? new ProgressRing { IsActive = true, Width = 20, Height = 20 }
                : new FontIcon { Glyph = here ? "\uE8E5" : "\uE896", FontSize = 16 },
            IsEnabled = here || Fetchable(m),
        };
        ToolTipService.SetToolTip(action, strings!.T(here ? "Open" : "Download"));
        action.Click += (_, _) =>
        {
            if (Downloaded(m)) OpenDownloaded(m.FilePath!);
            else if (Fetchable(m)) session?.Download(m.FileId);
        };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = m.FileName ?? strings.T("File"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 240 });
        text.Children.Add(new TextBlock { Text = m.FileState == ChatStore.FileCancelled ? strings.T("Cancelled") : Size(m.FileSize ?? 0),
            FontSize = 12, Foreground = label });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(action);
        row.Children.Add(text);
        return row;
    }

    /// <summary>A voice message: play or pause, its waveform (played part in the accent), and its length.</summary>
    private UIElement VoiceView(ChatMessage m, Brush label, Brush accent)
    {
        FetchShown(m);
        // A received note's waveform is read from its file once, then kept in the store.
        if (m.Thumb is not { Length: > 0 } && Downloaded(m) && session is { } store && m.FileId is { } id)
            _ = Task.Run(() => { if (DecodeVoiceFile(m.FilePath!) is { } audio) SaveWaveform(store, id, audio); });
        var wave = m.Thumb is { Length: > 0 } t ? t : new byte[VoiceMessage.Bars];
        var bars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        foreach (var level in wave)
            bars.Children.Add(new Rectangle { Width = 2, Height = 3 + 21 * level / 255d, RadiusX = 1, RadiusY = 1,
                VerticalAlignment = VerticalAlignment.Center, Fill = label });
        var playing = voiceId == (m.FileId ?? m.Id) && voicePlayer?.PlaybackSession.PlaybackState == MediaPlaybackState.Playing;
        var glyph = new FontIcon { Glyph = playing ? "\uE769" : m.FileState == ChatStore.FileDownloading ? "\uE896" : "\uE768", FontSize = 16 };
        var play = new Button { Width = 40, Height = 40, Padding = new Thickness(0), CornerRadius = new CornerRadius(20), Content = glyph,
            IsEnabled = Downloaded(m) || Fetchable(m) };
        var length = new TextBlock { FontSize = 12, Foreground = label, VerticalAlignment = VerticalAlignment.Center,
            Text = TimeSpan.FromMilliseconds(m.DurationMs ?? 0).ToString(@"m\:ss") };
        void Draw(double progress)
        {
            var played = (int)(progress * bars.Children.Count);
            for (int i = 0; i < bars.Children.Count; i++)
                ((Rectangle)bars.Children[i]).Fill = i < played ? accent : label;
        }
        if (voiceId == (m.FileId ?? m.Id)) voiceDraw = Draw;
        play.Click += async (_, _) =>
        {
            if (!Downloaded(m)) { if (Fetchable(m)) session?.Download(m.FileId); return; }
            if (voiceId == (m.FileId ?? m.Id) && voicePlayer is { } player)
            {
                if (player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing) { player.Pause(); glyph.Glyph = "\uE768"; }
                else { player.Play(); glyph.Glyph = "\uE769"; }
                return;
            }
            if (await Task.Run(() => DecodeVoiceFile(m.FilePath!)) is not { } audio) return;
            PlayVoice(m, audio.Item1);
            voiceDraw = Draw;
            glyph.Glyph = "\uE769";
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(play);
        row.Children.Add(bars);
        row.Children.Add(length);
        var view = new StackPanel { Spacing = 4, Children = { row } };
        // What was heard goes under the note; a null answer or empty text gets the phrase test's message.
        TextBlock Heard(Transcript? heard) => new()
        {
            Text = heard is null ? strings!.T("The recording could not be recognized.")
                : heard.Text.Length == 0 ? strings!.T("No speech was recognized.") : heard.Text,
            Foreground = label, TextWrapping = TextWrapping.Wrap, MaxWidth = MediaMaxWidth,
        };
        if (Downloaded(m) && Transcript.Load(m.FilePath!) is { } saved) view.Children.Add(Heard(saved));
        else if (Downloaded(m) && Speech.Model == Transcriber.ModelState.Ready)
        {
            var transcribe = new Button { Content = strings!.T("Transcribe") };
            transcribe.Click += async (_, _) =>
            {
                transcribe.Content = strings.T("Recognizing…");
                transcribe.IsEnabled = false;
                var path = m.FilePath!;
                var heard = await Task.Run(() => DecodeVoiceFile(path)) is { } audio ? await Speech.Transcribe(SpeechAudio.From48k(audio.Item1)) : null;
                try { heard?.Save(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { AppLog.Write("transcript: " + e.Message); }
                view.Children.Remove(transcribe);
                view.Children.Add(Heard(heard));
            };
            view.Children.Add(transcribe);
        }
        return view;
    }

    /// <summary>Stops the video message playing, inline or large; its ring goes back to still.</summary>
    private void StopNote()
    {
        if (notePlaying is { } note) { note.Item1.Pause(); note.Item1.Source = null; notePlaying = null; }
        noteView?.Reset();
        noteView = null;
    }

    /// <summary>Plays a voice message's samples (decoded, since playback knows WAV) in place of any
    /// voice or video message playing, and tells the sender it was heard.</summary>
    private void PlayVoice(ChatMessage m, short[] pcm)
    {
        StopVoice();
        StopNote();
        var player = new MediaPlayer
        {
            Source = MediaSource.CreateFromStream(new MemoryStream(VoiceMessage.Wav(pcm)).AsRandomAccessStream(), "audio/wav"),
        };
        voicePlayer = player;
        voiceId = m.FileId ?? m.Id;
        player.MediaEnded += (_, _) => ui.TryEnqueue(() =>
        {
            if (voicePlayer != player) return;
            StopVoice();
            // Drawn again, so the note's view shows it at rest.
            ShowChat();
        });
        voiceTimer = ui.CreateTimer();
        voiceTimer.Interval = TimeSpan.FromMilliseconds(100);
        voiceTimer.Tick += (_, _) =>
        {
            var p = player.PlaybackSession;
            if (p.NaturalDuration > TimeSpan.Zero) voiceDraw?.Invoke(Math.Clamp(p.Position / p.NaturalDuration, 0d, 1d));
        };
        voiceTimer.Start();
        player.Play();
        if (session is { } s && openPeer is { } peer) MarkMediaPlayed(s, peer, m);
    }

    private void StopVoice()
    {
        voiceTimer?.Stop();
        voiceTimer = null;
        voicePlayer?.Dispose();
        voicePlayer = null;
        voiceId = null;
        voiceDraw = null;
    }

    /// <summary>A video message inline: its first picture in the round, a tap plays it there with the
    /// ring showing progress (VideoNoteRing), a double tap opens it large.</summary>
    private UIElement VideoNoteView(ChatMessage m)
    {
        FetchShown(m);
        var perimeter = 4 * (NoteSide - 2 * NoteRadius) + 2 * Math.PI * NoteRadius;
        var white = new SolidColorBrush(Microsoft.UI.Colors.White);
        var dark = new SolidColorBrush(Windows.UI.Color.FromArgb(140, 0, 0, 0));
        var ring = new VideoNoteRing
        {
            owner = this,
            m = m,
            token = m.FileId ?? m.Id,
            perimeter = perimeter,
            ringWidth = NoteRing,
            surface = new MediaPlayerElement { Stretch = Stretch.UniformToFill, Visibility = Visibility.Collapsed },
            ring = new Rectangle { RadiusX = NoteRadius, RadiusY = NoteRadius, StrokeThickness = NoteRing,
                Stroke = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"], Visibility = Visibility.Collapsed },
            icon = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(22), Background = dark,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Child = m.FileState == ChatStore.FileDownloading
                    ? new ProgressRing { IsActive = true, Width = 24, Height = 24, Foreground = white }
                    : new FontIcon { Glyph = Downloaded(m) ? "\uE768" : "\uE896", FontSize = 18, Foreground = white } },
            length = new Border { Background = dark, CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8),
                Child = new TextBlock { Text = TimeSpan.FromMilliseconds(m.DurationMs ?? 0).ToString(@"m\:ss"), FontSize = 11, Foreground = white } },
            holder = new Grid { Width = NoteSide, Height = NoteSide },
        };
        // The played receipt goes once the note has played to its end.
        ring.ended = () => { if (session is { } s && openPeer is { } peer) MarkMediaPlayed(s, peer, m); };
        // The chat is drawn again on every change: a note playing goes on in its new view.
        if (notePlaying is { } playing && Equals(playing.Item2, ring.token))
        {
            ring.Show(playing.Item1);
            if (playing.Item1.PlaybackSession.PlaybackState != MediaPlaybackState.Playing) ring.icon.Visibility = Visibility.Visible;
        }
        var round = new Grid { CornerRadius = new CornerRadius(NoteRadius), Background = new SolidColorBrush(Microsoft.UI.Colors.Black) };
        round.Children.Add(new Image { Source = PictureOf(m.Thumb), Stretch = Stretch.UniformToFill });
        round.Children.Add(ring.surface);
        ring.holder.Children.Add(round);
        ring.holder.Children.Add(ring.ring);
        ring.holder.Children.Add(ring.icon);
        ring.holder.Children.Add(ring.length);
        ring.holder.Tapped += ring.OnTapped;
        ring.holder.DoubleTapped += ring.OnDoubleTapped;
        ring.holder.Unloaded += ring.OnUnloaded;
        return ring.holder;
    }

    /// <summary>A video message large over the window: it plays at once, can be dragged, and closes
    /// on Escape or a tap on the shade (NoteOverlay).</summary>
    private void ShowNoteLarge(ChatMessage m)
    {
        if (m.FilePath is not { } path) return;
        if (noteLarge is { } shown) shown.IsOpen = false;
        StopVoice();
        StopNote();
        var overlay = new NoteOverlay { owner = this, token = new object(), move = new TranslateTransform() };
        var player = new MediaPlayer { Source = MediaSource.CreateFromUri(new Uri(path)), IsLoopingEnabled = false };
        var surface = new MediaPlayerElement { Stretch = Stretch.UniformToFill };
        surface.SetMediaPlayer(player);
        var side = NoteOverlaySide * 1.6;
        var note = new Grid
        {
            Width = side, Height = side, CornerRadius = new CornerRadius(side / 2),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = overlay.move,
            ManipulationMode = ManipulationModes.TranslateX | ManipulationModes.TranslateY,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Black),
        };
        note.Children.Add(surface);
        note.ManipulationDelta += overlay.OnManipulationDelta;
        overlay.shade = new Grid
        {
            Width = Root.ActualWidth, Height = Root.ActualHeight,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(160, 0, 0, 0)),
        };
        overlay.shade.Children.Add(note);
        overlay.shade.Tapped += overlay.OnShadeTapped;
        var host = new ContentControl { Content = overlay.shade, IsTabStop = true };
        host.KeyDown += overlay.OnKeyDown;
        overlay.popup = new Popup { XamlRoot = Root.XamlRoot, Child = host };
        noteLarge = overlay.popup;
        notePlaying = (player, overlay.token);
        player.MediaEnded += (_, _) => ui.TryEnqueue(() =>
        {
            if (session is { } s && openPeer is { } peer) MarkMediaPlayed(s, peer, m);
            overlay.Close();
        });
        overlay.popup.IsOpen = true;
        host.Focus(FocusState.Programmatic);
        player.Play();
    }

    /// <summary>A poll: its question and options with their votes; a tap on an option votes (or in a
    /// poll of several answers, adds or withdraws it). Once voted, a quiz shows the right answers.</summary>
    private UIElement PollView(ChatMessage m, PollPayload poll, Brush label, Brush accent)
    {
        var panel = new StackPanel { Spacing = 6, MinWidth = 260 };
        panel.Children.Add(new TextBlock { Text = poll.Question, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { FontSize = 12, Foreground = label,
            Text = strings!.T(poll.Quiz is not null ? "Graded quiz" : poll.Multiple ? "Multiple-choice poll" : "Poll") });
        var counts = m.VoteCounts ?? [];
        var mine = m.MyVotes ?? [];
        var total = Math.Max(1, counts.Sum());
        var voted = mine.Count > 0;
        for (int i = 0; i < poll.Options.Count; i++)
        {
            var option = i;
            var count = option < counts.Count ? counts[option] : 0;
            var right = voted && poll.Quiz is { } quiz && quiz.Correct.Contains(option);
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(new FontIcon { FontSize = 14, Glyph = mine.Contains(option) ? "\uE73E" : right ? "\uE8FB" : "\uEA3A" });
            var text = new TextBlock { Text = poll.Options[option], TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(text, 1);
            line.Children.Add(text);
            var number = new TextBlock { Text = voted ? count.ToString(Culture) : "", Foreground = label };
            Grid.SetColumn(number, 2);
            line.Children.Add(number);
            var bar = new Rectangle { Height = 3, RadiusX = 1.5, RadiusY = 1.5, HorizontalAlignment = HorizontalAlignment.Left,
                Width = voted ? 240d * count / total : 0, Fill = accent };
            var choice = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = null, BorderThickness = new Thickness(0),
                Content = new StackPanel { Spacing = 2, Children = { line, bar } },
                // A quiz is answered once; a poll's pick can be changed or, tapped again, withdrawn.
                IsEnabled = RoomKind.IsRoom(openPeer ?? "") && (poll.Quiz is null || !voted) };
            choice.Click += (_, _) => VotePoll(m, option, mine.Contains(option));
            panel.Children.Add(choice);
        }
        panel.Children.Add(new TextBlock { FontSize = 12, Foreground = label,
            Text = strings.T("Total votes: %@", counts.Sum().ToString(Culture)) });
        if (voted && poll.Quiz?.Explanation is { } why)
            panel.Children.Add(new TextBlock { Text = why, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        return panel;
    }

    /// <summary>Casts or withdraws one option of the open group's poll.</summary>
    private void VotePoll(ChatMessage m, int option, bool remove)
    {
        if (session is not { } s || openPeer is not { } room || !RoomKind.IsRoom(room)) return;
        s.Groups.Vote(room, m.Id, option, remove, null, json => s.Client.SendVote(room, json));
        ShowChat();
    }
}
