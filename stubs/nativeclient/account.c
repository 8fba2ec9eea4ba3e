/* Stand-in for the native client library: an in-process server that every client handle of the
 * process shares; no network, no encryption. This file: the signed-in account (password, e-mail,
 * deletion), its devices (sessions, sign-out, linking) and the key service (key state, safety codes,
 * verification, backup, key reset) as plain server-side state: no key material exists. */
#include "server.h"

#include <stdlib.h>

/* A message sealed to a session whose keys waited, until the session hands it back or loses it. */
typedef struct held {
	char *session, *id;
	struct held *next;
} held;

/* Per-account key state (account slot "keys"). */
typedef struct keys {
	int generation;           /* bumped by ResetKeys: every safety code of the account changes */
	int backup_on;
	char **verified;          /* peers this account has verified                              */
	int nverified;
	char **ready;             /* sessions holding the keys: the first to enable them, then each
	                           * linked, restored or reset one; the others' keys wait           */
	int nready;
	held *held;
} keys;

/* One verification run between two users; `from` started it. */
typedef struct run {
	char *id, *from, *to;
	int accepted, confirmed_from, confirmed_to, done;
	struct run *next;
} run;

/* A linking code shown by one device, for another device of the same account. */
typedef struct linkcode {
	char *code, *username;
	uint64_t h;
	int used;
	struct linkcode *next;
} linkcode;

static run *runs;
static linkcode *links;

static keys *keys_of(account *a)
{
	void **slot = account_slot(a, "keys");
	if (!*slot) *slot = calloc(1, sizeof(keys));
	return *slot;
}

static int listed(char **list, int n, const char *name)
{
	for (int i = 0; i < n; i++)
		if (!strcmp(list[i], name)) return 1;
	return 0;
}

static void list_add(char ***list, int *n, const char *name)
{
	if (listed(*list, *n, name)) return;
	*list = realloc(*list, sizeof **list * (size_t)(*n + 1));
	(*list)[(*n)++] = xstrdup(name);
}

static int is_verified(account *a, const char *peer)
{
	keys *k = keys_of(a);
	return listed(k->verified, k->nverified, peer);
}

static void verify(account *a, const char *peer)
{
	keys *k = keys_of(a);
	list_add(&k->verified, &k->nverified, peer);
}

static void unverify(account *a, const char *peer)
{
	keys *k = keys_of(a);
	for (int i = 0; i < k->nverified; i++)
		if (!strcmp(k->verified[i], peer)) {
			free(k->verified[i]);
			k->verified[i] = k->verified[--k->nverified];
			return;
		}
}

static int codeword_ok(account *a, const char *codeword)
{
	return !empty(codeword) && !strcmp(a->codeword, codeword);
}

/* ── Password, e-mail, deletion: answered on PasswordChanged / EmailChanged / AccountDeleted. */

/* The code word is checked; the old password stops working at once, the caller's session gets new
 * tokens, and the new password comes by the mailed "recovery_redeem" link (IdentityRecoveryRedeem). */
EXPORT int Quatezo_ChangePassword(uint64_t h, const char *codeword)
{
	LOCK();
	client *c = client_conn(h);
	account *a = account_of(c);
	if (!a) { UNLOCK(); return 1; }
	sb b = {0};
	jo_begin(&b);
	if (!codeword_ok(a, codeword)) jo_str(&b, "error", "codeword_wrong");
	else if (empty(a->email)) jo_str(&b, "error", "email_missing");
	else {
		char *password = new_secret(12);
		set_str(&a->password, password);
		free(password);
		free(mail_link("recovery_redeem", a->email, a->username, NULL));
		for (session *s = a->sessions; s; s = s->next)
			if (!strcmp(s->id, c->session_id)) {
				free(s->access);
				free(s->refresh);
				s->access = new_secret(24);
				s->refresh = new_secret(24);
				set_str(&c->token, s->access);
				jo_str(&b, "status", "link_sent");
				session_json(&b, s);
			}
	}
	jo_end(&b);
	post(h, CB_PASSWORD_CHANGED, S(b.s), N(), NULL, 0);
	free(b.s);
	UNLOCK();
	return 0;
}

