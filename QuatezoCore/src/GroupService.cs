using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace Quatezo.Core;

/// <summary>Groups and channels: creating, invitations, membership, the message journal, catching up,
/// posts, reactions and votes.</summary>
public sealed class GroupService
{
	/// <summary>How long a request waits for its answer before the caller is told there was none.</summary>
	public static readonly TimeSpan OpTimeout = TimeSpan.FromSeconds(60);

	/// <summary>How long a channel message's counters are trusted before they are asked for again.</summary>
	public static readonly TimeSpan ReactionsFreshFor = TimeSpan.FromSeconds(60);

	private readonly ChatStore store;
	private readonly string self;
	private readonly IGroupTransport transport;
	/// <summary>Request id -> the request awaiting it, and the room whose history is being paged.</summary>
	private readonly object gate = new();
	private readonly Dictionary<string, (TaskCompletionSource<GroupOpPayload> Box, string? PagingRoom)> waiting = new();
	private readonly HashSet<string> pagingHistory = new();
	/// <summary>Rooms with an information request already in flight, so a room is asked about once.</summary>
	private readonly HashSet<string> infoWanted = new();
	/// <summary>Rooms known to hold encrypted content; never cleared.</summary>
	private readonly HashSet<string> encryptedRooms = new();
	/// <summary>Rooms known open; distinguishes "this room has no keys" from "not yet asked".</summary>
	private readonly HashSet<string> openRooms = new();
	/// <summary>Rooms whose real title this client has read from a sealed card.</summary>
	private readonly HashSet<string> cardRead = new();
	/// <summary>Room -> the sealed card this client last opened; its pictures are opened with it.</summary>
	private readonly Dictionary<string, string> sealedCards = new();
	/// <summary>Picture bookkeeping; created on first use.</summary>
	private GroupAvatars? avatars;
	/// <summary>Stored notices for posts this device has not recorded yet.</summary>
	private readonly Dictionary<string, long> earlyStored = new();
	private bool syncing;

	public const int HistoryPage = 50;
	private const int InfoBatch = 100;
	private const int CatchUpRounds = 50;
	public const int NameMax = 128, DescMax = 1024;
	/// <summary>One page of a group's member list, in server order.</summary>
	public const int MembersPage = 100;
	public const string OwnerMustTransfer = "transfer ownership first";
	public const string NoLinkKey = "this link has no key";
	public const int ReactionsBatch = 50;
	public const int MaxPostFiles = 10;
	public const string PostFileUnread = "file unread";
	public const string PostFileNotUploaded = "file not uploaded";
	public const string PostNotPublished = "not published";

	public GroupService(ChatStore store, string self, IGroupTransport transport)
	{
		this.store = store;
		this.self = self;
		this.transport = transport;
		IsOnScreen = _ => false;
		Typing = new GroupTyping();
	}

	/// <summary>Whether the room is the one the user is looking at; its new content is then not counted unread.</summary>
	public Func<string, bool> IsOnScreen { get; set; }

	/// <summary>Fires with a room id when fresh content lands from someone but the active user,
	/// on a room that is not muted.</summary>
	public event Action<string>? Arrived;
	/// <summary>Fires with a file id when an attachment has landed.</summary>
	public event Action<string>? MediaArrived;

	/// <summary>Fires with the room id and the file ids when a post with files lands.</summary>
	public event Action<string, IReadOnlyList<string>>? PostArrived;
	/// <summary>Fires with a room id after that room has gone away, so the host can free its screen at once.</summary>
	public event Action<string>? RoomDeleted;
	/// <summary>Fires with a human-readable reason whenever a background group step failed.</summary>
	public event Action<string>? Failed;
	/// <summary>Tracks who is typing where.</summary>
	public GroupTyping Typing { get; }
	/// <summary>Group pictures: fetched on demand, cached on disk.</summary>
	public GroupAvatars Avatars
	{
		get
		{
			lock (gate)
				return avatars ??= new GroupAvatars(store.Db, (room, rev, invite) =>
					Op(new GroupOpPayload { Op = "avatar_get", RoomId = room, AvatarRev = rev, Invite = invite }),
					OpenPicture);
		}
	}

	/// <summary>The one way to delete a room here, so the stored conversation and its picture go together.</summary>
	public void DeleteRoomHere(string room)
	{
		store.DeleteRoom(room);
		Avatars.Forget(room);
	}

	/// <summary>Every op goes through here, so a client without groups fails at once.
	/// The wait is bounded by <see cref="OpTimeout"/>.</summary>
	public Task<GroupOpPayload> Op(GroupOpPayload payload) => Request(payload, null);

	private Task<GroupOpPayload> Request(GroupOpPayload payload, string? pagingRoom)
		=> Await(payload, t => t.GroupsAvailable ? t.GroupOp(payload.ToJson()) : null, pagingRoom,
			"groups are not available on this connection");

	/// <summary>An op sent through the encrypted-groups route; it is answered the same way as any other op.</summary>
	public Task<GroupOpPayload> SdkOp(GroupOpPayload payload, Func<IGroupTransport, string?> call)
		=> Await(payload, call, null, "encrypted groups are not available on this connection");

	private async Task<GroupOpPayload> Await(GroupOpPayload payload, Func<IGroupTransport, string?> send,
		string? pagingRoom, string unavailable)
	{
		// Continuations run asynchronously so that TrySetResult in Resolve, called from the thread
		// reading notices, never runs the awaiting caller's code on that thread.
		var answer = new TaskCompletionSource<GroupOpPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
		string? reqId;
		// The send and the registration share the lock, so a reply that races back before the
		// entry is written still finds it. Resolve takes the same lock and waits.
		lock (gate)
		{
			reqId = send(transport);
			// A null request id means the transport could not send. The caller gets a failure at
			// once instead of waiting for the timeout.
			if (reqId is null) return payload.Failure(unavailable);
			waiting[reqId] = (answer, pagingRoom);
			if (pagingRoom is not null)
				pagingHistory.Add(pagingRoom);
		}
		// Whichever comes first wins; a request only ever resolves once (the waiting entry is
		// what arbitrates, so the late answer to a timed-out request is simply dropped).
		if (ReferenceEquals(await Task.WhenAny(answer.Task, Task.Delay(OpTimeout)), answer.Task))
			return answer.Task.Result;
		// The timer won, so the entry is removed here. A reply that comes after this finds no
		// entry in Resolve and is dropped, so the caller sees exactly one outcome.
		lock (gate)
		{
			waiting.Remove(reqId);
			if (pagingRoom is not null) pagingHistory.Remove(pagingRoom);
		}
		return payload.Failure("no answer from the server");
	}

	/// <summary>The connection dropped: every request still waiting is without an answer and must
	/// resolve now. Paging state and the one-sync guard follow, so they do not say "busy" after a reconnect.</summary>
	public void ConnectionLost()
	{
		List<TaskCompletionSource<GroupOpPayload>> outstanding;
		lock (gate)
		{
			// The boxes are copied out and completed after the lock is released. Completing them
			// inside would run awaiting code while the gate is held.
			outstanding = waiting.Values.Select(w => w.Box).ToList();
			waiting.Clear();
			pagingHistory.Clear();
			// A sync killed by the drop must let the next connect run one.
			syncing = false;
		}
		foreach (var box in outstanding)
			box.TrySetResult(new GroupOpPayload().Failure("disconnected"));
	}

	/// <summary>Route a group notice from the parser. Malformed notices are ignored.</summary>
	public void Handle(string? json)
	{
		var notice = GroupNotice.Parse(json);
		if (notice is null) return;
		try
		{
			switch (notice.Type)
			{
				case "result":
					if (notice.Result?.ReqId is { } reqId) Resolve(reqId, notice.Result);
					break;
				case "event":
					Apply(notice);
					break;
				case "sent" when notice.MessageId is { } sentId && notice.Seq is { } sentSeq:
					// Our own post, stored under the id the device chose.
					MarkStored(sentId, sentSeq);
					break;
				case "keys" when notice.Room is { } keyRoom:
					// This client now holds the room's keys.
					NoteEncrypted(keyRoom);
					RefreshInfo(new[] { keyRoom });
					break;
				case "typing" when notice.Room is { } typingRoom && notice.User is { } who && who != self:
					Typing.Set(typingRoom, who, notice.State == "typing");
					break;
			}
		}
		catch (Exception e)
		{
			Failed?.Invoke($"groups: a {notice.Type} notice failed: {e.Message}");
		}
	}

