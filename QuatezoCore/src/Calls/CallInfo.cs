using System;

namespace Quatezo.Core.Calls;

/// <summary>Immutable view of the current call, for the UI.</summary>
public sealed record CallInfo(string CallId, string Peer, string Room, string Kind);

/// <summary>
/// One negotiation step for the live call's media: the send-quality target
/// unpacked into its scalars.
/// </summary>
public readonly record struct CallMediaTarget(
    int VideoBitrateBps,
    int FpsDivisor,
    bool VideoPaused,
    int AudioLossPercent,
    int AudioBitrateBps = 0,
    int? QualityStep = null)
{
    /// <summary>Unpacks a packed target; a negative value is full quality.</summary>
    public static CallMediaTarget Unpack(long packed) =>
        packed < 0
            ? new CallMediaTarget(0, 1, false, 0)
            : new CallMediaTarget(
                VideoBitrateBps: (int)(packed & 0xFFFFFFFFL),
                FpsDivisor: Math.Max(1, (int)((packed >> 32) & 0xFF)),
                VideoPaused: ((packed >> 40) & 1L) == 1L,
                AudioLossPercent: (int)((packed >> 48) & 0xFF),
                AudioBitrateBps: (int)(((packed >> 56) & 0x7F) * 1000),
                QualityStep: ((packed >> 41) & 0xF) is var step and > 0 ? (int)(step - 1) : null);
}
