using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;
using Quatezo.Core;
using Quatezo.Native;

namespace Quatezo.App;

public sealed partial class MainWindow : Window
{
    /// <summary>The Profile settings page, editing the profile as last saved.</summary>
    private UIElement ProfilePage()
    {
        profileDraft = ownProfile?.Profile;
        profileEdited = false;
        return ProfileForm();
    }

    private UIElement ProfileForm()
    {
        // The draft is a record and every edit builds a new one with "with", so d stays the
        // snapshot this form was built from.
        var d = profileDraft;
        var page = SettingsPage(strings!.T("Profile"));

        // The header carries the save button on the trailing edge, opposite the title.
        var heading = (TextBlock)page.Children[0];
        // The title is lifted out of the page and put into column 0 of a header grid, leaving the
        // save control for the Auto column on the trailing edge.
        page.Children.RemoveAt(0);
        var head = new Grid();
        head.ColumnDefinitions.Add(new () { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new () { Width = GridLength.Auto });
        heading.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(heading);
        page.Children.Add(head);

        if (d == null)
        {
            // Settings opened before the account profile finished loading.
            page.Children.Add(new ProgressRing { IsActive = true, Width = 24, Height = 24 });
            return page;
        }

        var save = new Button
        {
            Content = strings!.T("Save"),
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            AllowFocusOnInteraction = false
        };
        AutomationProperties.SetAutomationId(save, "profile.save");
        var spinning = new ProgressRing { IsActive = true, Width = 20, Height = 20 };
        Grid.SetColumn(save, 1);
        Grid.SetColumn(spinning, 1);
        // While a save is in flight the header shows a spinner in place of the button, so a second
        // save cannot be started from this form.
        head.Children.Add(ownProfile?.Saving == true ? spinning : save);
        save.Click += (_, _) => SaveProfile();

        var avatar = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        var preview = OwnAvatar(d);
        preview.HorizontalAlignment = HorizontalAlignment.Center;
        avatar.Children.Add(preview);
        var edit = new Button
        {
            Content = strings!.T(d.Avatar == null && d.AvatarColor == null ? "Add" : "Edit"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = SendButton.Background,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Flyout = AvatarMenu(d, Edited, SetProfileDraft)
        };
        KeepLinkLook(edit);
        AutomationProperties.SetAutomationId(edit, "avatar.edit");
        avatar.Children.Add(edit);
        avatar.Children.Add(new TextBlock
        {
            Text = user, FontSize = 26, FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        avatar.Children.Add(new TextBlock
        {
            Text = strings!.T("Quatezo ID"), FontSize = 13, Opacity = 0.6,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -6, 0, 0)
        });
        page.Children.Add(avatar);

        foreach (var extra in PhotosSection(d))
            page.Children.Add(extra);

        page.Children.Add(Heading(strings!.T("Account")));
        var email = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        email.Children.Add(new TextBlock { Text = d.Email ?? "—", FontSize = 13, Opacity = 0.6 });
        email.Children.Add(new FontIcon { Glyph = "\uE72E", FontSize = 11, Opacity = 0.6 });
        page.Children.Add(Group(Row(strings!.T("Email"), email)));
        page.Children.Add(Footnote(strings!.T("Your email is never shown to other users.")));

        page.Children.Add(Heading(strings!.T("Name")));
        page.Children.Add(Group(
            FieldRow("profile.given", strings!.T("Given Name"), d.GivenName, v => SetProfileDraft(d with { GivenName = v })),
            FieldRow("profile.family", strings!.T("Family Name"), d.FamilyName, v => SetProfileDraft(d with { FamilyName = v })),
            FieldRow("profile.middle", strings!.T("Middle Name"), d.MiddleName, v => SetProfileDraft(d with { MiddleName = v }))));
        page.Children.Add(Heading(strings!.T("Work")));
        page.Children.Add(Group(
            FieldRow("profile.organization", strings!.T("Organization"), d.Organization, v => SetProfileDraft(d with { Organization = v })),
            FieldRow("profile.job", strings!.T("Job Title"), d.JobTitle, v => SetProfileDraft(d with { JobTitle = v }))));
        page.Children.Add(Heading(strings!.T("Phone Numbers")));
        var phones = new List<UIElement>();
        for (var i = 0; i < d.Phones.Count; i++)
        {
            // The loop variable is copied so each row's handlers keep their own index rather than
            // sharing the final one.
            var at = i;
            phones.Add(FieldRow(
                $"profile.phone.{at}", strings!.T("Phone"), d.Phones[at],
                v => SetProfileDraft(profileDraft! with { Phones = profileDraft!.Phones.Select((p, j) => j == at ? v : p).ToList() }),
                movable: true,
                onRemove: () => SetProfileDraft(profileDraft! with
                {
                    // Removing filters by position, so two equal numbers are handled apart; the
                    // rows after it shift down one index on the rebuild.
                    Phones = profileDraft!.Phones.Where((_, j) => j != at).ToList()
                })));
        }

        // The add row disappears once the list reaches 10 entries; below that it
        // appends an empty mobile number.
        if (d.Phones.Count < 10)
        {
            phones.Add(Row(strings!.T("Add Phone"),
                onActivate: () => SetProfileDraft(d with { Phones = d.Phones.Append(new PhoneNumber("", "mobile", new())).ToList() }),
                backing: SendButton.Background, accessibleName: "profile.addPhone"));
        }

        page.Children.Add(Group(phones));
        page.Children.Add(Heading(strings!.T("Notes")));
        page.Children.Add(Group(
            FieldRow("profile.notes", strings!.T("Notes"), d.Notes, v => SetProfileDraft(d with { Notes = v }), tall: true)));
        page.Children.Add(Footnote(strings!.T(
            "Fields marked with a globe are visible to other Quatezo users; a lock keeps a field to yourself.")));
        page.Children.Add(Group(Row(strings!.T("Delete Account"),
            icon: "\uE74D", backing: NotSentBrush,
            onActivate: () => _ = DeleteAccount(), accessibleName: "profile.deleteAccount")));

        var error = ownProfile?.SaveError;
        // A save error is shown only while no save is running, and it goes in at index 1, directly
        // under the header.
        if (error != null && !profileSaving)
        {
            page.Children.Insert(1, new TextBlock
            {
                Text = $"{strings!.T("Profile not saved")}: {ProfileError(error)}",
                Foreground = NotSentBrush, TextWrapping = TextWrapping.Wrap
            });
        }

        return page;
    }

    private void KeepLinkLook(Button button)
    {
        // accent-colored text and no backdrop while hovered or pressed
        foreach (var state in new[] { "ButtonForegroundPointerOver", "ButtonForegroundPressed" })
            button.Resources[state] = SendButton.Background;
        foreach (var state in new[]
        {
            "ButtonBackgroundPointerOver", "ButtonBackgroundPressed",
            "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed"
        })
        {
            button.Resources[state] = new SolidColorBrush(Colors.Transparent);
        }
    }

    private void SetProfileDraft(ProfileDraft d)
    {
        profileDraft = d;
        profileEdited = true;
        // Every draft change rebuilds the whole form, so any control in it lasts only until the
        // next edit and no state should be kept on it.
        SettingsHost.Content = ProfileForm();
    }

    /// <summary>
    /// Follows the own profile (called with WatchSession): the first read and a successful save
    /// become the draft, and an open form leaves its spinner and shows the save's result.
    /// </summary>
    // Whether the draft holds edits not saved yet; until then it follows the server's profile, whose
    // picture arrives after the profile itself.
    private bool profileEdited;

    private void WatchProfile(ChatSession s)
    {
        if (profileMedia is { } media) media.Changed += () => ui.TryEnqueue(() => { if (profileMedia == media) ShowMedia(); });
        s.OwnProfile.Changed += () => ui.TryEnqueue(() =>
        {
            if (session != s) return;
            var saved = s.OwnProfile.Profile;
            if (profileDraft == null || !profileEdited || (profileSaving && !s.OwnProfile.Saving && s.OwnProfile.SaveError == null))
                (profileDraft, profileEdited) = (saved, false);
            // The gallery and the e-mail change apart from the form's save, so the draft takes the server's as they stand.
            else if (saved != null) profileDraft = profileDraft with { Media = saved.Media, Email = saved.Email };
            profileSaving = s.OwnProfile.Saving;
            if (settingsPage == "profile") SettingsHost.Content = ProfileForm();
        });
    }

    /// <summary>Gallery photos a profile holds (the server's limit).</summary>
    private const int MediaMaxItems = 10;

    /// <summary>
    /// Brings the photos strip up to the gallery: thumbnails into the tiles (asking for those not
    /// held), the footer's spinner or error, and whether Add is offered. Runs on each ProfileMedia change.
    /// </summary>
    private void ShowMedia()
    {
        if (profileMedia is not { } media || mediaTiles is not { } tiles) return;
        foreach (var tile in tiles.Where(t => t.Picture == null))
            if (media.Thumb(tile.Id) is { } thumb)
            {
                var image = new BitmapImage();
                StreamFrom(image, thumb);
                tile.Picture = image;
            }
        media.NeedThumbs(user, tiles.Where(t => t.Picture == null).Select(t => t.Id));
        if (mediaFooter != null)
            mediaFooter.Child = mediaEncoding || media.Changing ? new ProgressRing { IsActive = true, Width = 16, Height = 16 }
                : media.Error is { } error ? new TextBlock { Text = ProfileError(error), Foreground = NotSentBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap }
                : null;
        mediaEnable?.Invoke();
    }

    /// <summary>
    /// A picked file as a gallery photo: a GIF as it is when small enough, else made into the avatar
    /// animation; a still as a JPEG whose longest side shrinks until it fits MediaMaxBytes. Null when unusable.
    /// </summary>
    private static async Task<byte[]?> MediaItem(string path)
    {
        var bytes = await File.ReadAllBytesAsync(path);
        if (bytes is [0x47, 0x49, 0x46, ..])
            return bytes.Length <= MediaMaxBytes ? bytes : await AnimatedGif.Make(path, AvatarCrop.OutputSides[0]);
        using var input = new InMemoryRandomAccessStream();
        await input.WriteAsync(bytes.AsBuffer());
        input.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(input);
        for (var side = PhotoMaxSide; side >= 320; side /= 2)
        {
            var scale = Math.Min(1d, (double)side / Math.Max(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight));
            var transform = new BitmapTransform
            {
                ScaledWidth = Math.Max(1u, (uint)Math.Round(decoder.OrientedPixelWidth * scale)),
                ScaledHeight = Math.Max(1u, (uint)Math.Round(decoder.OrientedPixelHeight * scale)),
                InterpolationMode = BitmapInterpolationMode.Fant,
            };
            var pixels = (await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb)).DetachPixelData();
            using var output = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output,
                new BitmapPropertySet { ["ImageQuality"] = new BitmapTypedValue((float)PhotoQuality, PropertyType.Single) });
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform.ScaledWidth, transform.ScaledHeight, 96, 96, pixels);
            await encoder.FlushAsync();
            if (output.Size > MediaMaxBytes) continue;
            using var result = new MemoryStream();
            await output.GetInputStreamAt(0).AsStreamForRead().CopyToAsync(result);
            return result.ToArray();
        }
        return null;
    }

