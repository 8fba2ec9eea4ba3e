using System.Linq;

namespace Quatezo.Core.Calls;

/// <summary>The call state machine. Holds the transport behind <see cref="ICallSignaling"/> and the media pipeline behind <see cref="ICallMedia"/>, and
/// decides what happens next: ring, accept, reject, hang up or give up.</summary>
public sealed class CallSession
{
    private ICallSignaling signaling;

    private ICallMedia media;

    private ICallClock clock;

    private Action<string> log;

    // How often, and how many times, a cancel that matched no live call is tried again against the state.
    private const int CancelRetryDelayMs = 100;

    private const int CancelRetryMaxAttempts = 6;

    // How soon after connecting an incoming invite is held back before ringing, so a cancel for it can still land first.
    private const int InviteReplayWindowMs = 3000;

    // How long to hold an invite that arrived just after connecting.
    private const int InviteHoldMs = 300;

    // How long an incoming ring goes unanswered before it is given up.
    private const int RingingGiveUpMs = 60000;

    // How long a call may go on once media starts without any frame arriving from the other side.
    private const int NoMediaTimeoutMs = 10000;

    // How long the calling device waits for its invite to be acknowledged before giving up.
    private const int InviteAckTimeoutMs = 15000;

    // How long, mid-call, audio and video may both fall silent before the connection is taken as dead.
    private const int MidCallSilenceTimeoutMs = 25000;

    // How often the mid-call silence monitor checks.
    private const int MidCallSilenceCheckMs = 3000;

    // How long a cancelled call id is remembered, so an invite for it arriving late is swallowed.
    private const int CancelRaceWindowMs = 10000;

    /// <summary>How far a frame may lag behind its stream before it is treated as stale rather than live.</summary>
    private const double MediaStaleMs = 700.0;

    /// <summary>How long a call's ending is shown before the session goes back to idle.</summary>
    private const int EndedShownMs = 2000;

    private CallState state;

    private long lastConnectedAt;

    private readonly HashSet<string> joinedRooms;

    // Cancelled call id -> when we heard of it, so an incoming CallInvite for one of those ids is swallowed rather than rung.
    private readonly Dictionary<string, long> recentlyCancelled;

    // One log line summarising the stale frames dropped over a call, rather than a line per frame.
    private readonly CallDropLog staleAudioLog;

    private readonly CallDropLog staleVideoLog;

    private string pendingCancelReason;

    private string pendingCancelRoomId;

    // Disposed whenever replaced or no longer wanted, so a stale timer cannot end the wrong call.
    private IDisposable inviteAckWatchdog;

    private IDisposable noMediaWatchdog;

    private IDisposable midCallSilence;

    // Set while the state is Connecting or Active; frames arriving otherwise are dropped.
    private volatile bool mediaLive;

    private volatile int localStreamId;

    private long remoteStreamId;

    // One staleness guard per stream, rebuilt whenever media starts; read from the media threads, so volatile.
    private volatile MediaStalenessGuard audioGuard;

    private volatile MediaStalenessGuard videoGuard;

    private volatile bool receivedMedia;

    private volatile bool loggedFirstVideo;

    private volatile bool loggedFirstAudio;

    // Local time of the most recent audio or video frame accepted for the active call. Zero until the first frame of a call, so the mid-call silence
    // monitor never fires before media ever flowed.
    private long lastMediaFrameAt;