	private void Resolve(string reqId, GroupOpPayload answer)
	{
		(TaskCompletionSource<GroupOpPayload> Box, string? PagingRoom) waited;
		lock (gate)
		{
			// Only the first of a reply, a timeout and a dropped connection removes the entry. The
			// other two find nothing and do nothing.
			if (!waiting.Remove(reqId, out waited)) return;
			if (waited.PagingRoom is { } room) pagingHistory.Remove(room);
		}
		waited.Box.TrySetResult(answer);
	}

	private bool Paging(string room)
	{
		lock (gate) return pagingHistory.Contains(room);
	}

	/// <summary>Record the seq the server minted for a post this device stored after the notice came.</summary>
	public void SettleStored(string messageId)
	{
		long seq;
		lock (gate)
		{
			if (!earlyStored.Remove(messageId, out seq)) return;
		}
		MarkStored(messageId, seq);
	}

	private void MarkStored(string messageId, long seq)
	{
		// Zero or a negative seq means the server has minted none yet, so there is nothing to
		// record.
		if (seq <= 0) return;
		var row = store.RowByWire(messageId);
		if (row is null)
		{
			// Not stored yet: keep the seq until the row exists. Bounded so the map cannot grow.
			lock (gate)
			{
				// When full, some entry is dropped to make room. Dictionary key order is not
				// insertion order, so this is not guaranteed to be the oldest. A seq that is
				// dropped is simply never recorded.
				if (earlyStored.Count >= 64) earlyStored.Remove(earlyStored.Keys.First());
				earlyStored[messageId] = seq;
			}
			return;
		}
		store.SetStored(row.RowId, seq, null, null);
		if (store.ChatIdOfRow(row.RowId) is not { } chatId) return;
		if (store.Rooms().FirstOrDefault(r => r.ChatId == chatId) is { } room) Advance(room, seq);
	}

	private void Advance(Room room, long seq)
	{
		// The cursor only moves forward. An older or zero seq leaves it alone, so replays and
		// out-of-order notices cannot pull it back. For example, with a cursor of 120, a seq of 95
		// changes nothing and a seq of 130 moves it to 130.
		if (seq > 0 && seq > (room.CursorSeq ?? 0)) store.SaveRoom(room with { CursorSeq = seq });
	}

	private void Apply(GroupNotice notice)
	{
		if (notice.Room is not { Length: > 0 } roomId)
			return;
		if (notice.MessageId is not { Length: > 0 })
			return;

		// group_deleted: the owner's copy goes at once; anyone else keeps the conversation,
		// marked deleted by the membership path below.
		var kind = notice.Kind ?? "";
		// Only the owner's copy is removed outright. Everyone else falls through, so the
		// conversation stays, marked deleted by ApplyState.
		if (kind == "group_deleted")
		{
			var existing = store.FindRoom(roomId);
			// A deletion for a room never held is not turned into an empty new room.
			if (existing is null) return;

			if (existing.Role == "owner")
			{
				DeleteRoomHere(roomId);
				RoomDeleted?.Invoke(roomId);
				return;
			}
		}

		var room = store.FindOrCreateRoom(roomId, null);

		// A room whose facts are unknown is asked about.
		if (room.Members is null) WantInfo(roomId);

		var seq = notice.Seq ?? 0;
		var replay = notice.Replay ?? false;
		var sender = notice.Sender ?? "";
		var at = notice.Ts ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

		// Membership and state changes fold into the room and stay visible as lines in the conversation.
		if (GroupEventKind.Membership.Contains(kind))
			room = ApplyMembership(kind, room, notice, sender, at);
		else if (kind.Length == 0)
			ApplyText(room, notice, sender, at, replay); // An absent kind is a text message.
		else if (kind is "edit" or "reaction" or "delete" or "vote" or "hidden" or "shown")
			ApplyMessageEvent(kind, room, notice, sender, at);
		else if (kind is "media" or "file")
			ApplyAttachment(kind, room, notice, sender, at, replay);
		else if (kind == "post")
			ApplyPost(room, notice, sender, at, replay);
		// Unknown kinds are ignored: forward compatibility.

		if (store.FindRoom(roomId) is { } current) Advance(current, seq);
		store.Touch();
	}

	private void ApplyText(Room room, GroupNotice notice, string sender, long at, bool replay)
	{
		var messageId = notice.MessageId!;
		var seq = notice.Seq ?? 0;
		var existing = store.RoomRowByWire(room.ChatId, messageId);
		// A row already held under this id is only given its seq and time. This is how our own
		// sent text gets its server position without being inserted twice.
		if (existing is not null)
		{
			if (seq > 0) store.SetStored(existing.RowId, seq, at, null);
			return;
		}
		// A delete may arrive before its message. The kept delete event stops the message from
		// being stored when it finally lands.
		if (store.IsRoomMessageDeleted(room.Id, messageId, sender)) return;

		// Only in a group is a post by this account shown as outgoing. Channel posts show as the
		// channel's.
		var outgoing = room.Kind == "group" && sender == self;
		var raw = notice.Text ?? "";
		var card = ActionCard.Decode(raw);
		var shown = card?.Item1 ?? ActionCard.ReplyText(raw) ?? raw;
		var (unforwarded, forwarded) = ForwardedMessagePayload.Decode(shown);
		string text;
		IReadOnlyList<QuoteItem>? quotes;
		// A forwarded message keeps its text as it is. Quotes are decoded only from text that was
		// not forwarded.
		if (forwarded is not null)
		{
			text = unforwarded;
			quotes = null;
		}
		else
		{
			(text, quotes) = QuotedMessagePayload.Decode(unforwarded);
		}
		store.InsertRoomText(room.ChatId, sender, outgoing, text, at, messageId, seq > 0 ? seq : null,
			quotes, forwarded, notice.EntitiesJson, card?.Item2);
		Landed(room, outgoing, at, replay);
	}

	/// <summary>Content has landed in a room: it moves up the list, counts unread unless on screen,
	/// and is announced unless replayed or muted.</summary>
	private void Landed(Room room, bool own, long at, bool replay)
	{
		store.RaiseLastMessageAt(room.ChatId, at);
		// Our own messages and pages of old history neither count unread nor announce.
		if (own || Paging(room.Id)) return;
		if (!IsOnScreen(room.Id)) store.IncrementUnread(room.ChatId);
		// A replay still counts unread when it is not on screen, but it does not fire Arrived.
		if (!replay && !room.Muted) Arrived?.Invoke(room.Id);
	}

	private void ApplyAttachment(string kind, Room room, GroupNotice notice, string sender, long at, bool replay)
	{
		var messageId = notice.MessageId!;
		if (notice.Body is not { ValueKind: JsonValueKind.Object } body) return;
		var seq = notice.Seq ?? 0;
		var outgoing = room.Kind == "group" && sender == self;
		var media = kind == "media" && body.TryGetProperty("media", out var mediaElement) ? MediaPayload.Parse(mediaElement) : null;
		// Only an encrypted event's media keeps its key and name.
		var sealedMedia = notice.E2E == true && media?.Key is not null;
		// Unencrypted media has its key and name removed, so a plain event cannot supply keys for
		// a file.
		if (!sealedMedia && media is not null) media = media with { Key = null, Name = null };
		JsonElement? file = kind == "file" && body.TryGetProperty("file", out var fileElement)
			&& fileElement.ValueKind == JsonValueKind.Object ? fileElement : null;
		var fileId = media?.FileId ?? (file is { } fileBody ? JsonText.Str(fileBody, "file_id") : null);
		if (string.IsNullOrEmpty(fileId)) return;

		// Attachments are matched by file id. A pending row created for our own upload is matched
		// here, and a row with no wire id is given its file id.
		var existing = store.RoomRowByWire(room.ChatId, fileId);
		if (existing is not null)
		{
			if (seq > 0)
				store.SetStored(existing.RowId, seq, at, existing.Wire is null && existing.FileId != fileId ? fileId : null);
			return;
		}
		if (store.IsRoomMessageDeleted(room.Id, messageId, sender)) return;

		if (media is not null)
		{
			store.InsertRoomMedia(room.ChatId, sender, outgoing, at, media, sealedMedia, seq > 0 ? seq : null);
		}
		else
		{
			var details = file!.Value;
			var size = details.TryGetProperty("size", out var sizeElement) && sizeElement.TryGetInt64(out var bytes) ? bytes : 0;
			var name = JsonText.Str(details, "filename");
			store.InsertRoomFile(room.ChatId, sender, outgoing, at, fileId, name is { Length: > 0 } ? name : "file", size,
				seq > 0 ? seq : null);
		}
		Landed(room, outgoing, at, replay);
		// A sealed attachment of type "file" is not announced as media. Pages of old history
		// announce nothing.
		if (media is not null && (!sealedMedia || media.Type != "file") && !Paging(room.Id))
			MediaArrived?.Invoke(fileId);
	}

