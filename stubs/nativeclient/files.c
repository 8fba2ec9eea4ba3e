/* Stand-in for the native client library: an in-process server that every client handle of the
 * process shares; no network, no encryption. This file: files and media. The server keeps a copy
 * of each uploaded file; the recipient is told of it (FileAvailable for a file, a MessageEvent of
 * kind "media" carrying the media JSON for media), the sender gets Progress, and a download writes
 * the bytes into the downloader's download_dir (media in its type's folder) and raises FileReceived. */
#include "server.h"

#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

/* A file in the server's keeping. Media and files are messages too, under their file id. */
typedef struct stored {
	char *file_id, *filename, *sender, *target;
	char *type; /* a room's file: its media type from the post's meta, the folder its download lands in */
	unsigned char *bytes;
	long size;
	struct stored *next;
} stored;

static stored *files;

/* A download waiting for the delivery thread; CancelDownload sets cancelled before it runs. */
typedef struct download {
	uint64_t h;
	char *file_id;
	char *type; /* media type: the file lands in "<download_dir>/<type>", as MediaLibrary reads it */
	int cancelled;
	struct download *next;
} download;

static download *downloads;
static int64_t logs_sent;

EXPORT int Quatezo_DeleteMessage(uint64_t h, const char *peer_id, const char *message_id, const char *scope);

static stored *find_file(const char *file_id)
{
	if (empty(file_id)) return NULL;
	for (stored *f = files; f; f = f->next)
		if (!strcmp(f->file_id, file_id)) return f;
	return NULL;
}

static const char *base_name(const char *path)
{
	const char *slash = strrchr(path, '/');
	return slash ? slash + 1 : path;
}

/* The whole file at path, malloc'd; NULL when it cannot be read. */
static unsigned char *read_all(const char *path, long *size)
{
	FILE *in = empty(path) ? NULL : fopen(path, "rb");
	if (!in) return NULL;
	unsigned char *bytes = NULL;
	long n = 0, cap = 0;
	size_t got;
	do {
		if (n == cap) bytes = realloc(bytes, (size_t)(cap = cap ? cap * 2 : 65536));
		got = fread(bytes + n, 1, (size_t)(cap - n), in);
		n += (long)got;
	} while (got > 0);
	fclose(in);
	*size = n;
	return bytes;
}

/* Takes the bytes into the server's keeping under file_id (replacing an older copy of that id). */
static stored *keep(const char *file_id, const char *filename, const char *sender, const char *target,
	unsigned char *bytes, long size)
{
	stored *f = find_file(file_id);
	if (!f) {
		f = calloc(1, sizeof *f);
		f->next = files;
		files = f;
	}
	set_str(&f->file_id, file_id);
	set_str(&f->filename, filename);
	set_str(&f->sender, sender);
	set_str(&f->target, target);
	free(f->bytes);
	f->bytes = bytes;
	f->size = size;
	return f;
}

long store_file(const char *file_id, const char *path, const char *sender, const char *target, const char *type)
{
	long size = 0;
	unsigned char *bytes = read_all(path, &size);
	if (!bytes) return -1;
	set_str(&keep(file_id, base_name(path), sender, target, bytes, size)->type, type);
	return size;
}

static void drop(stored *gone)
{
	for (stored **at = &files; *at; at = &(*at)->next)
		if (*at == gone) {
			*at = gone->next;
			free(gone->file_id); free(gone->filename); free(gone->sender); free(gone->target); free(gone->type); free(gone->bytes);
			free(gone);
			return;
		}
}

/* The upload went through: the sender's Progress, and the file recorded as a message. */
static void uploaded(uint64_t h, stored *f)
{
	carried(f->file_id, f->sender, f->target, now_ms());
	post(h, CB_PROGRESS, S(f->file_id, "upload"), N(f->size, f->size), NULL, 0);
}

/* The recipient gets FileAvailable, kept while it is offline. */
static void offer(stored *f)
{
	if (!blocks(f->target, f->sender))
		post_user(f->target, 0, 1, CB_FILE_AVAILABLE, S(f->file_id, f->filename, f->sender, f->target), N(f->size), NULL, 0);
}

/* The peer gets a MessageEvent of kind "media": target is the message (its file id), text the
 * caption, media the media JSON as sent. Kept while the peer is offline. */
static void tell_media(stored *f, const json *meta)
{
	if (blocks(f->target, f->sender)) return;
	char *raw = json_dump(meta);
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, "event_id", f->file_id);
	jo_str(&b, "peer", f->sender);
	jo_str(&b, "target", f->file_id);
	jo_str(&b, "sender", f->sender);
	jo_str(&b, "kind", "media");
	jo_int(&b, "ts", now_ms());
	if (json_str(meta, "caption")) jo_str(&b, "text", json_str(meta, "caption"));
	jo_raw(&b, "media", raw);
	jo_end(&b);
	post_user(f->target, 0, 1, CB_MESSAGE_EVENT, S(b.s), N(), NULL, 0);
	free(b.s);
	free(raw);
}

