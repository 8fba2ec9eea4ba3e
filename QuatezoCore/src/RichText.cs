using System.Globalization;

namespace Quatezo.Core;

/// What a message body is made of: plain text with typed spans over it. Inline spans
/// (bold, italic, strike, spoiler, code, link) cover characters; block spans (pre, quote,
/// headings) cover whole lines. Both convert to and from the message's text entities.
public static class RichText
{
	/// Inline formatting only.
	public static readonly IReadOnlyList<string> InlineTypes =
		["bold", "italic", "strike", "spoiler", "code", "link"];

	/// The block kinds, each covering whole lines.
	public static readonly IReadOnlyList<string> BlockOrder = ["pre", "quote", "h1", "h2"];

	/// Every type, inline first, in the order entities are written.
	public static readonly IReadOnlyList<string> AllTypes =
		InlineTypes.Concat(BlockOrder).ToArray();
	public static bool IsBlock(string type) => BlockOrder.Contains(type);

	/// A typed span over [Start, End). A link's Value is its address.
	public sealed record Mark(string Type, int Start, int End, string Value = "");

	/// Per type, the value each character carries; null where the type does not cover it.
	public sealed class Coverage
	{
		public Coverage(int length)
		{
			Length = length;
			ByType = new Dictionary<string, string[]>();
		}

		public int Length { get; }
		public Dictionary<string, string[]> ByType { get; }

		public string[] Of(string type) =>
			ByType.TryGetValue(type, out var values) ? values : ByType[type] = new string[Length];

		/// Clamped to the text; clearing a type that was never set creates nothing.
		public void Set(string type, int from, int to, string value)
		{
			if (value == null && !ByType.ContainsKey(type)) return;
			var values = Of(type);
			for (var i = Math.Max(from, 0); i < Math.Min(to, Length); i++) values[i] = value;
		}

		public bool Covers(string type, int from, int to)
		{
			if (!ByType.TryGetValue(type, out var values) || from >= to) return false;
			for (var i = from; i < to; i++)
				if (values[i] == null) return false;
			return true;
		}
	}

	public static Coverage CoverageOf(int length, IEnumerable<Mark> marks)
	{
		var result = new Coverage(length);
		foreach (var m in marks) result.Set(m.Type, m.Start, m.End, m.Value);
		return result;
	}

	/// The coverage as text entities: one entity per run of equal values, a link without an
	/// address dropped, and a block line that follows the same block on the previous line
	/// joined to it over the newline between them.
	public static RichTextValue ValueOf(string text, Coverage coverage)
	{
		var entities = new List<TextEntity>();
		foreach (var type in AllTypes)
		 {
		 if (!coverage.ByType.TryGetValue(type, out var covered)) continue;
		 for (var i = 0; i < covered.Length;)
		 {
		 var value = covered[i];
		 if (value == null) { i++; continue; }
		 var end = i + 1;
		 // Runs compare by reference, not by content. Values are reused from the marks they came
		 // from, so a run breaks only where a different mark's value starts.
		 for (; end < covered.Length && covered[end] == value; end++) { }
		 // A link run with an empty address is consumed whole, so it neither forms an entity nor
		 // splits a later run.
		 if (type == "link" && value.Length == 0) { i = end; continue; }
		 // A block on the next line starts one past the previous entity's end, just after its
		 // newline. The two are merged into one entity, so a quote over three lines is stored
		 // once.
		 if (entities.Count > 0 && entities[^1] is var last && last.Type == type &&
		 IsBlock(type) && last.Offset + last.Length + 1 == i && text[i - 1] == '\n')
		 entities[^1] = last with { Length = end - last.Offset };
		 else entities.Add(new TextEntity(type, i, end - i, type == "link" ? value : null));
		 i = end;
		 }
		 }
		return new RichTextValue(text, entities);
	}

