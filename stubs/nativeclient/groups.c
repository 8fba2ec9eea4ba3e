/* Stand-in for the native client library: an in-process server that every client handle of the
 * process shares; no network, no encryption. This file: groups and channels. Rooms live in memory
 * with their members, settings, picture and journal of events; GroupOp answers on the Group
 * callback after the call returns, and each change goes to every member's connected handles as an
 * event with the room's next seq. Channel posts, their polls, votes, edits and deletes ride the
 * same journal; typing goes straight to the other members. Encrypted groups are not offered. */
#include "server.h"

#include <stdio.h>
#include <stdlib.h>

#define NAME_MAX_LEN 128
#define DESC_MAX_LEN 1024
#define MAX_OPTIONS 16

typedef struct gvote {
	char *user;
	int n, options[MAX_OPTIONS];
	struct gvote *next;
} gvote;

typedef struct gmsg {
	char *id, *sender, *kind, *body, *text;  /* body: raw JSON object, text: a text message's   */
	int64_t seq, ts;
	int options, multiple;                   /* a poll's option count and whether it is multiple */
	gvote *votes;
	struct gmsg *next;
} gmsg;

typedef struct gmember {
	char *user, *role;
	int64_t joined_at;
	int notify, gone;                         /* gone: left or removed; kept so sync can say so    */
	struct gmember *next;
} gmember;

typedef struct groom {
	char *id, *type, *name, *desc, *owner, *access, *add_by, *invite;
	int64_t seq, stream_created, avatar_rev;
	char *avatar_kind, *avatar_color, *avatar_emoji;
	unsigned char *image;
	int image_len, deleted;
	gmember *members;                        /* in joining order                                 */
	gmsg *journal, **tail;
	struct groom *next;
} groom;

static groom *rooms;

static groom *room_find(const char *id)
{
	for (groom *r = rooms; r && id; r = r->next)
		if (!strcmp(r->id, id)) return r;
	return NULL;
}

/* The member record of a user, present or gone. */
static gmember *member_of(groom *r, const char *user)
{
	for (gmember *m = r ? r->members : NULL; m && user; m = m->next)
		if (!strcmp(m->user, user)) return m;
	return NULL;
}

static gmember *active(groom *r, const char *user)
{
	gmember *m = member_of(r, user);
	return r && !r->deleted && m && !m->gone ? m : NULL;
}

static int manages(groom *r, const char *user)
{
	gmember *m = active(r, user);
	return m && (!strcmp(m->role, "owner") || !strcmp(m->role, "admin"));
}

static int member_count(groom *r)
{
	int n = 0;
	for (gmember *m = r->members; m; m = m->next) n += !m->gone;
	return n;
}

static gmember *add_member(groom *r, const char *user, const char *role)
{
	gmember *m = member_of(r, user);
	if (!m) {
		m = calloc(1, sizeof *m);
		m->user = xstrdup(user);
		gmember **at = &r->members;
		while (*at) at = &(*at)->next;
		*at = m;
	}
	set_str(&m->role, role);
	m->joined_at = now_ms();
	m->notify = 1;
	m->gone = 0;
	return m;
}

static void event_json(sb *b, groom *r, gmsg *e, int replay)
{
	jo_begin(b);
	jo_str(b, "type", "event");
	jo_str(b, "room", r->id);
	jo_str(b, "sender", e->sender);
	jo_str(b, "message_id", e->id);
	jo_int(b, "seq", e->seq);
	jo_int(b, "ts", e->ts);
	jo_str(b, "kind", e->kind);
	if (replay) jo_bool(b, "replay", 1);
	if (e->text) jo_str(b, "text", e->text);
	jo_raw(b, "body", e->body);
	jo_end(b);
}

static void send_event(uint64_t h, groom *r, gmsg *e, int replay)
{
	sb b = {0};
	event_json(&b, r, e, replay);
	post(h, CB_GROUP, S(b.s), N(), NULL, 0);
	free(b.s);
}

/* Append an event to the journal and send it to every present member's handles but `except`,
 * and to `also` (a member who has just gone). */
