/* Stand-in for the native client library: an in-process server that every client handle of the
 * process shares; no network, no encryption. This file: accounts and client handles, the event
 * queue with its one delivery thread, the lifecycle entry points and every callback setter. */
#include "server.h"

#include <stdio.h>
#include <stdlib.h>
#include <time.h>

/* Events wait this long after being posted, so the call that caused one has returned (and its
 * caller has recorded the request id) before the callback comes. */
#define DELIVERY_DELAY_MS 20
#define SESSION_TTL_S 3600

pthread_mutex_t srv_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
account *accounts;
client *clients;

typedef struct event {
	uint64_t h;
	int cb;
	char *s[6];
	int64_t n[4];
	void *buf;
	int len;
	int64_t due;
	int64_t number;           /* in the account's sync stream, 0 when none                 */
	void (*fn)(void *);
	void *arg;
	struct event *next;
} event;

static event *queue;                 /* ordered by due time                                  */
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;  /* queue changed                    */
static pthread_cond_t idle = PTHREAD_COND_INITIALIZER;  /* a callback returned              */
static uint64_t delivering;          /* handle whose callback runs right now, 0 when none    */
static pthread_t deliverer;
static pthread_once_t started = PTHREAD_ONCE_INIT;
static uint64_t next_handle;
static char *new_client_error;

/* ── Lookups. */

client *client_get(uint64_t h)
{
	if (!h) return NULL;
	for (client *c = clients; c; c = c->next)
		if (c->id == h) return c;
	return NULL;
}

client *client_conn(uint64_t h)
{
	client *c = client_get(h);
	return c && c->connected && c->username ? c : NULL;
}

account *account_find(const char *username)
{
	if (empty(username)) return NULL;
	for (account *a = accounts; a; a = a->next)
		if (!a->deleted && !strcmp(a->username, username)) return a;
	return NULL;
}

account *account_of(client *c) { return c && c->connected ? account_find(c->username) : NULL; }

account *account_by_token(const char *access, session **out)
{
	if (empty(access)) return NULL;
	for (account *a = accounts; a; a = a->next) {
		if (a->deleted) continue;
		for (session *s = a->sessions; s; s = s->next)
			if (!strcmp(s->access, access)) {
				if (out) *out = s;
				return a;
			}
	}
	return NULL;
}

int user_online(const char *username)
{
	FOR_USER_HANDLES(c, username) return 1;
	return 0;
}

int blocks(const char *user, const char *other)
{
	account *a = account_find(user);
	for (int i = 0; a && other && i < a->nblocked; i++)
		if (!strcmp(a->blocked[i], other)) return 1;
	return 0;
}

void set_blocked(account *a, const char *other, int on)
{
	if (empty(other) || blocks(a->username, other) == !!on) return;
	if (on) {
		a->blocked = realloc(a->blocked, sizeof *a->blocked * (size_t)(a->nblocked + 1));
		a->blocked[a->nblocked++] = xstrdup(other);
		return;
	}
	for (int i = 0; i < a->nblocked; i++)
		if (!strcmp(a->blocked[i], other)) {
			free(a->blocked[i]);
			a->blocked[i] = a->blocked[--a->nblocked];
			return;
		}
}

typedef struct slot {
	char *name;
	void *value;
	struct slot *next;
} slot;

static void **slot_in(slot **list, const char *name)
{
	for (slot *x = *list; x; x = x->next)
		if (!strcmp(x->name, name)) return &x->value;
	slot *x = calloc(1, sizeof *x);
	x->name = xstrdup(name);
	x->next = *list;
	*list = x;
	return &x->value;
}

void **account_slot(account *a, const char *name) { return slot_in(&a->slots, name); }
void **client_slot(client *c, const char *name) { return slot_in(&c->slots, name); }

typedef struct hook {
	void (*fn)(client *c);
	struct hook *next;
} hook;

static hook *connect_hooks, *close_hooks;

static void hook_add(hook **list, void (*fn)(client *c))
{
	hook *x = calloc(1, sizeof *x);
	x->fn = fn;
	LOCK();
	x->next = *list;
	*list = x;
	UNLOCK();
}

void on_connect(void (*fn)(client *c)) { hook_add(&connect_hooks, fn); }
void on_close(void (*fn)(client *c)) { hook_add(&close_hooks, fn); }

static void run_hooks(hook *list, client *c)
{
	for (hook *x = list; x; x = x->next) x->fn(c);
}

