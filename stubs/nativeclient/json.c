/* Stand-in for the native client library: an in-process server that every client handle of the
 * process shares; no network, no encryption. This file: the small JSON reader and builder, and the
 * string, id and time helpers the other files share. */
#include "server.h"

#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/random.h>
#include <time.h>

/* ── Reader: a recursive-descent parser into a tree of nodes. */

typedef struct { const char *p; int bad; } rd;

static void ws(rd *r) { while (*r->p == ' ' || *r->p == '\t' || *r->p == '\n' || *r->p == '\r') r->p++; }

static void put_utf8(sb *b, unsigned cp)
{
	char out[5] = {0};
	if (cp < 0x80) out[0] = (char)cp;
	else if (cp < 0x800) { out[0] = (char)(0xC0 | cp >> 6); out[1] = (char)(0x80 | (cp & 0x3F)); }
	else if (cp < 0x10000) { out[0] = (char)(0xE0 | cp >> 12); out[1] = (char)(0x80 | (cp >> 6 & 0x3F)); out[2] = (char)(0x80 | (cp & 0x3F)); }
	else { out[0] = (char)(0xF0 | cp >> 18); out[1] = (char)(0x80 | (cp >> 12 & 0x3F)); out[2] = (char)(0x80 | (cp >> 6 & 0x3F)); out[3] = (char)(0x80 | (cp & 0x3F)); }
	sb_put(b, out);
}

static int hex4(const char *p, unsigned *v)
{
	*v = 0;
	for (int i = 0; i < 4; i++) {
		char c = p[i];
		int d = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
		if (d < 0) return 0;
		*v = *v << 4 | (unsigned)d;
	}
	return 1;
}

static char *read_string(rd *r)
{
	sb b = {0};
	sb_put(&b, "");
	r->p++; /* opening quote */
	while (*r->p && *r->p != '"') {
		if ((unsigned char)*r->p < 0x20) { r->bad = 1; break; }
		if (*r->p != '\\') {
			const char *start = r->p;
			while (*r->p && *r->p != '"' && *r->p != '\\' && (unsigned char)*r->p >= 0x20) r->p++;
			char save[2] = {0};
			size_t n = (size_t)(r->p - start);
			for (size_t i = 0; i < n; i++) { save[0] = start[i]; sb_put(&b, save); }
			continue;
		}
		r->p++;
		char c = *r->p++;
		switch (c) {
		case '"': sb_put(&b, "\""); break;
		case '\\': sb_put(&b, "\\"); break;
		case '/': sb_put(&b, "/"); break;
		case 'b': sb_put(&b, "\b"); break;
		case 'f': sb_put(&b, "\f"); break;
		case 'n': sb_put(&b, "\n"); break;
		case 'r': sb_put(&b, "\r"); break;
		case 't': sb_put(&b, "\t"); break;
		case 'u': {
			unsigned cp, lo;
			if (!hex4(r->p, &cp)) { r->bad = 1; break; }
			r->p += 4;
			/* A surrogate pair joins into one code point. */
			if (cp >= 0xD800 && cp < 0xDC00 && r->p[0] == '\\' && r->p[1] == 'u' && hex4(r->p + 2, &lo) && lo >= 0xDC00 && lo < 0xE000) {
				cp = 0x10000 + ((cp - 0xD800) << 10) + (lo - 0xDC00);
				r->p += 6;
			}
			put_utf8(&b, cp);
			break;
		}
		default: r->bad = 1;
		}
		if (r->bad) break;
	}
	if (*r->p != '"') r->bad = 1;
	else r->p++;
	return b.s;
}

static json *read_value(rd *r, int depth);

static json *node(int type)
{
	json *j = calloc(1, sizeof *j);
	j->type = type;
	return j;
}

static json *read_container(rd *r, int depth, int obj)
{
	json *j = node(obj ? J_OBJ : J_ARR), **tail = &j->child;
	r->p++;
	ws(r);
	if (*r->p == (obj ? '}' : ']')) { r->p++; return j; }
	for (;;) {
		char *key = NULL;
		ws(r);
		if (obj) {
			if (*r->p != '"') { r->bad = 1; break; }
			key = read_string(r);
			ws(r);
			if (r->bad || *r->p != ':') { free(key); r->bad = 1; break; }
			r->p++;
		}
		json *v = read_value(r, depth + 1);
		if (!v) { free(key); break; }
		v->key = key;
		*tail = v;
		tail = &v->next;
		ws(r);
		if (*r->p == ',') { r->p++; continue; }
		if (*r->p == (obj ? '}' : ']')) { r->p++; return j; }
		r->bad = 1;
		break;
	}
	json_free(j);
	return NULL;
}

