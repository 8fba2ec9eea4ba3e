/*
 * Builds the dialogs this window shows for changing the account email, regenerating the password,
 * picking an animated avatar, and clearing call or chat history, and looks up the chosen
 * microphone. The prompts build their content in code and show a ContentDialog on the window root
 * in the root's theme. The email and password prompts run client requests on Task.Run. Those two
 * also listen to client events only while their dialog is open, and an event moves the dialog into
 * its second step. After the password dialog closes, its result decides which recovery flow
 * Flows() starts.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Quatezo.Core;
using Quatezo.Core.Calls;
using Windows.Devices.Enumeration;
using WinRT.Interop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace Quatezo.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs in two steps: the first request asks for a link to the new address, and when the client
    /// raises EmailChanged the same dialog turns into a confirm step. Does nothing when there is no
    /// client.
    /// </summary>
    private async Task PromptChangeEmailAsync()
    {
        // The local copy lets every lambda below use the client that was current when the dialog
        // opened, even if the field changes while it is shown.
        var client = this.client;
        if (client is null)
        {
            return;
        }

        var body = new StackPanel { Spacing = TileGap, Width = 380 };
        body.Children.Add(new TextBlock
        {
            Text = this.strings.T(
                "Enter the new email address and your recovery phrase. We'll send a confirmation link to the new address — your account keeps the old one until you open it."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
        });
        var email = new TextBox
        {
            PlaceholderText = this.strings.T("New email address"),
            InputScope = new InputScope
            {
                Names = { new InputScopeName(InputScopeNameValue.EmailSmtpAddress) },
            },
        };
        AutomationProperties.SetAutomationId(email, "changeEmail.email");
        body.Children.Add(email);
        var phrase = new PasswordBox { PlaceholderText = this.strings.T("Recovery phrase"), PasswordRevealMode = PasswordRevealMode.Peek };
        AutomationProperties.SetAutomationId(phrase, "changeEmail.phrase");
        body.Children.Add(phrase);
        var error = new TextBlock { FontSize = 12, Foreground = this.NotSentBrush, TextWrapping = TextWrapping.Wrap };
        body.Children.Add(error);

        var dialog = new ContentDialog
        {
            XamlRoot = this.Root.XamlRoot,
            RequestedTheme = this.Root.ActualTheme,
            Title = this.strings.T("Change Email"),
            Content = body,
            PrimaryButtonText = this.strings.T("Send confirmation link"),
            CloseButtonText = this.strings.T("Close"),
            IsPrimaryButtonEnabled = false,
        };

        // linkStep is false for the send step and becomes true once OnCredentials runs.
        var linkStep = false;
        var done = false;
        email.TextChanged += (_, _) => Update();
        phrase.PasswordChanged += (_, _) => Update();
        void Update()
        {
            // Before the link step this is only a rough check, so "a@b" passes and "ab" does not.
            // In the link step the typed email is not submitted, so the client's current email is
            // required instead. Both steps need a non-empty phrase.
            var submittable = linkStep ? client.CurrentEmail is not null : email.Text.Contains('@');
            dialog.IsPrimaryButtonEnabled = submittable && phrase.Password.Length > 0;
        }
        // Called through client.EmailChanged. It fills both fields with the delivered values,
        // switches to the confirm step, and recolors the error line as a success message.
        void OnCredentials(string deliveredEmail, string deliveredPhrase)
        {
            email.Text = deliveredEmail;
            phrase.Password = deliveredPhrase;
            linkStep = true;
            error.Foreground = this.SentConfirmedBrush;
            error.Text = client.CurrentEmail is { } current
                ? this.strings.T("A confirmation link was sent to %@. Click it, then press Confirm.", current)
                : this.strings.T("A confirmation link was sent to your new address. Click it, then press Confirm.");
            dialog.PrimaryButtonText = this.strings.T("Confirm");
        }
        // Removed again after ShowAsync returns, so later email changes do not reach a closed
        // dialog.
        client.EmailChanged += OnCredentials;
        // The deferral keeps the dialog open while the request runs; setting Cancel keeps it open
        // after a sent request for the confirm step, and on failure so the error shows next to the inputs.
        dialog.PrimaryButtonClick += async (_, a) =>
        {
            var deferral = a.GetDeferral();
            error.Text = "";
            try
            {
                // In the link step the phrase box holds the value delivered to OnCredentials, and
                // ConfirmationLink.Token derives the token for an email change from it. A null
                // token becomes an empty string. A false result from ChangeEmail is turned into an
                // exception, so both failures reach the same catch.
                if (linkStep) await Task.Run(() => Identity.ConfirmEmailChange(IdentityServer(), Device(), ConfirmationLink.Token(phrase.Password, ConfirmationLink.EmailChange) ?? ""));
                else if (!await Task.Run(() => client.ChangeEmail(email.Text, phrase.Password))) throw new InvalidOperationException(this.strings.T("Could not send the request — check your connection"));
                // After a sent request the dialog stays open and waits for the link. After a
                // successful confirm, Cancel stays false, so the dialog closes with the Primary
                // result.
                if (!linkStep)
                {
                    a.Cancel = true;
                    done = true;
                }
            }
            catch (Exception ex)
            {
                // Keeping the dialog open lets the message show under the inputs the user may need
                // to correct.
                a.Cancel = true;
                error.Text = ex.Message;
            }
            finally
            {
                // Completing in finally lets the dialog continue even when the request throws.
                // Without this the button click would never finish.
                deferral.Complete();
            }
        };
        await dialog.ShowAsync();
        client.EmailChanged -= OnCredentials;
    }

    // MARK: - Change password

    private async Task PromptChangePasswordAsync()
    {
        // Does nothing when there is no client, the same as the email prompt.
        var client = this.client;
        if (client is null)
        {
            return;
        }

        var body = new StackPanel { Spacing = TileGap, Width = 380 };
        body.Children.Add(new TextBlock
        {
            Text = this.strings.T(
                "Enter your recovery phrase to generate a new password and a new recovery phrase. We will email you a link: open it on this device to see them."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
        });
        var phrase = new PasswordBox { PlaceholderText = this.strings.T("Recovery phrase"), PasswordRevealMode = PasswordRevealMode.Peek };
        AutomationProperties.SetAutomationId(phrase, "changePassword.phrase");
        body.Children.Add(phrase);
        var error = new TextBlock { FontSize = 12, Foreground = this.NotSentBrush, TextWrapping = TextWrapping.Wrap };
        body.Children.Add(error);

        // Offers a way out for users without a phrase. Its click is handled after the dialog
        // closes, not inside it.
        var noPhrase = new HyperlinkButton { Content = this.strings.T("I don't have my recovery phrase"), Padding = new Thickness(0) };
        AutomationProperties.SetAutomationId(noPhrase, "changePassword.noPhrase");
        body.Children.Add(noPhrase);

        var byEmail = false;
        var dialog = new ContentDialog
        {
            XamlRoot = this.Root.XamlRoot,
            RequestedTheme = this.Root.ActualTheme,
            Title = this.strings.T("Regenerate Password"),
            Content = body,
            PrimaryButtonText = this.strings.T("Regenerate"),
            CloseButtonText = this.strings.T("Close"),
            IsPrimaryButtonEnabled = false,
        };

        // A non-empty phrase is the only condition for enabling the primary button.
        phrase.PasswordChanged += (_, _) => dialog.IsPrimaryButtonEnabled = phrase.Password.Length > 0;
        // Hiding closes the dialog with a result other than Primary, so byEmail, not sent, decides
        // what happens afterwards.
        noPhrase.Click += (_, _) => { byEmail = true; dialog.Hide(); };

        var sent = false;
        // Called through client.PasswordChanged. It puts the delivered password into the phrase
        // box, marks the request as sent, shows a success line, and renames the button to
        // Continue.
        void OnNewCredentials(string password)
        {
            phrase.Password = password;
            sent = true;
            error.Foreground = this.SentConfirmedBrush;
            error.Text = client.CurrentEmail is { } email
                ? this.strings.T("Recovery email sent to %@.", email)
                : this.strings.T("The recovery email has been sent.");
            dialog.PrimaryButtonText = this.strings.T("Continue");
        }
        client.PasswordChanged += OnNewCredentials;

        dialog.PrimaryButtonClick += async (_, a) =>
        {
            var deferral = a.GetDeferral();
            error.Text = "";
            try
            {
                // A false result becomes an exception so it shares the error path below. On
                // success Cancel is not set, so the dialog closes with Primary.
                if (!await Task.Run(() => client.ChangePassword(phrase.Password))) throw new InvalidOperationException(this.strings.T("Could not send the request — check your connection"));
                this.IsRecovery = true;
            }
            catch (Exception ex)
            {
                a.Cancel = true;
                error.Text = ex.Message;
            }
            finally
            {
                deferral.Complete();
            }
        };
        // Result is Primary only when a click handler finished without setting Cancel. The Close
        // button or Hide give a different result.
        var result = await dialog.ShowAsync();
        // Unsubscribed before the branches below, so a late event no longer changes sent.
        client.PasswordChanged -= OnNewCredentials;

        // Redeem starts only if the PasswordChanged event arrived before the dialog closed with
        // Primary. If the request succeeded but no event came, and byEmail is false, neither flow
        // starts.
        if (sent && result == ContentDialogResult.Primary)
        {
            this.IsRecovery = true;
            this.Flows().StartRedeem();
        }
        else if (byEmail)
        {
            // The email route also puts the window into recovery mode before its flow starts.
            this.IsRecovery = true;
            this.Flows().StartRecoveryByEmail();
        }
    }

    // MARK: - Animated avatar

    /// <summary>Let the user pick an animated image or a sticker and use it as the avatar.</summary>
    private async Task PickAnimatedAvatarAsync(Func<ProfileDraft> current, Action<ProfileDraft> set, Button? busy = null)
    {
        // Stays null when the user cancels, so no avatar is set.
        string? chosen = null;
        var dialog = new ContentDialog
        {
            XamlRoot = this.Root.XamlRoot,
            RequestedTheme = this.Root.ActualTheme,
            CloseButtonText = this.strings.T("Cancel"),
        };
        // Hiding the dialog here makes ShowAsync return with the path already stored.
        void Choose(string path)
        {
            chosen = path;
            dialog.Hide();
        }
        // The same Choose callback receives picks of either kind.
        dialog.Content = this.MediaPickerPanel(new[] { "gif", "stickers" }, Choose, Choose, null);
        await dialog.ShowAsync();
        if (chosen is not null)
        {
            // Runs after the picker has closed. busy is passed through unchanged.
            await this.SetAvatarFromFile(chosen, current, set, busy);
        }
    }

    // MARK: - Microphone

    /// <summary>The microphone chosen in settings, or null when none is chosen or it is missing or disabled.</summary>
    private static async Task<DeviceInformation?> ChosenMicrophoneAsync()
    {
        var id = AppSettings.MicrophoneId;
        // An empty setting means no microphone is chosen, so no device lookup is tried.
        if (id.Length == 0)
        {
            return null;
        }
        try
        {
            // A disabled device counts as missing.
            var device = await DeviceInformation.CreateFromIdAsync(id);
            return device is not null && device.IsEnabled ? device : null;
        }
        catch (Exception)
        {
            // A lookup that throws, for example for an id that no longer resolves, yields null
            // instead of an error.
            return null;
        }
    }

    // MARK: - Call history

    /// <summary>Delete the calls the search shows, or the whole call history when nothing is searched.</summary>
    private async void ClearCallHistory()
    {
        // The captured log is compared after the dialog, so a log that was replaced while the
        // prompt was open is left untouched.
        var log = this.callLog;
        if (log is null)
        {
            return;
        }
        // A search of only whitespace counts as no search, so the full-clear wording is used.
        var filtered = this.SearchBox.Text.Trim().Length > 0;
        // The ids are taken before the prompt opens, so the count in the title matches what is
        // deleted. For example, three shown rows give "Delete 3 call(s)?" and delete those three.
        var ids = this.callRows.Select(r => r.Id).ToList();
        var dialog = new ContentDialog
        {
            XamlRoot = this.Root.XamlRoot,
            RequestedTheme = this.Root.ActualTheme,
            Title = filtered
                ? this.strings.T("Delete %lld call(s)? This cannot be undone.", ids.Count)
                : this.strings.T("Clear all call history? This cannot be undone."),
            PrimaryButtonText = this.strings.T(filtered ? "Delete" : "Clear All"),
            CloseButtonText = this.strings.T("Cancel"),
        };
        AutomationProperties.SetAutomationId(dialog, filtered ? "calls.deleteFound" : "calls.clearAll");
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || !ReferenceEquals(this.callLog, log))
        {
            return;
        }
        if (filtered)
        {
            log.Delete(ids);
            // Clearing the search after a filtered delete returns the list to the full history.
            this.SearchBox.Text = "";
        }
        else
        {
            log.Clear();
        }
    }

    // MARK: - Chat history

    /// <summary>Clear a chat's messages, on this side only or on both sides.</summary>
    private async Task ClearHistoryAsync(string peer, bool both)
    {
        var client = this.client;
        if (client is null)
        {
            // Does nothing when there is no client.
            return;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = this.Root.XamlRoot,
            RequestedTheme = this.Root.ActualTheme,
            Title = this.strings.T(both ? "Clear History for Both" : "Clear My History"),
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = both
                    ? this.strings.T("This permanently removes every message in this chat from every device — yours and %@'s. This cannot be undone.", peer)
                    : this.strings.T("This removes every message in this chat from your own devices. %@ keeps their copy.", peer),
            },
            PrimaryButtonText = this.strings.T(both ? "Clear for Both" : "Clear"),
            CloseButtonText = this.strings.T("Cancel"),
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        // Runs in the background and is not awaited, so the method returns as soon as the request
        // starts. The mode is passed to the client as "both" or "self".
        _ = Task.Run(() => client.ClearChat(peer, both ? "both" : "self"));
    }
}
