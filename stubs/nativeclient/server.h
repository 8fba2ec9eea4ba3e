/* Stand-in for the native client library: an in-process server that every client handle of the
 * process shares; no network, no encryption. This header is the shared state and the API the
 * feature files build on.
 *
 * Adding an entry point (in a feature file such as groups.c):
 *     EXPORT char *Quatezo_Foo(uint64_t h, const char *x)
 *     {
 *         LOCK();
 *         client *c = client_conn(h);            // NULL for 0, unknown, closed or unconnected
 *         if (!c) { UNLOCK(); return NULL; }
 *         char *req = new_id("req");
 *         sb b = {0}; jo_begin(&b); jo_str(&b, "req_id", req); jo_str(&b, "op", "result"); jo_end(&b);
 *         post(h, CB_GROUP, S(b.s), N(), NULL, 0);   // delivered later, from the delivery thread
 *         free(b.s);
 *         UNLOCK();
 *         return req;                             // malloc'd, freed by Quatezo_FreeString
 *     }
 * Callbacks are never called from an entry point: post() queues them, and the one delivery thread
 * calls them after the entry point has returned (a short delay, and only once the global lock is
 * released). Strings and bytes given to post() are copied.
 */
#ifndef NATIVECLIENT_SERVER_H
#define NATIVECLIENT_SERVER_H

#ifndef _GNU_SOURCE
#define _GNU_SOURCE
#endif

#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

/* Only the Quatezo_ entry points leave the library; the helpers below stay internal, so names like
 * post() cannot be bound to another library's symbol of the same name. */
#pragma GCC visibility push(hidden)

/* ── Callback kinds: one per Quatezo_SetOn… setter (and the token provider). The comment names
 * the delegate shape and which event fields carry its arguments: s0..s5 strings, n0..n3 int64s,
 * buf/len bytes. userdata is always NULL. */
enum cb_kind {
	CB_CONNECT,               /* ()                                                        */
	CB_DISCONNECT,            /* (s0 reason)                                               */
	CB_ECH_BLOCKED,           /* ()                                                        */
	CB_LOG,                   /* (s0 level, s1 msg)                                        */
	CB_OPERATION_ERROR,       /* (n0 frame_type, s0 message)                               */
	CB_MESSAGE,               /* (s0 sender, s1 target, s2 message_id, s3 body, n0 ts)     */
	CB_MESSAGE_JSON,          /* (s0 json)                                                 */
	CB_MESSAGE_EVENT,         /* (s0 json)                                                 */
	CB_MESSAGE_DELETED,       /* (s0 json)                                                 */
	CB_CHAT_CLEARED,          /* (s0 json)                                                 */
	CB_MESSAGE_SENT,          /* (s0 message_id)                                           */
	CB_PRESENCE,              /* (s0 user, n0 online, n1 last_seen_ms)                     */
	CB_TYPING,                /* (s0 room_or_peer, s1 user, n0 state)                      */
	CB_USER_SEARCH_RESULT,    /* (s0 json)                                                 */
	CB_ROOM_UPDATE,           /* (s0 room, s1 status, s2 actor)                            */
	CB_ROOM_LIST,             /* (s0 json)                                                 */
	CB_ROOM_DELETED,          /* (s0 room)                                                 */
	CB_CALL_INVITE,           /* (s0 call_id, s1 caller, s2 room, s3 kind)                 */
	CB_CALL_INVITE_ACK,       /* (s0 call_id, s1 callee, s2 room, s3 kind)                 */
	CB_CALL_ANSWERED,         /* (s0 call_id, s1 room)                                     */
	CB_CALL_REDIRECT,         /* (s0 call_id, s1 addr)                                     */
	CB_CALL_CANCELLED,        /* (s0 call_id, s1 reason)                                   */
	CB_CALL_ENDED,            /* (s0 call_id, s1 reason)                                   */
	CB_CALL_TIMEOUT,          /* (s0 call_id, s1 reason)                                   */
	CB_CALL_STATUS,           /* (s0 call_id, s1 state)                                    */
	CB_CALL_NEEDS_CONSENT,    /* (s0 room, s1 reason)                                      */
	CB_CALL_ESCALATION_FAILED,/* (s0 room, s1 operation, s2 reason)                        */
	CB_AUDIO_FRAME,           /* (n0 stream, n1 seq, n2 pts, buf, len)                     */
	CB_VIDEO_FRAME,           /* (n0 stream, n1 seq, n2 pts, n3 keyframe, buf, len)        */
	CB_FILE_AVAILABLE,        /* (s0 file_id, s1 filename, n0 size, s2 sender, s3 recipient)*/
	CB_FILE_RECEIVED,         /* (s0 file_id, s1 filename, s2 local_path)                  */
	CB_PROGRESS,              /* (s0 file_id, s1 direction, n0 done, n1 total)             */
	CB_FILE_CANCEL,           /* (s0 file_id, s1 reason)                                   */
	CB_SEALED_MEDIA_SENT,     /* (s0 json)                                                 */
	CB_CONTACTS_CHANGES,      /* (s0 json)                                                 */
	CB_PROFILE_RESULT,        /* (s0 json)                                                 */
	CB_AVATAR_RESULT,         /* (s0 json, buf, len)                                       */
	CB_PROFILE_MEDIA_RESULT,  /* (s0 json, buf, len)  avatar shape                         */
	CB_GROUP,                 /* (s0 json)                                                 */
	CB_PASSWORD_CHANGED,      /* (s0 json)                                                 */
	CB_EMAIL_CHANGED,         /* (s0 status, s1 error)                                     */
	CB_ACCOUNT_DELETED,       /* (s0 status)                                               */
	CB_PUSH_REGISTERED,       /* (s0 status, s1 error)                                     */
	CB_E2EE_STATE,            /* (s0 state)                                                */
	CB_E2EE_LOST,             /* (s0 reason)  state shape                                  */
	CB_E2EE_VERIFY,           /* (s0 json)                                                 */
	CB_PEER_KEYS,             /* (s0 user, s1 change)                                      */
	CB_E2EE_PENDING,          /* (s0 sender, s1 target, s2 message_id, s3 kind, n0 ts, buf, len) */
	CB_E2EE_SENT,             /* (s0 message_id, n0 encrypted)                             */
	CB_E2EE_SEND_FAILED,      /* (s0 message_id, s1 code)                                  */
	CB_E2EE_ERROR,            /* (s0 code, n0 retry_after)                                 */
	CB_E2EE_BACKUP,           /* (s0 code, n0 retry_after)  error shape                    */
	CB_E2EE_ACCOUNT_KEY_CREATED, /* ()                                                     */
	CB_SWARM_EVENT,           /* (n0 event_type, s0 agent_id, s1 json)                     */
	CB_TOKEN_PROVIDER,        /* () -> char*: the returned text becomes the client's token */
	CB_COUNT
};

