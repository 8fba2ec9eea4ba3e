/*
 * Keeps a local SQLite contacts table in step with the server. Local edits mark rows pending, and
 * Flush sends them in batches along with queued deletions. Each request id is remembered, so
 * replies arriving through the client's ContactsChanges event can clear pending flags, settle
 * deletions or undo block changes in Handle. Server records merge through Apply, which delegates
 * the decision to ContactMerge.Action. The block list, hide-activity flag, sync cursor and
 * pending-deletion map live as strings in a sync_state key/value table. Database access and the
 * in-flight maps are guarded by lock(db), and Changed is raised after the lock is released.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Quatezo.Core.Store;

namespace Quatezo.Core;

/// <summary>
/// Synchronised address book: local contact rows, merge of server records, pending upload and
/// deletion queues, and bookkeeping of requests still in flight.
/// </summary>
public sealed class Contacts
{
    readonly QuatezoClient client;
    readonly Database db;

    /// <summary>
    /// Raised outside the db lock, after local state has changed.
    /// </summary>
    public event Action? Changed;

    /// <summary>True when the linked server supports the block list.</summary>
    public bool BlockListAvailable => client.SupportsBlockList;

    /// <summary>
    /// Flush splits dirty rows into chunks of this size, so 450 pending rows go out as requests of
    /// 200, 200 and 50.
    /// </summary>
    const int BatchMax = 200; // server cap per message

    /// <summary>
    /// Column order must match the ordinals that Read uses, 0 through 12.
    /// </summary>
    const string Select = "SELECT id, quatezoId, givenName, familyName, middleName, organizationName, jobTitle, phoneNumbers, emailAddresses, notes, createdAt, syncUpdatedAt, syncPending FROM contacts";

    /// <summary>
    /// Request id to the (quatezoId, updatedAt) pairs sent, kept in send order because server
    /// rejections refer to rows by index.
    /// </summary>
    readonly Dictionary<string, List<(string VerboId, long UpdatedAt)>> upserts = [];
    /// <summary>
    /// Request id to the quatezoId and deletion stamp of each deletion sent in that request.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, long>> deletes = [];
    /// <summary>
    /// Request id to the subject and its blocked state before the ask, used to restore that state
    /// when the reply is an error.
    /// </summary>
    readonly Dictionary<string, (string Subject, bool Blocked)> blockAsks = [];
    string? syncRequest; // request_id of the ACTIVE full sync

    public Contacts(QuatezoClient client, Database db)
    {
        this.client = client;
        this.db = db;
        // Every exception is swallowed, so a malformed message is dropped without reaching the
        // client's event dispatch.
        client.ContactsChanges += json =>
        {
            try { Handle(json); }
            catch (Exception) { }
        };
    }

    public void Start()
    {
        lock (db)
        {
            // Pending flags and the deletion queue persist in the database, but the in-flight maps
            // start empty, so everything still pending goes out again.
            Flush(); // resend after a restart
            // The request id is kept so Handle can recognise the final page of this sync and store
            // its cursor.
            syncRequest = client.SyncContacts(Get("contacts.cursor"));
        }
        if (BlockListAvailable) client.PresencePrivacy(false, false);
    }

    public IReadOnlyList<Contact> All()
    {
        lock (db)
        {
            using var cmd = db.Command(Select, []);
            using var reader = cmd.ExecuteReader();
            var list = new List<Contact>();
            while (reader.Read()) list.Add(Read(reader));
            // Sorting happens in memory by DisplayName, falling back to QuatezoId,
            // case-insensitive in the current culture.
            return list.OrderBy(c => c.DisplayName ?? c.QuatezoId, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    public Contact? Find(string quatezoId)
    {
        // FindLocked expects the caller to hold the lock; Handle and Apply call it directly.
        lock (db) return FindLocked(quatezoId);
    }

    Contact? FindLocked(string quatezoId)
    {
        using var cmd = db.Command(Select + " WHERE quatezoId = $v", [("$v", quatezoId)]);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>
    /// syncUpdatedAt and syncPending may be NULL, and syncPending's integer 0 or 1 becomes a bool.
    /// </summary>
    static Contact Read(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), S(r, 2), S(r, 3), S(r, 4), S(r, 5), S(r, 6), S(r, 7), S(r, 8), S(r, 9),
        r.GetInt64(10),
        r.IsDBNull(11) ? null : r.GetInt64(11),
        r.IsDBNull(12) ? null : r.GetInt64(12) != 0);

    static string? S(SqliteDataReader r, int at) => r.IsDBNull(at) ? null : r.GetString(at);

    public bool IsBlocked(string quatezoId) => Blocked().Contains(quatezoId);

    public IReadOnlySet<string> Blocked()
    {
        lock (db)
        {
            // The list is stored as newline-separated ids; a missing value gives an empty set.
            return (Get("contacts.blocked") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        }
    }

    public bool HideActivity
    {
        get
        {
            // Only "1" means hidden; a missing value reads as false.
            lock (db) return Get("contacts.hideActivity") == "1";
        }
    }

    public void Save(Contact contact, string? previousQuatezoId = null)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Stamps the edit with the current milliseconds and marks it pending, keeping a positive
        // CreatedAt. A new contact with CreatedAt 0 gets CreatedAt equal to SyncUpdatedAt.
        var stamped = contact with
        {
            SyncUpdatedAt = now, SyncPending = true,
            CreatedAt = contact.CreatedAt > 0 ? contact.CreatedAt : now,
        };
        lock (db)
        {
            // Upsert keys on quatezoId, so a changed id would leave the old row behind. The old
            // row is deleted and queued for server deletion with the same stamp.
            if (previousQuatezoId != null && previousQuatezoId != contact.QuatezoId)
            {
                Exec("DELETE FROM contacts WHERE quatezoId = $v", ("$v", previousQuatezoId));
                var gone = PendingDeletes();
                gone[previousQuatezoId] = now;
                SetPendingDeletes(gone);
            }
            Upsert(stamped);
            var pending = PendingDeletes();
            // Saving an id with a queued deletion cancels that deletion, so the re-created contact
            // is not removed when the queue flushes.
            if (pending.Remove(contact.QuatezoId)) SetPendingDeletes(pending);
            // When the client issues no request, the row stays pending and goes out on a later
            // Flush.
            Flush();
        }
        Changed?.Invoke();
    }

    public void Delete(string quatezoId)
    {
        lock (db)
        {
            Exec("DELETE FROM contacts WHERE quatezoId = $v", ("$v", quatezoId));
            var pending = PendingDeletes();
            // A later deletion of the same id overwrites the earlier stamp.
            pending[quatezoId] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SetPendingDeletes(pending);
            Flush();
        }
        Changed?.Invoke();
    }

    public void SetBlocked(string quatezoId, bool blocked)
    {
        lock (db)
        {
            var wasBlocked = Blocked().Contains(quatezoId);
            // Nothing changes locally when the client issues no request.
            var request = client.BlockUser(quatezoId, blocked);
            if (request == null) return;
            blockAsks[request] = (quatezoId, wasBlocked);
            // Applied immediately; Handle restores wasBlocked if the reply is an error.
            NoteBlocked(quatezoId, blocked);
        }
        Changed?.Invoke();
    }

    public void SetHideActivity(bool hide)
    {
        // The local flag is written only when the client issued the request.
        if (client.PresencePrivacy(true, hide) == null) return;
        lock (db)
        {
            Set("contacts.hideActivity", hide ? "1" : "0");
        }
        Changed?.Invoke();
    }

    /// <summary>Sends every pending row and pending deletion not already in flight.</summary>
    void Flush()
    {
        // Ids already in flight are skipped so a row is not sent twice; the "result" reply calls
        // Flush again for rows still pending.
        var uploading = upserts.Values.SelectMany(v => v).Select(v => v.VerboId).ToHashSet();
        var dirty = new List<Contact>();
        // A NULL syncPending counts as dirty.
        using (var cmd = db.Command(Select + " WHERE syncPending IS NULL OR syncPending = 1", []))
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                var row = Read(reader);
                if (!uploading.Contains(row.QuatezoId)) dirty.Add(row);
            }
        }
        foreach (var batch in dirty.Chunk(BatchMax))
        {
            var records = batch.Select(ContactMerge.Record).ToList();
            var request = client.UpsertContacts(new JsonArray(records.Select(r => (JsonNode)r).ToArray()).ToJsonString(Wire.Json));
            if (request != null)
                upserts[request] = batch.Select(c => (c.QuatezoId, ContactMerge.UpdatedAt(c))).ToList();
        }

        var deletingNow = deletes.Values.SelectMany(d => d.Keys).ToHashSet();
        // DeleteContacts takes one stamp per call, so deletions are grouped by stamp. Pending
        // {a:100, b:100, c:250} sends [a,b] at 100 and [c] at 250.
        foreach (var group in PendingDeletes().Where(p => !deletingNow.Contains(p.Key)).GroupBy(p => p.Value))
        {
            var ids = new JsonArray(group.Select(p => (JsonNode?)p.Key).ToArray());
            var request = client.DeleteContacts(ids.ToJsonString(Wire.Json), group.Key);
            if (request != null)
                deletes[request] = group.ToDictionary(p => p.Key, p => p.Value);
        }
    }

    void Handle(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var requestId = root.Str("req_id") ?? "";
        var op = root.Str("op") ?? "";
        // A missing or non-array "contacts" gives an empty list.
        var records = root.TryGetProperty("contacts", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().ToList()
            : new List<JsonElement>();
        var changed = false;
        lock (db)
        {
            // Applies for every op. A record whose "blocked" is absent or not true removes the id
            // from the block list.
            foreach (var record in records)
                changed |= NoteBlocked(record.Str("quatezo_id") ?? "",
                    record.TryGetProperty("blocked", out var b) && b.ValueKind == JsonValueKind.True);
            // The ask is removed for any reply carrying its id, but only an "error" restores the
            // earlier state.
            if (requestId.Length > 0 && blockAsks.Remove(requestId, out var ask) && op == "error")
                changed |= NoteBlocked(ask.Subject, ask.Blocked);

            switch (op)
            {
                case "privacy":
                    if (root.TryGetProperty("privacy", out var privacy))
                    {
                        // hide_activity true stores "1"; any other value stores "0".
                        Set("contacts.hideActivity",
                            privacy.TryGetProperty("hide_activity", out var hide) && hide.ValueKind == JsonValueKind.True ? "1" : "0");
                        changed = true;
                    }
                    break;
                case "result":
                    if (upserts.Remove(requestId, out var sent))
                    {
                        // Maps each sent id to its last recorded stamp, so duplicate ids collapse
                        // to the later one.
                        var sentAt = sent.GroupBy(s => s.VerboId).ToDictionary(g => g.Key, g => g.Last().UpdatedAt);
                        foreach (var record in records)
                            changed |= Apply(record, sentAt.GetValueOrDefault(record.Str("quatezo_id") ?? "", long.MinValue));
                        if (root.TryGetProperty("rejected", out var rejected))
                        {
                            foreach (var rejection in rejected.EnumerateArray())
                            {
                                var index = rejection.TryGetProperty("index", out var at) && at.TryGetInt32(out var n) ? n : -1;
                                // A rejected row whose local stamp still equals the one sent stops
                                // being pending so it is not resent. If it was sent at 500 and now
                                // reads 620, it was edited meanwhile and stays pending.
                                if (index >= 0 && index < sent.Count
                                    && FindLocked(sent[index].VerboId) is { } row
                                    && ContactMerge.UpdatedAt(row) == sent[index].UpdatedAt)
                                    Upsert(row with { SyncPending = false });
                            }
                        }
                        // Sends rows skipped while this request was in flight, or edited during
                        // it.
                        Flush();
                    }
                    else if (deletes.Remove(requestId, out var deleted))
                    {
                        var pending = PendingDeletes();
                        foreach (var (id, stamp) in deleted)
                            if (pending.TryGetValue(id, out var current) && current <= stamp) pending.Remove(id);
                        SetPendingDeletes(pending);
                    }
                    break;
                case "changes":
                    foreach (var record in records)
                        changed |= Apply(record, long.MinValue);
                    // The cursor is saved only for the active sync's page without "more" true;
                    // earlier pages just merge records.
                    if (requestId.Length > 0 && requestId == syncRequest
                        && !(root.TryGetProperty("more", out var more) && more.ValueKind == JsonValueKind.True))
                    {
                        syncRequest = null;
                        if (root.TryGetProperty("cursor", out var cursor))
                            Set("contacts.cursor", cursor.GetRawText());
                    }
                    break;
                case "error":
                    // Only the in-flight bookkeeping is dropped. Rows stay pending and queued
                    // deletions stay queued, so the next Flush sends them again.
                    upserts.Remove(requestId);
                    deletes.Remove(requestId);
                    if (requestId == syncRequest) syncRequest = null;
                    break;
            }
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Merges one server record into the local table and settles a pending deletion the
    /// server has caught up with. Returns true when anything changed, so the caller knows to
    /// re-render.</summary>
    bool Apply(JsonElement record, long sentUpdatedAt)
    {
        var id = record.Str("quatezo_id") ?? "";
        // Records without an id are ignored.
        if (id.Length == 0) return false;
        // A missing or non-integer updated_at counts as 0.
        var theirs = record.TryGetProperty("updated_at", out var u) && u.TryGetInt64(out var t) ? t : 0L;
        var mine = FindLocked(id);
        var pendingDeletes = PendingDeletes();
        long? myDelete = pendingDeletes.TryGetValue(id, out var stamp) ? stamp : null;
        var deleted = record.TryGetProperty("deleted", out var d) && d.ValueKind == JsonValueKind.True;
        var action = ContactMerge.Action(theirs, deleted, mine is null ? null : ContactMerge.UpdatedAt(mine), myDelete,
            sentUpdatedAt == long.MinValue ? null : sentUpdatedAt);
        // With no queued deletion the lifted comparison is false. Otherwise a deletion stamped 100
        // is dropped once the server reports 150, whatever the action.
        if (myDelete <= theirs)
        {
            pendingDeletes.Remove(id);
            SetPendingDeletes(pendingDeletes);
        }
        switch (action)
        {
            case ContactMergeAction.Adopt:
                // Reuses the local row, keeping its id and CreatedAt, or builds one with a new
                // GUID. Server fields overwrite it, with empty strings stored as null and the
                // server stamp as SyncUpdatedAt.
                var local = (mine ?? new Contact(
                    Guid.NewGuid().ToString(), id, null, null, null, null, null, null, null, null,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, null)) with
                {
                    GivenName = Str("given_name"), FamilyName = Str("family_name"), MiddleName = Str("middle_name"),
                    Organization = Str("organization"), JobTitle = Str("job_title"),
                    Phones = Strs("phones"), Emails = Strs("emails"), Notes = Str("notes"),
                    SyncUpdatedAt = theirs, SyncPending = false,
                };
                Upsert(local);
                return true;
            case ContactMergeAction.Delete:
                Exec("DELETE FROM contacts WHERE quatezoId = $v", ("$v", id));
                // True only if a local row existed.
                return mine != null;
        }
        return false;

        string? Str(string key) =>
            record.Str(key) is { Length: > 0 } s ? s : null;

        string? Strs(string key)
        {
            if (!record.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Array) return null;
            // Null elements become empty strings before Contact.Stored packs them.
            return Contact.Stored(from e in v.EnumerateArray() select e.GetString() ?? "");
        }
    }

    /// <summary>Inserts a contact row, or updates the existing row with the same id.</summary>
    void Upsert(Contact c) => Exec("""
        INSERT INTO contacts (id, quatezoId, givenName, familyName, middleName, organizationName, jobTitle, phoneNumbers, emailAddresses, notes, createdAt, syncUpdatedAt, syncPending)
        VALUES ($id, $v, $g, $f, $m, $o, $j, $p, $e, $n, $c, $u, $s)
        ON CONFLICT(quatezoId) DO UPDATE SET givenName = $g, familyName = $f, middleName = $m, organizationName = $o, jobTitle = $j,
            phoneNumbers = $p, emailAddresses = $e, notes = $n, syncUpdatedAt = $u, syncPending = $s
        """,
        ("$id", c.Id), ("$v", c.QuatezoId), ("$g", c.GivenName), ("$f", c.FamilyName), ("$m", c.MiddleName),
        ("$o", c.Organization), ("$j", c.JobTitle), ("$p", c.Phones), ("$e", c.Emails), ("$n", c.Notes),
        ("$c", c.CreatedAt), ("$u", c.SyncUpdatedAt), ("$s", c.SyncPending is null ? null : c.SyncPending.Value ? 1 : 0));

    /// <summary>
    /// Returns whether the stored list changed, so callers know whether to raise Changed. An empty
    /// id is ignored.
    /// </summary>
    bool NoteBlocked(string quatezoId, bool blocked)
    {
        if (quatezoId.Length == 0) return false;
        var set = (Get("contacts.blocked") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.Ordinal);
        if (set.Contains(quatezoId) == blocked) return false;
        if (blocked) set.Add(quatezoId); else set.Remove(quatezoId);
        // Rewritten from a hash set, so the stored order is not preserved.
        Set("contacts.blocked", string.Join("\n", set));
        return true;
    }

    // MARK: Pending-deletion queue

    Dictionary<string, long> PendingDeletes()
    {
        try
        {
            // A missing key reads as "{}", and unparsable JSON or a JSON null yields an empty
            // queue.
            return JsonSerializer.Deserialize<Dictionary<string, long>>(Get("contacts.deletes") ?? "{}")
                   ?? new Dictionary<string, long>();
        }
        catch (JsonException) { return new Dictionary<string, long>(); }
    }

    void SetPendingDeletes(Dictionary<string, long> value) =>
        Set("contacts.deletes", JsonSerializer.Serialize(value));

    // MARK: Sync state key/value store

    string? Get(string name) =>
        db.Scalar("SELECT value FROM sync_state WHERE name = $n", ("$n", name)) as string;

    /// <summary>
    /// Inserts the name, or overwrites its value if it exists.
    /// </summary>
    void Set(string name, string value) => Exec(
        "INSERT INTO sync_state (name, value) VALUES ($n, $v) ON CONFLICT(name) DO UPDATE SET value = $v",
        ("$n", name), ("$v", value));

    /// <summary>
    /// Every caller runs inside lock(db).
    /// </summary>
    void Exec(string sql, params (string name, object? value)[] args)
    {
        using var cmd = db.Command(sql, args);
        cmd.ExecuteNonQuery();
    }
}