account *account_new(const char *username, const char *password)
{
	account *a = calloc(1, sizeof *a);
	a->username = xstrdup(username);
	a->password = xstrdup(password);
	a->codeword = xstrdup("");
	a->email = xstrdup("");
	a->terms = xstrdup("");
	a->created_ms = now_ms();
	a->pending_tail = &a->pending;
	a->next = accounts;
	accounts = a;
	return a;
}

session *session_new(account *a, const char *label, const char *platform, const char *version)
{
	session *s = calloc(1, sizeof *s);
	s->id = new_id("ses");
	s->access = new_secret(24);
	s->refresh = new_secret(24);
	s->label = xstrdup(label);
	s->platform = xstrdup(platform);
	s->app_version = xstrdup(version);
	s->created_ms = now_ms();
	s->next = a->sessions;
	a->sessions = s;
	return s;
}

void session_json(sb *b, const session *s)
{
	jo_str(b, "session_id", s->id);
	jo_str(b, "access_token", s->access);
	jo_str(b, "refresh_token", s->refresh);
	jo_int(b, "expires_in", SESSION_TTL_S);
}

/* ── Events. */

static void ev_free(event *e)
{
	for (int i = 0; i < 6; i++) free(e->s[i]);
	free(e->buf);
	free(e);
}

static event *ev_new(uint64_t h, int cb, const char *const *s, const int64_t *n, const void *buf, int len)
{
	event *e = calloc(1, sizeof *e);
	e->h = h;
	e->cb = cb;
	for (int i = 0; i < 6; i++) e->s[i] = s && s[i] ? strdup(s[i]) : NULL;
	for (int i = 0; i < 4; i++) e->n[i] = n ? n[i] : 0;
	if (buf && len > 0) {
		e->buf = malloc((size_t)len);
		memcpy(e->buf, buf, (size_t)len);
		e->len = len;
	}
	return e;
}

static void *deliver(void *unused);

static void start(void)
{
	pthread_attr_t attr;
	pthread_attr_init(&attr);
	pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
	pthread_create(&deliverer, &attr, deliver, NULL);
	pthread_attr_destroy(&attr);
}

static void enqueue(event *e, int delay_ms)
{
	pthread_once(&started, start);
	e->due = now_ms() + (delay_ms < DELIVERY_DELAY_MS ? DELIVERY_DELAY_MS : delay_ms);
	event **at = &queue;
	while (*at && (*at)->due <= e->due) at = &(*at)->next;
	e->next = *at;
	*at = e;
	pthread_cond_broadcast(&wake);
}

void post_after(int delay_ms, uint64_t h, int cb, const char *const *s, const int64_t *n, const void *buf, int len)
{
	LOCK();
	if (cb >= 0 && cb < CB_COUNT && client_get(h)) enqueue(ev_new(h, cb, s, n, buf, len), delay_ms);
	UNLOCK();
}

void post(uint64_t h, int cb, const char *const *s, const int64_t *n, const void *buf, int len)
{
	post_after(0, h, cb, s, n, buf, len);
}

void post_user(const char *user, uint64_t except, int keep, int cb, const char *const *s, const int64_t *n,
	const void *buf, int len)
{
	LOCK();
	account *a = account_find(user);
	if (a && !user_online(user)) {
		if (keep) {
			event *e = ev_new(0, cb, s, n, buf, len);
			e->number = sync_number(a, cb);
			*a->pending_tail = e;
			a->pending_tail = &e->next;
		}
	} else if (a) {
		int64_t number = sync_number(a, cb);
		FOR_USER_HANDLES(c, user)
			if (c->id != except && cb >= 0 && cb < CB_COUNT) {
				event *e = ev_new(c->id, cb, s, n, buf, len);
				e->number = number;
				enqueue(e, 0);
			}
	}
	UNLOCK();
}

void later(int delay_ms, void (*fn)(void *), void *arg)
{
	LOCK();
	event *e = calloc(1, sizeof *e);
	e->fn = fn;
	e->arg = arg;
	enqueue(e, delay_ms);
	UNLOCK();
}