    /// <summary>The draft being edited; never null.</summary>
    private ProfileDraft Edited() => profileDraft ?? ownProfile?.Profile ?? new();

    /// <summary>Sends the draft; the form shows the spinner until OwnProfile.Changed tells the result.</summary>
    private void SaveProfile()
    {
        // The button takes no focus, so the box being typed in hands its text over here.
        fieldPending?.Invoke();
        if (ownProfile is not { } own || profileDraft is not { } d) return;
        profileSaving = true;
        own.Save(d);
        SettingsHost.Content = ProfileForm();
    }

    /// <summary>What OwnProfile.SaveError's code means to the user.</summary>
    private string ProfileError(string code) => strings!.T(code switch
    {
        "not_connected" => "Not connected",
        "timeout" => "The server did not answer. Try again.",
        "too_long" => "A field is too long.",
        "too_many" => "There are too many photos.",
        "bad_request" => "The server did not accept the profile.",
        "cannot_use" => "This picture cannot be used.",
        _ => "Something went wrong — try again",
    });

    private static void TransportError(Exception e) => AppLog.Write("avatar: " + e.Message);

    private static void StreamFrom(BitmapImage image, byte[] data) => image.SetSource(new MemoryStream(data).AsRandomAccessStream());

    /// <summary>The files the "GIF or Sticker" item offers; they become animated or still avatars.</summary>
    private static readonly string[] GifAndStickerFilter = [".gif", ".webp", ".png"];

