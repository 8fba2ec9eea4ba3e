/* Stand-in for the native client library: profiles, avatars and the profile photo gallery, kept by
 * the in-process server of server.c. No network; pictures are kept as given (this stand-in does not
 * scale them, so a thumbnail is the picture itself).
 *
 * A profile view (the "profile" of a ProfileResult) is what ProfileDraft.FromView reads:
 *   {"username","rev", "given_name":{"value","visibility"}, ... "notes", "phones":[{"value","label",
 *    "visibility"}], "email" (owner only), "avatar":{"kind","rev","mime","color","emoji","visibility"},
 *    "media":[{"id"}]}
 * Fields another user may not see are left out. Writes answer with the owner's new view. */
#include "server.h"

#include <stdlib.h>

#define MAX_FIELD 256             /* longest text value a profile field takes                 */
#define MAX_MEDIA 10              /* photos in a gallery                                      */

static const char *const text_fields[] = {
	"given_name", "family_name", "middle_name", "organization", "job_title", "notes"
};
#define TEXT_FIELDS (int)(sizeof text_fields / sizeof *text_fields)

typedef struct photo {
	char *id;
	void *data;
	int len;
	struct photo *next;
} photo;

typedef struct profile {
	char *username;
	int64_t rev;              /* moves on every change of the view                         */
	json *fields;             /* the last SetProfile object: text fields and phones        */
	void *pic;                /* avatar picture, NULL when none                            */
	int pic_len;
	int64_t avatar_rev;       /* moves on every change of the picture                      */
	char *color, *emoji;      /* NULL when none                                            */
	char *visibility;         /* of the avatar: "everyone", "contacts" or "only_me"        */
	photo *media;             /* gallery, in order                                         */
} profile;

/* The profile of a live account (its "profile" slot), made empty on first use (lock held). */
static profile *profile_of(const char *username)
{
	account *a = account_find(username);
	if (!a) return NULL;
	void **slot = account_slot(a, "profile");
	if (!*slot) {
		profile *p = calloc(1, sizeof *p);
		p->username = xstrdup(username);
		p->visibility = xstrdup("everyone");
		*slot = p;
	}
	return *slot;
}

/* Whether viewer may see what owner shows at this visibility. There is no contact book here, so
 * "contacts" keeps a value to its owner, as "only_me" does. */
static int sees(const profile *p, const char *viewer, const char *visibility)
{
	return !strcmp(p->username, viewer) || empty(visibility) || !strcmp(visibility, "everyone");
}

static const char *mime_of(const unsigned char *d, int len)
{
	if (len >= 4 && !memcmp(d, "GIF8", 4)) return "image/gif";
	if (len >= 4 && !memcmp(d, "\x89PNG", 4)) return "image/png";
	if (len >= 2 && d[0] == 0xFF && d[1] == 0xD8) return "image/jpeg";
	if (len >= 12 && !memcmp(d, "RIFF", 4) && !memcmp(d + 8, "WEBP", 4)) return "image/webp";
	return "application/octet-stream";
}

/* The view of p as viewer may see it, appended to b (lock held). */
static void view(sb *b, const profile *p, const char *viewer)
{
	jo_begin(b);
	jo_str(b, "username", p->username);
	jo_int(b, "rev", p->rev);
	for (int i = 0; i < TEXT_FIELDS; i++) {
		json *f = json_get(p->fields, text_fields[i]);
		if (f && f->type == J_OBJ && sees(p, viewer, json_str(f, "visibility"))) {
			char *raw = json_dump(f);
			jo_raw(b, text_fields[i], raw);
			free(raw);
		}
	}
	jo_key(b, "phones");
	ja_begin(b);
	JSON_EACH(ph, json_get(p->fields, "phones")) {
		if (ph->type != J_OBJ || !sees(p, viewer, json_str(ph, "visibility"))) continue;
		char *raw = json_dump(ph);
		ja_sep(b);
		sb_put(b, raw);
		free(raw);
	}
	ja_end(b);
	if (!strcmp(p->username, viewer)) jo_str(b, "email", account_find(p->username)->email);
	if (sees(p, viewer, p->visibility)) {
		jo_key(b, "avatar");
		jo_begin(b);
		const char *mime = p->pic ? mime_of(p->pic, p->pic_len) : NULL;
		jo_str(b, "kind", mime ? (!strcmp(mime, "image/gif") ? "gif" : "photo")
			: p->emoji ? "emoji" : p->color ? "color" : "none");
		jo_int(b, "rev", p->avatar_rev);
		jo_str(b, "mime", mime);
		jo_str(b, "color", p->color);
		jo_str(b, "emoji", p->emoji);
		jo_str(b, "visibility", p->visibility);
		jo_end(b);
	}
	jo_key(b, "media");
	ja_begin(b);
	for (photo *m = p->media; m; m = m->next) {
		ja_sep(b);
		jo_begin(b);
		jo_str(b, "id", m->id);
		jo_end(b);
	}
	ja_end(b);
	jo_end(b);
}

