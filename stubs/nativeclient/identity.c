/* Stand-in for the native client library: an in-process server that every client handle of the
 * process shares; no network, no encryption. This file: the sign-in service (identity handles,
 * sign-in, refresh, sign-up, recovery, e-mail change) and the links it would mail. */
#include "server.h"

#include <stdio.h>
#include <stdlib.h>
#include <strings.h>
#include <sys/stat.h>

typedef struct ident {
	uint64_t id;
	json *config;
	struct ident *next;
} ident;

static ident *idents;
static uint64_t next_ident;
static char *ident_error;
static mail_token *tokens;

/* ── Mailed links. */

char *mail_link(const char *type, const char *email, const char *username, const char *data)
{
	mail_token *t = calloc(1, sizeof *t);
	t->token = new_secret(16);
	t->type = xstrdup(type);
	t->username = xstrdup(username);
	t->email = xstrdup(email);
	t->data = xstrdup(data);
	LOCK();
	t->next = tokens;
	tokens = t;
	UNLOCK();

	char dir[4096], path[4200];
	snprintf(dir, sizeof dir, "%s/quatezo-mail", temp_dir());
	mkdir(dir, 0777);
	/* The address names the file; a slash in it would name another folder. */
	char *name = xstrdup(email);
	for (char *p = name; *p; p++)
		if (*p == '/') *p = '_';
	snprintf(path, sizeof path, "%s/%s.txt", dir, name);
	free(name);
	FILE *f = fopen(path, "w");
	if (f) {
		fprintf(f, "https://confirmation.messenger.example/confirm?token=%s%s%s\n", t->token,
			empty(type) ? "" : "&type=", empty(type) ? "" : type);
		fclose(f);
	}
	return strdup(t->token);
}

mail_token *mail_take(const char *token, const char *type)
{
	if (empty(token)) return NULL;
	for (mail_token *t = tokens; t; t = t->next)
		if (!t->used && !strcmp(t->token, token) && !strcmp(t->type, type ? type : "")) {
			t->used = 1;
			return t;
		}
	return NULL;
}

/* Four groups of five letters, e.g. "kqwmz-tupas-…". */
char *new_codeword(void)
{
	char *raw = new_secret(20), *out = malloc(24);
	int o = 0;
	for (int i = 0; i < 20; i++) {
		if (i && i % 5 == 0) out[o++] = '-';
		unsigned v = (unsigned)strtoul((char[3]){raw[i * 2], raw[i * 2 + 1], 0}, NULL, 16);
		out[o++] = (char)('a' + v % 26);
	}
	out[o] = 0;
	free(raw);
	return out;
}

EXPORT char *Quatezo_NewCodeword(void) { return new_codeword(); }

/* ── Identity handles. */

EXPORT uint64_t Quatezo_IdentityDial(const char *config_json)
{
	json *config = config_object(config_json, &ident_error);
	if (!config) return 0;
	LOCK();
	ident *i = calloc(1, sizeof *i);
	i->id = ++next_ident;
	i->config = config;
	i->next = idents;
	idents = i;
	UNLOCK();
	return i->id;
}

EXPORT char *Quatezo_IdentityLastError(void)
{
	LOCK();
	char *text = ret_str(ident_error ? ident_error : "");
	UNLOCK();
	return text;
}

EXPORT int Quatezo_IdentityClose(uint64_t ih)
{
	LOCK();
	ident **at = &idents;
	while (*at && (*at)->id != ih) at = &(*at)->next;
	ident *i = *at;
	if (i) {
		*at = i->next;
		json_free(i->config);
		free(i);
	}
	UNLOCK();
	return i ? 0 : -1;
}

static ident *ident_get(uint64_t ih)
{
	for (ident *i = idents; i; i = i->next)
		if (i->id == ih) return i;
	return NULL;
}

/* ── Answers. */

/* {"key": value} */
static char *one_field(const char *key, const char *value)
{
	sb b = {0};
	jo_begin(&b);
	jo_str(&b, key, value);
	jo_end(&b);
	return b.s;
}

static char *error_answer(const char *code) { return one_field("error", code); }
static char *status_answer(const char *status) { return one_field("status", status); }

/* A sign-in answer: session_id, access_token, refresh_token, expires_in. */
static char *session_answer(const session *s)
{
	sb b = {0};
	jo_begin(&b);
	session_json(&b, s);
	jo_end(&b);
	return b.s;
}

