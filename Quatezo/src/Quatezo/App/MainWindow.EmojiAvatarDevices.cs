/*
 * Builds several main-window dialogs and pages: an emoji avatar picker, encoding square pixel
 * buffers into image bytes, the Devices settings page with its remote sign-out flow, a
 * call-encryption notice, and reading file paths from pasted or dropped content. DevicesSettings
 * returns the page at once and LoadDevices fills it later by reading the client's session list on
 * a worker thread. Its rows trigger the sign-out handlers, and SignOutDevicesAsync sends one
 * RemoteLogout request. DevicesMessage turns the reply into a message and a reload flag, and the
 * reload flag makes LoadDevices rebuild the same page. The shared state is the client and strings
 * fields.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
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
        // The emoji may start as null, so Done stays disabled until one is tapped.
        var emoji = current().AvatarEmoji;
        // Without a saved colour the first palette entry is used, so the preview always has a
        // background colour.
        var color = current().AvatarColor ?? ProfileDraft.Palette[0];
        var preview = new Border { HorizontalAlignment = HorizontalAlignment.Center };
        var stack = new StackPanel { Spacing = TileGap };
        // The dialog exists before Render first runs because Render toggles its primary button.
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
            // A palette entry that Hex cannot read falls back to the default colour through
            // GetValueOrDefault.
            var swatch = new Button { Width = 30, Height = 30, MinWidth = 0, Padding = new Thickness(0), CornerRadius = new CornerRadius(15), Background = new SolidColorBrush(Hex(hex).GetValueOrDefault()), BorderThickness = new Thickness(0) };
            // The hex string becomes the automation name, which is the only text label a swatch
            // has.
            AutomationProperties.SetName(swatch, hex);
            // Each closure writes to the shared local color, so the last swatch tapped wins when
            // Done is pressed.
            swatch.Click += (_, _) => { color = hex; Render(); };
            swatches.Children.Add(swatch);
        }
        stack.Children.Add(swatches);
        // The emoji grid reports a pick through this callback, which also re-renders the preview.
        stack.Children.Add(EmojiPanel(e => { emoji = e; Render(); }));
        void Render()
        {
            // The preview is built from a fresh draft holding only colour and emoji, so a current
            // photo is not shown in it.
            preview.Child = OwnAvatar(new ProfileDraft { AvatarColor = color, AvatarEmoji = emoji }, 96);
            dialog.IsPrimaryButtonEnabled = emoji is not null;
        }
        // The first render fills the preview and button state before the dialog opens.
        Render();
        // Cancel changes nothing; on Done the profile is rebuilt from current() with Avatar set to
        // null, so the emoji replaces any photo.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || emoji is null)
            return;
        set(current() with { Avatar = null, AvatarEmoji = emoji, AvatarColor = color });
    }

    /// <summary>Encodes bgra pixels (side × side) with the given codec; a quality sets the
    /// encoder's image quality and leaves the alpha channel out.</summary>
    static async Task<byte[]> EncodeAsync(Guid codec, int side, byte[] bgra, double? quality = null)
    {
        using var stream = new InMemoryRandomAccessStream();
        // Quality is passed as a Single ImageQuality property, for example 0.85, and only when one
        // is given.
        var encoder = quality is { } q
            ? await BitmapEncoder.CreateAsync(codec, stream,
                new BitmapPropertySet { ["ImageQuality"] = new(q, Windows.Foundation.PropertyType.Single) })
            : await BitmapEncoder.CreateAsync(codec, stream);
        // bgra must hold side × side × 4 bytes, for example 262144 for side 256; alpha is ignored
        // when a quality is given and premultiplied otherwise.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, quality is null ? BitmapAlphaMode.Premultiplied : BitmapAlphaMode.Ignore,
            (uint)side, (uint)side, 96, 96, bgra);
        await encoder.FlushAsync();
        // The buffer is sized from the stream after FlushAsync, when the encoded length is known.
        var result = new byte[stream.Size];
        // The encoder leaves the position at the end; without rewinding, the reader would load
        // nothing.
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
        // The client is copied once so the worker-thread call below uses this same instance.
        var api = client;
        if (api is null)
            return;
        // A null session means every other device; an empty label shows as Unknown device.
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
        // None covers both Cancel and dismissing the dialog.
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
        // The second step repeats the first dialog's title so the user sees which device is meant.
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
        var how = await confirm.ShowAsync();
        if (how == ContentDialogResult.None)
            return;
        var byEmail = how == ContentDialogResult.Secondary;
        // For example, erasing one device with the phrase sends
        // {"wipe":true,"confirm":"codeword","session_id":…,"codeword":…}.
        var body = new JsonObject { ["wipe"] = wipe, ["confirm"] = byEmail ? "email" : "codeword" };
        if (session is not null)
            body["session_id"] = session.Id;
        else
            body["all_others"] = true;
        // The phrase is sent only for direct confirmation and is normalized first.
        if (!byEmail)
            body["codeword"] = AccountFlows.Normalized(codeword.Password);
        var text = body.ToJsonString();
        // RemoteLogout runs off the UI thread; a null reply becomes "", which DevicesMessage
        // reports as the server not being reached.
        var reply = await Task.Run(() =>
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(api.RemoteLogout(text) ?? "");
            return bytes.Length == 0 ? "" : System.Text.Encoding.UTF8.GetString(bytes);
        });
        // A null message means there is nothing to tell, such as a sign-out that ended at least
        // one session.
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
        // The list is reloaded only after the message dialog is closed.
        if (reload)
            await LoadDevices(page);
    }

    /// <summary>The Devices settings page; LoadDevices fills it once the client's list is read.</summary>
    StackPanel DevicesSettings()
    {
        var page = SettingsPage(strings!.T("Devices"));
        // Loading is not awaited, so the page first shows only its title.
        _ = LoadDevices(page);
        return page;
    }

    /// <summary>
    /// (Re)fills the devices page under its title: this device, the others each with its sign-out,
    /// signing out all others, and linking another device.
    /// </summary>
    async Task LoadDevices(StackPanel page)
    {
        // Without a client the page is left as it is.
        if (client is not { } c) return;
        // Any earlier rows are removed below the title, which is child 0, so a reload does not
        // duplicate rows.
        var devices = DeviceSession.Parse(await Task.Run(c.Sessions));
        while (page.Children.Count > 1) page.Children.RemoveAt(1);
        // An unreadable list leaves only the title and this notice.
        if (devices is null)
        {
            page.Children.Add(Footnote(strings!.T("The device list could not be read. Try again.")));
            return;
        }
        // Before the rows are built, the ids of the current sessions are sent to KeptSessions.Keep
        // on a worker thread as a JSON array such as ["id1"].
        var sessions = new DevicesPage { window = this, page = page, c = c };
        // A sweeping sign-out spares the sessions named here: this device's own.
        await Task.Run(new KeptSessions { ids = new JsonArray([.. devices.Where(d => d.Current).Select(d => JsonValue.Create(d.Id))]).ToJsonString(), sessions = sessions }.Keep);
        string Title(DeviceSession d) => d.Label.Length > 0 ? d.Label : strings!.T("Unknown device");
        page.Children.Add(Heading(strings!.T("This Device")));
        page.Children.Add(Group(devices.Where(d => d.Current).Select(d => Row(Title(d)))));
        // The Other Devices section and the sign-out-all row appear only when at least one other
        // session exists.
        var others = devices.Where(d => !d.Current).ToList();
        if (others.Count > 0)
        {
            page.Children.Add(Heading(strings.T("Other Devices")));
            // Each row gets its own SessionEnd holding that session, so its handler signs out just
            // that device.
            page.Children.Add(Group(others.Select(d => Row(Title(d), onActivate: new SessionEnd { s = d, sessions = sessions }.End))));
            page.Children.Add(Group(Row(strings.T("Sign Out on All Other Devices"), onActivate: sessions.EndAllSessions, backing: NotSentBrush, accessibleName: "devices.endAll")));
        }
        // Linking another device is offered even when no other devices are listed.
        page.Children.Add(Group(Row(strings.T("Link Another Device"), onActivate: sessions.LinkAnotherDevice, backing: SendButton.Background, accessibleName: "devices.link")));
    }

    /// <summary>
    /// What to tell about RemoteLogout's answer ("" when the server was not reached), and whether
    /// the device list has changed.
    /// </summary>
    string? DevicesMessage(string reply, out bool reload)
    {
        // Replies that change nothing keep the flag false.
        reload = false;
        if (reply.Length == 0) return strings!.T("The server could not be reached. Try again.");
        using var doc = JsonDocument.Parse(reply);
        var answer = doc.RootElement;
        // An error field takes precedence over status; a reply with neither falls to the default
        // message.
        switch (answer.Str("error") ?? answer.Str("status"))
        {
            case "signed_out":
                reload = true;
                // A count of 0 yields a message; any other count, or no count, returns null and no
                // dialog is shown.
                return answer.TryGetProperty("count", out var n) && n.TryGetInt64(out var count) && count == 0 ? strings!.T("No other device was signed in.") : null;
            case "confirmation_sent":
                return strings!.T("A confirmation link was sent to your email. The devices are signed out once you open it.");
            case "session_not_found":
                // The list is stale, so it is reloaded as well.
                reload = true;
                return strings!.T("This device is no longer signed in.");
            case "codeword_wrong":
                return strings!.T("The recovery phrase is not correct.");
            case "email_missing":
                return strings!.T("Your account has no email address to send a confirmation to.");
            default:
                return strings!.T("Something went wrong — try again");
        }
    }

    /// <summary>Tells whether the call with the peer is end-to-end encrypted.</summary>
    async Task CallSecurityAsync(XamlRoot root, string security, string peer)
    {
        // The dialog always uses the dark theme and the caller's XamlRoot rather than the main
        // window's.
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
        // ShowAsync throws while another dialog is open in the same root, and that failure is
        // ignored here.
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
        // Content without storage items gives an empty list, not null.
        if (!content.Contains(StandardDataFormats.StorageItems))
            return paths;
        var items = await content.GetStorageItemsAsync();
        foreach (var item in items)
            if (item is StorageFile file)
                paths.Add(file.Path);
        return paths;
    }
}
