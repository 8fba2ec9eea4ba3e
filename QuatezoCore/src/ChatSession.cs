using System.Text.Json;
using Quatezo.Core.Store;

namespace Quatezo.Core;

/// <summary>
/// What the app holds once signed in: the connected client, the account's database, and the chat
/// store the client's events are written into. Sending goes through here so the store and the wire
/// stay in step.
///
/// Other services of the session (contacts, profiles, groups) live in further parts of this class;
/// they are created in the constructor and started in <see cref="OnConnected"/>.
/// </summary>
public sealed partial class ChatSession : IDisposable
{
	/// <summary>The chat that is on screen, whose messages are read as they arrive; null when none.</summary>
	string? openPeer;
	readonly Dictionary<string, (PeerActivity? Activity, bool Online, long LastSeen)> peers = [];

	/// <summary>
	/// Opens the account's database at <paramref name="databasePath"/> with its key from
	/// <paramref name="keys"/> (<see cref="DatabaseKey.For"/>) and joins the client's events to it.
	/// Made before the client connects, so nothing delivered on connecting is missed.
	/// </summary>
	public ChatSession(QuatezoClient client, string account, IKeyStore keys, string databasePath)
	{
		var key = DatabaseKey.For(keys, account)
			?? throw new InvalidOperationException("the database key could not be stored");
		Client = client;
		Account = account;
		Db = Database.Open(databasePath, key);
		// What the client was delivered before the last session ended is not delivered again.
		client.Seed(SyncState.Load(Db));
		Chats = new ChatStore(Db, account);
		OwnProfile = new OwnProfile(client, account);
		PeerProfiles = new PeerProfiles(client, Db, account);
		Contacts = new Contacts(client, Db);
		client.MessageReceived += OnMessage;
		client.MessageEvent += json => { if (ParseEvent(json, account) is { } e) OnEvent(e); };
		// A deletion notice (ours reaching the server, or the peer's for both) is a delete event.
		client.MessageDeleted += json => { if (ParseEvent(json, account) is { } e) Chats.AddEvent(e); };
		client.MessageSent += Chats.MarkSent;
		client.SendFailed += Chats.MarkFailed;
		client.ChatCleared += json => { if (Str(json, "peer") is { } peer) Chats.DeleteHistory(peer); };
		// What arrives before this device holds its keys waits in its chat; once they are ready each
		// held payload goes back to be opened, and arrives as the message.
		client.Pending += (sender, target, id, kind, ts, payload) =>
			Chats.AddWaiting(sender == account ? target : sender, sender, id, kind, ts, payload);
		client.KeysStateChanged += state => { if (state == "ready") foreach (var payload in Chats.Held()) client.SubmitHeld(payload); };
		client.Lost += _ => Chats.MarkLost();
		client.Typing += (room, user, state) => Note(user, p => p with { Activity = PeerActivityText.Of(state) });
		client.Presence += (user, online, lastSeen) => Note(user, p => p with { Online = online, LastSeen = lastSeen });
		client.Connected += OnConnected;
		WireFiles();
		StartGroups();
	}

	public QuatezoClient Client { get; }
	public Database Db { get; }
	public string Account { get; }
	public ChatStore Chats { get; }
	/// <summary>The same store as <see cref="Chats"/>, under the name the history screen uses.</summary>
	public ChatStore Store => Chats;

	/// <summary>Fires once the client is connected and the session's services have started.</summary>
	public event Action? Connected;

	/// <summary>A peer's typing or presence changed (see <see cref="Activity"/>); the messages did not.</summary>
	public event Action<string>? ActivityChanged;

	public string MyAccount() => Account;

	/// <summary>Where the services of the other parts start, each time the client connects.</summary>
	void OnConnected()
	{
		OwnProfile.Refresh();
		Contacts.Start();
		Task.Run(Groups.SyncAfterConnect);
		Connected?.Invoke();
	}

	public void Dispose()
	{
		SyncState.Save(Db, Client.Marks());
		Db.Dispose();
	}

	// ── Receiving ───────────────────────────────────────────────────────────

	void OnMessage(IncomingMessage m)
	{
		var peer = m.Sender == Account ? m.Target : m.Sender;
		var open = peer == openPeer;
		if (!Chats.AddIncoming(m, !open) || m.Sender == Account) return;
		Client.SendReceipt(peer, m.MessageId, open && Chats.ShowRead ? "read" : "delivered");
	}

	void OnEvent(MessageEvent e)
	{
		// A receipt that does not say how far it reaches covers the message it names.
		if (e.Kind == MessageEvent.KindReceipt && e.TargetTimestamp is null)
			e = e with { TargetTimestamp = Chats.TimestampOf(e.Peer, e.Target) };
		Chats.AddEvent(e);
		MediaEvent(e);
	}

