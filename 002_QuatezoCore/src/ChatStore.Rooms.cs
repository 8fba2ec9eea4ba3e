using System.Text.Json;
using Microsoft.Data.Sqlite;
using Quatezo.Core.Store;

namespace Quatezo.Core;

/// <summary>Groups and channels: a room is a chats row whose peerQuatezoId is the room id, and its
/// messages are chat_messages rows whose serverMessageId is the id the server knows them by.</summary>
public sealed partial class ChatStore
{
	public Database Db => db;

	private int Execute(string sql, params (string, object?)[] args)
	{
		using var cmd = Db.Command(sql, args);
		return cmd.ExecuteNonQuery();
	}

	private const string RoomColumns = "id, peerQuatezoId, kind, title, groupRole, groupDesc, groupMembers, groupAccess, "
		+ "groupAddBy, groupForward, groupOwner, groupNotify, isMuted, groupState, cursorSeq, cursorStream, "
		+ "historyBefore, historyDone, unreadCount";

	private static Room ReadRoom(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetString(2),
		r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5),
		r.IsDBNull(6) ? null : r.GetInt32(6), r.IsDBNull(7) ? null : r.GetString(7), r.IsDBNull(8) ? null : r.GetString(8),
		r.IsDBNull(9) ? null : r.GetString(9), r.IsDBNull(10) ? null : r.GetString(10),
		r.IsDBNull(11) ? null : r.GetInt64(11) != 0, r.GetInt64(12) != 0, r.IsDBNull(13) ? null : r.GetString(13),
		r.IsDBNull(14) ? null : r.GetInt64(14), r.IsDBNull(15) ? null : r.GetInt64(15),
		r.IsDBNull(16) ? null : r.GetString(16), r.IsDBNull(17) ? null : r.GetInt64(17) != 0, r.GetInt32(18));

	private List<Room> QueryRooms(string where, params (string, object?)[] args)
	{
		using var cmd = Db.Command($"SELECT {RoomColumns} FROM chats WHERE {where}", args);
		using var r = cmd.ExecuteReader();
		var rooms = new List<Room>();
		while (r.Read()) rooms.Add(ReadRoom(r));
		return rooms;
	}

	public Room? FindRoom(string roomId)
		=> QueryRooms("peerQuatezoId = $room AND kind <> 'direct'", ("$room", roomId)).FirstOrDefault();

	/// <summary>The held room, or a new empty one of the given kind (a group when unknown).</summary>
	public Room FindOrCreateRoom(string roomId, string? kind)
	{
		if (FindRoom(roomId) is { } held) return held;
		Execute("INSERT OR IGNORE INTO chats (id, peerQuatezoId, createdAt, kind) VALUES ($id, $room, $now, $kind)",
			("$id", Guid.NewGuid().ToString()), ("$room", roomId), ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
			("$kind", kind ?? RoomKind.Group));
		return FindRoom(roomId)!;
	}

	public IReadOnlyList<Room> Rooms() => QueryRooms("kind <> 'direct'");

	/// <summary>Everything but the unread count, which only its own calls change.</summary>
	public void SaveRoom(Room room)
		=> Execute("""
			UPDATE chats SET kind = $kind, title = $title, groupRole = $role, groupDesc = $desc, groupMembers = $members,
				groupAccess = $access, groupAddBy = $addBy, groupForward = $forward, groupOwner = $owner,
				groupNotify = $notify, isMuted = $muted, groupState = $state, cursorSeq = $seq, cursorStream = $stream,
				historyBefore = $before, historyDone = $done
			WHERE id = $id
			""",
			("$id", room.ChatId), ("$kind", room.Kind), ("$title", room.Title), ("$role", room.Role), ("$desc", room.Desc),
			("$members", room.Members), ("$access", room.Access), ("$addBy", room.AddBy), ("$forward", room.Forward),
			("$owner", room.Owner), ("$notify", room.Notify), ("$muted", room.Muted), ("$state", room.State),
			("$seq", room.CursorSeq), ("$stream", room.CursorStream), ("$before", room.HistoryBefore),
			("$done", room.HistoryDone));

	/// <summary>The room, its messages (by cascade) and its events.</summary>
	public void DeleteRoom(string roomId)
	{
		Execute("DELETE FROM message_events WHERE peerQuatezoId = $room", ("$room", roomId));
		Execute("DELETE FROM chats WHERE peerQuatezoId = $room AND kind <> 'direct'", ("$room", roomId));
	}

	private const string RowColumns = "id, isOutgoing, senderQuatezoId, kind, serverMessageId, fileId";

	private RoomRow? QueryRow(string where, params (string, object?)[] args)
	{
		using var cmd = Db.Command($"SELECT {RowColumns} FROM chat_messages WHERE {where} LIMIT 1", args);
		using var r = cmd.ExecuteReader();
		return r.Read()
			? new RoomRow(r.GetString(0), r.GetInt64(1) != 0, r.GetString(2), r.GetString(3),
				r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5))
			: null;
	}

	public RoomRow? RowByWire(string messageId) => QueryRow("serverMessageId = $wire", ("$wire", messageId));

	/// <summary>A row of the chat held under a server message id or, for attachments, a file id.</summary>
	public RoomRow? RoomRowByWire(string chatId, string wire)
		=> QueryRow("chatId = $chat AND (serverMessageId = $wire OR fileId = $wire)", ("$chat", chatId), ("$wire", wire));

	public string? ChatIdOfRow(string rowId) => Db.Scalar("SELECT chatId FROM chat_messages WHERE id = $id", ("$id", rowId)) as string;

	/// <summary>The server's position for a row; a time and a wire id when given. The row is no longer pending.</summary>
	public void SetStored(string rowId, long seq, long? at, string? wire)
		=> Execute("""
			UPDATE chat_messages SET seq = $seq, timestamp = COALESCE($at, timestamp),
				serverMessageId = COALESCE($wire, serverMessageId), pendingSince = NULL
			WHERE id = $id
			""", ("$id", rowId), ("$seq", seq), ("$at", at), ("$wire", wire));

	/// <summary>Whether a kept delete event removes this message by this sender.</summary>
	public bool IsRoomMessageDeleted(string roomId, string messageId, string sender)
	{
		using var cmd = Db.Command("""
			SELECT senderQuatezoId, text FROM message_events
			WHERE peerQuatezoId = $room AND targetMessageId = $target AND kind = 'delete'
			""", ("$room", roomId), ("$target", messageId));
		using var r = cmd.ExecuteReader();
		while (r.Read())
			if (DeleteCounts(r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1), sender)) return true;
		return false;
	}

	/// <summary>A delete counts from the author, or from an owner or admin of the room.</summary>
	public static bool DeleteCounts(string sender, string? role, string author)
		=> sender == author || role is RoomKind.Owner or RoomKind.Admin;

	private void InsertRow(string chatId, string kind, string sender, bool outgoing, string body, long at, long? seq,
		params (string Column, object? Value)[] more)
	{
		var columns = "id, chatId, kind, senderQuatezoId, isOutgoing, body, timestamp, seq"
			+ string.Concat(more.Select(m => ", " + m.Column));
		var values = "$id, $chat, $kind, $sender, $out, $body, $at, $seq"
			+ string.Concat(more.Select(m => ", $" + m.Column));
		Execute($"INSERT INTO chat_messages ({columns}) VALUES ({values})",
			new[] { ("$id", (object?)Guid.NewGuid().ToString()), ("$chat", chatId), ("$kind", kind), ("$sender", sender),
				("$out", outgoing), ("$body", body), ("$at", at), ("$seq", seq) }
			.Concat(more.Select(m => ("$" + m.Column, m.Value))).ToArray());
	}

	public void InsertRoomText(string chatId, string sender, bool outgoing, string text, long at, string messageId, long? seq,
		IReadOnlyList<QuoteItem>? quotes, ForwardedMeta? forwarded, string? entitiesJson, string? actionsJson)
		=> InsertRow(chatId, ChatMessage.KindText, sender, outgoing, text, at, seq,
			("serverMessageId", messageId), ("quotedJson", QuotedMessagePayload.Store(quotes)),
			("forwardedOriginalMessageId", forwarded?.OriginalMessageId), ("forwardedOriginalSenderId", forwarded?.OriginalSenderId),
			("forwardedOriginalSenderName", forwarded?.OriginalSenderName), ("forwardedBatchId", forwarded?.BatchId),
			("forwardedOriginalTimestamp", forwarded?.OriginalTs), ("entitiesJson", entitiesJson), ("actionsJson", actionsJson));

	/// <summary>An attachment row, found again by its file id. Only sealed media keeps its whole payload.</summary>
	public void InsertRoomMedia(string chatId, string sender, bool outgoing, long at, MediaPayload media, bool sealedMedia, long? seq)
		=> InsertRow(chatId, ChatMessage.KindMedia, sender, outgoing, media.Caption ?? "", at, seq,
			("fileId", media.FileId), ("fileName", media.Name), ("fileSize", media.Size), ("mediaType", media.Type),
			("mediaMime", media.Mime), ("mediaWidth", media.W), ("mediaHeight", media.H), ("mediaDurationMs", media.DurationMs),
			("mediaThumb", Thumb(media.Thumb)), ("mediaExpiresAt", media.ExpiresAt), ("mediaStore", media.Store),
			("mediaSpoiler", media.Spoiler), ("entitiesJson", media.EntitiesJson),
			("sealedMediaJson", sealedMedia ? media.ToJson() : null));

	private static byte[]? Thumb(string? base64)
	{
		var bytes = new byte[base64?.Length ?? 0];
		return base64 is not null && Convert.TryFromBase64String(base64, bytes, out var n) ? bytes[..n] : null;
	}

	public void InsertRoomFile(string chatId, string sender, bool outgoing, long at, string fileId, string name, long size, long? seq)
		=> InsertRow(chatId, ChatMessage.KindFile, sender, outgoing, "", at, seq,
			("fileId", fileId), ("fileName", name), ("fileSize", size));

	/// <summary>A line saying what changed in the room; the body is the event's body JSON.</summary>
	public void InsertSystem(string chatId, string sender, long at, string messageId, string kind, string? bodyJson, long? seq)
		=> InsertRow(chatId, ChatMessage.KindSystem, sender, false, bodyJson ?? "", at, seq,
			("serverMessageId", messageId), ("systemKind", kind));

	public void RaiseLastMessageAt(string chatId, long at)
		=> Execute("UPDATE chats SET lastMessageAt = MAX(COALESCE(lastMessageAt, 0), $at) WHERE id = $id",
			("$id", chatId), ("$at", at));

	public void IncrementUnread(string chatId)
		=> Execute("UPDATE chats SET unreadCount = unreadCount + 1 WHERE id = $id", ("$id", chatId));

	public void DecrementUnread(string chatId)
		=> Execute("UPDATE chats SET unreadCount = MAX(unreadCount - 1, 0) WHERE id = $id", ("$id", chatId));

	/// <summary>Whether the row is one of the newest <paramref name="unread"/> incoming rows of the chat.</summary>
	public bool IsUnread(string chatId, string rowId, int unread)
		=> Db.Scalar("""
			SELECT COUNT(*) FROM (SELECT id FROM chat_messages WHERE chatId = $chat AND isOutgoing = 0
				ORDER BY timestamp DESC LIMIT $n) WHERE id = $id
			""", ("$chat", chatId), ("$n", unread), ("$id", rowId)) is long n && n > 0;

	/// <summary>Remove a message and keep the delete, so a replay of the message stays dropped.</summary>
	public void RemoveRoomMessage(RoomRow row, string roomId, string sender, string? role, string eventId)
	{
		Execute("DELETE FROM chat_messages WHERE id = $id", ("$id", row.RowId));
		if (row.Wire is { } target)
			AddEvent(new MessageEvent(eventId, roomId, target, sender, MessageEvent.KindDelete,
				DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), role));
	}

	/// <summary>Store a post once; a post already held (our own, sent from here) only gets its seq and time.
	/// Returns whether it was new.</summary>
	public bool InsertPost(string chatId, string sender, bool outgoing, long at, string messageId, long? seq,
		string text, string? entitiesJson, string? pollJson, IReadOnlyList<MediaPayload> media)
	{
		if (RoomRowByWire(chatId, messageId) is { } held)
		{
			if (seq is { } stored) SetStored(held.RowId, stored, at, null);
			return false;
		}
		var rowId = InsertPostRow(chatId, sender, outgoing, at, text, entitiesJson, pollJson, media.Count, messageId, seq, null);
		for (var i = 0; i < media.Count; i++)
			InsertAttachment(rowId, chatId, i, media[i], null, "IDLE");
		return true;
	}

	private string InsertPostRow(string chatId, string sender, bool outgoing, long at, string text, string? entitiesJson,
		string? pollJson, int files, string? messageId, long? seq, long? pendingSince)
	{
		var rowId = Guid.NewGuid().ToString();
		Execute("""
			INSERT INTO chat_messages (id, chatId, kind, senderQuatezoId, isOutgoing, body, timestamp, serverMessageId, seq,
				entitiesJson, pollJson, pendingSince)
			VALUES ($id, $chat, $kind, $sender, $out, $body, $at, $wire, $seq, $entities, $poll, $pending)
			""", ("$id", rowId), ("$chat", chatId), ("$kind", files > 0 ? ChatMessage.KindMedia : ChatMessage.KindText),
			("$sender", sender), ("$out", outgoing), ("$body", text), ("$at", at), ("$wire", messageId), ("$seq", seq),
			("$entities", entitiesJson), ("$poll", pollJson), ("$pending", pendingSince));
		return rowId;
	}

	private void InsertAttachment(string rowId, string chatId, int position, MediaPayload media, string? path, string state)
		=> Execute("""
			INSERT INTO post_attachments (id, messageRowId, roomId, fileId, position, mediaType, mime, size, width, height,
				durationMs, thumb, filePath, state)
			VALUES ($id, $row, (SELECT peerQuatezoId FROM chats WHERE id = $chat), $file, $pos, $type, $mime, $size, $w, $h,
				$duration, $thumb, $path, $state)
			""", ("$id", Guid.NewGuid().ToString()), ("$row", rowId), ("$chat", chatId), ("$file", media.FileId),
			("$pos", position), ("$type", media.Type), ("$mime", media.Mime), ("$size", media.Size), ("$w", media.W),
			("$h", media.H), ("$duration", media.DurationMs), ("$thumb", Thumb(media.Thumb)), ("$path", path),
			("$state", state));

	/// <summary>Our own post while its files upload; returns its row id.</summary>
	public string InsertPendingPost(string roomId, string sender, bool outgoing, string text, string? entitiesJson,
		string? pollJson, IReadOnlyList<(string Path, MediaPayload Meta)> drafts)
	{
		var chatId = FindOrCreateRoom(roomId, null).ChatId;
		var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		var rowId = InsertPostRow(chatId, sender, outgoing, now, text, entitiesJson, pollJson, drafts.Count, null, null, now);
		for (var i = 0; i < drafts.Count; i++)
			InsertAttachment(rowId, chatId, i, drafts[i].Meta, drafts[i].Path, "UPLOADING");
		return rowId;
	}

	public void SetPostFileStored(string rowId, int position, string fileId)
		=> Execute("UPDATE post_attachments SET fileId = $file, state = 'UPLOADED' WHERE messageRowId = $row AND position = $pos",
			("$row", rowId), ("$pos", position), ("$file", fileId));

	public void SetPostWire(string rowId, string wire)
		=> Execute("UPDATE chat_messages SET serverMessageId = $wire, pendingSince = NULL WHERE id = $id",
			("$id", rowId), ("$wire", wire));

	public void RemovePendingPost(string rowId)
		=> Execute("DELETE FROM chat_messages WHERE id = $id", ("$id", rowId));

	private const string InRoom = "chatId = (SELECT id FROM chats WHERE peerQuatezoId = $room) AND serverMessageId = $wire";

	/// <summary>A channel message's reaction counts, own reactions, vote counts, own votes and poll.</summary>
	public (Dictionary<string, long> Counts, List<string> Mine, List<long> Votes, List<int> MyVotes, string? Poll)? Counters(
		string roomId, string messageId)
	{
		using var cmd = Db.Command($"""
			SELECT reactionCountsJson, myReactionsJson, voteCountsJson, myVotesJson, pollJson FROM chat_messages WHERE {InRoom}
			""", ("$room", roomId), ("$wire", messageId));
		using var r = cmd.ExecuteReader();
		if (!r.Read()) return null;
		T Read<T>(int i) where T : new() => r.IsDBNull(i) ? new T() : JsonSerializer.Deserialize<T>(r.GetString(i)) ?? new T();
		return (Read<Dictionary<string, long>>(0), Read<List<string>>(1), Read<List<long>>(2), Read<List<int>>(3),
			r.IsDBNull(4) ? null : r.GetString(4));
	}

	/// <summary>Returns whether anything changed.</summary>
	public bool SetChannelReactions(string roomId, string messageId, Dictionary<string, long>? counts, IReadOnlyList<string>? mine)
		=> SetCounters("reactionCountsJson", "myReactionsJson", roomId, messageId, counts, mine);

	/// <summary>Returns whether anything changed.</summary>
	public bool SetChannelVotes(string roomId, string messageId, IReadOnlyList<long>? votes, IReadOnlyList<int>? myVotes)
		=> SetCounters("voteCountsJson", "myVotesJson", roomId, messageId, votes, myVotes);

	private bool SetCounters(string countsColumn, string mineColumn, string roomId, string messageId, object? counts, object? mine)
		=> Execute($"""
			UPDATE chat_messages SET {countsColumn} = $counts, {mineColumn} = $mine
			WHERE {InRoom} AND ({countsColumn} IS NOT $counts OR {mineColumn} IS NOT $mine)
			""", ("$room", roomId), ("$wire", messageId),
			("$counts", counts is null ? null : JsonSerializer.Serialize(counts)),
			("$mine", mine is null ? null : JsonSerializer.Serialize(mine))) > 0;

	/// <summary>Keep an event once; returns false when it was already known.</summary>
	public bool AddEvent(MessageEvent e)
		=> Execute("""
			INSERT OR IGNORE INTO message_events (eventId, peerQuatezoId, targetMessageId, senderQuatezoId, kind, text, emoji,
				remove, timestamp, targetTimestamp, entitiesJson, mediaJson)
			VALUES ($id, $peer, $target, $sender, $kind, $text, $emoji, $remove, $at, $targetAt, $entities, $media)
			""", ("$id", e.EventId), ("$peer", e.Peer), ("$target", e.Target), ("$sender", e.Sender), ("$kind", e.Kind),
			("$text", e.Text), ("$emoji", e.Emoji), ("$remove", e.Remove), ("$at", e.Timestamp),
			("$targetAt", e.TargetTimestamp), ("$entities", e.EntitiesJson), ("$media", e.MediaJson)) == 1;
}
