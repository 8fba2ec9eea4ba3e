using System.Text.Json.Nodes;

namespace Quatezo.Core;

/// <summary>
/// The client half of the contact sync: records are last-write-wins by server
/// <c>updated_at</c>; a concurrent edit means the higher timestamp wins.
/// </summary>
public static class ContactMerge
{
    /// <summary>
    /// How a pulled record must land against the copy already held. A newer pending
    /// removal protects a local removal whose ack was lost; a pending upload with the
    /// same stamp as the local copy adopts the pulled record.
    /// </summary>
    public static ContactMergeAction Action(
        long recordUpdatedAt, bool deleted,
        long? localUpdatedAt, long? pendingDeleteAt, long? sentUpdatedAt = null)
    {
        // A local removal newer than the pulled record outranks it, whether the record is a
        // deletion or an edit.
        if (pendingDeleteAt is { } t && t > recordUpdatedAt)
            return ContactMergeAction.Ignore;        // our newer removal is still pending
        // A deletion removes only a local copy no newer than it; with no local copy there is
        // nothing to delete.
        if (deleted)
            return localUpdatedAt is { } l && l <= recordUpdatedAt
                ? ContactMergeAction.Delete
                : ContactMergeAction.Ignore;          // keep a newer local version
        if (localUpdatedAt is not { } local)
            return ContactMergeAction.Adopt;
        // When the local stamp equals the one we sent, the pulled record is the server's version
        // of our upload and replaces it even if its stamp is lower.
        if (sentUpdatedAt is { } s && s == local)
            return ContactMergeAction.Adopt;          // replacement of our acked upload
        // Equal stamps adopt, so the echo of our own write lands without conflict.
        return recordUpdatedAt < local
            ? ContactMergeAction.Ignore
            : ContactMergeAction.Adopt;              // another peer's edit (or our echo)
    }

    /// <summary>When to stamp a record: the sync stamp when present, else the creation time.</summary>
    public static long UpdatedAt(Contact c) => c.SyncUpdatedAt ?? c.CreatedAt;

    /// <summary>The JSON object a synced record travels as.</summary>
    public static JsonObject Record(Contact c)
    {
        var j = new JsonObject { ["quatezo_id"] = c.QuatezoId };
        // Empty and null fields are left out of the object rather than sent as empty strings.
        void Text(string key, string? value) { if (!string.IsNullOrEmpty(value)) j[key] = value; }

        Text("given_name", c.GivenName);
        Text("family_name", c.FamilyName);
        Text("middle_name", c.MiddleName);
        Text("organization", c.Organization);
        Text("job_title", c.JobTitle);
        var phones = Contact.List(c.Phones);
        if (phones.Count > 0) j["phones"] = new JsonArray(phones.Select(p => (JsonNode)p).ToArray());
        var emails = Contact.List(c.Emails);
        if (emails.Count > 0) j["emails"] = new JsonArray(emails.Select(p => (JsonNode)p).ToArray());
        Text("notes", c.Notes);
        // Always written; a never-synced contact carries its creation time, so it can lose to any
        // later edit.
        j["updated_at"] = UpdatedAt(c);
        return j;
    }
}