/* Delegate shapes, as in Callbacks.cs; every one ends with userdata. */
typedef void (*f_v)(void *);
typedef void (*f_s)(const char *, void *);
typedef void (*f_ss)(const char *, const char *, void *);
typedef void (*f_sss)(const char *, const char *, const char *, void *);
typedef void (*f_ssss)(const char *, const char *, const char *, const char *, void *);
typedef void (*f_is)(int, const char *, void *);
typedef void (*f_ssssl)(const char *, const char *, const char *, const char *, int64_t, void *);
typedef void (*f_sil)(const char *, int, int64_t, void *);
typedef void (*f_ssi)(const char *, const char *, int, void *);
typedef void (*f_audio)(uint32_t, uint32_t, uint32_t, const void *, int, void *);
typedef void (*f_video)(uint32_t, uint32_t, uint32_t, int, const void *, int, void *);
typedef void (*f_sslss)(const char *, const char *, int64_t, const char *, const char *, void *);
typedef void (*f_ssll)(const char *, const char *, int64_t, int64_t, void *);
typedef void (*f_sbuf)(const char *, const void *, int, void *);
typedef void (*f_pending)(const char *, const char *, const char *, const char *, int64_t, const void *, int, void *);
typedef void (*f_si)(const char *, int, void *);
typedef void (*f_sl)(const char *, int64_t, void *);
typedef void (*f_bss)(uint8_t, const char *, const char *, void *);
typedef char *(*f_token)(void *);

/* Calls the callback with the arguments its kind takes (lock not held). */
static void dispatch(cbptr f, event *e)
{
	char **s = e->s;
	int64_t *n = e->n;
	switch (e->cb) {
	case CB_CONNECT: case CB_ECH_BLOCKED: case CB_E2EE_ACCOUNT_KEY_CREATED:
		((f_v)f)(NULL); break;
	case CB_DISCONNECT: case CB_MESSAGE_JSON: case CB_MESSAGE_EVENT: case CB_MESSAGE_DELETED:
	case CB_CHAT_CLEARED: case CB_MESSAGE_SENT: case CB_USER_SEARCH_RESULT: case CB_ROOM_LIST:
	case CB_ROOM_DELETED: case CB_SEALED_MEDIA_SENT: case CB_CONTACTS_CHANGES: case CB_PROFILE_RESULT:
	case CB_GROUP: case CB_PASSWORD_CHANGED: case CB_ACCOUNT_DELETED: case CB_E2EE_STATE:
	case CB_E2EE_LOST: case CB_E2EE_VERIFY:
		((f_s)f)(s[0], NULL); break;
	case CB_LOG: case CB_CALL_ANSWERED: case CB_CALL_REDIRECT: case CB_CALL_CANCELLED: case CB_CALL_ENDED:
	case CB_CALL_TIMEOUT: case CB_CALL_STATUS: case CB_CALL_NEEDS_CONSENT: case CB_FILE_CANCEL:
	case CB_EMAIL_CHANGED: case CB_PUSH_REGISTERED: case CB_PEER_KEYS: case CB_E2EE_SEND_FAILED:
		((f_ss)f)(s[0], s[1], NULL); break;
	case CB_ROOM_UPDATE: case CB_CALL_ESCALATION_FAILED: case CB_FILE_RECEIVED:
		((f_sss)f)(s[0], s[1], s[2], NULL); break;
	case CB_CALL_INVITE: case CB_CALL_INVITE_ACK:
		((f_ssss)f)(s[0], s[1], s[2], s[3], NULL); break;
	case CB_OPERATION_ERROR:
		((f_is)f)((int)n[0], s[0], NULL); break;
	case CB_MESSAGE:
		((f_ssssl)f)(s[0], s[1], s[2], s[3], n[0], NULL); break;
	case CB_PRESENCE:
		((f_sil)f)(s[0], (int)n[0], n[1], NULL); break;
	case CB_TYPING:
		((f_ssi)f)(s[0], s[1], (int)n[0], NULL); break;
	case CB_AUDIO_FRAME:
		((f_audio)f)((uint32_t)n[0], (uint32_t)n[1], (uint32_t)n[2], e->buf, e->len, NULL); break;
	case CB_VIDEO_FRAME:
		((f_video)f)((uint32_t)n[0], (uint32_t)n[1], (uint32_t)n[2], (int)n[3], e->buf, e->len, NULL); break;
	case CB_FILE_AVAILABLE:
		((f_sslss)f)(s[0], s[1], n[0], s[2], s[3], NULL); break;
	case CB_PROGRESS:
		((f_ssll)f)(s[0], s[1], n[0], n[1], NULL); break;
	case CB_AVATAR_RESULT: case CB_PROFILE_MEDIA_RESULT:
		((f_sbuf)f)(s[0], e->buf, e->len, NULL); break;
	case CB_E2EE_PENDING:
		((f_pending)f)(s[0], s[1], s[2], s[3], n[0], e->buf, e->len, NULL); break;
	case CB_E2EE_SENT:
		((f_si)f)(s[0], (int)n[0], NULL); break;
	case CB_E2EE_ERROR: case CB_E2EE_BACKUP:
		((f_sl)f)(s[0], n[0], NULL); break;
	case CB_SWARM_EVENT:
		((f_bss)f)((uint8_t)n[0], s[0], s[1], NULL); break;
	case CB_TOKEN_PROVIDER: {
		/* The text stays the provider's; a copy becomes the token the next Connect presents. */
		char *token = ((f_token)f)(NULL);
		if (token) {
			LOCK();
			client *c = client_get(e->h);
			if (c) set_str(&c->token, token);
			UNLOCK();
		}
		break;
	}
	}
}

