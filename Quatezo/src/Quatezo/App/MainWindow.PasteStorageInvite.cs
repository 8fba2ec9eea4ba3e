/*
 * Collects file paths from a paste or drop, builds the storage card's rows from the session's
 * media usage, shows a group's invitation link with copy and replace actions, and checks whether a
 * file is a playable animated GIF. The storage card and the invite dialog each read the window's
 * session once, keep that copy, and return early when there is none. After the link is replaced
 * successfully, the invite dialog calls itself again with the new link, so the user sees it
 * straight away.
 */
namespace Quatezo.App;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Quatezo.Core;

public sealed partial class MainWindow : Window
{
	private PostDraft? postDraft;

	/// <summary>
	/// The files a paste or drop carries: its stored items, or else its bitmap written out as a
	/// temporary PNG.
	/// </summary>
	private static async Task<IReadOnlyList<string>> PastedFiles(DataPackageView content)
	{
		List<string> paths = new();
		try
		{
			// Stored items are tried first.
			if (content.Contains(StandardDataFormats.StorageItems))
			{
				foreach (IStorageItem item in await content.GetStorageItemsAsync())
				{
					// Folders, and files without a local path, are skipped.
					if (item is StorageFile file && !string.IsNullOrEmpty(file.Path))
						paths.Add(file.Path);
				}
			}
			// The bitmap is read only when no stored file was found, so a paste that offers both
			// gives just the files.
			if (paths.Count == 0 && content.Contains(StandardDataFormats.Bitmap))
			{
				RandomAccessStreamReference bitmap = await content.GetBitmapAsync();
				using IRandomAccessStreamWithContentType stream = await bitmap.OpenReadAsync();
				// Each pasted bitmap gets its own temp file name from a fresh GUID, so repeated
				// pastes don't overwrite one another.
				string path = Path.Combine(Path.GetTempPath(), "quatezo-" + Guid.NewGuid().ToString("N") + ".png");
				// The output stream is closed before the path is returned, so whoever opens the
				// file sees all of it.
				using (FileStream output = File.Create(path))
					await stream.AsStreamForRead().CopyToAsync(output);
				paths.Add(path);
			}
		}
		catch (Exception e)
		{
			// Failures are logged and swallowed, and any paths gathered before the failure are
			// still returned, so the list may be empty or partial.
			AppLog.Write("paste or drop: " + e.Message);
		}
		return paths;
	}

	/// <summary>Fills the storage card: one row per kind of media, then files, then all media at once.</summary>
	private async Task FillStorageUsage(Border rows)
	{
		ChatSession? s = session;
		if (s == null) return;

		(Dictionary<string, long> bytes, long files) = await Task.Run(s.Usage);
		(string, string, string)[] kinds =
		{
			("photo", strings.T("Photos"), "\uEB9F"), ("video", strings.T("Videos"), "\uE714"),
			("voice", strings.T("Voice Messages"), "\uE720"), ("video_note", strings.T("Video Messages"), "\uE8AA"),
			("gif", strings.T("GIFs"), "\uF4A9"), ("sticker", strings.T("Stickers"), "\uE76E"),
		};
		// The rows are in this order: the six media kinds, then files, then the row that clears
		// all media.
		List<UIElement> entries = new();
		foreach ((string type, string title, string icon) in kinds)
		{
			// A kind that is absent from the usage map counts as zero bytes.
			entries.Add(StorageRow(title, icon, bytes.GetValueOrDefault(type), "dataStorage.clear." + type,
				ClearTitle(type), () => s.ClearMedia(type), rows));
		}
		entries.Add(StorageRow(strings.T("Files"), "\uE8A5", files, "dataStorage.clear.files",
			strings.T("Clear files from this phone?"), s.ClearFiles, rows));
		// This total sums every value in the map, including kinds not listed above, and leaves out
		// the files count.
		entries.Add(StorageRow(strings.T("Clear All Media"), null, bytes.Values.Sum(), "dataStorage.clear.all",
			ClearTitle(null), () => s.ClearMedia(null), rows));
		rows.Child = Group(entries);
	}

