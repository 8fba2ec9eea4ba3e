using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Quatezo.Core;

namespace Quatezo.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Asks for the terms of use when the server says this build's version is not accepted yet. The dialog
    /// cannot be dismissed, and any close but Accept signs the user out.
    /// </summary>
    private async Task AskTermsAsync(QuatezoClient c, string name)
    {
        if (termsShown || client != c) return;
        // An unknown answer is asked again on the next Connected event; it is never taken as accepted.
        var known = TermsOfUse.VersionIn(await Task.Run(() => c.Terms()));
        if (known == null || !TermsOfUse.Pending(known) || termsShown || client != c) return;
        termsShown = true;
        // Before the window has loaded there is no XamlRoot to show the dialog on: wait for it.
        if (Root.XamlRoot == null)
        {
            var loaded = new TaskCompletionSource();
            Root.Loaded += (_, _) => loaded.TrySetResult();
            await loaded.Task;
        }
        var failed = new TextBlock { Text = strings!.T("The terms could not be accepted. Try again."), Foreground = NotSentBrush,
            TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot, RequestedTheme = Root.ActualTheme, Title = strings.T("Terms of Use"),
            Content = Stack(Orientation.Vertical, Text(strings.T("The terms of use have changed. Accept them to keep using Quatezo.")), failed),
            PrimaryButtonText = strings.T("Accept"), SecondaryButtonText = strings.T("Log Out"),
            DefaultButton = ContentDialogButton.Primary,
        };
        var prompt = new TermsPrompt { client = c, failed = failed, name = name };
        dialog.Closing += prompt.Closing;
        var result = await ShowWhenFree(dialog, () => client == c, "terms");
        if (result != ContentDialogResult.Primary && client == c) await SessionEnded(name, wipe: false);
    }

    /// <summary>
    /// Shows the dialog once no other is open (WinUI shows one at a time), trying again each second
    /// while it is still <paramref name="wanted"/>; None when it no longer is.
    /// </summary>
    private static async Task<ContentDialogResult> ShowWhenFree(ContentDialog dialog, Func<bool> wanted, string what)
    {
        while (wanted())
        {
            try { return await dialog.ShowAsync(); }
            catch (Exception e) { AppLog.Write(what + ": " + e.Message); await Task.Delay(1000); }
        }
        return ContentDialogResult.None;
    }

    /// <summary>Accepts the current terms of use when the dialog's primary button is pressed.</summary>
    private sealed class TermsPrompt
    {
        public QuatezoClient client = null!;
        public TextBlock failed = null!;
        public string name = null!;

        internal async void Closing(ContentDialog dialog, ContentDialogClosingEventArgs e)
        {
            // A result of None covers closing without a button, such as Escape, and is refused so
            // the terms must be answered.
            if (e.Result == ContentDialogResult.None)
            {
                e.Cancel = true;
                return;
            }
            if (e.Result != ContentDialogResult.Primary) return;
            // The deferral keeps the dialog open while the terms are fetched off the UI thread.
            var wait = e.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            var version = TermsOfUse.VersionIn(await Task.Run(() => client.Terms("2026-10-04")));
            // If no version is found or it is still pending, the error shows and the dialog stays
            // open for another try.
            if (version == null || TermsOfUse.Pending(version))
            {
                failed.Visibility = Visibility.Visible;
                dialog.IsPrimaryButtonEnabled = true;
                e.Cancel = true;
            }
            else AppSettings.SetTermsAccepted(name, version);
            // The deferral is completed on both paths so the dialog never stays stuck.
            wait.Complete();
        }
    }
}
