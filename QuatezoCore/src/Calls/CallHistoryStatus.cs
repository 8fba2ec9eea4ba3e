namespace Quatezo.Core.Calls;

// How a call ended, for the call history.
public enum CallHistoryStatus
{
    /// <summary>
    /// Outcomes recorded in call history.
    /// </summary>
    Completed,
    Missed,
    Declined,
    Cancelled,
    NoAnswer,
}