/* ── Sending. */

/* The recipient gets FileAvailable; a file that cannot be read, or a target that is no account,
 * ends in FileCancel. */
EXPORT void Quatezo_SendFileWithIDAsync(uint64_t h, const char *target, const char *local_path, const char *file_id)
{
	LOCK();
	client *c = client_conn(h);
	long size = 0;
	unsigned char *bytes = c && account_find(target) ? read_all(local_path, &size) : NULL;
	char *id = empty(file_id) ? new_id("file") : xstrdup(file_id);
	if (!bytes) post(h, CB_FILE_CANCEL, S(id, c ? "unreadable" : "not_connected"), N(), NULL, 0);
	else {
		stored *f = keep(id, base_name(local_path), c->username, target, bytes, size);
		uploaded(h, f);
		offer(f);
	}
	free(id);
	UNLOCK();
}

/* meta_json is the media JSON (MediaPayload): file_id and type are needed. 0 when sent. */
EXPORT int Quatezo_SendMedia(uint64_t h, const char *target, const char *local_path, const char *meta_json)
{
	LOCK();
	client *c = client_conn(h);
	json *meta = json_parse(meta_json);
	long size = 0;
	unsigned char *bytes = c && account_find(target) && json_str(meta, "file_id") && json_str(meta, "type")
		? read_all(local_path, &size) : NULL;
	if (bytes) {
		stored *f = keep(json_str(meta, "file_id"), base_name(local_path), c->username, target, bytes, size);
		uploaded(h, f);
		tell_media(f, meta);
	}
	json_free(meta);
	UNLOCK();
	return bytes ? 0 : 1;
}

/* Forwards media the caller holds (an object, or an array of them, each naming a kept file_id) to
 * a peer: each gets a new file id and reaches the peer as media (one of type "file" as a file
 * offer). Answers
 * {"batch_id","file_ids":[…]}, or NULL when nothing could be forwarded. */
EXPORT char *Quatezo_ForwardMedia(uint64_t h, const char *peer, const char *forward_json)
{
	LOCK();
	client *c = client_conn(h);
	json *items = json_parse(forward_json);
	sb ids = {0};
	ja_begin(&ids);
	int sent = 0;
	for (json *one = items && items->type == J_OBJ ? items : items && items->type == J_ARR ? items->child : NULL;
		one && c && account_find(peer); one = items->type == J_ARR ? one->next : NULL) {
		stored *from = find_file(json_str(one, "file_id"));
		if (!from || (strcmp(from->sender, c->username) && strcmp(from->target, c->username)) || !json_str(one, "type"))
			continue;
		char *id = new_id("file");
		unsigned char *copy = malloc((size_t)from->size + 1);
		memcpy(copy, from->bytes, (size_t)from->size);
		stored *f = keep(id, from->filename, c->username, peer, copy, from->size);
		/* The media JSON goes on with its new file id. */
		json *named = json_get(one, "file_id");
		free(named->str);
		named->str = xstrdup(id);
		uploaded(h, f);
		if (strcmp(json_str(one, "type"), "file")) tell_media(f, one);
		else offer(f);
		ja_sep(&ids);
		sb_jstr(&ids, id);
		free(id);
		sent++;
	}
	ja_end(&ids);
	char *answer = NULL;
	if (sent) {
		char *batch = new_id("batch");
		sb b = {0};
		jo_begin(&b);
		jo_str(&b, "batch_id", batch);
		jo_raw(&b, "file_ids", ids.s);
		jo_end(&b);
		answer = b.s;
		free(batch);
	}
	free(ids.s);
	json_free(items);
	UNLOCK();
	return answer;
}

/* ── Downloading: on the delivery thread, so CancelDownload can still stop it. */

/* A name in the folder that no file has yet: the file's own name, else "<file_id>-<name>". */
static char *free_path(const char *dir, const stored *f)
{
	sb p = {0};
	sb_printf(&p, "%s/%s", dir, f->filename);
	struct stat st;
	if (stat(p.s, &st) == 0) {
		free(p.s);
		p = (sb){0};
		sb_printf(&p, "%s/%s-%s", dir, f->file_id, f->filename);
	}
	return p.s;
}

static void run_download(void *arg)
{
	download *d = arg;
	for (download **at = &downloads; *at; at = &(*at)->next)
		if (*at == d) { *at = d->next; break; }
	client *c = client_conn(d->h);
	stored *f = find_file(d->file_id);
	if (d->cancelled) post(d->h, CB_FILE_CANCEL, S(d->file_id, "cancelled"), N(), NULL, 0);
	else if (c && !f) post(d->h, CB_FILE_CANCEL, S(d->file_id, "gone"), N(), NULL, 0);
	else if (c) {
		sb dir = {0};
		sb_printf(&dir, "%s", empty(c->download_dir) ? temp_dir() : c->download_dir);
		mkdir(dir.s, 0700);
		if (!empty(d->type) && !strpbrk(d->type, "/\\.")) { /* a type naming another folder is not followed */
			sb_printf(&dir, "/%s", d->type);
			mkdir(dir.s, 0700);
		}
		char *path = free_path(dir.s, f);
		free(dir.s);
		FILE *out = fopen(path, "wb");
		int written = out && fwrite(f->bytes, 1, (size_t)f->size, out) == (size_t)f->size;
		if (out && fclose(out)) written = 0;
		if (written) {
			post(d->h, CB_PROGRESS, S(f->file_id, "download"), N(f->size, f->size), NULL, 0);
			post(d->h, CB_FILE_RECEIVED, S(f->file_id, f->filename, path), N(), NULL, 0);
		} else {
			remove(path);
			post(d->h, CB_FILE_CANCEL, S(f->file_id, "unwritable"), N(), NULL, 0);
		}
		free(path);
	}
	free(d->file_id);
	free(d->type);
	free(d);
}

