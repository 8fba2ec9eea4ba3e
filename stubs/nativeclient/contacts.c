/* Stand-in for the native client library: an in-process server that every client handle of the
 * process shares; no network, no encryption. This file: the account's address book kept on the
 * server (last write wins by updated_at), the block list and the presence privacy flag, all answered
 * on ContactsChanges {"req_id","op":"result"|"changes"|"error"|"privacy",...}. */
#include "server.h"

#include <stdlib.h>

/* Records a sync page carries at most. */
#define PAGE 100

/* One record of the address book: the client's fields as sent, its stamp, and the book's change
 * sequence number that a sync cursor counts. */
typedef struct record {
	char *id;
	json *fields;             /* the record object as last accepted                         */
	int64_t updated_at, seq;
	int deleted;
	struct record *next;
} record;

typedef struct book {
	record *records;
	int64_t seq;
} book;

static book *book_of(account *a)
{
	void **slot = account_slot(a, "contacts");
	if (!*slot) *slot = calloc(1, sizeof(book));
	return *slot;
}

static record *find(book *k, const char *id)
{
	for (record *r = k->records; r; r = r->next)
		if (!strcmp(r->id, id)) return r;
	return NULL;
}

/* The record as the client reads it: its fields, quatezo_id, updated_at, deleted and whether the
 * account blocks that user (every record carries the block state). */
static void put_record(sb *b, account *a, record *r)
{
	ja_sep(b);
	jo_begin(b);
	jo_str(b, "quatezo_id", r->id);
	JSON_EACH(f, r->deleted ? NULL : r->fields)
		if (strcmp(f->key, "quatezo_id") && strcmp(f->key, "updated_at") && strcmp(f->key, "deleted")
			&& strcmp(f->key, "blocked")) {
			char *value = json_dump(f);
			jo_raw(b, f->key, value);
			free(value);
		}
	jo_int(b, "updated_at", r->updated_at);
	jo_bool(b, "deleted", r->deleted);
	jo_bool(b, "blocked", blocks(a->username, r->id));
	jo_end(b);
}

/* Opens an answer {"req_id","op", "contacts":[ (req NULL: no req_id); close it with end_answer. */
static void begin_answer(sb *b, const char *req, const char *op)
{
	jo_begin(b);
	if (req) jo_str(b, "req_id", req);
	jo_str(b, "op", op);
	jo_key(b, "contacts");
	ja_begin(b);
}

static void end_answer(sb *b)
{
	ja_end(b);
	jo_end(b);
}

/* The account's other handles hear what changed, as a sync would bring it. */
static void push_changes(account *a, uint64_t except, record **changed, int n)
{
	if (!n) return;
	sb b = {0};
	begin_answer(&b, NULL, "changes");
	for (int i = 0; i < n; i++) put_record(&b, a, changed[i]);
	end_answer(&b);
	post_user(a->username, except, 0, CB_CONTACTS_CHANGES, S(b.s), N(), NULL, 0);
	free(b.s);
}

/* The handle gets the answer, the account's other handles what changed; frees both. */
static void answer(uint64_t h, account *a, sb *b, record **changed, int n)
{
	post(h, CB_CONTACTS_CHANGES, S(b->s), N(), NULL, 0);
	push_changes(a, h, changed, n);
	free(b->s);
	free(changed);
}

static void stamp(book *k, record *r, int64_t updated_at)
{
	r->updated_at = updated_at;
	r->seq = ++k->seq;
}

/* A batch of records: a record of no account is rejected; one older than the server's copy
 * leaves that copy, which the answer carries back. */
EXPORT char *Quatezo_UpsertContacts(uint64_t h, const char *contacts_json)
{
	LOCK();
	account *a = account_of(client_conn(h));
	json *batch = json_parse(contacts_json);
	if (!a || !batch || batch->type != J_ARR) { json_free(batch); UNLOCK(); return NULL; }
	book *k = book_of(a);
	char *req = new_id("req");
	record **changed = calloc((size_t)json_len(batch) + 1, sizeof *changed);
	int n = 0, index = 0;
	sb b = {0}, rejected = {0};
	begin_answer(&b, req, "result");
	ja_begin(&rejected);
	JSON_EACH(e, batch) {
		const char *id = json_str(e, "quatezo_id");
		if (e->type != J_OBJ || !account_find(id)) {
			ja_sep(&rejected);
			sb_printf(&rejected, "{\"index\":%d}", index++);
			continue;
		}
		index++;
		int64_t updated_at = json_int(e, "updated_at", 0);
		record *r = find(k, id);
		if (!r) {
			r = calloc(1, sizeof *r);
			r->id = xstrdup(id);
			r->next = k->records;
			k->records = r;
		} else if (r->updated_at > updated_at) {
			put_record(&b, a, r);
			continue;
		}
		char *text = json_dump(e);
		json_free(r->fields);
		r->fields = json_parse(text);
		free(text);
		r->deleted = 0;
		stamp(k, r, updated_at);
		put_record(&b, a, r);
		changed[n++] = r;
	}
	ja_end(&rejected);
	ja_end(&b);
	jo_raw(&b, "rejected", rejected.s);
	jo_end(&b);
	answer(h, a, &b, changed, n);
	free(rejected.s);
	json_free(batch);
	UNLOCK();
	return req;
}

/* Deletes the named records whose copy is no newer than updated_at, leaving tombstones a sync
 * carries to the account's other devices. */
