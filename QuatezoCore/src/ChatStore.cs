using System.Text.Json;
using Microsoft.Data.Sqlite;
using Quatezo.Core.Store;

namespace Quatezo.Core;

/// <summary>
/// The conversations kept in the database: one <c>chats</c> row per peer (or room), its
/// <c>chat_messages</c>, and the <c>message_events</c> (edits, reactions, receipts, deletes,
/// hidden/shown) that are folded onto those messages when they are read.
///
/// Every method takes the database object as the one lock, as <see cref="Contacts"/> does, because
/// the client's events arrive on the native receive thread.
/// </summary>
public sealed partial class ChatStore
{
	readonly Database db;
	readonly string self;

	public ChatStore(Database db, string self)
	{
		this.db = db;
		this.self = self;
	}

	public Database Db => db;

	/// <summary>This account, the sender of every outgoing message and own event.</summary>
	public string Self => self;

	/// <summary>Fires after any stored change, for the screen to redraw.</summary>
	public event Action? Changed;

	public void Touch() => Changed?.Invoke();

	/// <summary>Whether the peer's read receipts are shown (the read-receipts setting).</summary>
	public bool ShowRead { get; set; } = true;

	const string SelectMessage =
		"SELECT id, serverMessageId, senderQuatezoId, isOutgoing, body, timestamp, pendingSince, sendFailure, quotedJson, "
		+ "forwardedOriginalMessageId, forwardedOriginalSenderId, forwardedOriginalSenderName, forwardedBatchId, "
		+ "forwardedOriginalTimestamp, entitiesJson, kind, actionsJson, systemKind, fileId, fileName, fileSize, filePath, "
		+ "fileState, mediaType, mediaWidth, mediaHeight, mediaDurationMs, mediaThumb, pollJson, voteCountsJson, myVotesJson, "
		+ "(SELECT lost FROM e2ee_marks WHERE messageId = serverMessageId) FROM chat_messages";

	const string SelectEvent =
		"SELECT eventId, peerQuatezoId, targetMessageId, senderQuatezoId, kind, timestamp, text, emoji, remove, "
		+ "targetTimestamp, entitiesJson, mediaJson FROM message_events";

	internal static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

	// ── Chats ───────────────────────────────────────────────────────────────

	/// <summary>Every chat, the most recent first.</summary>
	public IReadOnlyList<ChatSummary> Chats()
	{
		lock (db)
		{
			var rows = new List<(string Peer, int Unread, bool Muted, string Kind, string? Title, string? State)>();
			using (var cmd = db.Command(
				"SELECT peerQuatezoId, unreadCount, isMuted, kind, title, groupState FROM chats "
				+ "ORDER BY COALESCE(lastMessageAt, createdAt) DESC"))
			using (var reader = cmd.ExecuteReader())
				while (reader.Read())
					rows.Add((reader.GetString(0), reader.GetInt32(1), reader.GetInt64(2) != 0, reader.GetString(3),
						S(reader, 4), S(reader, 5)));
			return rows.Select(c => new ChatSummary(c.Peer, Last(c.Peer), c.Unread, c.Muted)
			{
				Kind = c.Kind, Title = c.Title, State = c.State,
			}).ToList();
		}
	}

	/// <summary>The chat row id for a peer, or null when there is none.</summary>
	internal string? ChatId(string peer) =>
		db.Scalar("SELECT id FROM chats WHERE peerQuatezoId = $p", ("$p", peer)) as string;

	/// <summary>The chat row id for a peer, creating a direct chat the first time.</summary>
	internal string ChatFor(string peer)
	{
		if (ChatId(peer) is { } id) return id;
		id = Guid.NewGuid().ToString();
		Exec("INSERT INTO chats (id, peerQuatezoId, createdAt) VALUES ($id, $p, $now)",
			("$id", id), ("$p", peer), ("$now", Now()));
		return id;
	}

	public bool IsMuted(string peer)
	{
		lock (db)
			return db.Scalar("SELECT isMuted FROM chats WHERE peerQuatezoId = $p", ("$p", peer)) is long muted && muted != 0;
	}

	public void SetMuted(string peer, bool muted)
	{
		lock (db)
			Exec("UPDATE chats SET isMuted = $m WHERE id = $id", ("$m", muted ? 1 : 0), ("$id", ChatFor(peer)));
		Touch();
	}

