namespace Quatezo.Core;

/// <summary>The list/title line for the currently open peer's activity.</summary>
public static class PeerActivityText
{
    /// <summary>Map a delivered activity state to what it claims the peer does.</summary>
    public static PeerActivity? Of(int state) => state switch
    {
        0 => null,
        2 => PeerActivity.RecordingAudio,
        3 => PeerActivity.RecordingVideo,
        _ => PeerActivity.Typing,
    };

    /// <summary>
    /// What is shown under the peer's name: live activity wins, else the
    /// online mark, else (or <c>null</c>) last reachable.
    /// </summary>
    public static string Line(
        PeerActivity? activity, bool online, long? lastSeenMs, DateTimeOffset now)
    {
        if (activity is { } a)
        {
            return a switch
            {
                PeerActivity.RecordingAudio => "recording audio…",
                PeerActivity.RecordingVideo => "recording video…",
                _ => "typing…",
            };
        }
        if (online)
        {
            return "online";
        }
        // A null, zero or negative time is treated as never seen.
        if (lastSeenMs is not > 0)
        {
            return "last seen a long time ago";
        }
        var seen = DateTimeOffset.FromUnixTimeMilliseconds(lastSeenMs.Value).ToLocalTime().DateTime;
        var local = now.ToLocalTime().DateTime;
        var age = now - DateTimeOffset.FromUnixTimeMilliseconds(lastSeenMs.Value);
        // Age is measured on absolute instants, so within an hour of midnight this takes
        // precedence over today or yesterday.
        if (age < TimeSpan.FromHours(1))
        {
            return "last seen recently";
        }
        // Day comparisons use local calendar dates: a peer seen at 23:00 yesterday and checked at
        // 01:00 reads "last seen recently", not "yesterday".
        if (seen.Date == local.Date)
        {
            return "last seen today";
        }
        if (seen.Date == local.Date.AddDays(-1))
        {
            return "last seen yesterday";
        }
        // Anything from two to six days ago reads as this week. A timestamp in the future gives a
        // negative age, which falls into "recently" above.
        return age < TimeSpan.FromDays(7) ? "last seen this week" : "last seen a long time ago";
    }
}