    /// <summary>Wires the call to its signalling and media services, under a given "now" and optional trace sink.</summary>
    public CallSession(ICallSignaling signaling, ICallMedia media, ICallClock clock, Action<string> log = null)
    {
        this.signaling = signaling;
        this.media = media;
        this.clock = clock;
        this.log = log;
        state = new CallState.Idle();
        // The replay window is measured from construction until Connected is first called, so an
        // invite in the first few seconds of a session is held too.
        lastConnectedAt = this.clock.NowMs;
        joinedRooms = new HashSet<string>();
        recentlyCancelled = new Dictionary<string, long>();
        staleAudioLog = new CallDropLog(() => this.clock.NowMs);
        staleVideoLog = new CallDropLog(() => this.clock.NowMs);
        // -1 means no remote stream has been adopted yet; stream ids are never -1 as longs, since
        // they come from a uint.
        remoteStreamId = -1;
        CallSecurity = "";

        // "No keys" until the host says otherwise.
        DeviceHasKeys = () => false;
    }

    /// <summary>The session's current state — see <see cref="CallState"/>.</summary>
    public CallState State
    {
        get => state;
        set
        {
            if (state == value) return;
            state = value;

            // Media counts as live while the call is connecting or active.
            mediaLive = value is CallState.Connecting or CallState.Active;

            // The pending clear-call reason only means something while the call is still outgoing.
            if (value is not CallState.Outgoing)
            {
                ClearCallReason = null;
            }

            // The clear incoming call id only means something while the call is still ringing.
            if (value is not CallState.Incoming)
            {
                ClearIncomingCallId = null;
            }

            StateChanged?.Invoke(value);
        }
    }

    /// <summary>Raised with every change of <see cref="State"/>.</summary>
    public event Action<CallState> StateChanged;

    /// <summary>Raised when an incoming invite is turned away or swallowed, so the missed call can be recorded.</summary>
    public event Action<string, string, string> BusyInviteRejected;

    /// <summary>Raised when an outgoing call would go out without end-to-end encryption — true to ask the user, false to withdraw the ask. The user's
    /// answer comes back to <see cref="ConfirmClearCall"/>.</summary>
    public event Action<bool> ClearCallAsked;

    /// <summary>The reason given for asking the user before an outgoing call goes out unencrypted; null when nothing is being asked.</summary>
    public string ClearCallReason { get; private set; }

    /// <summary>The id of the ringing call when its invite is not encrypted although this device holds keys; null otherwise.</summary>
    public string ClearIncomingCallId { get; private set; }

    /// <summary>Whether a 1:1 call is encrypted end to end, as the bridge last told us.</summary>
    public string CallSecurity { get; private set; }

    /// <summary>Whether the local microphone is muted.</summary>
    public bool IsMicMuted { get; private set; }

    /// <summary>This device's stream identifier for the call under way. Zero before the first call.</summary>
    public uint LocalStreamId => (uint)localStreamId;

    /// <summary>Whether this device holds call keys. "No" by default — see the constructor.</summary>
    public Func<bool> DeviceHasKeys { get; set; }

    private void Log(string line) => log?.Invoke("[Call] " + line);

    /// <summary>Records that the connection was just established, so <see cref="OnCallInvite"/> can hold back invites arriving right after it.</summary>
    public void Connected() => lastConnectedAt = clock.NowMs;

    /// <summary>Asks the bridge how well the active call is encrypted; an empty answer leaves the last one in place.</summary>
    public void RefreshCallSecurity()
    {
        string security = signaling.CallSecurity();
        if (security.Length > 0) CallSecurity = security;
    }

