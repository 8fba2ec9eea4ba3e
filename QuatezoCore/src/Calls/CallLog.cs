/*
 * Saves finished call attempts to the call_history table and reads them back for the history
 * screen and the call-tab badge. Each method holds a lock on the shared Database object while its
 * command runs. Methods that write raise Changed after that lock is released. Statuses are stored
 * as upper-case text by Name and turned back into values by Parse.
 */
using System;
using System.Collections.Generic;
using Quatezo.Core.Store;

namespace Quatezo.Core.Calls;

/// <summary>
/// Persists call history. The call-tab badge is the count of missed calls
/// not yet seen, reset by viewing the call screen.
/// </summary>
public sealed class CallLog
{
    private readonly Database db;

    public CallLog(Database db) => this.db = db;

    /// <summary>Emitted when call history changes.</summary>
    public event Action? Changed;

    /// <summary>Record one finished call attempt.</summary>
    public void Append(CallHistoryEntry e)
    {
        lock (db)
        {
            using var cmd = db.Command(
                """
                INSERT INTO call_history (id, peerQuatezoId, kind, isOutgoing, timestamp, duration, status, isSeen)
                VALUES ($id, $peer, $kind, $out, $ts, $duration, $status, $seen)
                """,
                ("$id", e.Id), ("$peer", e.Peer), ("$kind", e.Kind),
                ("$out", e.IsOutgoing ? 1 : 0), ("$ts", e.TimestampMs),
                ("$duration", e.DurationMs), ("$status", Name(e.Status)),
                ("$seen", e.IsSeen ? 1 : 0));
            cmd.ExecuteNonQuery();
        }

        // Raised after the lock is released, so handlers that re-read the log do not hold db
        // meanwhile.
        Changed?.Invoke();
    }

    /// <summary>The whole log, newest first.</summary>
    public List<CallHistoryEntry> All()
    {
        var list = new List<CallHistoryEntry>();
        lock (db)
        {
            using var cmd = db.Command(
                "SELECT id, peerQuatezoId, kind, isOutgoing, timestamp, duration, status, isSeen FROM call_history ORDER BY timestamp DESC");
            using var row = cmd.ExecuteReader();
            while (row.Read())
            {
                // Column indexes follow the SELECT order. isOutgoing and isSeen are stored as
                // integers, and any nonzero value reads as true.
                list.Add(new CallHistoryEntry(row.GetString(0), row.GetString(1), row.GetString(2),
                    row.GetInt64(3) != 0, row.GetInt64(4), row.GetInt64(5),
                    Parse(row.GetString(6)), row.GetInt64(7) != 0));
            }
        }

        return list;
    }

    /// <summary>The call-tab badge: missed calls not yet seen.</summary>
    public int UnseenMissed()
    {
        lock (db)
            return (int)(long)db.Scalar(
                "SELECT COUNT(*) FROM call_history WHERE status = 'MISSED' AND isSeen = 0")!;
    }

    /// <summary>Reset the badge — every missed call counts as seen.</summary>
    public void MarkAllSeen()
    {
        int changed;
        lock (db)
        {
            using var cmd = db.Command("UPDATE call_history SET isSeen = 1 WHERE isSeen = 0");
            // ExecuteNonQuery returns the number of rows it updated. Changed fires only if at
            // least one row flipped, so opening the screen again with nothing unseen stays silent.
            changed = cmd.ExecuteNonQuery();
        }

        if (changed > 0)
            Changed?.Invoke();
    }

    /// <summary>Drop the given entries (selection delete).</summary>
    public void Delete(IEnumerable<string> ids)
    {
        lock (db)
        {
            // Runs one DELETE per id. Unknown ids match no rows, yet Changed still fires, even for
            // an empty sequence.
            foreach (var id in ids)
            {
                using var cmd = db.Command("DELETE FROM call_history WHERE id = $id", ("$id", id));
                cmd.ExecuteNonQuery();
            }
        }

        Changed?.Invoke();
    }

    /// <summary>Empty the whole log.</summary>
    public void Clear()
    {
        lock (db)
        {
            using var cmd = db.Command("DELETE FROM call_history");
            cmd.ExecuteNonQuery();
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// The default arm catches NoAnswer and any other value, writing "NO_ANSWER".
    /// </summary>
    private static string Name(CallHistoryStatus s) => s switch
    {
        CallHistoryStatus.Completed => "COMPLETED",
        CallHistoryStatus.Missed => "MISSED",
        CallHistoryStatus.Declined => "DECLINED",
        CallHistoryStatus.Cancelled => "CANCELLED",
        _ => "NO_ANSWER",
    };

    /// <summary>
    /// Any unrecognised text, including "COMPLETED", reads back as Completed.
    /// </summary>
    private static CallHistoryStatus Parse(string s) => s switch
    {
        "MISSED" => CallHistoryStatus.Missed,
        "DECLINED" => CallHistoryStatus.Declined,
        "CANCELLED" => CallHistoryStatus.Cancelled,
        "NO_ANSWER" => CallHistoryStatus.NoAnswer,
        _ => CallHistoryStatus.Completed,
    };
}
