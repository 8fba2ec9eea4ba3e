/*
 * Builds the whole window in code and starts the app in a fixed order. The constructor first loads
 * the culture, the strings and the connection settings, then calls BuildLayout, then shows the
 * chats tab and begins connecting. BuildLayout and its builders create every named field and wire
 * its events to handlers in other parts of the class. Several layers share one grid cell and are
 * switched by visibility rather than removed: the sign-in form, the flow host and the restore
 * panel; the chat pane and the settings host; and the sidebar's lists. ShowTab and the settings
 * list decide which of these layers shows, and ApplyStrings rewrites the texts after the language
 * changes.
 */
using System.Globalization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Quatezo.Core;

namespace Quatezo.App;

/// <summary>
/// The window's start: the readonly state, and the layout in code (no .xaml is compiled), assigning
/// every named element of MainWindow.cs.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        // Taken first because the search timer below is created from this queue, so its ticks run
        // on the thread that built the window.
        ui = DispatcherQueue.GetForCurrentThread();
        vault = new SessionVault(Keys());
        // A one-shot 300 ms timer. SearchBox.TextChanged stops and restarts it, so the list
        // refreshes once per pause in typing. For example, three keys pressed 100 ms apart give
        // one refresh 300 ms after the last key.
        searchDelay = ui.CreateTimer();
        searchDelay.Interval = TimeSpan.FromMilliseconds(300);
        searchDelay.IsRepeating = false;
        // The settings tab has no search box, so the tick handles only the three list tabs. On any
        // other tab it does nothing.
        searchDelay.Tick += (_, _) => { if (tab == "calls") ShowCalls(); if (tab == "chats") SortChats(); if (tab == "contacts") ShowContacts(); };
        // An empty AppSettings.Language means the system's UI culture is used. LoadStrings makes
        // the same choice on its own.
        Culture = AppSettings.Language.Length > 0 ? new CultureInfo(AppSettings.Language) : CultureInfo.CurrentUICulture;
        // This must come before BuildLayout, because every builder reads texts through strings!.T.
        strings = LoadStrings();
        connAddr = AppSettings.ConnectionAddress;
        connMode = AppSettings.ConnectionTransport;
        connSkipTls = AppSettings.SkipTls;
        Title = "Quatezo";
        // Content and SetTitleBar below use Root and TitleArea, and those exist only after
        // BuildLayout has run.
        BuildLayout();
        JoinChat();
        Content = Root;
        // With content drawn into the title bar, Root's 32-pixel first row takes that place, and
        // TitleArea becomes the draggable region.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleArea);
        // This sets the tab field, the section title and the tab colours, and fills the chats list
        // before anything is connected.
        ShowTab("chats");
        // The task is discarded, so the constructor returns while connecting goes on.
        _ = Connect(true);
    }

    /// <summary>The strings ship next to the program (Strings/&lt;language&gt;.json).</summary>
    private static string StringsFolder => System.IO.Path.Combine(AppContext.BaseDirectory, "Strings");

    /// <summary>The strings of the chosen language, or of the system's when none is chosen.</summary>
    private static Localizer LoadStrings()
    {
        // Localizer.Pick is given the folder and the culture. Its answer, together with the
        // folder, builds the Localizer.
        var culture = AppSettings.Language.Length > 0 ? new CultureInfo(AppSettings.Language) : CultureInfo.CurrentUICulture;
        return new Localizer(StringsFolder, Localizer.Pick(StringsFolder, culture));
    }

    /// <summary>A language's name in that language ("Deutsch" for "de"), or its code when unknown.</summary>
    private static string NativeName(string code)
    {
        // CultureNotFoundException is the only error caught: an unknown code comes back unchanged,
        // so "xx" shows as "xx".
        try
        {
            var culture = new CultureInfo(code);
            // Title-casing uses the culture's own TextInfo, so a name the culture writes in lower
            // case, such as "français", becomes "Français".
            return culture.TextInfo.ToTitleCase(culture.NativeName);
        }
        catch (CultureNotFoundException) { return code; }
    }

    /// <summary>Puts reloaded strings into the texts the layout was built with.</summary>
    private void ApplyStrings()
    {
        // Only the elements listed here get new texts. Other texts built with strings.T, such as
        // the sign-in links, the restore panel and the empty-chat notice, are not touched by this
        // method.
        TabChatsText.Text = strings!.T("Chats");
        TabCallsText.Text = strings.T("Calls");
        TabContactsText.Text = strings.T("Contacts");
        TabSettingsText.Text = strings.T("Settings");
        SearchBox.PlaceholderText = strings.T("Search");
        PeopleTitle.Text = strings.T("People");
        UserBox.PlaceholderText = strings.T("Username");
        PasswordBox.PlaceholderText = strings.T("Password");
        ConnectButton.Content = strings.T("Sign In");
        AttachMedia.Text = strings.T("Photo or Video");
        AttachPhotoFile.Text = strings.T("Photo as File");
        AttachFiles.Text = strings.T("File");
        AttachPoll.Text = strings.T("Poll");
        SelectCancel.Content = strings.T("Cancel");
        RejoinButton.Content = strings.T("Join");
        // This uses the same tab-to-key mapping as ShowTab, where any unknown tab name falls back
        // to "Chats".
        SectionTitle.Text = strings.T(tab switch { "calls" => "Calls", "contacts" => "Contacts", "settings" => "Settings", _ => "Chats" });
    }

    /// <summary>Redraws the sidebar's lists, after a room is gone or the language changed.</summary>
    private void Refresh()
    {
        // The chats list is redrawn on every call. The calls list is redrawn only while its tab is
        // open.
        SortChats();
        if (tab == "calls") ShowCalls();
    }

    /// <summary>
    /// The key store lives in a "keys" path under the log folder. The constructor hands it to the
    /// SessionVault.
    /// </summary>
    private static IKeyStore Keys() => new ProtectedKeyStore(System.IO.Path.Combine(AppLog.Folder, "keys"));

    /// <summary>
    /// A wrapping text block. Size 14 and full opacity are the defaults, so hints pass a smaller
    /// size and 0.7.
    /// </summary>
    private static TextBlock Text(string text, double size = 14, double opacity = 1) =>
        new() { Text = text, FontSize = size, Opacity = opacity, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// A borderless button with a transparent background, whose only content is a 16-point font
    /// glyph.
    /// </summary>
    private static Button IconButton(string glyph) =>
        new() { Content = new FontIcon { Glyph = glyph, FontSize = 16 }, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new(0) };

    /// <summary>
    /// Adds one column per width, in order. Called with no widths, it gives a grid with a single
    /// cell.
    /// </summary>
    private static Grid Columns(params GridLength[] widths)
    {
        var grid = new Grid();
        foreach (var w in widths) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        return grid;
    }

    /// <summary>
    /// Adds one row per height, in order, the same way as Columns does for columns.
    /// </summary>
    private static Grid Rows(params GridLength[] heights)
    {
        var grid = new Grid();
        foreach (var h in heights) grid.RowDefinitions.Add(new RowDefinition { Height = h });
        return grid;
    }

    /// <summary>
    /// Sets the Grid.Row and Grid.Column attached values and returns the same element, so it can be
    /// placed inline inside Children.Add. The values take effect only once a Grid is the parent.
    /// </summary>
    private static T At<T>(T element, int row, int column = 0) where T : FrameworkElement
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        return element;
    }

    /// <summary>
    /// Children are added in argument order, with 8 pixels between them, which is the spacing for
    /// every stack built here.
    /// </summary>
    private static StackPanel Stack(Orientation orientation, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = orientation, Spacing = 8 };
        foreach (var c in children) panel.Children.Add(c);
        return panel;
    }

    /// <summary>
    /// Looks up a theme brush from the application resources, so the pane colour follows light or
    /// dark theme.
    /// </summary>
    private static Brush PaneBrush() => (Brush)Application.Current.Resources["SolidBackgroundFillColorBaseBrush"];

    private static readonly GridLength Auto = GridLength.Auto;
    private static readonly GridLength Star = new(1, GridUnitType.Star);

    private void BuildLayout()
    {
        // Root has a 32-pixel title row and a star content row. The probes get no row and so sit
        // in row 0, where being collapsed makes them take no space.
        Root = Rows(new GridLength(32), Star);
        TitleArea = new Grid();
        TitleArea.Children.Add(new TextBlock { Text = "Quatezo", FontSize = 12, Margin = new(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        Root.Children.Add(At(TitleArea, 0));
        // The probes are never shown; code reads the bubble paint from them.
        OwnBubbleProbe = new Border { Visibility = Visibility.Collapsed };
        TheirBubbleProbe = new Border { Visibility = Visibility.Collapsed };
        Root.Children.Add(OwnBubbleProbe);
        Root.Children.Add(TheirBubbleProbe);
        // The sign-in panel and the shell share row 1. The shell starts collapsed, so the sign-in
        // panel is what shows first.
        Root.Children.Add(At(BuildSignIn(), 1));
        // The saved sidebar width is clamped. A stored value below SidebarMin or above SidebarMax
        // opens at that limit.
        Shell = Columns(new GridLength(Math.Clamp(AppSettings.SidebarWidth, SidebarMin, SidebarMax)), Star);
        Shell.Visibility = Visibility.Collapsed;
        Shell.Children.Add(At(BuildSidebar(), 0, 0));
        // The grip is added after the sidebar in the same cell, so it is drawn on top of the
        // sidebar.
        Shell.Children.Add(At(SidebarGrip(), 0, 0));
        Shell.Children.Add(At(BuildChatPane(), 0, 1));
        // The settings pages and the empty-chat notice cover the chat pane, so they get its paint.
        SettingsHost = At(new ScrollViewer { Visibility = Visibility.Collapsed, Background = PaneBrush() }, 0, 1);
        // It is added after the chat pane and placed in the same cell, so when visible it covers
        // the pane.
        Shell.Children.Add(SettingsHost);
        Root.Children.Add(At(Shell, 1));
    }

    private Grid BuildSignIn()
    {
        SignInPanel = new Grid();
        UserBox = new TextBox { PlaceholderText = strings!.T("Username") };
        PasswordBox = new PasswordBox { PlaceholderText = strings.T("Password") };
        // Pressing Enter in the password box runs the same sign-in as the button.
        PasswordBox.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) SignInWithPassword(); };
        ConnectButton = new Button { Content = strings.T("Sign In"), HorizontalAlignment = HorizontalAlignment.Stretch };
        ConnectButton.Click += (_, _) => SignInWithPassword();
        SignInBusy = new ProgressRing { IsActive = false, Width = 24, Height = 24 };
        SignInError = Text("");
        SignInError.Foreground = NotSentBrush;
        ForgotButton = new HyperlinkButton { Content = strings.T("Forgot password?") };
        ForgotButton.Click += (_, _) => Flows().StartRecovery();
        CreateButton = new HyperlinkButton { Content = strings.T("Create Account") };
        CreateButton.Click += (_, _) => Flows().StartCreate();
        var advanced = new HyperlinkButton { Content = strings.T("Connection Settings") };
        SignInAdvanced = new Border { Visibility = Visibility.Collapsed };
        // Each opening builds fresh connection fields, and each closing drops them by setting
        // Child to null, so no field survives between openings.
        advanced.Click += (_, _) =>
        {
            advancedOpen = !advancedOpen;
            SignInAdvanced.Child = advancedOpen ? ConnectionFields() : null;
            SignInAdvanced.Visibility = advancedOpen ? Visibility.Visible : Visibility.Collapsed;
        };
        // The form is an ordered vertical stack: heading, credentials, button, busy ring, error
        // line, the two account links, then the connection-settings toggle and its area.
        var form = Stack(Orientation.Vertical, Text(strings.T("Sign In"), 24), UserBox, PasswordBox, ConnectButton,
            SignInBusy, SignInError, Stack(Orientation.Horizontal, ForgotButton, CreateButton), advanced, SignInAdvanced);
        form.Width = 320;
        form.HorizontalAlignment = HorizontalAlignment.Center;
        form.VerticalAlignment = VerticalAlignment.Center;
        SignInPanel.Children.Add(form);
        // Sign-up and recovery flows are put here over the form.
        FlowHost = new Grid { Visibility = Visibility.Collapsed };
        SignInPanel.Children.Add(FlowHost);
        RestoreHint = Text("");
        RestorePhrase = new PasswordBox { PlaceholderText = strings.T("Code word") };
        RestoreButton = new Button { Content = strings.T("Restore") };
        RestoreButton.Click += RestoreButton_Click;
        RestoreError = Text("");
        RestoreError.Foreground = NotSentBrush;
        RestoreLink = new HyperlinkButton { Content = strings.T("Restore by e-mail") };
        RestoreLink.Click += (_, _) => Flows().StartRecoveryByEmail();
        ResetLink = new HyperlinkButton { Content = strings.T("Reset keys") };
        // The handler awaits the confirmation, so any failure in it surfaces inside this event
        // handler.
        ResetLink.Click += async (_, _) => await ConfirmResetKeys();
        // While the keys wait, this device's link code heads the panel, for a device already signed in.
        LinkBannerText = Text("");
        LinkCodeBox = new TextBox { IsReadOnly = true };
        LinkQrImage = new Image { Width = 160, Height = 160 };
        LinkBanner = new Border { Child = Stack(Orientation.Vertical, LinkBannerText, LinkCodeBox, LinkQrImage), Padding = new(12), Visibility = Visibility.Collapsed };
        // The link banner comes first in the stack. The whole restore panel is a third layer in
        // the same cell as the form and the flow host, and it starts collapsed.
        RestorePanel = Stack(Orientation.Vertical, LinkBanner, RestoreHint, RestorePhrase, RestoreButton, RestoreError, RestoreLink, ResetLink);
        RestorePanel.Width = 320;
        RestorePanel.HorizontalAlignment = HorizontalAlignment.Center;
        RestorePanel.VerticalAlignment = VerticalAlignment.Center;
        RestorePanel.Visibility = Visibility.Collapsed;
        SignInPanel.Children.Add(RestorePanel);
        return SignInPanel;
    }

    /// <summary>
    /// The icon and the text are returned through out parameters so that ShowTab can recolour them
    /// and ApplyStrings can retitle them.
    /// </summary>
    private StackPanel Tab(string glyph, string title, out FontIcon icon, out TextBlock text)
    {
        icon = new FontIcon { Glyph = glyph, FontSize = 18 };
        text = new TextBlock { Text = title, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
        // The panel needs a transparent brush rather than none, so that taps anywhere on it, not
        // only on the glyph or the text, raise Tapped.
        var tabPanel = new StackPanel { Spacing = 2, Padding = new(8, 6, 8, 6), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        tabPanel.Children.Add(icon);
        tabPanel.Children.Add(text);
        return tabPanel;
    }

    /// <summary>
    /// A red pill for counts. Height 16 with a radius of 8 makes one digit a circle, while MinWidth
    /// and padding let longer counts stretch it sideways. It sits at the top right of its tab cell
    /// and starts collapsed.
    /// </summary>
    private static Border Badge(out TextBlock text)
    {
        text = new TextBlock { FontSize = 10, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), HorizontalAlignment = HorizontalAlignment.Center };
        return new Border
        {
            Child = text, MinWidth = 16, Height = 16, CornerRadius = new(8), Padding = new(4, 0, 4, 0),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 231, 76, 60)),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
        };
    }

    /// <summary>
    /// The title and hint come back through out parameters for later filling. The panel is centred
    /// and collapsed until a list finds itself empty.
    /// </summary>
    private static StackPanel Empty(out TextBlock title, out TextBlock hint)
    {
        title = Text("", 16);
        hint = Text("", 13, 0.7);
        var panel = Stack(Orientation.Vertical, title, hint);
        panel.VerticalAlignment = VerticalAlignment.Center;
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Visibility = Visibility.Collapsed;
        return panel;
    }

    private static ListView List() => new() { SelectionMode = ListViewSelectionMode.Single, IsItemClickEnabled = true };

    private Grid BuildSidebar()
    {
        // The sidebar has four rows: the header, the search box, the list area that takes the
        // remaining height, and the tab strip at the bottom.
        var sidebar = Rows(Auto, Auto, Star, Auto);
        var header = Columns(Star, Auto, Auto);
        SectionTitle = At(Text(strings!.T("Chats"), 20), 0, 0);
        SectionTitle.Margin = new(12, 4, 0, 4);
        NewChatButton = At(IconButton("\uE70F"), 0, 1);
        var joinByLink = new MenuFlyoutItem { Text = strings.T("Join by Link") };
        joinByLink.Click += (_, _) => _ = JoinDialog("");
        // The new-chat button's flyout holds a single item, which opens the join dialog with an
        // empty link.
        NewChatButton.Flyout = new MenuFlyout { Items = { joinByLink } };
        ClearCallsText = new TextBlock();
        // This button stays hidden here, and ShowTab hides it again on every tab change.
        ClearCallsButton = At(new Button { Content = ClearCallsText, Visibility = Visibility.Collapsed }, 0, 2);
        ClearCallsButton.Click += ClearCalls_Click;
        header.Children.Add(SectionTitle);
        header.Children.Add(NewChatButton);
        header.Children.Add(ClearCallsButton);
        sidebar.Children.Add(At(header, 0));
        SearchBox = At(new TextBox { PlaceholderText = strings.T("Search"), Margin = new(8, 0, 8, 8) }, 1);
        // Each keystroke stops and restarts the debounce timer from the constructor.
        SearchBox.TextChanged += (_, _) => { searchDelay.Stop(); searchDelay.Start(); };
        sidebar.Children.Add(SearchBox);

        // Rows: the tab's list, and under it the people a contacts search found.
        ChatsArea = At(Rows(Star, Auto), 2);
        ChatList = List();
        ChatList.ItemClick += ChatList_ItemClick;
        EmptyState = Empty(out EmptyTitle, out EmptyHint);
        ContactList = List();
        ContactList.ItemClick += ContactList_ItemClick;
        ContactsEmpty = Empty(out ContactsEmptyTitle, out ContactsEmptyHint);
        CallList = List();
        CallList.SelectionMode = ListViewSelectionMode.None;
        CallList.ItemClick += CallList_ItemClick;
        // The calls list is built with selection turned off, yet has a SelectionChanged handler.
        // It is only wired here.
        CallList.SelectionChanged += CallList_SelectionChanged;
        // Rows have no template, so the right-tap handler goes on each row's container.
        CallList.ContainerContentChanging += (_, e) =>
        {
            // Removing the handler before adding it means a recycled container never carries it
            // twice. A container going into the recycle queue is left without it.
            e.ItemContainer.RightTapped -= CallRow_RightTapped;
            if (!e.InRecycleQueue) e.ItemContainer.RightTapped += CallRow_RightTapped;
        };
        CallsEmpty = Empty(out CallsEmptyTitle, out CallsEmptyHint);
        SettingsList = List();
        PeopleTitle = Text(strings.T("People"), 13, 0.7);
        PeopleList = List();
        PeopleList.ItemClick += PeopleList_ItemClick;
        // Only the people panel is placed in row 1. Everything else in the loop below lands in row
        // 0 and overlaps there, switched by visibility.
        PeoplePanel = At(Stack(Orientation.Vertical, PeopleTitle, PeopleList), 1);
        PeoplePanel.Visibility = Visibility.Collapsed;
        CallsSelectCancel = new Button();
        CallsSelectCancel.Click += CallsSelectCancel_Click;
        CallsSelectCount = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        CallsSelectDeleteText = new TextBlock();
        CallsSelectDelete = new Button { Content = CallsSelectDeleteText };
        CallsSelectDelete.Click += CallsSelectDelete_Click;
        CallsSelectBar = Columns(Auto, Star, Auto);
        CallsSelectBar.Children.Add(At(CallsSelectCancel, 0, 0));
        CallsSelectBar.Children.Add(At(CallsSelectCount, 0, 1));
        CallsSelectBar.Children.Add(At(CallsSelectDelete, 0, 2));
        // Aligned to the bottom of row 0, the calls selection bar floats over the lower edge of
        // the calls list.
        CallsSelectBar.VerticalAlignment = VerticalAlignment.Bottom;
        CallsSelectBar.Visibility = Visibility.Collapsed;
        foreach (var e in new UIElement[] { ChatList, EmptyState, ContactList, ContactsEmpty, CallList, CallsEmpty, SettingsList, PeoplePanel, CallsSelectBar })
            ChatsArea.Children.Add(e);
        sidebar.Children.Add(ChatsArea);

        TabChats = Tab("\uE8BD", strings.T("Chats"), out TabChatsIcon, out TabChatsText);
        TabCalls = Tab("\uE717", strings.T("Calls"), out TabCallsIcon, out TabCallsText);
        TabContacts = Tab("\uE77B", strings.T("Contacts"), out TabContactsIcon, out TabContactsText);
        TabSettings = Tab("\uE713", strings.T("Settings"), out TabSettingsIcon, out TabSettingsText);
        TabChatsBadge = Badge(out TabChatsBadgeText);
        TabCallsBadge = Badge(out TabCallsBadgeText);
        TabChats.Tapped += (_, _) => ShowTab("chats");
        // The calls tab goes through TabCalls_Click instead of calling ShowTab directly like the
        // other three tabs.
        TabCalls.Tapped += (s, e) => TabCalls_Click(s, e);
        TabContacts.Tapped += (_, _) => ShowTab("contacts");
        TabSettings.Tapped += (_, _) => ShowTab("settings");
        var tabs = Columns(Star, Star, Star, Star);
        var column = 0;
        // Only the chats and calls tabs get a badge. Each cell grid stacks the tab and its badge,
        // so the badge overlays the tab's top-right corner.
        foreach (var (t, badge) in new (StackPanel, Border?)[] { (TabChats, TabChatsBadge), (TabCalls, TabCallsBadge), (TabContacts, null), (TabSettings, null) })
        {
            // The column counter advances once per tab, which puts the four tabs in the four equal
            // columns.
            var cell = At(new Grid(), 0, column++);
            cell.Children.Add(t);
            if (badge != null) cell.Children.Add(badge);
            tabs.Children.Add(cell);
        }
        // The brush for tabs that are not selected. ShowTab reads it when recolouring.
        tabOff = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        sidebar.Children.Add(At(tabs, 3));
        return sidebar;
    }

    private Grid BuildChatPane()
    {
        // The header goes in row 0 and the messages in row 2. The select bar, the room-closed
        // panel and the composer all share row 3.
        var pane = Rows(Auto, Auto, Star, Auto);
        var header = Columns(Auto, Star, Auto);
        header.Padding = new(8);
        HeaderAvatarFill = new Ellipse { Width = 36, Height = 36 };
        HeaderAvatarText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
        HeaderAvatarPicture = new Image { Width = 36, Height = 36 };
        // The layers are drawn in order: the coloured circle, then the initials, then the picture,
        // which covers both when it has a source.
        var face = new Grid();
        face.Children.Add(HeaderAvatarFill);
        face.Children.Add(HeaderAvatarText);
        face.Children.Add(HeaderAvatarPicture);
        // A corner radius of 18 on a 36-pixel face makes the button round. It stays collapsed
        // until a chat sets it up.
        HeaderAvatar = At(new Button { Content = face, Padding = new(0), BorderThickness = new(0), CornerRadius = new(18), Visibility = Visibility.Collapsed }, 0, 0);
        HeaderAvatar.Click += HeaderAvatar_Click;
        ChatTitleText = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        VerifiedMark = new FontIcon { Glyph = "\uE73E", FontSize = 12, Visibility = Visibility.Collapsed };
        LockGlyph = new FontIcon { Glyph = "\uE72E", FontSize = 12 };
        LockButton = new Button { Content = LockGlyph, Padding = new(4), BorderThickness = new(0), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        LockButton.Click += (_, _) => ShowEncryption();
        ConnectionLine = Text("", 12, 0.7);
        // The title and the line under it open the chat's settings; the lock button inside does not.
        var title = At(Stack(Orientation.Vertical, Stack(Orientation.Horizontal, ChatTitleText, VerifiedMark, LockButton), ConnectionLine), 0, 1);
        title.Spacing = 0;
        title.Margin = new(8, 0, 0, 0);
        // The transparent background lets taps on the gaps between the title and the status line
        // still reach HeaderTitle_Tapped.
        title.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        title.Tapped += HeaderTitle_Tapped;
        WallpaperMenu = new Flyout();
        WallpaperButton = At(IconButton("\uE771"), 0, 2);
        WallpaperButton.Flyout = WallpaperMenu;
        header.Children.Add(HeaderAvatar);
        header.Children.Add(title);
        header.Children.Add(WallpaperButton);
        pane.Children.Add(At(header, 0));

        // The dots image lies under the message list in the same cell, so it shows through as the
        // wallpaper.
        WallpaperLayer = At(new Grid(), 2);
        WallpaperDots = new Image { Stretch = Stretch.None };
        MessageList = new ListView { SelectionMode = ListViewSelectionMode.None };
        // Bubbles align themselves left or right, so each row gets the whole width.
        var rowStyle = new Style(typeof(ListViewItem));
        rowStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        MessageList.ItemContainerStyle = rowStyle;
        // Rows are elements with their MessageRow as DataContext, which whatever was pressed inside inherits;
        // a press that selectable text already handled still counts.
        MessageList.AddHandler(UIElement.RightTappedEvent, new Microsoft.UI.Xaml.Input.RightTappedEventHandler((_, e) => e.Handled |= StartSelecting(e.OriginalSource)), true);
        MessageList.AddHandler(UIElement.HoldingEvent, new Microsoft.UI.Xaml.Input.HoldingEventHandler((_, e) =>
        {
            // A hold raises several events as it progresses. Only the Started state begins
            // selection, so one hold makes one call.
            if (e.HoldingState == Microsoft.UI.Input.HoldingState.Started) e.Handled |= StartSelecting(e.OriginalSource);
        }), true);
        // Selection changes refresh the selection bar only while selecting mode is on.
        MessageList.SelectionChanged += (_, _) => { if (selecting) ShowSelection(); };
        WallpaperLayer.Children.Add(WallpaperDots);
        WallpaperLayer.Children.Add(MessageList);
        pane.Children.Add(WallpaperLayer);

        // The selection bar starts collapsed, like the room-closed panel, and shares row 3 with
        // the composer.
        pane.Children.Add(At(BuildSelectBar(), 3));
        RoomClosedBar = Text("");
        RejoinButton = new Button { Content = strings!.T("Join") };
        // A room left behind is joined again through a new invitation link.
        RejoinButton.Click += (_, _) => _ = JoinDialog("");
        RejoinError = Text("");
        RejoinError.Foreground = NotSentBrush;
        RoomClosedPanel = At(Stack(Orientation.Vertical, RoomClosedBar, RejoinButton, RejoinError), 3);
        RoomClosedPanel.Padding = new(12);
        RoomClosedPanel.Visibility = Visibility.Collapsed;
        pane.Children.Add(RoomClosedPanel);
        pane.Children.Add(At(BuildComposer(), 3));

        // This notice spans all four rows and is added last, so its solid background hides the
        // whole pane until it is collapsed.
        NothingOpen = new Grid { Background = PaneBrush() };
        Grid.SetRowSpan(NothingOpen, 4);
        NothingOpen.Children.Add(new TextBlock { Text = strings.T("Select a chat to start messaging"), Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        pane.Children.Add(NothingOpen);
        return pane;
    }

    private Grid BuildSelectBar()
    {
        // A local helper that returns a glyph button and hands out its label for later text.
        Button SelectButton(string glyph, out TextBlock text)
        {
            text = new TextBlock();
            return new Button { Content = Stack(Orientation.Horizontal, new FontIcon { Glyph = glyph, FontSize = 14 }, text) };
        }
        SelectCancel = new Button { Content = strings!.T("Cancel") };
        SelectCount = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SelectForward = SelectButton("\uE72D", out SelectForwardText);
        SelectQuote = SelectButton("\uE8BD", out SelectQuoteText);
        SelectCopy = SelectButton("\uE8C8", out SelectCopyText);
        SelectDelete = SelectButton("\uE74D", out SelectDeleteText);
        SelectBar = Columns(Auto, Star, Auto);
        SelectBar.Padding = new(8);
        SelectBar.Children.Add(At(SelectCancel, 0, 0));
        SelectBar.Children.Add(At(SelectCount, 0, 1));
        SelectBar.Children.Add(At(Stack(Orientation.Horizontal, SelectForward, SelectQuote, SelectCopy, SelectDelete), 0, 2));
        SelectBar.Visibility = Visibility.Collapsed;
        // Here only Cancel and Quote get click handlers.
        SelectCancel.Click += (_, _) => EndSelecting();
        SelectQuote.Click += SelectQuote_Click;
        return SelectBar;
    }

    private Grid BuildComposer()
    {
        // The composer has two rows: the edit strip on top, and the input line below it.
        ComposerArea = Rows(Auto, Auto);
        ComposerArea.Padding = new(8);
        EditTitle = new TextBlock { FontWeight = FontWeights.SemiBold };
        EditPreview = new TextBlock { Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis };
        EditStrip = At(new Grid { Visibility = Visibility.Collapsed }, 0);
        EditStrip.Children.Add(Stack(Orientation.Vertical, EditTitle, EditPreview));
        // This button shares the strip's single cell and is pushed to the right edge, over the
        // title and the preview.
        var endEdit = IconButton("\uE711");
        endEdit.HorizontalAlignment = HorizontalAlignment.Right;
        endEdit.Click += (_, _) => EndEdit();
        EditStrip.Children.Add(endEdit);
        ComposerArea.Children.Add(EditStrip);

        // The line has five columns. The middle, star-sized column holds the editor, and the
        // recording strip covers it.
        var line = At(Columns(Auto, Auto, Star, Auto, Auto), 1);
        AttachMedia = new MenuFlyoutItem { Text = strings!.T("Photo or Video") };
        AttachPhotoFile = new MenuFlyoutItem { Text = strings.T("Photo as File") };
        AttachFiles = new MenuFlyoutItem { Text = strings.T("File") };
        AttachPoll = new MenuFlyoutItem { Text = strings.T("Poll") };
        AttachMenu = new MenuFlyout();
        foreach (var item in new[] { AttachMedia, AttachPhotoFile, AttachFiles, AttachPoll }) AttachMenu.Items.Add(item);
        AttachButton = At(IconButton("\uE723"), 0, 0);
        AttachButton.Flyout = AttachMenu;
        EmojiButton = At(IconButton("\uE76E"), 0, 1);
        Composer = At(new RichEditor(), 0, 2);
        // A typing signal is sent on every text change: true while the editor holds any text, and
        // false once it is empty.
        Composer.TextChanged += (_, _) => SendOwnTyping(Composer.Text.Length > 0);
        // Recording covers the editor while a voice or video message is held.
        RecordingStrip = At(new Grid { Visibility = Visibility.Collapsed }, 0, 2);
        SendButton = At(IconButton("\uE724"), 0, 3);
        // Other parts take this fill as the accent colour (read marks, own reactions).
        SendButton.Background = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
        SendButton.Foreground = (Brush)Application.Current.Resources["TextOnAccentFillColorPrimaryBrush"];
        SendButton.Click += SendButton_Click;
        RecordFill = new Ellipse { Width = 32, Height = 32 };
        RecordGlyph = new FontIcon { Glyph = "\uE720", FontSize = 16 };
        // The record control is a Grid with a circle and a glyph rather than a Button.
        // RecordButtonEvents wires its input.
        RecordButton = At(new Grid { Width = 36, Height = 36 }, 0, 4);
        RecordButton.Children.Add(RecordFill);
        RecordButton.Children.Add(RecordGlyph);
        foreach (var e in new FrameworkElement[] { AttachButton, EmojiButton, Composer, RecordingStrip, SendButton, RecordButton })
            line.Children.Add(e);
        ComposerArea.Children.Add(line);
        RecordButtonEvents();
        EmojiButtonEvents();
        return ComposerArea;
    }

    /// <summary>Shows a tab's list in the sidebar; the other lists are hidden.</summary>
    private void ShowTab(string name)
    {
        // Any calls selection is ended first, whichever tab is opened, including the calls tab
        // itself.
        EndCallsSelection();
        // Leaving a tab takes its page off the chat pane.
        if (name != tab) CloseSettingsPage();
        tab = name;
        SectionTitle.Text = strings!.T(name switch { "calls" => "Calls", "contacts" => "Contacts", "settings" => "Settings", _ => "Chats" });
        ChatList.Visibility = name == "chats" ? Visibility.Visible : Visibility.Collapsed;
        ContactList.Visibility = name == "contacts" ? Visibility.Visible : Visibility.Collapsed;
        CallList.Visibility = name == "calls" ? Visibility.Visible : Visibility.Collapsed;
        SettingsList.Visibility = name == "settings" ? Visibility.Visible : Visibility.Collapsed;
        // All three empty notices are hidden here. The list methods called below decide whether
        // any of them shows again.
        EmptyState.Visibility = ContactsEmpty.Visibility = CallsEmpty.Visibility = Visibility.Collapsed;
        NewChatButton.Visibility = name == "chats" ? Visibility.Visible : Visibility.Collapsed;
        ClearCallsButton.Visibility = Visibility.Collapsed;
        SearchBox.Visibility = name == "settings" ? Visibility.Collapsed : Visibility.Visible;
        var accent = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"];
        // The open tab's icon and label get the accent brush, and every other tab gets tabOff.
        foreach (var (n, icon, text) in new[] { ("chats", TabChatsIcon, TabChatsText), ("calls", TabCallsIcon, TabCallsText), ("contacts", TabContactsIcon, TabContactsText), ("settings", TabSettingsIcon, TabSettingsText) })
            icon.Foreground = text.Foreground = n == name ? accent : tabOff;
        if (name == "chats") SortChats();
        if (name == "calls") ShowCalls();
        // Contacts are refreshed on every tab change, not only when the contacts tab opens.
        ShowContacts();
        if (name == "settings") ShowSettingsItems();
    }

    private void ShowSettingsItems()
    {
        // Each page: its settingsPage name, the item's text, and what builds it.
        SettingsList.Items.Clear();
        // The eleven items are rebuilt on each visit, so their labels follow the current language.
        foreach (var (tag, label) in new[]
        {
            ("profile", "Profile"),
            ("devices", "Devices"),
            ("privacy", "Privacy"),
            ("storage", "Data and Storage"),
            ("media", "Microphone and Camera"),
            ("voice", "Voice to Text"),
            ("language", "Language"),
            ("connect", "Connection"),
            ("password", "Change Password"),
            ("email", "Change E-mail"),
            ("logout", "Log Out"),
        })
            SettingsList.Items.Add(new ListViewItem { Content = strings!.T(label), Tag = tag });
        // Removing the handler before adding it keeps repeated visits to the settings tab from
        // attaching it more than once. Removing a handler that was never attached does nothing.
        SettingsList.ItemClick -= SettingsList_ItemClick;
        SettingsList.ItemClick += SettingsList_ItemClick;
    }

    private void SettingsList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // A ListViewItem in Items is handed over as itself or as its content.
        var item = SettingsList.Items.OfType<ListViewItem>().FirstOrDefault(i => i == e.ClickedItem || Equals(i.Content, e.ClickedItem));
        // A click whose item has no string tag is ignored.
        if (item?.Tag is not string tag) return;
        // These open a dialog over the current page instead of a page of their own.
        if (tag == "password") { if (client is { } c) _ = ChangePassword(c); return; }
        if (tag == "email") { if (client is { } c) _ = ChangeEmail(c); return; }
        if (tag == "logout") { _ = ConfirmLogoutAsync(); return; }
        settingsPage = tag;
        // "connect" and any other tag not listed here fall through to the connection page.
        SettingsHost.Content = tag switch
        {
            "profile" => ProfilePage(),
            "devices" => DevicesSettings(),
            "privacy" => PrivacyPage(),
            "storage" => StoragePage(),
            "media" => MediaDevicesPage(),
            "voice" => VoicePage(),
            "language" => LanguagePage(),
            _ => ConnectPage(),
        };
        SettingsHost.Visibility = Visibility.Visible;
    }

    /// <summary>Takes the open settings (or chat or contact) page off the chat pane.</summary>
    private void CloseSettingsPage()
    {
        // Clearing the content and the page name puts the chat pane back on top and marks no
        // settings page as open.
        SettingsHost.Content = null;
        SettingsHost.Visibility = Visibility.Collapsed;
        settingsPage = "";
    }
}