    /// <summary>Takes an incoming audio frame, dropping it when media is not live, when it is our own, from another stream, or stale.</summary>
    public void OnAudioFrame(uint streamId, uint seq, uint pts, byte[] payload)
    {
        if (!mediaLive) return;
        // The id is compared as an int on both sides, so ids above int.MaxValue still match their
        // own stream after the cast.
        if ((int)streamId == localStreamId) return;

        // The first remote stream seen for a call is the one we follow.
        long stream = streamId;
        // Only the first frame after media starts sets the remote stream; later frames from any
        // other stream id are dropped until StopMedia or StartMedia resets it to -1.
        long current = Interlocked.CompareExchange(ref remoteStreamId, stream, -1L);
        if (current != -1L && current != stream) return;

        MediaStalenessGuard guard = audioGuard;
        if (guard != null)
        {
            var result = guard.Check(pts, clock.NowMs);
            if (result.IsStale)
            {
                string line = staleAudioLog.Note(() => $"dropped stale audio frame: driftMs={(int)result.DriftMs} gapMs={(int)result.GapMs} offsetMs={(int)guard.BaselineMs.GetValueOrDefault()} maxStaleMs={(int)guard.MaxStaleMs}");
                if (line != null) Log(line);
                return;
            }
            if (!loggedFirstAudio)
            {
                loggedFirstAudio = true;
                Log($"first accepted audio frame: gapMs={result.GapMs} driftMs={result.DriftMs}");
            }
        }

        // Any accepted frame, audio or video, counts as media received and keeps both the no-media
        // watchdog and the silence monitor quiet.
        receivedMedia = true;
        // Written through Interlocked because frames arrive on media threads while the silence
        // monitor reads the value from the clock's callbacks.
        Interlocked.Exchange(ref lastMediaFrameAt, clock.NowMs);
        media.PushAudio((int)seq, payload);
    }

    /// <summary>Takes an incoming video frame, dropping it when media is not live, when it is our own, from another stream, or stale.</summary>
    public void OnVideoFrame(uint streamId, uint seq, uint pts, bool keyframe, byte[] payload)
    {
        if (!mediaLive) return;
        if ((int)streamId == localStreamId) return;

        // Audio and video share one adopted remote stream: whichever kind arrives first picks it.
        long stream = streamId;
        long current = Interlocked.CompareExchange(ref remoteStreamId, stream, -1L);
        if (current != -1L && current != stream) return;

        MediaStalenessGuard guard = videoGuard;
        if (guard != null)
        {
            var result = guard.Check(pts, clock.NowMs);
            if (result.IsStale)
            {
                string line = staleVideoLog.Note(() => $"dropped stale video frame: driftMs={(int)result.DriftMs} gapMs={(int)result.GapMs} offsetMs={(int)guard.BaselineMs.GetValueOrDefault()} maxStaleMs={(int)guard.MaxStaleMs}");
                if (line != null) Log(line);
                return;
            }
            if (!loggedFirstVideo)
            {
                loggedFirstVideo = true;
                Log($"first accepted video frame: gapMs={result.GapMs} driftMs={result.DriftMs}");
            }
        }

        receivedMedia = true;
        Interlocked.Exchange(ref lastMediaFrameAt, clock.NowMs);
        media.PushVideo(payload, keyframe, pts);
    }

    /// <summary>The audio bitrate for a call of the given kind.</summary>
    public static int AudioBitrateFor(string kind) => kind == "video" ? 48000 : 24000;

    private void StartMedia(string kind)
    {
        // Cleared so a security value left over from the last call is not shown for this one until
        // RefreshCallSecurity answers.
        CallSecurity = "";
        signaling.SetAudioBitrateRange(AudioBitrateFor(kind));
        // Guards are built before media.Start so the first incoming frames are already checked
        // against this call's start time.
        audioGuard = new MediaStalenessGuard(MediaStaleMs, clock.NowMs);
        videoGuard = new MediaStalenessGuard(MediaStaleMs, clock.NowMs);
        receivedMedia = false;
        loggedFirstVideo = false;
        loggedFirstAudio = false;
        // Reset before media.Start so frames from the previous call's remote stream cannot be
        // adopted for this one.
        Interlocked.Exchange(ref remoteStreamId, -1L);
        Interlocked.Exchange(ref lastMediaFrameAt, 0L);
        // Both timers are armed before media starts; each checks the state when it fires, so one
        // firing after the call has ended does nothing.
        ScheduleNoMediaWatchdog();
        StartMidCallSilenceMonitor();
        media.Start(kind, (uint)localStreamId);
    }