	/// <summary>
	/// A message event as the client delivers it:
	/// <c>{"event_id","peer","target","sender","kind","ts","text","emoji","remove","target_ts","entities","media"}</c>,
	/// where target is the message the event is about. The chat is the sender's; for an event of
	/// this account's own (from another device, or a deletion echoed back) it is the one "peer"
	/// names. Null when malformed.
	/// </summary>
	internal static MessageEvent? ParseEvent(string json, string account)
	{
		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			if (root.Str("event_id") is not { Length: > 0 } id || root.Str("sender") is not { Length: > 0 } sender
				|| root.Str("target") is not { Length: > 0 } target || root.Str("kind") is not { Length: > 0 } kind)
				return null;
			if ((sender != account ? sender : root.Str("peer")) is not { Length: > 0 } peer) return null;
			return new MessageEvent(id, peer, target, sender, kind,
				root.TryGetProperty("ts", out var ts) && ts.TryGetInt64(out var at) ? at : ChatStore.Now(),
				root.Str("text"), root.Str("emoji"),
				root.TryGetProperty("remove", out var remove) && remove.ValueKind == JsonValueKind.True,
				root.TryGetProperty("target_ts", out var tt) && tt.TryGetInt64(out var reach) ? reach : null,
				root.TryGetProperty("entities", out var en) && en.ValueKind == JsonValueKind.Array ? en.GetRawText() : null,
				root.TryGetProperty("media", out var media) && media.ValueKind != JsonValueKind.Null ? media.GetRawText() : null);
		}
		catch (JsonException) { return null; }
	}

	/// <summary>One string member of a JSON notice; null when absent or malformed.</summary>
	static string? Str(string json, string name)
	{
		try
		{
			using var doc = JsonDocument.Parse(json);
			return doc.RootElement.Str(name);
		}
		catch (JsonException) { return null; }
	}

	void Note(string peer, Func<(PeerActivity? Activity, bool Online, long LastSeen), (PeerActivity?, bool, long)> change)
	{
		lock (peers) peers[peer] = change(peers.GetValueOrDefault(peer));
		ActivityChanged?.Invoke(peer);
	}

	/// <summary>The line under a peer's name: typing, online, or last seen.</summary>
	public string Activity(string peer)
	{
		(PeerActivity? Activity, bool Online, long LastSeen) p;
		lock (peers) p = peers.GetValueOrDefault(peer);
		return PeerActivityText.Line(p.Activity, p.Online, p.LastSeen, DateTimeOffset.Now);
	}

	// ── Reading ─────────────────────────────────────────────────────────────

	/// <summary>
	/// The chat now on screen (null when none). Opening a chat reads it: its unread count clears and
	/// the newest incoming message is answered with a read receipt.
	/// </summary>
	public void Open(string? peer)
	{
		openPeer = peer;
		if (peer is null) return;
		Chats.MarkRead(peer);
		if (Chats.ShowRead && Chats.Messages(peer).LastOrDefault(m => !m.Outgoing) is { } last)
			Client.SendReceipt(peer, last.Id, "read");
	}

	// ── Sending ─────────────────────────────────────────────────────────────

	/// <summary>
	/// Sends text, with formatting spans, quoted messages or the original's author when forwarded.
	/// The message is stored first, pending; it is marked failed when the client refuses it.
	/// </summary>
	public ChatMessage Send(string peer, string text, string? entitiesJson = null,
		IReadOnlyList<QuoteItem>? quote = null, ForwardedMeta? forward = null)
	{
		var body = forward is not null ? ForwardedMessagePayload.Encode(text, forward)
			: QuotedMessagePayload.Encode(text, quote ?? []);
		return SendBody(peer, body, text, entitiesJson, quote, forward, null);
	}

	ChatMessage SendBody(string peer, string body, string text, string? entitiesJson,
		IReadOnlyList<QuoteItem>? quote, ForwardedMeta? forward, string? actionsJson)
	{
		var id = Guid.NewGuid().ToString();
		Chats.AddOutgoing(peer, id, text, ChatStore.Now(), entitiesJson, quote, forward, actionsJson);
		var sent = entitiesJson is null ? Client.SendText(peer, body, id) : Client.SendFormatted(peer, id, body, entitiesJson);
		if (sent is null) Chats.MarkFailed(id, "refused");
		return Chats.Messages(peer).Last(m => m.Id == id);
	}

	/// <summary>Corrects one of this account's messages; false past the edit window or when refused.</summary>
	public bool Edit(string peer, ChatMessage message, string text, string? entitiesJson = null)
	{
		var now = ChatStore.Now();
		if (!message.Outgoing || now - message.TimestampMs > MessageEvent.EditWindowMs) return false;
		var sent = entitiesJson is null ? Client.SendEdit(peer, message.Id, text)
			: Client.SendFormattedEdit(peer, message.Id, text, entitiesJson);
		if (sent is null) return false;
		return Chats.AddEvent(new MessageEvent(sent, peer, message.Id, Account, MessageEvent.KindEdit, now,
			text, EntitiesJson: entitiesJson));
	}

	/// <summary>Adds or removes one reaction of this account on a message.</summary>
	public bool React(string peer, ChatMessage message, string emoji, bool remove = false)
	{
		if (Client.SendReaction(peer, message.Id, emoji, remove, !message.Outgoing) is not { } id) return false;
		return Chats.AddEvent(new MessageEvent(id, peer, message.Id, Account, MessageEvent.KindReaction, ChatStore.Now(),
			Emoji: emoji, Remove: remove));
	}

	/// <summary>Sends each message on to another chat, naming who said it first.</summary>
	public void Forward(string from, string to, IReadOnlyList<ChatMessage> messages)
	{
		if (RoomKind.IsRoom(to))
		{
			_ = ForwardPosts(to, messages);
			return;
		}
		var batch = messages.Count > 1 ? Guid.NewGuid().ToString() : null;
		foreach (var m in messages)
			if (m.FileId is not null) ForwardFile(to, m);
			else Send(to, m.Body, m.EntitiesJson,
				forward: m.Forward ?? new ForwardedMeta(m.Id, m.Outgoing ? Account : m.Sender, null, batch, m.TimestampMs));
	}

	/// <summary>
	/// A group takes forwards as posts of its own, one after another, each with its file when this
	/// device holds it; a post carries no forward line.
	/// </summary>
	async Task ForwardPosts(string room, IReadOnlyList<ChatMessage> messages)
	{
		foreach (var m in messages)
		{
			// A direct message holds one file, a post its list.
			IReadOnlyList<(string, MediaPayload)> files = m.FilePath is { } path && File.Exists(path)
				? [(path, new MediaPayload("", m.MediaType ?? MediaPayload.File, null, m.FileSize, m.Width, m.Height, m.DurationMs, Name: m.FileName))]
				: (m.PostFiles ?? []).Where(f => f.FilePath is { } p && File.Exists(p))
					.Select(f => (f.FilePath!, new MediaPayload("", f.MediaType ?? MediaPayload.File, f.Mime, f.Size, f.Width, f.Height, f.DurationMs))).ToList();
			await Groups.PublishPost(room, m.Body, m.EntitiesJson, files, null);
		}
	}

	/// <summary>Answers an action card by pressing one of its buttons.</summary>
	public ChatMessage SendAction(string peer, ActionCard card, ActionCard.Item item) =>
		SendBody(peer, card.Reply(item), item.Title, null, null, null, null);

	/// <summary>
	/// Reports a user, room or message. The messages around a reported one go to the moderation
	/// account as forwards, then the report itself; true when the answer names no error.
	/// </summary>
	public bool SendReport(ReportSubject subject, ReportReason reason, string? text, string from, string appVersion)
	{
		var forwards = ContentReport.Forwards(subject, Chats.Messages(from));
		if (forwards.Count > 0 && Client.ModerationAccount is { Length: > 0 } moderation)
			Forward(from, moderation, forwards);
		return Client.SendReport(ContentReport.Json(subject, reason, text ?? "", forwards, appVersion)) is { } answer
			&& Str(answer, "error") is null;
	}

	// ── Deleting ────────────────────────────────────────────────────────────

	/// <summary>Deletes one message here, and for everyone when asked; false when the client refused.</summary>
	public bool Delete(string peer, ChatMessage message, bool everyone)
	{
		// A room's message is deleted for its members through the group route, and for me only here;
		// a media message goes through the media delete, which also lets the server drop the file.
		var sent = RoomKind.IsRoom(peer) ? !everyone || Client.DeleteGroupMessage(peer, message.Id) is not null
			: message.MediaType is { } type ? Client.DeleteMediaMessage(peer, message.Id, everyone ? "both" : "self", type)
			: Client.DeleteMessage(peer, message.Id, everyone ? "both" : "self");
		if (sent) Chats.AddEvent(new MessageEvent(Guid.NewGuid().ToString(), peer, message.Id, Account,
			MessageEvent.KindDelete, ChatStore.Now(), everyone ? null : MessageEvent.LocalDelete));
		return sent;
	}

	public Task DeleteMessagesAsync(string peer, IReadOnlyList<string> ids, bool everyone) => Task.Run(() =>
	{
		foreach (var m in Chats.Messages(peer).Where(m => ids.Contains(m.Id)).ToList())
			Delete(peer, m, everyone);
	});

	public void DeleteMessagesLocally(string peer, IReadOnlyList<string> ids) => Chats.DeleteLocally(peer, ids);

	/// <summary>Clears the chat on the server (for both sides when asked) and removes it here.</summary>
	public bool DeleteChat(string peer, bool both)
	{
		var cleared = Client.ClearChat(peer, both ? "both" : "self");
		Chats.DeleteChat(peer);
		return cleared;
	}

	public Task<bool> DeleteChatAsync(string peer, bool everywhere) => Task.Run(() => DeleteChat(peer, everywhere));

	public Task DeleteChatLocallyAsync(string peer) => Task.Run(() => Chats.DeleteChat(peer));
}