/* A new session for the account, labelled by the dialing device; with_account adds the username,
 * password and code word as sign-up and recovery answer them. */
static char *signed_in(ident *i, account *a, int with_account, int with_codeword)
{
	session *s = session_new(a, json_str(i->config, "device_label"), json_str(i->config, "platform"),
		json_str(i->config, "app_version"));
	sb b = {0};
	jo_begin(&b);
	if (with_account) {
		jo_str(&b, "username", a->username);
		jo_str(&b, "password", a->password);
		if (with_codeword) jo_str(&b, "codeword", a->codeword);
	}
	session_json(&b, s);
	jo_end(&b);
	return b.s;
}

/* NULL when the name may be an account name, else the refusal reason. */
static const char *name_refused(const char *username)
{
	if (empty(username) || strlen(username) > 64) return "not_allowed";
	for (const char *p = username; *p; p++)
		if (!((*p >= 'a' && *p <= 'z') || (*p >= 'A' && *p <= 'Z') || (*p >= '0' && *p <= '9') || *p == '.'
			|| *p == '_' || *p == '-'))
			return "not_allowed";
	/* A deleted account keeps its name. */
	for (account *a = accounts; a; a = a->next)
		if (a->deleted && !strcmp(a->username, username)) return "reserved";
	/* A sign-up waiting for its confirmation holds the name. */
	for (mail_token *t = tokens; t; t = t->next)
		if (!t->used && !*t->type && !strcmp(t->username, username)) return "reserved";
	return NULL;
}

static int email_ok(const char *email)
{
	const char *at = email ? strchr(email, '@') : NULL;
	return at && at != email && at[1] && !strchr(at + 1, '@') && !strchr(email, ' ') && !strchr(email, '/');
}

static account *account_by_email(const char *email)
{
	for (account *a = accounts; a; a = a->next)
		if (!a->deleted && !empty(email) && !strcasecmp(a->email, email)) return a;
	return NULL;
}

/* Runs one request on a dialed identity handle; an unknown handle answers "not_dialed". */
#define REQUEST(ih, i) \
	LOCK(); \
	ident *i = ident_get(ih); \
	if (!i) { UNLOCK(); return error_answer("not_dialed"); } \
	(void)i;

/* ── Sign-in. */

/* An unknown name becomes an account with the password it first signs in with; after that the
 * password is checked. */
EXPORT char *Quatezo_IdentityLoginFrom(uint64_t ih, const char *username, const char *password,
	const char *device_label, const char *platform, const char *app_version)
{
	REQUEST(ih, i);
	char *answer;
	account *a = account_find(username);
	const char *refused = a ? NULL : name_refused(username);
	if (refused) answer = error_answer(!strcmp(refused, "reserved") ? "username_reserved" : "username_not_allowed");
	else if (empty(password) || (a && strcmp(a->password, password))) answer = error_answer("invalid_credentials");
	else {
		if (!a) a = account_new(username, password);
		session *s = session_new(a, device_label, platform, app_version);
		answer = session_answer(s);
	}
	UNLOCK();
	return answer;
}

/* Swaps both tokens of the session named; the old refresh token is spent. */
EXPORT char *Quatezo_IdentityRefresh(uint64_t ih, const char *session_id, const char *refresh_token)
{
	REQUEST(ih, i);
	session *found = NULL;
	for (account *a = accounts; a && !found; a = a->next)
		for (session *s = a->sessions; s && !a->deleted; s = s->next)
			if (!empty(session_id) && !strcmp(s->id, session_id)) { found = s; break; }
	char *answer;
	if (!found || empty(refresh_token) || strcmp(found->refresh, refresh_token))
		answer = error_answer("token_expired_or_used");
	else {
		free(found->access);
		free(found->refresh);
		found->access = new_secret(24);
		found->refresh = new_secret(24);
		answer = session_answer(found);
	}
	UNLOCK();
	return answer;
}

/* ── Sign-up. */

EXPORT char *Quatezo_IdentityRegisterCheckUsername(uint64_t ih, const char *username)
{
	REQUEST(ih, i);
	const char *refused = name_refused(username);
	sb b = {0};
	jo_begin(&b);
	jo_bool(&b, "available", !refused && !account_find(username));
	if (refused) jo_str(&b, "reason", refused);
	jo_end(&b);
	UNLOCK();
	return b.s;
}

