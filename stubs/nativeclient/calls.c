/* Stand-in for the native client library: an in-process server that every client handle of the
 * process shares; no network, no encryption. This file: calls. An invite rings every connected
 * handle of the callee and is answered on one of them; audio and video frames are relayed between
 * the caller's handle and the answering one while the receiver is in the call's media and room. */
#include "server.h"

#include <stdio.h>
#include <stdlib.h>

/* CallSession rings an incoming call for 60 s before it gives up; the server gives up on it then too. */
#define RING_MS 60000
/* The largest video unit relayed. */
#define MAX_VIDEO_BYTES (1 << 20)

typedef struct call {
	char *id, *room, *kind, *caller, *callee;
	uint64_t caller_h, answer_h;         /* answer_h is 0 while ringing                        */
	uint32_t stream[2];                  /* caller's, answerer's; 0 until it joined the media  */
	uint32_t seq[2], vseq[2];            /* the next audio and video seq of each side          */
	int keyframed[2];                    /* whether a side has sent its first keyframe          */
	struct call *next;
} call;

/* A handle's rooms and what it last asked of the bitrate controller (its "calls" slot). */
typedef struct line {
	char **rooms;
	int nrooms;
	int asked;
	int video_floor, video_start, video_ceiling, audio_start;
} line;

/* The quality ladder: a frame size per step and the bitrate it needs. */
static const struct { int width, height, bps; } ladder[] = {
	{320, 180, 150000}, {480, 270, 300000}, {640, 360, 500000},
	{960, 540, 1000000}, {1280, 720, 1800000}, {1920, 1080, 3500000},
};
#define STEPS ((int)(sizeof ladder / sizeof ladder[0]))

static call *calls;

static line *line_of(client *c)
{
	void **slot = client_slot(c, "calls");
	if (!*slot) *slot = calloc(1, sizeof(line));
	return *slot;
}

static int in_room(uint64_t h, const char *room)
{
	client *c = client_conn(h);
	line *l = c ? line_of(c) : NULL;
	for (int i = 0; l && i < l->nrooms; i++)
		if (!strcmp(l->rooms[i], room)) return 1;
	return 0;
}

static call *find_call(const char *id)
{
	for (call *c = calls; c && !empty(id); c = c->next)
		if (!strcmp(c->id, id)) return c;
	return NULL;
}

/* Which side of the call the handle is: 0 the caller, 1 the answerer, -1 neither. */
static int side(const call *c, uint64_t h)
{
	return c->caller_h == h ? 0 : c->answer_h && c->answer_h == h ? 1 : -1;
}

/* The call whose media the handle is in under that stream id. */
static call *media_call(uint64_t h, uint32_t stream)
{
	for (call *c = calls; c; c = c->next)
		if (stream && side(c, h) >= 0 && c->stream[side(c, h)] == stream) return c;
	return NULL;
}

static void drop_call(call *gone)
{
	for (call **p = &calls; *p; p = &(*p)->next)
		if (*p == gone) { *p = gone->next; break; }
	free(gone->id); free(gone->room); free(gone->kind); free(gone->caller); free(gone->callee);
	free(gone);
}

/* The callee's handles but one hear that the call stopped ringing. */
static void stop_ringing(call *c, uint64_t except, const char *reason)
{
	post_user(c->callee, except, 0, CB_CALL_CANCELLED, S(c->id, reason), N(), NULL, 0);
}

/* Gives up on the call if nobody answered it in time. */
static void ring_out(void *id)
{
	call *c = find_call(id);
	if (c && !c->answer_h) {
		post(c->caller_h, CB_CALL_TIMEOUT, S(c->id, "timeout"), N(), NULL, 0);
		post_user(c->callee, 0, 0, CB_CALL_TIMEOUT, S(c->id, "timeout"), N(), NULL, 0);
		drop_call(c);
	}
	free(id);
}

/* A closed handle leaves its calls: a ringing one is cancelled, an answered one ended. */
static void close_line(client *gone)
{
	for (call *c = calls, *next; c; c = next) {
		next = c->next;
		int at = side(c, gone->id);
		if (at < 0) continue;
		if (!c->answer_h) stop_ringing(c, 0, "cancelled_by_caller");
		else post(at ? c->caller_h : c->answer_h, CB_CALL_ENDED, S(c->id, "hangup"), N(), NULL, 0);
		drop_call(c);
	}
	line *l = *client_slot(gone, "calls");
	for (int i = 0; l && i < l->nrooms; i++) free(l->rooms[i]);
	if (l) free(l->rooms);
	free(l);
}

__attribute__((constructor)) static void init(void) { on_close(close_line); }

