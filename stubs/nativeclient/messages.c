/* Stand-in for the native client library: an in-process server that every client handle of the
 * process shares; no network, no encryption. This file: direct messages and what refers to them
 * (edits, reactions, receipts, deletes, cleared chats), typing, presence, user search and reports. */
#include "server.h"

#include <stdlib.h>
#include <strings.h>

/* How long after sending an edit is still accepted (MessageEvent.EditWindowMs). */
#define EDIT_WINDOW_MS (24LL * 60 * 60 * 1000)

/* Every direct message the server carried, so later events can be checked against it. */
typedef struct msg {
	char *id, *sender, *target;
	int64_t ts;
	int gone;                 /* deleted for both                                          */
	struct msg *next;
} msg;

static msg *messages;

/* The message with that id between the two users, in either direction. */
static msg *find(const char *id, const char *a, const char *b)
{
	if (empty(id)) return NULL;
	for (msg *m = messages; m; m = m->next)
		if (!m->gone && !strcmp(m->id, id) && ((!strcmp(m->sender, a) && !strcmp(m->target, b))
			|| (!strcmp(m->sender, b) && !strcmp(m->target, a))))
			return m;
	return NULL;
}

msg *carried(const char *id, const char *sender, const char *target, int64_t ts)
{
	msg *m = calloc(1, sizeof *m);
	m->id = xstrdup(id);
	m->sender = xstrdup(sender);
	m->target = xstrdup(target);
	m->ts = ts;
	m->next = messages;
	messages = m;
	return m;
}

/* The entities as a JSON array, "[]" when absent or not an array. */
static char *entities_of(const char *raw)
{
	json *j = json_parse(raw);
	char *out = j && j->type == J_ARR ? json_dump(j) : strdup("[]");
	json_free(j);
	return out;
}

/* A MessageEvent/MessageDeleted/ChatCleared body; NULL text/emoji/entities/scope, remove < 0 and
 * target_ts <= 0 are left out. */
static char *event_json(const char *id, const char *peer, const char *target, const char *sender, const char *kind,
	int64_t ts, const char *text, const char *emoji, int remove, int64_t target_ts, const char *entities,
	const char *scope)
{
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, "event_id", id);
	jo_str(&b, "peer", peer);
	if (target) jo_str(&b, "target", target);
	jo_str(&b, "sender", sender);
	jo_str(&b, "kind", kind);
	jo_int(&b, "ts", ts);
	if (text) jo_str(&b, "text", text);
	if (emoji) jo_str(&b, "emoji", emoji);
	if (remove >= 0) jo_bool(&b, "remove", remove);
	if (target_ts > 0) jo_int(&b, "target_ts", target_ts);
	if (entities && strcmp(entities, "[]")) jo_raw(&b, "entities", entities);
	if (scope) jo_str(&b, "scope", scope);
	jo_end(&b);
	return b.s;
}

/* Hands the peer a JSON event from `from`, kept while the peer is offline; a peer who blocks the
 * sender gets nothing, and the sender is not told. */
static void to_peer(const char *peer, const char *from, uint64_t except, int cb, const char *body)
{
	if (!blocks(peer, from)) post_user(peer, except, 1, cb, S(body), N(), NULL, 0);
}

/* ── Messages. */

static char *send_message(uint64_t h, const char *target, const char *id, const char *text, const char *entities)
{
	LOCK();
	client *c = client_conn(h);
	if (!c || !account_find(target) || !text) { UNLOCK(); return NULL; }
	char *mid = empty(id) ? new_id("msg") : xstrdup(id);
	msg *m = carried(mid, c->username, target, now_ms());

	char *ents = entities_of(entities);
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, "sender", m->sender);
	jo_str(&b, "target", m->target);
	jo_str(&b, "message_id", mid);
	jo_str(&b, "body", text);
	jo_int(&b, "ts", m->ts);
	jo_raw(&b, "entities", ents);
	jo_end(&b);
	to_peer(target, m->sender, h, CB_MESSAGE_JSON, b.s);
	post(h, CB_MESSAGE_SENT, S(mid), N(), NULL, 0);
	free(b.s);
	free(ents);
	UNLOCK();
	return mid;
}

EXPORT char *Quatezo_SendTextMessage(uint64_t h, const char *target, const char *message, const char *message_id)
{
	return send_message(h, target, message_id, message, NULL);
}

EXPORT char *Quatezo_SendFormattedMessage(uint64_t h, const char *target, const char *message_id, const char *text,
	const char *entities_json)
{
	return send_message(h, target, message_id, text, entities_json);
}

/* ── Events about a message: the peer gets a MessageEvent; the answer is the event's id. */

