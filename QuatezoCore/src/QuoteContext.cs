using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Quatezo.Core;

/// <summary>
/// One quoted message, as it is embedded in a comment and as it is captured into the bubble.
///
/// <para><paramref name="Text"/> is the whole message, not an excerpt. Every other field is
/// advisory - the recipient may no longer have the original, and the text must read standing alone.</para>
/// </summary>
public sealed record QuoteItem(
    string MessageId,
    string? SenderId,
    string? SenderName,
    string Text,
    long? Ts)
{
    /// <summary>The most a captured quote may hold.</summary>
    public const int MaxTextLength = 500;

    internal JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["message_id"] = MessageId,
            ["sender_id"] = SenderId
        };
        if (SenderName is not null) o["sender_name"] = SenderName;
        o["text"] = Text;
        if (Ts is { } ts) o["ts"] = ts;
        return o;
    }

    /// <summary>Null when the object does not have the shape of an item.</summary>
    internal static QuoteItem? From(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object) return null;
        var id = Str(o, "message_id") ?? "";
        var sender = Str(o, "sender_id");
        // From rejects an empty or missing id; a quote sent with no sender keeps a null SenderId.
        if (id.Length == 0 || Str(o, "text") is not { } text) return null;
        return new QuoteItem(id, sender, Str(o, "sender_name"), text,
                             o.TryGetProperty("ts", out var ts) && ts.TryGetInt64(out var v) ? v : null);
    }

    internal static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The first <paramref name="count"/> grapheme clusters.</summary>
    public static string Take(string text, int count)
    {
        var x = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        int start = 0, n = 0;
        while (x.MoveNext())
        {
            // Returns at the start of the (count+1)th cluster, so combining marks and emoji are
            // never split; count 0 gives "".
            if (n++ == count) return text[..start];
            start = x.ElementIndex + ((string)x.Current).Length;
        }
        return text;
    }
}

/// <summary>The comment envelope, kept parallel to <see cref="ForwardedMessagePayload"/>.</summary>
/// <remarks>
/// Same rule as forward: only a body that already begins with "{" and names "quote" is given
/// to the parser - an ordinary message may be any JSON object, so "starts with {" alone is not
/// enough - and any failure returns the body untouched.
/// </remarks>
public static class QuotedMessagePayload
{
    /// <summary>Pull the quoted messages back out of a received body.</summary>
    /// <returns>The operative text and the items, or the body untouched with none.</returns>
    public static (string Text, IReadOnlyList<QuoteItem>? Items) Decode(string body)
    {
        // The quick text test keeps ordinary messages away from the parser; a "quote" anywhere in
        // an object body still only passes it.
        if (!body.StartsWith('{') || !body.Contains("\"quote\""))
            return (body, null);
        try
        {
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            // GetProperty throws KeyNotFoundException and EnumerateArray throws
            // InvalidOperationException on the wrong shape, both caught below.
            var items = root.GetProperty("quote").GetProperty("items").EnumerateArray()
                .Select(QuoteItem.From).OfType<QuoteItem>().ToList();
            // Without at least one valid item and a string text, the body is shown as sent.
            return items.Count != 0 && QuoteItem.Str(root, "text") is { } text
                ? (text, items) : (body, null);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return (body, null);
        }
    }

    /// <summary>The body actually sent: the envelope when there is a quote, the text otherwise.</summary>
    public static string Encode(string text, IReadOnlyList<QuoteItem> items)
    {
        // With no items the plain text goes out, so it never looks like an envelope.
        if (items.Count == 0) return text;
        return new JsonObject
        {
            ["quote"] = new JsonObject { ["items"] = Array(items) },
            ["text"] = text
        }.ToJsonString(Wire.Json);
    }

    /// <summary>
    /// The stored form: the bare items array, or null when there are none. Deliberately not the
    /// envelope - <c>body</c> already carries the comment text and must not change shape.
    /// </summary>
    public static string? Store(IReadOnlyList<QuoteItem>? items) =>
        items is { Count: > 0 } ? Array(items).ToJsonString(Wire.Json) : null;

    /// <summary>The bubble's own quotes, or null when there are none or the value is not an array.</summary>
    public static IReadOnlyList<QuoteItem>? Load(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A non-array root throws InvalidOperationException, turning a wrong shape into null.
            var items = doc.RootElement.EnumerateArray().Select(QuoteItem.From)
                .OfType<QuoteItem>().ToList();
            return items.Count == 0 ? null : items;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static JsonArray Array(IEnumerable<QuoteItem> items) =>
        new(items.Select(i => (JsonNode)i.ToJson()).ToArray());
}
