/*
 * Converts poll attachments between JSON objects and records and tallies votes on them. Parse
 * reads the question, the options, the "multiple" and "open" flags and an optional quiz with
 * correct indexes and an explanation, and ToJson writes these back. OpenPollTally reduces
 * timestamped votes to one count per option plus the caller's own selection. Ints reads a JSON
 * array of integers. PostFile only holds file metadata.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Quatezo.Core;

public sealed record PollPayload(string Question, IReadOnlyList<string> Options, bool Multiple, PollQuiz? Quiz,
                                 bool Open = false)
{
    public static PollPayload? Parse(string? json)
    {
        // Returns null for empty input, malformed JSON, a non-object root, a missing or
        // non-array "options", or a correct entry that is no int.
        if(string.IsNullOrEmpty(json)) { return null; }
        try {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if(root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("options", out var opts) ||
               opts.ValueKind != JsonValueKind.Array) {
                return null;
            }
            PollQuiz? quiz = null;
            if(root.TryGetProperty("quiz", out var q) && q.ValueKind == JsonValueKind.Object) {
                // "correct" may be an array, whose non-number entries are dropped, or a single
                // number, which becomes a one-item list. Anything else gives an empty list. For
                // example, [1,"x",3] gives [1,3] and 2 gives [2].
                var correct = q.TryGetProperty("correct", out var c)
                    ? c.ValueKind == JsonValueKind.Array
                        ? c.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32()).ToList()
                        : c.ValueKind == JsonValueKind.Number ? new List<int> { c.GetInt32() } : new List<int>()
                    : new List<int>();
                var exp = JsonText.Str(q, "explanation");
                // An empty explanation is stored as null, so ToJson leaves it out.
                quiz = new PollQuiz(correct, exp is { Length: > 0 } ? exp : null);
            }
            // A non-string option becomes "" rather than being dropped, which keeps option indexes
            // in line with quiz and vote indexes. The flags are true only for a JSON true, so
            // "true" or 1 counts as false.
            return new PollPayload(JsonText.Str(root, "question") ?? "",
                                   opts.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "")
                                       .ToList(),
                                   root.TryGetProperty("multiple", out var m) && m.ValueKind == JsonValueKind.True, quiz,
                                   root.TryGetProperty("open", out var op) && op.ValueKind == JsonValueKind.True);
        } catch(Exception e) when(e is JsonException or FormatException) { return null; }
    }

    public string ToJson()
    {
        var o = new JsonObject {
            ["question"] = Question,
            ["options"] = new JsonArray(Options.Select(x => (JsonNode?)x).ToArray()),
        };
        // Only true flags are written, and Parse reads a missing flag as false, so a round trip
        // keeps each value.
        if(Multiple) { o["multiple"] = true; }
        if(Quiz is { } q) {
            var qq = new JsonObject { ["correct"] = new JsonArray(q.Correct.Select(x => (JsonNode?)x).ToArray()) };
            if(q.Explanation is { } ex) { qq["explanation"] = ex; }
            o["quiz"] = qq;
        }
        if(Open) { o["open"] = true; }
        return o.ToJsonString();
    }
}

public sealed record PollQuiz(IReadOnlyList<int> Correct, string? Explanation);

// Counts one vote per voter: the latest one, or in a quiz the first one. `self` picks out your own
// selection from the counted votes.
public static class OpenPollTally
{
    public sealed record Vote(string Voter, IReadOnlyList<int> Options, long AtMs);

    public static (IReadOnlyList<int> Counts, IReadOnlyList<int> Mine) Count(
        IEnumerable<Vote> votes, int options, bool quiz, string? self)
    {
        var latest = new Dictionary<string, Vote>();
        // Ascending AtMs makes a later vote overwrite an earlier one, while quiz mode keeps the
        // first. For example, if A votes [0] at 5 and [2] at 9, a normal poll counts option 2 and
        // a quiz counts option 0.
        foreach(var v in votes.OrderBy(v => v.AtMs))
        {
            if(quiz && latest.ContainsKey(v.Voter)) { continue; }
            latest[v.Voter] = v;
        }

        // A negative options value makes this allocation throw.
        var counts = new int[options];
        foreach(var v in latest.Values)
        {
            // Distinct keeps a repeated index from counting twice, and out-of-range indexes are
            // ignored. With options=3, the vote [1,1,5] adds one to counts[1] only.
            foreach(var o in v.Options.Distinct())
            {
                if(o >= 0 && o < options) { counts[o]++; }
            }
        }
        // This result is deduplicated, in range and sorted. It is empty when self is null or has
        // cast no counted vote.
        var mine = self is not null && latest.TryGetValue(self, out var mv)
            ? mv.Options.Distinct().Where(o => o >= 0 && o < options).Order().ToList()
            : new List<int>();
        return (counts, mine);
    }

    public static IReadOnlyList<int> Ints(string? json)
    {
        // Returns empty for empty input, malformed JSON, a non-array root or a number that is no
        // int; non-number entries are skipped.
        if(string.IsNullOrEmpty(json)) { return Array.Empty<int>(); }
        try {
            using var doc = JsonDocument.Parse(json);
            // GetInt32 throws FormatException for a number such as 1.5 or one beyond int range.
            // The catch then returns empty for the whole array.
            return doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32()).ToList()
                : new List<int>();
        } catch(Exception e) when(e is JsonException or FormatException) { return Array.Empty<int>(); }
    }
}

public sealed record PostFile(string FileId, int Position, string? MediaType, string? Mime, long? Size,
                              int? Width, int? Height, long? DurationMs, byte[]? Thumb,
                              string? FilePath, string State);
