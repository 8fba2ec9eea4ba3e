using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Quatezo.Core;

namespace Quatezo.App;

// The message text rendered with its entities — what TDLib delivers as
// FormattedText (bold, italic, code, links, spoilers).
// Entities nest (bold link, code inside bold); each is a run attribute applied
// over its slice, and the first covering link wraps it in a Hyperlink.
// Entity ranges are in UTF-16 code units, which is what .NET indexes too.
internal static class RichText
{
    /// <summary>
    /// The family string lists two faces; the second is the fallback when the first is not
    /// installed.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas");

    public static RichTextBlock Build(
        string text,
        IReadOnlyList<TextEntity> entities,
        Brush label,
        Brush link,
        Brush spoiler,
        double size,
        Action<string, string, bool> open)
    {
        var block = new RichTextBlock {
            TextWrapping = TextWrapping.Wrap,
            // A chat message is content the reader copies, not a button that
            // runs when clicked — select it, and its flyout is the app's menu.
            IsTextSelectionEnabled = true,
            FontSize = size,
            Foreground = label,
            ContextFlyout = null,
            SelectionFlyout = null };
        // A block entity needs its whole line, not just the marked run: heading,
        // quote and pre (code block) grow to the whole line.
        var spans = new List<TextEntity>();
        foreach (var e in entities)
        {
            var widened = Widen(text, e);
            // Entities that fall outside the text after widening, or are empty, are dropped here,
            // so the Substring calls below never run past the end.
            if (widened.Length > 0 && widened.Offset >= 0 && widened.Offset + widened.Length <= text.Length)
                spans.Add(widened);
        }

        // Split the text at every entity boundary; each piece gets the
        // attributes of the entities covering it, in outer-to-inner order.
        var cuts = new SortedSet<int> { 0, text.Length };
        // The cut set is sorted and holds no duplicates, so nested or touching entities add no
        // empty pieces. With empty text the set is only {0}, the loop never runs, and the
        // paragraph stays empty.
        foreach (var e in spans) { cuts.Add(e.Offset); cuts.Add(e.Offset + e.Length); }

        // A bare URL in the text is a link even without an entity saying so.
        var detected = MessageLinks.Detect(text);
        // Detected URLs also cut the text, so a bare link can start or end inside a formatted
        // piece and still get a piece of its own.
        foreach (var d in detected) { cuts.Add(d.Offset); cuts.Add(d.Offset + d.Length); }

        var paragraph = new Paragraph();
        // One tap reveals every hidden text in the message.
        var hidden = new List<Run>();
        var bounds = Enumerable.ToArray(cuts);
        for (int i = 0; i + 1 < bounds.Length; i++)
        {
            int from = bounds[i], to = bounds[i + 1];
            // A piece is never split again, so an entity either covers all of it or none of it. A
            // plain containment test is enough.
            var active = spans.Where(e => e.Offset <= from && e.Offset + e.Length >= to).ToList();

            var run = new Run { Text = text.Substring(from, to - from) };
            foreach (var e in active)
            {
                // When several covering entities set the same property (bold and h1 both set
                // weight), the one later in the list wins.
                switch (e.Type)
                {
                    case "bold": run.FontWeight = FontWeights.SemiBold; break;
                    case "italic": run.FontStyle = Windows.UI.Text.FontStyle.Italic; break;
                    case "strike": run.TextDecorations |= Windows.UI.Text.TextDecorations.Strikethrough; break;
                    case "code":
                    case "pre": run.FontFamily = Mono; break;
                    case "h1": run.FontSize = size * 1.5; run.FontWeight = FontWeights.Bold; break;
                    case "h2": run.FontSize = size * 1.25; run.FontWeight = FontWeights.SemiBold; break;
                    case "quote": run.FontStyle = Windows.UI.Text.FontStyle.Italic; break;
                    case "spoiler":
                        run.Foreground = spoiler;
                        // Kept so the tap handler can reset exactly these runs' foreground.
                        hidden.Add(run);
                        break;
                }
            }

            // Only an Opens address is a link you can follow.
            var linked = active.FirstOrDefault(e => e.Type == "link" && LinkAddress.Opens(e.Url));
            // A bare URL is used only when no followable link entity covers the piece. A "link"
            // entity whose address fails Opens falls through to detection.
            var bare = linked is null ? detected.FirstOrDefault(d => d.Offset <= from && d.Offset + d.Length >= to) : null;
            // The text passed to open is the whole link's slice, not this piece. Every piece of
            // one link (say half bold, half plain) reports the same text. The bool tells a marked
            // link from a detected one.
            var target = linked != null
                ? (linked.Url, text.Substring(linked.Offset, linked.Length), true)
                : bare != null ? (bare.Url, text.Substring(bare.Offset, bare.Length), false)
                : ((string Url, string Text, bool Typed)?)null;
            if (target is { } linkTarget)
            {
                // A link opens only on click.
                var h = new Hyperlink { Foreground = link };
                // Each piece gets its own Hyperlink and handler, capturing this piece's target.
                h.Click += (_, _) => open(linkTarget.Url, linkTarget.Text, linkTarget.Typed);
                h.Inlines.Add(run);
                paragraph.Inlines.Add(h);
            }
            else
                paragraph.Inlines.Add(run);
        }

        block.Blocks.Add(paragraph);

        // Hidden text rests under a text highlighter drawn over the run, so
        // the real glyphs stay under it until the tap reveals them.
        foreach (var s in spans.Where(e => e.Type == "spoiler"))
            block.TextHighlighters.Add(new TextHighlighter {
                Background = spoiler,
                Ranges = { new TextRange { StartIndex = s.Offset, Length = s.Length } } });
        // The handler is attached only when some run is hidden.
        if (hidden.Count > 0)
            block.Tapped += (_, _) =>
            {
                // After the first reveal the list is empty, so later taps do nothing.
                if (hidden.Count == 0) return;
                // Clearing the local value lets the run inherit the block's label brush again.
                foreach (var h in hidden) h.ClearValue(TextElement.ForegroundProperty);
                hidden.Clear();
                block.TextHighlighters.Clear();
            };

        return block;
    }

    // Heading, blockquote and pre (code block) cover their whole lines:
    // from the start of the first line to the end of the last.
    private static TextEntity Widen(string text, TextEntity e)
    {
        if (e.Type is not ("h1" or "h2" or "quote" or "pre")) return e;

        // An offset outside the text is returned unchanged, and the range check in Build then
        // drops it.
        if (e.Offset < 0 || e.Offset > text.Length) return e;
        // The search starts one before the offset, so an entity starting right after a newline
        // begins there. For "ab\ncd" with offset 4, the newline at 2 gives start 3.
        var start = e.Offset == 0 ? 0 : text.LastIndexOf('\n', Math.Max(0, e.Offset - 1)) + 1;
        var end = Math.Min(text.Length, e.Offset + e.Length);
        // Searching from end - 1 keeps an entity whose range ends with the newline itself from
        // swallowing the next line. For "ab\ncd", offset 4 and length 1 find no newline, so the
        // entity becomes offset 3, length 2.
        var lineEnd = text.IndexOf('\n', end > start ? end - 1 : start);
        if (lineEnd < 0) lineEnd = text.Length;

        return e with { Offset = start, Length = lineEnd - start };
    }
}