    private void StopMedia()
    {
        // TakeTotal is expected to reset the counts, so the summary line covers only the call now
        // ending.
        int staleAudio = staleAudioLog.TakeTotal();
        int staleVideo = staleVideoLog.TakeTotal();
        if (staleAudio + staleVideo > 0)
        {
            Log($"dropped this call: stale audio {staleAudio}, stale video {staleVideo}");
        }
        noMediaWatchdog?.Dispose();
        noMediaWatchdog = null;
        // StopMedia also cancels the invite ack watchdog, so every path that ends a call disarms
        // it.
        CancelInviteAckWatchdog();
        midCallSilence?.Dispose();
        midCallSilence = null;
        Interlocked.Exchange(ref lastMediaFrameAt, 0L);
        audioGuard = null;
        videoGuard = null;
        IsMicMuted = false;
        // Cleared before media.Stop so frames arriving during the stop are dropped at the
        // mediaLive check.
        mediaLive = false;
        media.Stop();
        Interlocked.Exchange(ref remoteStreamId, -1L);
    }

    /// <summary>
    /// The range starts at 1, so a stream id is never zero, the value LocalStreamId holds before
    /// the first call.
    /// </summary>
    private static uint NewStreamId() => (uint)Random.Shared.NextInt64(1L, uint.MaxValue);

    // Ends the call when no frame at all has arrived from the other side in time.
    private void ScheduleNoMediaWatchdog()
    {
        noMediaWatchdog?.Dispose();
        noMediaWatchdog = clock.Post(NoMediaTimeoutMs, () =>
        {
            // The state check keeps a watchdog outliving its call from hanging up a later,
            // unrelated one.
            if (receivedMedia || state is not (CallState.Connecting or CallState.Active))
            {
                return;
            }
            signaling.HangUp((uint)localStreamId);
            StopMedia();
            State = new CallState.Ended("No media received — check your connection");
            ResetToIdleAfterDelay();
        });
    }

    // Ends an active call once audio and video have both been silent for too long.
    private void StartMidCallSilenceMonitor()
    {
        void Check()
        {
            if (state is CallState.Active)
            {
                long last = Interlocked.Read(ref lastMediaFrameAt);
                // A zero timestamp means no frame yet this call; that case is left to the no-media
                // watchdog. With a 3000 ms check period, silence is noticed 25000 to 28000 ms
                // after the last frame.
                if (last != 0L && clock.NowMs - last >= MidCallSilenceTimeoutMs)
                {
                    Log($"no media received for {MidCallSilenceTimeoutMs}ms mid-call — connection likely dead, ending call");
                    EndCallDueToConnectionLost();
                    return;
                }
            }
            // Re-posts itself only while not ending the call; each reschedule replaces the handle,
            // so StopMedia disposes whichever check is pending.
            midCallSilence = clock.Post(MidCallSilenceCheckMs, Check);
        }

        midCallSilence?.Dispose();
        midCallSilence = clock.Post(MidCallSilenceCheckMs, Check);
    }

    /// <summary>Called when the transport drops; a connecting or active call ends.</summary>
    public void TransportDisconnected()
    {
        if (state is not (CallState.Connecting or CallState.Active))
        {
            return;
        }
        Log("transport disconnected during an active call — ending call");
        EndCallDueToConnectionLost();
    }

    private void EndCallDueToConnectionLost()
    {
        signaling.HangUp((uint)localStreamId);
        StopMedia();
        State = new CallState.Ended("Connection lost — call ended");
        ResetToIdleAfterDelay();
    }

    private void EnsureJoinedRoom(string room)
    {
        if (room.Length == 0 || joinedRooms.Contains(room))
        {
            return;
        }
        // The room is recorded only when the join succeeds, so a failed join is tried again on the
        // next call.
        if (signaling.JoinRoom(room))
        {
            joinedRooms.Add(room);
        }
    }

