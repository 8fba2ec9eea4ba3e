/*
 * Keeps the relay sync marks as name/value rows in sync_state: Load reads each mark and falls back
 * to a default when its row is missing, and Save upserts only the marks that carry a value.
 */
using Microsoft.Data.Sqlite;

namespace Quatezo.Core.Store;

/// <summary>The relay sync marks, in one value.</summary>
public sealed record SyncMarks(string Seqs, ulong CmdSeq, ulong FileSeq, string SeenFiles, string Cursors)
{
    public static readonly SyncMarks None = new("{}", 0, 0, "{}", "{}");

    public bool NeverSynced => Cursors is "" or "{}";
}

/// <summary>sync_state accessors.</summary>
public static class SyncState
{
    /// <summary>
    /// A missing or non-numeric cmdSeq or fileSeq reads as 0, and a missing text mark reads as
    /// "{}".
    /// </summary>
    public static SyncMarks Load(Database db) => new(
        Get(db, "seqs") ?? "{}",
        ulong.TryParse(Get(db, "cmdSeq"), out var c) ? c : 0,
        ulong.TryParse(Get(db, "fileSeq"), out var f) ? f : 0,
        Get(db, "seenFiles") ?? "{}",
        Get(db, "cursors") ?? "{}");

    public static void Save(Database db, SyncMarks marks)
    {
        // Default values are skipped, so they never overwrite a stored mark; only Cursors is
        // written even when it is "{}".
        if (marks.Seqs is not ("" or "{}")) Set(db, "seqs", marks.Seqs);
        if (marks.CmdSeq > 0) Set(db, "cmdSeq", marks.CmdSeq.ToString());
        if (marks.FileSeq > 0) Set(db, "fileSeq", marks.FileSeq.ToString());
        if (marks.SeenFiles is not ("" or "{}")) Set(db, "seenFiles", marks.SeenFiles);
        if (marks.Cursors.Length > 0) Set(db, "cursors", marks.Cursors);
    }

    private static string? Get(Database db, string name) =>
        db.Scalar("SELECT value FROM sync_state WHERE name = $n", ("$n", name)) as string;

    private static void Set(Database db, string name, string value)
    {
        // The upsert keeps one row per name.
        using var cmd = db.Command(
            "INSERT INTO sync_state (name, value) VALUES ($n, $v) ON CONFLICT(name) DO UPDATE SET value = $v",
            ("$n", name),
            ("$v", value));
        cmd.ExecuteNonQuery();
    }
}