static gmsg *emit(groom *r, const char *sender, const char *kind, const char *body, uint64_t except, const char *also)
{
	gmsg *e = calloc(1, sizeof *e);
	e->id = new_id("ge");
	e->sender = xstrdup(sender);
	e->kind = xstrdup(kind);
	e->body = xstrdup(body);
	e->seq = ++r->seq;
	e->ts = now_ms();
	*r->tail = e;
	r->tail = &e->next;
	sb b = {0};
	event_json(&b, r, e, 0);
	for (gmember *m = r->members; m; m = m->next)
		if (!m->gone || (also && !strcmp(m->user, also)))
			post_user(m->user, except, 0, CB_GROUP, S(b.s), N(), NULL, 0);
	free(b.s);
	return e;
}

static void avatar_json(sb *b, groom *r)
{
	jo_key(b, "avatar");
	jo_begin(b);
	jo_int(b, "rev", r->avatar_rev);
	if (r->avatar_kind) jo_str(b, "kind", r->avatar_kind);
	if (r->avatar_color) jo_str(b, "color", r->avatar_color);
	if (r->avatar_emoji) jo_str(b, "emoji", r->avatar_emoji);
	jo_end(b);
}

/* A GroupInfo entry; the role and notify setting only for a present member. */
static void info_json(sb *b, groom *r, const char *user)
{
	gmember *m = active(r, user);
	jo_begin(b);
	jo_str(b, "room_id", r->id);
	jo_str(b, "type", r->type);
	if (m) jo_str(b, "role", m->role);
	jo_str(b, "name", r->name);
	if (r->desc) jo_str(b, "desc", r->desc);
	jo_str(b, "owner", r->owner);
	jo_int(b, "members", member_count(r));
	if (m) jo_bool(b, "notify", m->notify);
	jo_str(b, "access", r->access);
	jo_str(b, "add_by", r->add_by);
	if (r->avatar_rev) avatar_json(b, r);
	jo_end(b);
}

static void meta_body(sb *b, groom *r)
{
	jo_begin(b);
	jo_str(b, "name", r->name);
	jo_str(b, "desc", r->desc);
	jo_str(b, "access", r->access);
	jo_str(b, "add_by", r->add_by);
	if (r->avatar_rev) avatar_json(b, r);
	jo_end(b);
}

/* {"members":[user],...extra} */
static char *members_body(const char *one, const char *role, const char *owner)
{
	sb b = {0};
	jo_begin(&b);
	jo_key(&b, "members");
	ja_begin(&b);
	sb_jstr(&b, one);
	ja_end(&b);
	if (role) jo_str(&b, "role", role);
	if (owner) jo_str(&b, "owner", owner);
	jo_end(&b);
	return b.s;
}

/* A member leaves or is removed; the event reaches them too. */
static void drop(groom *r, const char *by, gmember *m)
{
	m->gone = 1;
	char *body = members_body(m->user, NULL, NULL);
	emit(r, by, "member_removed", body, 0, m->user);
	free(body);
}

static int too_long(const char *text, size_t max)
{
	return text && strlen(text) > max;
}

static gmsg *journal_find(groom *r, const char *id)
{
	for (gmsg *e = r ? r->journal : NULL; e && id; e = e->next)
		if (!strcmp(e->id, id)) return e;
	return NULL;
}

static void put_streams(sb *b, groom *r)
{
	jo_key(b, "streams");
	jo_begin(b);
	jo_int(b, r->id, r->stream_created);
	jo_end(b);
}