    private void LeaveCurrentRoom(string room)
    {
        // Leaves only rooms this session joined, and each at most once.
        if (room.Length == 0 || !joinedRooms.Remove(room))
        {
            return;
        }
        signaling.LeaveRoom(room);
    }

    /// <summary>Starts an outgoing call to <paramref name="peer"/> in <paramref name="room"/>, when no other call is under way.</summary>
    public void StartCall(string peer, string room, string kind)
    {
        if (state is not CallState.Idle)
        {
            return;
        }
        EnsureJoinedRoom(room);
        // The state moves to Outgoing before signaling.StartCall, so a consent request or ack
        // raised during that call finds the Outgoing state it expects.
        State = new CallState.Outgoing(new CallInfo("", peer, room, kind));
        if (!signaling.StartCall(peer, room, kind))
        {
            LeaveCurrentRoom(room);
            State = new CallState.Ended("Couldn't start the call — check your connection and try again");
            ResetToIdleAfterDelay();
            return;
        }
        ScheduleInviteAckWatchdog(room);
    }

    // Gives up on an outgoing call whose invite was never acknowledged.
    private void ScheduleInviteAckWatchdog(string room)
    {
        inviteAckWatchdog?.Dispose();
        inviteAckWatchdog = clock.Post(InviteAckTimeoutMs, () =>
        {
            // Gives up only while the invite still has no server call id, that is, no OnInviteAck
            // has arrived.
            if (state is not CallState.Outgoing { Info.CallId.Length: 0 })
            {
                return;
            }
            Log($"inviteAckWatchdog: no FrameCallInviteAck within {InviteAckTimeoutMs}ms — invite likely dropped in flight");
            LeaveCurrentRoom(room);
            State = new CallState.Ended("Couldn't reach the server — check your connection and try again");
            ResetToIdleAfterDelay();
        });
    }

    private void CancelInviteAckWatchdog()
    {
        inviteAckWatchdog?.Dispose();
        inviteAckWatchdog = null;
    }

    /// <summary>Called when the server acknowledges our invite with its call id. If the call was cancelled before the ack arrived, the cancel is sent now.</summary>
    public void OnInviteAck(string callId, string callee, string room, string kind)
    {
        if (state is CallState.Outgoing { Info.CallId.Length: 0 })
        {
            CancelInviteAckWatchdog();
            State = new CallState.Outgoing(new CallInfo(callId, callee, room, kind));
            return;
        }

        // Not Outgoing without a call id: this ack belongs to a call cancelled before its ack; its
        // cancel is sent now with the id the server just gave.
        string reason = pendingCancelReason;
        if (reason == null)
        {
            return;
        }
        pendingCancelReason = null;
        // The room recorded at cancel time wins over the room in the ack.
        string cancelRoom = pendingCancelRoomId ?? room;
        pendingCancelRoomId = null;
        signaling.CancelCall(callId, cancelRoom, reason);
        LeaveCurrentRoom(cancelRoom);
    }