/* Posts a profile reply for req: the owner's view, or the error when there is one (lock held). */
static void reply(uint64_t h, const char *req, const profile *p, const char *error)
{
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, "req_id", req);
	jo_str(&b, "op", error ? "error" : "result");
	if (error) jo_str(&b, "error", error);
	else {
		jo_key(&b, "profile");
		view(&b, p, p->username);
	}
	jo_end(&b);
	post(h, CB_PROFILE_RESULT, S(b.s), N(), NULL, 0);
	free(b.s);
}

/* A nullable string member: NULL for null, absent or "" (lock held). */
static char *opt_str(const json *o, const char *key)
{
	const char *v = json_str(o, key);
	return empty(v) ? NULL : xstrdup(v);
}

/* Why a SetProfile body cannot be taken, NULL when it can. */
static const char *refused(const json *j)
{
	if (!j || j->type != J_OBJ) return "bad_request";
	for (int i = 0; i < TEXT_FIELDS; i++) {
		const char *v = json_str(json_get(j, text_fields[i]), "value");
		if (v && strlen(v) > MAX_FIELD) return "too_long";
	}
	JSON_EACH(ph, json_get(j, "phones")) {
		const char *v = json_str(ph, "value");
		if (v && strlen(v) > MAX_FIELD) return "too_long";
	}
	return NULL;
}

static void drop_picture(profile *p)
{
	if (!p->pic) return;
	free(p->pic);
	p->pic = NULL;
	p->pic_len = 0;
	p->avatar_rev++;
}

EXPORT char *Quatezo_SetProfile(uint64_t h, const char *profile_json)
{
	LOCK();
	client *c = client_conn(h);
	profile *p = c ? profile_of(c->username) : NULL;
	if (!p) { UNLOCK(); return NULL; }
	char *req = new_id("req");
	json *j = json_parse(profile_json);
	const char *error = refused(j);
	if (!error) {
		json_free(p->fields);
		p->fields = j;
		j = NULL;
		json *av = json_get(p->fields, "avatar");
		free(p->color);
		p->color = opt_str(av, "color");
		free(p->emoji);
		p->emoji = opt_str(av, "emoji");
		if (!empty(json_str(av, "visibility"))) set_str(&p->visibility, json_str(av, "visibility"));
		/* The picture goes up with PutAvatar; a profile saved without one drops the stored one. */
		if (!json_bool(av, "photo", 1)) drop_picture(p);
		p->rev++;
	}
	json_free(j);
	reply(h, req, p, error);
	UNLOCK();
	return req;
}

/* One view of username for the handle's user, or the reason there is none (lock held). */
static void lookup_reply(uint64_t h, client *c, const char *req, const char *username, uint64_t cached_rev)
{
	profile *p = profile_of(username);
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, "req_id", req);
	jo_str(&b, "username", username);
	if (!p) {
		jo_str(&b, "op", "error");
		jo_str(&b, "error", "not_found");
	} else if (cached_rev && cached_rev == (uint64_t)p->rev) {
		jo_str(&b, "op", "unchanged");
		jo_int(&b, "rev", p->rev);
	} else {
		jo_str(&b, "op", "result");
		jo_key(&b, "profile");
		view(&b, p, c->username);
	}
	jo_end(&b);
	post(h, CB_PROFILE_RESULT, S(b.s), N(), NULL, 0);
	free(b.s);
}

EXPORT char *Quatezo_GetProfile(uint64_t h, const char *username, uint64_t cached_rev)
{
	LOCK();
	client *c = client_conn(h);
	if (!c || empty(username)) { UNLOCK(); return NULL; }
	char *req = new_id("req");
	lookup_reply(h, c, req, username, cached_rev);
	UNLOCK();
	return req;
}

/* revs_json: {"username": rev held, ...}; the answer holds the views that moved past the rev
 * held, the names whose view did not, and the names with no account. */
