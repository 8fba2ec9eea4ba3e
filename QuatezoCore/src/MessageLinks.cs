using System.Text.RegularExpressions;

namespace Quatezo.Core;

/// One address found in a message's words: where it starts and how many characters
/// there are, so the label can be colored in place and the press opens the address.
public sealed record DetectedLink(int Offset, int Length, string Url);

/// Web and e-mail addresses named in a message's own words.
public static class MessageLinks
{
    // A protocol or "www." address, or an e-mail address; the lookbehinds keep the
    // middle of a longer word out.
    static readonly Regex Pattern = new(
        @"(?<![\w@.])(?:https?://|www\.)[^\s<>""]+|(?<![\w@.%+-])[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// Every detectable address in the words, in order; one the browser would not open
    /// comes out.
    public static IReadOnlyList<DetectedLink> Detect(string text)
    {
        // Every match needs a dot, at sign or colon, so text with none skips the regex.
        if (text.IndexOfAny(['.', '@', ':']) < 0) return [];
        var links = new List<DetectedLink>();
        foreach (Match match in Pattern.Matches(text))
        {
            var part = Trim(match.Value);
            if (part.Length == 0) continue;
            var address = part.Contains('@') && !part.Contains("://") && !part.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                ? "mailto:" + part
                : part.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + part : part;
            // Mailto addresses skip the browser check, which accepts only http and https.
            if (address.StartsWith("mailto:", StringComparison.Ordinal) || LinkAddress.Opens(address))
                links.Add(new DetectedLink(match.Index, part.Length, address));
        }
        return links;
    }

    static string Trim(string part)
    {
        while (part.Length > 0)
        {
            var last = part[^1];
            // Trailing sentence punctuation is dropped first, one character per pass.
            if (".,;:!?'\"".Contains(last)) { part = part[..^1]; continue; }
            if (last is not (')' or ']' or '}')) break;
            var open = last == ')' ? '(' : last == ']' ? '[' : '{';
            // "(x)" keeps its ")" because the counts match; "x)" loses it.
            if (part.Count(c => c == open) >= part.Count(c => c == last)) break; //the bracket closes one inside the address
            part = part[..^1];
        }
        return part;
    }
}
