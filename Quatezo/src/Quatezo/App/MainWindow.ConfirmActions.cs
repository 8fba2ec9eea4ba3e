/*
 * Shows the main window's confirmation dialogs before deleting chat messages, opening a link or
 * logging out, and copies an attachment or a message's text to the clipboard. Each dialog is
 * attached to the window's Root XamlRoot, uses its current theme, and takes its texts from
 * strings.T. Deletion reads the session, asks once, ends selection mode and then runs the chosen
 * delete on the thread pool. Link confirmation cleans the address with LinkAddress and adds a
 * warning when the link's text names another host. Copy errors are logged, not thrown.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Quatezo.Core;
using WinRT.Interop;
using WinUI = Microsoft.UI.Xaml;
using WUXControls = Microsoft.UI.Xaml.Controls;

namespace Quatezo.App;

public sealed partial class MainWindow
{
	/// <summary>Deletes the selected messages of a chat after one confirmation — on this device only, or on every device of both sides.</summary>
	private async Task DeleteSelectedAsync(IReadOnlyList<ChatMessage> messages, string peer)
	{
		// The session is read once into a local, so the background delete below uses this instance
		// even if the field changes while the dialog is awaited.
		var s = this.session;
		if (s is null)
		{
			return;
		}
		var dialog = new ContentDialog
		{
			XamlRoot = this.Root.XamlRoot,
			RequestedTheme = this.Root.ActualTheme,
			Title = this.strings.T("Delete"),
			Content = this.strings.T("\"Delete for Everyone\" removes the message from every device on both sides and cannot be undone."),
			PrimaryButtonText = this.strings.T("Delete for Me"),
			SecondaryButtonText = this.strings.T("Delete for Everyone"),
			CloseButtonText = this.strings.T("Cancel"),
		};
		var result = await dialog.ShowAsync();
		// None comes from Cancel or from dismissing the dialog, and then nothing is deleted.
		if (result == ContentDialogResult.None)
		{
			return;
		}
		// Secondary is "Delete for Everyone"; Primary falls through to the local-only branch.
		var everyone = result == ContentDialogResult.Secondary;
		// Selection mode ends on the UI thread before the delete is handed off.
		this.EndSelecting();
		_ = Task.Run(() =>
		{
			if (everyone)
			{
				// The returned task is discarded, so this lambda does not wait for the delete to
				// finish.
				_ = s.DeleteMessagesAsync(peer, messages.Select(m => m.Id).ToArray(), true);
			}
			else
			{
				s.DeleteMessagesLocally(peer, messages.Select(m => m.Id).ToArray());
			}
		});
	}
	/// <summary>Asks before opening; the message shows the plain address however a link dresses it up.</summary>
	private async Task<bool> ConfirmOpenAsync(string address, string shown)
	{
		var cleaned = LinkAddress.Clean(address);
		var content = new StackPanel { Spacing = TileGap, MaxWidth = 440 };
		content.Children.Add(new TextBlock
		{
			Text = cleaned,
			FontFamily = new FontFamily("Cascadia Mono, Consolas"),
			FontSize = 13,
			TextWrapping = TextWrapping.Wrap,
			IsTextSelectionEnabled = true,
		});
		// When OtherHost returns a non-null value, that value fills the %@ placeholder in the
		// warning. When it returns null, only the cleaned address is shown.
		if (LinkAddress.OtherHost(shown, cleaned) is { } redirect)
		{
			var orange = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 149, 0));
			var warning = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
			warning.Children.Add(new FontIcon { Glyph = "\uE7BA", FontSize = 14, Foreground = orange, VerticalAlignment = VerticalAlignment.Top });
			warning.Children.Add(new TextBlock
			{
				Text = this.strings.T("The link's text shows %@, but it leads elsewhere", redirect),
				Foreground = orange,
				TextWrapping = TextWrapping.Wrap,
				FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
				MaxWidth = 410,
			});
			content.Children.Add(warning);
		}
		var dialog = new ContentDialog
		{
			XamlRoot = this.Root.XamlRoot,
			RequestedTheme = this.Root.ActualTheme,
			Title = this.strings.T("Open this link?"),
			Content = content,
			PrimaryButtonText = this.strings.T("Open"),
			CloseButtonText = this.strings.T("Cancel"),
			DefaultButton = ContentDialogButton.Primary,
		};
		// Only Open yields true; Cancel or dismissing the dialog yields false.
		return await dialog.ShowAsync() == ContentDialogResult.Primary;
	}
	/// <summary>Asks before logging out and wiping this device's data; with keys in place it also warns what that means for the encrypted messages.</summary>
	private async Task ConfirmLogoutAsync()
	{
		var text = this.strings.T("Chats, contacts, and downloaded files will be permanently deleted from this device..");
		// With no client the extra paragraph is skipped, and it is added only when KeysState is
		// exactly "ready".
		if (this.client?.KeysState == "ready")
		{
			text = text + "\n\n" + this.strings.T("If this is the only device where Quatezo works, the encrypted messages kept for you can no longer be read after you sign in again, and the people you talk to are told that your encryption keys changed.");
		}
		var dialog = new ContentDialog
		{
			XamlRoot = this.Root.XamlRoot,
			RequestedTheme = this.Root.ActualTheme,
			Title = this.strings.T("Log out and delete all local data?"),
			Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
			PrimaryButtonText = this.strings.T("Logout"),
			CloseButtonText = this.strings.T("Cancel"),
		};
		// Local data is wiped only after Logout is chosen.
		if (await dialog.ShowAsync() == ContentDialogResult.Primary)
		{
			await this.LogoutAndWipe();
		}
	}
	/// <summary>Copies an attachment's file to the clipboard, a picture also as a bitmap; without a file, the message's text is copied.</summary>
	private static async Task CopyAttachmentAsync(string? file, ChatMessage m)
	{
		try
		{
			var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
			// With no file path, the message Body is copied as plain text instead.
			if (file is null)
			{
				package.SetText(m.Body);
			}
			else
			{
				var storageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(file);
				package.SetStorageItems(new[] { storageFile });
				// A picture is offered both as a file and as a bitmap, so paste targets that
				// accept either format can use it.
				if (IsPicture(file))
				{
					package.SetBitmap(Windows.Storage.Streams.RandomAccessStreamReference.CreateFromFile(storageFile));
				}
			}
			Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
			// Flush keeps the package on the clipboard after the app closes.
			Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
		}
		catch (Exception error)
		{
			// Any failure, such as a path that cannot be opened, is logged with a "copy:" prefix
			// and swallowed, so the caller sees no error.
			AppLog.Write("copy: " + error.Message);
		}
	}
}
