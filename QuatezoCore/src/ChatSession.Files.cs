namespace Quatezo.Core;

/// <summary>
/// Files and media: sending them, the rows of those that arrive (a file offer, or a message event
/// of kind "media" carrying the media JSON), their downloads, the played receipt of voice and video
/// messages, and the storage the downloaded files take.
/// </summary>
public sealed partial class ChatSession
{
	const string KindMedia = "media";

	/// <summary>Whether videos may download over a metered connection (the storage setting).</summary>
	public bool VideosOnMetered { get; set; }

	void WireFiles()
	{
		Client.FileAvailable += (fileId, name, size, sender, recipient) =>
			Arrived(sender == Account ? recipient : sender, sender, fileId, name, size, null, ChatStore.Now());
		Client.Progress += (fileId, direction, done, total) =>
		{
			if (direction != "upload" || total <= 0 || done < total) return;
			Chats.SetFileState(fileId, ChatStore.FileUploaded);
			Chats.MarkSent(fileId);
		};
		Client.FileReceived += (fileId, _, path) => Chats.SetFileState(fileId, ChatStore.FileDownloaded, path);
		Client.FileCancelled += (fileId, reason) =>
		{
			Chats.SetFileState(fileId, ChatStore.FileCancelled);
			Chats.MarkFailed(fileId, reason);
		};
	}

	/// <summary>A message event of kind "media": the media message it carries arrived.</summary>
	void MediaEvent(MessageEvent e)
	{
		if (e is not { Kind: KindMedia, MediaJson: { } raw }) return;
		using var doc = System.Text.Json.JsonDocument.Parse(raw);
		if (MediaPayload.Parse(doc.RootElement) is { } media)
			Arrived(e.Peer, e.Sender, media.FileId, media.Name, media.Size, media with { Caption = e.Text }, e.Timestamp);
	}

	/// <summary>A file or media message arrived: stored (unread unless its chat is open) and receipted like a text.</summary>
	void Arrived(string peer, string sender, string fileId, string? name, long? size, MediaPayload? media, long at)
	{
		var open = peer == openPeer;
		if (!Chats.AddFile(peer, sender, fileId, name, size, media, at, unread: !open) || sender == Account) return;
		Client.SendReceipt(peer, fileId, open && Chats.ShowRead ? "read" : "delivered");
	}

	/// <summary>Sends a file; its message is pending until the upload completes.</summary>
	public ChatMessage SendFile(string peer, string path)
	{
		var fileId = Guid.NewGuid().ToString();
		Chats.AddFile(peer, Account, fileId, Path.GetFileName(path), new FileInfo(path).Length, null, ChatStore.Now(), path);
		Client.SendFile(peer, path, fileId);
		return Chats.Messages(peer).Last(m => m.Id == fileId);
	}

	/// <summary>Sends a photo, video, voice message and the like, described by <paramref name="meta"/>
	/// (an empty file id gets a fresh one); pending until the upload completes.</summary>
	public ChatMessage SendMedia(string peer, string path, MediaPayload meta)
	{
		if (meta.FileId.Length == 0) meta = meta with { FileId = Guid.NewGuid().ToString() };
		meta = meta with { Size = meta.Size ?? new FileInfo(path).Length };
		Chats.AddFile(peer, Account, meta.FileId, Path.GetFileName(path), meta.Size, meta, ChatStore.Now(), path);
		if (Client.SendMedia(peer, path, meta.ToJson()) != 0) Chats.MarkFailed(meta.FileId, "refused");
		return Chats.Messages(peer).Last(m => m.Id == meta.FileId);
	}

	/// <summary>Forwards a file or media message; the server keeps its bytes under a new file id.</summary>
	void ForwardFile(string to, ChatMessage m)
	{
		var meta = new MediaPayload(m.FileId!, m.MediaType ?? MediaPayload.File, null, m.FileSize, m.Width, m.Height, m.DurationMs,
			Caption: m.Body, EntitiesJson: m.EntitiesJson, Spoiler: m.Spoiler, Name: m.FileName);
		if (Client.ForwardMedia(to, meta.ToJson()) is not { } answer) return;
		using var doc = System.Text.Json.JsonDocument.Parse(answer);
		foreach (var id in doc.RootElement.GetProperty("file_ids").EnumerateArray().Select(e => e.GetString()!))
			Chats.AddFile(to, Account, id, m.FileName, m.FileSize, m.MediaType is null ? null : meta with { FileId = id },
				ChatStore.Now(), m.FilePath);
	}

	/// <summary>Fetches a received file into the download folder; false when the client refused.</summary>
	public bool Download(string? fileId)
	{
		if (fileId is null || Chats.FileOwner(fileId) is not { } owner) return false;
		Chats.SetFileState(fileId, ChatStore.FileDownloading);
		var started = owner.Kind is RoomKind.Channel or RoomKind.Group ? Client.DownloadChannelMedia(owner.Peer, fileId)
			: owner.MediaType is { } type ? Client.DownloadMedia(fileId, type)
			: Client.DownloadFile(fileId);
		if (!started) Chats.SetFileState(fileId, owner.State);
		return started;
	}

	/// <summary>This account played a voice or video message: it is heard here, and the sender gets
	/// the played receipt while read receipts are on.</summary>
	public void MediaPlayed(string peer, ChatMessage m)
	{
		if (m.Outgoing || !m.Unheard) return;
		if (Chats.ShowRead) Client.SendReceipt(peer, m.Id, "played");
		Chats.AddEvent(new MessageEvent(Guid.NewGuid().ToString(), peer, m.Id, Account, MessageEvent.KindHeard, ChatStore.Now()));
	}

	// ── Storage ─────────────────────────────────────────────────────────────

	/// <summary>The bytes the downloaded media take by media type, and those of the downloaded files.</summary>
	public (Dictionary<string, long> Bytes, long Files) Usage()
	{
		var bytes = new Dictionary<string, long>();
		long files = 0;
		foreach (var f in Chats.Downloaded())
		{
			if (!File.Exists(f.Path)) continue;
			var size = new FileInfo(f.Path).Length;
			if (f.MediaType is { } type) bytes[type] = bytes.GetValueOrDefault(type) + size;
			else files += size;
		}
		return (bytes, files);
	}

	/// <summary>Deletes the downloaded media of one type, or of every type when null.</summary>
	public void ClearMedia(string? type) => Remove(f => f.MediaType is { } t && (type is null || t == type));

	/// <summary>Deletes the downloaded files (not media).</summary>
	public void ClearFiles() => Remove(f => f.MediaType is null);

	/// <summary>Deletes what was downloaded for messages older than <paramref name="days"/> days.</summary>
	public void RemoveExpiredMedia(int days)
	{
		var before = ChatStore.Now() - days * 86_400_000L;
		Remove(f => f.At < before);
	}

	/// <summary>Deletes the chosen downloaded files; their messages can be downloaded again.</summary>
	void Remove(Func<(string FileId, string? MediaType, string Path, long At), bool> which)
	{
		foreach (var f in Chats.Downloaded().Where(which))
		{
			try { File.Delete(f.Path); }
			catch (IOException) { continue; }
			Chats.ForgetFile(f.FileId);
		}
	}
}