	/// <summary>Shows a group's invitation link; where allowed, the link can be replaced by a fresh one.</summary>
	private async Task InviteDialog(Room room, GroupLink link, bool mayReplace)
	{
		ChatSession? session = this.session;
		if (session == null) return;

		TextBox url = new()
		{
			Text = link.Url,
			IsReadOnly = true,
			FontFamily = new FontFamily("Cascadia Mono, Consolas"),
			TextWrapping = TextWrapping.Wrap,
		};
		AutomationProperties.SetAutomationId(url, "groupInvite.link");
		StackPanel body = new() { Spacing = 10, Width = 440 };
		body.Children.Add(url);
		body.Children.Add(new TextBlock
		{
			FontSize = 12,
			Opacity = 0.6,
			TextWrapping = TextWrapping.Wrap,
			Text = strings.T(link.Key != null
				? "Anyone with this link can read the group's name and join. Replace the link if it leaks."
				: "Anyone with this link can join."),
		});

		ContentDialog dialog = new()
		{
			XamlRoot = Root.XamlRoot,
			RequestedTheme = Root.ActualTheme,
			Title = strings.T("Invitation Link"),
			Content = body,
			PrimaryButtonText = strings.T("Copy Link"),
			SecondaryButtonText = mayReplace ? strings.T("Replace Link") : "",
			CloseButtonText = strings.T("Close"),
		};
		// Only the current link's URL is copied here; clicking the button also closes the dialog.
		dialog.PrimaryButtonClick += (_, _) =>
		{
			DataPackage package = new();
			package.SetText(link.Url);
			Clipboard.SetContent(package);
		};
		bool replace = false;
		// The click only sets a flag. The confirmation is shown after the first dialog has closed,
		// because WinUI allows only one ContentDialog open at a time.
		dialog.SecondaryButtonClick += (_, _) => replace = true;
		await dialog.ShowAsync();
		if (!replace) return;

		ContentDialog confirm = new()
		{
			XamlRoot = Root.XamlRoot,
			RequestedTheme = Root.ActualTheme,
			Title = strings.T("Replace Link"),
			Content = strings.T("Nobody will be able to join with the current link any more."),
			PrimaryButtonText = strings.T("Replace"),
			CloseButtonText = strings.T("Cancel"),
		};
		if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

		(GroupLink? fresh, string error) = await session.Groups.InviteLink(room.Id, true);
		// A null link means the request failed, and the error string goes through GroupError for
		// display.
		if (fresh == null)
		{
			ContentDialog failed = new()
			{
				XamlRoot = Root.XamlRoot,
				RequestedTheme = Root.ActualTheme,
				Content = GroupError(error),
				CloseButtonText = strings.T("OK"),
			};
			await failed.ShowAsync();
			return;
		}
		// The dialog reopens with the fresh link and the same replace permission.
		await InviteDialog(room, fresh, mayReplace);
	}

	/// <summary>Whether a file is a GIF of more than one frame, and small enough to be played.</summary>
	private static async Task<bool> IsAnimatedGif(string source)
	{
		try
		{
			long length = new FileInfo(source).Length;
			// Empty files and files over AnimatedMaxBytes are rejected without being opened or
			// decoded.
			if (length <= 0 || length > AnimatedMaxBytes) return false;
			using IRandomAccessStream stream = File.OpenRead(source).AsRandomAccessStream();
			BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
			// Both conditions must hold: a single-frame GIF, or a multi-frame file in another
			// format, returns false. Any exception also gives false.
			return decoder.DecoderInformation.CodecId == BitmapDecoder.GifDecoderId && decoder.FrameCount > 1;
		}
		catch (Exception) { return false; }
	}
}