static json *read_value(rd *r, int depth)
{
	ws(r);
	if (depth > 64) { r->bad = 1; return NULL; }
	char c = *r->p;
	if (c == '{' || c == '[') return read_container(r, depth, c == '{');
	if (c == '"') {
		json *j = node(J_STR);
		j->str = read_string(r);
		if (r->bad) { json_free(j); return NULL; }
		return j;
	}
	if (!strncmp(r->p, "true", 4)) { r->p += 4; return node(J_TRUE); }
	if (!strncmp(r->p, "false", 5)) { r->p += 5; return node(J_FALSE); }
	if (!strncmp(r->p, "null", 4)) { r->p += 4; return node(J_NULL); }
	if (c == '-' || (c >= '0' && c <= '9')) {
		char *end;
		double d = strtod(r->p, &end);
		if (end == r->p) { r->bad = 1; return NULL; }
		json *j = node(J_NUM);
		j->num = d;
		j->str = strndup(r->p, (size_t)(end - r->p));
		r->p = end;
		return j;
	}
	r->bad = 1;
	return NULL;
}

json *json_parse(const char *text)
{
	if (!text) return NULL;
	rd r = {text, 0};
	json *j = read_value(&r, 0);
	ws(&r);
	if (j && (r.bad || *r.p)) { json_free(j); return NULL; }
	return r.bad ? NULL : j;
}

void json_free(json *j)
{
	while (j) {
		json *next = j->next;
		json_free(j->child);
		free(j->key);
		free(j->str);
		free(j);
		j = next;
	}
}

json *json_get(const json *obj, const char *key)
{
	if (!obj || obj->type != J_OBJ || !key) return NULL;
	/* The last duplicate wins, as in most readers. */
	json *found = NULL;
	JSON_EACH(e, obj) if (e->key && !strcmp(e->key, key)) found = e;
	return found;
}

const char *json_str(const json *obj, const char *key)
{
	json *v = json_get(obj, key);
	return v && v->type == J_STR ? v->str : NULL;
}

int64_t json_int(const json *obj, const char *key, int64_t def)
{
	json *v = json_get(obj, key);
	if (!v || v->type != J_NUM) return def;
	/* Integers are read from their text so 64-bit values keep every digit. */
	char *end;
	long long n = strtoll(v->str, &end, 10);
	return *end ? (int64_t)v->num : (int64_t)n;
}

int json_bool(const json *obj, const char *key, int def)
{
	json *v = json_get(obj, key);
	if (!v) return def;
	if (v->type == J_TRUE) return 1;
	if (v->type == J_FALSE) return 0;
	if (v->type == J_NUM) return v->num != 0;
	return def;
}

int json_len(const json *arr)
{
	int n = 0;
	if (arr && (arr->type == J_ARR || arr->type == J_OBJ)) JSON_EACH(e, arr) n++;
	return n;
}

json *json_at(const json *arr, int i)
{
	if (!arr || (arr->type != J_ARR && arr->type != J_OBJ)) return NULL;
	JSON_EACH(e, arr) if (i-- == 0) return e;
	return NULL;
}

static void dump(sb *b, const json *j)
{
	switch (j->type) {
	case J_NULL: sb_put(b, "null"); break;
	case J_FALSE: sb_put(b, "false"); break;
	case J_TRUE: sb_put(b, "true"); break;
	case J_NUM: sb_put(b, j->str); break;
	case J_STR: sb_jstr(b, j->str); break;
	default:
		sb_put(b, j->type == J_OBJ ? "{" : "[");
		JSON_EACH(e, j) {
			if (e != j->child) sb_put(b, ",");
			if (j->type == J_OBJ) { sb_jstr(b, e->key); sb_put(b, ":"); }
			dump(b, e);
		}
		sb_put(b, j->type == J_OBJ ? "}" : "]");
	}
}