static void *deliver(void *unused)
{
	(void)unused;
	LOCK();
	for (;;) {
		if (!queue) { pthread_cond_wait(&wake, &srv_lock); continue; }
		int64_t wait = queue->due - now_ms();
		if (wait > 0) {
			struct timespec until;
			clock_gettime(CLOCK_REALTIME, &until);
			until.tv_sec += wait / 1000;
			until.tv_nsec += (wait % 1000) * 1000000;
			if (until.tv_nsec >= 1000000000) { until.tv_sec++; until.tv_nsec -= 1000000000; }
			pthread_cond_timedwait(&wake, &srv_lock, &until);
			continue;
		}
		event *e = queue;
		queue = e->next;
		if (e->fn) {
			e->fn(e->arg);
			free(e);
			continue;
		}
		client *c = client_get(e->h);
		sync_delivered(c, e->cb, e->number, e->s[0]);
		cbptr f = c && !(e->cb == CB_MESSAGE_JSON && sealed(c, e->s[0])) ? c->cb[e->cb] : NULL;
		if (f) {
			delivering = e->h;
			UNLOCK();
			dispatch(f, e);
			LOCK();
			delivering = 0;
			pthread_cond_broadcast(&idle);
		}
		ev_free(e);
	}
	return NULL;
}

/* ── End-to-end key callbacks. */

typedef char *(*f_load)(const char *, void *);
typedef int (*f_save)(const char *, const char *, void *);

char *e2ee_load(client *c, const char *name)
{
	LOCK();
	f_load load = c ? (f_load)c->e2ee_load : NULL;
	UNLOCK();
	if (!load) return NULL;
	/* Core allocates the answer with the C runtime's malloc, so free() releases it. */
	char *raw = load(name, NULL);
	char *copy = ret_str(raw);
	free(raw);
	return copy;
}

int e2ee_save(client *c, const char *name, const char *data)
{
	LOCK();
	f_save save = c ? (f_save)c->e2ee_save : NULL;
	UNLOCK();
	return save ? save(name, data, NULL) : 0;
}

/* ── Lifecycle. */

json *config_object(const char *text, char **error)
{
	json *config = json_parse(text);
	if (config && config->type == J_OBJ) return config;
	json_free(config);
	LOCK();
	set_str(error, "config is not a JSON object");
	UNLOCK();
	return NULL;
}

EXPORT uint64_t Quatezo_NewClient(const char *config_json)
{
	json *config = config_object(config_json, &new_client_error);
	if (!config) return 0;
	LOCK();
	client *c = calloc(1, sizeof *c);
	c->id = ++next_handle;
	c->config = config;
	c->token = xstrdup(json_str(config, "token"));
	c->download_dir = xstrdup(json_str(config, "download_dir"));
	c->next = clients;
	clients = c;
	UNLOCK();
	return c->id;
}

EXPORT char *Quatezo_NewClientLastError(void)
{
	LOCK();
	char *text = ret_str(new_client_error ? new_client_error : "");
	UNLOCK();
	return text;
}