EXPORT char *Quatezo_DeleteContacts(uint64_t h, const char *ids_json, int64_t updated_at)
{
	LOCK();
	account *a = account_of(client_conn(h));
	json *ids = json_parse(ids_json);
	if (!a || !ids || ids->type != J_ARR) { json_free(ids); UNLOCK(); return NULL; }
	book *k = book_of(a);
	char *req = new_id("req");
	record **changed = calloc((size_t)json_len(ids) + 1, sizeof *changed);
	int n = 0;
	sb b = {0};
	begin_answer(&b, req, "result");
	JSON_EACH(e, ids) {
		record *r = e->type == J_STR ? find(k, e->str) : NULL;
		if (!r || r->deleted || r->updated_at > updated_at) continue;
		r->deleted = 1;
		stamp(k, r, updated_at);
		put_record(&b, a, r);
		changed[n++] = r;
	}
	end_answer(&b);
	answer(h, a, &b, changed, n);
	json_free(ids);
	UNLOCK();
	return req;
}

/* Every record changed since the cursor {"seq"} (none: all), oldest change first, in pages of the
 * one request: "more" on all but the last, which carries the new cursor. */
EXPORT char *Quatezo_SyncContacts(uint64_t h, const char *cursor_json)
{
	LOCK();
	account *a = account_of(client_conn(h));
	if (!a) { UNLOCK(); return NULL; }
	book *k = book_of(a);
	json *cursor = json_parse(cursor_json);
	int64_t from = json_int(cursor, "seq", 0);
	json_free(cursor);
	char *req = new_id("req");
	int64_t seq = from;
	do {
		/* The next page: the PAGE lowest sequence numbers above seq. */
		sb b = {0};
		begin_answer(&b, req, "changes");
		int64_t last = seq;
		for (int i = 0; i < PAGE; i++) {
			record *next = NULL;
			for (record *r = k->records; r; r = r->next)
				if (r->seq > last && (!next || r->seq < next->seq)) next = r;
			if (!next) break;
			put_record(&b, a, next);
			last = next->seq;
		}
		seq = last;
		ja_end(&b);
		jo_bool(&b, "more", seq < k->seq);
		jo_key(&b, "cursor");
		sb_printf(&b, "{\"seq\":%lld}", (long long)seq);
		jo_end(&b);
		post(h, CB_CONTACTS_CHANGES, S(b.s), N(), NULL, 0);
		free(b.s);
	} while (seq < k->seq);
	UNLOCK();
	return req;
}

/* Blocks or unblocks a user: the handle's answer carries the request id, the account's other handles
 * get the same record without it. A blocked user's messages and typing are not delivered to the
 * account (messages.c). */
EXPORT char *Quatezo_BlockUser(uint64_t h, const char *quatezo_id, int blocked)
{
	LOCK();
	client *c = client_conn(h);
	account *a = account_of(c);
	if (!a) { UNLOCK(); return NULL; }
	char *req = new_id("req");
	sb b = {0};
	if (!account_find(quatezo_id) || !strcmp(quatezo_id, a->username)) {
		jo_begin(&b);
		jo_str(&b, "req_id", req);
		jo_str(&b, "op", "error");
		jo_str(&b, "error", "no_such_user");
		jo_end(&b);
		post(h, CB_CONTACTS_CHANGES, S(b.s), N(), NULL, 0);
	} else {
		set_blocked(a, quatezo_id, blocked);
		sb entry = {0};
		jo_begin(&entry);
		jo_str(&entry, "quatezo_id", quatezo_id);
		jo_bool(&entry, "blocked", blocked != 0);
		jo_end(&entry);
		for (int mine = 1; mine >= 0; mine--) {
			begin_answer(&b, mine ? req : NULL, "result");
			sb_put(&b, entry.s);
			end_answer(&b);
			if (mine) post(h, CB_CONTACTS_CHANGES, S(b.s), N(), NULL, 0);
			else post_user(a->username, h, 0, CB_CONTACTS_CHANGES, S(b.s), N(), NULL, 0);
			b.len = 0;
		}
		free(entry.s);
	}
	free(b.s);
	UNLOCK();
	return req;
}

/* With set, hide becomes the account's presence privacy: others see it offline with no last-seen
 * time and get none of its typing. The account's handles (with set, all of them; else the asking
 * one) get {"op":"privacy","privacy":{"hide_activity"}}; the answer is that privacy object. */
EXPORT char *Quatezo_PresencePrivacy(uint64_t h, int set, int hide)
{
	LOCK();
	account *a = account_of(client_conn(h));
	if (!a) { UNLOCK(); return NULL; }
	if (set) a->hide_activity = hide != 0;
	sb privacy = {0}, b = {0};
	jo_begin(&privacy);
	jo_bool(&privacy, "hide_activity", a->hide_activity);
	jo_end(&privacy);
	jo_begin(&b);
	jo_str(&b, "op", "privacy");
	jo_raw(&b, "privacy", privacy.s);
	jo_end(&b);
	if (set) post_user(a->username, 0, 0, CB_CONTACTS_CHANGES, S(b.s), N(), NULL, 0);
	else post(h, CB_CONTACTS_CHANGES, S(b.s), N(), NULL, 0);
	free(b.s);
	UNLOCK();
	return privacy.s;
}

EXPORT int Quatezo_ServerSupportsBlockList(uint64_t h)
{
	LOCK();
	int yes = client_get(h) != NULL;
	UNLOCK();
	return yes;
}
