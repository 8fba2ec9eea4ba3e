/*
 * Holds a peer's online flag and last-seen time in milliseconds.
 */
namespace Quatezo.Core;

public sealed record PeerPresence(bool Online, long LastSeenMs);
