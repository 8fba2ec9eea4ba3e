using Microsoft.UI.Xaml.Media;
using Quatezo.Core.Calls;

namespace Quatezo.App;

/// <summary>One call the way the tab shows it.</summary>
public sealed class CallRow
{
    /// <summary>The row of one history entry, in the window's words.</summary>
    internal CallRow(MainWindow window, CallHistoryEntry e)
    {
        Id = e.Id;
        Peer = e.Peer;
        Kind = e.Kind;
        (Title, Status, Time) = window.CallText(e);
    }

    public string Id { get; init; } = "";
    /// <summary>The row's palette direction.</summary>
    public Brush?  DirectionBrush { get; init; }
    /// <summary>
    /// Every Kind other than "video", including an empty one, shows the voice call symbol.
    /// </summary>
    public string? KindSymbol => Kind == "video" ? "videocam_fill" : "call_fill";
    public string Peer { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Title { get; init; } = "";
    public string Status { get; init; } = "";
    public string Time { get; init; } = "";
    /// <summary>"" or the symbol of the call's direction arrow.</summary>
    public string DirectionSymbol { get; init; } = "";
    /// <summary>
    /// Direction and kind are not part of the announced text.
    /// </summary>
    public override string ToString() => $"{Title}, {Status}, {Time}";
}
