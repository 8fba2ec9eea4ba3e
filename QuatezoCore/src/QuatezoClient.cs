using System.Runtime.InteropServices;
using System.Text.Json;
using Quatezo.Core.Calls;
using Quatezo.Native;

namespace Quatezo.Core;

/// <summary>
/// A connected Quatezo session over the native library.
///
/// Obtain one with <see cref="Open"/>, subscribe to the events, call <see cref="Connect"/>, and then
/// send. Messages arrive on <see cref="MessageReceived"/>.
///
/// The end-to-end keys go through the supplied <see cref="IKeyStore"/>.
///
/// Dispose releases the native handle. A <see cref="QuatezoClient"/> that is not disposed keeps the
/// native handle, and with it the connection, alive.
/// </summary>
public sealed class QuatezoClient : ICallSignaling, IDisposable, IGroupTransport
{
    // The one native handle.
    private ulong handle;

    private readonly IKeyStore keys;

    // The callbacks are held here for the lifetime of the client. They cross into native code by
    // pointer, and a delegate that has been collected by the garbage collector leaves a dangling
    // pointer in native code.
    private readonly List<Delegate> callbacks = [];

    // Telephony. Each raises an event from native code's receive thread. Media crosses in by byte
    // array, which costs a copy per packet.
    public event Action<string, string, string, string>? CallInvite;
    public event Action<string, string>? CallCancelled;
    public event Action<string, string, string, string>? CallInviteAck;
    public event Action<string, string>? CallAnswered;
    public event Action<string, string>? CallEnded;
    public event Action<string, string>? CallTimeout;
    public event Action<string, string, string>? CallEscalationFailed;
    public event Action<string, string>? CallNeedsConsent;
    public event Action<int, string>? OperationError;
    public event Action<uint, uint, uint, byte[]>? AudioFrame;
    public event Action<uint, uint, uint, bool, byte[]>? VideoFrame;

    private void WireCalls()
    {
        // Each callback converts native strings with Peek, so the text is copied before the
        // callback returns; native code keeps ownership of the pointers. The trailing userdata
        // argument is ignored because the client instance is captured in the closure instead.
        NativeMethods.Quatezo_SetOnCallInvite(handle, Pointer(new QuatezoOnCallInvite((id, caller, room, kind, _) =>
            CallInvite?.Invoke(NativeText.Peek(id), NativeText.Peek(caller), NativeText.Peek(room), NativeText.Peek(kind)))), default);
        NativeMethods.Quatezo_SetOnCallCancelled(handle, Pointer(new QuatezoOnCallCancelled((id, reason, _) =>
            CallCancelled?.Invoke(NativeText.Peek(id), NativeText.Peek(reason)))), default);
        NativeMethods.Quatezo_SetOnCallInviteAck(handle, Pointer(new QuatezoOnCallInviteAck((id, callee, room, kind, _) =>
            CallInviteAck?.Invoke(NativeText.Peek(id), NativeText.Peek(callee), NativeText.Peek(room), NativeText.Peek(kind)))), default);
        NativeMethods.Quatezo_SetOnCallAnswered(handle, Pointer(new QuatezoOnCallAnswered((id, room, _) =>
            CallAnswered?.Invoke(NativeText.Peek(id), NativeText.Peek(room)))), default);
        NativeMethods.Quatezo_SetOnCallEnded(handle, Pointer(new QuatezoOnCallEnded((id, reason, _) =>
            CallEnded?.Invoke(NativeText.Peek(id), NativeText.Peek(reason)))), default);
        NativeMethods.Quatezo_SetOnCallTimeout(handle, Pointer(new QuatezoOnCallTimeout((id, reason, _) =>
            CallTimeout?.Invoke(NativeText.Peek(id), NativeText.Peek(reason)))), default);
        NativeMethods.Quatezo_SetOnCallEscalationFailed(handle, Pointer(new QuatezoOnCallEscalationFailed((room, operation, reason, _) =>
            CallEscalationFailed?.Invoke(NativeText.Peek(room), NativeText.Peek(operation), NativeText.Peek(reason)))), default);
        NativeMethods.Quatezo_SetOnCallNeedsConsent(handle, Pointer(new QuatezoOnCallNeedsConsent((room, reason, _) =>
            CallNeedsConsent?.Invoke(NativeText.Peek(room), NativeText.Peek(reason)))), default);
        // Registered through Keep rather than Pointer, so this setter takes the delegate and the
        // marshaller produces the function pointer. Both paths keep the delegate alive for the
        // life of the client.
        NativeMethods.Quatezo_SetOnOperationError(handle, Keep(new QuatezoOnOperationError((type, message, _) =>
            OperationError?.Invoke(type, NativeText.Peek(message)))), default);
        NativeMethods.Quatezo_SetOnAudioFrame(handle, Pointer(new QuatezoOnAudioFrame((stream, seq, pts, data, length, _) =>
        {
            // The handler is read once into a local so an unsubscribe on another thread cannot
            // null it between the check and the call. A missing handler, a null pointer or a
            // non-positive length drops the frame without allocating.
            var handler = AudioFrame;
            if (handler is null || data == default || length <= 0) return;
            // Copies the native buffer into managed memory because the pointer is only valid
            // during this callback. This is the one copy per packet noted above the events.
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            handler(stream, seq, pts, bytes);
        })), default);
        NativeMethods.Quatezo_SetOnVideoFrame(handle, Pointer(new QuatezoOnVideoFrame((stream, seq, pts, keyframe, data, length, _) =>
        {
            var handler = VideoFrame;
            if (handler is null || data == default || length <= 0) return;
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            // Native code passes the keyframe flag as an integer; any non-zero value counts as a
            // keyframe.
            handler(stream, seq, pts, keyframe != 0, bytes);
        })), default);
    }