    /// <summary>Handles an incoming call invite from its caller — <paramref name="room"/> is the room to join on accepting.</summary>
    public void OnCallInvite(string callId, string caller, string room, string kind)
    {
        PruneRecentlyCancelled();
        // Remove as well as test, so a second invite with the same id after the first was
        // swallowed rings normally.
        if (recentlyCancelled.Remove(callId))
        {
            // The invite and its cancel crossed on the wire.
            Log($"onCallInvite: callId={callId} already cancelled (invite/cancel race), suppressing");
            BusyInviteRejected?.Invoke(callId, caller, kind);
            return;
        }

        // A device holding keys remembers an invite that arrived unencrypted; one turned away as
        // busy leaves the ringing call's mark alone.
        if (state is CallState.Idle && DeviceHasKeys() && signaling.CallInviteEncrypted(callId) == false)
        {
            ClearIncomingCallId = callId;
        }

        // A duplicate returns before the busy branch, so a repeated invite for the ringing call is
        // not answered with "busy".
        if (state is CallState.Incoming { Info: { } current } && current.CallId == callId)
        {
            // A duplicate of the invite already ringing.
            return;
        }

        if (!(state is CallState.Idle))
        {
            Log($"onCallInvite: BUSY branch fired, current state={state}");
            signaling.CancelCall(callId, room, "busy");
            BusyInviteRejected?.Invoke(callId, caller, kind);
            return;
        }

        // Right after connecting, hold the invite briefly so a cancel in flight behind it can land first.
        if (clock.NowMs - lastConnectedAt < InviteReplayWindowMs)
        {
            // The hold re-checks both the cancel set and the state, since a cancel or another call
            // may have arrived during those 300 ms.
            clock.Post(InviteHoldMs, () =>
            {
                if (recentlyCancelled.Remove(callId))
                {
                    Log($"onCallInvite: callId={callId} cancelled during hold, suppressing");
                    BusyInviteRejected?.Invoke(callId, caller, kind);
                    return;
                }

                // Only ring if still idle after the hold.
                if (State is CallState.Idle)
                {
                    Ring(new CallInfo(callId, caller, room, kind));
                }
            });
        }
        else
        {
            Ring(new CallInfo(callId, caller, room, kind));
        }
    }

    // Puts the session into Incoming and arms the give-up timer.
    private void Ring(CallInfo info)
    {
        State = new CallState.Incoming(info);
        clock.Post(RingingGiveUpMs, () =>
        {
            // The call id check keeps this give-up timer from timing out a later call that is
            // ringing when it fires.
            if (state is CallState.Incoming { Info: { } liveInfo } && liveInfo.CallId == info.CallId)
            {
                Log($"incoming {info.CallId} still ringing after {RingingGiveUpMs} ms: given up");
                OnCallTimeout(info.CallId);
            }
        });
    }

    /// <summary>Answers the ringing call: joins its room, starts media and tells the caller.</summary>
    public void Answer()
    {
        if (state is not CallState.Incoming { Info: var info }) return;

        EnsureJoinedRoom(info.Room);

        // A fresh stream id is drawn before StartMedia, which hands it to media.Start.
        localStreamId = (int)NewStreamId();
        StartMedia(info.Kind);
        State = new CallState.Active(info, info.Kind == "video");
        signaling.AnswerCall(info.CallId, info.Room, info.Kind, (uint)localStreamId);
    }

    /// <summary>Declines the ringing call.</summary>
    public void Decline()
    {
        if (state is not CallState.Incoming { Info: var info }) return;
        signaling.CancelCall(info.CallId, info.Room, "declined_by_callee");
        LeaveCurrentRoom(info.Room);
        // StopMedia runs even though media never started for a ringing call; it also resets the
        // mute state and the timers.
        StopMedia();
        State = new CallState.Idle();
    }

    /// <summary>Cancels the outgoing call.</summary>
    public void CancelOutgoing()
    {
        if (state is not CallState.Outgoing { Info: var info }) return;
        CancelInviteAckWatchdog();

        // A pending unencrypted-call question means the invite has no call id; the cancel goes by
        // room alone.
        if (ClearCallReason is not null)
        {
            ClearCallReason = null;
            signaling.CancelCall("", info.Room, "cancelled_by_caller");
            LeaveCurrentRoom(info.Room);
            StopMedia();
            State = new CallState.Idle();
        }
        else if (info.CallId.Length == 0)
        {
            // Cancelled before the server's ack arrived — there's nothing to cancel server-side yet, so record the intent and act on the ack when it lands.
            pendingCancelReason = "cancelled_by_caller";
            pendingCancelRoomId = info.Room;
            // The room stays joined so OnInviteAck can still leave it when the late ack arrives.
            StopMedia();
            State = new CallState.Idle();
        }
        else
        {
            signaling.CancelCall(info.CallId, info.Room, "cancelled_by_caller");
            LeaveCurrentRoom(info.Room);
            StopMedia();
            State = new CallState.Idle();
        }
    }

