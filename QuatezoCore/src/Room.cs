namespace Quatezo.Core;

/// <summary><c>chats</c> row — a group or channel.
/// • <c>Members</c>/<c>Access</c> are the room's member count and access mode.
/// • <c>Forward</c> is the row's persisted restricted-save flag.
/// • <c>Desc</c> is the optional room description.
/// • <c>HistoryBefore</c>/<c>HistoryDone</c> are the opaque deep-history cursor and whether
///   the history has been fully loaded.</summary>
public sealed record Room(string ChatId, string Id, string Kind, string? Title, string? Role,
                          string? Desc, int? Members, string? Access, string? AddBy, string? Forward,
                          string? Owner, bool? Notify, bool Muted, string? State,
                          long? CursorSeq, long? CursorStream,
                          string? HistoryBefore, bool? HistoryDone,
                          int Unread)
{
    /// <summary>
    /// Exact, case-sensitive match on the stored kind; any other value, including a different
    /// casing, counts as a group, so rows must persist the lowercase literal.
    /// </summary>
    public bool IsChannel => Kind == "channel";
}

/// <summary><c>messages</c> row. <c>Wire</c> is the sealed-envelope JSON.</summary>
public sealed record RoomRow(string RowId, bool Outgoing, string? Sender, string Kind,
                             string? Wire, string? FileId);
