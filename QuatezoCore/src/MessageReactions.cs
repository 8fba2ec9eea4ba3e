namespace Quatezo.Core;

/// <summary>How one message's reactions are shown.</summary>
public sealed record ReactionSummary(string Emoji, int Count, bool Mine);

/// <summary>
/// Folds one message's reaction events into a display set.
///
/// Each person holds at most <see cref="MessageEvent.MaxReactionsPerUser"/>
/// reactions; each acts item-by-item on its own log events (last write wins
/// per emoji, newest per emoji where a peer sends duplicates), and the emoji
/// are shown in the order they first appeared, with a count and my own
/// tapped flag.
/// </summary>
public static class MessageReactions
{
    public static Dictionary<string, List<ReactionSummary>> Summarize(
        IEnumerable<MessageEvent> events, string self)
    {
        // The map is nested as target message id, then sender, then emoji, and holds the latest
        // event for each.
        var perSenderEmoji =
            new Dictionary<string, Dictionary<string, Dictionary<string, (long Ts, string Id, bool Add)>>>();
        foreach (var e in events)
        {
            if (e.Kind != MessageEvent.KindReaction || string.IsNullOrEmpty(e.Emoji))
            {
                continue;
            }
            if (!perSenderEmoji.TryGetValue(e.Target, out var bySender))
            {
                perSenderEmoji[e.Target] = bySender = [];
            }
            if (!bySender.TryGetValue(e.Sender, out var byEmoji))
            {
                bySender[e.Sender] = byEmoji = [];
            }
            // Add is the negation of Remove, so a removal stays stored as the latest state and
            // keeps overriding older adds.
            var item = (e.Timestamp, e.EventId, !e.Remove);
            // A newer timestamp wins. On equal timestamps, the ordinally larger event id wins, so
            // duplicates resolve the same way on every device regardless of arrival order.
            if (!byEmoji.TryGetValue(e.Emoji, out var prev)
                || item.Timestamp > prev.Ts
                || (item.Timestamp == prev.Ts && string.CompareOrdinal(item.EventId, prev.Id) > 0))
            {
                byEmoji[e.Emoji] = item;
            }
        }

        var result = new Dictionary<string, List<ReactionSummary>>();
        foreach (var (target, perSender) in perSenderEmoji)
        {
            var counted = new Dictionary<string, (int Count, bool Mine, long FirstTs)>();
            foreach (var (sender, byEmoji) in perSender)
            {
                // Only the (at most three) earliest active reactions of each
                // sender count, and removed ones free their slot.
                foreach (var (emoji, item) in byEmoji
                    .Where(p => p.Value.Add)
                    .OrderBy(p => p.Value.Ts)
                    .ThenBy(p => p.Value.Id, StringComparer.Ordinal)
                    .Take(MessageEvent.MaxReactionsPerUser))
                {
                    (int Count, bool Mine, long FirstTs) cur = counted.GetValueOrDefault(emoji, (0, false, item.Ts));
                    // FirstTs keeps the earliest add among the counting senders, which fixes where
                    // this emoji appears in the display order.
                    counted[emoji] = (cur.Count + 1, cur.Mine || sender == self,
                        Math.Min(cur.FirstTs, item.Ts));
                }
            }
            var shown = counted
                .OrderBy(p => p.Value.FirstTs)
                .ThenBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new ReactionSummary(p.Key, p.Value.Count, p.Value.Mine))
                .ToList();
            // Messages whose reactions were all removed get no entry at all, rather than an empty
            // list.
            if (shown.Count > 0)
            {
                result[target] = shown;
            }
        }
        return result;
    }
}