    /// <summary>
    /// A picture for the avatar from a file, through SetAvatarFromFile (stills are cropped, GIFs made
    /// into the avatar animation): its bytes and type, or nulls when nothing came of it.
    /// </summary>
    private async Task<(byte[]?, string?)> PickPhoto(string[]? types = null)
    {
        if (await Pick(types ?? PhotoTypes) is not { } file) return (null, null);
        ProfileDraft? picked = null;
        await SetAvatarFromFile(file, () => new ProfileDraft(), d => picked = d);
        if (picked?.Avatar is not { } data) return (null, null);
        return (data, data is [0x47, 0x49, 0x46, ..] ? "image/gif" : data is [0x89, 0x50, 0x4E, 0x47, ..] ? "image/png" : "image/jpeg");
    }

    /// <summary>
    /// A profile field: its box, handing the text over when it loses focus or on Enter (each
    /// hand-over rebuilds the form, so not on every key), and the button choosing who sees it.
    /// </summary>
    private UIElement FieldRow(string automationId, string label, ProfileField value, Action<ProfileField> changed, bool tall = false) =>
        FieldLine(automationId, label, value.Value, value.Visibility, text => changed(value with { Value = text }), v => changed(value with { Visibility = v }), tall, null);

    private UIElement FieldRow(string automationId, string label, PhoneNumber value, Action<PhoneNumber> changed, bool movable, Action onRemove) =>
        FieldLine(automationId, label, value.Value, value.Visibility, text => changed(value with { Value = text }), v => changed(value with { Visibility = v }), false, onRemove);

