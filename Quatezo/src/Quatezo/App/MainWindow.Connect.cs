using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Quatezo.Core;

namespace Quatezo.App;

/// <summary>
/// Sign-in and the connection: the identity server gives the session, SessionVault keeps it, and a
/// ChatSession is opened over the client for it.
/// </summary>
public sealed partial class MainWindow : Window
{
    private DeviceInfo Device() => new(Environment.MachineName, "windows", AppVersion, vault.DeviceSecret());

    private async void SignInWithPassword()
    {
        var user = UserBox.Text.Trim();
        var password = PasswordBox.Password;
        if (user.Length == 0 || password.Length == 0 || starting) return;
        SignInError.Text = "";
        SignInBusy.IsActive = true;
        ConnectButton.IsEnabled = false;
        try
        {
            var server = IdentityServer();
            var device = Device();
            vault.Save(user, await Task.Run(() => Identity.Login(server, device, user, password)));
            connSave = true;
            SaveConnection();
            AppSettings.AutoConnect = true;
            PasswordBox.Password = "";
            await Connect(false);
        }
        catch (IdentityException e)
        {
            AppLog.Write("sign in: " + e.Code);
            SignInError.Text = e.Code switch
            {
                "invalid_credentials" => strings!.T("Wrong username or password."),
                "rate_limited" => strings!.T("Too many attempts. Try again in %lld seconds.", e.RetryAfter),
                _ => strings!.T("Sign-in failed: %@", e.Code),
            };
        }
        finally
        {
            SignInBusy.IsActive = false;
            ConnectButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the client and the ChatSession for the last account's stored session and connects.
    /// <paramref name="stored"/>: the session comes from an earlier run, so it is renewed first; with
    /// none stored, the sign-in panel stays.
    /// </summary>
    private async Task Connect(bool stored)
    {
        if (starting || client != null) return;
        var name = vault.User;
        if (string.IsNullOrEmpty(name) || vault.Load(name) is not { } signIn || (stored && !AppSettings.AutoConnect))
        {
            ShowSignIn();
            return;
        }
        starting = true;
        connectError = "";
        RedrawConnectPage();
        try
        {
            var device = Device();
            if (stored)
            {
                var identity = IdentityServer();
                signIn = await Task.Run(() => Identity.Refresh(identity, device, signIn.SessionId, signIn.RefreshToken));
                vault.Save(name, signIn);
            }
            var server = ClientServer();
            var keys = Keys();
            var downloads = DownloadFolder(name);
            Directory.CreateDirectory(downloads);
            // The GIFs and stickers downloaded into the account's folder, as the media picker lists them.
            gifLibrary = new MediaLibrary(downloads, MediaPayload.Gif);
            stickerLibrary = new MediaLibrary(downloads, MediaPayload.Sticker);
            // The ECH config belongs to the server, so it is kept under the server's host name.
            var host = ConnectionDefaults.Host(server.Address);
            var echConfig = AppSettings.EchConfig(host);
            var c = await Task.Run(() => QuatezoClient.Open(server, device, name, signIn, keys, downloads, echConfig));
            c.Connected += () => ui.TryEnqueue(() => { connected = true; ShowConnection(); _ = AskTermsAsync(c, name); });
            c.Disconnected += reason => ui.TryEnqueue(() =>
            {
                AppLog.Write("disconnected: " + reason);
                connected = false;
                ShowConnection();
                // Signed out or erased from another device, or the account is gone: this device's session ends too.
                if (client == c && !signingOut && reason is "remote_logout" or "remote_wipe" or "logged_out" or "account_deleted")
                    _ = SessionEnded(name, wipe: reason is "remote_wipe" or "account_deleted");
            });
            c.EchBlocked += () => ui.TryEnqueue(() => _ = ConfirmCertificateFailure(host));
            WatchKeys(c);
            client = c;
            session = new ChatSession(c, name, keys, DatabasePath(name));
            session.VideosOnMetered = AppSettings.VideosOnMetered;
            session.Chats.ShowRead = AppSettings.ReadReceipts;
            // Media kept past the chosen days goes when the session opens, not only when the choice changes.
            var opened = session;
            _ = Task.Run(() => opened.RemoveExpiredMedia(AppSettings.KeepMediaDays));
            database = session.Db;
            contacts = session.Contacts;
            profiles = session.PeerProfiles;
            ownProfile = session.OwnProfile;
            // The photo gallery is the screen's to attach (OwnProfile.Media).
            profileMedia = new ProfileMedia(c);
            ownProfile.Media = profileMedia;
            WatchSession(session);
            ShowShell();
            SortChats();
            if (await Task.Run(c.Connect) is { } error)
            {
                AppLog.Write("connect: " + error);
                connectError = error;
            }
            else
            {
                AppSettings.SetEchConfig(host, c.EchConfig);
                _ = AskTermsAsync(c, name);
            }
        }
        catch (IdentityException e)
        {
            AppLog.Write("session renewal: " + e.Code);
            // A session the server has ended cannot be renewed: sign in again.
            if (e.Wipe || e.Code == "token_expired_or_used") vault.DropSession(name);
            connectError = e.Code;
            ShowSignIn(strings!.T("Sign-in failed: %@", e.Code));
        }
        catch (InvalidOperationException e)
        {
            AppLog.Write("client: " + e.Message);
            connectError = e.Message;
            // A client opened before the session failed is closed, so the next Connect starts afresh.
            await CloseClient();
            ShowSignIn(e.Message);
        }
        finally
        {
            starting = false;
            ShowConnection();
            RedrawConnectPage();
        }
    }

    /// <summary>
    /// Closes the client and connects again, reading the connection settings and the ECH config of
    /// the server <paramref name="host"/> anew.
    /// </summary>
    private async Task Reconnect(string host)
    {
        AppLog.Write("reconnect: " + host);
        await CloseClient();
        await Connect(true);
    }

    /// <summary>Ends the connection; the stored session stays, so Connect can take it up again.</summary>
    private async Task CloseClient()
    {
        if (client is not { } c) return;
        // The call goes with its client.
        CloseCall();
        disconnecting = true;
        RedrawConnectPage();
        client = null;
        connected = false;
        // The terms are asked again for the next client.
        termsShown = false;
        // The client goes first, so no event reaches the store once it is closed.
        await Task.Run(c.Dispose);
        session?.Dispose();
        session = null;
        gifLibrary = stickerLibrary = null;
        database = null;
        contacts = null;
        profiles = null;
        ownProfile = null;
        profileMedia = null;
        callLog = null;
        disconnecting = false;
        ShowConnection();
        RedrawConnectPage();
    }

    /// <summary>Removes what this device keeps of an account: its session, database and downloads.</summary>
    private void WipeAccount(string name)
    {
        vault.Forget(name);
        File.Delete(DatabasePath(name));
        var downloads = DownloadFolder(name);
        if (Directory.Exists(downloads)) Directory.Delete(downloads, true);
    }

    private static string DatabasePath(string name) => Path.Combine(AppLog.Folder, name + ".db");
    private static string DownloadFolder(string name) => Path.Combine(AppLog.Folder, "downloads", name);

    private void ShowSignIn(string error = "")
    {
        Shell.Visibility = Visibility.Collapsed;
        SignInPanel.Visibility = Visibility.Visible;
        SignInError.Text = error;
        if (UserBox.Text.Length == 0) UserBox.Text = vault.User ?? "";
    }

    private void ShowShell()
    {
        SignInPanel.Visibility = Visibility.Collapsed;
        Shell.Visibility = Visibility.Visible;
        NothingOpen.Visibility = openPeer == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowConnection() =>
        ConnectionLine.Text = connected ? "" : starting ? strings!.T("Connecting…") : strings!.T("Waiting for network…");

    private StackPanel SettingsPage(string title)
    {
        var page = new StackPanel { Spacing = 12, Padding = new(24), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        page.Children.Add(new TextBlock { Text = title, FontSize = 24, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        return page;
    }

    /// <summary>The server address, transport and TLS check, as the sign-in panel and the connection page edit them.</summary>
    private StackPanel ConnectionFields()
    {
        var address = new TextBox { Header = strings!.T("Server"), Text = connAddr, PlaceholderText = ConnectionDefaults.DefaultHost };
        address.TextChanged += (_, _) => connAddr = address.Text;
        var transport = new ComboBox { Header = strings.T("Transport"), ItemsSource = ConnectionDefaults.Transports, SelectedItem = connMode };
        transport.SelectionChanged += (_, _) => connMode = transport.SelectedItem as string ?? "auto";
        var skipTls = new CheckBox { Content = strings.T("Skip TLS verification"), IsChecked = connSkipTls };
        skipTls.Click += (_, _) => connSkipTls = skipTls.IsChecked == true;
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(address);
        panel.Children.Add(transport);
        panel.Children.Add(skipTls);
        return panel;
    }

    private StackPanel ConnectPage()
    {
        connectDrawn = ConnectState();
        var page = SettingsPage(strings!.T("Connection"));
        page.Children.Add(ConnectionFields());
        var status = connected ? strings.T("Connected") : starting ? strings.T("Connecting…")
            : disconnecting ? strings.T("Disconnecting…") : client == null ? strings.T("Not connected") : strings.T("Waiting for network…");
        page.Children.Add(new TextBlock { Text = status });
        if (connectError is { Length: > 0 } error)
            page.Children.Add(new TextBlock { Text = error, Foreground = NotSentBrush, TextWrapping = TextWrapping.Wrap });
        var apply = new Button { Content = strings.T("Save and Reconnect"), IsEnabled = !starting && !disconnecting };
        apply.Click += async (_, _) =>
        {
            connSave = true;
            SaveConnection();
            await Reconnect(ConnectionDefaults.Host(ClientServer().Address));
        };
        page.Children.Add(apply);
        return page;
    }

    private async Task ConfirmCertificateFailure(string host)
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
        // Standard mode clears the saved ECH config for this host before reconnecting, so the
        // retry runs without ECH.
        if (answer == ContentDialogResult.Secondary) AppSettings.SetEchConfig(host, "");
        await Reconnect(host);
    }
}
