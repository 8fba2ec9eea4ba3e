/*
 * Models a call's lifecycle as nested record states, with helpers reporting whether a call is in
 * progress and exposing its details.
 */
namespace Quatezo.Core.Calls;

public abstract record CallState
{
    /// <summary>
    /// Incoming is deliberately absent, so an unanswered incoming call does not count as ongoing.
    /// </summary>
    public bool IsOngoing => this is Outgoing or Connecting or Active;

    /// <summary>
    /// Idle and Ended carry no call info, so they fall to the null arm.
    /// </summary>
    public CallInfo? Call => this switch
    {
        Outgoing o => o.Info,
        Incoming i => i.Info,
        Connecting c => c.Info,
        Active a => a.Info,
        _ => null,
    };

    public sealed record Idle : CallState;
    public sealed record Outgoing(CallInfo Info) : CallState;
    public sealed record Incoming(CallInfo Info) : CallState;
    public sealed record Connecting(CallInfo Info) : CallState;
    public sealed record Active(CallInfo Info, bool HasVideo) : CallState;
    public sealed record Ended(string Reason = "") : CallState;
}
