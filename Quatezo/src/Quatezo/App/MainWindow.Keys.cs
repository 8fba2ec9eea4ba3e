/*
 * Restores, resets and verifies the end-to-end keys of the window's current client. WatchKeys
 * moves the client's key-state, backup and verification events onto the UI thread and ignores them
 * once that client is no longer current. The key state drives ShowRestore, which puts the restore
 * panel, with a link code and its QR picture, over an empty FlowHost while keys wait, and takes it
 * down once they are ready. Verification runs are kept per peer in verifyRuns: ShowEncryption
 * starts one, ShowVerify draws one shared dialog from the run's step, and AnswerVerify sends the
 * user's answer and moves the step on.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Quatezo.Core;

namespace Quatezo.App;

/// <summary>
/// The end-to-end keys: restoring them from the backup or resetting them, a chat's safety code, and
/// verifying it with the peer.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Each peer's verification run. Incoming events change it through Apply and the user's own
    /// actions through Set, while ShowVerify only reads it.
    /// </summary>
    private readonly VerifyRuns verifyRuns = new();

    /// <summary>
    /// Joins the client's safety code and board for the peer; ShowEncryption treats a null result
    /// as no code yet.
    /// </summary>
    private static SafetyCode ReadSafetyCode(QuatezoClient c, string peer) =>
        SafetyCode.Parse(c.SafetyCode(peer), c.SafetyBoard(peer));

    private static bool ResetKeys(QuatezoClient c, string typed) => c.ResetKeys(typed);

    /// <summary>The client's key events, as Connect subscribes them.</summary>
    private void WatchKeys(QuatezoClient c)
    {
        // The client == c check drops events queued by a client that is no longer the window's
        // current one.
        c.KeysStateChanged += state => ui.TryEnqueue(() => { if (client == c) ShowRestore(state); });
        c.Backup += (code, _) => ui.TryEnqueue(() =>
        {
            // Every backup result is logged, but it shows as an error only while the restore panel
            // is up.
            AppLog.Write("key backup: " + code);
            if (client == c && RestorePanel.Visibility == Visibility.Visible) RestoreError.Text = strings!.T("Key backup failed: %@", code);
        });
        // Only events that parse and that verifyRuns.Apply takes redraw the dialog; all others are
        // dropped.
        c.VerifyEvent += json => ui.TryEnqueue(() => { if (client == c && VerifyEvent.Parse(json) is { } e && verifyRuns.Apply(e)) ShowVerify(e.Peer); });
    }

    private async void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (client is not { } c || RestorePhrase.Password.Length == 0) return;
        RestoreError.Text = "";
        RestoreButton.IsEnabled = false;
        // Normalized the same way as a recovery code word, so "Alpha Beta" and "alpha-beta"
        // restore alike.
        var phrase = AccountFlows.Normalized(RestorePhrase.Password);
        // Runs off the UI thread, with the button disabled so that a second restore cannot start
        // meanwhile.
        var restored = await Task.Run(() => c.RestoreBackup(phrase));
        RestoreButton.IsEnabled = true;
        // "ready" takes the panel down and clears the typed phrase.
        if (restored) ShowRestore("ready");
        else RestoreError.Text = strings!.T("Wrong code word, or no backup to restore.");
    }

    /// <summary>
    /// Keys that are neither off ("") nor "ready" wait for the backup or a link: the restore panel, with
    /// this device's link code, covers the window until they are restored, linked or reset.
    /// </summary>
    private void ShowRestore(string state)
    {
        // "" (keys off) and "ready" hide the panel; any other state shows it.
        var waiting = state is not ("" or "ready");
        // Read before the visibility changes, so a first showing, a repeat and a hiding can be
        // told apart.
        var shown = RestorePanel.Visibility == Visibility.Visible;
        RestorePanel.Visibility = LinkBanner.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        if (waiting)
        {
            RestoreHint.Text = strings!.T("Enter your code word to restore your encryption keys on this device.");
            // A code is fetched once connected, and afresh each time the panel comes up.
            if (!shown) (LinkCodeBox.Text, LinkQrImage.Source) = ("", null);
            // Filled only while empty, so repeated state events keep the same code and picture;
            // with no LinkCode yet, a later call fills it in.
            if (LinkCodeBox.Text.Length == 0 && client?.LinkCode is { } code)
            {
                LinkBannerText.Text = strings.T("To link this device, enter this code on a device that is already signed in, under Settings → Devices → Link a Device.");
                LinkCodeBox.Text = code;
                LinkQrImage.Source = QrPicture(LinkQr.Modules(code));
            }
            // FlowHost, empty, covers the sign-in form under the panel.
            ShowFlowHost(null);
        }
        else if (shown)
        {
            // Cleared so an old phrase or error is not there the next time the panel comes up.
            RestorePhrase.Password = RestoreError.Text = "";
            FlowHost.Visibility = Visibility.Collapsed;
            // Without a client the sign-in form stays as it is.
            if (client != null) ShowShell();
        }
    }

    /// <summary>QR modules as a picture, four pixels a module, dark on white.</summary>
    private static WriteableBitmap? QrPicture(bool[,]? modules)
    {
        // No modules give no picture.
        if (modules is null) return null;
        const int scale = 4;
        // For example, 21 modules give a side of 84 pixels and a buffer of 84 × 84 × 4 bytes.
        var side = modules.GetLength(0) * scale;
        var pixels = new byte[side * side * 4];
        for (var i = 0; i < side * side; i++)
        {
            // Pixel i lies in row i / side and column i % side; dividing each by scale gives its
            // module. With side 84, i = 90 is row 1, column 6, which is module (0, 1).
            var shade = modules[i / side / scale, i % side / scale] ? (byte)0 : (byte)255;
            // Four bytes a pixel: the first three take the shade and the fourth stays 255.
            pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = shade;
            pixels[i * 4 + 3] = 255;
        }
        return WallpaperPaint.ToBitmap(pixels, side, side);
    }

    /// <summary>Asks for the password before new keys replace the ones the backup holds.</summary>
    private async Task ConfirmResetKeys()
    {
        if (client is not { } c) return;
        var password = new PasswordBox { PlaceholderText = strings!.T("Password") };
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = strings.T("Reset keys"),
            Content = Stack(Orientation.Vertical,
                Text(strings.T("New keys are made for this account. Messages encrypted to the old keys can no longer be read, and the people you talk to are told that your keys changed.")),
                password),
            PrimaryButtonText = strings.T("Reset keys"),
            CloseButtonText = strings.T("Cancel"),
        };
        // Cancelling, or saving with no password typed, does nothing and shows no error.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || password.Password.Length == 0) return;
        var typed = password.Password;
        // A reset takes the restore panel down as a restore does.
        if (await Task.Run(() => ResetKeys(c, typed))) ShowRestore("ready");
        else RestoreError.Text = strings.T("The keys could not be reset.");
    }

    /// <summary>The open chat's encryption page: the safety code both sides read, its board, and verification.</summary>
    private void ShowEncryption()
    {
        // Only for an open one-to-one chat with a client; rooms show no encryption page.
        if (openPeer is not { } peer || RoomKind.IsRoom(peer) || client is not { } c) return;
        var page = SettingsPage(strings!.T("Encryption"));
        if (ReadSafetyCode(c, peer) is not { } code)
            page.Children.Add(Text(strings.T("The safety code shows once you and %@ have exchanged messages.", Name(peer)), 14, 0.7));
        else
        {
            page.Children.Add(Text(strings.T("Compare these numbers or the board with %@. If they match, your chat is end-to-end encrypted.", Name(peer)), 14, 0.7));
            var digits = new Grid { ColumnSpacing = 16, RowSpacing = 4 };
            for (var i = 0; i < 4; i++) digits.ColumnDefinitions.Add(new ColumnDefinition());
            for (var i = 0; i < 3; i++) digits.RowDefinitions.Add(new RowDefinition());
            for (var i = 0; i < code.Groups.Count; i++)
                digits.Children.Add(At(new TextBlock { Text = code.Groups[i], FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"), FontSize = 18 }, i / 4, i % 4));
            page.Children.Add(digits);
            var board = new Grid { Width = 256, Height = 256, HorizontalAlignment = HorizontalAlignment.Left };
            for (var i = 0; i < 8; i++)
            {
                board.ColumnDefinitions.Add(new ColumnDefinition());
                board.RowDefinitions.Add(new RowDefinition());
            }
            for (var i = 0; i < code.Squares.Count; i++)
            {
                // Row plus column even is light, so the top-left square (0, 0) is light and
                // colours alternate.
                var light = (i / 8 + i % 8) % 2 == 0;
                var square = new Border { Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(light ? Microsoft.UI.Colors.Beige : Microsoft.UI.Colors.Peru) };
                // A null entry leaves the square empty.
                if (code.Squares[i] is { } piece)
                    square.Child = new TextBlock
                    {
                        // The chess figures: white from U+2654, black from U+265A, in the board's KQRBNP order.
                        Text = char.ConvertFromUtf32((piece.White ? 0x2654 : 0x265A) + piece.Piece),
                        FontSize = 22,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Black),
                    };
                // Squares are row-major on the 8 × 8 board: square 10 is row 1, column 2.
                board.Children.Add(At(square, i / 8, i % 8));
            }
            page.Children.Add(board);
        }
        if (c.PeerVerified(peer))
            page.Children.Add(Text(strings.T("You have verified %@.", Name(peer))));
        var verify = new Button { Content = strings.T("Verify") };
        verify.Click += async (_, _) =>
        {
            verify.IsEnabled = false;
            // The button stays disabled while the request runs, so a second run cannot start
            // meanwhile.
            var id = await Task.Run(() => c.VerifyStart(peer));
            verify.IsEnabled = true;
            // A null ID means no run started, and nothing is shown.
            if (id is null) return;
            // Recorded as Waiting before the dialog is drawn, so the dialog reads the new run.
            verifyRuns.Set(peer, new VerifyRuns.Run(id, VerifyRuns.Step.Waiting));
            ShowVerify(peer);
        };
        page.Children.Add(verify);
        SettingsHost.Content = page;
        SettingsHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Opens or updates the verification dialog for the peer's run. While another peer's dialog is
    /// open the run only waits in verifyRuns.
    /// </summary>
    private async void ShowVerify(string peer)
    {
        // The verified mark of the open chat is refreshed on every call, even when the dialog is
        // not redrawn.
        if (openPeer == peer) VerifiedMark.Visibility = client?.PeerVerified(peer) == true ? Visibility.Visible : Visibility.Collapsed;
        // Only one dialog exists: an update for another peer, or one with no XamlRoot, returns
        // here, and that run stays in verifyRuns.
        if (verifyDialog is not null && verifyDialogPeer != peer || Root.XamlRoot == null) return;
        var open = verifyDialog is null;
        if (open)
        {
            verifyDialogPeer = peer;
            verifyDialog = new ContentDialog { XamlRoot = Root.XamlRoot, RequestedTheme = Root.ActualTheme, Title = strings!.T("Verify %@", Name(peer)) };
            // Cancelling the click keeps the dialog open so it can be redrawn for the next step;
            // the answer runs without being awaited.
            verifyDialog.PrimaryButtonClick += (sender, a) => { a.Cancel = true; _ = AnswerVerify(peer, true); };
            verifyDialog.SecondaryButtonClick += (sender, a) => { a.Cancel = true; _ = AnswerVerify(peer, false); };
        }
        var d = verifyDialog!;
        verifyRuns.Runs.TryGetValue(peer, out var run);
        // Buttons are reset on every redraw, and a button with empty text is not shown, so each
        // step sets only its own.
        d.PrimaryButtonText = d.SecondaryButtonText = "";
        d.CloseButtonText = strings!.T("Close");
        // A null run, when the peer has none, falls into the not-verified case.
        switch (run?.Step)
        {
            case VerifyRuns.Step.Incoming:
                d.Content = Text(strings.T("%@ wants to compare keys with you.", Name(peer)));
                d.PrimaryButtonText = strings.T("Accept");
                break;
            case VerifyRuns.Step.Pieces:
                d.Content = Text(strings.T("Check that %@ sees the same pieces, in the same order:", Name(peer)) + "\n\n"
                    + string.Join("\n", run.Pieces!.Select(p => p.Caption)));
                d.PrimaryButtonText = strings.T("They Match");
                d.SecondaryButtonText = strings.T("They Don't Match");
                break;
            case VerifyRuns.Step.Verified:
                d.Content = Text(strings.T("You have verified %@.", Name(peer)));
                break;
            case VerifyRuns.Step.Failed or VerifyRuns.Step.Cancelled or null:
                d.Content = Text(strings.T("The keys were not verified."));
                break;
            default:
                d.Content = Text(strings.T("Waiting for %@…", Name(peer)));
                break;
        }
        // A redraw of an open dialog ends here; only the call that created it awaits it.
        if (!open) return;
        // It waits on ShowWhenFree with a condition that a client exists and the peer still has a
        // run; afterwards both fields are cleared so the next call builds a new dialog.
        await ShowWhenFree(d, () => client != null && verifyRuns.Runs.ContainsKey(peer), "verify");
        verifyDialog = null;
        verifyDialogPeer = null;
    }

    /// <summary>The dialog's answer to the run's step: accepting an incoming run, or whether the pieces match.</summary>
    private async Task AnswerVerify(string peer, bool yes)
    {
        // Without a client or a run for the peer there is nothing to answer.
        if (client is not { } c || !verifyRuns.Runs.TryGetValue(peer, out var run)) return;
        // Declining an incoming run, or any other step, gives false and so ends as Failed.
        var ok = run.Step switch
        {
            VerifyRuns.Step.Incoming when yes => await Task.Run(() => c.VerifyAccept(peer, run.Id)),
            VerifyRuns.Step.Pieces => await Task.Run(() => c.VerifyConfirm(peer, run.Id, yes)),
            _ => false,
        };
        // An event that came in meanwhile has already moved the run on.
        if (verifyRuns.Runs.GetValueOrDefault(peer) != run)
        {
            // The newer step is drawn instead of being overwritten by this answer.
            ShowVerify(peer);
            return;
        }
        // Accepting waits for the pieces; confirming waits for the peer's side, a mismatch ends the run.
        verifyRuns.Set(peer, run with { Step = !ok ? VerifyRuns.Step.Failed : run.Step == VerifyRuns.Step.Incoming ? VerifyRuns.Step.Waiting
            : yes ? VerifyRuns.Step.Confirmed : VerifyRuns.Step.Failed });
        // Redraws the dialog with the step just set.
        ShowVerify(peer);
    }
}