/* The op itself: writes the result fields after req_id/op into b and returns the error, or NULL. */
static const char *run_op(client *c, uint64_t h, const char *op, json *q, sb *b)
{
	const char *me = c->username;
	groom *r = room_find(json_str(q, "room_id"));
	json *members = json_get(q, "members");

	if (!strcmp(op, "list") || !strcmp(op, "info")) {
		json *wanted = json_get(q, "rooms");
		jo_key(b, "groups");
		ja_begin(b);
		for (groom *g = rooms; g; g = g->next) {
			int named = !wanted;
			JSON_EACH(w, wanted) named |= w->str && !strcmp(w->str, g->id);
			if (named && active(g, me)) { ja_sep(b); info_json(b, g, me); }
		}
		ja_end(b);
		return NULL;
	}
	if (!strcmp(op, "create")) {
		const char *name = json_str(q, "name"), *desc = json_str(q, "desc"), *type = json_str(q, "type");
		if (empty(name)) return "name required";
		if (too_long(name, NAME_MAX_LEN)) return "name too long";
		if (too_long(desc, DESC_MAX_LEN)) return "description too long";
		groom *g = calloc(1, sizeof *g);
		g->id = new_id("g");
		g->type = xstrdup(type && !strcmp(type, "channel") ? "channel" : "group");
		g->name = xstrdup(name);
		g->desc = empty(desc) ? NULL : xstrdup(desc);
		g->owner = xstrdup(me);
		g->access = xstrdup("closed");
		g->add_by = xstrdup(strcmp(g->type, "channel") ? "members" : "admins");
		g->stream_created = now_ms();
		g->tail = &g->journal;
		g->next = rooms;
		rooms = g;
		add_member(g, me, "owner");
		JSON_EACH(u, members)
			if (account_find(u->str) && !member_of(g, u->str)) add_member(g, u->str, "member");
		sb body = {0};
		jo_begin(&body);
		jo_str(&body, "type", g->type);
		jo_str(&body, "name", g->name);
		if (g->desc) jo_str(&body, "desc", g->desc);
		jo_str(&body, "owner", me);
		jo_key(&body, "members");
		ja_begin(&body);
		for (gmember *m = g->members; m; m = m->next) { ja_sep(&body); sb_jstr(&body, m->user); }
		ja_end(&body);
		jo_end(&body);
		emit(g, me, "group_created", body.s, 0, NULL);
		free(body.s);
		jo_str(b, "room_id", g->id);
		return NULL;
	}
	if (!strcmp(op, "peek") || !strcmp(op, "join")) {
		const char *invite = json_str(q, "invite");
		if (!r || r->deleted || !r->invite || empty(invite) || strcmp(invite, r->invite)) return "invalid invite";
		if (!strcmp(op, "join") && !active(r, me)) {
			add_member(r, me, "member");
			char *body = members_body(me, NULL, NULL);
			emit(r, me, "member_added", body, 0, NULL);
			free(body);
		}
		jo_key(b, "groups");
		ja_begin(b);
		info_json(b, r, me);
		ja_end(b);
		return NULL;
	}
	if (!strcmp(op, "avatar_get")) {
		if (!r || r->deleted || (!active(r, me) && !(r->invite && !empty(json_str(q, "invite"))
			&& !strcmp(r->invite, json_str(q, "invite"))))) return "not a member";
		if (!r->image) return "no picture";
		jo_int(b, "avatar_rev", r->avatar_rev);
		sb data = {0};
		static const char *digits = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
		for (int i = 0; i < r->image_len; i += 3) {
			unsigned v = r->image[i] << 16 | (i + 1 < r->image_len ? r->image[i + 1] << 8 : 0)
				| (i + 2 < r->image_len ? r->image[i + 2] : 0);
			char quad[5] = { digits[v >> 18], digits[v >> 12 & 63],
				i + 1 < r->image_len ? digits[v >> 6 & 63] : '=', i + 2 < r->image_len ? digits[v & 63] : '=', 0 };
			sb_put(&data, quad);
		}
		jo_str(b, "avatar_data", data.s ? data.s : "");
		free(data.s);
		return NULL;
	}
	if (!strcmp(op, "common")) {
		const char *other = json_at(members, 0) ? json_at(members, 0)->str : NULL;
		jo_key(b, "rooms");
		ja_begin(b);
		for (groom *g = rooms; g; g = g->next)
			if (active(g, me) && active(g, other)) { ja_sep(b); sb_jstr(b, g->id); }
		ja_end(b);
		return NULL;
	}
	if (!strcmp(op, "sync")) {
		/* Everything after each cursor goes out first as replayed events; rooms named in the cursors
		 * that this account no longer belongs to are gone, and deleted when the room is. */
		json *cursors = json_get(q, "cursors");
		sb gone = {0}, deleted = {0};
		ja_begin(&gone);
		ja_begin(&deleted);
		JSON_EACH(cur, cursors) {
			groom *g = room_find(cur->key);
			if (!g || !active(g, me)) {
				ja_sep(&gone);
				sb_jstr(&gone, cur->key);
				if (g && g->deleted) { ja_sep(&deleted); sb_jstr(&deleted, cur->key); }
			}
		}
		ja_end(&gone);
		ja_end(&deleted);
		jo_key(b, "streams");
		jo_begin(b);
		for (groom *g = rooms; g; g = g->next) {
			if (!active(g, me)) continue;
			json *cur = json_get(cursors, g->id);
			int64_t after = cur && json_int(cur, "stream_created", 0) == g->stream_created ? json_int(cur, "seq", 0) : 0;
			for (gmsg *e = g->journal; e; e = e->next)
				if (e->seq > after) send_event(h, g, e, 1);
			jo_int(b, g->id, g->stream_created);
		}
		jo_end(b);
		jo_raw(b, "gone", gone.s);
		jo_raw(b, "deleted", deleted.s);
		jo_bool(b, "more", 0);
		free(gone.s);
		free(deleted.s);
		return NULL;
	}

	/* The ops below act on a room this account belongs to. */
	gmember *self = active(r, me);
	if (!self) return r && !r->deleted ? "not a member" : "no such group";
	const char *target = json_at(members, 0) ? json_at(members, 0)->str : NULL;

	if (!strcmp(op, "history")) {
		/* The newest `limit` events before the cursor, oldest first, then the cursor of the page. */
		int64_t before = json_int(json_get(q, "before"), "seq", INT64_MAX);
		int limit = (int)json_int(q, "limit", 50), skip = 0, n = 0;
		for (gmsg *e = r->journal; e; e = e->next) n += e->seq < before;
		skip = n > limit ? n - limit : 0;
		int64_t first = 0;
		for (gmsg *e = r->journal; e; e = e->next)
			if (e->seq < before && skip-- <= 0) {
				if (!first) first = e->seq;
				send_event(h, r, e, 1);
			}
		jo_key(b, "before");
		jo_begin(b);
		jo_int(b, "seq", first ? first : (before == INT64_MAX ? 0 : before));
		jo_int(b, "stream_created", r->stream_created);
		jo_end(b);
		jo_bool(b, "more", n > limit);
		put_streams(b, r);
		return NULL;
	}
	if (!strcmp(op, "members")) {
		int64_t after = json_int(q, "after", 0), limit = json_int(q, "limit", 100), i = 0;
		jo_key(b, "member_list");
		ja_begin(b);
		for (gmember *m = r->members; m; m = m->next) {
			if (m->gone) continue;
			if (i >= after && i < after + limit) {
				ja_sep(b);
				jo_begin(b);
				jo_str(b, "user_id", m->user);
				jo_str(b, "role", m->role);
				jo_int(b, "joined_at", m->joined_at);
				jo_end(b);
			}
			i++;
		}
		ja_end(b);
		jo_bool(b, "more", after + limit < i);
		jo_int(b, "after", after + limit);
		return NULL;
	}
	if (!strcmp(op, "notify")) {
		self->notify = json_bool(q, "on", 1);
		return NULL;
	}
	if (!strcmp(op, "post")) {
		gmsg *e = journal_find(r, json_str(q, "message_id"));
		if (!e) return "no such message";
		send_event(h, r, e, 1);
		return NULL;
	}
	if (!strcmp(op, "reactions")) {
		jo_key(b, "reactions");
		ja_begin(b);
		JSON_EACH(id, json_get(q, "message_ids")) {
			gmsg *e = journal_find(r, id->str);
			if (!e) continue;
			int counts[MAX_OPTIONS] = {0};
			gvote *mine = NULL;
			for (gvote *v = e->votes; v; v = v->next) {
				for (int i = 0; i < v->n; i++) counts[v->options[i]]++;
				if (!strcmp(v->user, me)) mine = v;
			}
			ja_sep(b);
			jo_begin(b);
			jo_str(b, "message_id", e->id);
			jo_raw(b, "counts", "{}");
			jo_raw(b, "mine", "[]");
			if (e->options) {
				jo_key(b, "votes");
				ja_begin(b);
				for (int i = 0; i < e->options; i++) { ja_sep(b); sb_printf(b, "%d", counts[i]); }
				ja_end(b);
				jo_key(b, "my_votes");
				ja_begin(b);
				for (int i = 0; mine && i < mine->n; i++) { ja_sep(b); sb_printf(b, "%d", mine->options[i]); }
				ja_end(b);
			}
			jo_end(b);
		}
		ja_end(b);
		return NULL;
	}
	if (!strcmp(op, "invite")) {
		if (!manages(r, me)) return "not allowed";
		if (!r->invite || json_bool(q, "revoke", 0)) {
			free(r->invite);
			r->invite = new_secret(12);
		}
		jo_str(b, "invite", r->invite);
		return NULL;
	}
	if (!strcmp(op, "leave")) {
		if (!strcmp(self->role, "owner")) return "transfer ownership first";
		drop(r, me, self);
		return NULL;
	}
	if (!strcmp(op, "delete")) {
		if (strcmp(self->role, "owner")) return "not allowed";
		emit(r, me, "group_deleted", "{}", 0, NULL);
		r->deleted = 1;
		return NULL;
	}
	if (!strcmp(op, "add")) {
		if (strcmp(r->add_by, "members") && !manages(r, me)) return "not allowed";
		sb applied = {0};
		ja_begin(&applied);
		JSON_EACH(u, members)
			if (account_find(u->str) && !active(r, u->str)) {
				add_member(r, u->str, "member");
				ja_sep(&applied);
				sb_jstr(&applied, u->str);
			}
		ja_end(&applied);
		if (strcmp(applied.s, "[]")) {
			sb body = {0};
			jo_begin(&body);
			jo_raw(&body, "members", applied.s);
			jo_end(&body);
			emit(r, me, "member_added", body.s, 0, NULL);
			free(body.s);
		}
		jo_raw(b, "members", applied.s);
		free(applied.s);
		return NULL;
	}
	if (!strcmp(op, "remove")) {
		gmember *m = active(r, target);
		if (!m) return "not a member";
		if (!strcmp(m->role, "owner") || (strcmp(target, me) && !manages(r, me))) return "not allowed";
		drop(r, me, m);
		return NULL;
	}
	if (!strcmp(op, "role")) {
		gmember *m = active(r, target);
		const char *role = json_str(q, "role");
		if (!m) return "not a member";
		if (strcmp(self->role, "owner") || m == self) return "not allowed";
		if (empty(role) || (strcmp(role, "owner") && strcmp(role, "admin") && strcmp(role, "operator")
			&& strcmp(role, "member"))) return "unknown role";
		if (!strcmp(role, "owner")) {
			/* Ownership moves: the old owner stays on as an admin. */
			set_str(&m->role, "owner");
			set_str(&self->role, "admin");
			set_str(&r->owner, target);
			char *body = members_body(target, NULL, target);
			emit(r, me, "owner_changed", body, 0, NULL);
			free(body);
			body = members_body(me, "admin", NULL);
			emit(r, me, "role_changed", body, 0, NULL);
			free(body);
			return NULL;
		}
		set_str(&m->role, role);
		char *body = members_body(target, role, NULL);
		emit(r, me, "role_changed", body, 0, NULL);
		free(body);
		return NULL;
	}
	if (!strcmp(op, "meta")) {
		const char *name = json_str(q, "name"), *desc = json_str(q, "desc");
		if (!manages(r, me)) return "not allowed";
		if (too_long(name, NAME_MAX_LEN)) return "name too long";
		if (too_long(desc, DESC_MAX_LEN)) return "description too long";
		if (!empty(name)) set_str(&r->name, name);
		if (desc) set_str(&r->desc, desc);
		if (json_bool(q, "clear_desc", 0)) { free(r->desc); r->desc = NULL; }
		if (json_str(q, "access")) set_str(&r->access, json_str(q, "access"));
		if (json_str(q, "add_by")) set_str(&r->add_by, json_str(q, "add_by"));
		sb body = {0};
		meta_body(&body, r);
		emit(r, me, "meta_changed", body.s, 0, NULL);
		free(body.s);
		return NULL;
	}
	if (!strcmp(op, "avatar")) {
		if (!manages(r, me)) return "not allowed";
		json *style = json_get(q, "avatar");
		const char *data = json_str(q, "avatar_data");
		free(r->avatar_kind); free(r->avatar_color); free(r->avatar_emoji); free(r->image);
		r->avatar_kind = r->avatar_color = r->avatar_emoji = NULL;
		r->image = NULL;
		r->image_len = 0;
		if (data) {
			/* base64 → the image bytes */
			r->image = malloc(strlen(data) / 4 * 3 + 3);
			unsigned v = 0;
			int bits = 0;
			for (const char *p = data; *p && *p != '='; p++) {
				const char *at = strchr("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/", *p);
				if (!at) continue;
				v = v << 6 | (unsigned)(at - "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");
				if ((bits += 6) >= 8) r->image[r->image_len++] = (unsigned char)(v >> (bits -= 8));
			}
			r->avatar_kind = xstrdup("image");
		} else if (style) {
			r->avatar_kind = json_str(style, "kind") ? xstrdup(json_str(style, "kind")) : NULL;
			r->avatar_color = json_str(style, "color") ? xstrdup(json_str(style, "color")) : NULL;
			r->avatar_emoji = json_str(style, "emoji") ? xstrdup(json_str(style, "emoji")) : NULL;
		}
		r->avatar_rev++;
		sb body = {0};
		meta_body(&body, r);
		emit(r, me, "meta_changed", body.s, 0, NULL);
		free(body.s);
		avatar_json(b, r);
		return NULL;
	}
	return "unknown op";
}

