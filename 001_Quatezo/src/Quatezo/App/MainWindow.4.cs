using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Quatezo.Core;
using Windows.Graphics.Imaging;
using Windows.Media.Editing;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Quatezo.App;

public sealed partial class MainWindow : Window
{
    /// Reads a video's size and length and renders a small preview frame for it.
    private static async Task<MediaPayload> VideoPayload(string path, double seconds, string id, string type)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
        VideoProperties properties = await file.Properties.GetVideoPropertiesAsync();
        int width = (int)properties.Width;
        int height = (int)properties.Height;
        // Rotated videos report their stored size, so width and height are swapped to give the
        // size as displayed.
        if (properties.Orientation == VideoOrientation.Rotate90 || properties.Orientation == VideoOrientation.Rotate270)
        {
            (width, height) = (height, width);
        }
        // The preview is optional: any failure while building it is logged and the payload is
        // still returned with a null thumbnail.
        string? thumbnail = null;
        try
        {
            MediaComposition composition = new();
            composition.Clips.Add(await MediaClip.CreateFromFileAsync(file));
            // Caps the longer side at 256 pixels and never scales up; Max(1, ...) keeps a
            // zero-sized video from dividing by zero. A 1920x1080 video gives scale 0.1333 and a
            // 256x144 frame.
            double scale = Math.Min(1d, 256d / Math.Max(1, Math.Max(width, height)));
            using ImageStream frame = await composition.GetThumbnailAsync(
                TimeSpan.FromMilliseconds(Math.Min(100d, seconds * 500d)),
                Math.Max(1, (int)(width * scale)),
                Math.Max(1, (int)(height * scale)),
                VideoFramePrecision.NearestFrame);
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(frame);
            // EXIF orientation is ignored because the frame size already comes from the swapped
            // width and height.
            PixelDataProvider pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                new BitmapTransform(),
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);
            thumbnail = await Thumbnail(pixels.DetachPixelData(), decoder.PixelWidth, decoder.PixelHeight);
        }
        catch (Exception error)
        {
            AppLog.Write("video preview: " + error.Message);
        }
        // Duration is passed in milliseconds, truncated, so 2.7499 seconds becomes 2749.
        return new MediaPayload(id, type, "video/mp4", new FileInfo(path).Length, width, height, (long)(seconds * 1000d), thumbnail, null, null, null, null, false, null, null);
    }

    private async Task ConfirmCertificateFailure(string name)
    {
        AppLog.Write("the server's certificate could not be confirmed with ECH");
        // Only one certificate dialog is shown at a time, and none before the window has a
        // XamlRoot; repeated failures while one is open are only logged.
        if (echDialogOpen || Root.XamlRoot == null) return;
        echDialogOpen = true;
        ContentDialogResult answer;
        try
        {
            ContentDialog dialog = new()
            {
                Title = strings.T("Connection not completed"),
                Content = new TextBlock
                {
                    Text = strings.T("The server's certificate could not be confirmed on this network."),
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = strings.T("Try again"),
                SecondaryButtonText = strings.T("Connect in standard mode"),
                CloseButtonText = strings.T("Cancel"),
                RequestedTheme = Root.ActualTheme,
                XamlRoot = Root.XamlRoot
            };
            answer = await dialog.ShowAsync();
        }
        finally { echDialogOpen = false; }
        // Cancel does nothing further; both other answers reconnect.
        if (answer == ContentDialogResult.None) return;
        // Standard mode clears the saved ECH config for this name before reconnecting, so the
        // retry runs without ECH.
        if (answer == ContentDialogResult.Secondary) AppSettings.SetEchConfig(name, "");
        await Reconnect(name);
    }

    /// Creates a new contact, or edits an existing one, in a scrolling form dialog.
    private async Task ContactDialog(Contact? existing, string prefill)
    {
        // Works on a local copy so the list validated against and saved into stays the same while
        // the dialog is awaited.
        var list = contacts;
        if (list == null) return;

        StackPanel form = new() { Spacing = 8, Width = 380 };
        form.Children.Add(Heading(strings.T("Quatezo ID")));
        (TextBox quatezoId, StackPanel idRow) = IdField(user);
        quatezoId.Text = existing?.QuatezoId ?? prefill;
        AutomationProperties.SetAutomationId(quatezoId, "contact.quatezoId");
        form.Children.Add(idRow);
        TextBlock error = new() { Foreground = NotSentBrush, TextWrapping = TextWrapping.Wrap, FontSize = TileGap, Visibility = Visibility.Collapsed };
        form.Children.Add(error);
        form.Children.Add(Footnote(strings.T("Format: 1–24 lowercase Latin letters, digits, and underscores (a-z0-9_)")));

        form.Children.Add(Heading(strings.T("Name")));
        TextBox given = FormBox(form, strings.T("Given Name"), existing?.GivenName, "contact.given");
        TextBox family = FormBox(form, strings.T("Family Name"), existing?.FamilyName, "contact.family");
        TextBox middle = FormBox(form, strings.T("Middle Name"), existing?.MiddleName, "contact.middle");

        form.Children.Add(Heading(strings.T("Work")));
        TextBox organization = FormBox(form, strings.T("Organization"), existing?.Organization, "contact.organization");
        TextBox job = FormBox(form, strings.T("Job Title"), existing?.JobTitle, "contact.job");

        List<TextBox> phones = ListFields(form, "Phone Numbers", "Phone", "Add Phone", Contact.List(existing?.Phones), "contact.phone");
        List<TextBox> emails = ListFields(form, "Email Addresses", "Email", "Add Email", Contact.List(existing?.Emails), "contact.email");

        form.Children.Add(Heading(strings.T("Notes")));
        TextBox notes = FormBox(form, strings.T("Notes"), existing?.Notes, "contact.notes");
        notes.AcceptsReturn = true;
        notes.TextWrapping = TextWrapping.Wrap;
        notes.MinHeight = SlideThreshold;

        ContentDialog dialog = new()
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = strings.T(existing == null ? "New Contact" : "Edit Contact"),
            Content = new ScrollViewer { Content = form, MaxHeight = 560 },
            PrimaryButtonText = strings.T("Save"),
            CloseButtonText = strings.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        string id = "";
        // The handler validates the ID and can set args.Cancel to keep the dialog open; id keeps
        // the last accepted value.
        dialog.PrimaryButtonClick += (_, args) => id = AcceptedContactId(quatezoId, error, existing, list, args);

        bool saved = await dialog.ShowAsync() == ContentDialogResult.Primary;
        // Whatever search the ID field started is dropped however the dialog closes.
        idSearch = null;
        if (!saved) return;

        // A new contact gets a fresh GUID key; an existing one keeps all fields not listed here
        // through the with copy.
        Contact contact = (existing ?? new Contact(Guid.NewGuid().ToString(), id, null, null, null, null, null, null, null, null, 0L, null, null)) with
        {
            QuatezoId = id,
            GivenName = Optional(given.Text),
            FamilyName = Optional(family.Text),
            MiddleName = Optional(middle.Text),
            Organization = Optional(organization.Text),
            JobTitle = Optional(job.Text),
            Phones = Contact.Stored(phones.Select(box => box.Text.Trim())),
            Emails = Contact.Stored(emails.Select(box => box.Text.Trim())),
            Notes = Optional(notes.Text)
        };
        // Saving runs off the UI thread; the contacts tab is refreshed afterwards only if it is
        // still selected.
        await Task.Run(() => SaveContact(list, contact));

        if (tab == "contacts")
        {
            Contact? shown = list.Find(id);
            if (shown != null) ShowContact(shown);
        }
    }
}