/* Mails the confirmation link; the name is held until the link is used. */
EXPORT char *Quatezo_IdentityRegisterSubmitEmailTerms(uint64_t ih, const char *username, const char *email,
	const char *terms_version)
{
	REQUEST(ih, i);
	char *answer = NULL;
	if (account_find(username)) answer = error_answer("username_taken");
	else if (!email_ok(email)) answer = error_answer("email_invalid");
	else if (account_by_email(email)) answer = error_answer("email_taken");
	else {
		/* A second submission for the same name replaces the first link. */
		for (mail_token *t = tokens; t; t = t->next)
			if (!t->used && !*t->type && !strcmp(t->username, username)) t->used = 1;
		const char *refused = name_refused(username);
		if (refused) answer = error_answer("username_not_allowed");
		else {
			free(mail_link("", email, username, terms_version));
			answer = status_answer("confirmation_sent");
		}
	}
	UNLOCK();
	return answer;
}

/* The link's token creates the account: a generated password, the given code word or a fresh one,
 * and a first session. */
static char *confirm(uint64_t ih, const char *token, const char *username, const char *codeword)
{
	REQUEST(ih, i);
	char *answer;
	mail_token *t = NULL;
	for (mail_token *x = tokens; x; x = x->next)
		if (!x->used && !*x->type && !empty(token) && !strcmp(x->token, token)) t = x;
	if (!t) answer = error_answer("token_expired_or_used");
	else if (!empty(username) && strcmp(username, t->username)) answer = error_answer("username_mismatch");
	else {
		mail_take(token, "");
		if (account_find(t->username)) answer = error_answer("username_taken");
		else {
			char *password = new_secret(12);
			account *a = account_new(t->username, password);
			free(password);
			set_str(&a->email, t->email);
			set_str(&a->terms, t->data);
			char *word = empty(codeword) ? new_codeword() : xstrdup(codeword);
			set_str(&a->codeword, word);
			free(word);
			answer = signed_in(i, a, 1, 1);
		}
	}
	UNLOCK();
	return answer;
}

EXPORT char *Quatezo_IdentityRegisterConfirm(uint64_t ih, const char *confirmation_token)
{
	return confirm(ih, confirmation_token, NULL, NULL);
}

EXPORT char *Quatezo_IdentityRegisterConfirmWithCodeword(uint64_t ih, const char *confirmation_token,
	const char *username, const char *codeword)
{
	return confirm(ih, confirmation_token, username, codeword);
}

/* ── Recovery and e-mail change. */

/* Mails a recovery link when an account has the address; the answer does not tell whether one does. */
EXPORT char *Quatezo_IdentityRecoverByEmail(uint64_t ih, const char *email)
{
	REQUEST(ih, i);
	account *a = account_by_email(email);
	if (a) free(mail_link("recovery_redeem", a->email, a->username, NULL));
	UNLOCK();
	return status_answer("recovery_sent");
}

/* A new password and session for the account the link names. */
static char *recovered(ident *i, account *a, int with_codeword)
{
	char *password = new_secret(12);
	set_str(&a->password, password);
	free(password);
	return signed_in(i, a, 1, with_codeword);
}

EXPORT char *Quatezo_IdentityRecoveryRedeem(uint64_t ih, const char *redeem_token)
{
	REQUEST(ih, i);
	mail_token *t = mail_take(redeem_token, "recovery_redeem");
	account *a = t ? account_find(t->username) : NULL;
	char *answer = a ? recovered(i, a, 0) : error_answer("token_expired_or_used");
	UNLOCK();
	return answer;
}

EXPORT char *Quatezo_IdentityRecoverByCodeword(uint64_t ih, const char *username, const char *codeword)
{
	REQUEST(ih, i);
	account *a = account_find(username);
	char *answer = a && !empty(codeword) && !strcmp(a->codeword, codeword) ? recovered(i, a, 1)
		: error_answer("codeword_wrong");
	UNLOCK();
	return answer;
}

/* The token of an "email_change" link (mailed by the account's ChangeEmail) moves the account to
 * the new address it carries. */
EXPORT char *Quatezo_IdentityChangeEmailConfirm(uint64_t ih, const char *confirmation_token)
{
	REQUEST(ih, i);
	mail_token *t = mail_take(confirmation_token, "email_change");
	account *a = t ? account_find(t->username) : NULL;
	char *answer;
	if (!a) answer = error_answer("token_expired_or_used");
	else {
		set_str(&a->email, empty(t->data) ? t->email : t->data);
		answer = status_answer("email_changed");
	}
	UNLOCK();
	return answer;
}