/* ── Accounts and sessions (the server side). Live for the whole process. */
typedef struct session {
	char *id, *access, *refresh, *label, *platform, *app_version;
	int64_t created_ms;
	struct session *next;
} session;

struct event;
struct slot;

typedef struct account {
	char *username, *password, *codeword, *email;
	char *terms;              /* the terms version the account accepted, "" when none      */
	int64_t created_ms;
	int64_t last_seen_ms;     /* when its last connected handle went away                  */
	int deleted;              /* a deleted account keeps its name; lookups skip it         */
	int hide_activity;        /* presence privacy: others see it offline with no last-seen */
	char **blocked;           /* names this account blocks: see blocks()/set_blocked()     */
	int nblocked;
	session *sessions;
	struct event *pending;    /* kept events for when none of its handles is connected     */
	struct event **pending_tail;
	struct slot *slots;       /* feature state: see account_slot()                         */
	struct account *next;
} account;

/* ── Client handles. */
typedef void *cbptr;

typedef struct client {
	uint64_t id;
	char *token;              /* access token from the config (or the token provider)      */
	char *username;           /* owning user, set by a successful Connect, else NULL       */
	char *session_id;         /* the session the token belongs to                          */
	char *download_dir;       /* config "download_dir", "" when absent                     */
	struct json *config;      /* the whole parsed config: read other values with json_str  */
	int connected;
	cbptr cb[CB_COUNT];       /* registered callbacks, NULL when not set                   */
	cbptr e2ee_load, e2ee_save; /* from EnableE2EE: see e2ee_load()/e2ee_save()            */
	char *e2ee_user, *e2ee_session;
	int e2ee_enabled;
	char *last_connect_error;
	struct slot *slots;       /* feature state: see client_slot()                          */
	struct client *next;
} client;

/* ── Global state; every access holds the one lock (recursive, so helpers may lock again).
 * Quatezo_Close waits on it for a running callback: never call Close with the lock held. */
extern pthread_mutex_t srv_lock;
#define LOCK() pthread_mutex_lock(&srv_lock)
#define UNLOCK() pthread_mutex_unlock(&srv_lock)
extern account *accounts;     /* every account, newest first                               */
extern client *clients;       /* every open client handle                                  */