    public bool StartCall(string peer, string room, string kind) =>
        NativeMethods.Quatezo_StartCall(handle, peer, room, kind) == 0;
    public bool AnswerCall(string callId, string room, string kind, uint streamId) =>
        NativeMethods.Quatezo_AnswerCall(handle, callId, room, kind, streamId) == 0;
    public bool CancelCall(string callId, string room, string reason) =>
        NativeMethods.Quatezo_CancelCall(handle, callId, room, reason) == 0;
    public bool HangUp(uint streamId) => NativeMethods.Quatezo_HangUp(handle, streamId) == 0;
    public bool JoinCallMedia(string callId, string room, uint streamId) =>
        NativeMethods.Quatezo_JoinCallMedia(handle, callId, room, streamId) == 0;
    public bool JoinRoom(string room) => NativeMethods.Quatezo_JoinRoom(handle, room) == 0;
    public bool LeaveRoom(string room) => NativeMethods.Quatezo_LeaveRoom(handle, room) == 0;
    public string CallSecurity() => NativeText.Take(NativeMethods.Quatezo_CallSecurity(handle)) ?? "";
    /// <summary>
    /// This native call signals success with 1, unlike most calls here, which use 0.
    /// </summary>
    public bool ConfirmClearCall(string room) => NativeMethods.Quatezo_ConfirmClearCall(handle, room) == 1;
    public bool? CallInviteEncrypted(string callId)
    {
        // Maps the native tri-state to a nullable: 0 is false, 1 is true, and any other value,
        // such as an unknown call id or a decision not made yet, becomes null.
        var decision = NativeMethods.Quatezo_CallInviteEncrypted(handle, callId);
        return decision == 0 ? false : decision == 1 ? true : null;
    }
    public bool SendAudioFrame(uint streamId, uint pts, byte[] packet)
    {
        // The array is pinned so the collector cannot move it while native code reads from the raw
        // address. It is unpinned in finally, even if the native call throws, so a failed send
        // never leaves the buffer pinned.
        var pin = GCHandle.Alloc(packet, GCHandleType.Pinned);
        try { return NativeMethods.Quatezo_SendAudioFrame(handle, streamId, pts, pin.AddrOfPinnedObject(), packet.Length) == 0; }
        finally { pin.Free(); }
    }
    public int SendVideoFrame(uint streamId, uint pts, bool keyframe, byte[] unit)
    {
        var pin = GCHandle.Alloc(unit, GCHandleType.Pinned);
        // Returns the raw native status rather than a bool, so the caller can tell different
        // results apart; 0 is the success value used by the audio path.
        try { return NativeMethods.Quatezo_SendVideoFrame(handle, streamId, pts, keyframe ? 1 : 0, pin.AddrOfPinnedObject(), unit.Length); }
        finally { pin.Free(); }
    }
    /// <summary>Sets the bounds the bitrate controller may move within; all values bits per
    /// second.</summary>
    public void SetVideoBitrateRange(int floorBps, int startBps, int ceilingBps) =>
        NativeMethods.Quatezo_SetVideoBitrateRange(handle, floorBps, startBps, ceilingBps);

    /// <summary>The top quality-ladder rung for a frame size.</summary>
    public static int VideoQualityCeiling(int width, int height) =>
        NativeMethods.Quatezo_VideoQualityCeiling(width, height);

    /// <summary>The bottom rung.</summary>
    public static int VideoQualityFloor() => NativeMethods.Quatezo_VideoQualityFloor();

    /// <summary>The stream size at a rung.</summary>
    public static long VideoQualityStepSize(int step) => NativeMethods.Quatezo_VideoQualityStepSize(step);
    /// <summary>Sets the audio encoder's opening rate.</summary>
    public void SetAudioBitrateRange(int startBps) => NativeMethods.Quatezo_SetAudioBitrateRange(handle, startBps);

    /// <summary>Where this session's call media is currently sent.</summary>
    public CallMediaTarget MediaTarget() => CallMediaTarget.Unpack(NativeMethods.Quatezo_VideoTarget(handle));

    // ── Connection ───────────────────────────────────────────────────────────

    /// <summary>The transport connected. Fires when it comes up.</summary>
    public event Action? Connected;

    /// <summary>The connection ended. The string is the close code and reason.</summary>
    public event Action<string>? Disconnected;

    /// <summary>
    /// The transport's TLS handshake was refused because the client's stored ECH config was
    /// stale. Informational.
    /// </summary>
    public event Action? EchBlocked;

    /// <summary>Whether this session's ECH config ever refused a handshake.</summary>
    public bool EchWasBlocked { get; private set; }

    /// <summary>
    /// The server's current terms. <paramref name="accept"/> agrees to those terms in the same
    /// request.
    /// </summary>
    public string? Terms(string accept = "") => NativeText.Take(NativeMethods.Quatezo_Terms(handle, accept));

    /// <summary>The exported ECH config, or empty.</summary>
    public string EchConfig => NativeText.Take(NativeMethods.Quatezo_ExportECHConfig(handle)) ?? "";


    /// <summary>An incoming message.</summary>
    public event Action<IncomingMessage>? MessageReceived;

    /// <summary>A diagnostic log line from the native core.</summary>
    public event Action<string, string>? Log;

    /// <summary>The end-to-end key state changed.</summary>
    public event Action<string>? KeysStateChanged;

    /// <summary>An opaque message event.</summary>
    public event Action<string>? MessageEvent;
    /// <summary>The server accepted an outbound message — not yet delivered anywhere.</summary>
    public event Action<string>? MessageSent;
    /// <summary>A send that could not be completed, with its id and code.</summary>
    public event Action<string, string>? SendFailed;
    /// <summary>Our own deletion reached the server.</summary>
    public event Action<string>? MessageDeleted;
    /// <summary>A conversation's history was cleared.</summary>
    public event Action<string>? ChatCleared;
    /// <summary>
    /// A sealed item arrived whose key this device does not yet hold.
    /// </summary>
    public event Action<string, string, string, string, long, byte[]>? Pending;
    /// <summary>A peer's keys changed.</summary>
    public event Action<string, string>? PeerKeys;
    /// <summary>A local key backup could not be written, with its code and retry delay.</summary>
    public event Action<string, long>? Backup;
    /// <summary>Decrypted history definitively cannot be recovered. Payload is a terminal reason code.</summary>
    public event Action<string>? Lost;

    /// <summary>Canonical contact state changed and should be applied and the cursor advanced.</summary>
    public event Action<string>? ContactsChanges;

    /// <summary>File offer received. Download later; do not render its payload as text.</summary>
    public event Action<string, string, long, string, string>? FileAvailable;
    /// <summary>File bytes are already local.</summary>
    public event Action<string, string, string>? FileReceived;
    /// <summary>File transfer progress in bytes.</summary>
    public event Action<string, string, long, long>? Progress;
    /// <summary>A file transfer was cancelled by the peer or by us.</summary>
    public event Action<string, string>? FileCancelled;

    /// <summary>The native SDK has completed a sealed media send.</summary>
    public event Action<string>? SealedMediaSent;

    /// <summary>A user-search response.</summary>
    public event Action<string>? UserSearchResult;
    /// <summary>A profile-read response.</summary>
    public event Action<string>? ProfileResult;
    /// <summary>An avatar-read response: the metadata and the picture bytes.</summary>
    public event Action<string, byte[]>? AvatarResult;
    /// <summary>Peer presence. state: true=online, false=offline.</summary>
    public event Action<string, bool, long>? Presence;
    /// <summary>Peer typing. state: 1=typing, 2=recording, 3=uploading, 4=cancelled.</summary>
    public event Action<string, string, int>? Typing;

