/*
 * Reads and writes formatting ranges as a JSON array and masks spoiler ranges in text. Parse skips
 * items that lack a type, offset or length, and returns an empty list for malformed JSON. Masked
 * uses Parse to find spoiler ranges, and Json is the inverse of Parse, producing null for an empty
 * list.
 */
namespace Quatezo.Core;

// Inline text formatting ("entities"): bold / italic / strike / spoiler / code
// and links over a UTF-16 range (offset, length), carried as a JSON array.
// Masked produces a same-length mask of every spoiler range.
public sealed record TextEntity(string Type, int Offset, int Length, string? Url = null)
{
    public const string Bold = "bold";
    public const string Italic = "italic";
    public const string Strike = "strike";
    public const string Spoiler = "spoiler";
    public const string Code = "code";
    public const string H1 = "h1";
    public const string H2 = "h2";
    public const string Quote = "quote";
    public const string Pre = "pre";
    public const string Link = "link";

    public static IReadOnlyList<TextEntity> Parse(string? json)
    {
        // Null or empty input gives an empty list without parsing.
        if (string.IsNullOrEmpty(json))
            return [];
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var result = new List<TextEntity>();
            // A root that is not an array makes EnumerateArray throw InvalidOperationException,
            // and a non-integer or out-of-range offset makes GetInt32 throw. Both are caught
            // below, so one bad item discards the whole list.
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                var type = QuoteItem.Str(e, "type");
                // An item missing type, offset or length is skipped on its own, while the
                // remaining items are still read.
                if (type is null
                    || !e.TryGetProperty("offset", out var o) || !e.TryGetProperty("length", out var l))
                    continue;
                result.Add(new TextEntity(type, o.GetInt32(), l.GetInt32(), QuoteItem.Str(e, "url")));
            }
            return result;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
            || ex is InvalidOperationException or FormatException)
        {
            return [];
        }
    }

    // U+2592 mask characters over every spoiler range (UTF-16 offsets), keeping
    // whitespace so the text length (and therefore range offsets) is unchanged.
    public static string Masked(string text, string? entitiesJson)
    {
        // The substring check only filters: the word may also appear inside a URL, so Parse still
        // checks each entity's type.
        if (entitiesJson is null || !entitiesJson.Contains(Spoiler))
            return text;
        var chars = text.ToCharArray();
        foreach (var e in Parse(entitiesJson))
        {
            // Ranges that fall outside the text are skipped whole rather than clipped. For
            // example, with text length 5, offset 3 and length 4, the end is 7 > 5, so the text is
            // left untouched.
            if (e.Type != Spoiler || e.Offset < 0 || e.Length <= 0 || e.Offset + e.Length > chars.Length)
                continue;
            for (var i = e.Offset; i < e.Offset + e.Length; i++)
            {
                // Whitespace inside a spoiler stays visible, so "ab cd" fully spoilered becomes
                // "▒▒ ▒▒" and line breaks survive.
                var whitespace = chars[i] is ' ' or '\n' or '\r' or '\t' or '\u00a0';
                if (!whitespace)
                    chars[i] = '▒';
            }
        }
        return new string(chars);
    }

    /// <summary>
    /// An empty list gives null rather than "[]", and url is written only when it is set.
    /// </summary>
    public static string? Json(IReadOnlyList<TextEntity> entities) => entities.Count == 0
        ? null
        : new System.Text.Json.Nodes.JsonArray(entities.Select(e =>
        {
            var o = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = e.Type,
                ["offset"] = e.Offset,
                ["length"] = e.Length,
            };
            if (e.Url is not null)
                o["url"] = e.Url;
            return (System.Text.Json.Nodes.JsonNode)o;
        }).ToArray()).ToJsonString(Wire.Json);
}