/* 0 when the file is known and the caller may have it (its sender or recipient, or a room's file). */
static int start_download(uint64_t h, const char *file_id, const char *room, const char *type)
{
	LOCK();
	client *c = client_conn(h);
	stored *f = c ? find_file(file_id) : NULL;
	int ok = f && (!strcmp(f->sender, c->username) || !strcmp(f->target, c->username)
		|| (room && !strcmp(f->target, room)));
	if (ok) {
		download *d = calloc(1, sizeof *d);
		d->h = h;
		d->file_id = xstrdup(file_id);
		if (empty(type)) type = f->type; /* a room's download names no type: the file's own */
		d->type = empty(type) ? NULL : xstrdup(type);
		d->next = downloads;
		downloads = d;
		later(0, run_download, d);
	}
	UNLOCK();
	return ok ? 0 : 1;
}

EXPORT int Quatezo_DownloadFile(uint64_t h, const char *file_id) { return start_download(h, file_id, NULL, NULL); }

EXPORT int Quatezo_DownloadMedia(uint64_t h, const char *file_id, const char *media_type)
{
	return start_download(h, file_id, NULL, media_type);
}

EXPORT int Quatezo_DownloadChannelMedia(uint64_t h, const char *room_id, const char *file_id)
{
	return empty(room_id) ? 1 : start_download(h, file_id, room_id, NULL);
}

/* Sealed media needs keys, and this stand-in has none: such a download never starts. */
EXPORT int Quatezo_DownloadSealedMedia(uint64_t h, const char *media_json)
{
	(void)h;
	(void)media_json;
	return 1;
}

/* ── Cancelling. */

/* The sender withdraws a file: the server drops its copy, and both sides get FileCancel. */
EXPORT int Quatezo_CancelUpload(uint64_t h, const char *file_id)
{
	LOCK();
	client *c = client_conn(h);
	stored *f = c ? find_file(file_id) : NULL;
	int ok = f && !strcmp(f->sender, c->username);
	if (ok) {
		post_user(f->sender, 0, 0, CB_FILE_CANCEL, S(f->file_id, "cancelled"), N(), NULL, 0);
		post_user(f->target, 0, 1, CB_FILE_CANCEL, S(f->file_id, "cancelled_by_sender"), N(), NULL, 0);
		drop(f);
	}
	UNLOCK();
	return ok ? 0 : 1;
}

/* Stops this handle's downloads of the file that have not run yet; they end in FileCancel. */
EXPORT int Quatezo_CancelDownload(uint64_t h, const char *file_id)
{
	LOCK();
	int found = 0;
	for (download *d = downloads; d; d = d->next)
		if (d->h == h && file_id && !strcmp(d->file_id, file_id)) d->cancelled = found = 1;
	UNLOCK();
	return found ? 0 : 1;
}

/* Deletes the media message as DeleteMessage does; deleted for both, the server drops the file. */
EXPORT int Quatezo_DeleteMediaMessage(uint64_t h, const char *peer_id, const char *message_id, const char *scope,
	const char *media_type)
{
	(void)media_type;
	LOCK();
	int rc = Quatezo_DeleteMessage(h, peer_id, message_id, scope);
	stored *f = find_file(message_id);
	if (rc == 0 && f && scope && !strcmp(scope, "both")) drop(f);
	UNLOCK();
	return rc;
}

/* The log is kept under "<name>|<n>"; Progress reports the upload done, FileCancel an unreadable
 * file (under the bare name). */
EXPORT void Quatezo_SendDiagnosticLogAsync(uint64_t h, const char *local_path)
{
	LOCK();
	client *c = client_conn(h);
	long size = 0;
	unsigned char *bytes = c ? read_all(local_path, &size) : NULL;
	const char *name = local_path ? base_name(local_path) : "";
	if (!bytes) post(h, CB_FILE_CANCEL, S(name, "unreadable"), N(), NULL, 0);
	else {
		sb id = {0};
		sb_printf(&id, "%s|%lld", name, (long long)++logs_sent);
		keep(id.s, name, c->username, "", bytes, size);
		post(h, CB_PROGRESS, S(id.s, "upload"), N(size, size), NULL, 0);
		free(id.s);
	}
	UNLOCK();
}