EXPORT int Quatezo_GroupsSupported(uint64_t h)
{
	LOCK();
	client *c = client_get(h);
	int on = c && json_bool(c->config, "groups", 0);
	UNLOCK();
	return on;
}

EXPORT int Quatezo_EncryptedGroupsSupported(uint64_t h)
{
	(void)h;
	return 0;
}

EXPORT int Quatezo_GroupIsEncrypted(uint64_t h, const char *room_id)
{
	(void)h;
	(void)room_id;
	return 0;
}

/* Answers {"type":"result","result":{"req_id","op","ok",...}} on the Group callback. */
EXPORT char *Quatezo_GroupOp(uint64_t h, const char *op_json)
{
	LOCK();
	client *c = client_conn(h);
	json *q = json_parse(op_json);
	const char *op = json_str(q, "op");
	if (!c || !op) {
		json_free(q);
		UNLOCK();
		return NULL;
	}
	char *req = new_id("req");
	sb fields = {0};
	const char *error = run_op(c, h, op, q, &fields);
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, "type", "result");
	jo_key(&b, "result");
	jo_begin(&b);
	jo_str(&b, "req_id", req);
	jo_str(&b, "op", op);
	jo_bool(&b, "ok", !error);
	if (error) jo_str(&b, "error", error);
	else if (fields.s) { sb_put(&b, ","); sb_put(&b, fields.s); }
	jo_end(&b);
	jo_end(&b);
	post(h, CB_GROUP, S(b.s), N(), NULL, 0);
	free(b.s);
	free(fields.s);
	json_free(q);
	UNLOCK();
	return req;
}

