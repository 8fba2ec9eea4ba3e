using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Quatezo.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.DragDrop;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.ViewManagement;
using MediaFrameReader = Windows.Media.Capture.Frames.MediaFrameReader;

namespace Quatezo.App;

public sealed partial class MainWindow : Window
{
    /// <summary>The emoji avatar dialog: a preview, a row of palette colours and the emoji
    /// grid. Done keeps the chosen emoji and colour and drops any photo.</summary>
    async Task ProfilePhotoDialog(Func<ProfileDraft> current, Action<ProfileDraft> set)
    {
        var emoji = current().AvatarEmoji;
        // With no saved colour the first palette colour is used, so the preview always has a
        // background.
        var color = current().AvatarColor ?? ProfileDraft.Palette[0];
        var preview = new Border { HorizontalAlignment = HorizontalAlignment.Center };
        var stack = new StackPanel { Spacing = TileGap };
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Content = stack,
            PrimaryButtonText = strings.T("Done"),
            CloseButtonText = strings.T("Cancel"),
            IsPrimaryButtonEnabled = emoji is not null
        };
        // Preview first, then the palette, then the emoji grid (tapping one sets it).
        stack.Children.Add(preview);
        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var hex in ProfileDraft.Palette)
        {
            // A hex value that fails to parse falls back to the default colour, and the swatch
            // still works.
            var swatch = new Button { Width = 30, Height = 30, MinWidth = 0, Padding = new Thickness(0), CornerRadius = new CornerRadius(15), Background = new SolidColorBrush(Hex(hex).GetValueOrDefault()), BorderThickness = new Thickness(0) };
            AutomationProperties.SetName(swatch, hex);
            swatch.Click += (_, _) => { color = hex; Render(); };
            swatches.Children.Add(swatch);
        }
        stack.Children.Add(swatches);
        stack.Children.Add(EmojiPanel(e => { emoji = e; Render(); }));
        void Render()
        {
            preview.Child = Avatars.EmojiImage(color, emoji, 96);
            // Done stays disabled until an emoji has been chosen. Render keeps it in step with
            // every change.
            dialog.IsPrimaryButtonEnabled = emoji is not null;
        }
        Render();
        // The null check repeats the button rule, so the result never carries a null emoji.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || emoji is null)
            return;
        set(current() with { Avatar = null, AvatarEmoji = emoji, AvatarColor = color });
    }

    /// <summary>Encodes bgra pixels (side × side) with the given codec; a quality sets the
    /// encoder's image quality and leaves the alpha channel out.</summary>
    static async Task<byte[]> EncodeAsync(Guid codec, int side, byte[] bgra, double? quality = null)
    {
        using var stream = new InMemoryRandomAccessStream();
        // The quality goes in as a Single-typed "ImageQuality" property, as the encoder expects.
        // With no quality the codec's defaults apply.
        var encoder = quality is { } q
            ? await BitmapEncoder.CreateAsync(codec, stream,
                new Windows.Graphics.Imaging.BitmapPropertySet { ["ImageQuality"] = new(q, Windows.Foundation.PropertyType.Single) })
            : await BitmapEncoder.CreateAsync(codec, stream);
        // Without a quality the pixels are given as premultiplied alpha, so transparency survives.
        // With a quality the alpha channel is ignored and the image comes out opaque.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, quality is null ? BitmapAlphaMode.Premultiplied : BitmapAlphaMode.Ignore,
            (uint)side, (uint)side, 96, 96, bgra);
        await encoder.FlushAsync();
        // Size is read only after FlushAsync, so it covers the whole encoded image. The buffer has
        // exactly that length, and ReadBytes fills all of it.
        var result = new byte[stream.Size];
        // The encoder leaves the stream positioned at its end. It has to be rewound before the
        // reader can load anything.
        stream.Seek(0);
        using var reader = new DataReader(stream);
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(result);
        return result;
    }

    /// <summary>Sign out of the other devices of the account (one of them, or all),
    /// optionally erasing them as well. Either way it is confirmed, by the recovery phrase
    /// right away or through a link sent by email.</summary>
    async Task SignOutDevicesAsync(StackPanel page, DeviceSession? session)
    {
        var api = client;
        if (api is null)
            return;
        var choice = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = session is null ? strings.T("Sign Out on All Other Devices")
                : session.Label.Length > 0 ? session.Label : strings.T("Unknown device"),
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = strings.T("Signing out makes the device ask to sign in again and keeps its"
                    + " chats. Erasing also removes the chats and files stored on it.")
            },
            PrimaryButtonText = strings.T("Sign Out"),
            SecondaryButtonText = strings.T("Sign Out and Erase"),
            CloseButtonText = strings.T("Cancel")
        };
        var answer = await choice.ShowAsync();
        // Cancel ends the flow. The secondary button is "Sign Out and Erase", which sets wipe.
        if (answer == ContentDialogResult.None)
            return;
        var wipe = answer == ContentDialogResult.Secondary;
        var codeword = new PasswordBox { PlaceholderText = strings.T("Recovery phrase") };
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = strings.T("Enter your recovery phrase, or get a confirmation link by email.")
        });
        content.Children.Add(codeword);
        var confirm = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = choice.Title,
            Content = content,
            PrimaryButtonText = strings.T("Sign Out"),
            SecondaryButtonText = strings.T("Confirm by Email"),
            CloseButtonText = strings.T("Cancel")
        };
        // Closing the dialog or pressing Cancel stops here, so nothing is sent. The secondary
        // button chooses email confirmation and the primary button uses the phrase.
        var how = await confirm.ShowAsync();
        if (how == ContentDialogResult.None)
            return;
        var byEmail = how == ContentDialogResult.Secondary;
        // The request always states the wipe flag and the confirmation method. The target is
        // either one session id or all_others, never both.
        var body = new JsonObject { ["wipe"] = wipe, ["confirm"] = byEmail ? "email" : "codeword" };
        if (session is not null)
            body["session_id"] = session.Id;
        else
            body["all_others"] = true;
        // The recovery phrase is sent only when it is the chosen confirmation, and it is
        // normalized first. Email confirmation sends no phrase even if one was typed.
        if (!byEmail)
            body["codeword"] = AccountFlows.Normalized(codeword.Password);
        var text = body.ToJsonString();
        // CallRaw runs off the UI thread so the window stays responsive. An empty reply becomes ""
        // rather than a decoded empty buffer.
        var reply = await Task.Run(() =>
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(api.RemoteLogout(text) ?? "");
            return bytes.Length == 0 ? "" : System.Text.Encoding.UTF8.GetString(bytes);
        });
        // DevicesMessage decides both what to tell the user and whether the device list should be
        // reloaded. The two are independent, so either can happen without the other.
        var message = DevicesMessage(reply, out var reload);
        if (message is not null)
        {
            var done = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                RequestedTheme = Root.ActualTheme,
                Content = message,
                CloseButtonText = strings.T("OK")
            };
            await done.ShowAsync();
        }
        if (reload)
            await LoadDevices(page);
    }

    /// <summary>Tells whether the call with the peer is end-to-end encrypted.</summary>
    async Task CallSecurityAsync(XamlRoot root, string security, string peer)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = strings.T("Encryption"),
            CloseButtonText = strings.T("OK"),
            RequestedTheme = ElementTheme.Dark,
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = security switch
                {
                    "encrypted" => strings.T("This call is end-to-end encrypted: only you and %@ hear and see it.", peer),
                    "pending" => strings.T("The call is being encrypted: waiting for the key of %@.", peer),
                    _ => strings.T("This call is not end-to-end encrypted: %@ does not use encryption yet.", peer)
                }
            }
        };
        // A failure to show the dialog is swallowed on purpose. This explanation is informational,
        // and failing to show it must not disturb the call.
        try
        {
            await dialog.ShowAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Paths of the files in pasted or dropped content for the composer.</summary>
    static async Task<IReadOnlyList<string>?> PackagePathsAsync(DataPackageView content)
    {
        var paths = new List<string>();
        // Content without storage items yields an empty list rather than null.
        if (!content.Contains(StandardDataFormats.StorageItems))
            return paths;
        var items = await content.GetStorageItemsAsync();
        foreach (var item in items)
            if (item is StorageFile file)
                paths.Add(file.Path);
        return paths;
    }
}