	/// The entities as marks. Unknown types and entities outside the text are skipped, a link
	/// needs an address, and a block is widened to the whole lines it touches.
	public static List<Mark> Marks(RichTextValue value)
	{
		var text = value.Text;
		var marks = new List<Mark>();
		foreach (var entity in value.Entities)
		{
			if (!AllTypes.Contains(entity.Type) || entity.Offset < 0 ||
			    entity.Length <= 0 || entity.Offset + entity.Length > text.Length)
				continue;
			if (entity.Type == "link")
			{
				var address = entity.Url;
				if (address != null) marks.Add(new(entity.Type, entity.Offset, entity.Offset + entity.Length, address));
			 }
			else if (IsBlock(entity.Type))
				{
					var (ownStart, ownEnd) = Lines(text, entity.Offset, entity.Offset + entity.Length);
					if (ownEnd > ownStart) marks.Add(new(entity.Type, ownStart, ownEnd));
				}
			else
				marks.Add(new(entity.Type, entity.Offset, entity.Offset + entity.Length));
		 }
		return marks;
	}

	/// The marks in their stored form: written as entities and read back.
	public static List<Mark> Normalized(string text, IEnumerable<Mark> marks) =>
		Normalized(text, CoverageOf(text.Length, marks));

	private static List<Mark> Normalized(string text, Coverage coverage)
	{
		// One pass widens blocks and drops bad links. The second pass joins the lines widened by
		// the first into one entity, so the result is stable under another round trip.
		var marks = Marks(ValueOf(text, coverage));
		return Marks(ValueOf(text, CoverageOf(text.Length, marks)));
	}

	/// The whole lines a range touches: from the start of its first line to the newline
	/// ending its last line, or to the end of the text.
	public static (int Start, int End) Lines(string text, int start, int end)
	{
		// LastIndexOf returns -1 when no newline comes before the start, so the +1 gives 0, the
		// text's start.
		var first = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
		// An empty range still looks at its own position: for Lines(text, 5, 5), last is 5.
		var last = Math.Max(end - 1, start);
		int stop;
		// If "ab\n" is selected as [0, 3), it stops at 2, so the next line is not pulled in.
		if (end > start && text[last] == '\n') stop = last;  // the range ends where a line does
		else { var i = last < text.Length ? text.IndexOf('\n', last) : -1; stop = i < 0 ? text.Length : i; }
		// The end is never before the start, even when the start sits on a newline.
		return (first, Math.Max(first, stop));
	}

	/// The marks after [start, start + before) of the old text became [start, start + count)
	/// of the new. Characters kept at either end of the change keep their marks, the ones
	/// replaced lose them, and the new characters take the styles active at the caret.
	public static List<Mark> Edit(string oldText, IReadOnlyList<Mark> oldMarks, int start, int before,
		string newText, int count, IReadOnlyDictionary<string, string> caret)
	{
		var shared = Math.Min(before, count);
		var prefix = 0;
		while (prefix < shared && oldText[start + prefix] == newText[start + prefix]) prefix++;
		var suffix = 0;
		// The suffix search stops at the prefix, so no character is counted on both sides of the
		// change.
		while (suffix < shared - prefix &&
		       oldText[start + before - 1 - suffix] == newText[start + count - 1 - suffix]) suffix++;
		var delta = count - before;

		int? Moved(int at)
		{
			if (at < start) return at;
			if (at >= start + before) return at + delta;
			if (at - start < prefix) return at;
			// Only old characters strictly between the kept prefix and suffix return null and lose
			// their marks.
			if (at < start + before - suffix) return null;
			return at + delta;
		}

		var coverage = new Coverage(newText.Length);
		foreach (var mark in oldMarks)
			for (var i = mark.Start; i < Math.Min(mark.End, oldText.Length); i++)
				if (Moved(i) is int moved) coverage.Set(mark.Type, moved, moved + 1, mark.Value);
		foreach (var (type, value) in caret)
			coverage.Set(type, start + prefix, start + count - suffix, value);
		return Normalized(newText, coverage);
	}

	/// A line's list marker ("• " or "1. " to "999. ") and the marker of the line after it.
	public static (string Marker, string Next)? ListMarker(string line)
	{
		if (line.StartsWith("• ", StringComparison.Ordinal)) return ("• ", "• ");
		var digits = 0;
		while (digits < line.Length && char.IsAsciiDigit(line[digits])) digits++;
		// More than three digits is not a marker, so int.Parse below gets at most 999 and never
		// overflows.
		if (digits == 0 || digits > 3 || string.CompareOrdinal(line, digits, ". ", 0, 2) != 0) return null;
		var number = int.Parse(line.AsSpan(0, digits), CultureInfo.InvariantCulture);
		// "9. " is followed by "10. ".
		return ($"{number}. ", $"{number + 1}. ");
	}
}