/* The file is read (it must exist) and kept among the server's files as the room's, where
 * DownloadChannelMedia finds it and files it by the meta's type; the block is the meta with the
 * server's file id and size. */
EXPORT char *Quatezo_UploadPostFile(uint64_t h, const char *room_id, const char *local_path, const char *meta_json)
{
	LOCK();
	client *c = client_conn(h);
	json *meta = json_parse(meta_json);
	char *id = new_id("pf");
	long size = c && active(room_find(room_id), c->username) && meta && meta->type == J_OBJ
		? store_file(id, local_path, c->username, room_id, json_str(meta, "type")) : -1;
	if (size < 0) {
		free(id);
		json_free(meta);
		UNLOCK();
		return NULL;
	}
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, "file_id", id);
	jo_int(&b, "size", size);
	JSON_EACH(m, meta)
		if (strcmp(m->key, "file_id") && strcmp(m->key, "size")) {
			char *raw = json_dump(m);
			jo_raw(&b, m->key, raw);
			free(raw);
		}
	jo_end(&b);
	free(id);
	json_free(meta);
	UNLOCK();
	char *out = ret_str(b.s);
	free(b.s);
	return out;
}

/* A post: in a channel only its owner and admins post. The sending handle gets {"type":"sent"};
 * every other handle of every member gets the post event. Returns the post's message id. */