	/// <summary>The chat is read: its unread count goes back to zero.</summary>
	public void MarkRead(string peer)
	{
		lock (db)
			Exec("UPDATE chats SET unreadCount = 0 WHERE peerQuatezoId = $p AND unreadCount > 0", ("$p", peer));
		Touch();
	}

	/// <summary>Removes the chat, its messages and its events.</summary>
	public void DeleteChat(string peer)
	{
		lock (db)
		{
			Exec("DELETE FROM message_events WHERE peerQuatezoId = $p", ("$p", peer));
			// chat_messages rows go with the chat (ON DELETE CASCADE).
			Exec("DELETE FROM chats WHERE peerQuatezoId = $p", ("$p", peer));
		}
		Touch();
	}

	/// <summary>Empties the chat but keeps it in the list.</summary>
	public Task DeleteHistory(string peer)
	{
		lock (db)
		{
			Exec("DELETE FROM message_events WHERE peerQuatezoId = $p", ("$p", peer));
			if (ChatId(peer) is { } chat)
			{
				Exec("DELETE FROM chat_messages WHERE chatId = $c", ("$c", chat));
				Exec("UPDATE chats SET unreadCount = 0, lastMessageAt = NULL WHERE id = $c", ("$c", chat));
			}
		}
		Touch();
		return Task.CompletedTask;
	}

	/// <summary>The id the peer's cached profile names, when it has been stored.</summary>
	public string? StoredPeerProfileId(string peer)
	{
		lock (db)
		{
			if (db.Scalar("SELECT json FROM peer_profiles WHERE username = $u", ("$u", peer)) is not string json) return null;
			try
			{
				using var doc = JsonDocument.Parse(json);
				return doc.RootElement.Str("id");
			}
			catch (JsonException) { return null; }
		}
	}

	/// <summary>The stored room (group or channel) with this id, or null.</summary>
	public Room? FindRoom(string roomId)
	{
		lock (db)
		{
			using var cmd = db.Command(SelectRoom + " WHERE peerQuatezoId = $r AND kind <> 'direct'", ("$r", roomId));
			using var reader = cmd.ExecuteReader();
			return reader.Read() ? ReadRoom(reader) : null;
		}
	}

	/// <summary>Sets a room's title. The scope the name was given under is not stored.</summary>
	public void Rename(string roomId, string? name, string? scope)
	{
		lock (db)
			Exec("UPDATE chats SET title = $t WHERE peerQuatezoId = $r", ("$t", name), ("$r", roomId));
		Touch();
	}

	internal const string SelectRoom =
		"SELECT id, peerQuatezoId, kind, title, groupRole, groupDesc, groupMembers, groupAccess, groupAddBy, groupForward, "
		+ "groupOwner, groupNotify, isMuted, groupState, cursorSeq, cursorStream, historyBefore, historyDone, unreadCount FROM chats";

	internal static Room ReadRoom(SqliteDataReader r) => new(
		r.GetString(0), r.GetString(1), r.GetString(2), S(r, 3), S(r, 4)!, S(r, 5),
		r.IsDBNull(6) ? null : r.GetInt32(6), S(r, 7), S(r, 8), S(r, 9), S(r, 10),
		r.IsDBNull(11) ? null : r.GetInt64(11) != 0, r.GetInt64(12) != 0, S(r, 13)!,
		L(r, 14), L(r, 15), S(r, 16), r.IsDBNull(17) ? null : r.GetInt64(17) != 0, r.GetInt32(18));

	// ── Messages ────────────────────────────────────────────────────────────

