namespace Quatezo.Core;

/// <summary>
/// Record equality compares Last by its own Equals, Kind/Title/State included.
/// </summary>
public sealed record ChatSummary(
    string Peer,
    ChatMessage? Last,
    int Unread,
    bool Muted = false)
{
    /// <summary>
    /// Defaults to "direct" unless set in an initializer.
    /// </summary>
    public string Kind { get; init; } = "direct";
    public string? Title { get; init; }
    public string? State { get; init; }
}