char *json_dump(const json *j)
{
	sb b = {0};
	if (j) dump(&b, j);
	else sb_put(&b, "null");
	return b.s;
}

/* ── Builder. */

void sb_put(sb *b, const char *text)
{
	size_t n = strlen(text);
	if (b->len + n + 1 > b->cap) {
		b->cap = (b->len + n + 1) * 2 + 32;
		b->s = realloc(b->s, b->cap);
	}
	memcpy(b->s + b->len, text, n + 1);
	b->len += n;
}

void sb_printf(sb *b, const char *fmt, ...)
{
	va_list ap;
	va_start(ap, fmt);
	char *text = NULL;
	if (vasprintf(&text, fmt, ap) >= 0) { sb_put(b, text); free(text); }
	va_end(ap);
}

void sb_jstr(sb *b, const char *text)
{
	if (!text) { sb_put(b, "null"); return; }
	sb_put(b, "\"");
	char one[2] = {0}, esc[8];
	for (const unsigned char *p = (const unsigned char *)text; *p; p++) {
		switch (*p) {
		case '"': sb_put(b, "\\\""); break;
		case '\\': sb_put(b, "\\\\"); break;
		case '\n': sb_put(b, "\\n"); break;
		case '\r': sb_put(b, "\\r"); break;
		case '\t': sb_put(b, "\\t"); break;
		case '\b': sb_put(b, "\\b"); break;
		case '\f': sb_put(b, "\\f"); break;
		default:
			if (*p < 0x20) { snprintf(esc, sizeof esc, "\\u%04x", *p); sb_put(b, esc); }
			else { one[0] = (char)*p; sb_put(b, one); }
		}
	}
	sb_put(b, "\"");
}

void jo_begin(sb *b) { sb_put(b, "{"); }
void jo_end(sb *b) { sb_put(b, "}"); }
void ja_begin(sb *b) { sb_put(b, "["); }
void ja_end(sb *b) { sb_put(b, "]"); }

void ja_sep(sb *b)
{
	if (b->len && b->s[b->len - 1] != '{' && b->s[b->len - 1] != '[' && b->s[b->len - 1] != ':') sb_put(b, ",");
}

void jo_key(sb *b, const char *key)
{
	ja_sep(b);
	sb_jstr(b, key);
	sb_put(b, ":");
}

void jo_str(sb *b, const char *key, const char *val) { jo_key(b, key); sb_jstr(b, val); }
void jo_int(sb *b, const char *key, int64_t val) { jo_key(b, key); sb_printf(b, "%lld", (long long)val); }
void jo_bool(sb *b, const char *key, int val) { jo_key(b, key); sb_put(b, val ? "true" : "false"); }
void jo_raw(sb *b, const char *key, const char *raw) { jo_key(b, key); sb_put(b, raw ? raw : "null"); }

/* ── Strings, ids and time. */

char *ret_str(const char *text) { return text ? strdup(text) : NULL; }
char *xstrdup(const char *text) { return strdup(text ? text : ""); }
int empty(const char *text) { return !text || !*text; }

void set_str(char **slot, const char *text)
{
	char *copy = xstrdup(text);
	free(*slot);
	*slot = copy;
}

char *new_secret(int bytes)
{
	unsigned char raw[64];
	if (bytes > 64) bytes = 64;
	if (getrandom(raw, (size_t)bytes, 0) != bytes)
		for (int i = 0; i < bytes; i++) raw[i] = (unsigned char)rand();
	char *out = malloc((size_t)bytes * 2 + 1);
	for (int i = 0; i < bytes; i++) sprintf(out + i * 2, "%02x", raw[i]);
	out[bytes * 2] = 0;
	return out;
}

char *new_id(const char *prefix)
{
	char *hex = new_secret(8), *out = NULL;
	if (asprintf(&out, "%s%s%s", prefix ? prefix : "", empty(prefix) ? "" : "-", hex) < 0) out = NULL;
	free(hex);
	return out;
}

int64_t now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_REALTIME, &ts);
	return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

const char *temp_dir(void)
{
	const char *t = getenv("TMPDIR");
	return empty(t) ? "/tmp" : t;
}
