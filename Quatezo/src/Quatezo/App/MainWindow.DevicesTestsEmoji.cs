/*
 * Backs the settings pages for signed-in devices, the microphone and camera tests and the emoji
 * picker, with small holder classes whose fields are set by their creator and whose methods serve
 * as event handlers. The microphone test shares one DiagnosticTest with the audio-graph callbacks
 * RecordingTap and PlaybackFeed; every read or write of its buffers and levels happens under
 * test.Gate, because those callbacks run off the UI thread. The camera test and the emoji probe
 * post their work back through the window's dispatcher queues. ProbeEmoji fills emojiMissing from
 * a per-build cache or by measuring, and the Emoji property reloads the catalog once that set
 * changes.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using Quatezo.Core;
using Windows.Foundation;
using Windows.Media.Audio;

namespace Quatezo.App;

public sealed partial class MainWindow
{
	/// <summary>
	/// The running microphone test; Tick compares its own test against it and does nothing once
	/// another test has replaced it.
	/// </summary>
	private DiagnosticTest diagnostic;
	/// <summary>
	/// Non-null exactly while a camera preview runs; CameraTest treats it as its on/off state and
	/// ignores events from any preview that is no longer this one.
	/// </summary>
	private CameraPreview? diagnosticCamera;
	private EmojiCatalog? emojiCatalog;

	// The signed-in devices of the account: ending one session or all of them, and linking another
	sealed partial class DevicesPage
	{
		public MainWindow window = null!;
		public StackPanel page = null!;
		public QuatezoClient c = null!;

		internal async void EndAllSessions()
		{
			// Passing null instead of a session ends all of them, whereas SessionEnd passes its
			// single session.
			await window.SignOutDevicesAsync(page, null);
		}

		internal async void LinkAnotherDevice()
		{
			await window.LinkDeviceDialog();
		}
	}

	sealed class KeptSessions
	{
		public string ids = null!;
		public DevicesPage sessions = null!;

		internal int Keep() => sessions.c.KeepSessions(ids);
	}

	sealed class SessionEnd
	{
		public DeviceSession s = null!;
		public DevicesPage sessions = null!;

		internal async void End()
		{
			await sessions.window.SignOutDevicesAsync(sessions.page, s);
		}
	}

	sealed class RemoteLogoutCall
	{
		public QuatezoClient c = null!;
		public string text = null!;

		internal string Logout() => c.RemoteLogout(text);
	}

	sealed class LinkAcceptance
	{
		public QuatezoClient c = null!;
		public string text = null!;

		// The link may not have reached the server yet, so it is tried for a few seconds
		internal async Task<bool> Accept()
		{
			// 25 tries with 200 ms between them gives up after about five seconds and returns
			// false.
			for (var i = 0; i < 25; i++)
			{
				if (c.AcceptLink(text))
					return true;
				await Task.Delay(200);
			}
			return false;
		}
	}

	sealed class MicrophoneTest
	{
		public DiagnosticTest test = null!;
		public ToggleButton raw = null!;
		public ToggleButton opus = null!;
		public TextBlock info = null!;
		public MainWindow window = null!;
		public Button @record = null!;
		public Button play = null!;
		public TextBlock time = null!;
		public List<Border> bars = null!;
		public TextBlock error = null!;
		public bool starting;

		internal void UseOpus(bool useOpus)
		{
			// Both toggles are set here, so checking one unchecks the other and they act as a
			// pair.
			test.Opus = useOpus;
			raw.IsChecked = !useOpus;
			opus.IsChecked = useOpus;
			info.Text = window.strings.T(useOpus
				? "Full pipeline: mic → encode (Opus) → decode → speaker, same as a real call."
				: "Raw PCM — tests microphone only (no Opus encoding/decoding).");
		}

		internal void RawChecked(object sender, RoutedEventArgs args) => UseOpus(false);

		internal void OpusChecked(object sender, RoutedEventArgs args) => UseOpus(true);

		internal Border Bar(int _) => new Border
		{
			Width = 3,
			Height = 2,
			CornerRadius = new CornerRadius(1.5),
			Background = window.SendButton.Background,
			VerticalAlignment = VerticalAlignment.Center
		};

		internal void Refresh()
		{
			// Recorded, Levels and PlayedAt are changed by the audio callbacks under the same
			// lock.
			lock (test.Gate)
			{
				var playing = test.Input != null;
				@record.Content = Labelled(test.Recording ? "\uE71A" : "\uE7C8", window.strings.T(test.Recording ? "Stop" : "Record"));
				play.Content = Labelled(playing ? "\uE71A" : "\uE768", window.strings.T(playing ? "Stop" : "Play"));
				// Recording is blocked during playback and while a start is awaited; Play is
				// enabled only when there is a recording to play or a playback to stop.
				@record.IsEnabled = !starting && !playing;
				play.IsEnabled = !starting && !test.Recording && (playing || test.Recorded.Count > 0);

				// Sample counts are turned into seconds at 48000 per second, e.g. 3,624,000
				// recorded samples is 75.5 s and shows as "1:15".
				var seconds = test.Recording ? test.Recorded.Count / 48000d
					: playing ? test.PlayedAt / 48000d
					: test.Recorded.Count / 48000d;
				time.Text = $"{(int)seconds / 60}:{(int)seconds % 60:00}";

				for (var i = 0; i < bars.Count; i++)
				{
					// The bars show the newest levels, with the rightmost bar being the latest;
					// when fewer levels exist than bars, the leading indexes are negative and
					// those bars stay 2 high, while a level of 0.5 gives 2 + 17 = 19.
					var level = test.Levels.Count - bars.Count + i;
					bars[i].Height = 2f + 34f * (level >= 0 ? test.Levels[level] : 0f);
				}
			}
		}

		internal async void RecordClicked(object sender, RoutedEventArgs args)
		{
			error.Text = "";
			if (test.Recording)
			{
				window.StopDiagnostic(true);
				Refresh();
				return;
			}

			// The starting flag disables both buttons for the await, so a second click cannot
			// begin another recording.
			starting = true;
			Refresh();
			var failure = await window.StartDiagnosticRecording(test);
			starting = false;
			if (failure != null)
				error.Text = failure;
			Refresh();
		}

		internal async void PlayClicked(object sender, RoutedEventArgs args)
		{
			error.Text = "";
			if (test.Input != null)
			{
				window.StopDiagnostic(true);
				Refresh();
				return;
			}

			starting = true;
			Refresh();
			var failure = await window.StartDiagnosticPlayback(test);
			starting = false;
			if (failure != null)
				error.Text = failure;
			Refresh();
		}

		internal void Tick(DispatcherQueueTimer timer, object _)
		{
			if (window.diagnostic != test)
				return;

			// A recording stops by itself after 30 seconds
			lock (test.Gate)
			{
				if (test.Recording && test.Recorded.Count >= DiagnosticAudio.MaxSeconds * 48000)
					test.Recording = false;
			}

			// Once recording has ended, whether at the limit or otherwise, a graph still holding
			// an output node is stopped here on the timer's thread.
			if (!test.Recording && test.Graph != null && test.Output != null)
				window.StopDiagnostic(true);
			Refresh();
		}
	}

	sealed class RecordingTap
	{
		public DiagnosticTest test = null!;

		internal void Captured(AudioGraph graph, object _)
		{
			lock (test.Gate)
			{
				// Quanta that arrive after recording stopped or after the output node is gone are
				// dropped, and so are empty frames.
				if (!test.Recording || test.Output is not { } output)
					return;

				var frame = ReadFrame(output);
				if (frame.Length == 0)
					return;

				test.Recorded.AddRange(frame);
				test.Levels.Add(DiagnosticAudio.Level(frame));
			}
		}
	}

	sealed class PlaybackFeed
	{
		public DiagnosticTest test = null!;
		public MainWindow window = null!;

		internal void Fill(AudioFrameInputNode node, FrameInputNodeQuantumStartedEventArgs args)
		{
			lock (test.Gate)
			{
				// A quantum from a node that is no longer the test's input belongs to a stopped
				// playback and is ignored.
				if (test.Input != node)
					return;

				// Only what is left is copied, e.g. with 48000 samples, PlayedAt at 47520 and 960
				// required, 480 are sent and the next quantum finds 0.
				var count = Math.Min(args.RequiredSamples, test.Playing.Length - test.PlayedAt);
				if (count <= 0)
				{
					// The end of playback is posted to the window's dispatcher queue instead of
					// stopping inside the audio callback while the lock is held.
					window.DispatcherQueue.TryEnqueue(Finish);
					return;
				}

				var samples = new float[count];
				Array.Copy(test.Playing, test.PlayedAt, samples, 0, count);
				test.PlayedAt += count;
				test.Levels.Add(DiagnosticAudio.Level(samples));
				node.AddFrame(WriteFrame(samples));
			}
		}

		internal void Finish() => window.StopDiagnostic(true);
	}

	sealed class CameraTest
	{
		public MainWindow window = null!;
		public Button toggle = null!;
		public StackPanel hint = null!;
		public WriteableBitmap? bitmap;
		public Image image = null!;
		public int seen;
		public byte[] pixels = null!;
		public TextBlock status = null!;
		public TextBlock error = null!;
		public bool drawPending;

		internal void Refresh()
		{
			var on = window.diagnosticCamera != null;
			toggle.Content = Labelled(on ? "\uE71A" : "\uE714", window.strings.T(on ? "Stop Camera" : "Start Camera"));
			hint.Visibility = on && bitmap != null ? Visibility.Collapsed : Visibility.Visible;
			image.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
		}

		internal void Draw(CameraPreview preview)
		{
			// Take returns the frame size only when it has a picture for this preview, filling
			// pixels and updating seen.
			if (window.diagnosticCamera != preview || preview.Take(ref seen, ref pixels) is not { } size)
				return;

			// The bitmap is made again whenever the frame size changes, and Refresh then hides the
			// hint because a picture exists.
			if (bitmap == null || bitmap.PixelWidth != size.Item1 || bitmap.PixelHeight != size.Item2)
			{
				bitmap = new WriteableBitmap(size.Item1, size.Item2);
				image.Source = bitmap;
				Refresh();
			}

			WindowsRuntimeBufferExtensions.CopyTo(pixels, bitmap.PixelBuffer);
			bitmap.Invalidate();
		}

		internal void Stop()
		{
			window.StopDiagnosticCamera();
			bitmap = null;
			image.Source = null;
			status.Text = "";
			Refresh();
		}

		internal void Start()
		{
			error.Text = "";
			var preview = window.diagnosticCamera = new CameraPreview(AppSettings.CameraId);
			// seen starts at 0 for each new preview.
			seen = 0;

			// Frames arrive faster than they can be drawn, so only one draw waits at a time
			preview.PictureReady += () =>
			{
				if (drawPending)
					return;
				drawPending = true;
				window.ui.TryEnqueue(() =>
				{
					drawPending = false;
					Draw(preview);
				});
			};
			preview.Failed += () => window.ui.TryEnqueue(() =>
			{
				// Events from a preview that was stopped or replaced meanwhile are ignored.
				if (window.diagnosticCamera != preview)
					return;
				window.StopDiagnosticCamera();
				bitmap = null;
				image.Source = null;
				error.Text = window.strings.T("The camera is not available.");
				Refresh();
			});
			preview.Opened += (w, h, fellFrom) => window.ui.TryEnqueue(() =>
			{
				if (window.diagnosticCamera != preview)
					return;
				// fellFrom is the size that gave no frames, with any "x" shown as "×"; it is null
				// when the requested size worked.
				status.Text = fellFrom == null
					? $"{w}×{h}"
					: window.strings.T("The camera gives no frames at %1$@: %2$@ is used.", fellFrom.Replace("x", "×"), $"{w}×{h}");
			});

			preview.Start();
			Refresh();
		}

		internal void ToggleClicked(object sender, RoutedEventArgs args)
		{
			if (window.diagnosticCamera != null)
			{
				Stop();
				return;
			}
			Start();
		}

		internal void Restart()
		{
			if (window.diagnosticCamera == null)
				return;
			// Start reads AppSettings.CameraId again, so a running preview is rebuilt with the
			// current setting; a stopped one stays off.
			Stop();
			Start();
		}
	}

	// Measures the emoji a few at a time, so the window stays responsive; one the font does not draw comes out too narrow or too wide
	sealed class EmojiProbe
	{
		public int next;
		public IReadOnlyList<string> all = null!;
		public TextBlock probe = null!;
		public List<string> missing = null!;
		public MainWindow window = null!;

		internal void MeasureBatch()
		{
			// Each pass measures at most 50 emoji and then queues the next pass at low priority.
			var end = Math.Min(next + 50, all.Count);
			while (next < end)
			{
				probe.Text = all[next];
				probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				var width = probe.DesiredSize.Width;
				// At font size 20, a width outside the open range 14 to 32 counts as not drawn,
				// e.g. 10 or 40; the negated form also catches NaN.
				if (!(width > 14) || !(width < 32))
					missing.Add(all[next]);
				next++;
			}

			if (next < all.Count)
			{
				window.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, MeasureBatch);
				return;
			}

			window.emojiMissing = [.. missing];
			AppLog.Write($"emoji: {missing.Count} not drawn by {WindowsBuild}");
			try
			{
				// The cache holds only this build's entry; a failed write is ignored and the probe
				// simply runs again next time.
				File.WriteAllText(EmojiCachePath, JsonSerializer.Serialize(new Dictionary<string, string[]> { [WindowsBuild] = missing.ToArray() }));
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
			}
		}
	}

	/// <summary>The emoji picker: a search box over the grid, recent first; a pick is noted as recent and handed to onPick.</summary>
	UIElement EmojiPanel(Action<string> onPick)
	{
		// Starts the probe or loads the cached result before the grid is first filled.
		ProbeEmoji();
		var picker = new EmojiPicker
		{
			onPick = onPick,
			search = new TextBox { PlaceholderText = strings!.T("Search Emoji") },
			grid = new GridView { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None, FontSize = 20, Height = 240 },
			window = this,
		};
		picker.search.TextChanged += picker.SearchChanged;
		picker.grid.ItemClick += picker.Picked;
		picker.Filter();
		return new StackPanel { Spacing = 8, Width = 320, Children = { picker.search, picker.grid } };
	}

	/// <summary>The catalog, read again once the probe has found the emoji the font does not draw.</summary>
	EmojiCatalog Emoji => emojiCatalog is { } c && c.Missing == emojiMissing ? c : emojiCatalog = EmojiCatalog.Load(emojiMissing);

	/// <summary>
	/// Invariant culture keeps the build number, used as the cache key, free of locale formatting.
	/// </summary>
	static string WindowsBuild => Environment.OSVersion.Version.Build.ToString(System.Globalization.CultureInfo.InvariantCulture);

	static string EmojiCachePath => Path.Combine(AppLog.Folder, "emoji-missing.json");

	/// <summary>Finds out once which emoji the font does not draw: from the cache of this Windows build, else by measuring them.</summary>
	void ProbeEmoji()
	{
		// Nothing happens when the result is known or a probe is already running.
		if (emojiMissing != null || emojiProbing) return;
		try
		{
			// A missing or malformed file, a null result or an entry from another build all lead
			// to measuring.
			if (JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(EmojiCachePath))?.GetValueOrDefault(WindowsBuild) is { } cached)
			{
				emojiMissing = [.. cached];
				return;
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
		{
		}
		emojiProbing = true;
		// The catalog read here is the one loaded before emojiMissing is known.
		var probe = new EmojiProbe { all = Emoji.All, probe = new TextBlock { FontSize = 20 }, missing = [], window = this };
		DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, probe.MeasureBatch);
	}

	sealed class EmojiPicker
	{
		public Action<string> onPick = null!;
		public TextBox search = null!;
		public GridView grid = null!;
		public MainWindow window = null!;

		internal void Picked(object sender, ItemClickEventArgs args)
		{
			if (args.ClickedItem is not string emoji)
				return;
			// NoteUsed returns the updated recent list, which is stored back before the pick is
			// handed on.
			AppSettings.RecentEmoji = EmojiCatalog.NoteUsed(AppSettings.RecentEmoji, emoji);
			onPick(emoji);
		}

		// Recently used first while nothing is typed, otherwise what matches the search
		internal void Filter()
		{
			var text = search.Text.Trim();
			// Recent emoji come first and are left out of the rest of the catalog, so none shows
			// twice.
			IReadOnlyList<string> shown = text.Length <= 0
				? AppSettings.RecentEmoji.Concat(window.Emoji.All.Where(emoji => !AppSettings.RecentEmoji.Contains(emoji))).ToList()
				: window.Emoji.Matching(text);
			grid.ItemsSource = shown;
		}

		internal void SearchChanged(object sender, TextChangedEventArgs args) => Filter();
	}

	sealed partial class GroupCard
	{
		public StackPanel cardPanel = null!;
		public GroupInfo card = null!;
		public ContentDialog dialog = null!;
		public bool busy;
		public TextBox linkBox = null!;
		public TextBlock note = null!;
		public MainWindow window = null!;
		public ChatSession s = null!;
		public Room opened = null!;
		public TextBlock error = null!;
		public string initialLink = null!;
	}
}