    /// <summary>The hand-over of the field being typed in, until it happens.</summary>
    private Action? fieldPending;

    private Grid FieldLine(string automationId, string label, string text, ProfileVisibility visibility,
        Action<string> typed, Action<ProfileVisibility> shown, bool tall, Action? onRemove)
    {
        var box = new TextBox { PlaceholderText = label, Text = text, IsSpellCheckEnabled = false, AcceptsReturn = tall, TextWrapping = tall ? TextWrapping.Wrap : TextWrapping.NoWrap };
        if (tall) box.MinHeight = 80;
        AutomationProperties.SetAutomationId(box, automationId);
        AutomationProperties.SetName(box, label);
        void HandOver()
        {
            fieldPending = null;
            if (box.Text == text) return;
            text = box.Text;
            typed(text);
        }
        box.TextChanged += (_, _) => fieldPending = HandOver;
        box.LostFocus += (_, _) => HandOver();
        box.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter && !tall) HandOver(); };
        var who = new MenuFlyout();
        foreach (var v in new[] { ProfileVisibility.Everyone, ProfileVisibility.Contacts, ProfileVisibility.OnlyMe })
        {
            var it = new ToggleMenuFlyoutItem { Text = VisibilityName(v), IsChecked = v == visibility };
            it.Click += (_, _) => shown(v);
            who.Items.Add(it);
        }
        var whoButton = IconButton(VisibilityGlyph(visibility));
        whoButton.Flyout = who;
        AutomationProperties.SetName(whoButton, VisibilityName(visibility));
        var line = Columns(Star, Auto, Auto);
        line.Children.Add(At(box, 0, 0));
        line.Children.Add(At(whoButton, 0, 1));
        if (onRemove != null)
        {
            var remove = At(IconButton("\uE74D"), 0, 2);
            remove.Click += (_, _) => onRemove();
            line.Children.Add(remove);
        }
        return line;
    }

    private MenuFlyout AvatarMenu(ProfileDraft d, Func<ProfileDraft> current, Action<ProfileDraft> set,
        bool visibility = true)
    {
        var menu = new MenuFlyout();
        MenuFlyoutItem item(string label, string glyph, Func<Task> act)
        {
            var it = new MenuFlyoutItem { Text = strings!.T(label), Icon = new FontIcon { Glyph = glyph } };
            // A failing action is reported through TransportError instead of escaping the click
            // handler, also when it fails after its first await.
            it.Click += async (_, _) =>
            {
                try
                {
                    await act();
                }
                catch (Exception ex) { TransportError(ex); }
            };
            menu.Items.Add(it);
            return it;
        }

        item("Choose from Gallery", "\uEB9F", async () =>
        {
            (var data, var mime) = await PickPhoto();
            if (data == null) return;
            // A gallery picture replaces both the color and any emoji, because the emoji takes the
            // text slot over a picture-less avatar.
            var clone = current() with { Avatar = data, AvatarMime = mime, AvatarColor = null };
            clone.AvatarEmoji = null;
            clone.Avatar = data;
            clone.AvatarMime = mime;
            clone.AvatarColor = null;
            set(clone);
        });
        item("Choose GIF or Sticker", "\uF0E2", async () =>
        {
            // A GIF or sticker from the library, sized into an animated avatar.
            await PickAnimatedAvatarAsync(current, set);
        });
        item("Choose Emoji", "\uE76E", async () => await ProfilePhotoDialog(current, set));

        // color paints the paper behind the initials or a transparent picture
        var color = new MenuFlyoutSubItem { Text = strings!.T("Choose Color"), Icon = new FontIcon { Glyph = "\uE790" } };
        foreach (var hex in ProfileDraft.Palette)
        {
            var it = new MenuFlyoutItem { Text = hex };
            it.Icon = new FontIcon { Glyph = "\uE91F", Foreground = new SolidColorBrush(Hex(hex).GetValueOrDefault()) };
            it.Click += (_, _) => SetAvatarColor(hex, current, set);
            color.Items.Add(it);
        }
        menu.Items.Add(color);

        // With no picture and no color there is nothing to show or remove, so the visibility and
        // Remove items are left out.
        if (d.Avatar == null && d.AvatarColor == null) return menu;

        if (visibility)
        {
            var vis = new MenuFlyoutSubItem { Text = strings!.T("Visible to"),
                Icon = new FontIcon { Glyph = VisibilityGlyph(d.AvatarVisibility) } };
            foreach (var v in new[] { ProfileVisibility.Everyone, ProfileVisibility.Contacts })
            {
                var it = new ToggleMenuFlyoutItem
                {
                    Text = VisibilityName(v), IsChecked = d.AvatarVisibility == v
                };
                // Visibility is written onto current() rather than d, so changes picked elsewhere
                // while the menu stayed open are kept.
                it.Click += (_, _) => set(current() with { AvatarVisibility = v });
                vis.Items.Add(it);
            }
            menu.Items.Add(vis);
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        item("Remove", "\uE74D", () =>
            { set(current() with { Avatar = null, AvatarEmoji = null, AvatarColor = null }); return Task.CompletedTask; })
            .Foreground = NotSentBrush;
        return menu;
    }

    private static void SetAvatarColor(string hex, Func<ProfileDraft> current, Action<ProfileDraft> set)
    {
        // a picture that may be transparent stays on top of the new color
        var draft = current();
        byte[]? b = draft.Avatar;
        // A picture that may be transparent keeps its place, and the new color only fills the
        // paper behind it; any other picture and the emoji are dropped for the plain color.
        if (b != null && MayBeTransparent(b))
        {
            set(draft with { AvatarColor = hex });
            return;
        }

        set(draft with { Avatar = null, AvatarEmoji = null, AvatarColor = hex });
    }

    // GIF and PNG pictures may let the color behind them show through
    private static bool MayBeTransparent(byte[] b)
    {
        // Inputs of three bytes or fewer are treated as opaque, which also keeps the index reads
        // below in range.
        if (b.Length <= 3)
            return false;
        // The first three bytes are checked against the GIF and PNG signatures; a match only means
        // transparency is possible, not that the picture uses it.
        if (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) // GIF
            return true;
        return b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4e; // PNG
    }

    private string VisibilityName(ProfileVisibility v)
    {
        return strings!.T(v switch
        {
            ProfileVisibility.Everyone => "Everyone",
            ProfileVisibility.Contacts => "My Contacts",
            _ => "Only Me"
        });
    }

    private static string VisibilityGlyph(ProfileVisibility v) => v switch
    {
        ProfileVisibility.Everyone => "\uE774",    // Globe
        ProfileVisibility.Contacts => "\uE716",  // People
        _ => "\uE72E"                              // Lock
    };

    private Grid OwnAvatar(ProfileDraft d, double size = 100, string? letters = null)
    {
        var grid = new Grid { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Left };
        // the chosen color, otherwise a gray gradient
        Brush backing;
        // A color string that Hex cannot parse comes back null and falls through to the gray
        // gradient.
        Color? colour = d.AvatarColor != null ? Hex(d.AvatarColor) : null;
        if (colour != null)
            backing = new SolidColorBrush(colour.Value);
        else
        {
            var gradient = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            // Gray(0.64) gives v = 163 and Gray(0.48) gives v = 122, a light-to-darker fade from
            // top to bottom.
            Color Gray(double white) { byte v = (byte)(white * 255); return Color.FromArgb(255, v, v, v); }
            gradient.GradientStops.Add(new GradientStop { Color = Gray(0.64), Offset = 0 });
            gradient.GradientStops.Add(new GradientStop { Color = Gray(0.48), Offset = 1 });
            backing = gradient;
        }
        grid.Children.Add(new Ellipse { Fill = backing });
        // A picture wins over the emoji and initials, which are not drawn at all once a picture is
        // set.
        if (d.Avatar != null)
        {
            // A stored picture is clipped to the circle, over the paper
            var img = new BitmapImage();
            StreamFrom(img, d.Avatar);
            grid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(size / 2),
                Child = new Image { Source = img, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill }
            });
            return grid;
        }

        // Initials take the first text element of each non-empty name part, so a letter built from
        // several code points is kept whole.
        letters ??= string.Concat(new[] { d.GivenName.Value, d.FamilyName.Value }
            .Where(v => v.Length > 0).Select(v => StringInfo.GetNextTextElement(v)));
        // With no names filled in, the first text element of the user name stands in for the
        // initials.
        if (letters.Length == 0 && user.Length > 0)
            letters = StringInfo.GetNextTextElement(user);
        grid.Children.Add(new TextBlock
        {
            // a stored emoji, otherwise the initials
            Text = d.AvatarEmoji ?? letters.ToUpperInvariant(), FontSize = size * (d.AvatarEmoji == null ? 0.4 : 0.55),
            FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        });
        return grid;
    }
}
