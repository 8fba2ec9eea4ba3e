using System;
using System.Collections.Generic;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Quatezo.Core;

namespace Quatezo.App;

/// <summary>One message as the transcript shows it: one row, the text, and the time.</summary>
public sealed class MessageRow
{
    public required ChatMessage Message { get; init; }
    public string Body { get; init; } = "";
    public UIElement? BodyView { get; init; }
    public string Caption { get; init; } = "";
    public string SenderLabel { get; init; } = "";
    /// <summary>
    /// The Visibility properties are computed from their strings. Since everything is init-only,
    /// they are fixed once the row is built.
    /// </summary>
    public Visibility SenderShown => SenderLabel.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string ForwardLabel { get; init; } = "";
    public Visibility ForwardShown => ForwardLabel.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>A reply's quote; empty when there is none.</summary>
    public IReadOnlyList<QuoteLine> Quote { get; init; } = Array.Empty<QuoteLine>();
    public Visibility QuoteShown => Quote.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public HorizontalAlignment Side { get; init; }
    public Brush? Fill { get; init; }
    public Thickness BubblePadding { get; init; } = new Thickness(10, 8, 10, 8);
    public Visibility FooterShown { get; init; }
    /// <summary>The time-and-state footer — what the bubble carries instead of
    /// a third text line.</summary>
    public string MarkGlyph { get; init; } = "";  // "" when the message needs no check or clock
    /// <summary>
    /// The null! default means whoever builds the row must set a brush.
    /// </summary>
    public Brush MarkBrush { get; init; } = null!;
    public Visibility MarkShown => MarkGlyph.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>The second check beside the first one.</summary>
    public Visibility SecondCheck { get; init; } = Visibility.Collapsed;
    public string WaitingText { get; init; } = "";
    public Visibility WaitingShown => WaitingText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>The failure line under a message that could not be sent.</summary>
    public string SuspectText { get; init; } = "";
    public Visibility SuspectShown => SuspectText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>Grouped reactions under the bubble.</summary>
    public IReadOnlyList<ReactionChip> Reactions { get; init; } = Array.Empty<ReactionChip>();
    /// <summary>An action card's buttons — each a tile that names the request, so
    /// a click announces what it is asking before it sends.</summary>
    public IReadOnlyList<CardButton> CardButtons { get; init; } = Array.Empty<CardButton>();

    /// <summary>
    /// This is the row's announced and copied text: only the body, without the sender or time.
    /// </summary>
    public override string ToString() => Body;
}

/// <summary>One button of a bubble's card — the request is sent only when chosen.</summary>
public sealed class CardButton
{
    /// <summary>
    /// Card and Item default to null! and must be set when the button is created.
    /// </summary>
    public ActionCard Card { get; init; } = null!;
    public ActionCard.Item Item { get; init; } = null!;
    public string Title { get; init; } = "";
    public Brush Foreground { get; init; } = null!;
    public override string ToString() => Title;   // announced by the tile's Name
}

public sealed class ReactionChip
{
    /// <summary>
    /// Message defaults to null! and must be set, along with Outline.
    /// </summary>
    public ChatMessage Message { get; init; } = null!;
    public string Emoji { get; init; } = "";
    public string Text { get; init; } = "";
    /// <summary>The reader's own bucket — the chip's outline.</summary>
    public Brush Outline { get; init; } = null!;
    public override string ToString() => Text;   // announced by the chip's Name
}
