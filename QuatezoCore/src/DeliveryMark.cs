namespace Quatezo.Core;

/// <summary>
/// The delivery mark a message carries.
/// </summary>
public enum DeliveryMark
{
    /// <summary>
    /// Numeric values are explicit, so reordering members does not change stored marks.
    /// </summary>
    Pending = 0,
    Sent = 1,
    Delivered = 2,
    Read = 3,
    NotSent = 4,
}