EXPORT int Quatezo_JoinRoom(uint64_t h, const char *room)
{
	LOCK();
	client *c = client_conn(h);
	if (!c || empty(room)) { UNLOCK(); return -1; }
	line *l = line_of(c);
	if (!in_room(h, room)) {
		l->rooms = realloc(l->rooms, sizeof(char *) * (size_t)(l->nrooms + 1));
		l->rooms[l->nrooms++] = strdup(room);
	}
	UNLOCK();
	return 0;
}

EXPORT int Quatezo_LeaveRoom(uint64_t h, const char *room)
{
	LOCK();
	client *c = client_conn(h);
	line *l = c ? line_of(c) : NULL;
	for (int i = 0; l && room && i < l->nrooms; i++) {
		if (strcmp(l->rooms[i], room)) continue;
		free(l->rooms[i]);
		l->rooms[i] = l->rooms[--l->nrooms];
		UNLOCK();
		return 0;
	}
	UNLOCK();
	return -1;
}

EXPORT int Quatezo_StartCall(uint64_t h, const char *callee, const char *room, const char *kind)
{
	LOCK();
	client *me = client_conn(h);
	if (!me || empty(callee) || empty(kind) || !account_find(callee) || !in_room(h, room)) { UNLOCK(); return -1; }
	call *c = calloc(1, sizeof *c);
	c->id = new_id("call");
	c->room = strdup(room);
	c->kind = strdup(kind);
	c->caller = strdup(me->username);
	c->callee = strdup(callee);
	c->caller_h = h;
	c->next = calls;
	calls = c;
	post(h, CB_CALL_INVITE_ACK, S(c->id, callee, room, kind), N(), NULL, 0);
	post_user(callee, 0, 0, CB_CALL_INVITE, S(c->id, c->caller, room, kind), N(), NULL, 0);
	later(RING_MS, ring_out, strdup(c->id));
	UNLOCK();
	return 0;
}

EXPORT int Quatezo_AnswerCall(uint64_t h, const char *call_id, const char *room, const char *kind, uint32_t stream_id)
{
	(void)kind;
	LOCK();
	client *me = client_conn(h);
	call *c = find_call(call_id);
	if (!me || !c || c->answer_h || strcmp(c->callee, me->username) || !room || strcmp(c->room, room)) { UNLOCK(); return -1; }
	c->answer_h = h;
	c->stream[1] = stream_id;
	post(c->caller_h, CB_CALL_ANSWERED, S(c->id, c->room), N(), NULL, 0);
	/* Core knows no answered-elsewhere reason; this is the one its history takes for a call dealt
	 * with on another device rather than missed. */
	stop_ringing(c, h, "declined_elsewhere");
	UNLOCK();
	return 0;
}

EXPORT int Quatezo_JoinCallMedia(uint64_t h, const char *call_id, const char *room, uint32_t stream_id)
{
	LOCK();
	call *c = find_call(call_id);
	int ok = c && c->caller_h == h && c->answer_h && room && !strcmp(c->room, room);
	if (ok) c->stream[0] = stream_id;
	UNLOCK();
	return ok ? 0 : -1;
}

EXPORT int Quatezo_CancelCall(uint64_t h, const char *call_id, const char *room, const char *reason)
{
	LOCK();
	client *me = client_conn(h);
	call *c = find_call(call_id);
	/* Without a call id the caller's ringing call in the room is meant. */
	for (call *at = calls; !c && empty(call_id) && room && at; at = at->next)
		if (at->caller_h == h && !at->answer_h && !strcmp(at->room, room)) c = at;
	if (!me || !c || c->answer_h || (c->caller_h != h && strcmp(c->callee, me->username))) { UNLOCK(); return -1; }
	if (c->caller_h == h) {
		stop_ringing(c, 0, reason);
	} else {
		post(c->caller_h, CB_CALL_CANCELLED, S(c->id, reason), N(), NULL, 0);
		stop_ringing(c, h, reason && !strcmp(reason, "declined_by_callee") ? "declined_elsewhere" : reason);
	}
	drop_call(c);
	UNLOCK();
	return 0;
}

EXPORT int Quatezo_HangUp(uint64_t h, uint32_t stream_id)
{
	LOCK();
	call *c = media_call(h, stream_id);
	if (c) {
		post(side(c, h) ? c->caller_h : c->answer_h, CB_CALL_ENDED, S(c->id, "hangup"), N(), NULL, 0);
		drop_call(c);
	}
	UNLOCK();
	return c ? 0 : -1;
}

/* Nothing here is encrypted: "clear" while the handle is in an answered call, else nothing to say. */
EXPORT char *Quatezo_CallSecurity(uint64_t h)
{
	int live = 0;
	LOCK();
	for (call *c = calls; c; c = c->next)
		if (c->answer_h && side(c, h) >= 0) live = 1;
	UNLOCK();
	return ret_str(live ? "clear" : "");
}

