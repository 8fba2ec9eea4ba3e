namespace Quatezo.Core;


/// <summary>
/// Rich text: UTF-16 text plus style entities. Empty means a plain message; entity
/// offsets are UTF-16 code-unit indexes.
/// </summary>
public sealed record RichTextValue(string Text, IReadOnlyList<TextEntity> Entities)
{
    public static readonly RichTextValue Empty = new("", []);

    /// <summary>Remove leading and trailing whitespace while preserving
    /// internal line structure. Entities are clamped and translated to the trimmed text;
    /// an all-whitespace value becomes <see cref="Empty"/>.</summary>
    public RichTextValue Trimmed()
    {
        var trimmed = Text.Trim();
        if (trimmed.Length == 0)
            return Empty;
        // The text before the trimmed part is all whitespace, so this first match sits at the
        // leading-whitespace count.
        var start = Text.IndexOf(trimmed, StringComparison.Ordinal);
        var translated = new List<TextEntity>();
        foreach (var entity in Entities)
        {
            var offset = Math.Max(entity.Offset - start, 0);
            // For "  hello " (start 2), an entity at 0 with length 4 becomes offset 0, length 2.
            // An entity lying wholly inside trimmed whitespace gives end ≤ offset and is dropped.
            var end = Math.Min(entity.Offset + entity.Length - start, trimmed.Length);
            if (end > offset)
                translated.Add(entity with { Offset = offset, Length = end - offset });
        }
        return new RichTextValue(trimmed, translated);
    }

    public string EntitiesJson() => TextEntity.Json(Entities);
}