EXPORT int Quatezo_Connect(uint64_t h)
{
	LOCK();
	client *c = client_get(h);
	if (!c) { UNLOCK(); return -1; }
	if (c->connected) { UNLOCK(); return 0; }
	session *s = NULL;
	account *a = account_by_token(c->token, &s);
	if (!a) {
		set_str(&c->last_connect_error, "unauthorized: the token names no session");
		UNLOCK();
		return 1;
	}
	set_str(&c->username, a->username);
	set_str(&c->session_id, s->id);
	c->connected = 1;
	free(c->last_connect_error);
	c->last_connect_error = NULL;
	post(h, CB_CONNECT, S(), N(), NULL, 0);
	/* What waited for this user comes now, in the order it was sent. */
	for (event *e = a->pending, *next; e; e = next) {
		next = e->next;
		e->h = h;
		enqueue(e, 0);
	}
	a->pending = NULL;
	a->pending_tail = &a->pending;
	run_hooks(connect_hooks, c);
	UNLOCK();
	return 0;
}

EXPORT char *Quatezo_GetLastConnectError(uint64_t h)
{
	LOCK();
	client *c = client_get(h);
	char *text = c ? ret_str(c->last_connect_error) : ret_str("no such client");
	UNLOCK();
	return text;
}

/* No TLS here, so no ECH config to hand on: an empty one. */
EXPORT char *Quatezo_ExportECHConfig(uint64_t h)
{
	LOCK();
	char *config = client_get(h) ? ret_str("") : NULL;
	UNLOCK();
	return config;
}

/* The config's mode the connected handle dialled, "auto" standing for the first real one, "ws". */
EXPORT char *Quatezo_GetActiveTransport(uint64_t h)
{
	LOCK();
	client *c = client_conn(h);
	const char *mode = c ? json_str(c->config, "mode") : NULL;
	char *transport = c ? ret_str(empty(mode) || !strcmp(mode, "auto") ? "ws" : mode) : NULL;
	UNLOCK();
	return transport;
}

EXPORT void Quatezo_Close(uint64_t h)
{
	LOCK();
	client **at = &clients;
	while (*at && (*at)->id != h) at = &(*at)->next;
	client *c = *at;
	if (!c) { UNLOCK(); return; }
	run_hooks(close_hooks, c);
	*at = c->next;
	for (event **q = &queue; *q;) {
		if ((*q)->h == h && !(*q)->fn) {
			event *dead = *q;
			*q = dead->next;
			ev_free(dead);
		} else q = &(*q)->next;
	}
	/* A callback of this handle may be running: Close returns only after it did, unless Close
	 * was called from inside that callback. */
	while (delivering == h && !pthread_equal(pthread_self(), deliverer))
		pthread_cond_wait(&idle, &srv_lock);
	account *a = c->connected ? account_find(c->username) : NULL;
	if (a && !user_online(a->username)) a->last_seen_ms = now_ms();
	json_free(c->config);
	free(c->token);
	free(c->username);
	free(c->session_id);
	free(c->download_dir);
	free(c->e2ee_user);
	free(c->e2ee_session);
	free(c->last_connect_error);
	for (slot *x = c->slots, *next; x; x = next) {
		next = x->next;
		free(x->name);
		free(x);
	}
	free(c);
	UNLOCK();
}

EXPORT void Quatezo_FreeString(char *s) { free(s); }

EXPORT int Quatezo_EnableE2EE(uint64_t h, const char *user, const char *session_id, cbptr load_cb, cbptr save_cb,
	void *userdata)
{
	(void)userdata;
	LOCK();
	client *c = client_get(h);
	if (c) {
		set_str(&c->e2ee_user, user);
		set_str(&c->e2ee_session, session_id);
		c->e2ee_load = load_cb;
		c->e2ee_save = save_cb;
		c->e2ee_enabled = 1;
		keys_enabled(c);
	}
	UNLOCK();
	return c ? 1 : 0;
}

/* The account's accepted terms version; a non-empty accept records that version first. */
EXPORT char *Quatezo_Terms(uint64_t h, const char *accept)
{
	sb b = {0};
	LOCK();
	account *a = account_of(client_conn(h));
	jo_begin(&b);
	if (!a) jo_str(&b, "error", "not_connected");
	else {
		if (!empty(accept)) set_str(&a->terms, accept);
		jo_str(&b, "terms_version", a->terms);
	}
	jo_end(&b);
	UNLOCK();
	return b.s;
}

/* ── Callback setters: each stores the pointer for its kind; NULL clears it. */

static void set_cb(uint64_t h, int kind, cbptr f)
{
	LOCK();
	client *c = client_get(h);
	if (c) c->cb[kind] = f;
	UNLOCK();
}

