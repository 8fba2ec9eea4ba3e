using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Quatezo.Core;

/// <summary>
/// A message received from a sender. <paramref name="MessageId"/> must be stable
/// across redelivery. <paramref name="TimestampMs"/> is epoch milliseconds,
/// optional (0 when the transport did not supply one).
///
/// <paramref name="EntitiesJson"/> carries mention ranges as an opaque JSON
/// string: this core stores it but never interprets it.
///
/// <paramref name="Security"/> is an optional verification policy; null means the global default.
/// </summary>
public sealed record IncomingMessage(
    string Sender, string Target, string MessageId, string Body,
    long TimestampMs, string? EntitiesJson = null, string? Security = null);

/// <summary>A piece as decoded off the wire: a kind (<see cref="Pieces"/>) and a colour (<see cref="Colours"/>).</summary>
public sealed record VerifyPiece(int Piece, int Colour)
{
    public static readonly string[] Pieces = ["king", "queen", "rook", "bishop", "knight", "pawn"];
    public static readonly string[] Colours =
        ["red", "orange", "yellow", "green", "blue", "purple", "pink", "grey"];

    /// <summary>
    /// Out-of-range indices are clamped rather than rejected, so piece 9 with colour -1 reads "red
    /// pawn".
    /// </summary>
    public string Caption =>
        Colours[Math.Clamp(Colour, 0, Colours.Length - 1)] + " "
        + Pieces[Math.Clamp(Piece, 0, Pieces.Length - 1)];
}

/// <summary>One verification event from the peer's endpoint.</summary>
public sealed record VerifyEvent(
    string Peer, string Id, string Kind, IReadOnlyList<VerifyPiece>? Pieces)
{
    /// <summary>
    /// Any malformed input yields null rather than an exception: bad JSON, a piece without "k" or
    /// "c", or a non-integer value are all caught below.
    /// </summary>
    public static VerifyEvent? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var peer = JsonText.Str(root, "peer");
            var kind = JsonText.Str(root, "event");
            // An event needs a non-empty peer and a string kind; a missing id is tolerated and
            // becomes an empty string.
            if (peer is not { Length: > 0 } || kind is null)
                return null;
            List<VerifyPiece>? pieces = null;
            if (root.TryGetProperty("pieces", out var raw) &&
                raw.ValueKind == JsonValueKind.Array)
            {
                // Pieces are kept only when "pieces" is an array; any other type leaves the list
                // null, which Apply treats as an unusable pieces event.
                pieces = raw.EnumerateArray()
                    .Select(p => new VerifyPiece(
                        p.GetProperty("k").GetInt32(), p.GetProperty("c").GetInt32()))
                    .ToList();
            }
            return new VerifyEvent(peer, JsonText.Str(root, "id") ?? "", kind, pieces);
        }
        catch (Exception e) when (
            e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}

/// <summary>
/// The 60-digit safety code the two apps show to compare, with its 64-square board.
/// </summary>
public sealed record SafetyCode(string Digits, IReadOnlyList<(int Piece, bool White)?> Squares)
{
    const string Letters = "KQRBNP";

    /// <summary>Decode the digits and the board, or null if either is malformed.</summary>
    public static SafetyCode? Parse(string? digits, string? board)
    {
        // Both lengths are checked before decoding, so Groups can always cut twelve five-digit
        // slices without running past the end.
        if (digits is null || digits.Length != 60 || board is null || board.Length != 64)
            return null;
        var squares = new List<(int, bool)?>();
        foreach (var c in board)
        {
            if (c == '.') { squares.Add(null); continue; }
            // Case carries the colour: 'k' and 'K' both map to index 0, and IsUpper marks the
            // piece as white.
            var piece = Letters.IndexOf(char.ToUpperInvariant(c));
            // One unknown letter rejects the whole board instead of leaving a gap.
            if (piece < 0) return null;
            squares.Add((piece, char.IsUpper(c)));
        }
        return new SafetyCode(digits, squares);
    }

    /// <summary>The sixty digits grouped five at a time, ready to read aloud.</summary>
    public IReadOnlyList<string> Groups =>
        Enumerable.Range(0, 12).Select(i => Digits.Substring(i * 5, 5)).ToList();
}

/// <summary>
/// The state of the verification runs, indexed by peer. A run is one code (the
/// run id) plus where it is.
/// </summary>
public sealed class VerifyRuns
{
    public enum Step { Incoming, Waiting, Pieces, Confirmed, Verified, Failed, Cancelled }

    public sealed record Run(string Id, Step Step, IReadOnlyList<VerifyPiece>? Pieces = null);

    readonly Dictionary<string, Run> runs = [];

    public IReadOnlyDictionary<string, Run> Runs => runs;

    /// <summary>Set the run for a peer; null clears it.</summary>
    public void Set(string peer, Run? run)
    {
        if (run is null)
            runs.Remove(peer);
        else
            runs[peer] = run;
    }

    /// <summary>Apply one event; true when it changes a run.</summary>
    public bool Apply(VerifyEvent e)
    {
        // run stays null when the peer has none, which is why the failed and cancelled guards
        // compare ids through it.
        runs.TryGetValue(e.Peer, out var run);
        switch (e.Kind)
        {
            case "incoming":
                // Incoming, pieces and verified replace any existing run whatever its id; only
                // failed and cancelled must match the current run.
                runs[e.Peer] = new Run(e.Id, Step.Incoming);
                return true;
            case "pieces":
                // A pieces event without exactly six pieces falls through to false and leaves the
                // run unchanged.
                if (e.Pieces is not { Count: 6 }) break;
                runs[e.Peer] = new Run(e.Id, Step.Pieces, e.Pieces);
                return true;
            case "verified":
                runs[e.Peer] = new Run(e.Id, Step.Verified);
                return true;
            case "failed" when run?.Id == e.Id:
                runs[e.Peer] = new Run(e.Id, Step.Failed);
                return true;
            case "cancelled" when run is not null && run.Id == e.Id:
                // Cancelling a run still at Incoming drops it entirely; a later run is kept as
                // Cancelled so its outcome stays visible.
                if (run.Step == Step.Incoming) runs.Remove(e.Peer);
                else runs[e.Peer] = new Run(e.Id, Step.Cancelled);
                return true;
        }
        // Unknown kinds and failed or cancelled events for another id land here and report no
        // change.
        return false;
    }
}
