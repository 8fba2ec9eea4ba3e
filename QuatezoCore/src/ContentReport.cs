namespace Quatezo.Core;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// A user report. The report is encoded as a JSON object naming its target,
/// the reason, the reported message's id and time, an optional comment and
/// the ids of the short context messages riding along as <b>forwards</b>.
/// </summary>
public static class ContentReport
{
    /// <summary>
    /// The reporter's comment is cut to at most this many characters.
    /// </summary>
    public const int CommentMax = 500;

    /// <summary>
    /// At most this many short context messages ride along — text messages
    /// immediately before the reported one in the chat.
    /// </summary>
    public const int ContextMax = 5;

    /// <summary>
    /// The attached thumb's encoded text is at most this many characters;
    /// a longer thumb is not attached.
    /// </summary>
    public const int ThumbMax = 5_600;

    /// <summary>
    /// Any target other than message, post or user is sent as "room".
    /// </summary>
    private static string TargetWire(ReportTarget t) => t switch
    {
        ReportTarget.Message => "message",
        ReportTarget.Post => "post",
        ReportTarget.User => "user",
        _ => "room",
    };

    /// <summary>The short context messages riding in the forwards: for a
    /// <i>message</i> target, the non-empty TEXT messages immediately
    /// preceding the reported one, at most <see cref="ContextMax"/>, in
    /// chronological order, then the reported message itself — or, when the
    /// reported message is not in the chat, just that message. For
    /// every other target there are none.</summary>
    public static IReadOnlyList<ChatMessage> Forwards(
        ReportSubject subject, IReadOnlyList<ChatMessage> chat)
    {
        // A message target with no message attached has no forwards, the same as any other target.
        if (subject.Target != ReportTarget.Message || subject.Message is not { } reported)
            return [];
        var rows = chat.ToList();
        var at = rows.FindIndex(m => m.Id == reported.Id);
        // When the reported message is missing from the chat, there is no position to take context
        // from, so only the message itself is forwarded.
        if (at < 0) return [reported];
        // Take(at) runs before the filter so that only messages earlier than the reported one
        // count. TakeLast then keeps the nearest ones in their original order: with 8 qualifying
        // messages before it, the last 5 are kept.
        IEnumerable<ChatMessage> context = [.. rows.Take(at)
            .Where(m => m.Kind == "TEXT" && m.Body.Length > 0).TakeLast(ContextMax)];
        var forwards = new List<ChatMessage>();
        forwards.AddRange(context);
        forwards.Add(reported);
        return forwards;
    }

    /// <summary>Encode a report's body as one JSON object.</summary>
    public static string Json(
        ReportSubject subject, ReportReason reason, string comment,
        IReadOnlyList<ChatMessage> forwards, string app)
    {
        var obj = new JsonObject
        {
            ["target"] = TargetWire(subject.Target),
            ["reason"] = reason.Wire,
        };
        if (subject.User is { Length: > 0 } user) obj["user"] = user;
        if (subject.Room is { Length: > 0 } room) obj["room"] = room;
        if (subject.Message is { } reported)
        {
            obj["message_id"] = reported.Id;
            obj["sent_at"] = reported.TimestampMs;
            if (reported.Thumb is { } thumb)
            {
                // Base64 text is 4 characters for every 3 bytes, so a limit of 5,600 characters
                // admits thumbs of up to 4,200 bytes.
                var encoded = Convert.ToBase64String(thumb);
                if (encoded.Length <= ThumbMax) obj["thumb"] = encoded;
            }
        }
        // Trimming comes before the cut, so surrounding whitespace never uses up the limit, and a
        // comment that is only whitespace is left out.
        var trimmed = comment.Trim();
        if (trimmed.Length > 0)
            obj["comment"] = trimmed.Length > CommentMax ? trimmed[..CommentMax] : trimmed;
        if (forwards.Count > 0)
            obj["forwards"] = new JsonArray([.. forwards.Select(f => (JsonNode)f.Id)]);
        obj["app"] = app;
        return obj.ToJsonString(Wire.Json);
    }

    /// <summary>The user-visible text of a received body carrying a report
    /// object, or <c>null</c> when the body is not a report object.</summary>
    public static string? MessageText(string body)
    {
        // This cheap substring check skips parsing for plain text. It can also match inside a
        // string value, so the parse below still decides.
        if (!body.StartsWith('{') || !body.Contains("\"report\"")) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // The body counts only when "report" is an object and "text" is a string; any other
            // shape gives null.
            return root.TryGetProperty("report", out var report)
                && report.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String
                ? text.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
