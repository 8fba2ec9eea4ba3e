using System;

namespace Quatezo.Core.Calls;

/// <summary>One finished call for the call-history screen; <see cref="IsSeen"/>
/// only matters for missed calls (the call-tab unseen tally).</summary>
public sealed record CallHistoryEntry(string Id, string Peer, string Kind,
    bool IsOutgoing, long TimestampMs, long DurationMs, CallHistoryStatus Status,
    bool IsSeen);

/// <summary>
/// Turns <see cref="CallState"/> transitions into one history entry per
/// call attempt (the call-history screen reads them). Purely the recording —
/// persistence is a separate pass.
/// </summary>
public sealed class CallHistoryRecorder
{
    private readonly Func<long> now;

    /// <summary>One finished call attempt.</summary>
    public event Action<CallHistoryEntry>? Recorded;

    private CallState previous = new CallState.Idle();
    private bool isOutgoing;
    private long startedAt;
    private long connectedAt;

    public CallHistoryRecorder(Func<long> nowMs) => now = nowMs;

    private static bool IsLive(CallState s) =>
        s is CallState.Outgoing or CallState.Incoming or CallState.Connecting or CallState.Active;

    /// <summary>Feed every state change; a call closes into one entry.</summary>
    public void Observe(CallState state)
    {
        var old = previous;
        // Updated before any early return, so every observed state becomes the baseline for the
        // next transition.
        previous = state;
        if (old is CallState.Idle && state is CallState.Outgoing)
        {
            startedAt = now();
            isOutgoing = true;
        }
        else if (old is CallState.Idle && state is CallState.Incoming)
        {
            startedAt = now();
            isOutgoing = false;
        }

        // Set only once per call, at the first Connecting or Active, so the duration counts from
        // connecting, not from the last state change.
        if (connectedAt == 0 && state is CallState.Connecting or CallState.Active)
            connectedAt = now();
        // An entry is produced only when leaving the live set; live-to-live and idle-to-idle
        // changes just move the baseline.
        if (!IsLive(old) || IsLive(state))
            return;
        // When StatusOf gives null, no entry is raised, but the timers below are still reset.
        if (old.Call is { } call && StatusOf(old, state) is { } status)
        {
            // Duration is nonzero only when the call ends straight from Active; e.g. connected at
            // 1000 and ended at 61000 gives 60000.
            var duration = old is CallState.Active ? now() - connectedAt : 0;
            Recorded?.Invoke(Entry(call.Peer, call.Kind, isOutgoing, startedAt, duration, status));
        }

        startedAt = 0;
        connectedAt = 0;
    }

    /// <summary>An inbound call that timed out with no answer.</summary>
    public void Missed(string caller, string kind) =>
        Recorded?.Invoke(Entry(caller, kind, false, now(), 0, CallHistoryStatus.Missed));

    /// <summary>
    /// The Active arm comes first, so a connected call is Completed whatever state it ends in.
    /// </summary>
    private CallHistoryStatus? StatusOf(CallState old, CallState state) => state switch
    {
        _ when old is CallState.Active => CallHistoryStatus.Completed,
        CallState.Idle =>
            isOutgoing ? CallHistoryStatus.NoAnswer : CallHistoryStatus.Declined,
        CallState.Ended e when isOutgoing => e.Reason is "declined_by_callee" or "busy"
            ? CallHistoryStatus.Declined : CallHistoryStatus.Cancelled,
        CallState.Ended e => e.Reason is "declined_elsewhere"
            ? CallHistoryStatus.Declined : CallHistoryStatus.Missed,
        _ => null,
    };

    /// <summary>
    /// Every status but Missed is stored as already seen, so only missed calls can raise the badge.
    /// </summary>
    private static CallHistoryEntry Entry(string peer, string kind, bool outgoing,
        long at, long duration, CallHistoryStatus status) =>
        new(Guid.NewGuid().ToString(), peer, kind, outgoing, at, duration, status,
            status != CallHistoryStatus.Missed);
}