#define SETTER(name, kind) \
	EXPORT void Quatezo_##name(uint64_t h, cbptr cb, void *userdata) { (void)userdata; set_cb(h, kind, cb); }

SETTER(SetOnConnect, CB_CONNECT)
SETTER(SetOnDisconnect, CB_DISCONNECT)
SETTER(SetOnECHBlocked, CB_ECH_BLOCKED)
SETTER(SetOnLog, CB_LOG)
SETTER(SetOnOperationError, CB_OPERATION_ERROR)
SETTER(SetOnMessage, CB_MESSAGE)
SETTER(SetOnMessageJSON, CB_MESSAGE_JSON)
SETTER(SetOnMessageEvent, CB_MESSAGE_EVENT)
SETTER(SetOnMessageDeleted, CB_MESSAGE_DELETED)
SETTER(SetOnChatCleared, CB_CHAT_CLEARED)
SETTER(SetOnMessageSent, CB_MESSAGE_SENT)
SETTER(SetOnPresence, CB_PRESENCE)
SETTER(SetOnTyping, CB_TYPING)
SETTER(SetOnUserSearchResult, CB_USER_SEARCH_RESULT)
SETTER(SetOnRoomUpdate, CB_ROOM_UPDATE)
SETTER(SetOnRoomList, CB_ROOM_LIST)
SETTER(SetOnRoomDeleted, CB_ROOM_DELETED)
SETTER(SetOnCallInvite, CB_CALL_INVITE)
SETTER(SetOnCallInviteAck, CB_CALL_INVITE_ACK)
SETTER(SetOnCallAnswered, CB_CALL_ANSWERED)
SETTER(SetOnCallRedirect, CB_CALL_REDIRECT)
SETTER(SetOnCallCancelled, CB_CALL_CANCELLED)
SETTER(SetOnCallEnded, CB_CALL_ENDED)
SETTER(SetOnCallTimeout, CB_CALL_TIMEOUT)
SETTER(SetOnCallStatus, CB_CALL_STATUS)
SETTER(SetOnCallNeedsConsent, CB_CALL_NEEDS_CONSENT)
SETTER(SetOnCallEscalationFailed, CB_CALL_ESCALATION_FAILED)
SETTER(SetOnAudioFrame, CB_AUDIO_FRAME)
SETTER(SetOnVideoFrame, CB_VIDEO_FRAME)
SETTER(SetOnFileAvailable, CB_FILE_AVAILABLE)
SETTER(SetOnFileReceived, CB_FILE_RECEIVED)
SETTER(SetOnProgress, CB_PROGRESS)
SETTER(SetOnFileCancel, CB_FILE_CANCEL)
SETTER(SetOnSealedMediaSent, CB_SEALED_MEDIA_SENT)
SETTER(SetOnContactsChanges, CB_CONTACTS_CHANGES)
SETTER(SetOnProfileResult, CB_PROFILE_RESULT)
SETTER(SetOnAvatarResult, CB_AVATAR_RESULT)
SETTER(SetOnProfileMediaResult, CB_PROFILE_MEDIA_RESULT)
SETTER(SetOnGroup, CB_GROUP)
SETTER(SetOnPasswordChanged, CB_PASSWORD_CHANGED)
SETTER(SetOnEmailChanged, CB_EMAIL_CHANGED)
SETTER(SetOnAccountDeleted, CB_ACCOUNT_DELETED)
SETTER(SetOnPushRegistered, CB_PUSH_REGISTERED)
SETTER(SetOnE2EEState, CB_E2EE_STATE)
SETTER(SetOnE2EELost, CB_E2EE_LOST)
SETTER(SetOnE2EEVerify, CB_E2EE_VERIFY)
SETTER(SetOnPeerKeys, CB_PEER_KEYS)
SETTER(SetOnE2EEPending, CB_E2EE_PENDING)
SETTER(SetOnE2EESent, CB_E2EE_SENT)
SETTER(SetOnE2EESendFailed, CB_E2EE_SEND_FAILED)
SETTER(SetOnE2EEError, CB_E2EE_ERROR)
SETTER(SetOnE2EEBackup, CB_E2EE_BACKUP)
SETTER(SetOnE2EEAccountKeyCreated, CB_E2EE_ACCOUNT_KEY_CREATED)
SETTER(SetOnSwarmEvent, CB_SWARM_EVENT)
SETTER(SetTokenProvider, CB_TOKEN_PROVIDER)
