using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Quatezo.App;

/// <summary>How this platform draws an action button and binds its keyboard shortcut.</summary>
internal sealed class Platform
{
    public static Platform Current { get; } = new();

    /// <summary>An icon button; its label stands beside the icon, or only as its tooltip and accessible name.</summary>
    public Button Button(string glyph, Action onClick, string label, bool textByIcon = false)
    {
        var icon = new FontIcon { Glyph = glyph, FontSize = 16 };
        var button = new Button { Content = textByIcon ? new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { icon, new TextBlock { Text = label } } } : icon };
        if (!textByIcon) ToolTipService.SetToolTip(button, label);
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Binds a shortcut written as "Control+Shift+R" (VirtualKeyModifiers names, then a VirtualKey name).</summary>
    public void SetShortcut(Button button, string shortcut)
    {
        var parts = shortcut.Split('+');
        var modifiers = parts[..^1].Aggregate(VirtualKeyModifiers.None, (m, p) => m | Enum.Parse<VirtualKeyModifiers>(p));
        button.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = Enum.Parse<VirtualKey>(parts[^1]), Modifiers = modifiers });
    }
}

/// <summary>Segoe MDL2 Assets glyphs by what they stand for.</summary>
internal static class Segoe
{
    public const int Chat = 0xE8BD, Call = 0xE717, VideoCall = 0xE714, Mute = 0xE74F, Block = 0xE8F8, Edit = 0xE70F, Report = 0xE7BA, Delete = 0xE74D;

    /// <summary>The glyph's text, as FontIcon.Glyph takes it.</summary>
    public static string IconGlyph(int codePoint) => char.ConvertFromUtf32(codePoint);
}
