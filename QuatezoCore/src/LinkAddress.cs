namespace Quatezo.Core;

/// The address that opens when someone follows a link — what the person was shown, with
/// the characters nobody can see taken out.
public static class LinkAddress
{
    /// Characters that render as nothing, so they hide anywhere inside a link's own
    /// words too. One inside a domain name breaks the name itself — "sit\u200Be.example"
    /// does not exist — so it must not raise a host challenge every time the link is opened.
    static readonly HashSet<int> Hidden =
    [
        0x00AD, 0x061C, 0x180E, 0xFEFF,
        ..Enumerable.Range(0x200B, 5),  //zero-width space, joiners, directional marks
        ..Enumerable.Range(0x202A, 5),  //directional marks and overrides
        ..Enumerable.Range(0x2060, 10), //word joiner, invisible operators
    ];
    /// The address with those characters removed.
    public static string Clean(string address)
    {
        // Runes keep surrogate pairs whole, so only whole code points are dropped, never half a
        // pair.
        var cleaned = new System.Text.StringBuilder(address.Length);
        foreach (var rune in address.EnumerateRunes())
            if (!Hidden.Contains(rune.Value)) cleaned.Append(rune);
        return cleaned.ToString();
    }
    /// Whether the address opens in a browser — an http(s) address with a host.
    public static bool Opens(string? address) =>
        address != null
        && Uri.TryCreate(Clean(address), UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https"
        && uri.Host.Length > 0;

    /// The host of the shown text when it names a different web site than the address,
    /// or null when they agree (a bare "youtube.com" shown where the link goes to the same
    /// host) or the text names no web site at all.
    public static string? OtherHost(string shown, string address)
    {
        var text = shown.Trim();
        // Text with a space, or with no dot, is taken as words rather than an address.
        if (text.Contains(' ') || !text.Contains('.')) return null;
        // Bare text such as "youtube.com" gets a scheme so Uri can find its host.
        var withScheme = text.Contains("://") ? text : "https://" + text;
        if (!Uri.TryCreate(Clean(withScheme), UriKind.Absolute, out var seen) || seen.Host.Length == 0) return null;
        if (!Uri.TryCreate(Clean(address), UriKind.Absolute, out var uri)) return null;
        var host = seen.Host.ToLowerInvariant();
        // Hosts compare case-insensitively, so "Example.com" shown for "example.com" agrees.
        return host != uri.Host.ToLowerInvariant() ? host : null;
    }
}