static char *send_post(uint64_t h, const char *room_id, const char *text, const char *entities_json,
	const char *media_json, const char *poll_json)
{
	LOCK();
	client *c = client_conn(h);
	groom *r = room_find(room_id);
	json *entities = json_parse(entities_json), *media = json_parse(media_json), *poll = json_parse(poll_json);
	char *id = NULL;
	if (c && active(r, c->username) && (strcmp(r->type, "channel") || manages(r, c->username))
		&& (!poll_json || json_len(json_get(poll, "options")) > 0)) {
		sb body = {0};
		jo_begin(&body);
		jo_key(&body, "post");
		jo_begin(&body);
		jo_str(&body, "text", text ? text : "");
		if (entities && entities->type == J_ARR) jo_raw(&body, "entities", entities_json);
		if (media && media->type == J_ARR) jo_raw(&body, "media", media_json);
		if (poll) jo_raw(&body, "poll", poll_json);
		jo_end(&body);
		jo_end(&body);
		gmsg *e = emit(r, c->username, "post", body.s, h, NULL);
		free(body.s);
		int options = json_len(json_get(poll, "options"));
		e->options = options > MAX_OPTIONS ? MAX_OPTIONS : options;
		e->multiple = json_bool(poll, "multiple", 0);
		sb sent = {0};
		jo_begin(&sent);
		jo_str(&sent, "type", "sent");
		jo_str(&sent, "message_id", e->id);
		jo_int(&sent, "seq", e->seq);
		jo_end(&sent);
		post(h, CB_GROUP, S(sent.s), N(), NULL, 0);
		free(sent.s);
		id = ret_str(e->id);
	}
	json_free(entities);
	json_free(media);
	json_free(poll);
	UNLOCK();
	return id;
}

