using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Quatezo.App;

/// <summary>
/// The application. With no App.xaml, the controls' metadata comes through the provider below, which
/// is what lets XamlControlsResources and XamlReader.Load resolve their types.
/// </summary>
public sealed partial class App : Application, IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider provider = new();

    [STAThread]
    private static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        // QuatezoSeparator is read as a ThemeResource by templates built at run time.
        Resources.ThemeDictionaries["Light"] = new ResourceDictionary { ["QuatezoSeparator"] = new SolidColorBrush(ColorHelper.FromArgb(255, 224, 224, 224)) };
        Resources.ThemeDictionaries["Dark"] = new ResourceDictionary { ["QuatezoSeparator"] = new SolidColorBrush(ColorHelper.FromArgb(255, 56, 56, 56)) };
        AppLog.Enabled = AppSettings.Logging;
        OpenWindow();
    }

    /// <summary>Creates and activates the main window (App.Window.cs).</summary>
    partial void OpenWindow();

    public IXamlType GetXamlType(Type type) => provider.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => provider.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => provider.GetXmlnsDefinitions();
}
