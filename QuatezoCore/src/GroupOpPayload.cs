/*
 * Defines one wire record for group operations, in both directions. Each property is nullable,
 * init-only and bound to a fixed snake_case JSON name. ToJson serializes the record with the
 * shared GroupJson.Options. Failure turns a received request into an error reply through a
 * with-expression, so every field the request carried, including Op and ReqId, goes back
 * unchanged.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quatezo.Core;

// Unified group-op request/response wire. A request/response sets only the
// fields it needs. Avatar bytes live here too ("avatar_data", base64 via
// System.Text.Json).
public sealed record GroupOpPayload
{
    /// <summary>
    /// Because every property is nullable, a field that a given op leaves out stays null. Callers
    /// tell an absent value from false or zero by testing for null, as with Ok, On, Limit and
    /// After.
    /// </summary>
    [JsonPropertyName("op")]                public string? Op { get; init; }
    [JsonPropertyName("req_id")]            public string? ReqId { get; init; }
    [JsonPropertyName("room_id")]           public string? RoomId { get; init; }
    [JsonPropertyName("type")]              public string? Type { get; init; }
    [JsonPropertyName("name")]              public string? Name { get; init; }
    [JsonPropertyName("desc")]              public string? Desc { get; init; }
    [JsonPropertyName("members")]           public IReadOnlyList<string>? Members { get; init; }
    [JsonPropertyName("role")]              public string? Role { get; init; }
    [JsonPropertyName("ok")]                public bool? Ok { get; init; }
    [JsonPropertyName("error")]             public string? Error { get; init; }
    [JsonPropertyName("rooms")]             public IReadOnlyList<string>? Rooms { get; init; }
    [JsonPropertyName("groups")]            public IReadOnlyList<GroupInfo>? Groups { get; init; }
    /// <summary>
    /// Cursors and Streams are declared as Dictionary, not as read-only types. The property can
    /// only be set in an initializer, but the dictionary's contents can still be changed through
    /// any reference to it.
    /// </summary>
    [JsonPropertyName("cursors")]           public Dictionary<string, GroupCursor>? Cursors { get; init; }
    [JsonPropertyName("streams")]           public Dictionary<string, long>? Streams { get; init; }
    [JsonPropertyName("behind")]            public IReadOnlyList<string>? Behind { get; init; }
    [JsonPropertyName("gone")]              public IReadOnlyList<string>? Gone { get; init; }
    [JsonPropertyName("deleted")]           public IReadOnlyList<string>? Deleted { get; init; }
    [JsonPropertyName("before")]            public GroupCursor? Before { get; init; }
    [JsonPropertyName("on")]                public bool? On { get; init; }
    [JsonPropertyName("limit")]             public int? Limit { get; init; }
    [JsonPropertyName("more")]              public bool? More { get; init; }
    [JsonPropertyName("access")]            public string? Access { get; init; }
    [JsonPropertyName("add_by")]            public string? AddBy { get; init; }
    [JsonPropertyName("forward")]           public string? Forward { get; init; }
    [JsonPropertyName("invite")]            public string? Invite { get; init; }
    [JsonPropertyName("revoke")]            public bool? Revoke { get; init; }
    [JsonPropertyName("message_id")]        public string? MessageId { get; init; }
    [JsonPropertyName("after")]             public long? After { get; init; }
    [JsonPropertyName("member_list")]       public IReadOnlyList<GroupMember>? MemberList { get; init; }
    [JsonPropertyName("message_ids")]       public IReadOnlyList<string>? MessageIds { get; init; }
    [JsonPropertyName("poll_ids")]          public IReadOnlyList<string>? PollIds { get; init; }
    [JsonPropertyName("reactions")]         public IReadOnlyList<GroupReactionsWire>? Reactions { get; init; }
    [JsonPropertyName("clear_desc")]        public bool? ClearDesc { get; init; }
    [JsonPropertyName("avatar")]            public GroupAvatarWire? Avatar { get; init; }
    /// <summary>
    /// A with-expression makes a shallow copy. A reply built by Failure therefore shares this byte
    /// array, and every list and dictionary, with the request it came from.
    /// </summary>
    [JsonPropertyName("avatar_data")]       public byte[]? AvatarData { get; init; }
    [JsonPropertyName("clear_avatar")]      public bool? ClearAvatar { get; init; }
    [JsonPropertyName("avatar_rev")]        public long? AvatarRev { get; init; }
    [JsonPropertyName("not_modified")]      public bool? NotModified { get; init; }

    /// <summary>
    /// The explicit JsonPropertyName attributes fix each wire name, whatever naming policy the
    /// options hold. Other behaviour, such as whether null fields are written, comes from
    /// GroupJson.Options.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, GroupJson.Options);

    /// Build a failure reply carrying an error string:
    /// same Op/ReqId, Ok=false, Error set.
    public GroupOpPayload Failure(string reason) =>
        this with { Ok = false, Error = reason };
}
