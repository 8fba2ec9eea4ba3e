namespace Quatezo.App;

/// <summary>What a reply's quote block shows: when the reply is a selected part of its origin, that part; otherwise the origin in one line.</summary>
public sealed class QuoteLine
{
    /// <summary>
    /// Name and Text are joined with ": " even when one of them is empty.
    /// </summary>
    public override string ToString() => Name + ": " + Text;   // announced as the group button's label
    /// <summary>The origin's message id — the tile walks there and highlights it.</summary>
    public string MessageId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Text { get; init; } = "";
}
