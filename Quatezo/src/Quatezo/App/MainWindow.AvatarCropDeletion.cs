/*
 * Runs three dialog flows of the main window and encodes the cropped avatar. Avatar cropping
 * builds a stage: a white backing, the picture, a dimming mask with a circular hole, and a ring. A
 * small preview shares the same bitmap, and the shared AvatarCropper state holds zoom, offset and
 * controls for the pointer handlers and the final export. Account deletion keeps its controls and
 * flags in DeleteAccountState; the dialog stays open until the server's answer arrives, and only
 * then is the client closed and local data wiped. Group deletion asks for confirmation, calls the
 * session, and closes the room if it is open.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Quatezo.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

namespace Quatezo.App;

public sealed partial class MainWindow : Window
{
    /// <summary>Let the user move and scale a picture inside a circle; returns the cropped bytes,
    /// or null when the dialog is cancelled.</summary>
    async Task<byte[]> CropAvatar(int w, int h, byte[] working)
    {
        // The state is filled in completely before Layout runs and before any pointer handler is
        // attached, since both read these fields.
        var state = new AvatarCropper();
        state.w = w;
        state.h = h;
        state.working = working;
        // Transparency is checked once on the working pixels and kept on the state for the rest of
        // the crop.
        state.transparent = AvatarCrop.HasTransparency(state.working);
        var bitmap = new WriteableBitmap(state.w, state.h);
        // The bytes are copied as they are into the bitmap's buffer, which holds 4 bytes per
        // pixel, so working must hold w*h*4 bytes in that layout; Invalidate makes the bitmap
        // redraw with them.
        using (var pixels = bitmap.PixelBuffer.AsStream())
            pixels.Write(state.working);
        bitmap.Invalidate();
        // The crop starts unzoomed with no offset; area is the side of the square stage.
        state.zoom = 1;
        state.x = 0;
        state.y = 0;
        state.area = 480;
        state.stage = new Canvas
        {
            Width = state.area,
            Height = state.area,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Black)
        };
        // The clip keeps a picture that is moved or scaled past the stage from drawing outside the
        // 480 square.
        state.stage.Clip = new RectangleGeometry { Rect = new Rect(0, 0, state.area, state.area) };
        // Centres the viewport in the stage: with a viewport of 320, for example, the inset is
        // (480 - 320) / 2 = 80 on each side.
        double inset = (state.area - CropViewport) / 2;
        // The white backing lies under the picture, so transparent pixels inside the circle show
        // white.
        state.backing = new Rectangle { Width = CropViewport, Height = CropViewport, Fill = new SolidColorBrush(Microsoft.UI.Colors.White) };
        Canvas.SetLeft(state.backing, inset);
        Canvas.SetTop(state.backing, inset);
        state.stage.Children.Add(state.backing);
        // Added after the backing so it draws above it; Stretch.Fill lets the image be sized to
        // any scale.
        state.picture = new Image { Source = bitmap, Stretch = Stretch.Fill };
        state.stage.Children.Add(state.picture);

        // With EvenOdd the stage rectangle minus the circle is filled, so the circle stays clear
        // and everything around it is darkened at alpha 153 of 255, about 60%.
        var mask = new GeometryGroup { FillRule = FillRule.EvenOdd };
        mask.Children.Add(new RectangleGeometry { Rect = new Rect(0, 0, state.area, state.area) });
        mask.Children.Add(new EllipseGeometry { Center = new Point(state.area / 2, state.area / 2), RadiusX = CropViewport / 2, RadiusY = CropViewport / 2 });
        // Not hit-testable, so presses over the dimmed area still reach the stage handlers.
        state.stage.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = mask,
            Fill = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
            IsHitTestVisible = false
        });
        var ring = new Ellipse
        {
            Width = CropViewport,
            Height = CropViewport,
            Stroke = new SolidColorBrush(Microsoft.UI.Colors.White),
            StrokeThickness = 2,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(ring, inset);
        Canvas.SetTop(ring, inset);
        state.stage.Children.Add(ring);

        // The preview reuses the same bitmap through a second Image held on the state, and the
        // Border rounds its corners.
        var previewCanvas = new Canvas { Width = CropPreview, Height = CropPreview, Background = new SolidColorBrush(Microsoft.UI.Colors.White) };
        previewCanvas.Clip = new RectangleGeometry { Rect = new Rect(0, 0, CropPreview, CropPreview) };
        state.smallPicture = new Image { Source = bitmap, Stretch = Stretch.Fill };
        previewCanvas.Children.Add(state.smallPicture);
        var preview = new Border
        {
            Width = CropPreview,
            Height = CropPreview,
            CornerRadius = new CornerRadius(32),
            Child = previewCanvas,
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderBrush = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)),
            BorderThickness = new Thickness(1)
        };
        // Runs only after both images exist, with zoom 1 and offset 0.
        state.Layout();
        state.grabbed = null;
        // The handlers are attached to the stage itself, so presses anywhere on it, including over
        // the mask and ring, reach them.
        state.stage.PointerPressed += state.OnPressed;
        state.stage.PointerMoved += state.OnMoved;
        state.stage.PointerReleased += state.OnReleased;
        state.stage.PointerWheelChanged += state.OnWheel;

        var panel = new StackPanel
        {
            Spacing = 10,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Black),
            Padding = new Thickness(0, TileGap, 0, 0)
        };
        panel.Children.Add(new TextBlock
        {
            Text = strings.T("Move and Scale"),
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            FontSize = 15,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        panel.Children.Add(preview);
        panel.Children.Add(state.stage);
        AutomationProperties.SetAutomationId(state.stage, "avatarCrop.stage");

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Content = panel,
            PrimaryButtonText = strings.T("Choose"),
            CloseButtonText = strings.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        // The theme's size limits and padding are overridden so the 480 stage fits without a
        // border.
        dialog.Resources["ContentDialogMaxWidth"] = 900d;
        dialog.Resources["ContentDialogMaxHeight"] = 900d;
        dialog.Resources["ContentDialogPadding"] = new Thickness(0);
        dialog.Resources["ContentDialogBackground"] = new SolidColorBrush(Microsoft.UI.Colors.Black);
        // Cancelling or otherwise closing the dialog returns null, and nothing is rendered.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // The crop is taken from the zoom and offset left by the last gesture, and the export runs
        // on the thread pool, away from the UI thread.
        state.crop = AvatarCrop.Square(state.w, state.h, CropViewport, state.zoom, state.x, state.y);
        return await Task.Run(state.Export);
    }

    /// <summary>Delete the account on the server after the user types their ID, then wipe this device.</summary>
    async Task DeleteAccount()
    {
        var state = new DeleteAccountState();
        state.owner = this;
        state.client = client;
        // Without a client the method returns at once and no dialog is shown.
        if (state.client == null) return;
        var panel = new StackPanel { Spacing = TileGap, Width = 400 };
        panel.Children.Add(new TextBlock
        {
            Text = strings.T("Deleting your account removes your profile, your contacts, your message history on our servers and the sessions of your devices. You leave your groups and channels; a channel with no other admin is deleted. Messages you sent stay with the people you wrote to. Your Quatezo ID is never given to anyone else. This cannot be undone."),
            TextWrapping = TextWrapping.Wrap
        });
        state.typed = new TextBox { PlaceholderText = strings.T("Type your Quatezo ID to confirm") };
        AutomationProperties.SetAutomationId(state.typed, "deleteAccount.confirmField");
        panel.Children.Add(state.typed);
        // Empty while connected; offline, it explains why the Delete button can't be enabled.
        state.note = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Text = connected ? "" : strings.T("Connect to the server to delete your account.")
        };
        panel.Children.Add(state.note);
        // Delete starts disabled, and only OnTyped enables it.
        state.dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = strings.T("Delete Account"),
            Content = panel,
            PrimaryButtonText = strings.T("Delete My Account"),
            CloseButtonText = strings.T("Cancel"),
            IsPrimaryButtonEnabled = false
        };
        // The ID is captured now so the same value serves both the confirmation check and the wipe
        // after the client is closed.
        state.self = user;
        state.typed.TextChanged += state.OnTyped;
        state.deleting = false;
        state.deleted = false;
        // Subscribed only while the dialog is shown, so an answer that arrives after it closes is
        // ignored.
        state.client.AccountDeleted += state.OnAccountDeleted;
        state.dialog.PrimaryButtonClick += state.OnDeleteClick;
        await state.dialog.ShowAsync();
        state.client.AccountDeleted -= state.OnAccountDeleted;
        // A cancel, or a dialog closed without a "deleted" answer, leaves the account and local
        // data as they are.
        if (!state.deleted) return;

        AppLog.Write("account: deleted on the server, wiping local data");
        AppSettings.AutoConnect = false;
        try
        {
            await CloseClient();
            await SessionEnded(state.self, wipe: true);
        }
        finally { signingOut = false; }
        var done = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Content = strings.T("Your account was deleted."),
            CloseButtonText = strings.T("OK")
        };
        await done.ShowAsync();
    }

    /// <summary>
    /// The cropped avatar at the largest of AvatarCrop.OutputSides that fits AvatarStillMaxBytes (else
    /// the smallest): PNG when it has transparency, otherwise JPEG at PhotoQuality.
    /// </summary>
    static async Task<byte[]> Encode(byte[] working, int w, int h, CropSquare crop, bool transparent)
    {
        // Stays empty if OutputSides has no entries.
        byte[] encoded = [];
        // Sides are tried in their listed order, each rendered and encoded from the working
        // pixels.
        foreach (var side in AvatarCrop.OutputSides)
        {
            var pixels = AvatarCrop.Render(working, w, h, crop, side, transparent);
            encoded = transparent
                ? await EncodeAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, side, pixels)
                : await EncodeAsync(Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, side, pixels, PhotoQuality);
            // Stops at the first encoding within the size limit; if none fits, the last one tried
            // is returned.
            if (encoded.Length <= AvatarStillMaxBytes) break;
        }
        return encoded;
    }

    /// <summary>
    /// The delete-account dialog: Delete is offered once the typed ID is the account's, while
    /// connected and nothing is in flight; the dialog stays open until the server answers.
    /// </summary>
    private sealed class DeleteAccountState
    {
        public MainWindow owner = null!;
        public QuatezoClient? client;
        public TextBox typed = null!;
        public TextBlock note = null!;
        public ContentDialog dialog = null!;
        public string self = "";
        public bool deleting, deleted;

        /// <summary>
        /// Both sides pass through ContactId, so the typed text matches the account whenever
        /// ContactId maps both to the same value. This runs on every keystroke and after a failure.
        /// </summary>
        internal void OnTyped(object sender, TextChangedEventArgs e) =>
            dialog.IsPrimaryButtonEnabled = !deleting && owner.connected && ContactId(typed.Text) == ContactId(self);

        internal void OnDeleteClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Cancelling every click keeps the dialog open; only Hide in OnAccountDeleted closes
            // it.
            args.Cancel = true;
            // A second click while a request is in flight does nothing.
            if (deleting) return;
            deleting = true;
            dialog.IsPrimaryButtonEnabled = false;
            note.Text = owner.strings!.T("Deleting…");
            // True means the request was sent, so the answer is awaited; false, or no client,
            // fails at once.
            if (client?.DeleteAccount() == true) return;
            Failed();
        }

        /// <summary>The server's answer, from the client's thread; "deleted" closes the dialog.</summary>
        internal void OnAccountDeleted(string status) => owner.ui.TryEnqueue(() =>
        {
            // Any status other than "deleted" counts as a failure and lets the user try again.
            if (status != "deleted") { Failed(); return; }
            deleted = true;
            // This deletion ends the session itself, not the disconnect that may come with it.
            owner.signingOut = true;
            dialog.Hide();
        });

        void Failed()
        {
            deleting = false;
            note.Text = owner.strings!.T("The account could not be deleted. Try again.");
            // Recomputes whether Delete may be enabled, now that deleting is false; the handler
            // ignores its arguments.
            OnTyped(typed, null!);
        }
    }

    /// <summary>Delete a group or channel for everyone once the user confirms.</summary>
    async Task DeleteGroup(Room room, Action<string> fail)
    {
        // The session is copied to a local, so the whole call uses one session even if the field
        // changes during the awaits.
        var session = this.session;
        if (session == null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = strings.T(room.IsChannel ? "Delete Channel" : "Delete Group"),
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = strings.T(room.IsChannel
                    ? "The channel, its posts and files are removed for every subscriber at once. This cannot be undone."
                    : "The group, its messages and files are removed for every member at once. This cannot be undone.")
            },
            PrimaryButtonText = strings.T("Delete for Everyone"),
            CloseButtonText = strings.T("Cancel")
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // A null result means success; otherwise the error goes to fail and the view is left
        // unchanged.
        string err = await session.Groups.DeleteGroup(room.Id);
        if (err != null)
        {
            fail(err);
            return;
        }
        // If the deleted room is the open chat, the chat is closed before the view refreshes.
        if (openPeer == room.Id)
        {
            openPeer = null;
            session.Open(null);
        }
        CloseChatInfo();
        Refresh();
    }
}
