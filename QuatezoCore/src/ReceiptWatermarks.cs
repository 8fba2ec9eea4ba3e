using System.Linq;

namespace Quatezo.Core;

/// <summary>
/// Tracks one peer's delivery/read state: the highest timestamps covered by
/// their received receipts. A message is at least as advanced as the newest
/// receipt <em>target</em> addressed to it, not a receipt event that happened
/// to arrive later.
/// </summary>
public sealed record ReceiptWatermarks(long? DeliveredUpTo = null, long? ReadUpTo = null)
{
    /// <summary>
    /// The mark a message should display, given whether its own delivery is
    /// still <c>pending</c> and whether reads are being reported.
    /// </summary>
    public DeliveryMark Mark(long timestamp, bool pending, bool showRead)
    {
        // Read takes precedence over delivered: a read receipt at or after this timestamp shows
        // Read even when DeliveredUpTo is lower. When showRead is false, ReadUpTo is ignored
        // entirely.
        if (showRead && ReadUpTo is { } r && timestamp <= r)
        {
            return DeliveryMark.Read;
        }

        if (DeliveredUpTo is { } d && timestamp <= d)
        {
            return DeliveryMark.Delivered;
        }

        // No receipt covers this message, so only its own send state matters.
        return pending ? DeliveryMark.Pending : DeliveryMark.Sent;
    }

    public static ReceiptWatermarks From(
        IEnumerable<MessageEvent> events,
        string sender)
    {
        long? delivered = null;
        long? read = null;

        foreach (var e in events)
        {
            // Only the given peer's receipts count; my own receipts and every other kind are
            // skipped.
            if (e.Kind != MessageEvent.KindReceipt || e.Sender != sender)
            {
                continue;
            }

            // Played receipts cover only their targets, not the peer's whole
            // timeline — they must not raise delivered/read.
            if (e.Text == "played")
            {
                continue;
            }

            // A receipt with no target timestamp cannot delimit a batch, so it is dropped rather
            // than guessed.
            if (e.TargetTimestamp is not { } t)
            {
                continue;
            }

            if (e.Text == "read")
            {
                // Watermarks only move forward: a late-arriving receipt for an older target leaves
                // the mark where it is.
                read = Math.Max(read ?? t, t);
            }

            // Every non-played receipt, read included, also raises delivered, since a read implies
            // delivery.
            delivered = Math.Max(delivered ?? t, t);
        }

        return new ReceiptWatermarks(delivered, read);
    }

    /// <summary>The set of message ids the peer has confirmed they played.</summary>
    public static HashSet<string> Played(IEnumerable<MessageEvent> events, string sender)
    {
        return events
            .Where(e => e.Kind == MessageEvent.KindReceipt
                && e.Sender == sender
                && e.Text == "played")
            .Select(e => e.Target)
            .ToHashSet();
    }

    /// <summary>
    /// The mark a media message should display. An unplayed recording caps at
    /// "delivered" until the recipient confirms playing it while reads are
    /// reported.
    /// </summary>
    public static DeliveryMark Playable(
        DeliveryMark mark, string mediaType, bool played, bool showRead)
    {
        // Non-playable media keeps its mark unchanged, and an undelivered Sent mark is never
        // promoted by a played receipt.
        if (!MediaPayload.IsPlayed(mediaType) || mark == DeliveryMark.Sent)
        {
            return mark;
        }
        if (played && showRead)
        {
            return DeliveryMark.Read;
        }
        // A read receipt alone does not mark a recording as read; it drops back to Delivered until
        // it is played.
        return mark == DeliveryMark.Read ? DeliveryMark.Delivered : mark;
    }
}