	/// <summary>
	/// Stores a received message: a chat row for the peer, the message, the chat's last time and,
	/// when <paramref name="unread"/>, one more unread. A message sent from another device of this
	/// account lands in the chat with its target as outgoing. False when the message is already
	/// held or was deleted here.
	/// </summary>
	public bool AddIncoming(IncomingMessage m, bool unread)
	{
		var outgoing = m.Sender == self;
		var peer = outgoing ? m.Target : m.Sender;
		var (text, quote, forward, actions) = Decode(m.Body);
		var at = m.TimestampMs > 0 ? m.TimestampMs : Now();
		lock (db)
		{
			var chat = ChatFor(peer);
			// The message a waiting row stood for takes its place.
			if (db.Scalar("SELECT 1 FROM e2ee_marks WHERE messageId = $id", ("$id", m.MessageId)) is not null)
			{
				Exec("DELETE FROM chat_messages WHERE chatId = $c AND serverMessageId = $id", ("$c", chat), ("$id", m.MessageId));
				Exec("DELETE FROM e2ee_marks WHERE messageId = $id", ("$id", m.MessageId));
			}
			if (RowId(chat, m.MessageId) is not null || IsDeleted(peer, m.MessageId)) return false;
			Insert(chat, m.MessageId, m.Sender, outgoing, text, at, null, m.EntitiesJson, quote, forward, actions);
			Exec("UPDATE chats SET lastMessageAt = MAX(COALESCE(lastMessageAt, 0), $at), unreadCount = unreadCount + $u WHERE id = $c",
				("$at", at), ("$u", unread && !outgoing ? 1 : 0), ("$c", chat));
		}
		Touch();
		return true;
	}

	/// <summary>
	/// A sealed item this device holds no key for yet: a waiting row in the chat under the item's id
	/// and time, with its payload kept for <see cref="Held"/>.
	/// </summary>
	public void AddWaiting(string peer, string sender, string messageId, string kind, long at, byte[] payload)
	{
		lock (db)
		{
			var chat = ChatFor(peer);
			if (RowId(chat, messageId) is not null) return;
			Insert(chat, messageId, sender, sender == self, "", at, null, null, null, null, null);
			Exec("INSERT OR REPLACE INTO e2ee_marks (messageId, kind, showsRow, payload) VALUES ($id, $k, 1, $p)",
				("$id", messageId), ("$k", kind), ("$p", payload));
			Exec("UPDATE chats SET lastMessageAt = MAX(COALESCE(lastMessageAt, 0), $at) WHERE id = $c", ("$at", at), ("$c", chat));
		}
		Touch();
	}

	/// <summary>The payloads of the rows still waiting (not lost), to hand back once the keys are ready.</summary>
	public List<byte[]> Held()
	{
		lock (db)
		{
			using var cmd = db.Command("SELECT payload FROM e2ee_marks WHERE lost = 0 AND payload IS NOT NULL "
				+ "AND messageId IN (SELECT serverMessageId FROM chat_messages)");
			using var reader = cmd.ExecuteReader();
			var list = new List<byte[]>();
			while (reader.Read()) list.Add((byte[])reader[0]);
			return list;
		}
	}

	/// <summary>The keys of every row still waiting will never come.</summary>
	public void MarkLost()
	{
		lock (db)
			Exec("UPDATE e2ee_marks SET lost = 1 WHERE lost = 0");
		Touch();
	}

	/// <summary>Stores a message this device is sending; it stays pending until <see cref="MarkSent"/>.</summary>
	public void AddOutgoing(string peer, string messageId, string text, long at, string? entitiesJson = null,
		IReadOnlyList<QuoteItem>? quote = null, ForwardedMeta? forward = null, string? actionsJson = null)
	{
		lock (db)
		{
			var chat = ChatFor(peer);
			Insert(chat, messageId, self, true, text, at, at, entitiesJson, quote, forward, actionsJson);
			Exec("UPDATE chats SET lastMessageAt = MAX(COALESCE(lastMessageAt, 0), $at) WHERE id = $c", ("$at", at), ("$c", chat));
		}
		Touch();
	}

	/// <summary>The server accepted an outgoing message.</summary>
	public void MarkSent(string messageId)
	{
		lock (db)
			Exec("UPDATE chat_messages SET pendingSince = NULL WHERE serverMessageId = $id AND isOutgoing = 1", ("$id", messageId));
		Touch();
	}

	/// <summary>An outgoing message could not be sent; <paramref name="code"/> says why.</summary>
	public void MarkFailed(string messageId, string code)
	{
		lock (db)
			Exec("UPDATE chat_messages SET pendingSince = NULL, sendFailure = $f WHERE serverMessageId = $id AND isOutgoing = 1",
				("$f", code), ("$id", messageId));
		Touch();
	}

