using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Quatezo.Core;

namespace Quatezo.App;

public sealed partial class MainWindow
{
    /// <summary>The storage and logging settings.</summary>
    private sealed class StorageSettings
    {
        public ComboBox keep = null!;
        public MainWindow owner = null!;
        public Border rows = null!;
        public TextBlock size = null!;
        public Button erase = null!;

        internal async void CleanupChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no open session, or no day count on the chosen item, nothing is saved or
            // removed.
            if (keep.SelectedItem is not ComboBoxItem { Tag: int days } || owner.session is not { } s) return;
            AppSettings.KeepMediaDays = days;
            // Expired media is removed on a worker thread so the window stays responsive, then the
            // sizes are re-read.
            await Task.Run(() => s.RemoveExpiredMedia(days));
            await owner.FillStorage(rows);
        }

        internal void VideosChanged(bool on)
        {
            AppSettings.VideosOnMetered = on;
            // The setting persists the choice; the open session, if any, gets it at once as well.
            if (owner.session != null) owner.session.VideosOnMetered = on;
        }

        internal void ShowLog()
        {
            var size = AppLog.SizeBytes;
            this.size.Text = owner.Size(size);
            // Erasing is offered only when the log holds at least one byte.
            erase.IsEnabled = size > 0;
        }

        internal void ErasingClicked(object sender, RoutedEventArgs e)
        {
            AppLog.Erase();
            ShowLog();
        }

        internal void Logging(bool on)
        {
            AppLog.Enabled = on;
            ShowLog();
        }
    }

    /// <summary>Empties all stored media.</summary>
    private sealed class MediaClearing
    {
        public ChatSession s = null!;

        /// <summary>
        /// A null type clears media of every type.
        /// </summary>
        internal void ClearAll() => s.ClearMedia(null);
    }

    /// <summary>Empties the stored media of one type.</summary>
    private sealed class MediaTypeClearing
    {
        public string type = null!;
        public MediaClearing session = null!;

        internal void Clear() => session.s.ClearMedia(type);
    }

    /// <summary>Asks before clearing, then empties what is stored and re-reads what is left.</summary>
    private sealed class StorageClearPrompt
    {
        public MainWindow owner = null!;
        public string question = null!;
        public Action clear = null!;
        public Border rows = null!;

        internal async void Ask()
        {
            var dialog = new ContentDialog { XamlRoot = owner.Root.XamlRoot, RequestedTheme = owner.Root.ActualTheme, Title = question };
            dialog.PrimaryButtonText = owner.strings.T("Clear");
            dialog.CloseButtonText = owner.strings.T("Cancel");
            // Anything but the Clear button, including dismissing the dialog, leaves storage
            // untouched.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            // Clearing runs off the UI thread; the rows are refilled afterwards to show what is
            // left.
            await Task.Run(clear);
            await owner.FillStorage(rows);
        }
    }
}
