using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Path = System.IO.Path;
using Quatezo.Core;
using Windows.Media;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Media.Render;

namespace Quatezo.App;

/// <summary>Where the record button is: at rest, pressed but not yet held long enough, recording,
/// or finishing what it recorded (no new press starts before that is sent).</summary>
internal enum RecordPhase { Idle, Pressed, Recording, Finishing }

/// <summary>
/// The record button: a tap switches between a voice message and a video message, a press held
/// records one, sliding away cancels it, letting go sends it.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>How long a press is held before it records rather than switches.</summary>
    private const int HoldMs = 250;
    /// <summary>Guards the recording the audio thread feeds while the UI thread finishes it.</summary>
    private readonly object recordGate = new();
    private byte[] notePixels = [];
    private TextBlock? recordTime;
    private Rectangle? recordMeter;

    private void RecordButtonEvents()
    {
        RecordFill.Fill = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
        RecordGlyph.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(RecordButton, "composer.record");
        RecordButton.PointerPressed += RecordButton_PointerPressed;
        RecordButton.PointerMoved += RecordButton_PointerMoved;
        RecordButton.PointerReleased += (_, _) => RecordButton_Released();
        RecordButton.PointerCaptureLost += (_, _) => RecordButton_Released();
    }

    private void RecordButton_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (recordPhase != RecordPhase.Idle || openPeer is null || session is null) return;
        RecordButton.CapturePointer(e.Pointer);
        pressedAt = e.GetCurrentPoint(Root).Position;
        recordPhase = RecordPhase.Pressed;
        holdTimer ??= ui.CreateTimer();
        holdTimer.Interval = TimeSpan.FromMilliseconds(HoldMs);
        holdTimer.IsRepeating = false;
        holdTimer.Tick -= HoldTimer_Tick;
        holdTimer.Tick += HoldTimer_Tick;
        holdTimer.Start();
        e.Handled = true;
    }

    private void HoldTimer_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer timer, object _)
    {
        if (recordPhase == RecordPhase.Pressed) _ = StartRecordingAsync();
    }

    /// <summary>Sliding the held finger away from the button by SlideThreshold cancels the recording.</summary>
    private void RecordButton_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (recordPhase != RecordPhase.Recording) return;
        var at = e.GetCurrentPoint(Root).Position;
        if (Math.Abs(at.X - pressedAt.X) >= SlideThreshold || Math.Abs(at.Y - pressedAt.Y) >= SlideThreshold)
            CancelRecording();
    }

    private void RecordButton_Released()
    {
        if (recordPhase == RecordPhase.Pressed)
        {
            // Let go before the hold: a tap, which switches what the button records.
            holdTimer?.Stop();
            recordPhase = RecordPhase.Idle;
            recordingVideo = !recordingVideo;
            RecordGlyph.Glyph = recordingVideo ? "\uE714" : "\uE720";
        }
        else if (recordPhase == RecordPhase.Recording) _ = StopRecordingAsync();
    }

    /// <summary>Opens the microphone (and for a video message the camera and its encoder) and shows the strip.</summary>
    private async Task StartRecordingAsync()
    {
        recordPhase = RecordPhase.Recording;
        recordingId = Guid.NewGuid().ToString();
        var folder = Path.Combine(DownloadFolder(user), "sent");
        Directory.CreateDirectory(folder);
        recordingPath = Path.Combine(folder, recordingId + (recordingVideo ? ".mp4" : ".ogg"));
        recordingStarted = DateTime.UtcNow;
        recorded = null;
        recordedThumb = null;
        try
        {
            if (recordingVideo)
            {
                videoNote = new VideoNoteRecorder(recordingPath, AppSettings.CameraId);
                var events = new VideoNoteEvents { owner = this, note = videoNote };
                videoNote.PictureReady += events.Changed;
                videoNote.Failed += events.Failed;
                ShowNotePopup();
            }
            else
            {
                recordingEncoder = new Opus.Encoder(VoiceRecording.BitRate);
                recordingFile = File.Create(recordingPath);
                recording = new VoiceRecording(recordingEncoder, recordingFile);
            }
            ShowRecordingStrip();
            if (await OpenMicrophoneAsync() is { } failure) throw new InvalidOperationException(failure);
        }
        catch (Exception ex)
        {
            AppLog.Write("recording: " + ex.Message);
            CancelRecording();
        }
    }

    /// <summary>An audio graph at 48 kHz mono from the chosen microphone; its frames go to the voice
    /// recording or into the video message's sound. Null when it runs, else why not.</summary>
    private async Task<string?> OpenMicrophoneAsync()
    {
        var format = AudioEncodingProperties.CreatePcm(48000, 1, 32);
        format.Subtype = MediaEncodingSubtypes.Float;
        var created = await AudioGraph.CreateAsync(new AudioGraphSettings(AudioRenderCategory.Speech) { EncodingProperties = format });
        if (created.Status != AudioGraphCreationStatus.Success) return "audio graph: " + created.Status;
        // The press may have ended while the graph was made.
        if (recordPhase != RecordPhase.Recording) { created.Graph.Dispose(); return null; }
        var g = graph = created.Graph;
        var microphone = await ChosenMicrophoneAsync();
        // A cancel while waiting has disposed this graph.
        if (graph != g) return null;
        var input = microphone is null
            ? await g.CreateDeviceInputNodeAsync(MediaCategory.Speech, format)
            : await g.CreateDeviceInputNodeAsync(MediaCategory.Speech, format, microphone);
        if (graph != g || recordPhase != RecordPhase.Recording) return null;
        if (input.Status != AudioDeviceNodeCreationStatus.Success) return "microphone: " + input.Status;
        frameOutput = g.CreateFrameOutputNode(format);
        input.DeviceInputNode.AddOutgoingConnection(frameOutput);
        g.QuantumStarted += Captured;
        capturing = true;
        g.Start();
        return null;
    }

    /// <summary>One quantum of microphone samples, on the audio thread.</summary>
    private void Captured(AudioGraph sender, object _)
    {
        lock (recordGate)
        {
            if (!capturing || frameOutput is not { } output) return;
            var frame = ReadFrame(output);
            if (frame.Length == 0) return;
            if (videoNote is { } note)
            {
                note.FeedAudio(frame);
                videoLevel = DiagnosticAudio.Level(frame);
            }
            else if (recording is { } voice)
            {
                var pcm = new short[frame.Length];
                for (int i = 0; i < frame.Length; i++)
                    pcm[i] = (short)Math.Clamp(frame[i] * 32767f, short.MinValue, short.MaxValue);
                voice.Feed(pcm);
            }
        }
    }

    /// <summary>Let go (or a limit reached): a recording long enough is finished and sent, a shorter one dropped.</summary>
    private async Task StopRecordingAsync()
    {
        if (recordPhase != RecordPhase.Recording) return;
        if (RecordedMs() < MinRecordingMs || openPeer is not { } peer)
        {
            CancelRecording();
            return;
        }
        recordPhase = RecordPhase.Finishing;
        StopCapture();
        var path = recordingPath!;
        var id = recordingId!;
        try
        {
            await FinishAndSend(peer, path, id);
        }
        catch (Exception e) { AppLog.Write("recording: " + e.Message); }
        finally
        {
            recordPhase = RecordPhase.Idle;
        }
    }

    private async Task FinishAndSend(string peer, string path, string id)
    {
        if (videoNote is { } note)
        {
            var results = new RecordingResults { owner = this, note = note };
            var seconds = note.ElapsedMs / 1000d;
            var first = note.First;
            HideRecording();
            var kept = await Task.Run(results.FinishVideoNote);
            DisposeRecorder();
            if (!kept) { DropRecordingFile(path); return; }
            // The note's picture is the one its first frames showed while recording.
            try { if (first is { } picture) recordedThumb = await Thumbnail(picture.Bgra, (uint)picture.Side, (uint)picture.Side); }
            catch (Exception e) { AppLog.Write("video message picture: " + e.Message); }
            MediaPayload meta;
            try { meta = await VideoPayload(path, seconds, id, MediaPayload.VideoNote); }
            catch (Exception e)
            {
                AppLog.Write("video message: " + e.Message);
                meta = new MediaPayload(id, MediaPayload.VideoNote, W: VideoNoteRecorder.Side, H: VideoNoteRecorder.Side,
                    DurationMs: (long)(seconds * 1000d));
            }
            await SendMediaTo(peer, path, meta with { Mime = "video/mp4", Thumb = recordedThumb ?? meta.Thumb });
            return;
        }
        recorded = new RecordingResults { owner = this, note = null! }.FinishVoiceNote();
        if (recorded is not { } voice) { DropRecordingFile(path); return; }
        await SendMediaTo(peer, path, new MediaPayload(id, MediaPayload.Voice, "audio/ogg", DurationMs: voice.Item1));
        // The sender's row shows the same waveform the recipient decodes from the file.
        session?.Chats.SetWaveform(id, voice.Item2);
    }

    /// <summary>Stops the microphone's graph; what it recorded stays for the finish.</summary>
    private void StopCapture()
    {
        lock (recordGate) capturing = false;
        if (graph is { } g)
        {
            g.QuantumStarted -= Captured;
            g.Stop();
        }
    }

    /// <summary>Drops the recording: nothing is sent and its file is deleted.</summary>
    private void CancelRecording()
    {
        // A recording being finished is the send's to close; a late failure of its recorder does not drop it.
        if (recordPhase == RecordPhase.Finishing) return;
        holdTimer?.Stop();
        recordPhase = RecordPhase.Idle;
        StopCapture();
        var path = recordingPath;
        var note = videoNote;
        DisposeRecorder();
        // The note's worker still holds the file until it closes its writer.
        if (note is not null && path is not null) _ = Task.Run(() => { note.Finish(); DropRecordingFile(path); });
        else if (path is not null) DropRecordingFile(path);
        recorded = null;
    }

    /// <summary>Closes the graph, the voice encoder and file, and the video recorder, and puts the editor back.
    /// The graph is disposed outside the lock: its audio thread may be waiting for it in Captured.</summary>
    private void DisposeRecorder()
    {
        var g = graph;
        lock (recordGate)
        {
            capturing = false;
            graph = null;
            frameOutput = null;
            recording = null;
            recordingFile?.Dispose();
            recordingFile = null;
            recordingEncoder?.Dispose();
            recordingEncoder = null;
            videoNote?.Dispose();
            videoNote = null;
        }
        g?.Dispose();
        HideRecording();
    }

    private static void DropRecordingFile(string path)
    {
        try { File.Delete(path); }
        catch (IOException e) { AppLog.Write("recording: " + e.Message); }
    }

    /// <summary>The strip over the editor: the time recorded, the sound level and how to cancel.</summary>
    private void ShowRecordingStrip()
    {
        recordTime = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        recordMeter = new Rectangle { Height = 4, Width = 0, RadiusX = 2, RadiusY = 2, VerticalAlignment = VerticalAlignment.Center,
            Fill = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"] };
        var hint = new TextBlock { Text = strings!.T("Release to send, slide away to cancel"), Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new FontIcon { Glyph = "\uE7C8", FontSize = 12, Foreground = NotSentBrush });
        row.Children.Add(recordTime);
        row.Children.Add(new Grid { Width = 80, VerticalAlignment = VerticalAlignment.Center, Children = { recordMeter } });
        row.Children.Add(hint);
        RecordingStrip.Children.Clear();
        RecordingStrip.Children.Add(row);
        RecordingStrip.Visibility = Visibility.Visible;
        Composer.Visibility = Visibility.Collapsed;
        RecordFill.Fill = NotSentBrush;
        recordTimer ??= ui.CreateTimer();
        recordTimer.Interval = TimeSpan.FromMilliseconds(100);
        recordTimer.Tick -= RecordTimer_Tick;
        recordTimer.Tick += RecordTimer_Tick;
        recordTimer.Start();
    }

    /// <summary>Every tenth of a second: the time and level shown, and the length limits kept.</summary>
    private void RecordTimer_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer timer, object _)
    {
        if (recordPhase != RecordPhase.Recording) return;
        var ms = RecordedMs();
        var limit = videoNote is not null ? VideoNoteRecorder.MaxSeconds * 1000L : MaxRecordingMs;
        if (recordTime is not null) recordTime.Text = TimeSpan.FromMilliseconds(ms).ToString(@"m\:ss");
        if (recordMeter is not null) recordMeter.Width = 80 * (videoNote is not null ? videoLevel : recording?.Level ?? 0f);
        // The ring fills as the note nears its limit; the dash array is in stroke widths.
        var perimeter = 4 * (NoteOverlaySide - 2 * NoteOverlayRadius) + 2 * Math.PI * NoteOverlayRadius;
        if (noteRing is not null && videoNote is not null)
            noteRing.StrokeDashArray = new DoubleCollection
            {
                Math.Min(1d, ms / (double)limit) * perimeter / NoteRing,
                perimeter * 2 / NoteRing,
            };
        if (ms >= limit) _ = StopRecordingAsync();
    }

    /// <summary>How long the recording has run: a video message from when its camera opened.</summary>
    private long RecordedMs() => videoNote?.ElapsedMs ?? (long)(DateTime.UtcNow - recordingStarted).TotalMilliseconds;

    private void HideRecording()
    {
        recordTimer?.Stop();
        RecordingStrip.Visibility = Visibility.Collapsed;
        RecordingStrip.Children.Clear();
        Composer.Visibility = Visibility.Visible;
        RecordFill.Fill = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
        if (notePopup is { } popup) popup.IsOpen = false;
        notePopup = null;
        noteImage = null;
        noteRing = null;
        noteBitmap = null;
        noteSeen = 0;
    }

    /// <summary>The round camera picture over the chat while a video message records.</summary>
    private void ShowNotePopup()
    {
        noteImage = new Image { Stretch = Stretch.UniformToFill };
        noteRing = new Rectangle
        {
            RadiusX = NoteOverlayRadius, RadiusY = NoteOverlayRadius, StrokeThickness = NoteRing,
            Stroke = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"],
            StrokeDashArray = new DoubleCollection { 0d, NoteOverlaySide * 8 / NoteRing },
        };
        var face = new Grid { Width = NoteOverlaySide, Height = NoteOverlaySide };
        face.Children.Add(new Border { CornerRadius = new CornerRadius(NoteOverlayRadius), Child = noteImage, Background = new SolidColorBrush(Microsoft.UI.Colors.Black) });
        face.Children.Add(noteRing);
        notePopup = new Popup
        {
            XamlRoot = Root.XamlRoot,
            Child = face,
            HorizontalOffset = (Root.ActualWidth - NoteOverlaySide) / 2,
            VerticalOffset = (Root.ActualHeight - NoteOverlaySide) / 2,
            IsOpen = true,
        };
    }

    /// <summary>The recorder's newest picture into the round popup.</summary>
    private void DrawNote(VideoNoteRecorder note)
    {
        if (videoNote != note || noteImage is null) return;
        if (note.Take(ref noteSeen, ref notePixels) is not { } side) return;
        if (noteBitmap is null || noteBitmap.PixelWidth != side)
        {
            noteBitmap = new WriteableBitmap(side, side);
            noteImage.Source = noteBitmap;
        }
        using (var pixels = noteBitmap.PixelBuffer.AsStream())
            pixels.Write(notePixels, 0, side * side * 4);
        noteBitmap.Invalidate();
    }
}
