using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Quatezo.Core;

namespace Quatezo.App;

/// <summary>
/// Creating an account and getting back into one, over the sign-in panel: each step is drawn into
/// FlowHost, with its error under it, and a finished flow signs in as password sign-in does.
/// </summary>
public sealed partial class MainWindow
{
    private AccountFlows? flows;

    private AccountFlows Flows() => flows ??= new AccountFlows(this);

    /// <summary>FlowHost over the sign-in form, in place of the shell: with a flow's step, or empty as the
    /// cover under the key restore panel.</summary>
    private void ShowFlowHost(UIElement? step)
    {
        FlowHost.Children.Clear();
        if (step != null) FlowHost.Children.Add(step);
        FlowHost.Background = PaneBrush();
        Shell.Visibility = Visibility.Collapsed;
        SignInPanel.Visibility = Visibility.Visible;
        FlowHost.Visibility = Visibility.Visible;
    }

    internal sealed class AccountFlows
    {
        readonly MainWindow owner;
        TextBlock error = new();
        // The name and code word of a sign-up in progress, which its mailed link confirms.
        string username = "", phrase = "";

        public AccountFlows(MainWindow window) => owner = window;

        /// <summary>A typed code word as it was given out: lower case, its groups joined by hyphens, whatever
        /// spaces or hyphens were typed between them.</summary>
        public static string Normalized(string typed) =>
            string.Join('-', typed.ToLowerInvariant().Split([' ', '-', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

        string T(string key, params object[] args) => owner.strings!.T(key, args);

        /// <summary>Sign-up: a free name, then the code word and the e-mail address, then the mailed link.</summary>
        public void StartCreate()
        {
            owner.IsRecovery = false;
            var name = new TextBox { PlaceholderText = T("Username"), Text = owner.UserBox.Text.Trim() };
            var next = new Button { Content = T("Next") };
            next.Click += async (_, _) =>
            {
                var user = name.Text.Trim();
                if (user.Length == 0) return;
                var free = false;
                if (!await Run(next, () => free = Identity.CheckUsername(owner.IdentityServer(), owner.Device(), user))) return;
                if (!free)
                {
                    error.Text = Message("username_taken");
                    return;
                }
                username = user;
                phrase = Identity.NewPhrase();
                AskEmail();
            };
            Step(T("Create Account"), name, next);
        }

        void AskEmail()
        {
            var word = new TextBox { Header = T("Code word"), Text = phrase, IsReadOnly = true };
            var email = new TextBox { PlaceholderText = T("E-mail") };
            // The account is registered under this build's terms, so they are accepted before the mail goes out.
            var terms = new CheckBox { Content = T("I accept the terms of use") };
            var send = new Button { Content = T("Send confirmation link"), IsEnabled = false };
            terms.Click += (_, _) => send.IsEnabled = terms.IsChecked == true;
            send.Click += async (_, _) =>
            {
                var address = email.Text.Trim();
                if (address.Length == 0) return;
                if (await Run(send, () => Identity.SubmitEmail(owner.IdentityServer(), owner.Device(), username, address, TermsOfUse.Version)))
                    StartRedeem(T("A confirmation link was sent to %@. Click it, then press Confirm.", address));
            };
            Step(T("Create Account"), Text(T("Write your code word down and keep it safe: it gets your account back.")), word, email, terms, send);
        }

        /// <summary>Forgot password: the user name and code word, or a recovery link by e-mail.</summary>
        public void StartRecovery()
        {
            owner.IsRecovery = true;
            var user = new TextBox { PlaceholderText = T("Username"), Text = owner.UserBox.Text.Trim() };
            var word = new PasswordBox { PlaceholderText = T("Code word") };
            var recover = new Button { Content = T("Continue") };
            recover.Click += async (_, _) =>
            {
                var name = user.Text.Trim();
                if (name.Length == 0 || word.Password.Length == 0) return;
                Registration? done = null;
                if (await Run(recover, () => done = Identity.RecoverByPhrase(owner.IdentityServer(), owner.Device(), name, Normalized(word.Password))))
                    Done(done!);
            };
            var byEmail = new HyperlinkButton { Content = T("I don't have my recovery phrase") };
            byEmail.Click += (_, _) => StartRecoveryByEmail();
            Step(T("Forgot password?"), Text(T("Enter your recovery phrase, or get a confirmation link by email.")), user, word, recover, byEmail);
        }

        public void StartRecoveryByEmail()
        {
            owner.IsRecovery = true;
            var email = new TextBox { PlaceholderText = T("E-mail"), Text = owner.client?.CurrentEmail ?? "" };
            var send = new Button { Content = T("Send confirmation link") };
            send.Click += async (_, _) =>
            {
                var address = email.Text.Trim();
                if (address.Length == 0) return;
                if (await Run(send, () => Identity.RecoverByEmail(owner.IdentityServer(), owner.Device(), address)))
                    StartRedeem(T("Recovery email sent to %@.", address));
            };
            Step(T("Forgot password?"), email, send);
        }

        /// <summary>The mailed link pasted: a recovery link while <see cref="IsRecovery"/>, else a sign-up's.</summary>
        public void StartRedeem() => StartRedeem(T("Paste the confirmation link or token"));

        void StartRedeem(string hint)
        {
            var link = new TextBox { PlaceholderText = T("Paste the confirmation link or token") };
            var confirm = new Button { Content = T("Confirm") };
            confirm.Click += async (_, _) =>
            {
                var recovery = owner.IsRecovery;
                // A link of another kind, such as a recovery link during sign-up, gives no token.
                if (ConfirmationLink.Token(link.Text, recovery ? ConfirmationLink.Recovery : ConfirmationLink.Registration) is not { } token)
                {
                    error.Text = T("This is not the link for this step.");
                    return;
                }
                Registration? done = null;
                if (await Run(confirm, () => done = recovery
                    ? Identity.RecoveryRedeem(owner.IdentityServer(), owner.Device(), token)
                    : Identity.ConfirmRegistration(owner.IdentityServer(), owner.Device(), token, username, phrase)))
                    Done(done!);
            };
            Step(owner.IsRecovery ? T("Forgot password?") : T("Create Account"), Text(hint), link, confirm);
        }

        /// <summary>Shows the password and code word the server gave, then keeps the session and connects.</summary>
        void Done(Registration r)
        {
            var password = new TextBox { Header = T("Password"), Text = r.Password, IsReadOnly = true };
            var word = new TextBox { Header = T("Code word"), Text = r.Phrase, IsReadOnly = true };
            var go = new Button { Content = T("Continue") };
            go.Click += async (_, _) =>
            {
                owner.vault.Save(r.Username, r.Session);
                owner.UserBox.Text = r.Username;
                owner.connSave = true;
                owner.SaveConnection();
                AppSettings.AutoConnect = true;
                username = phrase = "";
                Close();
                // A client signed in already (a recovery from the settings) gives way to the new session.
                if (owner.client != null) await owner.CloseClient();
                await owner.Connect(false);
            };
            Step(T("Keep your password and code word"), password, word, go);
        }

        /// <summary>Draws one step over the sign-in form, with a fresh error line and a way back.</summary>
        void Step(string title, params UIElement[] children)
        {
            error = Text("");
            error.Foreground = owner.NotSentBrush;
            var cancel = new HyperlinkButton { Content = T("Cancel") };
            cancel.Click += (_, _) => Close();
            var panel = Stack(Orientation.Vertical, [Text(title, 24), .. children, error, cancel]);
            panel.Width = 320;
            panel.HorizontalAlignment = HorizontalAlignment.Center;
            panel.VerticalAlignment = VerticalAlignment.Center;
            owner.RestorePanel.Visibility = Visibility.Collapsed;
            owner.ShowFlowHost(panel);
        }

        void Close()
        {
            owner.FlowHost.Children.Clear();
            owner.FlowHost.Visibility = Visibility.Collapsed;
            owner.IsRecovery = false;
            if (owner.client is not { } c) return;
            owner.ShowShell();
            // Keys still waiting for the backup keep their panel.
            owner.ShowRestore(c.KeysState);
        }

        /// <summary>Runs one identity request off the UI thread; its refusal shows as the step's error.</summary>
        async Task<bool> Run(Button button, Action request)
        {
            button.IsEnabled = false;
            error.Text = "";
            try
            {
                await Task.Run(request);
                return true;
            }
            catch (IdentityException e)
            {
                AppLog.Write("account flow: " + e.Code);
                error.Text = Message(e.Code);
                return false;
            }
            finally { button.IsEnabled = true; }
        }

        string Message(string code) => code switch
        {
            "username_taken" => T("This name is taken."),
            "username_not_allowed" => T("This name is not allowed."),
            "username_reserved" => T("This name is reserved."),
            "username_mismatch" => T("This link belongs to another account."),
            "codeword_wrong" => T("Wrong username or code word."),
            "token_expired_or_used" => T("This link has expired or was already used."),
            "email_invalid" => T("This e-mail address is not valid."),
            "email_taken" => T("This e-mail address is already in use."),
            _ => T("Sign-in failed: %@", code),
        };
    }
}
