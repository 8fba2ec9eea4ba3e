using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quatezo.Core;

/// <summary>Участник в <c>group.participants.list</c> (kind <c>json</c>) + <c>group.created</c>.</summary>
public sealed record GroupMember(
    [property: JsonPropertyName("user_id")] string UserId,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("joined_at")] long? JoinedAt = null);
