namespace Quatezo.Core;

/// The editor's formatted text: the text, its marks, and the styles the next typed
/// characters will take.
public sealed class RichTextState
{
	public string Text { get; private set; } = "";
	public List<RichText.Mark> Marks { get; private set; } = new();
	public Dictionary<string, string> Caret { get; private set; } = new();
	private int caretAt = -1;

	public RichTextValue Value => RichText.ValueOf(Text, RichText.CoverageOf(Text.Length, Marks));

	public void Load(RichTextValue value)
	{
		Text = value.Text;
		Marks = RichText.Normalized(value.Text, RichText.Marks(value));
		Caret = CaretFrom(value.Text.Length);
		// The caret sits at the end of the loaded text. A selection there is not mistaken for a
		// move that would reset the caret styles.
		caretAt = value.Text.Length;
	}

	/// The text was edited; plain input takes none of the caret's styles.
	public void Changed(string newText, int caret, bool plain = false)
	{
		if (newText == Text) return;
		// The change is found as the common prefix and suffix of the old and new text. With
		// repeated characters the change is placed as late as possible, which can differ from
		// where the user typed.
		var prefix = 0;
		var shorter = Math.Min(Text.Length, newText.Length);
		while (prefix < shorter && Text[prefix] == newText[prefix]) prefix++;
		var suffix = 0;
		while (suffix < shorter - prefix && Text[Text.Length - 1 - suffix] == newText[newText.Length - 1 - suffix]) suffix++;
		var removed = Text.Length - prefix - suffix;
		var added = newText.Length - prefix - suffix;
		var inserted = newText.Substring(prefix, added);
		Marks = RichText.Edit(Text, Marks, prefix, removed, newText, added,
			plain ? new Dictionary<string, string>() : Caret);
		Text = newText;
		// A heading ends at the line break. Text typed after Return starts as a plain line.
		if (inserted.Contains('\n'))
		{
			Caret.Remove("h1");
			Caret.Remove("h2");
		}
		caretAt = caret;
	}

	public void SelectionChanged(int start, int end)
	{
		// The selection change caused by the app's own edit or toggle is ignored. Otherwise the
		// styles just chosen at the caret would be replaced by those read from the text.
		if (start == end && start == caretAt) return;
		caretAt = -1;
		Caret = CaretFrom(start);
	}

	/// The styles at a position: the inline ones of the character before it, and the blocks
	/// of its line.
	public Dictionary<string, string> CaretFrom(int position)
	{
		var result = new Dictionary<string, string>();
		// At position 0 it reads the first character, so text typed at the start takes its styles.
		var before = position > 0 ? position - 1 : 0;
		if (before < Text.Length)
			foreach (var mark in Marks)
				if (!RichText.IsBlock(mark.Type) && mark.Type != "link" && before >= mark.Start && before < mark.End)
					result[mark.Type] = mark.Value;
		var at = Math.Min(position, Text.Length);
		var (lineStart, lineEnd) = RichText.Lines(Text, at, at);
		if (lineEnd > lineStart)
			foreach (var mark in Marks)
				if (RichText.IsBlock(mark.Type) && lineStart >= mark.Start && lineStart < mark.End)
					result[mark.Type] = "";
		return result;
	}

	public bool IsOn(string type, int start, int end)
	{
		if (start == end)
			return Caret.ContainsKey(type) || RichText.IsBlock(type) && CaretFrom(start).ContainsKey(type);
		if (!RichText.IsBlock(type))
			return RichText.CoverageOf(Text.Length, Marks).Covers(type, start, end);
		var (lineStart, lineEnd) = RichText.Lines(Text, start, end);
		return RichText.CoverageOf(Text.Length, Marks).Covers(type, lineStart, lineEnd);
	}

	private void Rewrite(Action<RichText.Coverage> change)
	{
		var coverage = RichText.CoverageOf(Text.Length, Marks);
		change(coverage);
		Marks = RichText.Normalized(Text, RichText.Marks(RichText.ValueOf(Text, coverage)));
	}