/* Mails an "email_change" link to the new address; IdentityChangeEmailConfirm completes it. */
EXPORT int Quatezo_ChangeEmail(uint64_t h, const char *new_email, const char *codeword)
{
	LOCK();
	account *a = account_of(client_conn(h));
	if (!a) { UNLOCK(); return 1; }
	const char *at = new_email ? strchr(new_email, '@') : NULL;
	const char *error = !codeword_ok(a, codeword) ? "codeword_wrong"
		: !at || at == new_email || !at[1] || strchr(new_email, '/') ? "email_invalid" : NULL;
	if (!error) free(mail_link("email_change", new_email, a->username, new_email));
	post(h, CB_EMAIL_CHANGED, S(error ? "" : "confirmation_sent", error ? error : ""), N(), NULL, 0);
	UNLOCK();
	return 0;
}

/* Ends every handle of a session (NULL: of the whole account) with Disconnect(reason). */
static void disconnect(account *a, const char *session_id, const char *reason)
{
	for (client *c = clients; c; c = c->next)
		if (c->connected && c->username && !strcmp(c->username, a->username)
			&& (!session_id || (c->session_id && !strcmp(c->session_id, session_id)))) {
			c->connected = 0;
			post(c->id, CB_DISCONNECT, S(reason), N(), NULL, 0);
		}
	if (!user_online(a->username)) a->last_seen_ms = now_ms();
}

/* A deleted account keeps its name but can no longer sign in or connect; its other handles are
 * disconnected. */
EXPORT int Quatezo_DeleteAccount(uint64_t h, int confirm)
{
	LOCK();
	client *c = client_conn(h);
	account *a = account_of(c);
	if (!a || confirm != 1) { UNLOCK(); return 1; }
	post(h, CB_ACCOUNT_DELETED, S("deleted"), N(), NULL, 0);
	c->connected = 0;
	disconnect(a, NULL, "account_deleted");
	a->deleted = 1;
	UNLOCK();
	return 0;
}

/* ── Sessions: the account's signed-in devices. */

/* Removes a session of the account (its tokens stop working) and disconnects its handles. */
static int end_session(account *a, const char *session_id, const char *reason)
{
	for (session **at = &a->sessions; *at; at = &(*at)->next)
		if (!strcmp((*at)->id, session_id)) {
			session *s = *at;
			*at = s->next;
			disconnect(a, s->id, reason);
			free(s->id);
			free(s->access);
			free(s->refresh);
			free(s->label);
			free(s->platform);
			free(s->app_version);
			free(s);
			return 1;
		}
	return 0;
}

EXPORT int Quatezo_IdentityLogout(uint64_t h, const char *session_id)
{
	LOCK();
	account *a = account_of(client_conn(h));
	int ok = a && !empty(session_id) && end_session(a, session_id, "logged_out");
	UNLOCK();
	return ok ? 0 : 1;
}

/* {"sessions":[{"session_id","label","platform","app_version","created_at","current","online"}]} */
EXPORT char *Quatezo_Sessions(uint64_t h)
{
	LOCK();
	client *c = client_conn(h);
	account *a = account_of(c);
	if (!a) { UNLOCK(); return NULL; }
	sb b = {0};
	jo_begin(&b);
	jo_key(&b, "sessions");
	ja_begin(&b);
	for (session *s = a->sessions; s; s = s->next) {
		int online = 0;
		FOR_USER_HANDLES(x, a->username) online |= x->session_id && !strcmp(x->session_id, s->id);
		ja_sep(&b);
		jo_begin(&b);
		jo_str(&b, "session_id", s->id);
		jo_str(&b, "label", s->label);
		jo_str(&b, "platform", s->platform);
		jo_str(&b, "app_version", s->app_version);
		jo_int(&b, "created_at", s->created_ms);
		jo_bool(&b, "current", !strcmp(s->id, c->session_id));
		jo_bool(&b, "online", online);
		jo_end(&b);
	}
	ja_end(&b);
	jo_end(&b);
	UNLOCK();
	return b.s;
}

/* Whether the handle named the session in E2EEKeepSessions (client slot "keep": a JSON array). */
static int kept(client *c, const char *session_id)
{
	json *keep = *client_slot(c, "keep");
	JSON_EACH(e, keep)
		if (e->type == J_STR && !strcmp(e->str, session_id)) return 1;
	return 0;
}