	private void ApplyMessageEvent(string kind, Room room, GroupNotice notice, string sender, long at)
	{
		var eventId = notice.MessageId!;
		if (notice.Body is not { ValueKind: JsonValueKind.Object } body
			|| !body.TryGetProperty(kind, out var detail) || detail.ValueKind != JsonValueKind.Object) return;
		if (JsonText.Str(detail, "message_id") is not { Length: > 0 } target) return;

		switch (kind)
		{
			case "edit":
			{
				if (!detail.TryGetProperty("text", out var text) || text.ValueKind != JsonValueKind.String) return;
				// In a channel only an owner's or an admin's edit counts.
				if (room.IsChannel && JsonText.Str(detail, "role") is not ("owner" or "admin")) return;
				var entities = detail.TryGetProperty("entities", out var entitiesElement) && entitiesElement.ValueKind == JsonValueKind.Array
					&& entitiesElement.GetArrayLength() > 0 ? entitiesElement.GetRawText() : null;
				var media = detail.TryGetProperty("media", out var mediaElement) && mediaElement.ValueKind == JsonValueKind.Array
					? mediaElement.GetRawText() : null;
				store.AddEvent(new MessageEvent(eventId, room.Id, target, sender, kind, at, text.GetString(), null, false, null,
					entities, media));
				return;
			}
			case "vote":
			{
				// Only votes on polls whose choices travel as events are recorded here. Other
				// polls' counts are read from the server.
				if (!detail.TryGetProperty("open", out var open) || open.ValueKind != JsonValueKind.True) return;
				store.AddEvent(new MessageEvent(eventId, room.Id, target, sender, kind, at,
					detail.TryGetProperty("options", out var options) ? options.GetRawText() : "[]", null, false, null, null, null));
				return;
			}
			case "reaction":
			{
				if (JsonText.Str(detail, "emoji") is not { Length: > 0 } emoji) return;
				var removed = detail.TryGetProperty("remove", out var remove) && remove.ValueKind == JsonValueKind.True;
				// AddEvent returning false is taken to mean the event was already known, so a
				// repeat does not count unread again.
				if (!store.AddEvent(new MessageEvent(eventId, room.Id, target, sender, kind, at, null, emoji, removed, null, null, null)))
					return;
				// Someone else reacted to one of our messages while the room was not on screen.
				if ((store.RoomRowByWire(room.ChatId, target)?.Outgoing ?? false) && sender != self && !removed
					&& !Paging(room.Id) && !IsOnScreen(room.Id))
					store.IncrementUnread(room.ChatId);
				return;
			}
			case "hidden" or "shown":
			{
				store.AddEvent(new MessageEvent(eventId, room.Id, target, sender, kind, at, null, null, false, null, null, null));
				// A post shown again that this device never held is fetched.
				if (kind == "shown" && store.RoomRowByWire(room.ChatId, target) is null)
					_ = Op(new GroupOpPayload { Op = "post", RoomId = room.Id, MessageId = target });
				return;
			}
			case "delete":
			{
				var role = JsonText.Str(detail, "role") is { Length: > 0 } given ? given : null;
				var row = store.RoomRowByWire(room.ChatId, target);
				if (row is null)
				{
					// Kept so the message is dropped when it arrives.
					store.AddEvent(new MessageEvent(eventId, room.Id, target, sender, kind, at, role, null, false, null, null, null));
					return;
				}
				var author = row.Outgoing ? self : row.Sender;
				// The deletion is applied only when ChatStore.DeleteCounts accepts this sender and
				// role against the message's author.
				if (!ChatStore.DeleteCounts(sender, role, author)) return;
				// The unread count is lowered only when the removed message was one of the
				// messages still counted unread.
				if (room.Unread > 0 && !row.Outgoing && store.IsUnread(room.ChatId, row.RowId, room.Unread))
					store.DecrementUnread(room.ChatId);
				store.RemoveRoomMessage(row, room.Id, sender, role, eventId);
				return;
			}
		}
	}

	private Room ApplyMembership(string kind, Room room, GroupNotice notice, string sender, long at)
	{
		var messageId = notice.MessageId!;
		var body = GroupEventBody.Parse(notice.BodyJson);
		var cardPicture = false;
		if (body?.Card is { } sealedCard)
		{
			NoteEncrypted(room.Id);
			if (OpenCard(room.Id, sealedCard) is { } card)
			{
				body = body with { Name = card.Name, Desc = card.Desc, Card = null };
				ApplyCardPicture(room.Id, card, body.Avatar);
				// A card with a picture revision of zero has already set the picture itself, so
				// the server avatar must not overwrite it below.
				cardPicture = card.AvatarRev == 0;
			}
			else
			{
				// The card could not be opened, so no name is taken from the event, and the stored
				// description is kept rather than lost.
				body = body with { Name = null, Desc = room.Desc, Card = null };
			}
		}

		var seq = notice.Seq ?? 0;
		// An event behind the room's cursor is shown, but does not change the room again.
		var fresh = seq == 0 || seq > (room.CursorSeq ?? 0);
		// A rename to the current title is dropped from the body, so the line shown and the state
		// applied say nothing changed.
		if (kind == "meta_changed" && fresh && body?.Name == room.Title)
			body = body with { Name = null };
		var avatar = body?.Avatar;
		// A picture revision the room already saw from an event is dropped, so a replayed or
		// repeated meta change does not re-apply it.
		if (kind == "meta_changed" && fresh && (avatar?.Rev ?? 0) == Avatars.EventRev(room.Id))
			body = body with { Avatar = null };

		if (fresh)
		{
			// Settle runs after the state change, so a card that was just read or a new title can
			// lift the sealed state in the same step.
			room = Settle(ApplyState(kind, room, body, sender));
			if (kind == "meta_changed")
			{
				if (!cardPicture) Avatars.Apply(avatar, room.Id, null, null);
				Avatars.SawEvent(room.Id, avatar?.Rev ?? 0);
			}
		}

		// Counts change only on live events. Replays are already part of the member total the
		// server reports, so adding them again would count twice. For example, a count of 10 plus
		// an event naming 3 members gives 13. A removal never goes below 0.
		if (notice.Replay != true && room.Members is { } count && room.Kind == "group")
		{
			if (kind == "member_added") room = room with { Members = count + (body?.Members?.Count ?? 0) };
			if (kind == "member_removed") room = room with { Members = Math.Max(0, count - 1) };
		}
		store.SaveRoom(room);

		// A system line is written only once per message id. It is written for events with a seq,
		// and for group_deleted, which may come synthesised without one.
		if ((seq > 0 || kind == "group_deleted") && store.RoomRowByWire(room.ChatId, messageId) is null)
		{
			store.InsertSystem(room.ChatId, sender, at, messageId, kind, body?.ToJson() ?? notice.BodyJson, seq > 0 ? seq : null);
			store.RaiseLastMessageAt(room.ChatId, at);
		}
		return room;
	}

