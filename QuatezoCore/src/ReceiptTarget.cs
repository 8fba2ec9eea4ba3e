namespace Quatezo.Core;

/// <summary>The message a read receipt should target.</summary>
public sealed record ReceiptTarget(string MessageId, long TimestampMs);
