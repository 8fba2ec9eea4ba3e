using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quatezo.Core;

/// <summary>
/// Carbon group surface (spec § 6.6). The mutation methods on
/// <see cref="Carbon"/> return the <c>result</c> notice on the request
/// channel; read queries return an ack-stripped payload; the
/// notifications — invite/state/event — surface as typed
/// <see cref="GroupNotice"/>s for a continuous listener.
/// </summary>
public sealed record GroupNotice
{
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    [JsonPropertyName("room")] public string? Room { get; init; }
    [JsonPropertyName("sender")] public string? Sender { get; init; }
    [JsonPropertyName("message_id")] public string? MessageId { get; init; }
    [JsonPropertyName("seq")] public long? Seq { get; init; }
    [JsonPropertyName("ts")] public long? Ts { get; init; }
    [JsonPropertyName("kind")] public string? Kind { get; init; }
    [JsonPropertyName("replay")] public bool? Replay { get; init; }
    [JsonPropertyName("e2e")] public bool? E2E { get; init; }
    /// <summary>
    /// Kept as a raw element so EntitiesJson can hand it on unchanged; any JSON kind is accepted
    /// here, and only a non-empty array is exposed.
    /// </summary>
    [JsonPropertyName("entities")] public JsonElement? Entities { get; init; }
    [JsonPropertyName("text")] public string? Text { get; init; }
    [JsonPropertyName("body")] public JsonElement? Body { get; init; }
    [JsonPropertyName("user")] public string? User { get; init; }
    [JsonPropertyName("state")] public string? State { get; init; }
    /// <summary>
    /// Only meaningful on result notices; invite, state and event notices leave it absent.
    /// </summary>
    [JsonPropertyName("result")] public GroupOpPayload? Result { get; init; }

    /// <summary>
    /// The entity array re-serialised to JSON, or <c>null</c> when absent or empty.
    /// Feed this to your own entity decoder (spec § 6.1).
    /// </summary>
    public string? EntitiesJson =>
        Entities is JsonElement { ValueKind: JsonValueKind.Array } e && e.GetArrayLength() > 0
            ? e.GetRawText()
            : null;

    /// <summary>
    /// The carried body object re-serialised to JSON. spec § 6.1 marks
    /// <c>body → type</c> as the JWP carrier-object dispatch tag — the
    /// same <c>{@type, ...}</c> shape as an envelope's <c>payload</c>.
    /// </summary>
    public string? BodyJson =>
        Body is JsonElement { ValueKind: JsonValueKind.Object } b ? b.GetRawText() : null;

    /// <summary>
    /// Parses a group notice from the core's JSON, or <c>null</c> if the
    /// input is not JSON or carries no non-empty string <c>type</c>.
    /// </summary>
    public static GroupNotice Parse(string json)
    {
        // Only JsonException is caught; other exceptions from deserialisation still propagate to
        // the caller.
        try
        {
            var notice = JsonSerializer.Deserialize<GroupNotice>(json, GroupJson.Options);
            // A parsed object whose type is missing or empty counts as unusable, so it is dropped
            // the same way as malformed input; a literal JSON null also lands here.
            return notice is { Type.Length: > 0 } ? notice : null!;
        }
        catch (JsonException)
        {
            // Returns null despite the non-nullable return type, so callers must null-check every
            // result.
            return null!;
        }
    }
}

/// <summary>
/// The create/update body forms. Create defaults are spec § 7.1's
/// <c>group_create</c> defaults; update defaults are all-absent / defer.
/// </summary>
public sealed record GroupEventBody
{
    /// <summary>
    /// Every field is nullable so that an update leaves unset fields off the wire instead of
    /// clearing them.
    /// </summary>
    [JsonPropertyName("members")] public IReadOnlyList<string>? Members { get; init; }
    [JsonPropertyName("role")] public string? Role { get; init; }
    [JsonPropertyName("owner")] public string? Owner { get; init; }
    [JsonPropertyName("type")] public string? Type { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("desc")] public string? Desc { get; init; }
    [JsonPropertyName("access")] public string? Access { get; init; }
    [JsonPropertyName("add_by")] public string? AddBy { get; init; }
    [JsonPropertyName("forward")] public string? Forward { get; init; }
    [JsonPropertyName("avatar")] public GroupAvatarWire? Avatar { get; init; }
    [JsonPropertyName("card")] public string? Card { get; init; }

    /// <summary>Serialises this create/update form to JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, GroupJson.Options);

    /// <summary>
    /// Parses a create/update body from JSON, or <c>null</c> if the input
    /// is empty or not a JWP object.
    /// </summary>
    public static GroupEventBody? Parse(string? json)
    {
        // Null and empty input short-circuit before the serializer, which would otherwise throw on
        // null.
        if (string.IsNullOrEmpty(json)) return null;
        // A JSON null literal deserialises to null without an exception, so the result can be null
        // even for non-empty input.
        try { return JsonSerializer.Deserialize<GroupEventBody>(json, GroupJson.Options); }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// Shared by parsing and serialising so both sides use the same null-omitting options.
/// </summary>
internal static class GroupJson
{
    /// <summary>
    /// Null-omitting encoding (defaults primitive parity): absent fields
    /// encode as absence, so update bodies leave prior values in place
    /// while create defaults apply server-side.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