	private Room ApplyState(string kind, Room room, GroupEventBody? body, string sender)
	{
		// Only members named in the body that include this account change our own state. Events
		// about other people leave role and state as they are.
		var aboutSelf = body?.Members?.Contains(self) ?? false;
		switch (kind)
		{
			case "group_created":
			{
				var mine = sender == self || body?.Owner == self;
				var type = body?.Type;
				var name = body?.Name;
				var owner = body?.Owner;
				return room with
				{
					Kind = type is "group" or "channel" ? type : room.Kind,
					Title = name is { Length: > 0 } ? name : room.Title,
					Desc = body?.Desc,
					Owner = owner is { Length: > 0 } ? owner : room.Owner,
					Role = mine ? "owner" : room.Role,
					State = mine ? null : room.State,
				};
			}
			case "member_added":
				// Rejoining clears a left or deleted state. An existing role is kept instead of
				// being reset to member.
				return aboutSelf ? room with { State = null, Role = room.Role ?? "member" } : room;
			case "member_removed":
				return aboutSelf ? room with { State = "left", Role = null } : room;
			case "role_changed":
				return aboutSelf && body?.Role is { } role ? room with { Role = role } : room;
			case "owner_changed":
				return body?.Owner is { } newOwner
					? room with { Owner = newOwner, Role = newOwner == self ? "owner" : room.Role }
					: room;
			case "meta_changed":
			{
				var name = body?.Name;
				var access = body?.Access;
				var addBy = body?.AddBy;
				var forward = body?.Forward;
				return room with
				{
					Title = name is { Length: > 0 } ? name : room.Title,
					Desc = body?.Desc,
					Access = access is { Length: > 0 } ? access : room.Access,
					AddBy = addBy is { Length: > 0 } ? addBy : room.AddBy,
					Forward = forward is { Length: > 0 } ? forward : room.Forward,
				};
			}
			case "group_deleted":
				return room with { State = "deleted", Role = null };
			default:
				return room;
		}
	}

	/// <summary>Display one post: one message per attached file, announced once every file is stored.</summary>
	private void ApplyPost(Room room, GroupNotice notice, string sender, long at, bool replay)
	{
		if (notice.MessageId is not { Length: > 0 } messageId) return;
		if (notice.Body is not { ValueKind: JsonValueKind.Object } body
			|| !body.TryGetProperty("post", out var post) || post.ValueKind != JsonValueKind.Object) return;
		var seq = notice.Seq ?? 0;
		// Only a post not yet stored is checked against kept deletes. A post already stored goes
		// on to InsertPost.
		if (store.RoomRowByWire(room.ChatId, messageId) is null
			&& store.IsRoomMessageDeleted(room.Id, messageId, sender)) return;

		var outgoing = room.Kind == "group" && sender == self;
		var entities = post.TryGetProperty("entities", out var entitiesElement) && entitiesElement.ValueKind == JsonValueKind.Array
			&& entitiesElement.GetArrayLength() > 0 ? entitiesElement.GetRawText() : null;
		var poll = post.TryGetProperty("poll", out var pollElement) && pollElement.ValueKind == JsonValueKind.Object
			? pollElement.GetRawText() : null;
		var media = post.TryGetProperty("media", out var mediaElement) && mediaElement.ValueKind == JsonValueKind.Array
			? mediaElement.EnumerateArray().Select(MediaPayload.Parse).OfType<MediaPayload>().ToList() : new List<MediaPayload>();
		// A false result from InsertPost ends here, so the post is neither counted nor announced a
		// second time.
		if (!store.InsertPost(room.ChatId, sender, outgoing, at, messageId, seq > 0 ? seq : null,
			JsonText.Str(post, "text") ?? "", entities, poll, media)) return;

		Landed(room, outgoing, at, replay);
		if (media.Count > 0 && !Paging(room.Id)) PostArrived?.Invoke(room.Id, media.Select(m => m.FileId).ToList());
	}

	/// <summary>Upload each file in turn, then send the post. The pending post is stored first and
	/// removed again when any step fails; the reason is returned, or null on success.</summary>
	public async Task<string?> PublishPost(string room, string text, string? entitiesJson,
		IReadOnlyList<(string Path, MediaPayload Meta)> files, PollPayload? poll)
	{
		var target = store.FindRoom(room);
		var outgoing = target is not null && !target.IsChannel;
		// Anything over MaxPostFiles is dropped silently before the pending post is stored.
		var drafts = files.Take(MaxPostFiles).ToList();
		var rowId = store.InsertPendingPost(room,
			outgoing ? self : room, outgoing, text, entitiesJson, poll?.ToJson(),
			drafts);
		var blocks = new List<string>();
		for (var i = 0; i < drafts.Count; i++)
		{
			var (path, meta) = drafts[i];
			if (!File.Exists(path)) return Abandon(rowId, PostFileUnread);
			// Uploads run one after another, so each file's block keeps its place in the post's
			// media array.
			var block = await Task.Run(() => transport.UploadPostFile(room, path, meta.ToJson()));
			if (block is null) return Abandon(rowId, PostFileNotUploaded);
			blocks.Add(block);
			try
			{
				using var doc = JsonDocument.Parse(block);
				// A block without a file id is kept in the post but marks no file as stored.
				if (JsonText.Str(doc.RootElement, "file_id") is { Length: > 0 } fileId)
					store.SetPostFileStored(rowId, i, fileId);
			}
			catch (JsonException) { return Abandon(rowId, PostFileNotUploaded); }
		}
		// The blocks are joined as raw JSON text, so each must already be a JSON object. The parse
		// above checks that.
		var media = "[" + string.Join(",", blocks) + "]";
		var wire = await Task.Run(() => transport.SendPost(room, text, entitiesJson, media, poll?.ToJson()));
		if (wire is null) return Abandon(rowId, PostNotPublished);
		store.SetPostWire(rowId, wire);
		return null;
	}
	private string Abandon(string rowId, string reason)
	{
		store.RemovePendingPost(rowId);
		return reason;
	}

	// --- Channel counters ---

	/// <summary>How long a queued batch waits for further messages before it is sent.</summary>
	private static readonly TimeSpan ReactionsDebounce = TimeSpan.FromMilliseconds(300);
	private readonly Dictionary<string, HashSet<string>> reactionsWanted = new();
	/// <summary>When each message was last asked about, so a message rendered over and over is not
	/// asked about every time.</summary>
	private readonly Dictionary<string, DateTimeOffset> reactionsAskedAt = new();
	private bool reactionsFlushing;

	/// <summary>Queue a message for its reactions and vote counters. The first one starts the
	/// flush; every message arriving inside the debounce window rides the same request.
	/// A message whose counters are younger than <see cref="ReactionsFreshFor"/> is not asked again.</summary>
	public void WantReactions(string room, string messageId, bool force = false)
	{
		lock (gate)
		{
			var now = DateTimeOffset.UtcNow;
			// force is the refresh that follows a local cast: the cache's freshness must not stand
			// between it and the fresh read.
			if (!force && reactionsAskedAt.TryGetValue(messageId, out var askedAt)
				&& now - askedAt < ReactionsFreshFor) return;
			reactionsAskedAt[messageId] = now;
			if (!reactionsWanted.TryGetValue(room, out var ids)) reactionsWanted[room] = ids = new();
			ids.Add(messageId);
			// A flush is already scheduled and will pick up this id. Only the first caller starts
			// one.
			if (reactionsFlushing) return;
			reactionsFlushing = true;
		}
		// Off the calling thread: the caller may be the one reading the socket, and a flush awaits a reply.
		_ = Task.Run(async () =>
		{
			try
			{
				await Task.Delay(ReactionsDebounce);
				await SendReactionsAsks();
			}
			catch (Exception e)
			{
				Failed?.Invoke($"groups: reactions: {e.Message}");
			}
		});
	}