	/// <summary>The messages of a chat, oldest first, with their events folded in.</summary>
	public IReadOnlyList<ChatMessage> Messages(string peer)
	{
		lock (db)
		{
			if (ChatId(peer) is not { } chat) return [];
			return Fold(peer, WithPostFiles(chat, Rows(" WHERE chatId = $c ORDER BY timestamp, rowid", ("$c", chat))));
		}
	}

	/// <summary>The newest message of a chat, folded like <see cref="Messages"/>.</summary>
	ChatMessage? Last(string peer)
	{
		if (ChatId(peer) is not { } chat) return null;
		return Fold(peer, Rows(" WHERE chatId = $c ORDER BY timestamp DESC, rowid DESC LIMIT 1", ("$c", chat))).FirstOrDefault();
	}

	/// <summary>A message's own time, by its wire id; null when it is not held.</summary>
	public long? TimestampOf(string peer, string messageId)
	{
		lock (db)
			return ChatId(peer) is { } chat
				? db.Scalar("SELECT timestamp FROM chat_messages WHERE chatId = $c AND serverMessageId = $id",
					("$c", chat), ("$id", messageId)) as long?
				: null;
	}

	/// <summary>Stores a voice note's waveform on the messages carrying the file.</summary>
	public void SetWaveform(string fileId, byte[] waveform)
	{
		lock (db)
		{
			Exec("UPDATE chat_messages SET mediaThumb = $w WHERE fileId = $f", ("$w", waveform), ("$f", fileId));
			Exec("UPDATE post_attachments SET thumb = $w WHERE fileId = $f", ("$w", waveform), ("$f", fileId));
		}
		Touch();
	}

	/// <summary>Removes messages of a chat by wire id, on this device only; a later redelivery is dropped.</summary>
	public void DeleteLocally(string peer, IEnumerable<string> messageIds)
	{
		foreach (var id in messageIds)
			AddEvent(new MessageEvent(Guid.NewGuid().ToString(), peer, id, self, MessageEvent.KindDelete, Now(),
				MessageEvent.LocalDelete));
	}

	// ── Events ──────────────────────────────────────────────────────────────

	/// <summary>
	/// Records one event. False when the event id is already known, so an event applied twice
	/// changes nothing. A delete by the message's author (or by this account, on its own copy)
	/// removes the message; the event is kept so the message is dropped if it arrives again.
	/// </summary>
	public bool AddEvent(MessageEvent e)
	{
		lock (db)
		{
			using (var cmd = db.Command(
				"INSERT OR IGNORE INTO message_events (eventId, peerQuatezoId, targetMessageId, senderQuatezoId, kind, text, emoji, "
				+ "remove, timestamp, targetTimestamp, entitiesJson, mediaJson) "
				+ "VALUES ($id, $p, $t, $s, $k, $x, $e, $r, $at, $tt, $en, $m)",
				("$id", e.EventId), ("$p", e.Peer), ("$t", e.Target), ("$s", e.Sender), ("$k", e.Kind), ("$x", e.Text),
				("$e", e.Emoji), ("$r", e.Remove ? 1 : 0), ("$at", e.Timestamp), ("$tt", e.TargetTimestamp),
				("$en", e.EntitiesJson), ("$m", e.MediaJson)))
				if (cmd.ExecuteNonQuery() == 0) return false;
			if (e.Kind == MessageEvent.KindDelete && ChatId(e.Peer) is { } chat)
			{
				// The unread messages are the newest incoming ones, so a removed message still
				// counted unread is one of the newest unreadCount of them.
				Exec("UPDATE chats SET unreadCount = unreadCount - 1 WHERE id = $c AND unreadCount >= "
					+ "(SELECT COUNT(*) FROM chat_messages n, chat_messages m WHERE m.chatId = $c AND m.serverMessageId = $t "
					+ "AND m.isOutgoing = 0 AND n.chatId = $c AND n.isOutgoing = 0 AND n.timestamp >= m.timestamp) "
					+ "AND EXISTS (SELECT 1 FROM chat_messages WHERE chatId = $c AND serverMessageId = $t AND isOutgoing = 0 "
					+ "AND ($s = $self OR senderQuatezoId = $s))",
					("$c", chat), ("$t", e.Target), ("$s", e.Sender), ("$self", self));
				Exec("DELETE FROM chat_messages WHERE chatId = $c AND serverMessageId = $t "
					+ "AND ($s = $self OR (isOutgoing = 0 AND senderQuatezoId = $s))",
					("$c", chat), ("$t", e.Target), ("$s", e.Sender), ("$self", self));
			}
		}
		Touch();
		return true;
	}

