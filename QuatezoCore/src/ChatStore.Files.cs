namespace Quatezo.Core;

/// <summary>
/// The file and media messages of a chat: one row per upload or offer (kind MEDIA or FILE_NOTIF)
/// whose wire id is its file id, its transfer state and the local path of its bytes.
/// </summary>
public sealed partial class ChatStore
{
	/// <summary>An outgoing row is uploading until the upload completes; an incoming one is idle
	/// until downloaded. Either ends cancelled when the transfer is called off.</summary>
	public const string FileIdle = "IDLE";
	public const string FileUploading = "UPLOADING";
	public const string FileUploaded = "UPLOADED";
	public const string FileDownloading = "DOWNLOADING";
	public const string FileDownloaded = "DOWNLOADED";
	public const string FileCancelled = "CANCELLED";

	/// <summary>
	/// Stores a file (no <paramref name="media"/>) or media message, outgoing (pending, its source at
	/// <paramref name="path"/>) when this account sent it. False when the file is already held or its
	/// message was deleted here.
	/// </summary>
	public bool AddFile(string peer, string sender, string fileId, string? fileName, long? size, MediaPayload? media,
		long at, string? path = null, bool unread = false)
	{
		var outgoing = sender == self;
		lock (db)
		{
			var chat = ChatFor(peer);
			if (RowId(chat, fileId) is not null || IsDeleted(peer, fileId)) return false;
			Exec("INSERT INTO chat_messages (id, chatId, kind, senderQuatezoId, isOutgoing, body, timestamp, serverMessageId, "
				+ "pendingSince, entitiesJson, fileId, fileName, fileSize, filePath, fileState, mediaType, mediaMime, mediaWidth, "
				+ "mediaHeight, mediaDurationMs, mediaExpiresAt, mediaSpoiler, mediaThumb) "
				+ "VALUES ($id, $c, $k, $s, $o, $b, $at, $f, $p, $en, $f, $n, $size, $path, $state, $t, $mime, $w, $h, $d, $exp, $sp, $th)",
				("$id", Guid.NewGuid().ToString()), ("$c", chat), ("$k", media is null ? ChatMessage.KindFile : ChatMessage.KindMedia),
				("$s", sender), ("$o", outgoing ? 1 : 0), ("$b", media?.Caption ?? ""), ("$at", at), ("$f", fileId),
				("$p", outgoing ? at : null), ("$en", media?.EntitiesJson), ("$n", fileName), ("$size", size), ("$path", path),
				("$state", outgoing ? FileUploading : FileIdle), ("$t", media?.Type), ("$mime", media?.Mime), ("$w", media?.W),
				("$h", media?.H), ("$d", media?.DurationMs), ("$exp", media?.ExpiresAt), ("$sp", media?.Spoiler == true ? 1 : 0),
				("$th", Thumb(media?.Thumb)));
			Exec("UPDATE chats SET lastMessageAt = MAX(COALESCE(lastMessageAt, 0), $at), unreadCount = unreadCount + $u WHERE id = $c",
				("$at", at), ("$u", unread && !outgoing ? 1 : 0), ("$c", chat));
		}
		Touch();
		return true;
	}

	/// <summary>Sets the transfer state of the rows carrying the file; a path given is where its bytes now are.</summary>
	public void SetFileState(string fileId, string state, string? path = null)
	{
		lock (db)
		{
			Exec("UPDATE chat_messages SET fileState = $s, filePath = COALESCE($p, filePath) WHERE fileId = $f",
				("$s", state), ("$p", path), ("$f", fileId));
			Exec("UPDATE post_attachments SET state = $s, filePath = COALESCE($p, filePath) WHERE fileId = $f",
				("$s", state), ("$p", path), ("$f", fileId));
		}
		Touch();
	}

	/// <summary>The downloaded bytes are gone: the rows carrying the file can be downloaded again.</summary>
	public void ForgetFile(string fileId)
	{
		lock (db)
		{
			Exec("UPDATE chat_messages SET fileState = $s, filePath = NULL WHERE fileId = $f", ("$s", FileIdle), ("$f", fileId));
			Exec("UPDATE post_attachments SET state = $s, filePath = NULL WHERE fileId = $f", ("$s", FileIdle), ("$f", fileId));
		}
		Touch();
	}

	/// <summary>The media type of the message or post attachment carrying the file (null for a plain file), its
	/// transfer state, and its chat's peer (a post's room) and kind; null when none carries it.</summary>
	public (string? MediaType, string State, string Peer, string Kind)? FileOwner(string fileId)
	{
		lock (db)
			return Owner("SELECT m.mediaType, m.fileState, c.peerQuatezoId, c.kind FROM chat_messages m "
				+ "JOIN chats c ON c.id = m.chatId WHERE m.fileId = $f LIMIT 1", fileId)
				?? Owner("SELECT a.mediaType, a.state, a.roomId, c.kind FROM post_attachments a "
				+ "JOIN chats c ON c.peerQuatezoId = a.roomId WHERE a.fileId = $f LIMIT 1", fileId);
	}

	(string? MediaType, string State, string Peer, string Kind)? Owner(string sql, string fileId)
	{
		using var cmd = db.Command(sql, ("$f", fileId));
		using var reader = cmd.ExecuteReader();
		return reader.Read() ? (S(reader, 0), reader.GetString(1), reader.GetString(2), reader.GetString(3)) : null;
	}

	/// <summary>Every downloaded file: its id, media type (null for a plain file), local path and message time.</summary>
	public IReadOnlyList<(string FileId, string? MediaType, string Path, long At)> Downloaded()
	{
		lock (db)
		{
			// A post's plain file is stored with the type "file"; here, as in chat_messages, it has none.
			using var cmd = db.Command("SELECT fileId, mediaType, filePath, timestamp FROM chat_messages "
				+ "WHERE fileState = $s AND filePath IS NOT NULL "
				+ "UNION ALL SELECT a.fileId, NULLIF(a.mediaType, $file), a.filePath, m.timestamp FROM post_attachments a "
				+ "JOIN chat_messages m ON m.id = a.messageRowId WHERE a.state = $s AND a.filePath IS NOT NULL",
				("$s", FileDownloaded), ("$file", MediaPayload.File));
			using var reader = cmd.ExecuteReader();
			var list = new List<(string, string?, string, long)>();
			while (reader.Read()) list.Add((reader.GetString(0), S(reader, 1), reader.GetString(2), reader.GetInt64(3)));
			return list;
		}
	}

	/// <summary>
	/// A voice or video message is unheard until played: an incoming one until this account plays it
	/// (its heard event), an outgoing one until the peer's played receipt, which also lifts its mark.
	/// </summary>
	ChatMessage Played(ChatMessage m, List<MessageEvent> events, string peer)
	{
		if (m.MediaType is not { } type || !MediaPayload.IsPlayed(type)) return m;
		var played = m.Outgoing
			? ReceiptWatermarks.Played(events, peer).Contains(m.Id)
			: events.Any(e => e.Kind == MessageEvent.KindHeard && e.Target == m.Id);
		return m with
		{
			Unheard = !played,
			Mark = m.Mark is { } mark ? ReceiptWatermarks.Playable(mark, type, played, ShowRead) : null,
		};
	}
}