/* The parsed config object of NewClient/IdentityDial; NULL (and *error set) when it is none. */
struct json *config_object(const char *text, char **error);

/* Lookups (lock held). */
client *client_get(uint64_t h);          /* open handle, NULL for 0 or unknown              */
client *client_conn(uint64_t h);         /* open and connected handle with a user           */
account *account_find(const char *username);  /* live account by name, NULL when none       */
account *account_of(client *c);          /* the connected client's account                  */
account *account_by_token(const char *access, session **out); /* access token -> account    */
int user_online(const char *username);   /* whether the user has a connected handle         */
/* Iterate the connected handles of a user (lock held): FOR_USER_HANDLES(c, "alice") { ... } */
#define FOR_USER_HANDLES(c, user) \
	for (client *c = clients; c; c = c->next) if (c->connected && c->username && (user) && !strcmp(c->username, (user)))

/* Whether `user` blocks `other` (lock held); set_blocked adds or removes a name. */
int blocks(const char *user, const char *other);
void set_blocked(account *a, const char *other, int on);

/* State a feature file keeps per account or per handle without changing these structs: the slot
 * named by the feature ("contacts", "profile", ...), NULL until the feature stores a pointer. Lock
 * held. A handle's slots go with Close (their contents are the feature's: free them in a close hook). */
void **account_slot(account *a, const char *name);
void **client_slot(client *c, const char *name);

/* Hooks run with the lock held: on_connect after a handle connected (its Connect event and the
 * user's kept events are queued), on_close when Close removes a handle (before it is freed; it may
 * still be connected). Register from a constructor:
 *     __attribute__((constructor)) static void init(void) { on_close(end_calls); } */
void on_connect(void (*fn)(client *c));
void on_close(void (*fn)(client *c));

account *account_new(const char *username, const char *password);  /* lock held, name unused */
session *session_new(account *a, const char *label, const char *platform, const char *version);
/* Appends the sign-in answer fields (session_id, access_token, refresh_token, expires_in). */
struct sb;
void session_json(struct sb *b, const session *s);

/* ── Events. post() copies everything; handle 0 or a closed handle drops the event.
 * S(...) and N(...) build the argument arrays: post(h, CB_MESSAGE_SENT, S(id), N(), NULL, 0). */
#define S(...) ((const char *[6]){__VA_ARGS__})
#define N(...) ((const int64_t[4]){__VA_ARGS__})
void post(uint64_t h, int cb, const char *const *s, const int64_t *n, const void *buf, int len);
/* Same, delivered no earlier than delay_ms from now (timers: ringing, timeouts). */
void post_after(int delay_ms, uint64_t h, int cb, const char *const *s, const int64_t *n, const void *buf, int len);
/* To every connected handle of a user except the handle `except` (0 = none). With keep set, a user
 * with no connected handle gets the event on its next Connect; otherwise it is dropped. Messages,
 * commands and file notices are numbered in the user's sync streams (see sync_number). */
void post_user(const char *user, uint64_t except, int keep, int cb, const char *const *s, const int64_t *n,
	const void *buf, int len);
/* Runs fn(arg) on the delivery thread, with the lock held, no earlier than delay_ms from now;
 * fn may post. Nothing frees arg: fn owns it. */
void later(int delay_ms, void (*fn)(void *), void *arg);

/* Sync marks (sync.c), lock held. sync_number: the next number of the account's stream that an
 * event of kind cb belongs to (messages, commands, file notices), 0 for other kinds; post_user
 * numbers what it hands an account. sync_delivered: the delivery thread raises the handle's marks
 * with a numbered event it hands it (s0 its first string). */
int64_t sync_number(account *a, int cb);
void sync_delivered(client *c, int cb, int64_t number, const char *s0);

/* End-to-end key callbacks registered by EnableE2EE (call with the lock held or not). On Linux
 * Core's load callback always yields NULL (its allocator import is Windows only and the failure is
 * caught), so callers must treat NULL as "no stored value". e2ee_load returns a malloc'd copy. */
char *e2ee_load(client *c, const char *name);
int e2ee_save(client *c, const char *name, const char *data);

/* Key state (account.c), lock held. keys_enabled: EnableE2EE's handle; the account's first session to
 * enable keys holds them. sealed: a message for a handle whose keys wait is held for its session and
 * handed over through E2EEPending instead (1), with the message JSON as the payload; else 0. */
