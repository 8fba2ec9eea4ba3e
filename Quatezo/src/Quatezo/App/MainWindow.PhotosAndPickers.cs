/*
 * Builds the profile Photos section and runs the file, chat-forward and language pickers.
 * PhotosSection hands back a lazy sequence: heading, then the photo strip with its Add Photo row,
 * then a footnote, all wired to one PhotoStripHandlers object. Only a pass beyond the footnote
 * refreshes the tiles and sets the Add button's enabled state. Each picker is a hand-written async
 * method: a struct saves its state (-1 starting, 0 awaiting the picker or dialog, -2 done) and
 * completes its builder's task once. Pick and PickFiles log picker failures and return null or an
 * empty list instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Quatezo.Core;
using Quatezo.Native;

namespace Quatezo.App;

public sealed partial class MainWindow
{
	/// <summary>
	/// The strip's tiles, in the order shown. Null when no Photos section has been built, or while
	/// it is being rebuilt.
	/// </summary>
	private ObservableCollection<MediaTile>? mediaTiles;

	/// <summary>The profile's photos section: heading, the strip with "Add Photo", footnote (nothing without profile media).</summary>
	private IEnumerable<UIElement> PhotosSection(ProfileDraft d) => new PhotosSectionIterator(-2) { owner = this, draftArgument = d };

	private sealed partial class PhotosSectionIterator : IEnumerable<UIElement>, System.Collections.IEnumerable, IEnumerator<UIElement>, System.Collections.IEnumerator, IDisposable
	{
		/// <summary>
		/// -2 until GetEnumerator is called, 0 ready to start, 1 to 3 paused after a yield, -1
		/// while running or once finished.
		/// </summary>
		private int state;

		private UIElement current = null!;

		/// <summary>
		/// Only the creating thread may reuse this object as its own enumerator; see GetEnumerator.
		/// </summary>
		private readonly int initialThreadId;

		public MainWindow owner = null!;

		public ProfileDraft draftArgument = null!;

		/// <summary>
		/// The draft for this pass, copied from draftArgument in GetEnumerator.
		/// </summary>
		private ProfileDraft d = null!;

		/// <summary>
		/// Built anew on each pass, so every strip and Add button gets its own handlers.
		/// </summary>
		private PhotoStripHandlers handlers = null!;

		public PhotosSectionIterator(int state)
		{
			this.state = state;
			initialThreadId = Environment.CurrentManagedThreadId;
		}

		void IDisposable.Dispose()
		{
		}

		/// <summary>
		/// Each call yields the next element. The fourth call does the final setup and returns
		/// false.
		/// </summary>
		bool System.Collections.IEnumerator.MoveNext()
		{
			switch (state)
			{
			default:
				return false;
			case 0:
				state = -1;
				handlers = new PhotoStripHandlers();
				handlers.owner = owner;
				// Cleared first, so that if the section yields nothing, later code sees no tiles.
				owner.mediaTiles = null;
				handlers.media = owner.profileMedia;
				// With no profile media, or a client that does not report support, the section is
				// empty and the closing setup in case 3 never runs.
				if (handlers.media == null || owner.client?.SupportsProfileMedia != true)
				{
					return false;
				}
				current = Heading(owner.strings.T("Photos"));
				state = 1;
				return true;
			case 1:
			{
				state = -1;
				StackPanel stackPanel = new StackPanel
				{
					Spacing = 10.0,
					Padding = new Thickness(TileGap)
				};
				// Only Id is set, in the draft's media order. The template's Picture binding shows
				// the image.
				owner.mediaTiles = new ObservableCollection<MediaTile>(d.Media.Select((ProfileMediaItem i) => new MediaTile
				{
					Id = i.Id
				}));
				ListView listView = new ListView
				{
					ItemsSource = owner.mediaTiles,
					SelectionMode = ListViewSelectionMode.None,
					IsItemClickEnabled = true,
					CanReorderItems = true,
					CanDragItems = true,
					AllowDrop = true,
					Height = 84.0
				};
				ScrollViewer.SetHorizontalScrollMode(listView, ScrollMode.Enabled);
				ScrollViewer.SetHorizontalScrollBarVisibility(listView, ScrollBarVisibility.Hidden);
				ScrollViewer.SetVerticalScrollMode(listView, ScrollMode.Disabled);
				// The template makes the strip lay tiles out in one horizontal row, which the
				// scroll settings above let the user scroll sideways.
				listView.ItemsPanel = (ItemsPanelTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><ItemsStackPanel Orientation='Horizontal' /></ItemsPanelTemplate>");
				// ThemeResource QuatezoSeparator must resolve from the resources in scope when
				// the template is applied, otherwise the tile background fails to load.
				listView.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Border Width='72' Height='72' CornerRadius='10' Background='{ThemeResource QuatezoSeparator}'><Image Source='{Binding Picture}' Stretch='UniformToFill' /></Border></DataTemplate>");
				// Item padding and minimum width are removed, so each item is the 72-pixel tile
				// plus an 8-pixel right margin.
				listView.ItemContainerStyle = (Style)Microsoft.UI.Xaml.Markup.XamlReader.Load("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListViewItem'><Setter Property='Padding' Value='0' /><Setter Property='Margin' Value='0,0,8,0' /><Setter Property='MinWidth' Value='0' /></Style>");
				Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(listView, "profileMedia.strip");
				// The three handlers share the handlers object's media and Add button with
				// EnableAdd.
				listView.ItemClick += handlers.OnTileClick;
				listView.DragItemsCompleted += handlers.OnDragCompleted;
				listView.RightTapped += handlers.OnTileRightTapped;
				// With no photos yet, the strip collapses and only the Add Photo row shows.
				listView.Visibility = ((d.Media.Count > 0) ? Visibility.Visible : Visibility.Collapsed);
				stackPanel.Children.Add(listView);
				Grid grid = new Grid();
				grid.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = new GridLength(1.0, GridUnitType.Star)
				});
				grid.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = GridLength.Auto
				});
				Button button = new Button();
				button.Content = owner.strings.T("Add Photo");
				// The text takes the send button's background brush. The resource overrides below
				// keep that colour and a transparent background on hover and press.
				button.Foreground = owner.SendButton.Background;
				button.Background = new SolidColorBrush(Colors.Transparent);
				button.BorderThickness = new Thickness(0.0);
				button.Padding = new Thickness(0.0);
				handlers.add = button;
				string[] keys = new string[2] { "ButtonForegroundPointerOver", "ButtonForegroundPressed" };
				foreach (string key in keys)
				{
					handlers.add.Resources[key] = owner.SendButton.Background;
				}
				keys = new string[4] { "ButtonBackgroundPointerOver", "ButtonBackgroundPressed", "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed" };
				foreach (string key in keys)
				{
					handlers.add.Resources[key] = new SolidColorBrush(Colors.Transparent);
				}
				Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(handlers.add, "profileMedia.add");
				handlers.add.Click += handlers.OnAddClick;
				grid.Children.Add(handlers.add);
				// Left empty here and put in the auto-width column to the right of Add Photo. It
				// is stored on the window so it can be reached after the section is built.
				owner.mediaFooter = new Border
				{
					VerticalAlignment = VerticalAlignment.Center
				};
				Grid.SetColumn(owner.mediaFooter, 1);
				grid.Children.Add(owner.mediaFooter);
				stackPanel.Children.Add(grid);
				current = Group(stackPanel);
				state = 2;
				return true;
			}
			case 2:
				state = -1;
				current = Footnote(owner.strings.T("Up to 10 photos and GIFs. They are shown to those who can see your profile photo."));
				state = 3;
				return true;
			case 3:
				state = -1;
				// This runs only when the caller moves past the footnote, after the tiles
				// collection and footer exist.
				owner.ShowMedia();
				// Stored on the window so the Add button's enabled state can be rechecked later,
				// for example after encoding ends.
				owner.mediaEnable = handlers.EnableAdd;
				handlers.EnableAdd();
				return false;
			}
		}

		UIElement IEnumerator<UIElement>.Current
		{
			[DebuggerHidden]
			get
			{
				return current;
			}
		}

		[DebuggerHidden]
		void System.Collections.IEnumerator.Reset()
		{
			throw new NotSupportedException();
		}

		object System.Collections.IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return current;
			}
		}

		[DebuggerHidden]
		IEnumerator<UIElement> IEnumerable<UIElement>.GetEnumerator()
		{
			PhotosSectionIterator iterator;
			// On the first call, from the creating thread, this object is its own enumerator, with
			// no extra allocation.
			if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
			{
				state = 0;
				iterator = this;
			}
			else
			{
				// A second enumeration, or one from another thread, gets a fresh iterator, so the
				// section is built again from the heading.
				iterator = new PhotosSectionIterator(0);
				iterator.owner = owner;
			}
			iterator.d = draftArgument;
			return iterator;
		}

		[DebuggerHidden]
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<UIElement>)this).GetEnumerator();
		}
	}

	/// <summary>One file of the given types, picked by the user; null when cancelled or failed.</summary>
	private Task<string> Pick(string[] types)
	{
		// Starts the picker flow at once. The task ends with a path or null; picker errors never
		// fault it.
		var machine = new PickStateMachine { builder = AsyncTaskMethodBuilder<string>.Create(), owner = this, types = types, state = -1 };
		machine.builder.Start(ref machine);
		return machine.builder.Task;
	}

	/// <summary>What the photos strip's handlers share.</summary>
	private sealed class PhotoStripHandlers
	{
		public MainWindow owner = null!;

		public ProfileMedia? media;

		public Button add = null!;

		/// <summary>A tap shows the photos large, from the tapped one.</summary>
		internal void OnTileClick(object sender, ItemClickEventArgs e)
		{
			// Passes every tile id in strip order and the tapped tile's index. Tapping the third
			// of five tiles opens the viewer at index 2.
			if (media != null && e.ClickedItem is MediaTile tile && owner.mediaTiles is { } tiles)
				_ = owner.ShowPhotoViewer(media, [.. tiles.Select(t => t.Id)], tiles.IndexOf(tile), owner.user, own: true);
		}

		/// <summary>A drag has reordered the strip: the new order is sent.</summary>
		internal void OnDragCompleted(ListViewBase sender, DragItemsCompletedEventArgs e)
		{
			// The strip reorders mediaTiles in place during a drag, so reading it now gives the
			// new order.
			if (owner.mediaTiles is { } tiles) media?.Order([.. tiles.Select(t => t.Id)]);
		}

		/// <summary>A right tap on a photo offers to delete it.</summary>
		internal void OnTileRightTapped(object sender, RightTappedRoutedEventArgs e)
		{
			// No menu while a media change is running. The tile is taken from the data context of
			// the element under the pointer, so taps outside a tile are ignored.
			if (media == null || media.Changing || (e.OriginalSource as FrameworkElement)?.DataContext is not MediaTile tile) return;
			var menu = new MenuFlyout();
			var delete = new MenuFlyoutItem { Text = owner.strings!.T("Delete"), Foreground = owner.NotSentBrush };
			// The strip is redrawn straight after the delete request.
			delete.Click += (_, _) => { media.Delete(tile.Id); owner.ShowMedia(); };
			menu.Items.Add(delete);
			menu.ShowAt((FrameworkElement)e.OriginalSource);
			// Marked handled so the right tap goes no further once the menu is open.
			e.Handled = true;
		}

		internal async void OnAddClick(object sender, RoutedEventArgs e)
		{
			await owner.AddProfileMedia();
		}

		/// <summary>Adding is offered while there is room and no change or encoding is under way.</summary>
		internal void EnableAdd()
		{
			// Example: with three tiles, no encoding and no change running, Add is enabled if 3 is
			// below MediaMaxItems. A missing tiles collection counts as zero.
			add.IsEnabled = media != null && !owner.mediaEncoding && !media.Changing && (owner.mediaTiles?.Count ?? 0) < MediaMaxItems;
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private struct PickStateMachine : IAsyncStateMachine
	{
		/// <summary>
		/// -1 before the first step, 0 while waiting on the picker, -2 when done.
		/// </summary>
		public int state;

		public AsyncTaskMethodBuilder<string> builder;

		public MainWindow owner;

		public string[] types;

		private TaskAwaiter<Microsoft.Windows.Storage.Pickers.PickFileResult> pendingAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			// The state is read once. 0 means this call resumes after the picker finished.
			int currentState = state;
			string result;
			try
			{
				try
				{
					Microsoft.Windows.Storage.Pickers.FileOpenPicker fileOpenPicker;
					TaskAwaiter<Microsoft.Windows.Storage.Pickers.PickFileResult> awaiter;
					if (currentState != 0)
					{
						// The picker is tied to this window's AppWindow id.
						fileOpenPicker = new Microsoft.Windows.Storage.Pickers.FileOpenPicker(owner.AppWindow.Id);
						foreach (string item in types)
						{
							fileOpenPicker.FileTypeFilter.Add(item);
						}
						// A result that is already done skips the suspend and falls through to
						// GetResult.
						awaiter = fileOpenPicker.PickSingleFileAsync().GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							currentState = state = 0;
							pendingAwaiter = awaiter;
							// Saves the awaiter and state first, so the resumed MoveNext takes the
							// else branch and reads the result.
							builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(TaskAwaiter<Microsoft.Windows.Storage.Pickers.PickFileResult>);
						currentState = state = -1;
					}
					// A cancelled pick gives a null result, so the path is null.
					result = awaiter.GetResult()?.Path;
				}
				catch (Exception ex)
				{
					// Any picker failure is logged and turned into null. The caller only ever sees
					// a path or null.
					AppLog.Write("picker: " + ex.Message);
					result = null;
				}
			}
			catch (Exception exception)
			{
				// Reached only if the logging itself throws. The task then faults.
				state = -2;
				builder.SetException(exception);
				return;
			}
			state = -2;
			builder.SetResult(result);
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>Asks where to forward the messages of the open chat, then forwards them there.</summary>
	private Task ForwardMessages(IReadOnlyList<ChatMessage> messages)
	{
		// Returns the task at its first wait. Forwarding itself runs after the dialog closes and
		// is not awaited.
		var machine = new ForwardMessagesStateMachine { builder = AsyncTaskMethodBuilder.Create(), owner = this, messages = messages, state = -1 };
		machine.builder.Start(ref machine);
		return machine.builder.Task;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct ForwardMessagesStateMachine : IAsyncStateMachine
	{
		public int state;

		public AsyncTaskMethodBuilder builder;

		public MainWindow owner;

		public IReadOnlyList<ChatMessage> messages;

		private ForwardPicker picker;

		private TaskAwaiter<ContentDialogResult> pendingAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int currentState = state;
			try
			{
				StackPanel stackPanel;
				(TextBox, StackPanel) idField;
				TaskAwaiter<ContentDialogResult> awaiter;
				if (currentState != 0)
				{
					picker = new ForwardPicker();
					picker.owner = owner;
					picker.messages = messages;
					picker.s = owner.session;
					// Without a session or messages there is nothing to forward: the task ends
					// quietly with no dialog.
					if (picker.s == null || picker.messages.Count == 0)
					{
						state = -2;
						picker = null;
						builder.SetResult();
						return;
					}
					// The chat being read is the source. With no open chat, nothing happens.
					picker.from = owner.openPeer;
					if (picker.from == null)
					{
						state = -2;
						picker = null;
						builder.SetResult();
						return;
					}
					// Target starts null, so closing the dialog without a choice forwards nothing.
					picker.target = null;
					ContentDialog contentDialog = new ContentDialog();
					contentDialog.XamlRoot = owner.Root.XamlRoot;
					contentDialog.RequestedTheme = owner.Root.ActualTheme;
					contentDialog.Title = owner.strings.T("Forward Message");
					contentDialog.CloseButtonText = owner.strings.T("Cancel");
					picker.dialog = contentDialog;
					idField = owner.IdField(picker.from);
					picker.field = idField.Item1;
					stackPanel = idField.Item2;
					Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(picker.field, "forward.id");
					Button button = new Button();
					button.Content = owner.strings.T("Send to This ID");
					// Starts disabled. The ID field's change handler governs it from here.
					button.IsEnabled = false;
					picker.send = button;
					Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(picker.send, "forwardMessage.sendToId");
					picker.field.TextChanged += picker.OnFieldChanged;
					picker.send.Click += picker.OnSendClick;
					picker.search = new TextBox
					{
						PlaceholderText = owner.strings.T("Search chats")
					};
					picker.chats = new ListView
					{
						SelectionMode = ListViewSelectionMode.None,
						IsItemClickEnabled = true,
						MaxHeight = 260.0
					};
					// The list holds only chats the picker accepts, each turned into a list entry.
					// Searching filters this fixed list.
					picker.all = picker.s.Chats.Chats().Where(picker.IsForwardable).Select(picker.ToEntry)
						.ToList();
					picker.search.TextChanged += picker.OnSearchChanged;
					picker.chats.ItemClick += picker.OnChatClick;
					// The list is filled before the dialog opens, so it is not empty when first
					// shown.
					picker.ShowChats();
					stackPanel = new StackPanel
					{
						Spacing = 8.0,
						Width = 380.0
					};
					stackPanel.Children.Add(Heading(owner.strings.T("Forward to a Quatezo ID")));
					stackPanel.Children.Add(idField.Item2);
					stackPanel.Children.Add(picker.send);
					stackPanel.Children.Add(Heading(owner.strings.T("Existing Chats")));
					stackPanel.Children.Add(picker.search);
					stackPanel.Children.Add(picker.chats);
					ScrollViewer scrollViewer = new ScrollViewer();
					scrollViewer.Content = stackPanel;
					scrollViewer.MaxHeight = 560.0;
					picker.dialog.Content = scrollViewer;
					// The dialog result is not used. Only the picker's target decides what
					// happens.
					awaiter = picker.dialog.ShowAsync().GetAwaiter();
					if (!awaiter.IsCompleted)
					{
						currentState = state = 0;
						pendingAwaiter = awaiter;
						builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
						return;
					}
				}
				else
				{
					awaiter = pendingAwaiter;
					pendingAwaiter = default(TaskAwaiter<ContentDialogResult>);
					currentState = state = -1;
				}
				awaiter.GetResult();
				// Cleared however the dialog closed.
				owner.idSearch = null;
				// A non-empty target means a destination was chosen. Selection mode ends before
				// forwarding starts.
				if (picker.target != null && picker.target.Length > 0)
				{
					picker.picked = picker.target;
					owner.EndSelecting();
					// Forwarding runs on the thread pool. Its outcome does not reach this method's
					// task.
					Task.Run(picker.Forward);
				}
			}
			catch (Exception exception)
			{
				state = -2;
				picker = null;
				builder.SetException(exception);
				return;
			}
			state = -2;
			picker = null;
			builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>Asks for a transcription language the user does not have yet.</summary>
	[AsyncStateMachine(typeof(PickLanguageStateMachine))]
	private Task<string?> PickLanguage()
	{
		// The task ends with the chosen language code, or null.
		PickLanguageStateMachine stateMachine = default;
		stateMachine.builder = AsyncTaskMethodBuilder<string?>.Create();
		stateMachine.owner = this;
		stateMachine.state = -1;
		stateMachine.builder.Start(ref stateMachine);
		return stateMachine.builder.Task;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct PickLanguageStateMachine : IAsyncStateMachine
	{
		public int state;

		public AsyncTaskMethodBuilder<string?> builder;

		public MainWindow owner;

		private LanguagePicker picker;

		private TaskAwaiter<ContentDialogResult> pendingAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int currentState = state;
			string? result;
			try
			{
				StackPanel stackPanel;
				TaskAwaiter<ContentDialogResult> awaiter;
				if (currentState != 0)
				{
					picker = new LanguagePicker();
					// The user's current transcription languages, which are left out of the
					// choices.
					picker.mine = owner.TranscriptLanguages();
					// Each remaining code is paired with its display name and sorted by that name
					// under the current culture. The list shows names, not codes.
					picker.choices = Transcriber.Languages().Where(picker.NotMine)
						.Select((string c) => (c, LanguageName(c)))
						.OrderBy(((string, string) c) => c.Item2, StringComparer.CurrentCulture)
						.ToList();
					// Stays null unless a choice is made, so Cancel returns null.
					picker.picked = null;
					picker.search = new TextBox
					{
						PlaceholderText = owner.strings.T("Search")
					};
					picker.list = new ListView
					{
						SelectionMode = ListViewSelectionMode.None,
						IsItemClickEnabled = true,
						Height = 360.0
					};
					picker.dialog = new ContentDialog
					{
						XamlRoot = owner.Root.XamlRoot,
						RequestedTheme = owner.Root.ActualTheme,
						Title = owner.strings.T("Add Language"),
						CloseButtonText = owner.strings.T("Cancel")
					};
					picker.search.TextChanged += picker.SearchChanged;
					picker.list.ItemClick += picker.ItemClicked;
					// Fills the list from all choices before the dialog is shown.
					picker.Refill();
					stackPanel = new StackPanel
					{
						Spacing = 8.0,
						Width = 320.0
					};
					stackPanel.Children.Add(picker.search);
					stackPanel.Children.Add(picker.list);
					picker.dialog.Content = stackPanel;
					awaiter = picker.dialog.ShowAsync().GetAwaiter();
					if (!awaiter.IsCompleted)
					{
						currentState = state = 0;
						pendingAwaiter = awaiter;
						builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
						return;
					}
				}
				else
				{
					awaiter = pendingAwaiter;
					pendingAwaiter = default(TaskAwaiter<ContentDialogResult>);
					currentState = state = -1;
				}
				// The dialog's result value is ignored. Only picked counts.
				awaiter.GetResult();
				result = picker.picked;
			}
			catch (Exception exception)
			{
				state = -2;
				picker = null;
				builder.SetException(exception);
				return;
			}
			state = -2;
			picker = null;
			builder.SetResult(result);
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>Files of the given types, picked by the user; empty when cancelled or failed.</summary>
	private Task<IReadOnlyList<string>> PickFiles(string[] types)
	{
		// Like Pick, but for several files. Failures give an empty list instead of a faulted task.
		var machine = new PickFilesStateMachine { builder = AsyncTaskMethodBuilder<IReadOnlyList<string>>.Create(), owner = this, types = types, state = -1 };
		machine.builder.Start(ref machine);
		return machine.builder.Task;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct PickFilesStateMachine : IAsyncStateMachine
	{
		public int state;

		public AsyncTaskMethodBuilder<IReadOnlyList<string>> builder;

		public MainWindow owner;

		public string[] types;

		private TaskAwaiter<IReadOnlyList<Microsoft.Windows.Storage.Pickers.PickFileResult>> pendingAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int currentState = state;
			IReadOnlyList<string> result;
			try
			{
				try
				{
					Microsoft.Windows.Storage.Pickers.FileOpenPicker fileOpenPicker;
					TaskAwaiter<IReadOnlyList<Microsoft.Windows.Storage.Pickers.PickFileResult>> awaiter;
					if (currentState != 0)
					{
						fileOpenPicker = new Microsoft.Windows.Storage.Pickers.FileOpenPicker(owner.AppWindow.Id);
						foreach (string item in types)
						{
							fileOpenPicker.FileTypeFilter.Add(item);
						}
						awaiter = fileOpenPicker.PickMultipleFilesAsync().GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							currentState = state = 0;
							pendingAwaiter = awaiter;
							builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = pendingAwaiter;
						pendingAwaiter = default(TaskAwaiter<IReadOnlyList<Microsoft.Windows.Storage.Pickers.PickFileResult>>);
						currentState = state = -1;
					}
					// Each picked file is reduced to its path, in the order the picker returned
					// them.
					result = awaiter.GetResult().Select((Microsoft.Windows.Storage.Pickers.PickFileResult f) => f.Path).ToList();
				}
				catch (Exception ex)
				{
					AppLog.Write("picker: " + ex.Message);
					// A failure is logged and turned into an empty list, so callers can loop over
					// the result without checking for null.
					result = Array.Empty<string>();
				}
			}
			catch (Exception exception)
			{
				state = -2;
				builder.SetException(exception);
				return;
			}
			state = -2;
			builder.SetResult(result);
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			builder.SetStateMachine(stateMachine);
		}
	}
}