	public void Toggle(string type, int start, int end)
	{
		if (start == end)
		{
			// With no selection, only the pending style for the next typed text flips.
			if (!Caret.Remove(type)) Caret[type] = "";
			caretAt = start;
			return;
		}
		var on = RichText.CoverageOf(Text.Length, Marks).Covers(type, start, end);
		// If the whole range is already on, it is cleared, otherwise set. A range only partly
		// covered gets the style everywhere.
		Rewrite(c => c.Set(type, start, end, on ? null : ""));
	}

	/// A line has one block kind at most: turning one on clears the others.
	public void ToggleBlock(string type, int selStart, int selEnd)
	{
		var (start, end) = RichText.Lines(Text, selStart, selEnd);
		// On an empty line the caret decides, since there are no characters to check.
		var on = end > start
			? RichText.CoverageOf(Text.Length, Marks).Covers(type, start, end)
			: Caret.ContainsKey(type);
		if (end > start)
			Rewrite(c =>
			{
				foreach (var block in RichText.BlockOrder) c.Set(block, start, end, null);
				if (!on) c.Set(type, start, end, "");
			});
		foreach (var block in RichText.BlockOrder) Caret.Remove(block);
		if (!on) Caret[type] = "";
		caretAt = selEnd;
	}

	/// The text with the selected lines made a list, or no longer one where all of them
	/// already were that kind, and the caret at the end of the last line.
	public (string Text, int Caret) ListToggled(bool numbered, int selStart, int selEnd)
	{
		var (first, end) = RichText.Lines(Text, selStart, selEnd);
		var starts = new List<int> { first };
		// i >= first stops the loop when IndexOf returns -1.
		for (var i = Text.IndexOf('\n', first); i >= first && i < end; i = Text.IndexOf('\n', i + 1))
			starts.Add(i + 1);
		var lines = starts.Select(s =>
		{
			var stop = Text.IndexOf('\n', s);
			return Text.Substring(s, (stop < 0 || stop > end ? end : stop) - s);
		}).ToList();
		var all = lines.All(line =>
			RichText.ListMarker(line) is { } found && (numbered ? found.Marker != "• " : found.Marker == "• "));
		var result = Text;
		// Editing from the last line back keeps the earlier line starts valid.
		for (var i = starts.Count - 1; i >= 0; i--)
		{
			if (RichText.ListMarker(lines[i]) is { } found) result = result.Remove(starts[i], found.Marker.Length);
			// Numbers restart from 1 at the first selected line, whatever numbers were there
			// before.
			if (!all) result = result.Insert(starts[i], numbered ? $"{i + 1}. " : "• ");
		}
		// Every edit lies within the selected lines, so the last one ends as far on as the text grew.
		var last = Math.Min(end + result.Length - Text.Length, result.Length);
		return (result, RichText.Lines(result, last, last).End);
	}

	/// Return at the end of a list line: the next line's marker, or, on a line holding only
	/// a marker, the end of the list.
	public (string Text, int Caret)? ListReturn(int at)
	{
		var (start, end) = RichText.Lines(Text, at, at);
		if (at != end) return null;
		var line = Text.Substring(start, end - start);
		if (RichText.ListMarker(line) is not { } found) return null;
		// Return on a line holding only a marker removes the marker and adds no line, ending the
		// list.
		if (line == found.Marker) return (Text.Remove(start, end - start), start);
		return (Text.Insert(at, "\n" + found.Next), at + 1 + found.Next.Length);
	}

	public string LinkAt(int start) =>
		Marks.FirstOrDefault(m => m.Type == "link" && start >= m.Start && start < m.End)?.Value;

	/// An empty address removes the link; one that cannot be opened is refused.
	public bool SetLink(int start, int end, string address)
	{
		if (end > Text.Length || end <= start) return false;
		address = address.Trim();
		// The bare scheme prefix counts as empty, for a link field left at its default.
		if (address.Length == 0 || address == "https://") Rewrite(c => c.Set("link", start, end, null));
		else if (LinkAddress.Opens(address)) Rewrite(c => c.Set("link", start, end, address));
		else return false;
		return true;
	}

	public (string Text, int Caret) Inserted(string piece, int selStart, int selEnd) =>
		(Text.Substring(0, selStart) + piece + Text.Substring(selEnd), selStart + piece.Length);
}