	private async Task SendReactionsAsks()
	{
		Dictionary<string, List<string>> wanted;
		lock (gate)
		{
			// The wanted set is copied and cleared under the lock, and the flushing flag is
			// cleared with it. An id queued during the sends below then starts a new flush instead
			// of being lost.
			wanted = reactionsWanted.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
			reactionsWanted.Clear();
			reactionsFlushing = false;
		}
		foreach (var (room, ids) in wanted)
		{
			var held = store.FindRoom(room);
			// Each request carries at most ReactionsBatch ids. For example, 120 ids go out as 50,
			// 50 and 20.
			foreach (var slice in ids.Chunk(ReactionsBatch))
			{
				// Polls whose counts the server keeps are asked for their votes too.
				var polls = slice.Where(id => PollPayload.Parse(store.Counters(room, id)?.Item5) is { Open: false }).ToList();
				// In an ordinary group, only slices that contain such polls are sent. Its
				// reactions are not asked for.
				if ((held?.IsChannel ?? false) || polls.Count > 0)
				{
					var answer = await Op(new GroupOpPayload { Op = "reactions", RoomId = room,
						MessageIds = slice, PollIds = polls.Count > 0 ? polls : null });
					if (answer.Ok != true)
					{
						// A failure is silence, not an empty cache: the next read must ask again.
						lock (gate) foreach (var id in slice) reactionsAskedAt.Remove(id);
						continue;
					}
					var byId = (answer.Reactions ?? Array.Empty<GroupReactionsWire>()).ToDictionary(r => r.MessageId);
					var changed = false;
					foreach (var id in slice)
					{
						// An id missing from the reply is stored with null counts.
						var wire = byId.GetValueOrDefault(id);
						if (held?.IsChannel ?? false) changed |= store.SetChannelReactions(room, id, wire?.Counts, wire?.Mine);
						if (polls.Contains(id)) changed |= store.SetChannelVotes(room, id, wire?.Votes, wire?.MyVotes);
					}
					if (changed) store.Touch();
				}
			}
		}
		// Bound the freshness record: without this a long session remembers every message id it ever asked about.
		lock (gate)
		{
			// Pruning only starts above 2000 entries, and then removes only entries older than the
			// freshness window.
			if (reactionsAskedAt.Count <= 2000) return;
			foreach (var id in reactionsAskedAt.Where(kv => DateTimeOffset.UtcNow - kv.Value > ReactionsFreshFor)
				.Select(kv => kv.Key).ToList())
				reactionsAskedAt.Remove(id);
		}
	}

	/// <summary>Send one reaction toggle, then update the stored counters at once and read them back from
	/// the server. At most three reactions of one's own are allowed on a message.</summary>
	public void ToggleChannelReaction(string room, string messageId, string emoji, Func<bool, string?> send)
	{
		// The tuple mirrors the store's counters field for field.
		(Dictionary<string, long> Counts, List<string> Mine, List<long> Votes, List<int> MyVotes, string? Poll) counted;
		var found = store.Counters(room, messageId);
		if (found is null) return;
		counted = found.Value;
		var removing = counted.Mine.Contains(emoji);
		// Three of one's own reactions is the limit. A fourth different emoji is refused before
		// anything is sent.
		if (!removing && counted.Mine.Count >= MessageEvent.MaxReactionsPerUser) return;
		// A null from send means nothing went out, so the stored counters are left untouched.
		if (send(removing) is null) return;
		if (removing)
		{
			counted.Mine.Remove(emoji);
			// A missing count is treated as 1, so removing it leaves zero and the emoji is removed
			// rather than going negative.
			var remaining = counted.Counts.GetValueOrDefault(emoji, 1) - 1;
			if (remaining > 0) counted.Counts[emoji] = remaining;
			else counted.Counts.Remove(emoji);
		}
		else
		{
			counted.Mine.Add(emoji);
			counted.Counts[emoji] = counted.Counts.GetValueOrDefault(emoji) + 1;
		}
		if (store.SetChannelReactions(room, messageId, counted.Counts, counted.Mine))
			store.Touch();
		// The local update is optimistic. The forced read that follows lets the server's numbers
		// replace it.
		WantReactions(room, messageId, force: true);
	}

	/// <summary>Send one vote. For a poll whose counts the server keeps, the stored counters are updated at
	/// once and read back; otherwise the whole choice is sent and recorded as a vote event.</summary>
	/// <param name="answer">The exact set of options to cast, or null to cast or withdraw <paramref name="option"/>.</param>
	public void Vote(string room, string messageId, int? option, bool remove, IReadOnlyList<int>? answer, Func<string, string?> send)
	{
		(Dictionary<string, long> Counts, List<string> Mine, List<long> Votes, List<int> MyVotes, string? Poll) counted;
		var found = store.Counters(room, messageId);
		if (found is null) return;
		counted = found.Value;
		var poll = PollPayload.Parse(counted.Poll);
		if (poll is null) return;
		if (!poll.Open)
		{
			if (answer is not null)
			{
				// A full answer is sent only once. Having any vote already stops it, and nothing
				// is sent.
				if (counted.MyVotes.Count > 0
					|| send(VoteJson(messageId, null, false, answer, open: false)) is null) return;
				// The stored counts may be shorter than the option list. Padding with zeros makes
				// every option index usable. For example, counts [2] with 3 options become [2, 0,
				// 0].
				var votes = Pad(counted.Votes, poll.Options.Count);
				// Options out of range or repeated are dropped before counting. For example, [2,
				// 2, 7] on a three-option poll counts only option 2.
				var mine = answer.Distinct().Where(o => o >= 0 && o < poll.Options.Count).OrderBy(o => o).ToList();
				foreach (var o in mine) votes[o]++;
				if (store.SetChannelVotes(room, messageId, votes, mine))
					store.Touch();
			}
			else if (option is { } pickedOption && pickedOption >= 0 && pickedOption < poll.Options.Count)
			{
				if (send(VoteJson(messageId, pickedOption, remove, null, open: false)) is null) return;
				var votes = Pad(counted.Votes, poll.Options.Count);
				var mine = counted.MyVotes;
				if (remove)
				{
					// A withdrawal of an option not chosen changes nothing locally. The forced
					// read is skipped too.
					if (!mine.Remove(pickedOption)) return;
					// Counts are never lowered below zero, even when the stored tally is behind.
					votes[pickedOption] = Math.Max(votes[pickedOption] - 1, 0);
				}
				else
				{
					if (mine.Contains(pickedOption)) return;
					// A single-choice poll or a quiz keeps one pick, so the old one is subtracted
					// before the new one is added.
					if (!poll.Multiple || poll.Quiz is not null)
					{
						// A single cast or a quiz answer: the new pick replaces the old.
						foreach (var previous in mine) votes[previous] = Math.Max(votes[previous] - 1, 0);
						mine.Clear();
					}
					mine.Add(pickedOption);
					votes[pickedOption]++;
				}
				if (store.SetChannelVotes(room, messageId, votes, mine))
					store.Touch();
			}
			WantReactions(room, messageId, force: true);
			return;
		}
		// For a poll whose choices travel as events, the whole new choice is built from our
		// current picks and sent.
		var mineNow = store.Messages(room).FirstOrDefault(m => m.Id == messageId)?.MyVotes.ToList() ?? new();
		var chosen = answer?.ToList();
		if (chosen is null)
		{
			if (option is not { } picked)
			{
				chosen = mineNow;
			}
			else if (!poll.Multiple)
			{
				chosen = remove ? new() : new List<int> { picked };
			}
			else
			{
				// In a multiple-choice poll, the pick is added to or removed from the current set,
				// which stays sorted and unique. For example, {1, 3} plus 2 gives {1, 2, 3}.
				chosen = remove ? mineNow.Where(x => x != picked).ToList()
					: mineNow.Append(picked).Distinct().OrderBy(x => x).ToList();
			}
		}
		if (send(VoteJson(messageId, null, false, chosen, open: true)) is not { } sentId) return;
		store.AddEvent(new MessageEvent(sentId, room, messageId, self, "vote", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
			JsonSerializer.Serialize(chosen), null, false, null, null, null));
	}

	private static List<long> Pad(List<long> votes, int options)
	{
		var padded = votes.ToList();
		while (padded.Count < options) padded.Add(0);
		return padded;
	}

	/// <summary>The body of a vote: either one option, or the exact set of options.</summary>
	private static string VoteJson(string messageId, int? option, bool remove, IReadOnlyList<int>? options, bool open)
	{
		var fields = new Dictionary<string, object?> { ["message_id"] = messageId };
		if (option is { } picked) fields["option"] = picked;
		if (options is not null) fields["options"] = options;
		if (remove) fields["remove"] = true;
		if (open) fields["open"] = true;
		return JsonSerializer.Serialize(fields);
	}

