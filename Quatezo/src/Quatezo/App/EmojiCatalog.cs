namespace Quatezo.App;

/// <summary>
/// The emoji the picker offers, with their Unicode names for the search, read from Assets/emoji.txt
/// (emoji, a tab, its name; lines starting with # are notes).
/// </summary>
internal sealed class EmojiCatalog
{
    /// <summary>How many recently used emoji are kept.</summary>
    const int RecentMax = 32;

    readonly List<(string Emoji, string Name)> entries;

    /// <summary>The emoji left out because the font does not draw them; null before the probe has said.</summary>
    public HashSet<string>? Missing { get; }

    public IReadOnlyList<string> All { get; }

    EmojiCatalog(List<(string Emoji, string Name)> entries, HashSet<string>? missing)
    {
        this.entries = entries;
        Missing = missing;
        All = entries.Select(e => e.Emoji).ToList();
    }

    /// <summary>The shipped catalog, less the emoji in <paramref name="missing"/>.</summary>
    public static EmojiCatalog Load(HashSet<string>? missing) =>
        new(File.ReadLines(Path.Combine(AppContext.BaseDirectory, "Assets", "emoji.txt"))
            .Where(line => !line.StartsWith('#') && line.Contains('\t'))
            .Select(line => (line[..line.IndexOf('\t')], line[(line.IndexOf('\t') + 1)..]))
            .Where(e => missing?.Contains(e.Item1) != true)
            .ToList(), missing);

    /// <summary>The emoji whose name contains the text, in catalog order.</summary>
    public IReadOnlyList<string> Matching(string text) =>
        entries.Where(e => e.Name.Contains(text, StringComparison.OrdinalIgnoreCase)).Select(e => e.Emoji).ToList();

    /// <summary>The recent list with the emoji just used in front, each once, at most RecentMax long.</summary>
    public static IReadOnlyList<string> NoteUsed(IReadOnlyList<string> recent, string emoji) =>
        recent.Where(e => e != emoji).Prepend(emoji).Take(RecentMax).ToList();
}
