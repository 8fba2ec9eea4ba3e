using System.Text.Json;
using System.Text.Json.Nodes;

namespace Quatezo.Core;

/// <summary>
/// Who originally sent a message that is being sent on again.
///
/// <para>Exactly two members are required: only the message ID and the sender ID are non-optional.</para>
/// </summary>
public sealed record ForwardedMeta(
    string OriginalMessageId,
    string OriginalSenderId,
    string? OriginalSenderName,
    string? BatchId = null,
    long? OriginalTs = null);

/// <summary>
/// Reading and writing the forward comment envelope, <c>{"forward": {...}, "text": "..."}</c>.
///
/// <para>Only a body that already begins with <c>{</c> is given to the parser, because the
/// parser also accepts scalars and so would turn "16" into a forward of nothing. Any failure
/// returns the body untouched.</para>
/// </summary>
public static class ForwardedMessagePayload
{
    /// <summary>Pull a forward envelope back out of a received body.</summary>
    /// <returns>The text to show and, when forwarded, who said it first.</returns>
    public static (string Text, ForwardedMeta? Meta) Decode(string body)
    {
        // Both conditions, not one: an ordinary message is ANY JSON object, so a message
        // merely beginning with "{" would reach the parser for no reason at all
        if (!body.StartsWith('{') || !body.Contains("\"forward\""))
            return (body, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A missing "forward" throws KeyNotFoundException; a non-object one throws
            // InvalidOperationException; both fall back to the body.
            var f = root.GetProperty("forward");
            // Missing ids are turned into KeyNotFoundException so the same catch rejects them.
            var meta = new ForwardedMeta(
                QuoteItem.Str(f, "original_message_id") ?? throw new KeyNotFoundException(),
                QuoteItem.Str(f, "original_sender_id") ?? throw new KeyNotFoundException(),
                NonBlank(QuoteItem.Str(f, "original_sender_name")),
                NonBlank(QuoteItem.Str(f, "batch_id")),
                f.TryGetProperty("original_ts", out var ts) && ts.TryGetInt64(out var v) ? v
                    : (long?)null);
            // A missing or non-string text rejects the whole envelope, since there would be
            // nothing to display.
            return (QuoteItem.Str(root, "text") ?? throw new KeyNotFoundException(), meta);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return (body, null);
        }
    }

    /// <summary>The body actually sent for a forward.</summary>
    public static string Encode(string text, ForwardedMeta meta)
    {
        var forward = new JsonObject
        {
            ["original_message_id"] = meta.OriginalMessageId,
            ["original_sender_id"] = meta.OriginalSenderId
        };
        // Null members are left out, matching what Decode treats as absent.
        if (meta.OriginalSenderName is not null) forward["original_sender_name"] = meta.OriginalSenderName;
        if (meta.BatchId is not null) forward["batch_id"] = meta.BatchId;
        if (meta.OriginalTs is { } ts) forward["original_ts"] = ts;
        return new JsonObject { ["forward"] = forward, ["text"] = text }.ToJsonString(Wire.Json);
    }

    // An empty string is as much no name as a missing one; storing "" would show a prefix
    // with nothing after it
    private static string? NonBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
