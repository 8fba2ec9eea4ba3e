/*
 * Builds the media library grid and the microphone and camera settings pages. Library walks the
 * library off the UI thread, filters it with a search box and fills a grid with cells built by
 * LibraryCell. A cell's Save or Remove item calls back into Library to walk and filter again.
 * MediaDevicePages lists capture devices asynchronously and adds access, device and format rows.
 * Picking a camera stores its id and refills the format picker. FillCameraFormats probes formats
 * on a background thread and posts the result back through ui, dropping it if the camera changed
 * in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Quatezo.Core;
using Windows.Devices.Enumeration;

namespace Quatezo.App;

public sealed partial class MainWindow : Window
{
    /// <summary>The signed-in library, freshly walked — a walk is a Bible or two, off the
    /// thread it was called on.</summary>
    private async Task Library(MediaLibrary library, double cell, Action<string> pick)
    {
        // The walk runs on the thread pool. `all` is captured by the local functions below, so
        // Reload replaces it and Refresh always filters the latest walk.
        IReadOnlyList<string> all = await Task.Run(library.All);
        LibraryList.Children.Clear();
        LibraryList.Children.Add(LibraryHeader(library, all));
        var grid = new GridView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
        TextBox search = new()
        {
            PlaceholderText = strings.T("Filter by title, artist, album or folder"),
            Width = 260,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var none = new TextBlock { Text = strings.T("Nothing there"), Opacity = 0.7, Visibility = Visibility.Collapsed };
        // Reload walks the whole library again after a cell's Save or Remove, then reapplies the
        // current search text so the grid shows the change.
        async Task Reload()
        {
            all = await Task.Run(library.All);
            Refresh();
        }
        void Refresh()
        {
            // Every refresh, including each keystroke in the search box, discards all cells and
            // builds them again. An empty match shows the "Nothing there" text instead of leaving
            // a blank grid.
            IReadOnlyList<string> shown = library.Matching(all, search.Text);
            grid.Items.Clear();
            foreach (string c in shown)
            {
                grid.Items.Add(LibraryCell(library, c, cell, () => _ = Reload()));
            }
            none.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        search.TextChanged += (_, _) => Refresh();
        LibraryList.Children.Add(search);
        LibraryList.Children.Add(none);
        grid.ItemClick += (_, e) =>
        {
            // LibraryCell puts the media path in its stack's Tag, so a click reports that path to
            // pick. Items without a string Tag are ignored.
            if (e.ClickedItem is FrameworkElement { Tag: string path })
            {
                pick(path);
            }
        };
        LibraryList.Children.Add(grid);
        // The first fill happens only after the search box, empty text and grid are all in
        // LibraryList.
        Refresh();
    }

    /// <summary>The cell the library's preview and every folder page share: the cover, the
    /// caption, and the editor behind its context menu.</summary>
    private StackPanel LibraryCell(MediaLibrary library, string path, double cell, Action changed)
    {
        const double Side = 12;
        var caption = new TextBlock
        {
            Text = library.Caption(path),
            Margin = new Thickness(Side, 0, Side, 0),
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The caption's line height follows the tile size: cells narrower than CompactTile use 12,
        // others 15. This caps the caption at four lines, that is 48 or 60.
        double line = cell < CompactTile ? 12 : 15;
        caption.MaxHeight = line * 4;
        var cover = new Border
        {
            Width = cell,
            Height = cell,
            CornerRadius = new CornerRadius(TileRadius),
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(LineWidth),
            Background = this.Tile(),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = LibraryCover(library, path, cell),
        };
        // The stack is 24 wider than the cover, so the caption's 12-wide margins on each side sit
        // beside it rather than shrinking it.
        var stack = new StackPanel { Width = cell + Side * 2, HorizontalAlignment = HorizontalAlignment.Center, Tag = path };
        stack.Children.Add(cover);
        foreach (var meta in LibraryMeta(library, path, cell))
        {
            stack.Children.Add(meta);
        }
        stack.Children.Add(caption);
        MenuFlyout flyout = new();
        MenuFlyoutItem edit = new() { Text = strings.T("Edit") };
        edit.Click += async (_, _) =>
        {
            var box = new TextBox { Text = library.Caption(path) };
            var dlg = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                RequestedTheme = Root.ActualTheme,
                Title = strings.T("Edit Caption"),
                Content = box,
                PrimaryButtonText = strings.T("Save"),
                CloseButtonText = strings.T("Cancel"),
                DefaultButton = ContentDialogButton.Primary,
            };
            // The caption changes only on Save, and this cell shows it at once.
            // Inside the avatar's picker dialog no second dialog can open.
            try
            {
                if (await dlg.ShowAsync() == ContentDialogResult.Primary)
                {
                    library.SetCaption(path, box.Text);
                    caption.Text = library.Caption(path);
                }
            }
            catch (Exception e) { AppLog.Write("caption: " + e.Message); }
        };
        MenuFlyoutItem save = new() { Text = strings.T("Save") };
        // Save and Remove change the library itself, so they call changed to have the owning list
        // walk again. Edit only updates this one caption.
        save.Click += (_, _) =>
        {
            library.Save(path);
            changed();
        };
        MenuFlyoutItem remove = new() { Text = strings.T("Remove") };
        remove.Click += (_, _) =>
        {
            library.Remove(path);
            changed();
        };
        flyout.Items.Add(edit);
        flyout.Items.Add(save);
        flyout.Items.Add(remove);
        // The caption and the cover share one flyout, so right-clicking either opens the same
        // menu.
        caption.ContextFlyout = flyout;
        cover.ContextFlyout = flyout;
        return stack;
    }

    /// <summary>The microphone and camera sections: access, device, and for the camera its
    /// format; cameraChanged runs when either camera choice changes.</summary>
    private void MediaDevicePages(StackPanel mic, StackPanel camera, Action? cameraChanged = null)
    {
        async Task Fill()
        {
            // Both device lists are awaited before any row is added, so the microphone and camera
            // rows appear together.
            DeviceInformationCollection microphones = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
            DeviceInformationCollection cameras = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            mic.Children.Add(Row(strings.T("Access"), AccessView(
                DeviceClass.AudioCapture, "ms-settings:privacy-microphone", "")));
            mic.Children.Add(Row(strings.T("Input device"), DevicePicker(microphones, AppSettings.MicrophoneId,
                id => AppSettings.MicrophoneId = id, "media.microphone")));
            mic.Children.Add(Row(strings.T("Sample rate"), new TextBlock
            {
                Text = "48 kHz",
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center,
            }));
            camera.Children.Add(Row(strings.T("Access"), AccessView(
                DeviceClass.VideoCapture, "ms-settings:privacy-webcam", "")));
            // The format picker is created before the camera picker so that SelectCamera can
            // refill it.
            ComboBox format = CameraFormatPicker(cameraChanged);
            void SelectCamera(string id)
            {
                // The id is stored first because FillCameraFormats reads AppSettings.CameraId.
                // Listeners are told only after the refill has started.
                AppSettings.CameraId = id;
                FillCameraFormats(format);
                cameraChanged?.Invoke();
            }
            camera.Children.Add(Row(strings.T("Camera"),
                DevicePicker(cameras, AppSettings.CameraId, SelectCamera, "media.camera")));
            camera.Children.Add(Row(strings.T("Format"), format));
        }
        // Fill is not awaited, so MediaDevicePages returns before any row is on screen.
        _ = Fill();
    }

    /// <summary>The camera's own formats — what CameraReader.StartCapture answers to: per
    /// resolution, the pixel formats that resolution has frames in.</summary>
    private void FillCameraFormats(ComboBox picker)
    {
        // The id is captured now so that the result can later be checked against the current
        // setting.
        string cameraId = AppSettings.CameraId;
        // While probing, the picker shows one disabled placeholder and is itself disabled. Its Tag
        // is empty until a subtype is known.
        picker.Tag = "";
        picker.Items.Clear();
        picker.Items.Add(new ComboBoxItem
        {
            Content = strings.T("Working it out, one format at a time…"),
            IsEnabled = false,
        });
        picker.SelectedIndex = 0;
        picker.IsEnabled = false;
        // On failure the probe is only logged and `found` stays null. The placeholder then remains
        // and the picker stays disabled.
        new Thread(() =>
        {
            (string, List<(int, int)>)? found = null;
            try
            {
                found = CameraReader.Formats(cameraId);
            }
            catch (Exception failure)
            {
                AppLog.Write("camera formats: " + failure.Message);
            }
            ui.TryEnqueue(() =>
            {
                if (found is (var subtype, var frames))
                {
                    // A result for a camera that is no longer selected is dropped. The newer call
                    // has already reset the picker and will fill it.
                    if (AppSettings.CameraId != cameraId)
                    {
                        return;
                    }
                    // Sizes recorded as stalled for this subtype are still listed, but they are
                    // disabled and marked as giving no frames.
                    var stalled = AppSettings.StalledFormats(subtype);
                    string chosen = AppSettings.CameraFormat(subtype);
                    foreach (var (w, h) in frames)
                    {
                        // The Tag uses a plain x and the label a multiplication sign. For example,
                        // 1280 and 720 give Tag "1280x720" and label "1280×720".
                        string size = $"{w}x{h}", shown = $"{w}×{h}";
                        bool opens = !stalled.Contains(size);
                        picker.Items.Add(new ComboBoxItem
                        {
                            Content = opens ? shown : strings.T("%@ — the camera gives no frames", shown),
                            Tag = size,
                            IsEnabled = opens,
                        });
                    }
                    // The saved format is chosen only if it is listed and enabled. Otherwise
                    // selection falls back to item 0, which is still the disabled placeholder
                    // because the list was never cleared after it was added.
                    picker.SelectedItem = picker.Items.OfType<ComboBoxItem>()
                                            .FirstOrDefault(i => (string)i.Tag == chosen && i.IsEnabled)
                                        ?? picker.Items[0];
                    picker.Tag = subtype;
                    picker.IsEnabled = true;
                }
            });
        })
        { IsBackground = true }.Start();
    }
}
