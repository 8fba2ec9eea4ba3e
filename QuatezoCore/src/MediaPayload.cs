/*
 * Converts attachment metadata between a JSON object and an immutable record. Parse rejects
 * anything that is not an object with a non-empty file_id and type, and reads each optional field
 * leniently. ToJson writes back only the fields that are set, so an unset field round-trips by
 * being absent. Entities stay as raw JSON array text in the record and are parsed again only when
 * written out. IsPlayed and Label classify the type strings declared here.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Quatezo.Core;

// Attachment metadata carried inside a message body: one (optional) file plus
// a caption with its formatting entities.
public sealed record MediaPayload(
    string FileId,
    string Type,
    string? Mime = null,
    long? Size = null,
    int? W = null,
    int? H = null,
    long? DurationMs = null,
    string? Thumb = null,
    long? ExpiresAt = null,
    string? Store = null,
    string? Caption = null,
    string? EntitiesJson = null,
    bool Spoiler = false,
    string? Key = null,
    string? Name = null)
{
    /// <summary>
    /// IsPlayed and Label compare against these values, but Parse accepts any non-empty type
    /// string, not only these.
    /// </summary>
    public const string Photo = "photo";
    public const string Video = "video";
    public const string Voice = "voice";
    public const string VideoNote = "video_note";
    public const string Gif = "gif";
    public const string Sticker = "sticker";
    public const string File = "file";

    public const int ThumbMaxLength = 5600;

    // Lenient: null only without a file_id or type. Numeric fields only read an
    // Int64 (else → null / unset) instead of throwing from GetInt64.
    public static MediaPayload? Parse(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object)
            return null;
        // A missing, null or empty file_id or type collapses to "", so the single length check
        // below rejects all three cases.
        var fileId = JsonText.Str(o, "file_id") ?? "";
        var type = JsonText.Str(o, "type") ?? "";
        if (fileId.Length == 0 || type.Length == 0)
            return null;
        // Only a non-empty array is kept, as its raw text; an empty array becomes null, matching
        // ToJson, which leaves out empty entities.
        var entities = o.TryGetProperty("entities", out var e)
            && e.ValueKind == JsonValueKind.Array && e.GetArrayLength() > 0 ? e.GetRawText() : null;
        var caption = JsonText.Str(o, "caption");
        // TryGetInt64 fails on strings and fractions, so "size": "12" or 1.5 leaves the field null
        // instead of throwing.
        long? Int64Prop(string k) => o.TryGetProperty(k, out var v)
            && v.TryGetInt64(out var n) ? n : null;
        return new MediaPayload(
            fileId,
            type,
            JsonText.Str(o, "mime"),
            Int64Prop("size"),
            (int?)Int64Prop("w"),
            (int?)Int64Prop("h"),
            Int64Prop("duration_ms"),
            JsonText.Str(o, "thumb"),
            Int64Prop("expires_at"),
            JsonText.Str(o, "store"),
            caption is { Length: > 0 } ? caption : null,
            entities,
            o.TryGetProperty("spoiler", out var sp) && sp.ValueKind == JsonValueKind.True,
            JsonText.Str(o, "key"),
            JsonText.Str(o, "name"));
    }

    public string ToJson()
    {
        // file_id and type are always written because Parse returns null without them.
        var o = new JsonObject
        {
            ["file_id"] = FileId,
            ["type"] = Type,
        };
        if (Mime is not null)
            o["mime"] = Mime;
        if (Size is { } sz)
            o["size"] = sz;
        if (W is { } w)
            o["w"] = w;
        if (H is { } h)
            o["h"] = h;
        if (DurationMs is { } d)
            o["duration_ms"] = d;
        if (Thumb is not null)
            o["thumb"] = Thumb;
        if (ExpiresAt is { } exp)
            o["expires_at"] = exp;
        if (Store is not null)
            o["store"] = Store;
        if (!string.IsNullOrEmpty(Caption))
            o["caption"] = Caption;
        // EntitiesJson is parsed again here, so malformed text makes JsonNode.Parse throw; valid
        // text that is not a non-empty array is dropped.
        if (EntitiesJson is not null && JsonNode.Parse(EntitiesJson) is JsonArray entArr && entArr.Count > 0)
            o["entities"] = entArr;
        if (Spoiler)
            o["spoiler"] = true;
        if (Key is not null)
            o["key"] = Key;
        if (Name is not null)
            o["name"] = Name;
        return o.ToJsonString(Wire.Json);
    }

    /// <summary>
    /// Only video, voice and video_note count as played; gif is not included.
    /// </summary>
    public static bool IsPlayed(string type) => type is Video or Voice or VideoNote;

    /// <summary>
    /// Any unrecognised type, as well as File itself, falls back to the file label.
    /// </summary>
    public static string Label(string type) => type switch
    {
        Photo => "📷 Photo",
        Video => "🎬 Video",
        Voice => "🎤 Voice Message",
        VideoNote => "📹 Video Message",
        Gif => "GIF",
        Sticker => "Sticker",
        _ => "📎 File",
    };
}