    /// <summary>Password change completed.</summary>
    public event Action<string>? PasswordChanged;
    /// <summary>Email change result, with status and error text.</summary>
    public event Action<string, string>? EmailChanged;
    /// <summary>Account deletion completed. Payload is status text.</summary>
    public event Action<string>? AccountDeleted;
    /// <summary>A profile-media response: the metadata and the image bytes.</summary>
    public event Action<string, byte[]>? ProfileMediaResult;
    /// <summary>Opaque Quatezo group event.</summary>
    public event Action<string>? GroupNotice;

    private QuatezoClient(ulong handle, IKeyStore keys)
    {
        this.handle = handle;
        this.keys = keys;
    }

    /// <summary>
    /// Creates the native client and enables end-to-end keys: the client first, then the key
    /// callbacks.
    ///
    /// <para><paramref name="device"/> is this device's identity.</para>
    ///
    /// <para><paramref name="downloadFolder"/> is where received files are written, and must be
    /// writable.</para>
    /// </summary>
    public static QuatezoClient Open(Server server, DeviceInfo device, string user,
                                    SignIn session, IKeyStore keys, string downloadFolder,
                                    string echConfig, bool debug = false)
    {
        // The keys here are the native configuration's field names; renaming one changes what the
        // native library receives. The access token and device secret travel in this string, so it
        // should not be logged.
        var configJson = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["addr"] = server.Address,
            ["token"] = session.AccessToken,
            ["mode"] = server.Mode,
            ["insecure"] = server.Insecure,
            ["download_dir"] = downloadFolder,
            ["debug"] = debug,
            // This client understands group events.
            ["groups"] = true,
            ["device_secret"] = device.Secret,
            // The ECH config list, or "" to bootstrap.
            ["ech_config"] = echConfig,
        });

        var newHandle = NativeMethods.Quatezo_NewClient(configJson);
        // A zero handle means native creation failed; the last-error text is read here because it
        // belongs to creation, not to any handle.
        if (newHandle == default)
        {
            var creationError = NativeText.Take(NativeMethods.Quatezo_NewClientLastError()) ?? "";
            // Falls back to a fixed message when the SDK gives an empty or null error, so the
            // exception text is never blank.
            throw new InvalidOperationException(
                creationError.Length > 0 ? creationError : "the SDK refused the configuration");
        }
        // The client is built and wired before end-to-end keys are enabled, so every event handler
        // is registered before the native core can start producing events for it.
        var client = new QuatezoClient(newHandle, keys);
        client.Wire();

        // LoadKey and SaveKey go through Pointer too, so the key-store callbacks live exactly as
        // long as the client. They must be registered after Wire, as the summary above says: the
        // client first, then the key callbacks.
        NativeMethods.Quatezo_EnableE2EE(newHandle, user, session.SessionId,
            client.Pointer(new QuatezoE2EELoad(client.LoadKey)),
            client.Pointer(new QuatezoE2EESave(client.SaveKey)),
            default);
        return client;
    }

    // Keep a callback alive for the lifetime of the client and return its native function pointer.
    private IntPtr Pointer<T>(T callback) where T : Delegate
    {
        // Adding the delegate to the list is what keeps it from being collected; the pointer
        // returned below carries no reference to it. Dropping this line leaves native code calling
        // a dangling pointer once the collector runs.
        callbacks.Add(callback);
        return Marshal.GetFunctionPointerForDelegate(callback);
    }

    private void Wire()
    {
        WireCalls();
        NativeMethods.Quatezo_SetOnConnect(handle,
            Pointer(new QuatezoOnConnect(_ => Connected?.Invoke())), default);

        NativeMethods.Quatezo_SetOnDisconnect(handle,
            Pointer(new QuatezoOnDisconnect((reason, _) => Disconnected?.Invoke(NativeText.Peek(reason)))), default);
        NativeMethods.Quatezo_SetOnECHBlocked(handle, Pointer(new QuatezoOnECHBlocked(_ =>
        {
            // The flag is set before the event is raised, so a handler that reads EchWasBlocked
            // already sees true. Once set, it never returns to false for this session.
            EchWasBlocked = true;
            EchBlocked?.Invoke();
        })), default);

        // Parsed here so no consumer does JSON wrangling.
        NativeMethods.Quatezo_SetOnMessageJSON(handle,
            Pointer(new QuatezoOnMessageJSON((json, _) =>
            {
                // Malformed JSON yields null and the message is dropped silently instead of
                // throwing onto the native receive thread.
                var message = ParseMessage(NativeText.Peek(json));
                if (message is not null) MessageReceived?.Invoke(message);
            })), default);

        NativeMethods.Quatezo_SetOnLog(handle,
            Pointer(new QuatezoOnLog((level, message, _) =>
                Log?.Invoke(NativeText.Peek(level), NativeText.Peek(message)))), default);

        NativeMethods.Quatezo_SetOnE2EEState(handle,
            Pointer(new QuatezoOnE2EEState((state, _) => KeysStateChanged?.Invoke(NativeText.Peek(state)))), default);
        NativeMethods.Quatezo_SetOnE2EEVerify(handle,
            Pointer(new QuatezoOnE2EEVerify((json, _) => VerifyEvent?.Invoke(NativeText.Peek(json)))), default);
        NativeMethods.Quatezo_SetOnE2EESendFailed(handle, Pointer(new QuatezoOnE2EESendFailed((id, code, _) => SendFailed?.Invoke(NativeText.Peek(id), NativeText.Peek(code)))), default);
        NativeMethods.Quatezo_SetOnProfileResult(handle, Pointer(new QuatezoOnProfileResult((json, _) => ProfileResult?.Invoke(NativeText.Peek(json)))), default);
        NativeMethods.Quatezo_SetOnAvatarResult(handle, Pointer(new QuatezoOnAvatarResult((json, image, length, _) =>
        {
            // Math.Max keeps a negative native length from throwing in the array constructor. A
            // null or empty image yields an empty array, so subscribers always get a non-null
            // array.
            var bytes = new byte[Math.Max(0, length)];
            if (image != default && length > 0) Marshal.Copy(image, bytes, 0, length);
            AvatarResult?.Invoke(NativeText.Peek(json), bytes);
        })), default);
        NativeMethods.Quatezo_SetOnGroup(handle, Pointer(new QuatezoOnGroup((json, _) => GroupNotice?.Invoke(NativeText.Peek(json)))), default);
        // Profile media reuses the avatar callback shape, which has the same signature: metadata
        // JSON plus a byte buffer and its length.
        NativeMethods.Quatezo_SetOnProfileMediaResult(handle, Pointer(new QuatezoOnAvatarResult((json, data, length, _) =>
        {
            var bytes = new byte[Math.Max(0, length)];
            if (data != default && length > 0) Marshal.Copy(data, bytes, 0, length);
            ProfileMediaResult?.Invoke(NativeText.Peek(json), bytes);
        })), default);

        // The payload is copied out before the event fires, so subscribers may hold on to the
        // bytes after native code frees its buffer.
        NativeMethods.Quatezo_SetOnE2EEPending(handle, Pointer(new QuatezoOnE2EEPending((sender, target, id, kind, ts, payload, length, _) =>
        {
            var bytes = new byte[Math.Max(0, length)];
            if (payload != default && length > 0) Marshal.Copy(payload, bytes, 0, length);
            Pending?.Invoke(NativeText.Peek(sender), NativeText.Peek(target), NativeText.Peek(id), NativeText.Peek(kind), ts, bytes);
        })), default);
        // Reuses the single-string E2EE state delegate shape for the lost-history signal.
        NativeMethods.Quatezo_SetOnE2EELost(handle, Pointer(new QuatezoOnE2EEState((id, _) => Lost?.Invoke(NativeText.Peek(id)))), default);
        // Reuses the E2EE error delegate shape, whose arguments are a code and a retry delay.
        NativeMethods.Quatezo_SetOnE2EEBackup(handle, Pointer(new QuatezoOnE2EEError((code, retry, _) => Backup?.Invoke(NativeText.Peek(code), retry))), default);

        NativeMethods.Quatezo_SetOnContactsChanges(handle,
            Pointer(new QuatezoOnContactsChanges((json, _) => ContactsChanges?.Invoke(NativeText.Peek(json)))), default);
        NativeMethods.Quatezo_SetOnFileAvailable(handle, Pointer(new QuatezoOnFileAvail((id, name, size, sender, to, _) =>
            FileAvailable?.Invoke(NativeText.Peek(id), NativeText.Peek(name), size, NativeText.Peek(sender), NativeText.Peek(to)))), default);
        NativeMethods.Quatezo_SetOnFileReceived(handle, Pointer(new QuatezoOnFileRecv((id, name, path, _) => FileReceived?.Invoke(NativeText.Peek(id), NativeText.Peek(name), NativeText.Peek(path)))), default);
        NativeMethods.Quatezo_SetOnProgress(handle, Pointer(new QuatezoOnProgress((id, dir, done, total, _) => Progress?.Invoke(NativeText.Peek(id), NativeText.Peek(dir), done, total))), default);
        NativeMethods.Quatezo_SetOnFileCancel(handle, Pointer(new QuatezoOnFileCancel((id, reason, _) => FileCancelled?.Invoke(NativeText.Peek(id), NativeText.Peek(reason)))), default);
        NativeMethods.Quatezo_SetOnSealedMediaSent(handle, Pointer(new QuatezoOnSealedMediaSent((json, _) => SealedMediaSent?.Invoke(NativeText.Peek(json)))), default);
        NativeMethods.Quatezo_SetOnPeerKeys(handle, Pointer(new QuatezoOnPeerKeys((user, change, _) => PeerKeys?.Invoke(NativeText.Peek(user), NativeText.Peek(change)))), default);

        NativeMethods.Quatezo_SetOnUserSearchResult(handle, Keep(new QuatezoOnUserSearchResult((json, _) => UserSearchResult?.Invoke(NativeText.Peek(json)))), default);
        NativeMethods.Quatezo_SetOnMessageEvent(handle, Keep(new QuatezoOnMessageEvent((json, _) => MessageEvent?.Invoke(NativeText.Peek(json)))), default);
        NativeMethods.Quatezo_SetOnMessageSent(handle, Keep(new QuatezoOnMessageSent((id, _) => MessageSent?.Invoke(NativeText.Peek(id)))), default);
        NativeMethods.Quatezo_SetOnMessageDeleted(handle, Keep(new QuatezoOnMessageDeleted((json, _) => MessageDeleted?.Invoke(NativeText.Peek(json)))), default);
        NativeMethods.Quatezo_SetOnChatCleared(handle, Keep(new QuatezoOnChatCleared((json, _) => ChatCleared?.Invoke(NativeText.Peek(json)))), default);
        NativeMethods.Quatezo_SetOnPresence(handle, Keep(new QuatezoOnPresence((user, online, lastSeen, _) => Presence?.Invoke(NativeText.Peek(user), online != 0, lastSeen))), default);
        NativeMethods.Quatezo_SetOnTyping(handle, Keep(new QuatezoOnTyping((room, user, state, _) => Typing?.Invoke(NativeText.Peek(room), NativeText.Peek(user), state))), default);
        NativeMethods.Quatezo_SetOnPasswordChanged(handle, Pointer(new QuatezoOnPasswordChanged((json, _) => PasswordChanged?.Invoke(NativeText.Peek(json)))), default);
        NativeMethods.Quatezo_SetOnEmailChanged(handle, Pointer(new QuatezoOnEmailChanged((status, error, _) => EmailChanged?.Invoke(NativeText.Peek(status), NativeText.Peek(error)))), default);
        NativeMethods.Quatezo_SetOnAccountDeleted(handle, Pointer(new QuatezoOnAccountDeleted((status, _) => AccountDeleted?.Invoke(NativeText.Peek(status)))), default);
    }

    /// <summary>
    /// Parses an incoming message. Returns null rather than throwing on malformed JSON.
    /// </summary>
    internal static IncomingMessage? ParseMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing or non-string fields read as "" so the record never holds null strings. For
            // example, {"body":5} gives Body "".
            string Str(string name) => root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString() ?? "" : "";
            // A missing or non-integer ts becomes 0. For example, "ts":"12" is a string and also
            // yields 0.
            var ts = root.TryGetProperty("ts", out var tsEl) && tsEl.ValueKind == JsonValueKind.Number && tsEl.TryGetInt64(out var tsVal) ? tsVal : 0L;
            // Only a non-empty array is kept as raw JSON; an empty array, a missing field or a
            // non-array all become null, so consumers can test for null alone.
            var entities = root.TryGetProperty("entities", out var entEl) && entEl.ValueKind == JsonValueKind.Array && entEl.GetArrayLength() > 0
                ? entEl.GetRawText() : null;
            // An empty or missing security string becomes null rather than "", unlike the other
            // fields.
            return new IncomingMessage(
                Sender: Str("sender"), Target: Str("target"), MessageId: Str("message_id"),
                Body: Str("body"), TimestampMs: ts, EntitiesJson: entities,
                Security: Str("security") is { Length: > 0 } s ? s : null);
        }
        // A root that is no object fails TryGetProperty with InvalidOperationException.
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    // Keep a callback alive for the lifetime of the client.
    private T Keep<T>(T callback) where T : Delegate
    {
        // Same rule as Pointer, for the setters that take the delegate itself rather than a raw
        // function pointer: the marshaller converts it per call but does not keep it alive
        // afterwards.
        callbacks.Add(callback);
        return callback;
    }

    // ── End-to-end key storage ───────────────────────────────────────────────

    /// <summary>
    /// Loads a key from the key store. Returns 0 on any failure.
    /// </summary>
    private nint LoadKey(nint name, nint userdata)
    {
        try
        {
            // Any exception from the key store becomes 0, the null pointer, because an exception
            // must not unwind into native code. A key that fails to load and a key that is absent
            // look the same to native code.
            return BridgeMemory.Give(keys.Load(NativeText.Peek(name)));
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private int SaveKey(nint name, nint data, nint userdata)
    {
        try
        {
            // Returns 1 for a successful save and 0 for failure or exception; native code sees
            // only this integer.
            return keys.Save(NativeText.Peek(name), NativeText.Peek(data)) ? 1 : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    // Received-seq dedup state crosses restarts here.

    private Store.SyncMarks? closedMarks;

    /// <summary>
    /// Restores dedup and resync state before <see cref="Connect"/>. Call once, right after
    /// <see cref="Open"/>.
    /// </summary>
    public void Seed(Store.SyncMarks marks)
    {
        // These seeds must land before Connect, or messages, commands and file notices already
        // seen before a restart could be delivered again.
        NativeMethods.Quatezo_SeedReceivedSeqs(handle, marks.Seqs);
        NativeMethods.Quatezo_SeedReceivedCmdSeq(handle, marks.CmdSeq);
        NativeMethods.Quatezo_SeedReceivedFileSeq(handle, marks.FileSeq);
        NativeMethods.Quatezo_SeedSeenFileNotifs(handle, marks.SeenFiles);
        NativeMethods.Quatezo_SeedResyncCursors(handle, marks.Cursors);

    }

    /// <summary>
    /// Snapshots dedup and resync state for persistence; once disposed, the state it had when it
    /// closed.
    /// </summary>
    public Store.SyncMarks Marks() => closedMarks ?? new(
        Seqs: NativeText.Take(NativeMethods.Quatezo_ExportReceivedSeqs(handle)) ?? "{}",
        CmdSeq: NativeMethods.Quatezo_ExportReceivedCmdSeq(handle),
        FileSeq: NativeMethods.Quatezo_ExportReceivedFileSeq(handle),
        SeenFiles: NativeText.Take(NativeMethods.Quatezo_ExportSeenFileNotifs(handle)) ?? "{}",
        Cursors: NativeText.Take(NativeMethods.Quatezo_ExportResyncCursors(handle)) ?? "{}");

    /// <summary>
    /// Connects. Returns null on success, or a short description of why the connection could not be
    /// made.
    /// </summary>
    public string? Connect()
    {
        // Zero means connected; any other result reads the native last-connect error, and an empty
        // detail becomes "unknown error" so a failure never returns null.
        if (NativeMethods.Quatezo_Connect(handle) == 0) return null;
        var detail = NativeText.Take(NativeMethods.Quatezo_GetLastConnectError(handle));
        return string.IsNullOrEmpty(detail) ? "unknown error" : detail;
    }

    // ── Messaging ────────────────────────────────────────────────────────────
    // Returns null when the SDK returns nothing.

    /// <summary>
    /// Sends text; the SDK generates a message ID when <paramref name="messageId"/> is empty.
    /// </summary>
    public string? SendText(string target, string text, string messageId = "")
    {
        // An empty messageId asks the SDK to generate one; the return value is the id the SDK
        // used, or null when it returns nothing.
        return NativeText.Take(NativeMethods.Quatezo_SendTextMessage(handle, target, text, messageId));
    }

    /// <summary>
    /// Sends a personal message with a caller-chosen wire id and entities.
    /// </summary>
    public string? SendFormatted(string target, string messageId, string text, string entitiesJson)
    {
        return NativeText.Take(NativeMethods.Quatezo_SendFormattedMessage(handle, target, messageId, text, entitiesJson));
    }

    /// <summary>
    /// Sends a formatted correction of a personal message. Null or empty entities mean no
    /// formatting.
    /// </summary>
    public string? SendFormattedEdit(string target, string messageId, string text, string entitiesJson)
        => NativeText.Take(NativeMethods.Quatezo_SendFormattedEdit(handle, target, messageId, text, entitiesJson ?? ""));

    /// <summary>Sends a correction of a channel post, optionally replacing its media descriptors.</summary>
    public string? SendPostEdit(string room, string messageId, string text,
                                string? entitiesJson, string? mediaJson)
        => NativeText.Take(NativeMethods.Quatezo_SendPostEdit(
            handle, room, messageId, text, entitiesJson ?? "", mediaJson));

    /// <summary>
    /// Sends a correction of a personal message. Returns the message id on success, or null on
    /// failure.
    /// </summary>
    public string? SendEdit(string target, string messageId, string text)
        => NativeText.Take(NativeMethods.Quatezo_SendMessageEdit(handle, target, messageId, text));

    /// <summary>Sends a reaction change on a message.</summary>
    public string? SendReaction(string target, string messageId, string emoji, bool remove, bool peerMessage)
        => NativeText.Take(NativeMethods.Quatezo_SendReaction(handle, target, messageId, emoji, remove ? 1 : 0, peerMessage ? 1 : 0));

    /// <summary>Sends a delivered or read receipt.</summary>
    public string? SendReceipt(string target, string messageId, string status)
        => NativeText.Take(NativeMethods.Quatezo_SendReceipt(handle, target, messageId, status));

    /// <summary>Queues deletion of one or both participants' copies. Scope is "self" or "both".</summary>
    public bool DeleteMessage(string peer, string messageId, string scope)
        => NativeMethods.Quatezo_DeleteMessage(handle, peer, messageId, scope) == 0;

    // Sessions & remote sign-out ──────────────────────────────────────────────

    /// <summary>
    /// Authenticated session inventory JSON. Returns null on failure.
    /// </summary>
    public string? Sessions() => NativeText.Take(NativeMethods.Quatezo_Sessions(handle));

    /// <summary>
    /// Remote sign-out. Returns the result, or null on transport error.
    /// </summary>
    public string? RemoteLogout(string requestJson) => NativeText.Take(NativeMethods.Quatezo_RemoteLogout(handle, requestJson));

    /// <summary>Session ids this device can name, so a sweeping sign-out keeps this one.</summary>
    public int KeepSessions(string sessionsJson) =>
        NativeMethods.Quatezo_E2EEKeepSessions(handle, sessionsJson);

    /// <summary>
    /// Accepts a linking code another device presented. True on success.
    /// </summary>
    public bool AcceptLink(string code) =>
        NativeMethods.Quatezo_E2EEAcceptLink(handle, code) == 1;

    /// <summary>
    /// The backup posture, or "none".
    /// </summary>
    public string BackupState => NativeText.Take(NativeMethods.Quatezo_E2EEBackupState(handle)) ?? "none";

    /// <summary>
    /// Sets or clears the backup opt-in.
    /// </summary>
    public bool SetBackupOn(bool on) =>
        NativeMethods.Quatezo_E2EESetBackupOn(handle, on ? 1 : 0) == 1;

    /// <summary>
    /// Creates a new identity-key generation wrapped to the given password.
    /// </summary>
    public bool ResetKeys(string password) =>
        NativeMethods.Quatezo_E2EEResetKeys(handle, password) == 1;

    /// <summary>Destroys only the local key state before logging this device out.</summary>
    public void LeaveKeys() => NativeMethods.Quatezo_E2EELeave(handle);

    /// <summary>
    /// Signs this device out of the given session.
    /// </summary>
    public void Logout(string sessionId)
    {
        NativeMethods.Quatezo_IdentityLogout(handle, sessionId);
    }

    public bool ChangePassword(string phrase) =>
        NativeMethods.Quatezo_ChangePassword(handle, phrase) == 0;

    /// <summary>The address the last accepted <see cref="ChangeEmail"/> asked for, or null.</summary>
    public string? CurrentEmail { get; private set; }

    public bool ChangeEmail(string email, string phrase) =>
        NativeMethods.Quatezo_ChangeEmail(handle, email, phrase) == 0 && (CurrentEmail = email) is not null;

    public bool DeleteAccount() =>
        NativeMethods.Quatezo_DeleteAccount(handle, 1) == 0;

    /// <summary>
    /// Applies a phrase to this device.
    /// </summary>

    public bool UsePhrase(string phrase) =>
        NativeMethods.Quatezo_E2EEUseCodeword(handle, phrase) == 1;

    /// <summary>
    /// Restores the account backup under the phrase.
    /// </summary>

    public bool RestoreBackup(string phrase) =>
        NativeMethods.Quatezo_E2EERestoreBackup(handle, phrase) == 1;

    /// <summary>
    /// Feeds a held item back to the native decrypt path. Returns whether it decrypted.
    /// </summary>
    public unsafe bool SubmitHeld(byte[] payload)
    {
        // An empty array is rejected before pinning, because `fixed` on an empty array yields a
        // null pointer.
        if (payload.Length == 0) return false;
        fixed (byte* p = payload)
            return NativeMethods.Quatezo_E2EESubmitHeld(handle, (nint)p, payload.Length) == 1;
    }

    /// <summary>
    /// A peer's end-to-end state, or "unknown".
    /// </summary>
    public string PeerState(string user) =>
        NativeText.Take(NativeMethods.Quatezo_E2EEPeerState(handle, user)) ?? "unknown";

    /// <summary>
    /// Applies a contact batch.
    /// </summary>
    public string? UpsertContacts(string recordsJson) =>
        NativeText.Take(NativeMethods.Quatezo_UpsertContacts(handle, recordsJson));

    /// <summary>
    /// A contact-delete batch. <paramref name="idsJson"/> is a JSON array of account ids.
    /// </summary>
    public string? DeleteContacts(string idsJson, long updatedAt) =>
        NativeText.Take(NativeMethods.Quatezo_DeleteContacts(handle, idsJson, updatedAt));

    /// <summary>
    /// Canonical contact sync. Empty cursor JSON starts a fresh sync.
    /// </summary>
    public string? SyncContacts(string cursorJson) =>
        NativeText.Take(NativeMethods.Quatezo_SyncContacts(handle, cursorJson ?? ""));

    /// <summary>
    /// Blocks or unblocks a counterpart account. Returns the server view, or null on failure.
    /// </summary>
    public string? BlockUser(string quatezoId, bool blocked) =>
        NativeText.Take(NativeMethods.Quatezo_BlockUser(handle, quatezoId, blocked ? 1 : 0));

    /// <summary>
    /// Sets the presence privacy flag and returns the enforced inventory.
    /// </summary>
    public string? PresencePrivacy(bool set, bool hide) =>
        NativeText.Take(NativeMethods.Quatezo_PresencePrivacy(handle, set ? 1 : 0, hide ? 1 : 0));

    /// <summary>Whether the server supports the block list.</summary>
    public bool SupportsBlockList => NativeMethods.Quatezo_ServerSupportsBlockList(handle) == 1;

    // ── Key verification ─────────────────────────────────────────────────────

    /// <summary>Native key-verification events.</summary>
    public event Action<string>? VerifyEvent;

    /// <summary>
    /// The safety code for a peer, or null until the shared material exists.
    /// </summary>
    public string? SafetyCode(string peer) =>
        NativeText.Take(NativeMethods.Quatezo_SafetyCode(handle, peer));

    /// <summary>
    /// The comparison board both devices show for a conversation, or null until the shared
    /// material exists.
    /// </summary>
    public string? SafetyBoard(string peer) =>
        NativeText.Take(NativeMethods.Quatezo_SafetyBoard(handle, peer));

    /// <summary>
    /// Starts key confirmation with the peer; <c>null</c> means the request could not be
    /// handed over.
    /// </summary>
    public string? VerifyStart(string peer) => NativeText.Take(NativeMethods.Quatezo_E2EEVerifyStart(handle, peer));

    public bool VerifyAccept(string peer, string id) =>
        NativeMethods.Quatezo_E2EEVerifyAccept(handle, peer, id) == 1;

    public bool VerifyConfirm(string peer, string id, bool match) =>
        NativeMethods.Quatezo_E2EEVerifyConfirm(handle, peer, id, match ? 1 : 0) == 1;

    /// <summary>
    /// True once this user has confirmed the peer.
    /// </summary>
    public bool PeerVerified(string peer) =>
        NativeMethods.Quatezo_E2EEPeerVerified(handle, peer) == 1;

    public void SendFile(string target, string path, string fileId)
        => NativeMethods.Quatezo_SendFileWithIDAsync(handle, target, path, fileId);

    /// <summary>
    /// Sends a diagnostic log and reports whether its upload completed. Returns false on
    /// cancellation or after two minutes without completion.
    /// </summary>
    public Task<bool> SendDiagnosticLog(string path)
    {
        // Completion is matched on the file name alone, because the native side reports ids whose
        // part before '|' is compared to it. Two logs with the same file name sent at once could
        // complete each other.
        var name = Path.GetFileName(path);
        // Continuations run asynchronously so the native callback thread that completes the task
        // does not also run the caller's continuation.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnProgress(string id, string direction, long sent, long total)
        {
            // Only an upload whose sent count has reached a positive total counts as done.
            // Progress of 0/0 never completes the task.
            if (direction == "upload" && FileNamePart(id) == name && total > 0 && sent >= total)
                done.TrySetResult(true);
        }
        void OnCancel(string id, string reason)
        {
            if (FileNamePart(id) == name) done.TrySetResult(false);
        }

        // The handlers are subscribed before the native send starts, so an early completion or
        // cancel is not missed.
        Progress += OnProgress;
        FileCancelled += OnCancel;
        NativeMethods.Quatezo_SendDiagnosticLogAsync(handle, path);
        // After two minutes WaitAsync faults with a timeout; the continuation reports false in
        // that case. It also unsubscribes both handlers on every outcome, so they do not
        // accumulate across sends.
        return done.Task
            .WaitAsync(TimeSpan.FromMinutes(2))
            .ContinueWith(t =>
            {
                Progress -= OnProgress;
                FileCancelled -= OnCancel;
                return t.IsCompletedSuccessfully && t.Result;
            });
    }
    public int SendMedia(string target, string path, string metaJson) =>
        NativeMethods.Quatezo_SendMedia(handle, target, path, metaJson);
    /// <summary>
    /// Forwards a decrypted media source to a peer. Returns the batch string, or null when no
    /// batch exists.
    /// </summary>
    public string? ForwardMedia(string peer, string forwardJson) =>
        NativeText.Take(NativeMethods.Quatezo_ForwardMedia(handle, peer, forwardJson));
    public bool DownloadFile(string fileId) => NativeMethods.Quatezo_DownloadFile(handle, fileId) == 0;
    public bool DownloadMedia(string fileId, string mediaType)
        => NativeMethods.Quatezo_DownloadMedia(handle, fileId, mediaType) == 0;
    public bool DownloadChannelMedia(string room, string fileId)
        => NativeMethods.Quatezo_DownloadChannelMedia(handle, room, fileId) == 0;
    public bool DownloadSealedMedia(string mediaJson)
        => NativeMethods.Quatezo_DownloadSealedMedia(handle, mediaJson) == 0;
    public void CancelDownload(string fileId) => NativeMethods.Quatezo_CancelDownload(handle, fileId);
    public void CancelUpload(string fileId) => NativeMethods.Quatezo_CancelUpload(handle, fileId);
    public bool DeleteMediaMessage(string peer, string messageId, string scope, string mediaType)
        => NativeMethods.Quatezo_DeleteMediaMessage(handle, peer, messageId, scope, mediaType) == 0;

    /// <summary>Fires UserSearchResult asynchronously; returns immediately.</summary>
    public void SearchUsers(string prefix) => NativeMethods.Quatezo_SearchUsers(handle, prefix);

    /// <summary>
    /// Clears a conversation. scope = "self"|"both". False on failure.
    /// </summary>
    public bool ClearChat(string peer, string scope) => NativeMethods.Quatezo_ClearChat(handle, peer, scope) == 0;

    /// <summary>
    /// Fetches a profile view; the result fires ProfileResult.
    /// </summary>
    public string? GetProfile(string username, ulong cachedRev) =>
        NativeText.Take(NativeMethods.Quatezo_GetProfile(handle, username, cachedRev));

    /// <summary>
    /// Profile views for many peers in one request, keyed by each anchor's revision.
    /// </summary>
    public string? GetProfiles(string revsJson) => NativeText.Take(NativeMethods.Quatezo_GetProfiles(handle, revsJson));

    /// <summary>
    /// Stores the own profile.
    /// </summary>
    public string? SetProfile(string profileJson) => NativeText.Take(NativeMethods.Quatezo_SetProfile(handle, profileJson));

    /// <summary>
    /// Uploads an avatar picture. A null color leaves the account's existing color untouched.
    /// </summary>
    public unsafe string? PutAvatar(byte[] picture, string? color)
    {
        // `fixed` pins the picture only for the native call. Native code must not keep the pointer
        // after it returns.
        fixed (byte* p = picture)
        {
            // A null color chooses the call without a color argument, which leaves the existing
            // color as it is.
            return NativeText.Take(color is null
                ? NativeMethods.Quatezo_PutAvatar(handle, (nint)p, picture.Length, -1)
                : NativeMethods.Quatezo_PutAvatarOnColor(handle, (nint)p, picture.Length, -1, color));
        }
    }

    /// <summary>Removes the account avatar.</summary>
    public string? DeleteAvatar() => NativeText.Take(NativeMethods.Quatezo_DeleteAvatar(handle));
    public bool GroupsAvailable => NativeMethods.Quatezo_GroupsSupported(handle) == 1;

    /// <summary>One group operation. Returns a JSON status, or null.</summary>
    public string? GroupOp(string opJson) => NativeText.Take(NativeMethods.Quatezo_GroupOp(handle, opJson));
    /// <summary>Whether the group is encrypted.</summary>
    public bool GroupIsEncrypted(string room) => NativeMethods.Quatezo_GroupIsEncrypted(handle, room) == 1;
    public string? OpenGroupCard(string room, string sealedCard) =>
        NativeText.Take(NativeMethods.Quatezo_OpenGroupCard(handle, room, sealedCard));
    public bool EncryptedGroupsAvailable => NativeMethods.Quatezo_EncryptedGroupsSupported(handle) == 1;
    public string? CreateEncryptedGroup(string name, string? desc, string membersJson) =>
        NativeText.Take(NativeMethods.Quatezo_CreateEncryptedGroup(handle, name, desc, membersJson));
    public string? SetGroupCard(string room, string cardJson) =>
        NativeText.Take(NativeMethods.Quatezo_SetGroupCard(handle, room, cardJson));
    public string? GroupLinkKey(string room) => NativeText.Take(NativeMethods.Quatezo_GroupLinkKey(handle, room));
    public string? RevokeEncryptedGroupLink(string room) =>
        NativeText.Take(NativeMethods.Quatezo_RevokeEncryptedGroupLink(handle, room));
    public string? OpenGroupCardWithLink(string room, string sealedCard, string linkKey) =>
        NativeText.Take(NativeMethods.Quatezo_OpenGroupCardWithLink(handle, room, sealedCard, linkKey));
    public string? JoinEncryptedGroup(string room, string invite, string? linkKey) =>
        NativeText.Take(NativeMethods.Quatezo_JoinEncryptedGroup(handle, room, invite, linkKey));
    /// <summary>Uploads a file for a channel post. Returns an ack JSON, or null.</summary>
    public string? UploadPostFile(string room, string path, string metaJson) =>
        NativeText.Take(NativeMethods.Quatezo_UploadPostFile(handle, room, path, metaJson));

    /// <summary>Publishes a channel post; entities, media and poll may be null. Returns an ack JSON, or null.</summary>
    public string? SendPost(string room, string text, string? entitiesJson, string? mediaJson, string? pollJson) =>
        NativeText.Take(pollJson == null
            ? NativeMethods.Quatezo_SendPost(handle, room, text, entitiesJson ?? "", mediaJson)
            : NativeMethods.Quatezo_SendPollPost(handle, room, text, entitiesJson ?? "", mediaJson, pollJson));

    public string? SendVote(string room, string voteJson) =>
        NativeText.Take(NativeMethods.Quatezo_SendVoteJSON(handle, room, voteJson));

    public string? OpenGroupPicture(string room, string sealedCard, string sealedBase64) =>
        NativeText.Take(NativeMethods.Quatezo_OpenGroupPicture(handle, room, sealedCard, sealedBase64));
    public string? SetGroupPicture(string room, string imageBase64) =>
        NativeText.Take(NativeMethods.Quatezo_SetGroupPicture(handle, room, imageBase64));
    public string? SetGroupPictureStyle(string room, string color, string emoji) =>
        NativeText.Take(NativeMethods.Quatezo_SetGroupPictureStyle(handle, room, color, emoji));

    public void SendGroupTyping(string room, bool typing) =>
        NativeMethods.Quatezo_SendGroupTyping(handle, room, typing ? 1 : 0);

    public string? DeleteGroupMessage(string room, string messageId) =>
        NativeText.Take(NativeMethods.Quatezo_DeleteGroupMessage(handle, room, messageId));

    // ── Profile media gallery ────────────────────────────────────────────────

    /// <summary>Whether the current server advertises profile-media support.</summary>
    public bool SupportsProfileMedia => NativeMethods.Quatezo_ServerSupportsProfileMedia(handle) == 1;

    /// <summary>Advertised item limit.</summary>
    public int ProfileMediaItems => NativeMethods.Quatezo_ServerProfileMediaItems(handle);

    /// <summary>The moderation account, or empty.</summary>
    public string ModerationAccount => NativeText.Take(NativeMethods.Quatezo_ModerationAccount(handle)) ?? "";

    /// <summary>Sends one user report.</summary>
    public string? SendReport(string reportJson) =>
        NativeText.Take(NativeMethods.Quatezo_SendReport(handle, reportJson));

    /// <summary>
    /// Adapter that exposes the profile-media operations.
    /// </summary>
    public ProfileMediaWire ProfileMediaWire() => new(
        put: data => PutProfileMedia(data),
        delete: id => NativeText.Take(NativeMethods.Quatezo_DeleteProfileMedia(handle, id)),
        reorder: ids => NativeText.Take(NativeMethods.Quatezo_OrderProfileMedia(
            handle, JsonSerializer.Serialize(ids))),
        get: (user, id) => NativeText.Take(NativeMethods.Quatezo_GetProfileMedia(handle, user, id)),
        getThumbs: (user, ids) => NativeText.Take(NativeMethods.Quatezo_GetProfileMediaThumbs(
            handle, user, JsonSerializer.Serialize(ids))));

    private unsafe string? PutProfileMedia(byte[] data)
    {
        fixed (byte* p = data)
            return NativeText.Take(NativeMethods.Quatezo_PutProfileMedia(handle, (nint)p, data.Length));
    }

    /// <summary>The account avatar.</summary>
    public string? GetAvatar(string username) => NativeText.Take(NativeMethods.Quatezo_GetAvatar(handle, username, 0));

    /// <summary>Contact chats. State is 0 stop, 1 typing, 2 recording, 3 uploading, 4 cancelled.</summary>
    public void SendTyping(string peer, int state) =>
        NativeMethods.Quatezo_SendDirectTyping(handle, peer, state);

    /// <summary>Queries the current presence of one peer.</summary>
    public void QueryPresence(string peer) =>
        NativeMethods.Quatezo_QueryPresence(handle, peer);

    /// <summary>The end-to-end keys state. Empty when not enabled.</summary>
    public string KeysState => NativeText.Take(NativeMethods.Quatezo_E2EEState(handle)) ?? "";

    /// <summary>A fresh linking code to show on another device, or null.</summary>
    public string? LinkCode => NativeText.Take(NativeMethods.Quatezo_E2EELinkCode(handle));

    /// <summary>Which transport is live. Useful for a status line.</summary>
    public string? ActiveTransport => NativeText.Take(NativeMethods.Quatezo_GetActiveTransport(handle));

    // ── Teardown ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Releases the native handle. Safe to call more than once.
    /// </summary>
    public void Dispose()
    {
        // The marks are taken while the handle is open, so a session that ends after its client
        // (the app closes the client first) still saves them.
        if (handle != default) closedMarks = Marks();
        // Swapping the handle out atomically means only one caller ever passes a given handle to
        // Quatezo_Close, so concurrent or repeated Dispose calls close it once. After this, every
        // other member passes a zero handle to native code.
        var taken = Interlocked.Exchange(ref handle, default);
        if (taken != default) NativeMethods.Quatezo_Close(taken);
        // Keeps the callback list, and so every delegate whose pointer native code holds,
        // reachable until the native client has been closed. Without it the list could be
        // collected while Quatezo_Close is still running and a late callback could land on a
        // freed delegate.
        GC.KeepAlive(callbacks);
    }

    internal static string FileNamePart(string id)
    {
        // Returns the part of the id before the first '|', or the whole id when there is none. For
        // example, "log.txt|7" gives "log.txt".
        var separator = id.IndexOf('|');
        return separator < 0 ? id : id[..separator];
    }
}