/* {"wipe","confirm":"codeword"|"email","session_id"|"all_others","codeword"}: ends another session
 * of the account, or all but this one and those kept. Confirmed by e-mail, the service mails a
 * "remote_logout" link instead, which it redeems on its web page (not in this library). */
EXPORT char *Quatezo_RemoteLogout(uint64_t h, const char *request_json)
{
	LOCK();
	client *c = client_conn(h);
	account *a = account_of(c);
	json *req = json_parse(request_json);
	if (!a || !req) { json_free(req); UNLOCK(); return NULL; }
	const char *target = json_str(req, "session_id");
	int all = json_bool(req, "all_others", 0);
	const char *reason = json_bool(req, "wipe", 0) ? "remote_wipe" : "remote_logout";
	const char *confirm = json_str(req, "confirm");
	sb b = {0};
	jo_begin(&b);
	if (!all && (empty(target) || !strcmp(target, c->session_id))) jo_str(&b, "error", "session_not_found");
	else if (confirm && !strcmp(confirm, "email")) {
		if (empty(a->email)) jo_str(&b, "error", "email_missing");
		else {
			free(mail_link("remote_logout", a->email, a->username, request_json));
			jo_str(&b, "status", "confirmation_sent");
		}
	} else if (!codeword_ok(a, json_str(req, "codeword"))) jo_str(&b, "error", "codeword_wrong");
	else {
		int ended = 0;
		for (session *s = a->sessions, *next; s; s = next) {
			next = s->next;
			if (all ? strcmp(s->id, c->session_id) && !kept(c, s->id) : !strcmp(s->id, target))
				ended += end_session(a, s->id, reason);
		}
		if (!ended) jo_str(&b, "error", "session_not_found");
		else {
			jo_str(&b, "status", "signed_out");
			jo_int(&b, "count", ended);
		}
	}
	jo_end(&b);
	json_free(req);
	UNLOCK();
	return b.s;
}

EXPORT int Quatezo_E2EEKeepSessions(uint64_t h, const char *sessions_json)
{
	LOCK();
	client *c = client_conn(h);
	json *keep = json_parse(sessions_json);
	if (!c || !keep || keep->type != J_ARR) { json_free(keep); UNLOCK(); return 0; }
	json **slot = (json **)client_slot(c, "keep");
	json_free(*slot);
	*slot = keep;
	UNLOCK();
	return 1;
}

/* There are no keys to leave: fails (0). */
EXPORT int Quatezo_E2EELeave(uint64_t h)
{
	(void)h;
	return 0;
}

/* ── Key state and device linking. */

/* "" before EnableE2EE; "ready" for a session that holds the account's keys; "waiting" for a later
 * session until another device accepts its link code, its backup is restored or its keys are reset. */
static const char *key_state(client *c)
{
	account *a = c->e2ee_enabled ? account_find(c->e2ee_user) : NULL;
	if (!c->e2ee_enabled) return "";
	return a && !listed(keys_of(a)->ready, keys_of(a)->nready, c->e2ee_session) ? "waiting" : "ready";
}

void keys_enabled(client *c)
{
	account *a = account_find(c->e2ee_user);
	if (a && !keys_of(a)->nready) list_add(&keys_of(a)->ready, &keys_of(a)->nready, c->e2ee_session);
}

/* The session now holds the keys; its handles hear "ready". */
static void keys_given(account *a, const char *session_id)
{
	keys *k = keys_of(a);
	if (empty(session_id) || listed(k->ready, k->nready, session_id)) return;
	list_add(&k->ready, &k->nready, session_id);
	FOR_USER_HANDLES(c, a->username)
		if (c->e2ee_enabled && !strcmp(c->e2ee_session, session_id)) post(c->id, CB_E2EE_STATE, S("ready"), N(), NULL, 0);
}

/* Takes the session's held item with that id (all of them for a NULL id); how many were taken. */
static int unhold(keys *k, const char *session_id, const char *id)
{
	int taken = 0;
	for (held **at = &k->held; *at;) {
		held *x = *at;
		if (!strcmp(x->session, session_id) && (!id || !strcmp(x->id, id))) {
			*at = x->next;
			free(x->session);
			free(x->id);
			free(x);
			taken++;
		} else at = &x->next;
	}
	return taken;
}

