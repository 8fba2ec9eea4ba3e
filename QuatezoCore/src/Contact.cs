using System.Text.Json.Nodes;

namespace Quatezo.Core;

/// <summary>
/// A local contact row: a named <see cref="GivenName">person</see> (and/or
/// <see cref="Organization">organisation</see>). <see cref="Phones"/> and
/// <see cref="Emails"/> hold several values joined by <c>|</c>.
/// </summary>
public sealed record Contact(
    string Id,
    string QuatezoId,
    string? GivenName = null,
    string? FamilyName = null,
    string? MiddleName = null,
    string? Organization = null,
    string? JobTitle = null,
    string? Phones = null,
    string? Emails = null,
    string? Notes = null,
    long CreatedAt = 0,
    long? SyncUpdatedAt = null,
    bool? SyncPending = null)
{
    /// <summary>How the contact is titled: given + family + organisation + job title.</summary>
    public string? DisplayName
    {
        get
        {
            // Blank and whitespace-only parts are dropped before joining, so no doubled or edge
            // spaces appear.
            var pieces = new[] { GivenName, FamilyName, Organization, JobTitle }
                .Select(p => p?.Trim())
                .Where(p => !string.IsNullOrEmpty(p));
            var name = string.Join(" ", pieces);
            // A contact with no usable name parts has no display name rather than an empty one.
            return name.Length > 0 ? name : null;
        }
    }

    /// <summary>The non-blank values of a stored multi-value field.</summary>
    public static IReadOnlyList<string> List(string? stored) =>
        (stored ?? "").Split('|').Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

    /// <summary>The stored multi-value field for the given values, or null when none is left.</summary>
    public static string? Stored(IEnumerable<string> values)
    {
        // Blank entries are dropped, so a round trip through List and Stored never keeps empty
        // slots; values containing "|" would split into several on reading.
        var kept = values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
        return kept.Count > 0 ? string.Join("|", kept) : null;
    }
}
