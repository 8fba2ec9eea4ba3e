/*
 * Runs the account's password-change and email-change dialogs, each driven by a request sent
 * through the client and a reply that comes back on a client event. Each method subscribes its
 * reply handler before showing its dialog and unsubscribes once the dialog closes, and the handler
 * posts its work to the UI thread through ui. The primary-button handler cancels the close while a
 * step is pending, and a flag moves the dialog to its next step when a reply succeeds. Failure
 * codes from either flow become readable text through PasswordError and EmailError.
 */
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Quatezo.Core;

namespace Quatezo.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Asks the server for a password change; the new password arrives by a
    /// link sent to the registered address.
    /// </summary>
    internal async Task ChangePassword(QuatezoClient c)
    {
      StackPanel body = new() { Spacing = 12 };
      PasswordBox phrase = new() { PlaceholderText = strings.T("Recovery phrase") };
      TextBlock error = new() { TextWrapping = TextWrapping.Wrap };
      body.Children.Add(phrase);
      body.Children.Add(error);
      ContentDialog dialog = new()
      {
        Title = strings.T("Change password"),
        Content = body,
        PrimaryButtonText = strings.T("Continue"),
        CloseButtonText = strings.T("Cancel"),
        XamlRoot = Root.XamlRoot,
        RequestedTheme = Root.ActualTheme,
      };
      bool sent = false;

      // Handles the server's JSON reply on the UI thread. A reply that is not valid JSON is
      // treated as the failure code bad_response, which PasswordError shows as the generic
      // message. A missing expires_in, or one that is not a 32-bit integer, leaves the value at 0.
      void Replied(string json) => ui.TryEnqueue(() =>
      {
        phrase.IsEnabled = true;
        string? failure = null;
        string? status = null;
        string? refreshToken = null;
        string? accessToken = null;
        int expiresIn = 0;
        try
        {
          JsonElement root = JsonDocument.Parse(json).RootElement;
          failure = root.TryGetProperty("error", out JsonElement errorValue)
              ? errorValue.GetString() : null;
          status = root.TryGetProperty("status", out JsonElement statusValue)
              ? statusValue.GetString() : null;
          accessToken = root.TryGetProperty("access_token", out JsonElement accessValue)
              ? accessValue.GetString() : null;
          refreshToken = root.TryGetProperty("refresh_token", out JsonElement refreshValue)
              ? refreshValue.GetString() : null;
          if (root.TryGetProperty("expires_in", out JsonElement expiresValue)
              && expiresValue.TryGetInt32(out int seconds))
            expiresIn = seconds;
        }
        catch (JsonException)
        {
          failure = "bad_response";
        }

        // A failure re-enables Continue and keeps sent false, so the next click sends a fresh
        // request with the phrase still in the box.
        if (!string.IsNullOrEmpty(failure))
        {
          AppLog.Write("change password failed: " + failure);
          error.Text = PasswordError(failure);
          dialog.IsPrimaryButtonEnabled = true;
          return;
        }

        // New tokens replace the stored sign-in only when both arrive and a sign-in is already
        // saved for user. The stored session ID is kept.
        if (!string.IsNullOrEmpty(refreshToken) && !string.IsNullOrEmpty(accessToken))
        {
          SignIn? stored = vault.Load(user);
          if (stored != null)
            vault.Save(user, new SignIn(stored.SessionId, accessToken, refreshToken, expiresIn));
        }

        AppLog.Write("change password: " + (status ?? "done"));
        // From now on Continue closes the dialog for the link step instead of sending another request.
        sent = true;
        body.Children.Clear();
        body.Children.Add(new TextBlock
        {
          Text = strings.T("Check your email"),
          FontSize = 15,
          FontWeight = FontWeights.SemiBold,
        });
        body.Children.Add(new TextBlock
        {
          Text = strings.T("We sent a link to your registered email address. Open it on this device and the app will show your new password and recovery phrase. Nothing changes until you open it."),
          TextWrapping = TextWrapping.Wrap,
          Opacity = 0.7,
        });
        dialog.PrimaryButtonText = strings.T("Continue");
        dialog.CloseButtonText = strings.T("Done");
        dialog.IsPrimaryButtonEnabled = true;
      });

      dialog.PrimaryButtonClick += (_, args) =>
      {
        // Once a successful reply has arrived, this handler does nothing, so the click is not
        // cancelled and the dialog closes with Primary.
        if (sent)
          return;
        // Keeps the dialog open while the request is in flight; the reply handler re-enables the
        // controls, or this one when the request was not sent, since no reply will come.
        args.Cancel = true;
        error.Text = "";
        dialog.IsPrimaryButtonEnabled = false;
        phrase.IsEnabled = false;
        // The phrase is trimmed before sending, so surrounding spaces are not part of it.
        if (!c.ChangePassword(phrase.Password.Trim()))
        {
          phrase.IsEnabled = dialog.IsPrimaryButtonEnabled = true;
          error.Text = strings.T("Could not send the request — check your connection");
        }
      };

      // Unsubscribing after the dialog closes keeps later replies away from a dialog that is gone.
      c.PasswordChanged += Replied;
      var result = await dialog.ShowAsync();
      c.PasswordChanged -= Replied;
      // Continue goes on to the mailed link, which brings the new password and code word.
      if (sent && result == ContentDialogResult.Primary)
      {
        // IsRecovery is set before the redeem flow starts. Pressing Done or Cancel after the reply
        // ends the method without either step.
        IsRecovery = true;
        Flows().StartRedeem();
      }
    }

    /// <summary>
    /// Moves the account to a new email address in two steps: the request,
    /// then the confirmation link sent to the new address.
    /// </summary>
    internal async Task ChangeEmail(QuatezoClient c)
    {
      StackPanel body = new() { Spacing = 12 };
      TextBox email = new() { PlaceholderText = strings.T("New email address") };
      PasswordBox phrase = new() { PlaceholderText = strings.T("Recovery phrase") };
      TextBlock error = new() { TextWrapping = TextWrapping.Wrap };
      body.Children.Add(email);
      body.Children.Add(phrase);
      body.Children.Add(error);
      ContentDialog dialog = new()
      {
        Title = strings.T("Change email"),
        Content = body,
        PrimaryButtonText = strings.T("Continue"),
        CloseButtonText = strings.T("Cancel"),
        IsPrimaryButtonEnabled = false,
        XamlRoot = Root.XamlRoot,
        RequestedTheme = Root.ActualTheme,
      };
      // linkStep turns on once the request is accepted and switches the button to redeeming a
      // token. done turns on once the token is redeemed, and after that clicks are ignored.
      bool linkStep = false;
      bool done = false;
      TextBox? link = null;

      // Continue stays disabled until both fields hold something other than spaces. For example,
      // an email of "  " keeps it off.
      void Validate() =>
        dialog.IsPrimaryButtonEnabled = email.Text.Trim().Length > 0
            && phrase.Password.Trim().Length > 0;

      email.TextChanged += (_, _) => Validate();
      phrase.PasswordChanged += (_, _) => Validate();

      // An empty code means success. A non-empty code leaves the first step in place with its
      // error and re-enables Continue through Validate.
      void Replied(string status, string code) => ui.TryEnqueue(() =>
      {
        email.IsEnabled = phrase.IsEnabled = true;
        if (code.Length > 0)
        {
          AppLog.Write("change email failed: " + code);
          error.Text = EmailError(code);
          Validate();
          return;
        }

        AppLog.Write("change email: " + status);
        linkStep = true;
        body.Children.Clear();
        body.Children.Add(new TextBlock
        {
          Text = strings.T("Check the new address"),
          FontSize = 15,
          FontWeight = FontWeights.SemiBold,
        });
        body.Children.Add(new TextBlock
        {
          Text = strings.T("Open the confirmation link we sent to finish changing your email. This account keeps its current address until you do."),
          TextWrapping = TextWrapping.Wrap,
          Opacity = 0.7,
        });
        link = new TextBox
        {
          PlaceholderText = strings.T("Paste the confirmation link or token"),
        };
        AutomationProperties.SetAutomationId(link, "changeEmail.link");
        // field copies link, so the handler holds a box that is not null.
        TextBox field = link;
        // Redeem is enabled only while the pasted text yields an email_change token.
        link.TextChanged += (_, _) =>
          dialog.IsPrimaryButtonEnabled =
              ConfirmationLink.Token(field.Text, "email_change") != null;
        body.Children.Add(link);
        // The same error block is cleared and placed back under the link box, because Clear
        // removed it.
        error.Text = "";
        body.Children.Add(error);
        dialog.PrimaryButtonText = strings.T("Redeem");
        dialog.IsPrimaryButtonEnabled = false;
      });

      // The handler is async, so Cancel is set before any await. In the link step, a deferral
      // keeps the dialog waiting until the confirmation finishes.
      dialog.PrimaryButtonClick += async (_, args) =>
      {
        if (done)
          return;
        args.Cancel = true;
        error.Text = "";
        if (!linkStep)
        {
          // While offline, the request is not tried and the fields stay editable.
          if (!connected)
          {
            error.Text = strings.T("Not connected");
            return;
          }
          dialog.IsPrimaryButtonEnabled = false;
          email.IsEnabled = phrase.IsEnabled = false;
          if (!c.ChangeEmail(email.Text.Trim(), phrase.Password.Trim()))
          {
            email.IsEnabled = phrase.IsEnabled = true;
            Validate();
            error.Text = strings.T("Could not send the request — check your connection");
          }
          return;
        }

        if (link == null)
          return;
        // The token is read again at click time. Without one, the click does nothing and the
        // dialog stays open.
        string? token = ConfirmationLink.Token(link.Text, "email_change");
        if (token == null)
          return;

        ContentDialogButtonClickDeferral deferral = args.GetDeferral();
        dialog.IsPrimaryButtonEnabled = false;
        link.IsEnabled = false;
        // Server and device are read on the UI thread, so the background task receives only these
        // values and the token.
        Server server = IdentityServer();
        DeviceInfo device = Device();
        try
        {
          await Task.Run(() => Identity.ConfirmEmailChange(server, device, token));
          done = true;
          // The Profile page's Email row shows the own profile, so it is read again with the new address.
          ownProfile?.Refresh();
          body.Children.Clear();
          body.Children.Add(new TextBlock
          {
            Text = strings.T("Email updated"),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
          });
          body.Children.Add(new TextBlock
          {
            Text = strings.T("Your account is now bound to the new address."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
          });
          // An empty primary text hides that button, which leaves only Done to close the dialog.
          dialog.PrimaryButtonText = "";
          dialog.CloseButtonText = strings.T("Done");
        }
        catch (IdentityException e)
        {
          // A failed confirmation keeps the link step open for another try. Only
          // token_expired_or_used gets its own message.
          AppLog.Write("confirm email change failed: " + e.Code);
          error.Text = strings.T(e.Code == "token_expired_or_used"
              ? "This link has expired or was already used."
              : "Something went wrong — try again");
          link.IsEnabled = true;
          dialog.IsPrimaryButtonEnabled = true;
        }
        finally
        {
          // The deferral is completed on both success and failure; otherwise the dialog would keep
          // waiting.
          deferral.Complete();
        }
      };

      c.EmailChanged += Replied;
      await dialog.ShowAsync();
      c.EmailChanged -= Replied;
    }

    /// <summary>The text of a code a password change failed with.</summary>
    private string PasswordError(string code) => strings!.T(code switch
    {
      "codeword_wrong" => "The recovery phrase is wrong.",
      "email_missing" => "Your account has no e-mail address to send the new password to.",
      _ => "Something went wrong — try again",
    });

    /// <summary>The text of a code an e-mail change failed with.</summary>
    private string EmailError(string code) => strings!.T(code switch
    {
      "codeword_wrong" => "The recovery phrase is wrong.",
      "email_invalid" => "This e-mail address is not valid.",
      _ => "Something went wrong — try again",
    });
}
