using System.Text.Json.Serialization;

namespace Quatezo.Core;

/// <summary>One page of a group's roster, same slight-over-fetch contract as <see cref="GroupBlocksPage"/>.</summary>
public sealed record GroupMembersPage(IReadOnlyList<GroupMember> Members, long? Next);

/// <summary>The kind a group event carries on its own <c>content.kind</c>. Deliberately
/// NOT the room kind — that one says what sort of room it is, and keeping them apart is
/// what lets a client branch without stacking the two up.</summary>
public static class GroupEventKind
{
    /// <summary>
    /// Events are matched on these exact strings, so changing one stops matching events already
    /// written under the old value.
    /// </summary>
    public const string Created = "group_created";
    public const string MemberAdded = "member_added";
    public const string MemberRemoved = "member_removed";
    public const string RoleChanged = "role_changed";
    public const string OwnerChanged = "owner_changed";
    public const string MetaChanged = "meta_changed";
    public const string Deleted = "group_deleted";

    /// <summary>Other kinds a room event may carry.</summary>
    public const string File = "file";
    public const string Media = "media";
    public const string Post = "post";
    /// <summary>
    /// Blocked and Unblocked count as membership changes below, unlike File, Media and Post.
    /// </summary>
    public const string Blocked = "blocked";
    public const string Unblocked = "unblocked";

    /// <summary>Everything that changes the roster or its rules, in one set. An unknown
    /// kind is not in it.</summary>
    public static readonly HashSet<string> Membership = new()
    {
        Created, MemberAdded, MemberRemoved, RoleChanged,
        OwnerChanged, MetaChanged, Deleted, Blocked, Unblocked,
    };
}

/// <summary>Room kinds and roles on the wire. Strings, not an enum.</summary>
public static class RoomKind
{
    public const string Direct = "direct";
    public const string Group = "group";
    public const string Channel = "channel";
    public const string Owner = "owner";
    public const string Admin = "admin";
    public const string Member = "member";
    public const string Left = "left";
    /// <summary>
    /// This differs from GroupEventKind.Deleted ("group_deleted"), so a room state and an event
    /// kind never compare equal.
    /// </summary>
    public const string Deleted = "deleted";
    public const string Sealed = "sealed";

    /// <summary>
    /// IsRoom and GroupLink.Parse both rely on this prefix, so links carrying any other prefix are
    /// rejected.
    /// </summary>
    public const string Prefix = "g-";

    /// <summary>Rooms are `g-&lt;hex&gt;`: the prefix marks the <em>namespace</em>, not
    /// the kind. Prefixed ASCII, so a case-insensitive compare would buy nothing.</summary>
    public static bool IsRoom(string id) => id.StartsWith(Prefix, StringComparison.Ordinal);
}

/// <summary>
/// The opaque resume point a group push token pins: a position in the event trail,
/// plus the stamp of the trail it was taken from, so a pin from a rebuilt trail is
/// recognised rather than misread. Opaque on the client.
/// </summary>
/// <param name="StreamCreated">The trail's creation stamp: after a rebuild the stored
/// pin belongs to a generation that no longer exists.</param>
public sealed record GroupCursor(
    [property: JsonPropertyName("seq")]     long Seq,
    [property: JsonPropertyName("stream_created")] long StreamCreated,
    // Optional on the wire: cursors written before it existed lack it.
    [property: JsonPropertyName("bucket")]  int? Bucket = null)
{
    /// <summary>Null on anything unreadable or old shape — "no cursor" upstream.</summary>
    public static GroupCursor? Parse(string? json)
    {
        // Null and empty both mean "no cursor" without reaching the serializer.
        if (string.IsNullOrEmpty(json)) return null;
        // Only JsonException is caught. The literal JSON null also comes back as null.
        try { return System.Text.Json.JsonSerializer.Deserialize<GroupCursor>(json, GroupJson.Options); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// This uses the same GroupJson.Options as Parse, so the output reads back under the same
    /// names: seq, stream_created and bucket.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, GroupJson.Options);
}

/// <summary>A group's avatar as it travels on the wire.</summary>
/// <param name="Rev">The avatar's revision.</param>
public sealed record GroupAvatarWire(
    [property: JsonPropertyName("rev")]   long Rev,
    [property: JsonPropertyName("kind")]   string? Kind = null,
    [property: JsonPropertyName("color")]  string? Color = null,
    [property: JsonPropertyName("emoji")]  string? Emoji = null);