static char *send_edit(uint64_t h, const char *target, const char *message_id, const char *text, const char *entities)
{
	LOCK();
	client *c = client_conn(h);
	msg *m = c && target ? find(message_id, c->username, target) : NULL;
	/* Only the writer edits, and only within the edit window. */
	if (!m || !text || strcmp(m->sender, c->username) || now_ms() - m->ts > EDIT_WINDOW_MS) { UNLOCK(); return NULL; }
	char *id = new_id("evt"), *ents = entities_of(entities);
	char *ev = event_json(id, c->username, message_id, c->username, "edit", now_ms(), text, NULL, -1, 0, ents, NULL);
	to_peer(target, c->username, h, CB_MESSAGE_EVENT, ev);
	free(ev);
	free(ents);
	UNLOCK();
	return id;
}

EXPORT char *Quatezo_SendMessageEdit(uint64_t h, const char *target, const char *message_id, const char *text)
{
	return send_edit(h, target, message_id, text, NULL);
}

EXPORT char *Quatezo_SendFormattedEdit(uint64_t h, const char *target, const char *message_id, const char *text,
	const char *entities_json)
{
	return send_edit(h, target, message_id, text, entities_json);
}

EXPORT char *Quatezo_SendReaction(uint64_t h, const char *target, const char *message_id, const char *emoji, int remove,
	int peer_message)
{
	(void)peer_message;
	LOCK();
	client *c = client_conn(h);
	msg *m = c && target ? find(message_id, c->username, target) : NULL;
	if (!m || empty(emoji)) { UNLOCK(); return NULL; }
	char *id = new_id("evt");
	char *ev = event_json(id, c->username, message_id, c->username, "reaction", now_ms(), NULL, emoji, remove != 0, 0,
		NULL, NULL);
	to_peer(target, c->username, h, CB_MESSAGE_EVENT, ev);
	free(ev);
	UNLOCK();
	return id;
}

/* A receipt is for a message the peer sent; it carries that message's time as target_ts. */
EXPORT char *Quatezo_SendReceipt(uint64_t h, const char *target, const char *message_id, const char *status)
{
	LOCK();
	client *c = client_conn(h);
	msg *m = c && target ? find(message_id, c->username, target) : NULL;
	if (!m || strcmp(m->sender, target) || !status
		|| (strcmp(status, "delivered") && strcmp(status, "read") && strcmp(status, "played"))) {
		UNLOCK();
		return NULL;
	}
	char *id = new_id("evt");
	char *ev = event_json(id, c->username, message_id, c->username, "receipt", now_ms(), status, NULL, -1, m->ts, NULL,
		NULL);
	to_peer(target, c->username, h, CB_MESSAGE_EVENT, ev);
	free(ev);
	UNLOCK();
	return id;
}

static int scope_ok(const char *scope) { return scope && (!strcmp(scope, "self") || !strcmp(scope, "both")); }

/* Deleting tells the deleter's own handles; "both" (the writer only) tells the peer as well. */
EXPORT int Quatezo_DeleteMessage(uint64_t h, const char *peer_id, const char *message_id, const char *scope)
{
	LOCK();
	client *c = client_conn(h);
	msg *m = c && peer_id ? find(message_id, c->username, peer_id) : NULL;
	int both = scope_ok(scope) && !strcmp(scope, "both");
	if (!m || !scope_ok(scope) || (both && strcmp(m->sender, c->username))) { UNLOCK(); return 1; }
	char *id = new_id("evt");
	int64_t ts = now_ms();
	char *mine = event_json(id, peer_id, message_id, c->username, "delete", ts, NULL, NULL, -1, 0, NULL, scope);
	post_user(c->username, 0, 1, CB_MESSAGE_DELETED, S(mine), N(), NULL, 0);
	if (both) {
		char *theirs = event_json(id, c->username, message_id, c->username, "delete", ts, NULL, NULL, -1, 0, NULL, scope);
		to_peer(peer_id, c->username, 0, CB_MESSAGE_DELETED, theirs);
		free(theirs);
		m->gone = 1;
	}
	free(mine);
	free(id);
	UNLOCK();
	return 0;
}

EXPORT int Quatezo_ClearChat(uint64_t h, const char *peer_id, const char *scope)
{
	LOCK();
	client *c = client_conn(h);
	if (!c || !account_find(peer_id) || !scope_ok(scope)) { UNLOCK(); return 1; }
	char *id = new_id("evt");
	int64_t ts = now_ms();
	char *mine = event_json(id, peer_id, NULL, c->username, "clear", ts, NULL, NULL, -1, 0, NULL, scope);
	post_user(c->username, 0, 1, CB_CHAT_CLEARED, S(mine), N(), NULL, 0);
	if (!strcmp(scope, "both")) {
		char *theirs = event_json(id, c->username, NULL, c->username, "clear", ts, NULL, NULL, -1, 0, NULL, scope);
		to_peer(peer_id, c->username, 0, CB_CHAT_CLEARED, theirs);
		free(theirs);
		for (msg *m = messages; m; m = m->next)
			if ((!strcmp(m->sender, c->username) && !strcmp(m->target, peer_id))
				|| (!strcmp(m->sender, peer_id) && !strcmp(m->target, c->username)))
				m->gone = 1;
	}
	free(mine);
	free(id);
	UNLOCK();
	return 0;
}