	/// <summary>Read the server's list of our groups, then their facts, then everything after our cursors.
	/// The caller reloads the conversations once this returns.</summary>
	public async Task SyncAfterConnect()
	{
		lock (gate)
		{
			// Only one sync runs at a time. A second call while one is in progress returns at
			// once.
			if (!transport.GroupsAvailable || syncing) return;
			syncing = true;
		}
		try
		{
			var reply = await Op(new GroupOpPayload { Op = "list" });
			if (reply.Ok != true) { Failed?.Invoke($"groups: list failed: {reply.Error}"); return; }
			var listed = reply.Groups ?? Array.Empty<GroupInfo>();
			foreach (var info in listed)
				store.SaveRoom(Merge(info, store.FindOrCreateRoom(info.RoomId, info.Type is "group" or "channel" ? info.Type : null), false));
			store.Touch();
			// Facts are read for every listed room before catching up, so the rooms have their
			// kind and role when their events arrive.
			await RefreshInfo(listed.Select(r => r.RoomId).ToList());

			await CatchUp();
		}
		finally
		{
			lock (gate) syncing = false;
		}
	}

	/// <summary>Fold the server's facts about a room into the local record. Anything the server did not
	/// report keeps the local value, unless <paramref name="full"/> says the reply is the whole truth.</summary>
	public Room Merge(GroupInfo info, Room room, bool full = false)
	{
		// The kind is taken only for the two known values. Anything else keeps the local kind.
		if (info.Type is "group" or "channel") room = room with { Kind = info.Type! };
		// A role from the server means this account is a member, so a left, deleted or sealed
		// state is cleared. Settle may mark it sealed again.
		if (!string.IsNullOrEmpty(info.Role)) room = room with { Role = info.Role!, State = null };
		if (!string.IsNullOrEmpty(info.Name)) room = room with { Title = info.Name! };
		if (info.Desc is not null) room = room with { Desc = info.Desc };
		else if (full) room = room with { Desc = null };
		if (info.Members is not null) room = room with { Members = info.Members };
		else if (full) room = room with { Members = 0 };
		if (!string.IsNullOrEmpty(info.Owner)) room = room with { Owner = info.Owner };
		if (info.Notify is { } notify) room = room with { Notify = notify, Muted = !notify };
		else if (full) room = room with { Notify = false, Muted = true };
		if (!string.IsNullOrEmpty(info.Access)) room = room with { Access = info.Access! };
		if (!string.IsNullOrEmpty(info.AddBy)) room = room with { AddBy = info.AddBy! };
		if (!string.IsNullOrEmpty(info.Forward)) room = room with { Forward = info.Forward! };
		if (info.E2E == true) NoteEncrypted(info.RoomId);
		// An encrypted room's real name and description are in its sealed card.
		var opened = info.Card is not null ? OpenCard(info.RoomId, info.Card) : null;
		Avatars.Apply(info.Avatar, info.RoomId, null, null);
		if (opened is { } got)
		{
			room = room with
			{
				Title = got.Name,
				Desc = got.Desc.Length > 0 ? got.Desc : null,
			};
			ApplyCardPicture(info.RoomId, got, info.Avatar);
		}
		// An encrypted room reported without its card is asked about again.
		else if (info.E2E == true && info.Card is null) WantInfo(info.RoomId);
		return Settle(room);
	}

	/// <summary>Ask the server for the facts of the named rooms and store them.</summary>
	public async Task RefreshInfo(IReadOnlyList<string> rooms)
	{
		// The server takes at most this many rooms per request.
		foreach (var chunk in rooms.Chunk(InfoBatch))
		{
			var reply = await Op(new GroupOpPayload { Op = "info", Rooms = chunk });
			// The first failed batch stops the refresh, and later batches are not asked.
			if (reply.Ok != true) { Failed?.Invoke($"groups: info failed: {reply.Error}"); return; }
			foreach (var info in reply.Groups ?? Array.Empty<GroupInfo>())
			{
				// Only rooms already held are updated. Facts about unknown rooms are not turned
				// into new rooms.
				if (store.FindRoom(info.RoomId) is { } held)
					store.SaveRoom(Merge(info, held, true));
			}
			store.Touch();
		}
	}

	private void WantInfo(string room)
	{
		// No single-room asks run during a sync, which reads every room's facts itself. A room
		// already being asked about is not asked again.
		lock (gate) if (syncing || !infoWanted.Add(room)) return;
		_ = Task.Run(async () =>
		{
			await RefreshInfo(new[] { room });
			lock (gate) infoWanted.Remove(room);
			// A room without history yet gets its first page.
			if (store.FindRoom(room)?.CursorStream is null)
				await LoadOlderHistory(room);
		});
	}

	/// <summary>The persisted cursors of every room we are signed in to: the watermark and the stream position.</summary>
	private Dictionary<string, GroupCursor> Cursors()
	{
		return store.Rooms()
			.Where(r => r.State is null)
			.ToDictionary(r => r.Id, r => r.CursorSeq is { } seq && seq > 0 && r.CursorStream is { } stream
				? new GroupCursor(seq, stream, null) : new GroupCursor(0, 0, null));
	}

	/// <summary>Ask for everything after our cursors while the server says there is more, a bounded
	/// number of rounds, and page back the history of rooms named as behind.</summary>
	private async Task CatchUp()
	{
		for (var round = 0; round < CatchUpRounds; round++)
		{
			var reply = await Op(new GroupOpPayload { Op = "sync", Cursors = Cursors() });
			if (reply.Ok != true) { Failed?.Invoke($"groups: sync failed: {reply.Error}"); return; }

			foreach (var (room, position) in reply.Streams ?? new Dictionary<string, long>())
			{
				var held = store.FindRoom(room);
				if (held is null) continue;
				// A stream position that moved under a held one: the room's history is read again from the start.
				var moved = held.CursorStream is { } seen && seen != position;
				var kept = moved ? held with { CursorSeq = null, HistoryBefore = null, HistoryDone = null } : held;
				store.SaveRoom(kept with { CursorStream = position });
			}
			ApplyGone(reply.Gone ?? Array.Empty<string>(), reply.Deleted ?? Array.Empty<string>());

			// One room at a time, each page awaited before the next.
			foreach (var room in reply.Behind ?? Array.Empty<string>())
			{
				var held = store.FindRoom(room);
				if (held is null) continue;
				// A room named as behind pages again from its newest history.
				store.SaveRoom(held with { HistoryBefore = null, HistoryDone = null });
				await LoadOlderHistory(room);
			}
			store.Touch();
			// At most CatchUpRounds rounds run, so a server that keeps saying more cannot loop
			// forever.
			if (reply.More != true) return;
		}
	}