EXPORT char *Quatezo_GetProfiles(uint64_t h, const char *revs_json)
{
	LOCK();
	client *c = client_conn(h);
	json *revs = json_parse(revs_json);
	if (!c || !revs || revs->type != J_OBJ) { json_free(revs); UNLOCK(); return NULL; }
	char *req = new_id("req");
	sb views = {0}, same = {0}, missing = {0};
	ja_begin(&views);
	ja_begin(&same);
	ja_begin(&missing);
	JSON_EACH(e, revs) {
		profile *p = profile_of(e->key);
		sb *into = !p ? &missing : e->type == J_NUM && (int64_t)e->num == p->rev ? &same : &views;
		ja_sep(into);
		if (into == &views) view(into, p, c->username);
		else sb_jstr(into, e->key);
	}
	ja_end(&views);
	ja_end(&same);
	ja_end(&missing);
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, "req_id", req);
	jo_str(&b, "op", "results");
	jo_raw(&b, "profiles", views.s);
	jo_raw(&b, "unchanged", same.s);
	jo_raw(&b, "missing", missing.s);
	jo_end(&b);
	post(h, CB_PROFILE_RESULT, S(b.s), N(), NULL, 0);
	free(b.s);
	free(views.s);
	free(same.s);
	free(missing.s);
	json_free(revs);
	UNLOCK();
	return req;
}

static const char *const visibilities[] = { "everyone", "contacts", "only_me" };

/* visibility: -1 leaves it, else an index of visibilities; color NULL leaves the colour. */
static char *put_avatar(uint64_t h, const void *data, int len, int visibility, const char *color)
{
	LOCK();
	client *c = client_conn(h);
	profile *p = c ? profile_of(c->username) : NULL;
	if (!p) { UNLOCK(); return NULL; }
	char *req = new_id("req");
	if (!data || len <= 0 || visibility < -1 || visibility > 2) reply(h, req, p, "bad_request");
	else {
		free(p->pic);
		p->pic = malloc(len);
		memcpy(p->pic, data, len);
		p->pic_len = len;
		p->avatar_rev++;
		if (visibility >= 0) set_str(&p->visibility, visibilities[visibility]);
		if (color) {
			free(p->color);
			p->color = empty(color) ? NULL : xstrdup(color);
		}
		p->rev++;
		reply(h, req, p, NULL);
	}
	UNLOCK();
	return req;
}

EXPORT char *Quatezo_PutAvatar(uint64_t h, const void *data, int len, int visibility)
{
	return put_avatar(h, data, len, visibility, NULL);
}

EXPORT char *Quatezo_PutAvatarOnColor(uint64_t h, const void *data, int len, int visibility, const char *color)
{
	return put_avatar(h, data, len, visibility, color ? color : "");
}

EXPORT char *Quatezo_DeleteAvatar(uint64_t h)
{
	LOCK();
	client *c = client_conn(h);
	profile *p = c ? profile_of(c->username) : NULL;
	if (!p) { UNLOCK(); return NULL; }
	char *req = new_id("req");
	drop_picture(p);
	free(p->color);
	free(p->emoji);
	p->color = p->emoji = NULL;
	p->rev++;
	reply(h, req, p, NULL);
	UNLOCK();
	return req;
}

EXPORT char *Quatezo_GetAvatar(uint64_t h, const char *username, uint64_t cached_rev)
{
	LOCK();
	client *c = client_conn(h);
	if (!c || empty(username)) { UNLOCK(); return NULL; }
	char *req = new_id("req");
	profile *p = profile_of(username);
	int shown = p && p->pic && sees(p, c->username, p->visibility);
	int same = shown && cached_rev && cached_rev == (uint64_t)p->avatar_rev;
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, "req_id", req);
	jo_str(&b, "username", username);
	jo_str(&b, "op", !shown ? "error" : same ? "unchanged" : "avatar");
	if (!shown) jo_str(&b, "error", "not_found");
	else {
		jo_int(&b, "avatar_rev", p->avatar_rev);
		jo_str(&b, "mime", mime_of(p->pic, p->pic_len));
	}
	jo_end(&b);
	post(h, CB_AVATAR_RESULT, S(b.s), N(), shown && !same ? p->pic : NULL, shown && !same ? p->pic_len : 0);
	free(b.s);
	UNLOCK();
	return req;
}

/* ── Profile photo gallery. Changes answer on the profile callback with the new view; pictures
 * come on the profile-media callback. */

EXPORT int Quatezo_ServerSupportsProfileMedia(uint64_t h)
{
	LOCK();
	int yes = client_conn(h) != NULL;
	UNLOCK();
	return yes;
}

EXPORT int Quatezo_ServerProfileMediaItems(uint64_t h)
{
	LOCK();
	int n = client_conn(h) ? MAX_MEDIA : 0;
	UNLOCK();
	return n;
}

static photo *photo_find(const profile *p, const char *id)
{
	for (photo *m = p ? p->media : NULL; m; m = m->next)
		if (id && !strcmp(m->id, id)) return m;
	return NULL;
}