    /// <summary>Hangs up the call, leaving its room first while the room is still known.</summary>
    public void HangUp()
    {
        // The room is read before StopMedia and the state change, after which it is no longer
        // known.
        string leaving = state switch
        {
            CallState.Connecting { Info: { Room: var room } } => room,
            CallState.Active { Info: { Room: var room } } => room,
            _ => "",
        };
        signaling.HangUp((uint)localStreamId);
        LeaveCurrentRoom(leaving);
        StopMedia();

        State = new CallState.Idle();
    }

    /// <summary>Mutes or unmutes the local microphone.</summary>
    public void SetMuted(bool muted)
    {
        IsMicMuted = muted;
        media.SetMuted(muted);
    }

    /// <summary>Called when the callee answers the outgoing call: starts media and joins the call's media in its room.</summary>
    public void OnCallAnswered(string callId)
    {
        // An empty callId matches the outgoing call; another call's id is ignored.
        if (state is not CallState.Outgoing { Info: var info }
            || (info.CallId != callId && callId.Length > 0))
        {
            return;
        }

        localStreamId = (int)NewStreamId();
        StartMedia(info.Kind);
        signaling.JoinCallMedia(callId, info.Room, (uint)localStreamId);
        State = new CallState.Active(info, info.Kind == "video");
    }

    /// <summary>Called when the call ended on either end. An empty <paramref name="callId"/> matches the live call.</summary>
    public void OnCallEnded(string callId, string reason = "")
    {
        // Only connecting or active calls end here; a ringing or outgoing call is ended through
        // OnCallCancelled or OnCallTimeout.
        if (state is not CallState.Connecting and not CallState.Active || state.Call is not { } info
            || (info.CallId != callId && callId.Length > 0))
        {
            return;
        }

        LeaveCurrentRoom(info.Room);
        StopMedia();
        State = new CallState.Ended(reason);
        ResetToIdleAfterDelay();
    }

    /// <summary>Called when a call timed out without answer.</summary>
    public void OnCallTimeout(string callId, string reason = "")
    {
        // Unlike OnCallEnded this does not leave the call's room, so the room stays in
        // joinedRooms.
        if (state.Call is not { } info || (info.CallId != callId && callId.Length > 0)) return;
        StopMedia();
        State = new CallState.Ended(reason.Length > 0 ? reason : "timeout");
        ResetToIdleAfterDelay();
    }

    /// <summary>Called when the outgoing call would go out without end-to-end encryption, so the user has to confirm it; a request that no longer
    /// matches the outgoing call is cancelled.</summary>
    public void OnCallNeedsConsent(string room, string reason)
    {
        // A consent request for another room, or for a call that already has a server id, is
        // answered with a cancel rather than ignored.
        if (state is not CallState.Outgoing { Info: var info } || info.Room != room || info.CallId.Length > 0)
        {
            signaling.CancelCall("", room, "cancelled_by_caller");
            return;
        }
        Log($"call to {info.Peer} would not be encrypted ({reason}), asking the user");
        // The invite ack watchdog is disarmed while the user decides, so a slow answer does not
        // end the call; ConfirmClearCall re-arms it.
        CancelInviteAckWatchdog();
        ClearCallReason = reason;
        ClearCallAsked?.Invoke(true);
    }

    /// <summary>Goes ahead with the call the user just agreed to place unencrypted.</summary>
    public void ConfirmClearCall()
    {
        if (state is not CallState.Outgoing { Info: var info } || ClearCallReason is null)
        {
            return;
        }
        ClearCallReason = null;

        if (!signaling.ConfirmClearCall(info.Room))
        {
            LeaveCurrentRoom(info.Room);
            State = new CallState.Ended("Couldn't start the call — check your connection and try again");
            ResetToIdleAfterDelay();
            return;
        }

        ClearCallAsked?.Invoke(false);

        // A fresh dial gets the same no-ack handling a first one gets.
        ScheduleInviteAckWatchdog(info.Room);
    }