/* 1 when the handle's call in the room is still ringing, so it may go ahead unencrypted. */
EXPORT int Quatezo_ConfirmClearCall(uint64_t h, const char *room)
{
	int ringing = 0;
	LOCK();
	for (call *c = calls; c && room; c = c->next)
		if (c->caller_h == h && !c->answer_h && !strcmp(c->room, room)) ringing = 1;
	UNLOCK();
	return ringing;
}

/* 0 for an invite to this handle's user (none is encrypted), -1 for one it does not know. */
EXPORT int Quatezo_CallInviteEncrypted(uint64_t h, const char *call_id)
{
	LOCK();
	client *me = client_conn(h);
	call *c = find_call(call_id);
	int known = me && c && !strcmp(c->callee, me->username);
	UNLOCK();
	return known ? 0 : -1;
}

EXPORT void Quatezo_SetAudioBitrateRange(uint64_t h, int start_bps)
{
	LOCK();
	client *c = client_conn(h);
	if (c) {
		line *l = line_of(c);
		l->asked = 1;
		l->audio_start = start_bps;
	}
	UNLOCK();
}

EXPORT void Quatezo_SetVideoBitrateRange(uint64_t h, int floor_bps, int start_bps, int ceiling_bps)
{
	LOCK();
	client *c = client_conn(h);
	if (c) {
		line *l = line_of(c);
		l->asked = 1;
		l->video_floor = floor_bps;
		l->video_ceiling = ceiling_bps;
		l->video_start = start_bps < floor_bps ? floor_bps : start_bps > ceiling_bps ? ceiling_bps : start_bps;
	}
	UNLOCK();
}

/* Packed as CallMediaTarget.Unpack reads it: the video bitrate asked for and the ladder step it
 * affords, the audio rate in kbps; nothing is lost here, so the frame rate stays whole and video
 * unpaused. Before anything was asked: -1, full quality. */
EXPORT int64_t Quatezo_VideoTarget(uint64_t h)
{
	int64_t packed = -1;
	LOCK();
	client *c = client_conn(h);
	line *l = c ? line_of(c) : NULL;
	if (l && l->asked) {
		int step = 0;
		while (step + 1 < STEPS && ladder[step + 1].bps <= l->video_start) step++;
		int kbps = l->audio_start / 1000 > 127 ? 127 : l->audio_start / 1000;
		packed = (int64_t)(uint32_t)l->video_start | (int64_t)1 << 32
			| (int64_t)(l->video_start > 0 ? step + 1 : 0) << 41 | (int64_t)kbps << 56;
	}
	UNLOCK();
	return packed;
}

EXPORT int Quatezo_VideoQualityFloor(void)
{
	return ladder[0].bps;
}

/* The bitrate of the largest step whose frame fits in the size. */
EXPORT int Quatezo_VideoQualityCeiling(int width, int height)
{
	int step = 0;
	while (step + 1 < STEPS && (int64_t)ladder[step + 1].width * ladder[step + 1].height <= (int64_t)width * height) step++;
	return ladder[step].bps;
}

/* A step's frame size as width << 32 | height; -1 off the ladder. */
EXPORT int64_t Quatezo_VideoQualityStepSize(int step)
{
	if (step < 0 || step >= STEPS) return -1;
	return (int64_t)ladder[step].width << 32 | ladder[step].height;
}

/* The other side of the sender's call when it is in the call's media and room, else 0. */
static uint64_t receiver(const call *c, int from)
{
	uint64_t to = from ? c->caller_h : c->answer_h;
	return c->stream[!from] && in_room(to, c->room) ? to : 0;
}

EXPORT int Quatezo_SendAudioFrame(uint64_t h, uint32_t stream_id, uint32_t pts, const void *data, int len)
{
	if (!data || len <= 0) return -1;
	LOCK();
	call *c = media_call(h, stream_id);
	if (c) {
		int from = side(c, h);
		post(receiver(c, from), CB_AUDIO_FRAME, S(), N(stream_id, c->seq[from]++, pts), data, len);
	}
	UNLOCK();
	return c ? 0 : -1;
}

/* 0 sent, -3 too large, 2 a keyframe has to come first, 3 not in a call's media. */
EXPORT int Quatezo_SendVideoFrame(uint64_t h, uint32_t stream_id, uint32_t pts, int keyframe, const void *data, int len)
{
	if (!data || len <= 0) return 3;
	if (len > MAX_VIDEO_BYTES) return -3;
	LOCK();
	call *c = media_call(h, stream_id);
	int status = 3;
	if (c) {
		int from = side(c, h);
		if (keyframe) c->keyframed[from] = 1;
		status = c->keyframed[from] ? 0 : 2;
		if (!status) post(receiver(c, from), CB_VIDEO_FRAME, S(), N(stream_id, c->vseq[from]++, pts, keyframe != 0), data, len);
	}
	UNLOCK();
	return status;
}
