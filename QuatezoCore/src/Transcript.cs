using System.Text.Json;

namespace Quatezo.Core;

/// A voice recording converted to text: what was said, and the language it was
/// recognised in. Saved beside the recording itself.
public sealed record Transcript(string Text, string Language)
{
	/// Beside the recording, never inside it: the recording's file stays unchanged.
	public static string PathFor(string mediaPath) => mediaPath + ".transcript.json";

	/// What was kept beside the recording, or nothing.
	public static Transcript Load(string mediaPath)
	{
		// A missing, unreadable or malformed file reads as no transcript. Other exceptions still
		// propagate.
		try { return JsonSerializer.Deserialize<Transcript>(File.ReadAllText(PathFor(mediaPath))); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
		{ return null; }
	}

	/// Through a part file, so a save cut short leaves no broken kept file.
	public void Save(string mediaPath)
	{
		var path = PathFor(mediaPath);
		var temp = path + ".part";
		File.WriteAllText(temp, JsonSerializer.Serialize(this));
		// The rename replaces any old transcript in one step, so readers see either the old file
		// or the new whole one.
		File.Move(temp, path, overwrite: true);
	}
}