int sealed(client *c, const char *message_json)
{
	if (strcmp(key_state(c), "waiting")) return 0;
	json *m = json_parse(message_json);
	held *x = calloc(1, sizeof *x);
	x->session = xstrdup(c->e2ee_session);
	x->id = xstrdup(json_str(m, "message_id"));
	keys *k = keys_of(account_find(c->e2ee_user));
	x->next = k->held;
	k->held = x;
	post(c->id, CB_E2EE_PENDING, S(json_str(m, "sender"), json_str(m, "target"), x->id, "message"), N(json_int(m, "ts", 0)),
		message_json, (int)strlen(message_json));
	json_free(m);
	return 1;
}

/* A payload Pending carried comes as the message once the session's keys are ready (1); before that,
 * or for an item it was not given or lost to a key reset, it fails (0). */
EXPORT int Quatezo_E2EESubmitHeld(uint64_t h, const void *payload, int payload_len)
{
	LOCK();
	client *c = client_conn(h);
	char *text = payload && payload_len > 0 ? strndup(payload, (size_t)payload_len) : NULL;
	json *m = json_parse(text);
	const char *id = json_str(m, "message_id");
	account *a = c ? account_find(c->e2ee_user) : NULL;
	int ok = a && id && !strcmp(key_state(c), "ready") && unhold(keys_of(a), c->e2ee_session, id);
	if (ok) post(h, CB_MESSAGE_JSON, S(text), N(), NULL, 0);
	json_free(m);
	free(text);
	UNLOCK();
	return ok;
}

EXPORT char *Quatezo_E2EEState(uint64_t h)
{
	LOCK();
	client *c = client_get(h);
	char *state = c ? ret_str(key_state(c)) : NULL;
	UNLOCK();
	return state;
}

/* A code for another device of the account to accept, "quatezo-link:" and a secret. */
EXPORT char *Quatezo_E2EELinkCode(uint64_t h)
{
	LOCK();
	client *c = client_conn(h);
	if (!c) { UNLOCK(); return NULL; }
	linkcode *l = calloc(1, sizeof *l);
	char *secret = new_secret(12);
	sb b = {0};
	sb_printf(&b, "quatezo-link:%s", secret);
	free(secret);
	l->code = b.s;
	l->username = xstrdup(c->username);
	l->h = h;
	l->next = links;
	links = l;
	UNLOCK();
	return ret_str(l->code);
}

/* Accepted once, by another device of the same account; the session that showed it gets the keys. */
EXPORT int Quatezo_E2EEAcceptLink(uint64_t h, const char *code)
{
	LOCK();
	client *c = client_conn(h);
	linkcode *found = NULL;
	for (linkcode *l = links; l && c && !empty(code); l = l->next)
		if (!l->used && l->h != h && !strcmp(l->code, code) && !strcmp(l->username, c->username)) found = l;
	client *shown = found ? client_get(found->h) : NULL;
	if (found) found->used = 1;
	if (shown) keys_given(account_of(c), shown->e2ee_session);
	UNLOCK();
	return found ? 1 : 0;
}

/* ── Safety codes and verification. */

/* A number stream both sides of a pair derive alike: from the two names in order, each with its key
 * generation, and an optional run id. */
static uint64_t pair_seed(account *x, account *y, const char *extra)
{
	account *lo = strcmp(x->username, y->username) < 0 ? x : y, *hi = lo == x ? y : x;
	sb b = {0};
	sb_printf(&b, "%s|%d|%s|%d|%s", lo->username, keys_of(lo)->generation, hi->username, keys_of(hi)->generation,
		extra ? extra : "");
	uint64_t seed = 1469598103934665603ULL;
	for (const char *p = b.s; *p; p++) seed = (seed ^ (unsigned char)*p) * 1099511628211ULL;
	free(b.s);
	return seed;
}

static unsigned draw(uint64_t *state, unsigned range)
{
	uint64_t z = (*state += 0x9E3779B97F4A7C15ULL);
	z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ULL;
	z = (z ^ (z >> 27)) * 0x94D049BB133111EBULL;
	return (unsigned)((z ^ (z >> 31)) % range);
}