EXPORT char *Quatezo_SendPost(uint64_t h, const char *room_id, const char *text, const char *entities_json,
	const char *media_json)
{
	return send_post(h, room_id, text, entities_json, media_json, NULL);
}

EXPORT char *Quatezo_SendPollPost(uint64_t h, const char *room_id, const char *text, const char *entities_json,
	const char *media_json, const char *poll_json)
{
	return send_post(h, room_id, text, entities_json, media_json, poll_json);
}

/* {"message_id","option"[,"remove"]} casts or withdraws one option; {"message_id","options":[...]}
 * sets the whole choice. The server counts these; with "open" the choice also goes to the members
 * as a vote event. Returns the vote's id. */
EXPORT char *Quatezo_SendVoteJSON(uint64_t h, const char *room_id, const char *vote_json)
{
	LOCK();
	client *c = client_conn(h);
	groom *r = room_find(room_id);
	json *v = json_parse(vote_json);
	gmsg *e = c && active(r, c->username) ? journal_find(r, json_str(v, "message_id")) : NULL;
	char *id = NULL;
	if (e && e->options) {
		gvote *mine = e->votes;
		while (mine && strcmp(mine->user, c->username)) mine = mine->next;
		if (!mine) {
			mine = calloc(1, sizeof *mine);
			mine->user = xstrdup(c->username);
			mine->next = e->votes;
			e->votes = mine;
		}
		json *options = json_get(v, "options");
		int option = (int)json_int(v, "option", -1);
		if (options) {
			mine->n = 0;
			JSON_EACH(o, options)
				if (o->type == J_NUM && o->num >= 0 && o->num < e->options && mine->n < MAX_OPTIONS)
					mine->options[mine->n++] = (int)o->num;
		} else if (option >= 0 && option < e->options) {
			int at = -1;
			for (int i = 0; i < mine->n; i++) if (mine->options[i] == option) at = i;
			if (json_bool(v, "remove", 0)) {
				if (at >= 0) mine->options[at] = mine->options[--mine->n];
			} else if (at < 0) {
				if (!e->multiple) mine->n = 0;
				mine->options[mine->n++] = option;
			}
		}
		if (json_bool(v, "open", 0)) {
			sb body = {0};
			jo_begin(&body);
			jo_raw(&body, "vote", vote_json);
			jo_end(&body);
			id = ret_str(emit(r, c->username, "vote", body.s, 0, NULL)->id);
			free(body.s);
		} else {
			char *fresh = new_id("gv");
			id = ret_str(fresh);
			free(fresh);
		}
	}
	json_free(v);
	UNLOCK();
	return id;
}

/* A post's edit or delete as the event of that kind, {"<kind>":{"message_id","role",<more fields>}},
 * from a present member to every member's handles; NULL (nothing sent) when the post is unknown or
 * the member may not: an edit is its author's in a group and an owner's or admin's in a channel, a
 * delete its author's or an owner's or admin's. Lock held; returns the event's id. */
static char *post_change(uint64_t h, const char *room_id, const char *message_id, const char *kind, const char *more)
{
	client *c = client_conn(h);
	groom *r = room_find(room_id);
	gmember *m = c ? active(r, c->username) : NULL;
	gmsg *e = m ? journal_find(r, message_id) : NULL;
	if (!e || strcmp(e->kind, "post")) return NULL;
	int author = !strcmp(e->sender, m->user);
	if (!strcmp(kind, "edit") ? (strcmp(r->type, "channel") ? !author : !manages(r, m->user))
		: !author && !manages(r, m->user)) return NULL;
	sb body = {0};
	jo_begin(&body);
	jo_key(&body, kind);
	jo_begin(&body);
	jo_str(&body, "message_id", e->id);
	jo_str(&body, "role", m->role);
	if (more) { sb_put(&body, ","); sb_put(&body, more); }
	jo_end(&body);
	jo_end(&body);
	char *id = ret_str(emit(r, m->user, kind, body.s, 0, NULL)->id);
	free(body.s);
	return id;
}

