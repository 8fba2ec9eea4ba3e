/* Stand-in for the native client library: an in-process server that every client handle of the
 * process shares; no network, no encryption. This file: sync marks. Each message, command (message
 * event, deletion, cleared chat) and file notice the server hands an account takes the next number
 * of that account's stream of its kind. A handle's marks rise with what the delivery thread hands
 * it: the highest number of each stream (the resync cursors; commands and files also as the two
 * counters), the highest message number per sender, and the file ids it was told of. Seed sets the
 * marks (from what an earlier client exported, before Connect) and Export reads them. */
#include "server.h"

#include <stdlib.h>

enum { MESSAGES, COMMANDS, FILES, STREAMS };
static const char *stream_names[STREAMS] = { "messages", "commands", "files" };

/* One name and its number; the JSON marks are lists of these, in the order first met. */
typedef struct mark {
	char *key;
	int64_t n;
	struct mark *next;
} mark;

enum { SEQS, SEEN_FILES, CURSORS, LISTS };

/* A handle's marks (client slot "sync"). */
typedef struct marks {
	uint64_t seq[STREAMS];
	mark *lists[LISTS];
} marks;

static int stream_of(int cb)
{
	switch (cb) {
	case CB_MESSAGE_JSON: return MESSAGES;
	case CB_MESSAGE_EVENT: case CB_MESSAGE_DELETED: case CB_CHAT_CLEARED: return COMMANDS;
	case CB_FILE_AVAILABLE: return FILES;
	default: return -1;
	}
}

static marks *marks_of(client *c)
{
	void **slot = client_slot(c, "sync");
	if (!*slot) *slot = calloc(1, sizeof(marks));
	return *slot;
}

static void mark_up(mark **list, const char *key, int64_t n)
{
	if (!key) return;
	while (*list && strcmp((*list)->key, key)) list = &(*list)->next;
	if (!*list) {
		*list = calloc(1, sizeof **list);
		(*list)->key = xstrdup(key);
	}
	if (n > (*list)->n) (*list)->n = n;
}

static void free_list(mark *m)
{
	for (mark *next; m; m = next) {
		next = m->next;
		free(m->key);
		free(m);
	}
}

static void drop_marks(client *c)
{
	marks **slot = (marks **)client_slot(c, "sync");
	for (int i = 0; *slot && i < LISTS; i++) free_list((*slot)->lists[i]);
	free(*slot);
	*slot = NULL;
}

__attribute__((constructor)) static void init(void) { on_close(drop_marks); }

int64_t sync_number(account *a, int cb)
{
	int stream = stream_of(cb);
	if (!a || stream < 0) return 0;
	int64_t **counters = (int64_t **)account_slot(a, "sync");
	if (!*counters) *counters = calloc(STREAMS, sizeof **counters);
	return ++(*counters)[stream];
}

void sync_delivered(client *c, int cb, int64_t number, const char *s0)
{
	int stream = stream_of(cb);
	if (!c || stream < 0 || number <= 0) return;
	marks *m = marks_of(c);
	if ((uint64_t)number > m->seq[stream]) m->seq[stream] = (uint64_t)number;
	mark_up(&m->lists[CURSORS], stream_names[stream], number);
	if (stream == MESSAGES) {
		json *j = json_parse(s0);
		mark_up(&m->lists[SEQS], json_str(j, "sender"), number);
		json_free(j);
	}
	if (stream == FILES) mark_up(&m->lists[SEEN_FILES], s0, number);
}

/* A JSON object of numbers replaces the list; 1 for an unknown handle or other text. */
static int seed_list(uint64_t h, int list, const char *text)
{
	LOCK();
	client *c = client_get(h);
	json *j = json_parse(text);
	int ok = c && j && j->type == J_OBJ;
	if (ok) {
		marks *m = marks_of(c);
		free_list(m->lists[list]);
		m->lists[list] = NULL;
		JSON_EACH(e, j)
			if (e->type == J_NUM) mark_up(&m->lists[list], e->key, (int64_t)e->num);
	}
	json_free(j);
	UNLOCK();
	return ok ? 0 : 1;
}

static char *export_list(uint64_t h, int list)
{
	LOCK();
	client *c = client_get(h);
	sb b = {0};
	if (c) {
		jo_begin(&b);
		for (mark *e = marks_of(c)->lists[list]; e; e = e->next) jo_int(&b, e->key, e->n);
		jo_end(&b);
	}
	UNLOCK();
	return b.s;
}

static int seed_seq(uint64_t h, int stream, uint64_t seq)
{
	LOCK();
	client *c = client_get(h);
	if (c) marks_of(c)->seq[stream] = seq;
	UNLOCK();
	return c ? 0 : 1;
}

static uint64_t export_seq(uint64_t h, int stream)
{
	LOCK();
	client *c = client_get(h);
	uint64_t seq = c ? marks_of(c)->seq[stream] : 0;
	UNLOCK();
	return seq;
}

EXPORT int Quatezo_SeedReceivedSeqs(uint64_t h, const char *seqs_json) { return seed_list(h, SEQS, seqs_json); }
EXPORT char *Quatezo_ExportReceivedSeqs(uint64_t h) { return export_list(h, SEQS); }
EXPORT int Quatezo_SeedReceivedCmdSeq(uint64_t h, uint64_t seq) { return seed_seq(h, COMMANDS, seq); }
EXPORT uint64_t Quatezo_ExportReceivedCmdSeq(uint64_t h) { return export_seq(h, COMMANDS); }
EXPORT int Quatezo_SeedReceivedFileSeq(uint64_t h, uint64_t seq) { return seed_seq(h, FILES, seq); }
EXPORT uint64_t Quatezo_ExportReceivedFileSeq(uint64_t h) { return export_seq(h, FILES); }
EXPORT int Quatezo_SeedSeenFileNotifs(uint64_t h, const char *seen_json) { return seed_list(h, SEEN_FILES, seen_json); }
EXPORT char *Quatezo_ExportSeenFileNotifs(uint64_t h) { return export_list(h, SEEN_FILES); }
EXPORT int Quatezo_SeedResyncCursors(uint64_t h, const char *cursors_json) { return seed_list(h, CURSORS, cursors_json); }
EXPORT char *Quatezo_ExportResyncCursors(uint64_t h) { return export_list(h, CURSORS); }