/* count characters drawn from alphabet for the pair; NULL when the peer names no account. */
static char *pair_text(uint64_t h, const char *peer, const char *alphabet, int count)
{
	LOCK();
	account *a = account_of(client_conn(h)), *p = a ? account_find(peer) : NULL;
	char *out = NULL;
	if (p && p != a) {
		uint64_t state = pair_seed(a, p, NULL);
		out = malloc((size_t)count + 1);
		for (int i = 0; i < count; i++) out[i] = alphabet[draw(&state, (unsigned)strlen(alphabet))];
		out[count] = 0;
	}
	UNLOCK();
	return out;
}

EXPORT char *Quatezo_SafetyCode(uint64_t h, const char *peer) { return pair_text(h, peer, "0123456789", 60); }

EXPORT char *Quatezo_SafetyBoard(uint64_t h, const char *peer) { return pair_text(h, peer, "KQRBNPkqrbnp.", 64); }

/* E2EEVerify {"peer","event","id"[,"pieces"]} to the user's handles, about `peer`. */
static void verify_event(const char *user, const char *peer, const char *event, const char *id, const char *pieces)
{
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, "peer", peer);
	jo_str(&b, "event", event);
	jo_str(&b, "id", id);
	if (pieces) jo_raw(&b, "pieces", pieces);
	jo_end(&b);
	post_user(user, 0, 1, CB_E2EE_VERIFY, S(b.s), N(), NULL, 0);
	free(b.s);
}

static void verify_both(run *r, const char *event, const char *pieces)
{
	verify_event(r->from, r->to, event, r->id, pieces);
	verify_event(r->to, r->from, event, r->id, pieces);
}

/* The open run with that id between the user and the peer, either way round. */
static run *run_of(const char *id, const char *user, const char *peer)
{
	for (run *r = runs; r && !empty(id) && peer; r = r->next)
		if (!r->done && !strcmp(r->id, id) && ((!strcmp(r->from, user) && !strcmp(r->to, peer))
			|| (!strcmp(r->from, peer) && !strcmp(r->to, user))))
			return r;
	return NULL;
}

/* The peer's handles get "incoming"; the answer is the run id. */
EXPORT char *Quatezo_E2EEVerifyStart(uint64_t h, const char *peer)
{
	LOCK();
	client *c = client_conn(h);
	account *p = c ? account_find(peer) : NULL;
	if (!p || !strcmp(p->username, c->username)) { UNLOCK(); return NULL; }
	run *r = calloc(1, sizeof *r);
	r->id = new_id("ver");
	r->from = xstrdup(c->username);
	r->to = xstrdup(peer);
	r->next = runs;
	runs = r;
	verify_event(r->to, r->from, "incoming", r->id, NULL);
	UNLOCK();
	return ret_str(r->id);
}

/* The asked side accepts: both get the same six pieces, drawn from the pair's keys and the run. */
EXPORT int Quatezo_E2EEVerifyAccept(uint64_t h, const char *peer, const char *id)
{
	LOCK();
	client *c = client_conn(h);
	run *r = c ? run_of(id, c->username, peer) : NULL;
	account *x = r ? account_find(r->from) : NULL, *y = r ? account_find(r->to) : NULL;
	if (!x || !y || r->accepted || strcmp(r->to, c->username)) { UNLOCK(); return 0; }
	r->accepted = 1;
	uint64_t state = pair_seed(x, y, r->id);
	sb b = {0};
	ja_begin(&b);
	for (int i = 0; i < 6; i++) {
		ja_sep(&b);
		jo_begin(&b);
		jo_int(&b, "k", draw(&state, 6));
		jo_int(&b, "c", draw(&state, 8));
		jo_end(&b);
	}
	ja_end(&b);
	verify_both(r, "pieces", b.s);
	free(b.s);
	UNLOCK();
	return 1;
}