    /// <summary>Called when escalating the call in <paramref name="room"/> failed; the call ends. An empty room matches the live call.</summary>
    public void OnCallEscalationFailed(string room, string operation, string reason)
    {
        if (state.Call is not { } info || (info.Room != room && room.Length > 0))
        {
            return;
        }
        Log($"onCallEscalationFailed: roomId={room} operation={operation} reason={reason}");
        StopMedia();
        State = new CallState.Ended("connection_failed");
        ResetToIdleAfterDelay();
    }

    // Called when the server reports an error for a call frame; a call that has not yet become active ends with the message.
    public void OnOperationError(int frameType, string message)
    {
        if (!CallFrameTypes.Contains(frameType))
        {
            return;
        }

        // Active calls are left alone; server errors end only calls that are still being set up.
        if (state is not CallState.Outgoing && state is not CallState.Incoming && state is not CallState.Connecting)
        {
            return;
        }

        Log($"onOperationError: frameType=0x{frameType:x} message={message}");
        StopMedia();
        State = new CallState.Ended(message);
        ResetToIdleAfterDelay();
    }

    /// <summary>Called when the other side cancelled a call. A cancel that matches no live call is remembered, so a late invite for it is swallowed,
    /// and tried again a few times in case the state catches up.</summary>
    public void OnCallCancelled(string callId, string reason)
    {
        // An empty call id that matched no live call is neither remembered nor retried.
        if (TryCancelLiveState(callId, reason) || callId.Length == 0)
        {
            return;
        }
        PruneRecentlyCancelled();
        // Stamped now so PruneRecentlyCancelled drops it after 10000 ms if no invite claims it.
        recentlyCancelled[callId] = clock.NowMs;
        ScheduleCancelRetry(callId, reason, 0);
    }

    private void ScheduleCancelRetry(string callId, string reason, int attempt)
    {
        // Six attempts 100 ms apart give the state about 600 ms to catch up with the cancel.
        if (attempt >= CancelRetryMaxAttempts)
        {
            return;
        }
        clock.Post(CancelRetryDelayMs, () =>
        {
            if (!TryCancelLiveState(callId, reason))
            {
                ScheduleCancelRetry(callId, reason, attempt + 1);
            }
        });
    }

    private bool TryCancelLiveState(string callId, string reason)
    {
        if (state.Call is not { } info || (info.CallId != callId && callId.Length > 0))
        {
            return false;
        }
        LeaveCurrentRoom(info.Room);
        StopMedia();
        State = new CallState.Ended(reason);
        ResetToIdleAfterDelay();
        return true;
    }

    private void PruneRecentlyCancelled()
    {
        long now = clock.NowMs;
        // Copied to a list first, since removing entries while enumerating the dictionary would
        // throw.
        foreach (string callId in recentlyCancelled.Where(e => now - e.Value > CancelRaceWindowMs).Select(e => e.Key).ToList())
        {
            recentlyCancelled.Remove(callId);
        }
    }

    private void ResetToIdleAfterDelay()
    {
        clock.Post(EndedShownMs, () =>
        {
            // Only an Ended state is reset; if a new call started during the 2000 ms, the timer
            // leaves it alone.
            if (state is CallState.Ended)
            {
                State = new CallState.Idle();
            }
        });
    }

    /// <summary>Stops media if a call is still under way and forgets the joined rooms. Call once, when the call page closes.</summary>
    public void Cleanup()
    {
        if (!(State is CallState.Ended or CallState.Idle)) StopMedia();
        joinedRooms.Clear();
    }

    private static readonly HashSet<int> CallFrameTypes = new HashSet<int> { 64, 67, 69, 70, 71, 72 };
}