void keys_enabled(client *c);
int sealed(client *c, const char *message_json);

/* A direct message the server carried (messages.c), recorded so receipts, reactions and deletes
 * can find it; files.c records its media and file messages this way. Lock held. */
struct msg *carried(const char *id, const char *sender, const char *target, int64_t ts);

/* Keeps a copy of the file at path among the server's files (files.c) under file_id, from sender
 * to target (a user, or a room for a post's file, with its media type); its size, or -1 when it
 * cannot be read. Lock held. */
long store_file(const char *file_id, const char *path, const char *sender, const char *target, const char *type);

/* ── Mailed links (identity.c). A one-use token of a link type ("" registration, "recovery_redeem",
 * "email_change", "remote_logout"); the link the service would mail,
 * https://confirmation.messenger.example/confirm?token=…[&type=…], is written to
 * <temp>/quatezo-mail/<email>.txt instead (the latest link per address). */
typedef struct mail_token {
	char *token, *type, *username, *email, *data; /* data: what the link confirms (new email, …) */
	int used;
	struct mail_token *next;
} mail_token;
char *mail_link(const char *type, const char *email, const char *username, const char *data); /* -> token, malloc'd */
mail_token *mail_take(const char *token, const char *type); /* lock held; marks it used; NULL if unknown/used/other type */
char *new_codeword(void);                 /* a fresh code word, malloc'd                     */

/* ── Small JSON reader. */
enum { J_NULL, J_FALSE, J_TRUE, J_NUM, J_STR, J_ARR, J_OBJ };
typedef struct json {
	int type;
	char *key;                /* member name inside an object                              */
	char *str;                /* J_STR text; J_NUM its source text                         */
	double num;
	struct json *child, *next;/* first member/element, and the next sibling                */
} json;
json *json_parse(const char *text);      /* NULL when text is NULL or not valid JSON         */
void json_free(json *j);
json *json_get(const json *obj, const char *key);   /* member, NULL when absent             */
const char *json_str(const json *obj, const char *key); /* string member or NULL            */
int64_t json_int(const json *obj, const char *key, int64_t def);
int json_bool(const json *obj, const char *key, int def); /* true/false, or a number != 0   */
int json_len(const json *arr);            /* elements of an array/object, 0 otherwise       */
json *json_at(const json *arr, int i);    /* i-th element, NULL past the end                 */
#define JSON_EACH(e, arr) for (json *e = (arr) ? (arr)->child : NULL; e; e = e->next)
char *json_dump(const json *j);           /* compact JSON text of a node, malloc'd           */

/* ── JSON / string builder: a growing malloc'd buffer; b.s is NUL-terminated, start with {0}.
 * Object helpers put the commas: jo_begin(&b); jo_str(&b, "k", v); jo_int(&b, "n", 1); jo_end(&b); */
typedef struct sb { char *s; size_t len, cap; } sb;
void sb_put(sb *b, const char *text);
void sb_printf(sb *b, const char *fmt, ...) __attribute__((format(printf, 2, 3)));
void sb_jstr(sb *b, const char *text);   /* quoted and escaped; NULL writes null            */
void jo_begin(sb *b);                     /* '{'                                             */
void jo_end(sb *b);                       /* '}'                                             */
void ja_begin(sb *b);                     /* '['                                             */
void ja_end(sb *b);                       /* ']'                                             */
void jo_key(sb *b, const char *key);      /* ,"key": (then put any value, e.g. a nested object) */
void jo_str(sb *b, const char *key, const char *val);  /* NULL writes null                   */
void jo_int(sb *b, const char *key, int64_t val);
void jo_bool(sb *b, const char *key, int val);
void jo_raw(sb *b, const char *key, const char *raw);  /* raw JSON text; NULL writes null    */
void ja_sep(sb *b);                       /* the comma before the next array element         */

/* ── Strings, ids and time. */
char *ret_str(const char *text);          /* malloc'd copy for the C# side (NULL stays NULL) */
char *xstrdup(const char *text);          /* copy, "" for NULL                               */
void set_str(char **slot, const char *text); /* frees the old value, stores a copy           */
int empty(const char *text);              /* NULL or ""                                      */
char *new_id(const char *prefix);         /* prefix + 16 random hex chars, malloc'd          */
char *new_secret(int bytes);              /* 2*bytes random hex chars, malloc'd              */
int64_t now_ms(void);                     /* Unix time in milliseconds                       */
const char *temp_dir(void);               /* TMPDIR or /tmp, as the system temp folder       */

#pragma GCC visibility pop

#endif