	/// <summary>The events of a chat, in the order they were recorded.</summary>
	internal List<MessageEvent> Events(string peer)
	{
		using var cmd = db.Command(SelectEvent + " WHERE peerQuatezoId = $p ORDER BY rowid", ("$p", peer));
		using var reader = cmd.ExecuteReader();
		var list = new List<MessageEvent>();
		while (reader.Read())
			list.Add(new MessageEvent(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
				reader.GetString(4), reader.GetInt64(5), S(reader, 6), S(reader, 7), reader.GetInt64(8) != 0, L(reader, 9),
				S(reader, 10), S(reader, 11)));
		return list;
	}

	bool IsDeleted(string peer, string messageId) =>
		db.Scalar("SELECT 1 FROM message_events WHERE peerQuatezoId = $p AND targetMessageId = $t AND kind = $k",
			("$p", peer), ("$t", messageId), ("$k", MessageEvent.KindDelete)) is not null;

	/// <summary>
	/// Applies the chat's events to its rows: the author's newest edit within
	/// <see cref="MessageEvent.EditWindowMs"/> of the message, the reactions, the hidden/shown
	/// state, and for outgoing messages the mark the peer's receipts give.
	/// </summary>
	List<ChatMessage> Fold(string peer, List<ChatMessage> rows)
	{
		var events = Events(peer);
		var reactions = MessageReactions.Summarize(events, self);
		var marks = ReceiptWatermarks.From(events, peer);
		var edits = events.Where(e => e.Kind == MessageEvent.KindEdit).ToLookup(e => e.Target);
		// Hidden and shown toggle; whichever came last decides.
		var hidden = events.Where(e => e.Kind is MessageEvent.KindHidden or MessageEvent.KindShown)
			.GroupBy(e => e.Target)
			.ToDictionary(g => g.Key, g => g.MaxBy(e => e.Timestamp)!.Kind == MessageEvent.KindHidden);
		var votes = events.Where(e => e.Kind == MessageEvent.KindVote).ToLookup(e => e.Target);
		return rows.Select(m =>
		{
			// A poll whose choices travel as vote events is counted from them; others keep the server's counts.
			var tally = m.Poll is { Open: true } poll
				? OpenPollTally.Count(votes[m.Id].Select(v => new OpenPollTally.Vote(v.Sender, OpenPollTally.Ints(v.Text), v.Timestamp)),
					poll.Options.Count, poll.Quiz is not null, self)
				: default;
			var author = m.Outgoing ? self : m.Sender;
			var edit = edits[m.Id]
				.Where(e => e.Sender == author && e.Timestamp - m.TimestampMs <= MessageEvent.EditWindowMs)
				.OrderBy(e => e.Timestamp).ThenBy(e => e.EventId, StringComparer.Ordinal).LastOrDefault();
			return Played(m with
			{
				Body = edit?.Text ?? m.Body,
				EntitiesJson = edit is null ? m.EntitiesJson : edit.EntitiesJson,
				Edited = edit is not null,
				Reactions = reactions.GetValueOrDefault(m.Id),
				Mark = !m.Outgoing ? null : m.Failed ? DeliveryMark.NotSent : marks.Mark(m.TimestampMs, m.Pending, ShowRead),
				ModerationHidden = hidden.GetValueOrDefault(m.Id),
				VoteCounts = tally.Counts?.Select(c => (long)c).ToList() ?? m.VoteCounts,
				MyVotes = tally.Mine ?? m.MyVotes,
			}, events, peer);
		}).ToList();
	}

	List<ChatMessage> Rows(string where, params (string Name, object? Value)[] args)
	{
		using var cmd = db.Command(SelectMessage + where, args);
		using var reader = cmd.ExecuteReader();
		var list = new List<ChatMessage>();
		while (reader.Read()) list.Add(Read(reader));
		return list;
	}

