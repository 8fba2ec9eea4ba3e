using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Quatezo.App;

/// <summary>
/// The composer's editor: a rich edit box that the window reads and writes as plain text.
/// </summary>
internal sealed partial class RichEditor : RichEditBox
{
    public RichEditor()
    {
        AcceptsReturn = true;
        TextWrapping = TextWrapping.Wrap;
    }

    public string Text
    {
        get
        {
            // The document always ends in a paragraph mark, which is not part of what was typed.
            Document.GetText(TextGetOptions.None, out var text);
            return text.TrimEnd('\r');
        }
        set => Document.SetText(TextSetOptions.None, value);
    }
}
