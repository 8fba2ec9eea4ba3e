namespace Quatezo.Core;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// An action card: a list of buttons, each with an id, a title and a
/// destructive flag. Pressing a button sends a reply naming the card and the
/// pressed item's id.
/// </summary>
public sealed record ActionCard(
    string Of,
    IReadOnlyList<ActionCard.Item> Items)
{
    /// <summary>Load the card persisted as JSON. Null when the stored text is
    /// not a card.</summary>
    public static ActionCard? Load(string json)
    {
        // An empty or null string means no card is stored.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array) return null;
            // A missing "of", "id" or "title" becomes an empty string. Non-object entries in
            // "items" are dropped. Only a JSON true marks an item destructive, so the string
            // "true" does not.
            return new ActionCard(
                JsonText.Str(root, "of") ?? "",
                [.. items.EnumerateArray()
                    .Where(i => i.ValueKind == JsonValueKind.Object)
                    .Select(i => new Item(
                        JsonText.Str(i, "id") ?? "",
                        JsonText.Str(i, "title") ?? "",
                        i.TryGetProperty("destructive", out var d)
                            && d.ValueKind == JsonValueKind.True))]);
        }
        catch (JsonException)
        {
            // Malformed JSON yields null rather than an exception, just like a well-formed
            // non-card.
            return null;
        }
    }

    /// <summary>The user-visible text and card of a received body carrying a
    /// card object, or <c>null</c> when the body is not a card.</summary>
    public static (string Text, string Card)? Decode(string body)
    {
        // This is the same prefilter as for reports. The parse below confirms that "actions"
        // really is an object.
        if (!body.StartsWith('{') || !body.Contains("\"actions\"")) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            return root.TryGetProperty("actions", out var card) && card.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String
                ? (text.GetString()!, card.GetRawText()) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The reply text a received action reply carries,
    /// <c>{"action":{...},"text":"…"}</c>; null when the body is not that
    /// object.</summary>
    public static string? ReplyText(string body)
    {
        if (!body.StartsWith('{') || !body.Contains("\"action\"")) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            return root.TryGetProperty("action", out var action) && action.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String
                ? text.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Encode the card as its body: <c>{"of":…,"items":[…]}</c>.</summary>
    public string Json() => new JsonObject
    {
        ["of"] = Of,
        ["items"] = new JsonArray([
            .. Items.Select(i => (JsonNode)new JsonObject
            {
                ["id"] = i.Id, ["title"] = i.Title, ["destructive"] = i.Destructive,
            }),
        ]),
    }.ToJsonString(Wire.Json);

    /// <summary>The reply to the card's single button. Null when the stored
    /// text is not a one-button card.</summary>
    public static string? Resent(string actionsJson)
    {
        var card = Load(actionsJson);
        // Only a card with exactly one item has a reply; cards with zero or several items give
        // null.
        return card is { Items.Count: 1 } ? card.Reply(card.Items[0]) : null;
    }

    /// <summary>Encode the reply body for a pressed item: <c>{"action":{…},"text":…}</c>.</summary>
    public string Reply(Item item) => new JsonObject
    {
        ["action"] = new JsonObject { ["of"] = Of, ["id"] = item.Id },
        ["text"] = item.Title,
    }.ToJsonString(Wire.Json);

    /// <summary>One listed button — data only.</summary>
    public sealed record Item(string Id, string Title, bool Destructive);
}