	static ChatMessage Read(SqliteDataReader r)
	{
		var outgoing = r.GetInt64(3) != 0;
		ForwardedMeta? forward = r.IsDBNull(9) ? null
			: new ForwardedMeta(r.GetString(9), S(r, 10) ?? "", S(r, 11), S(r, 12), L(r, 13));
		return new ChatMessage(S(r, 1) ?? r.GetString(0), r.GetString(2), S(r, 4) ?? "", r.GetInt64(5), outgoing,
			Pending: !r.IsDBNull(6), Failed: !r.IsDBNull(7), Quote: QuotedMessagePayload.Load(S(r, 8)), Forward: forward,
			EntitiesJson: S(r, 14))
		{
			RowId = r.GetString(0),
			SendFailure = S(r, 7),
			Kind = r.GetString(15),
			ActionsJson = S(r, 16),
			SystemKind = S(r, 17),
			FileId = S(r, 18),
			FileName = S(r, 19),
			FileSize = L(r, 20),
			FilePath = S(r, 21),
			FileState = r.GetString(22),
			MediaType = S(r, 23),
			Width = r.IsDBNull(24) ? null : r.GetInt32(24),
			Height = r.IsDBNull(25) ? null : r.GetInt32(25),
			DurationMs = L(r, 26),
			Thumb = r.IsDBNull(27) ? null : (byte[])r[27],
			Poll = PollPayload.Parse(S(r, 28)),
			VoteCounts = S(r, 29) is { } votes ? JsonSerializer.Deserialize<List<long>>(votes) : [],
			MyVotes = OpenPollTally.Ints(S(r, 30)),
			Waiting = !r.IsDBNull(31),
			Lost = L(r, 31) is 1,
		};
	}

	/// <summary>
	/// The text shown for a received body, with what it carries: quoted messages, who said it
	/// first when forwarded, and an action card. Replies to cards and reports show their text.
	/// </summary>
	static (string Text, IReadOnlyList<QuoteItem>? Quote, ForwardedMeta? Forward, string? Actions) Decode(string body)
	{
		var (text, quote) = QuotedMessagePayload.Decode(body);
		var (shown, forward) = ForwardedMessagePayload.Decode(text);
		if (ActionCard.Decode(shown) is { } card) return (card.Text, quote, forward, card.Card);
		return (ActionCard.ReplyText(shown) ?? ContentReport.MessageText(shown) ?? shown, quote, forward, null);
	}

	string? RowId(string chat, string messageId) =>
		db.Scalar("SELECT id FROM chat_messages WHERE chatId = $c AND serverMessageId = $id", ("$c", chat), ("$id", messageId))
			as string;

	void Insert(string chat, string messageId, string sender, bool outgoing, string text, long at, long? pendingSince,
		string? entitiesJson, IReadOnlyList<QuoteItem>? quote, ForwardedMeta? forward, string? actionsJson) =>
		Exec("INSERT INTO chat_messages (id, chatId, kind, senderQuatezoId, isOutgoing, body, timestamp, serverMessageId, "
			+ "pendingSince, entitiesJson, quotedJson, forwardedOriginalMessageId, forwardedOriginalSenderId, "
			+ "forwardedOriginalSenderName, forwardedBatchId, forwardedOriginalTimestamp, actionsJson) "
			+ "VALUES ($id, $c, $k, $s, $o, $b, $at, $w, $p, $en, $q, $fm, $fs, $fn, $fb, $ft, $a)",
			("$id", Guid.NewGuid().ToString()), ("$c", chat), ("$k", ChatMessage.KindText), ("$s", sender),
			("$o", outgoing ? 1 : 0), ("$b", text), ("$at", at), ("$w", messageId), ("$p", pendingSince),
			("$en", entitiesJson), ("$q", QuotedMessagePayload.Store(quote)), ("$fm", forward?.OriginalMessageId),
			("$fs", forward?.OriginalSenderId), ("$fn", forward?.OriginalSenderName), ("$fb", forward?.BatchId),
			("$ft", forward?.OriginalTs), ("$a", actionsJson));

	void Exec(string sql, params (string Name, object? Value)[] args)
	{
		using var cmd = db.Command(sql, args);
		cmd.ExecuteNonQuery();
	}

	static string? S(SqliteDataReader r, int at) => r.IsDBNull(at) ? null : r.GetString(at);
	static long? L(SqliteDataReader r, int at) => r.IsDBNull(at) ? null : r.GetInt64(at);
}
