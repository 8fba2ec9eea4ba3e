/*
 * Declares the fields and constants of the main window class and holds no logic of its own.
 * Because MainWindow is partial, each field here is state that every member of the class can read
 * and write, wherever that member is declared. The constants set size, count and time limits in
 * one place. Nullable reference fields start as null, so any code that reads them must allow for
 * that until they are assigned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Quatezo.Core;
using Quatezo.Core.Calls;
using Quatezo.Core.Store;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Media.Audio;
using Windows.Media.Playback;

namespace Quatezo.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// 262_144 bytes is exactly 256 KiB (256 × 1024), a quarter of MediaMaxBytes below.
    /// </summary>
    private const int AvatarStillMaxBytes = 262_144;
    /// <summary>
    /// CropViewport and CropPreview are in the same unit, so 400 against 64 gives a ratio of 6.25
    /// between the two sizes.
    /// </summary>
    private const double CropViewport = 400d;
    private const double CropPreview = 64d;

    private CallSession? call;
    private WriteableBitmap? remoteBitmap;
    private Image? remoteImage;
    private int remoteSeen;
    private CallLog? callLog;
    private CallHistoryRecorder? callRecorder;
    private Window? callWindow;
    private Grid? incomingLayer;
    private ContentDialog? clearCallDialog;
    private DispatcherQueueTimer? callTicker;
    private MediaPlayer? ringPlayer;
    private long connectedAtMs;
    private bool callEndedHere;
    private bool microphoneSilent;
    private bool callCompact;
    private string? clearAcceptedCallId;
    private int speakerMode;
    private TextBlock? callTimeText;
    private bool shownClearBanner;
    private WriteableBitmap? localBitmap;
    private Image? localImage;
    private int localSeen;
    private bool localDrawPending;
    private Point pipOffset;
    private Action? fitPip;
    private bool remoteDrawPending;
    private SwapChainPanel? remotePanel;
    private Panel? remotePanelHost;
    private int remoteDrawn;
    private long remoteDrawTicks;
    private bool selectingCalls;
    private int unreadShown;
    private string? headerAvatarKey;
    private bool advancedOpen;
    private bool starting;
    private bool disconnecting;
    private string? connectError;
    private string? connectDrawn;
    private bool echDialogOpen;
    private Contacts? contacts;
    private DispatcherQueueTimer? diagnosticTimer;
    private HashSet<string>? emojiMissing;
    private bool emojiProbing;
    /// <summary>
    /// Internal rather than private, so other types in the assembly can read it. The value uses the
    /// XAML font family form: a packaged file URI, then '#', then the family name inside that file.
    /// </summary>
    internal const string EmojiFont = "ms-appx:///Assets/Fonts/NotoColorEmoji_WindowsCompatible.ttf#Noto Color Emoji";
    private Action<string>? idSearch;
    private const int LogLinesShown = 2000;
    private const double MediaMaxWidth = 320d;
    /// <summary>
    /// PhotoMaxSide is unsigned like StickerMaxSide, and 2560 against 512 is a factor of five.
    /// PhotoQuality is stored as a fraction, 0.8, not as a percentage.
    /// </summary>
    private const uint PhotoMaxSide = 2560u;
    private const double PhotoQuality = 0.8;
    /// <summary>
    /// Written in decimal units: 8_000_000 bytes is 8 MB, slightly less than 8 MiB (8,388,608
    /// bytes), unlike the binary sizes such as MediaMaxBytes.
    /// </summary>
    private const long AnimatedMaxBytes = 8_000_000L;
    private const int SpoilerPixels = 16;
    private const uint StickerMaxSide = 512u;
    private MediaLibrary? gifLibrary;
    private MediaLibrary? stickerLibrary;
    private DataTransferManager? shareManager;
    private string? sharing;
    /// <summary>
    /// 16,000 bytes is a decimal count, not 16 KiB (16,384).
    /// </summary>
    private const int PostMaxBytes = 16000;
    /// <summary>
    /// The option count runs from 2 to 10 by value. The question, option and explanation limits are
    /// 300, 100 and 500, so an explanation may be five times as long as one option.
    /// </summary>
    private const int PollMinOptions = 2;
    private const int PollMaxOptions = 10;
    private const int PollMaxQuestion = 300;
    private const int PollMaxOption = 100;
    private const int PollMaxExplanation = 500;
    private const double PostCell = 150d;
    private OwnProfile? ownProfile;
    private ProfileDraft? profileDraft;
    private ProfileDraft? profileBase;
    private bool profileSaving;
    private ProfileMedia? profileMedia;
    private Border? mediaFooter;
    /// <summary>
    /// 1_048_576 bytes is exactly 1 MiB (1024 × 1024), four times AvatarStillMaxBytes.
    /// </summary>
    private const int MediaMaxBytes = 1_048_576;
    private bool mediaEncoding;
    private Action? mediaEnable;
    private const double SlideThreshold = 80d;
    /// <summary>
    /// Both recording limits are in milliseconds: 500 is half a second and 600_000 is ten minutes
    /// (600 × 1000 ms). The largest allowed length is therefore 1,200 times the smallest.
    /// </summary>
    private const long MinRecordingMs = 500L;
    private const long MaxRecordingMs = 600_000L;
    private DispatcherQueueTimer? holdTimer;
    private DispatcherQueueTimer? recordTimer;
    private Point pressedAt;
    private AudioGraph? graph;
    private AudioFrameOutputNode? frameOutput;
    private VoiceRecording? recording;
    private Quatezo.Core.Opus.Encoder? recordingEncoder;
    private FileStream? recordingFile;
    private string? recordingPath;
    private string? recordingId;
    private DateTime recordingStarted;
    /// <summary>
    /// A nullable tuple: null means no value is held, otherwise it pairs a long with a byte array.
    /// Its parts are unnamed, so they are read as Item1 and Item2.
    /// </summary>
    private (long, byte[])? recorded;
    private bool capturing;
    private bool recordingVideo;
    private float videoLevel;
    private Popup? notePopup;
    private WriteableBitmap? noteBitmap;
    private int noteSeen;
    private bool noteDrawPending;
    private string? recordedThumb;
    /// <summary>
    /// NoteOverlayRadius 64 is less than half of NoteOverlaySide 260, so a shape using these two
    /// values as side and corner radius would have rounded corners rather than be a circle.
    /// </summary>
    private const double NoteOverlaySide = 260d;
    private const double NoteOverlayRadius = 64d;
    private Image? noteImage;
    private Rectangle? noteRing;
    private const string SupportAddress = "support@messenger.example";
    private Brush? tabOff;
    private bool listing;
    private string? settingsPage;
    private const double SharedCell = 116d;
    private MediaPlayer? soundPlayer;
    /// <summary>
    /// SidebarMin and SidebarMax bound a range 160 units wide, from 300 to 460.
    /// </summary>
    private const double SidebarMin = 300d;
    private const double SidebarMax = 460d;
    private bool termsShown;
    // True while this device logs itself out, so its own "logged_out" disconnect is not taken for a remote one.
    private bool signingOut;
    private ContentDialog? verifyDialog;
    private string? verifyDialogPeer;
    /// <summary>
    /// MaxVideoSeconds is 180 seconds, three minutes, and MaxVideoBytes is 50_000_000 bytes, 50 MB
    /// in decimal units. MaxLoopSeconds below is a double, one sixth of this video limit.
    /// </summary>
    private const int MaxVideoSeconds = 180;
    private const long MaxVideoBytes = 50_000_000L;
    private const double MaxLoopSeconds = 30d;
    /// <summary>
    /// NoteRadius 50 is a quarter of NoteSide 200, not half, so the same side and radius pairing
    /// holds here as for the overlay values. NoteRing 4 is in the same unit.
    /// </summary>
    private const double NoteSide = 200d;
    private const double NoteRadius = 50d;
    private const double NoteRing = 4d;
    /// <summary>
    /// A nullable tuple pairing a MediaPlayer with an object of any type. Null means no pair is
    /// held, so assigning one value sets or clears both parts together.
    /// </summary>
    private (MediaPlayer, object)? notePlaying;
    /// <summary>The inline view showing the playing note; a chat drawn again hands it to the new view.</summary>
    private VideoNoteRing? noteView;
    private Popup? noteLarge;
    private MediaPlayer? voicePlayer;
    private string? voiceId;
    private DispatcherQueueTimer? voiceTimer;
    private const double TileHeight = 120d;
    private const double TileGap = 12d;
    private const string AppVersion = "1.8.2";
    private Localizer? strings;
    /// <summary>
    /// One of three readonly fields, with ui and searchDelay. Each can be assigned only in a
    /// constructor or field initializer, and after that the reference cannot be replaced.
    /// </summary>
    private readonly SessionVault vault;
    private readonly DispatcherQueue ui;
    private QuatezoClient? client;
    private ChatSession? session;
    private PeerProfiles? profiles;
    private Database? database;
    private readonly DispatcherQueueTimer searchDelay;
    private bool connected;
    private ChatMessage? editing;
    /// <summary>
    /// A nullable tuple of a string and a bool, with unnamed parts; null means nothing is held.
    /// </summary>
    private (string, bool)? pendingPhrase;
    private bool IsRecovery;
    private bool storedSession;
    private bool transferRedrawQueued;
    private StackPanel? foundChannels;
    private int drawing;
    /// <summary>
    /// shownPeer and shownStyle have initializers, unlike the other string fields, which start as
    /// null. Code comparing against them therefore never meets null until something assigns one.
    /// </summary>
    private string shownPeer = "";
    private string shownStyle = "";
    private ScrollViewer? messageViewer;
    private bool quitting;

    private const int ComposerMaxLines = 14;
    private bool selecting;

    /// <summary>
    /// The control fields from here down are non-nullable but have no initializer. Like any
    /// reference field, they hold null until assigned, despite their declared type.
    /// </summary>
    private Grid Root;
    private Grid TitleArea;
    private Border OwnBubbleProbe;
    private Border TheirBubbleProbe;
    private Grid Shell;
    private Grid SignInPanel;
    private Grid FlowHost;
    private TextBox UserBox;
    private PasswordBox PasswordBox;
    private Border SignInAdvanced;
    private Button ConnectButton;
    private ProgressRing SignInBusy;
    private TextBlock SignInError;
    private HyperlinkButton ForgotButton;
    private HyperlinkButton CreateButton;
    private ScrollViewer SettingsHost;
    private Grid NothingOpen;
    private Border LinkBanner;
    private Grid WallpaperLayer;
    private ListView MessageList;
    private Grid SelectBar;
    private StackPanel RoomClosedPanel;
    private Grid ComposerArea;
    private Grid EditStrip;
    private Button AttachButton;
    private Button EmojiButton;
    private RichEditor Composer;
    private Grid RecordingStrip;
    private Button SendButton;
    private Grid RecordButton;
    private Ellipse RecordFill;
    private FontIcon RecordGlyph;
    private MenuFlyout AttachMenu;
    private MenuFlyoutItem AttachMedia;
    private MenuFlyoutItem AttachPhotoFile;
    private MenuFlyoutItem AttachFiles;
    private MenuFlyoutItem AttachPoll;
    private TextBlock EditTitle;
    private TextBlock EditPreview;
    private TextBlock RoomClosedBar;
    private Button RejoinButton;
    private TextBlock RejoinError;
    private Button SelectForward;
    private Button SelectQuote;
    private Button SelectCopy;
    private TextBlock SelectCount;
    private Button SelectDelete;
    private Button SelectCancel;
    private TextBlock SelectDeleteText;
    private TextBlock SelectCopyText;
    private TextBlock SelectQuoteText;
    private TextBlock SelectForwardText;
    private Image WallpaperDots;
    private TextBlock LinkBannerText;
    private TextBox LinkCodeBox;
    private StackPanel RestorePanel;
    private HyperlinkButton RestoreLink;
    private HyperlinkButton ResetLink;
    private TextBlock RestoreHint;
    private PasswordBox RestorePhrase;
    private Button RestoreButton;
    private TextBlock RestoreError;
    private Image LinkQrImage;
    private Button HeaderAvatar;
    private Button WallpaperButton;
    private TextBlock ConnectionLine;
    private Button LockButton;
    private FontIcon VerifiedMark;
    private TextBlock ChatTitleText;
    private FontIcon LockGlyph;
    private Flyout WallpaperMenu;
    private Ellipse HeaderAvatarFill;
    private TextBlock HeaderAvatarText;
    private Image HeaderAvatarPicture;
    private TextBlock SectionTitle;
    private Grid ChatsArea;
    private ListView SettingsList;
    private StackPanel TabSettings;
    private FontIcon TabSettingsIcon;
    private TextBlock TabSettingsText;
    private StackPanel TabCalls;
    private TextBlock TabCallsText;
    private FontIcon TabCallsIcon;
    private Border TabCallsBadge;
    private TextBlock TabCallsBadgeText;
    private StackPanel TabChats;
    private TextBlock TabChatsText;
    private FontIcon TabChatsIcon;
    private Border TabChatsBadge;
    private TextBlock TabChatsBadgeText;
    private StackPanel TabContacts;
    private FontIcon TabContactsIcon;
    private TextBlock TabContactsText;
    private StackPanel EmptyState;
    private ListView ChatList;
    private StackPanel ContactsEmpty;
    private ListView ContactList;
    private StackPanel CallsEmpty;
    private ListView CallList;
    private StackPanel PeoplePanel;
    private TextBlock PeopleTitle;
    private ListView PeopleList;
    private TextBlock CallsEmptyTitle;
    private TextBlock CallsEmptyHint;
    private TextBlock ContactsEmptyTitle;
    private TextBlock ContactsEmptyHint;
    private TextBlock EmptyTitle;
    private TextBlock EmptyHint;
    private TextBox SearchBox;
    private Button NewChatButton;
    private Button ClearCallsButton;
    private Grid CallsSelectBar;
    private Button CallsSelectCancel;
    private TextBlock CallsSelectCount;
    private Button CallsSelectDelete;
    private TextBlock CallsSelectDeleteText;
    private TextBlock ClearCallsText;
}
