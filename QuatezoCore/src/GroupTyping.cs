namespace Quatezo.Core;

/// <summary>
/// Who is typing into each group right now.
///
/// "Typing" must never be stored beyond the moment — not on the server, not anywhere
/// durable — so this lives in memory and lapses on its own: every tick re-announces,
/// and an announcement is only as good as the clock that gives it up. If the clock
/// stops because we quit or the network drops, the room goes quiet by itself. Nothing
/// has to remember to turn it off, which is why nothing can forget to.
/// </summary>
public sealed class GroupTyping
{
    // A tick fires well inside this, so it only ever lapses when it really should:
    // we stopped, we went away, or the box went down.
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(6);

    private readonly object gate = new();
    private readonly Dictionary<string, Dictionary<string, DateTime>> rooms = new();

    /// <summary>
    /// Expiry stamps and reads both go through this one clock, so replacing it shifts both
    /// together.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>Someone started or stopped typing in a room. The set is recomputed on
    /// read, so this stays dumb.</summary>
    public event Action<string>? Changed;

    public void Set(string room, string user, bool typing)
    {
        lock (gate)
        {
            // A room's entry is created on first use and is kept even after its last user stops.
            if (!rooms.TryGetValue(room, out var who))
                rooms[room] = who = new();
            // Each announcement pushes the deadline forward. Typing at t=0 lists the user until
            // t=6s unless another tick arrives first.
            if (typing) who[user] = Now() + Lifetime;
            else        who.Remove(user);
        }
        // Raised outside the lock, so a handler may call Who without waiting on gate.
        Changed?.Invoke(room);
    }

    /// <summary>Who is typing into this room right now. Recomputed on every read rather
    /// than swept, so a quiet room never needs a timer.</summary>
    public IReadOnlyList<string> Who(string room)
    {
        // The comparison is strict: a deadline equal to this instant already counts as lapsed.
        var at = Now();
        lock (gate)
            return rooms.TryGetValue(room, out var who)
                ? who.Where(u => u.Value > at).Select(u => u.Key).Order().ToList()
                : [];
    }
}
