using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Quatezo.Core;

namespace Quatezo.App;

public sealed partial class MainWindow
{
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
