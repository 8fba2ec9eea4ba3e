namespace Quatezo.Core;

/// <summary>
/// One thing that happened. Immutable; applying events to a conversation is a
/// separate, pure step (<see cref="DirectMessages"/>).
/// </summary>
public sealed record MessageEvent(
    string EventId,
    // The other party's onion, who the event is exchanged with. Stored locally
    // so a conversation is queryable without decrypting blobs.
    string Peer,
    // The message this event is about: the original's id for an edit, reaction
    // or delete; this event's own id for a chat.
    string Target,
    // Who wrote it — "me" or the peer.
    string Sender,
    string Kind,
    // Milliseconds since the Unix epoch, as the sender saw it. Used to order
    // messages and to decide the edit window.
    long Timestamp,
    // Chat/edit body, or a receipt's "read"/"played" (decrypted, so not
    // visible to the tracker).
    string? Text = null,
    // Reaction emoji; null for everything else.
    string? Emoji = null,
    // A reaction event removing one reaction rather than adding it.
    bool Remove = false,
    // For a read receipt, the timestamp of the newest message the peer has
    // seen — not the receipt's own clock, which can't delimit a batch.
    long? TargetTimestamp = null,
    // Formatting spans (see TextEntities), set on chats and edits only.
    string? EntitiesJson = null,
    // Attachment metadata (see MediaPayload): media type, size, dimensions.
    // The bytes live in the per-account attachment store, never in this log.
    string? MediaJson = null)
{
    /// <summary>
    /// Kind values are stored and compared as exact strings, so renaming one breaks matching on
    /// events already logged.
    /// </summary>
    public const string KindEdit = "edit";
    public const string KindReaction = "reaction";
    public const string KindReceipt = "receipt";
    public const string KindHeard = "heard";
    public const string KindDelete = "delete";
    public const string KindVote = "vote";

    /// <summary>A delete only ever hides a message on the deleter's own device.</summary>
    public const string LocalDelete = "local";
    /// <summary>
    /// Hidden and shown events toggle a line's visibility locally; whichever applies last decides
    /// the state.
    /// </summary>
    public const string KindHidden = "hidden";
    /// <summary>Un-hide: bring a hidden line back (reverses <see cref="KindHidden"/>).</summary>
    public const string KindShown = "shown";

    /// <summary>How long after sending an edit is still accepted.</summary>
    public const long EditWindowMs = 24L * 60 * 60 * 1000;

    /// <summary>Distinct reactions one user may have on one message.</summary>
    public const int MaxReactionsPerUser = 3;
}
