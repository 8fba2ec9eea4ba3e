namespace Quatezo.Core;

/// <summary>
/// The categories of items shared in a chat.
/// </summary>
public enum SharedKind
{
    /// <summary>
    /// Filter categories for a chat's shared items.
    /// </summary>
    Media,
    Gifs,
    Recordings,
    Files,
}