	/// <summary>Rooms the server no longer serves this account: a deleted one is marked so through an
	/// ordinary group_deleted event, any other is marked left.</summary>
	public void ApplyGone(IReadOnlyList<string> gone, IReadOnlyList<string> deleted)
	{
		foreach (var room in gone)
		{
			var held = store.FindRoom(room);
			if (held is null) continue;
			if (deleted.Contains(room))
			{
				if (held.State != "deleted")
				{
					var body = new Dictionary<string, object?>
					{
						["type"] = "event", ["room"] = room, ["sender"] = room,
						["message_id"] = $"ge:{room}:group_deleted",
						["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
						["kind"] = "group_deleted", ["body"] = new Dictionary<string, object?>(),
					};
					// Going through Handle makes the synthetic event take the same path as a real
					// one, including the owner's copy being removed.
					Handle(JsonSerializer.Serialize(body));
				}
			}
			else if (held.State is null)
			{
				store.SaveRoom(held with { State = "left", Role = null });
			}
		}
	}

	/// <summary>Load one page of history above a room's cursor and persist the server's cursor.
	/// Returns whether the server said there was more.</summary>
	public async Task<bool> LoadOlderHistory(string roomId)
	{
		var held = store.FindRoom(roomId);
		// A room whose history is complete, or that is already paging, is not asked again.
		if (held is null || held.HistoryDone == true || Paging(roomId)) return false;
		var reply = await Request(
			new GroupOpPayload { Op = "history", RoomId = roomId, Limit = HistoryPage,
				Before = GroupCursor.Parse(held.HistoryBefore) },
			roomId);
		if (reply.Ok != true) { Failed?.Invoke($"groups: history of {roomId} failed: {reply.Error}"); return false; }
		// Sync may have re-created the row mid-flight: write onto the current record, not a stale copy.
		var current = store.FindRoom(roomId);
		if (current is null) return false;
		store.SaveRoom(current with
		{
			CursorStream = reply.Streams is { } streams && streams.TryGetValue(roomId, out var position)
				? position : current.CursorStream,
			HistoryBefore = reply.Before?.ToJson() ?? current.HistoryBefore,
			HistoryDone = reply.More != true,
		});
		store.Touch();
		return reply.More == true;
	}

	/// <summary>Set whether a group notifies; the server syncs the setting to our other devices.</summary>
	public async Task<bool> SetNotify(string roomId, bool on)
	{
		if ((await Op(new GroupOpPayload { Op = "notify", RoomId = roomId, On = on })).Ok != true
			|| store.FindRoom(roomId) is not { } room) return false;
		store.SaveRoom(room with { Notify = on, Muted = !on });
		store.Touch();
		return true;
	}

	/// <summary>Whether the room holds encrypted content; the transport is asked once per room.</summary>
	public bool IsEncrypted(string room)
	{
		lock (gate)
		{
			if (encryptedRooms.Contains(room)) return true;
			if (openRooms.Contains(room)) return false;
		}
		// The transport is asked outside the lock. Two callers may both ask, but both store the
		// same answer.
		return IsEncryptedUncached(room);
	}

	private bool IsEncryptedUncached(string room)
	{
		// Asked off the lock, remembered under it.
		var encrypted = transport.GroupIsEncrypted(room);
		// The answer is remembered, so later calls are answered from the sets.
		lock (gate) (encrypted ? encryptedRooms : openRooms).Add(room);
		return encrypted;
	}

	private void NoteEncrypted(string room)
	{
		lock (gate)
		{
			encryptedRooms.Add(room);
			// Encrypted wins for good. A room once seen encrypted is never moved back to open.
			openRooms.Remove(room);
		}
	}

	/// <summary>Open a room's sealed card through the transport and remember it for the room's pictures.</summary>
	private GroupCard? OpenCard(string room, string sealedCard)
	{
		if (ParseCard(transport.OpenGroupCard(room, sealedCard)) is not { } got) return null;
		lock (gate)
		{
			cardRead.Add(room);
			// The latest card is kept, because pictures are opened with the card that was opened
			// last.
			sealedCards[room] = sealedCard;
		}
		return got;
	}

	/// <summary>Open a sealed picture with the room's last opened card, or null when there is none.</summary>
	private byte[]? OpenPicture(string room, byte[] sealedImage)
	{
		string? card;
		lock (gate) card = sealedCards.GetValueOrDefault(room);
		var opened = card is not null
			? transport.OpenGroupPicture(room, card, Convert.ToBase64String(sealedImage)) : null;
		if (opened is null) return null;
		try
		{
			return Convert.FromBase64String(opened);
		}
		catch (FormatException) { return null; }
	}

	/// <summary>A card without a picture revision of its own sets the room's emoji or colour picture,
	/// or clears it unless the server's picture is a sealed one.</summary>
	private void ApplyCardPicture(string room, GroupCard card, GroupAvatarWire? server)
	{
		// A card with its own picture revision leaves the picture to the sealed-picture path.
		if (card.AvatarRev != 0) return;
		var rev = server?.Rev ?? Avatars.Rev(room);
		if (card.Emoji is { Length: > 0 } emoji)
		{
			Avatars.Apply(new GroupAvatarWire(rev, "emoji", card.Color, emoji), room, null, null);
			return;
		}
		if (card.Color is { Length: > 0 } color)
		{
			Avatars.Apply(new GroupAvatarWire(rev, "color", color, null), room, null, null);
			return;
		}
		if (server?.Kind != "sealed")
			Avatars.Apply(new GroupAvatarWire(rev, null, null, null), room, null, null);
	}

	/// <summary>An encrypted room whose title this client has not read is marked sealed, and unmarked once it has.</summary>
	private Room Settle(Room room)
	{
		// Direct chats and open rooms are never marked sealed.
		if (room.Kind == "direct" || !IsEncrypted(room.Id)) return room;
		bool titled;
		lock (gate) titled = cardRead.Contains(room.Id);
		// A real title counts as read even without a card. A title equal to the room id does not.
		titled |= !string.IsNullOrEmpty(room.Title) && room.Title != room.Id;
		if (room.State is null && !titled) return room with { State = "sealed" };
		if (room.State == "sealed" && titled) return room with { State = null };
		return room;
	}

	private sealed record GroupCard(string Name, string Desc, string? Color, string? Emoji, long AvatarRev);

	private static GroupCard? ParseCard(string? json)
	{
		if (json is null) return null;
		try
		{
			using var document = JsonDocument.Parse(json);
			var r = document.RootElement;
			return new GroupCard(JsonText.Str(r, "name") ?? "", JsonText.Str(r, "desc") ?? "",
				JsonText.Str(r, "color"), JsonText.Str(r, "emoji"),
				r.TryGetProperty("avatar_rev", out var rev) && rev.TryGetInt64(out var n) ? n : 0);
		}
		catch (JsonException) { return null; }
	}

	/// <summary>Whether encrypted groups are usable on this connection.</summary>
	public bool EncryptedGroupsAvailable => transport.EncryptedGroupsAvailable;

	/// <summary>One op whose only answer is success or the server's error message.</summary>
	private async Task<string?> Run(GroupOpPayload payload)
	{
		var reply = await Op(payload);
		// An error without a message becomes an empty string, so a failure is never returned as
		// null.
		return reply.Ok == true ? null : reply.Error ?? "";
	}

	/// <summary>Store a room the server has just named for us, then read its facts and its first page of history.</summary>
	private async Task<Room> Adopt(GroupInfo info)
	{
		var room = store.FindOrCreateRoom(info.RoomId, info.Type);
		// A room just named by the server is always active, even if a left or deleted copy was
		// held.
		room = Merge(info, room, false) with { State = null };
		store.SaveRoom(Settle(room));
		// Make the room visible now; the content arrives later.
		store.RaiseLastMessageAt(room.ChatId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
		store.Touch();
		await RefreshInfo(new[] { info.RoomId });
		if (store.FindRoom(info.RoomId)?.CursorStream is null)
			await LoadOlderHistory(info.RoomId);
		return store.FindRoom(info.RoomId)!;
	}

	/// <summary>Create a group or channel. An encrypted group is created through the encrypted route;
	/// a channel asked to be open is created closed and then opened.</summary>
	public async Task<(Room? Room, string? Error)> CreateGroup(string name, string desc, IReadOnlyList<string> members, string kind,
		bool open = false, bool encrypted = false)
	{
		string? refusal;
		if (encrypted && kind == "group")
		{
			// The encrypted route returns the room id through the usual answer, so it is adopted
			// like any other room.
			var answer = await SdkOp(new GroupOpPayload { Op = "create" }, t
				=> t.CreateEncryptedGroup(name, desc,
					JsonSerializer.Serialize(members)));
			if (answer.Ok != true || answer.RoomId is not { } roomId)
				return (null, answer.Error ?? "");
			NoteEncrypted(roomId);
			return (await Adopt(new GroupInfo(roomId, "group", "owner", name, desc.Length > 0 ? desc : null,
				null, null, null, null, null, null, null, true, null)), null);
		}
		else
		{
			var answer = await Op(new GroupOpPayload { Op = "create", Type = kind, Name = name,
				Desc = desc.Length > 0 ? desc : null,
				Members = members.Count > 0 ? members : null });
			if (answer.Ok != true || answer.RoomId is not { } roomId)
				return (null, answer.Error ?? "");
			if (kind == "channel" && open)
			{
				// A failure to open the channel does not fail the creation. The channel is kept
				// closed and the reason is reported.
				refusal = await Run(new GroupOpPayload { Op = "meta", RoomId = roomId, Access = "public" });
				if (refusal is not null) Failed?.Invoke($"groups: the channel {roomId} stays closed: {refusal}");
			}
			return (await Adopt(new GroupInfo(roomId, kind, "owner", name, null,
				null, null, null, null, null, null, null, null, null)), null);
		}
	}

	/// <summary>Add members; returns the accounts the server applied.</summary>
	public async Task<(IReadOnlyList<string> Applied, string? Error)> AddMembers(string room, IReadOnlyList<string> members)
	{
		var reply = await Op(new GroupOpPayload { Op = "add", RoomId = room, Members = members });
		return reply.Ok == true
			? (reply.Members ?? Array.Empty<string>(), null)
			: (Array.Empty<string>(), reply.Error ?? "");
	}

	/// <summary>Remove one member.</summary>
	public Task<string?> RemoveMember(string room, string user)
		=> Run(new GroupOpPayload { Op = "remove", RoomId = room, Members = new[] { user } });

	/// <summary>"owner" | "operator" | "member".</summary>
	public Task<string?> SetRole(string room, string user, string role)
		=> Run(new GroupOpPayload { Op = "role", RoomId = room, Members = new[] { user }, Role = role });

	/// <summary>Rename a room. An encrypted room's name and description go into its sealed card;
	/// otherwise an empty description clears it.</summary>
	public async Task<string?> Rename(string room, string? name, string desc)
	{
		if (IsEncrypted(room))
		{
			var edit = await SdkOp(new GroupOpPayload { Op = "meta", RoomId = room },
				t => t.SetGroupCard(room, JsonSerializer.Serialize(new { name, desc })));
			return edit.Ok == true ? null : edit.Error ?? "";
		}
		return await Run(new GroupOpPayload { Op = "meta", RoomId = room, Name = name,
			Desc = desc.Length > 0 ? desc : null,
			ClearDesc = desc.Length == 0 ? true : null });
	}

	/// <summary>Change a room's picture: the image bytes, a flat colour (with an emoji), or neither to clear
	/// it back to the default. Returns the error message, or null on success.</summary>
	public async Task<string?> SetAvatar(string room, byte[]? image, string? color, string? emoji)
	{
		if (IsEncrypted(room))
		{
			var request = new GroupOpPayload { Op = "avatar", RoomId = room };
			var answer = image is not null
				? await SdkOp(request, t => t.SetGroupPicture(room, Convert.ToBase64String(image)))
				: await SdkOp(request, t => t.SetGroupPictureStyle(room, color ?? "", emoji ?? ""));
			if (answer.Ok != true) return answer.Error ?? "";
			// An encrypted picture change is read back from the server's facts, not applied
			// locally.
			await RefreshInfo(new[] { room });
			return null;
		}
		var payload = image is not null
			? new GroupOpPayload { Op = "avatar", RoomId = room, AvatarData = image }
			: color is not null
				? new GroupOpPayload { Op = "avatar", RoomId = room, Avatar = new GroupAvatarWire(0, emoji is null ? "color" : "emoji", color, emoji) }
				: new GroupOpPayload { Op = "avatar", RoomId = room, ClearAvatar = true };
		var reply = await Op(payload);
		if (reply.Ok != true) return reply.Error ?? "";
		Avatars.Apply(reply.Avatar, room, null, image);
		return null;
	}

	/// <summary>Rooms this account shares with someone.</summary>
	public async Task<IReadOnlyList<string>> CommonGroups(string user)
	{
		var reply = await Op(new GroupOpPayload { Op = "common", Members = new[] { user } });
		return reply.Ok != true ? Array.Empty<string>() : reply.Rooms ?? Array.Empty<string>();
	}

	/// <summary>Who may add members: "members" or "owner".</summary>
	public Task<string?> SetAddBy(string room, string addBy)
		=> Run(new GroupOpPayload { Op = "meta", RoomId = room, AddBy = addBy });

	/// <summary>The invite link for a room, creating one if needed; <paramref name="replace"/> revokes the
	/// old one. An encrypted room's link carries the key the transport holds for it.</summary>
	public async Task<(GroupLink? Link, string? Error)> InviteLink(string room, bool replace = false)
	{
		if (IsEncrypted(room))
		{
			var reply = replace
				? await SdkOp(new GroupOpPayload { Op = "invite", RoomId = room }, t => t.RevokeEncryptedGroupLink(room))
				: await Op(new GroupOpPayload { Op = "invite", RoomId = room });
			if (reply.Ok != true) return (null, reply.Error ?? "");
			// An encrypted invitation is useless without the key, so a missing key is reported as
			// no invitation.
			if (string.IsNullOrEmpty(reply.Invite) || transport.GroupLinkKey(room) is not { Length: > 0 } key)
				return (null, "no invitation yet");
			return (new GroupLink(room, reply.Invite, key), null);
		}
		var answer = await Op(new GroupOpPayload { Op = "invite", RoomId = room,
			Revoke = replace ? true : null });
		if (answer.Ok != true || string.IsNullOrEmpty(answer.Invite))
			return (null, answer.Error ?? "");
		return (new GroupLink(room, answer.Invite, null), null);
	}

	/// <summary>The room the link names, when this account already belongs to it.</summary>
	public Room? JoinedRoom(GroupLink link)
	{
		// Only an active membership with a role counts as already joined. A left or deleted copy
		// does not.
		if (store.FindRoom(link.Room) is not { State: null, Role: not null } held)
			return null;
		return held;
	}

	/// <summary>The facts behind an invitation, without joining. An encrypted room's name and description
	/// are read from its card with the link's key; a link without a usable key is refused.</summary>
	public async Task<(GroupInfo? Info, string? Error)> Peek(GroupLink link)
	{
		var reply = await Op(new GroupOpPayload { Op = "peek", RoomId = link.Room, Invite = link.Invite });
		if (reply.Ok != true || reply.Groups is not { Count: >= 1 } || reply.Groups[0] is not { } info)
			return (null, reply.Error ?? "");
		Avatars.Apply(info.Avatar, info.RoomId, link.Invite, null);
		if (info.E2E != true) return (info, null);
		// An encrypted room's facts are shown only when the link's key opens its card. Otherwise
		// NoLinkKey is returned.
		if (link.Key is { } key && info.Card is { } raw
			&& ParseCard(transport.OpenGroupCardWithLink(link.Room, raw, key)) is { } card)
			return (info with { Name = card.Name, Desc = card.Desc.Length > 0 ? card.Desc : null, Card = null }, null);
		return (null, NoLinkKey);
	}

	/// <summary>Use an invitation. A link with a key joins through the encrypted route.</summary>
	public async Task<(Room? Room, string? Error)> Join(GroupLink link)
	{
		var request = new GroupOpPayload { Op = "join", RoomId = link.Room, Invite = link.Invite };
		var reply = link.Key is { } key
			? await SdkOp(request, t => t.JoinEncryptedGroup(link.Room, link.Invite ?? "", key))
			: await Op(request);
		if (reply.Ok != true || reply.Groups is not { Count: >= 1 } joined || joined[0] is not { } info)
			return (null, reply.Error ?? "");
		if (link.Key is not null) NoteEncrypted(link.Room);
		// A join reply without a role is treated as an ordinary member.
		if (string.IsNullOrEmpty(info.Role)) info = info with { Role = "member" };
		return (await Adopt(info), null);
	}

	/// <summary>Leave a room. The stored conversation stays, marked left, until the user deletes it.</summary>
	public async Task<string?> Leave(string room)
	{
		if (await Run(new GroupOpPayload { Op = "leave", RoomId = room }) is { } error)
			return error;
		if (store.FindRoom(room) is { } kept)
			store.SaveRoom(kept with { State = "left", Role = null });
		store.Touch();
		return null;
	}

	/// <summary>Delete a room for everyone, then here.</summary>
	public async Task<string?> DeleteGroup(string room)
	{
		if (await Run(new GroupOpPayload { Op = "delete", RoomId = room }) is { } error)
			return error;
		DeleteRoomHere(room);
		RoomDeleted?.Invoke(room);
		return null;
	}

	/// <summary>One page of a group's members: after is the cursor of the page before, null for the first.
	/// The page's cursor is null when there are no more.</summary>
	public async Task<(GroupMembersPage? Page, string? Error)> Members(string room, long? after)
	{
		var reply = await Op(new GroupOpPayload { Op = "members", RoomId = room, After = after, Limit = MembersPage });
		return reply.Ok != true ? (null, reply.Error ?? "")
			: (new GroupMembersPage(reply.MemberList ?? Array.Empty<GroupMember>(), reply.More == true ? reply.After : null), null);
	}
}