EXPORT char *Quatezo_PutProfileMedia(uint64_t h, const void *data, int len)
{
	LOCK();
	client *c = client_conn(h);
	profile *p = c ? profile_of(c->username) : NULL;
	if (!p) { UNLOCK(); return NULL; }
	char *req = new_id("req");
	photo **end = &p->media;
	int count = 0;
	for (; *end; end = &(*end)->next) count++;
	if (!data || len <= 0) reply(h, req, p, "bad_request");
	else if (count >= MAX_MEDIA) reply(h, req, p, "too_many");
	else {
		photo *m = calloc(1, sizeof *m);
		m->id = new_id("pm");
		m->data = malloc(len);
		memcpy(m->data, data, len);
		m->len = len;
		*end = m;
		p->rev++;
		reply(h, req, p, NULL);
	}
	UNLOCK();
	return req;
}

EXPORT char *Quatezo_DeleteProfileMedia(uint64_t h, const char *media_id)
{
	LOCK();
	client *c = client_conn(h);
	profile *p = c ? profile_of(c->username) : NULL;
	if (!p) { UNLOCK(); return NULL; }
	char *req = new_id("req");
	photo **at = &p->media;
	while (*at && (!media_id || strcmp((*at)->id, media_id))) at = &(*at)->next;
	if (!*at) reply(h, req, p, "not_found");
	else {
		photo *m = *at;
		*at = m->next;
		free(m->id);
		free(m->data);
		free(m);
		p->rev++;
		reply(h, req, p, NULL);
	}
	UNLOCK();
	return req;
}

/* ids_json: every id of the gallery once, in the new order. */
EXPORT char *Quatezo_OrderProfileMedia(uint64_t h, const char *ids_json)
{
	LOCK();
	client *c = client_conn(h);
	profile *p = c ? profile_of(c->username) : NULL;
	if (!p) { UNLOCK(); return NULL; }
	char *req = new_id("req");
	json *ids = json_parse(ids_json);
	int count = 0;
	for (photo *m = p->media; m; m = m->next) count++;
	int ok = ids && ids->type == J_ARR && json_len(ids) == count;
	JSON_EACH(e, ok ? ids : NULL) {
		int repeated = 0;
		for (json *f = ids->child; f != e && e->type == J_STR; f = f->next) repeated |= !strcmp(f->str, e->str);
		if (e->type != J_STR || repeated || !photo_find(p, e->str)) { ok = 0; break; }
	}
	if (ok) {
		/* Each photo is unlinked in turn and appended to the new order. */
		photo *order = NULL, **tail = &order;
		JSON_EACH(e, ids) {
			photo **at = &p->media;
			while (strcmp((*at)->id, e->str)) at = &(*at)->next;
			*tail = *at;
			*at = (*at)->next;
			tail = &(*tail)->next;
		}
		*tail = NULL;
		p->media = order;
		p->rev++;
	}
	reply(h, req, p, ok ? NULL : "bad_request");
	json_free(ids);
	UNLOCK();
	return req;
}

/* One picture of username's gallery on the profile-media callback, as "file" or "thumb". */
static void post_photo(uint64_t h, const char *req, const char *op, const char *username, const profile *p,
	const char *id)
{
	photo *m = photo_find(p, id);
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, "req_id", req);
	jo_str(&b, "op", m ? op : "error");
	if (!m) jo_str(&b, "error", "not_found");
	jo_str(&b, "username", username);
	jo_str(&b, "id", id);
	jo_end(&b);
	post(h, CB_PROFILE_MEDIA_RESULT, S(b.s), N(), m ? m->data : NULL, m ? m->len : 0);
	free(b.s);
}

EXPORT char *Quatezo_GetProfileMedia(uint64_t h, const char *username, const char *media_id)
{
	LOCK();
	if (!client_conn(h) || empty(username) || empty(media_id)) { UNLOCK(); return NULL; }
	char *req = new_id("req");
	post_photo(h, req, "file", username, profile_of(username), media_id);
	UNLOCK();
	return req;
}

EXPORT char *Quatezo_GetProfileMediaThumbs(uint64_t h, const char *username, const char *ids_json)
{
	LOCK();
	json *ids = json_parse(ids_json);
	if (!client_conn(h) || empty(username) || !ids || ids->type != J_ARR) { json_free(ids); UNLOCK(); return NULL; }
	char *req = new_id("req");
	profile *p = profile_of(username);
	JSON_EACH(e, ids)
		if (e->type == J_STR) post_photo(h, req, "thumb", username, p, e->str);
	json_free(ids);
	UNLOCK();
	return req;
}