EXPORT char *Quatezo_SendPostEdit(uint64_t h, const char *room_id, const char *message_id, const char *text,
	const char *entities_json, const char *media_json)
{
	if (!text) return NULL;
	LOCK();
	json *entities = json_parse(entities_json), *media = json_parse(media_json);
	sb more = {0};
	jo_str(&more, "text", text);
	if (entities && entities->type == J_ARR) jo_raw(&more, "entities", entities_json);
	if (media && media->type == J_ARR) jo_raw(&more, "media", media_json);
	char *id = post_change(h, room_id, message_id, "edit", more.s);
	free(more.s);
	json_free(entities);
	json_free(media);
	UNLOCK();
	return id;
}

EXPORT char *Quatezo_DeleteGroupMessage(uint64_t h, const char *room_id, const char *message_id)
{
	LOCK();
	char *id = post_change(h, room_id, message_id, "delete", NULL);
	UNLOCK();
	return id;
}

/* Typing reaches the other members' connected handles as {"type":"typing","room","user","state"}
 * ("typing" or "stopped"); nothing keeps it. 0 when sent. */
EXPORT int Quatezo_SendGroupTyping(uint64_t h, const char *room_id, int typing)
{
	LOCK();
	client *c = client_conn(h);
	groom *r = room_find(room_id);
	int ok = c && active(r, c->username);
	if (ok) {
		sb b = {0};
		jo_begin(&b);
		jo_str(&b, "type", "typing");
		jo_str(&b, "room", r->id);
		jo_str(&b, "user", c->username);
		jo_str(&b, "state", typing ? "typing" : "stopped");
		jo_end(&b);
		for (gmember *m = r->members; m; m = m->next)
			if (!m->gone && strcmp(m->user, c->username)) post_user(m->user, 0, 0, CB_GROUP, S(b.s), N(), NULL, 0);
		free(b.s);
	}
	UNLOCK();
	return ok ? 0 : 1;
}

/* ── Encrypted groups are not offered (EncryptedGroupsSupported is 0): each of their routes fails,
 * with NULL. */

EXPORT char *Quatezo_CreateEncryptedGroup(uint64_t h, const char *name, const char *desc, const char *members_json)
{
	(void)h; (void)name; (void)desc; (void)members_json;
	return NULL;
}

EXPORT char *Quatezo_OpenGroupCard(uint64_t h, const char *room_id, const char *sealed_card)
{
	(void)h; (void)room_id; (void)sealed_card;
	return NULL;
}

EXPORT char *Quatezo_OpenGroupCardWithLink(uint64_t h, const char *room_id, const char *sealed_card,
	const char *link_key)
{
	(void)h; (void)room_id; (void)sealed_card; (void)link_key;
	return NULL;
}

EXPORT char *Quatezo_OpenGroupPicture(uint64_t h, const char *room_id, const char *sealed_card,
	const char *sealed_base64)
{
	(void)h; (void)room_id; (void)sealed_card; (void)sealed_base64;
	return NULL;
}

EXPORT char *Quatezo_GroupLinkKey(uint64_t h, const char *room_id)
{
	(void)h; (void)room_id;
	return NULL;
}

EXPORT char *Quatezo_SetGroupCard(uint64_t h, const char *room_id, const char *card_json)
{
	(void)h; (void)room_id; (void)card_json;
	return NULL;
}

EXPORT char *Quatezo_SetGroupPicture(uint64_t h, const char *room_id, const char *image_base64)
{
	(void)h; (void)room_id; (void)image_base64;
	return NULL;
}

EXPORT char *Quatezo_SetGroupPictureStyle(uint64_t h, const char *room_id, const char *color, const char *emoji)
{
	(void)h; (void)room_id; (void)color; (void)emoji;
	return NULL;
}

EXPORT char *Quatezo_RevokeEncryptedGroupLink(uint64_t h, const char *room_id)
{
	(void)h; (void)room_id;
	return NULL;
}

EXPORT char *Quatezo_JoinEncryptedGroup(uint64_t h, const char *room_id, const char *invite, const char *link_key)
{
	(void)h; (void)room_id; (void)invite; (void)link_key;
	return NULL;
}
