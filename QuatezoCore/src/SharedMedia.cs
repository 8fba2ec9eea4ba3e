namespace Quatezo.Core;

/// Which room messages belong in each bucket. Media is photos and videos, Gifs the animated,
/// Recordings the voice messages and round videos, Files the file messages.
public static class SharedMedia
{
	/// <summary>
	/// Only MEDIA and FILE_NOTIF messages ever fall in a bucket. Any other kind is excluded from
	/// all four.
	/// </summary>
	public static bool Holds(SharedKind kind, ChatMessage m) => m.Kind switch
	{
		"MEDIA" => kind switch
		{
			SharedKind.Media => m.MediaType is "photo" or "video",
			SharedKind.Gifs => m.MediaType == "gif",
			SharedKind.Recordings => m.MediaType is "voice" or "video_note",
			_ => false,
		},
		"FILE_NOTIF" => kind == SharedKind.Files,
		_ => false,
	};

	/// The grid buckets; the others are one line per entry.
	public static bool IsGrid(SharedKind kind) => kind is SharedKind.Media or SharedKind.Gifs;

	/// The buckets in order.
	public static readonly IReadOnlyList<SharedKind> Kinds = [SharedKind.Media, SharedKind.Gifs, SharedKind.Recordings, SharedKind.Files];
}