/* ── Typing, presence, search. */

/* The peer's handles get Typing(sender, sender, state); nothing waits for an offline peer, and a
 * sender hiding its activity shows none. */
EXPORT int Quatezo_SendDirectTyping(uint64_t h, const char *peer, int typing)
{
	LOCK();
	client *c = client_conn(h);
	int ok = c && account_find(peer) && typing >= 0 && typing <= 4;
	if (ok && !blocks(peer, c->username) && !account_of(c)->hide_activity) post_user(peer, 0, 0, CB_TYPING, S(c->username, c->username), N(typing), NULL, 0);
	UNLOCK();
	return ok ? 0 : 1;
}

/* Online while the peer has a connected handle, else the time its last one went away (0: never);
 * a peer hiding its activity, or blocking the asker, shows offline with no time. */
EXPORT int Quatezo_QueryPresence(uint64_t h, const char *peer)
{
	LOCK();
	client *c = client_conn(h);
	account *a = c ? account_find(peer) : NULL;
	if (a) {
		int hidden = a->hide_activity || blocks(a->username, c->username);
		int online = !hidden && user_online(a->username);
		post(h, CB_PRESENCE, S(a->username), N(online, online ? now_ms() : hidden ? 0 : a->last_seen_ms), NULL, 0);
	}
	UNLOCK();
	return a ? 0 : 1;
}

static int by_name(const void *x, const void *y) { return strcmp(*(char *const *)x, *(char *const *)y); }

/* UserSearchResult {"query","users":[{"username"}]}: accounts whose name starts with the prefix
 * (ignoring case), in name order, at most 50. */
EXPORT int Quatezo_SearchUsers(uint64_t h, const char *prefix)
{
	LOCK();
	client *c = client_conn(h);
	if (!c || empty(prefix)) { UNLOCK(); return 1; }
	const char *found[50];
	int n = 0;
	size_t len = strlen(prefix);
	for (account *a = accounts; a && n < 50; a = a->next)
		if (!a->deleted && !strncasecmp(a->username, prefix, len)) found[n++] = a->username;
	qsort(found, (size_t)n, sizeof *found, by_name);
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, "query", prefix);
	jo_key(&b, "users");
	ja_begin(&b);
	for (int i = 0; i < n; i++) {
		ja_sep(&b);
		jo_begin(&b);
		jo_str(&b, "username", found[i]);
		jo_end(&b);
	}
	ja_end(&b);
	jo_end(&b);
	post(h, CB_USER_SEARCH_RESULT, S(b.s), N(), NULL, 0);
	free(b.s);
	UNLOCK();
	return 0;
}

/* ── Moderation: the account named by the environment variable QUATEZO_MODERATION, if any. */

static const char *moderator(void)
{
	const char *name = getenv("QUATEZO_MODERATION");
	return name ? name : "";
}

EXPORT char *Quatezo_ModerationAccount(uint64_t h)
{
	LOCK();
	char *name = client_conn(h) ? ret_str(moderator()) : NULL;
	UNLOCK();
	return name;
}

/* The report reaches the moderation account as a message whose body is {"report":{…},"text":…}. */
EXPORT char *Quatezo_SendReport(uint64_t h, const char *report_json)
{
	LOCK();
	client *c = client_conn(h);
	json *report = json_parse(report_json);
	sb b = {0};
	jo_begin(&b);
	if (!c) jo_str(&b, "error", "not_connected");
	else if (!report || report->type != J_OBJ || !json_str(report, "target") || !json_str(report, "reason"))
		jo_str(&b, "error", "bad_report");
	else if (!account_find(moderator())) jo_str(&b, "error", "no_moderation");
	else {
		sb body = {0}, text = {0};
		sb_printf(&text, "%s reported a %s: %s", c->username, json_str(report, "target"), json_str(report, "reason"));
		if (json_str(report, "comment")) sb_printf(&text, " (%s)", json_str(report, "comment"));
		char *raw = json_dump(report), *id = new_id("rep");
		jo_begin(&body);
		jo_raw(&body, "report", raw);
		jo_str(&body, "text", text.s);
		jo_end(&body);
		char *sent = send_message(h, moderator(), id, body.s, NULL);
		jo_str(&b, sent ? "report_id" : "error", sent ? sent : "not_sent");
		free(sent);
		free(id);
		free(raw);
		free(body.s);
		free(text.s);
	}
	jo_end(&b);
	json_free(report);
	UNLOCK();
	return b.s;
}
