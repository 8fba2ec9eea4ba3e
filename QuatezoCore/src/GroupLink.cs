using System.Linq;
using System.Web;

namespace Quatezo.Core;

/// <summary>
/// Parses a group invite link into its parts.
///
/// Pull the room out of the path, the invite code out of the query, and the shared
/// secret out of the fragment. The fragment in particular must stay local — a key that
/// reached a server log is worth nothing.
/// </summary>
/// <param name="Key">Absent on a link with no media key, which is fine.</param>
public sealed record GroupLink(string Room, string? Invite, string? Key = null)
{
    public const string Host = "quatezo.org";

    /// <summary>The shareable link; the invite and key are only added when present.</summary>
    public string Url => $"https://{Host}/g/{Room}"
        + (string.IsNullOrEmpty(Invite) ? "" : $"?i={Invite}")
        + (string.IsNullOrEmpty(Key) ? "" : $"#{Key}");

    /// <summary>
    /// Null on anything that is not one of ours — no guessing at what someone pasted.
    /// The room id is `g-&lt;hex&gt;`.
    /// </summary>
    public static GroupLink? Parse(string text)
    {
        // Only https links on Host match, with the host compared case-insensitively. Any other
        // scheme or host gives null.
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase))
            return null;

        var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The path must be exactly "/g/<room>". Empty segments are dropped first, so doubled
        // slashes still pass.
        if (parts.Length != 2 || parts[0] != "g") return null;

        var room = parts[1];
        // The room must start with "g-", run to at most 64 characters, and use only ASCII letters,
        // digits, '-' or '_'.
        if (!RoomKind.IsRoom(room) || room.Length > 64 || !IdChars(room)) return null;

        // The fragment decrypts, so it is read with the same strictness as everything
        // else — a key of the wrong length would not open the media it was meant for.
        string? key = null;
        var raw = uri.Fragment.TrimStart('#');
        // An empty fragment means no key. A fragment that fails the check rejects the whole link
        // rather than just dropping the key. 32 bytes is 256 bits, and 256/6 rounds up to 43
        // characters.
        if (raw.Length > 0)
        {
            // base64url, unpadded, of 32 bytes.
            if (raw.Length != 43 || !IdChars(raw)) return null;
            key = raw;
        }

        var invite = HttpUtility.ParseQueryString(uri.Query)["i"];
        // A missing or empty "i" still yields a link. An invite over 128 characters or with other
        // characters rejects it.
        if (string.IsNullOrEmpty(invite)) return new(room, null, key);
        return invite.Length is > 128 || !IdChars(invite) ? null : new GroupLink(room, invite, key);
    }

    /// <summary>
    /// These are plain character ranges, so non-ASCII letters fail.
    /// </summary>
    private static bool IdChars(string s) => s.All(c => c is >= '0' and <= '9'
        or >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '-' or '_');
}