/* A mismatch fails the run for both; once both sides confirm a match, each has the other verified. */
EXPORT int Quatezo_E2EEVerifyConfirm(uint64_t h, const char *peer, const char *id, int match)
{
	LOCK();
	client *c = client_conn(h);
	run *r = c ? run_of(id, c->username, peer) : NULL;
	account *x = r ? account_find(r->from) : NULL, *y = r ? account_find(r->to) : NULL;
	if (!x || !y || !r->accepted) { UNLOCK(); return 0; }
	if (!match) {
		r->done = 1;
		verify_both(r, "failed", NULL);
	} else {
		*(strcmp(r->from, c->username) ? &r->confirmed_to : &r->confirmed_from) = 1;
		if (r->confirmed_from && r->confirmed_to) {
			r->done = 1;
			verify(x, y->username);
			verify(y, x->username);
			verify_both(r, "verified", NULL);
		}
	}
	UNLOCK();
	return 1;
}

EXPORT int Quatezo_E2EEPeerVerified(uint64_t h, const char *peer)
{
	LOCK();
	account *a = account_of(client_conn(h));
	int yes = a && peer && is_verified(a, peer);
	UNLOCK();
	return yes;
}

/* "verified", "unverified", or "unknown" for a name of no account. */
EXPORT char *Quatezo_E2EEPeerState(uint64_t h, const char *user)
{
	LOCK();
	account *a = account_of(client_conn(h));
	char *state = !a ? NULL : !account_find(user) ? ret_str("unknown")
		: ret_str(is_verified(a, user) ? "verified" : "unverified");
	UNLOCK();
	return state;
}

/* ── Backup, code word, key reset. */

EXPORT int Quatezo_E2EESetBackupOn(uint64_t h, int on)
{
	LOCK();
	account *a = account_of(client_conn(h));
	if (a) keys_of(a)->backup_on = on != 0;
	UNLOCK();
	return a ? 1 : 0;
}

EXPORT char *Quatezo_E2EEBackupState(uint64_t h)
{
	LOCK();
	account *a = account_of(client_conn(h));
	char *state = a ? ret_str(keys_of(a)->backup_on ? "on" : "off") : NULL;
	UNLOCK();
	return state;
}

/* Restores when the backup is on and the code word is the account's: the session gets the keys. */
EXPORT int Quatezo_E2EERestoreBackup(uint64_t h, const char *codeword)
{
	LOCK();
	client *c = client_conn(h);
	account *a = account_of(c);
	int ok = a && keys_of(a)->backup_on && codeword_ok(a, codeword);
	if (ok) keys_given(a, c->e2ee_session);
	UNLOCK();
	return ok ? 1 : 0;
}

EXPORT int Quatezo_E2EEUseCodeword(uint64_t h, const char *codeword)
{
	LOCK();
	account *a = account_of(client_conn(h));
	int ok = a && codeword_ok(a, codeword);
	UNLOCK();
	return ok ? 1 : 0;
}

/* Checks the password, starts a new key generation (every safety code of the account changes and
 * others' verifications of it lapse) and tells other users: PeerKeys(user, "reset"). The stand-in keeps
 * no list of who talks to whom, so every other connected user hears it. The session gets the new keys;
 * what was sealed to it before is lost (E2EELost "keys_reset"). */
EXPORT int Quatezo_E2EEResetKeys(uint64_t h, const char *password)
{
	LOCK();
	client *c = client_conn(h);
	account *a = account_of(c);
	if (!a || empty(password) || strcmp(a->password, password)) { UNLOCK(); return 0; }
	keys_of(a)->generation++;
	for (account *o = accounts; o; o = o->next)
		if (o != a && !o->deleted) {
			unverify(o, a->username);
			post_user(o->username, 0, 0, CB_PEER_KEYS, S(a->username, "reset"), N(), NULL, 0);
		}
	if (c->e2ee_enabled && unhold(keys_of(a), c->e2ee_session, NULL)) post(h, CB_E2EE_LOST, S("keys_reset"), N(), NULL, 0);
	if (c->e2ee_enabled) keys_given(a, c->e2ee_session);
	UNLOCK();
	return 1;
}

/* ── Hooks: a handle with keys enabled hears their state once connected; its kept list goes with it. */

static void keys_ready(client *c)
{
	if (c->e2ee_enabled) post(c->id, CB_E2EE_STATE, S(key_state(c)), N(), NULL, 0);
}

static void drop_keep(client *c)
{
	json **slot = (json **)client_slot(c, "keep");
	json_free(*slot);
	*slot = NULL;
}

__attribute__((constructor)) static void init(void)
{
	on_connect(keys_ready);
	on_close(drop_keep);
}
