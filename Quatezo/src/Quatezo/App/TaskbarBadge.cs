using Microsoft.UI;
using Microsoft.UI.Windowing;

namespace Quatezo.App;

/// <summary>
/// The count the taskbar shows for the window: it goes into the window's title, which the taskbar
/// button carries.
/// </summary>
internal static class TaskbarBadge
{
    public static void Show(nint window, int count)
    {
        var app = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(window));
        app.Title = count > 0 ? $"Quatezo ({(count > 99 ? "99+" : count)})" : "Quatezo";
    }
}
