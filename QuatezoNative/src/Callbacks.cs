/*
 * Declares the function-pointer shapes that a native library uses to call back into managed code.
 * They cover connection, messaging, presence, calls, media frames, files, account, rooms, logging
 * and end-to-end encryption events, plus three hooks at the end that hand data back to the native
 * side. Every delegate is marked Cdecl and ends with an IntPtr userdata parameter, so one
 * registered context pointer can be passed back unchanged on each call. Text, JSON and identifiers
 * arrive as raw IntPtr values, which each handler must convert itself before use. A delegate
 * instance given to native code must stay referenced from managed code for as long as native code
 * may call it; otherwise the garbage collector can reclaim it and leave a dangling function
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace Quatezo.Native;
/// <summary>
/// Cdecl means the caller pops the arguments. A mismatch with the native declaration corrupts the
/// stack on 32-bit x86, while 64-bit platforms use a single convention regardless.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnConnect(IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnDisconnect(IntPtr reason, IntPtr userdata);
/// <summary>
/// frame_type is a raw int with no enum mapping in this file, so handlers see exactly the code the
/// native side passes.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnOperationError(int frame_type, IntPtr message, IntPtr userdata);
/// <summary>
/// ts is a 64-bit long, so it must match a 64-bit integer on the native side; a 32-bit native value
/// here would shift userdata to the wrong slot.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnMessage(IntPtr sender_id, IntPtr target_id, IntPtr message_id, IntPtr body, long ts, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnMessageSent(IntPtr message_id, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnMessageEvent(IntPtr event_json, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnMessageJSON(IntPtr message_json, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnMessageDeleted(IntPtr result_json, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnChatCleared(IntPtr result_json, IntPtr userdata);
/// <summary>
/// online arrives as a plain 32-bit int rather than a marshaled bool, so the handler decides how to
/// read it. The typing, keyframe and encrypted parameters further down work the same way.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnPresence(IntPtr user_id, int online, long last_seen_ms, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnECHBlocked(IntPtr userdata);
/// <summary>
/// raw_payload_len is nuint, which is pointer-sized: 4 bytes on a 32-bit process and 8 on a 64-bit
/// one. Copying with an API that takes an int length, such as Marshal.Copy, needs a check that the
/// value fits in int first.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnExternalProtocolEvent(IntPtr protocol_id, IntPtr swarm_id, IntPtr agent_id, byte ext, IntPtr raw_payload, nuint raw_payload_len, IntPtr userdata);
/// <summary>
/// event_type and ext are single bytes, so only values 0 to 255 can reach these handlers.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnSwarmEvent(byte event_type, IntPtr agent_id, IntPtr json_payload, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnCallEnded(IntPtr call_id, IntPtr reason, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnCallInvite(IntPtr call_id, IntPtr caller_id, IntPtr room_id, IntPtr kind, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnCallInviteAck(IntPtr call_id, IntPtr callee_id, IntPtr room_id, IntPtr kind, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnCallAnswered(IntPtr call_id, IntPtr room_id, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnCallRedirect(IntPtr call_id, IntPtr addr, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnCallCancelled(IntPtr call_id, IntPtr reason, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnCallStatus(IntPtr call_id, IntPtr state, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnCallTimeout(IntPtr call_id, IntPtr reason, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnCallNeedsConsent(IntPtr room_id, IntPtr reason, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnCallEscalationFailed(IntPtr room_id, IntPtr operation, IntPtr reason, IntPtr userdata);
/// <summary>
/// Frame data comes as a pointer plus an int byte count. A handler reads len bytes starting at
/// data, for example by copying them into a managed byte array of size len.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnAudioFrame(uint stream_id, uint seq, uint pts, IntPtr data, int len, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnVideoFrame(uint stream_id, uint seq, uint pts, int keyframe, IntPtr data, int len, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnFileAvail(IntPtr file_id, IntPtr filename, long size, IntPtr sender_id, IntPtr recipient_id, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnProgress(IntPtr file_id, IntPtr direction, long done, long total, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnFileRecv(IntPtr file_id, IntPtr filename, IntPtr local_path, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnFileCancel(IntPtr file_id, IntPtr reason, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnUserSearchResult(IntPtr result_json, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnProfileResult(IntPtr result_json, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnPasswordChanged(IntPtr result_json, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnEmailChanged(IntPtr status, IntPtr error, IntPtr userdata);
/// <summary>
/// The avatar callback carries JSON metadata and raw image bytes together; image_len gives the byte
/// count at image in the same way len does for media frames.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnAvatarResult(IntPtr result_json, IntPtr image, int image_len, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnAccountDeleted(IntPtr status, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnGroup(IntPtr json, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnRoomUpdate(IntPtr room_id, IntPtr status, IntPtr actor_user_id, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnRoomList(IntPtr rooms_json, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnRoomDeleted(IntPtr room_id, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnContactsChanges(IntPtr result_json, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnPushRegistered(IntPtr status, IntPtr error, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnTyping(IntPtr room_id, IntPtr user_id, int typing, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnLog(IntPtr level, IntPtr msg, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnE2EEVerify(IntPtr json, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnSealedMediaSent(IntPtr json, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnPeerKeys(IntPtr user, IntPtr change, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnE2EESent(IntPtr message_id, int encrypted, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnE2EESendFailed(IntPtr message_id, IntPtr code, IntPtr userdata);
/// <summary>
/// The pending encrypted payload follows the same pointer-plus-int-length pattern, next to string
/// pointers for sender, target, message id and kind, and a 64-bit ts.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnE2EEPending(IntPtr sender, IntPtr target, IntPtr message_id, IntPtr kind, long ts, IntPtr payload, int payload_len, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnE2EEState(IntPtr state, IntPtr userdata);
/// <summary>
/// retry_after is a 64-bit long passed with the error code, so handlers read it alongside code
/// rather than from any JSON.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnE2EEError(IntPtr code, long retry_after, IntPtr userdata);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void QuatezoOnE2EEAccountKeyCreated(IntPtr userdata);
/// <summary>
/// Unlike the event delegates, this one returns a value to native code. The returned IntPtr must
/// point to memory that stays valid at least until native code has read it, so a pointer into a
/// managed buffer that may move or be freed first would not work.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate IntPtr QuatezoTokenProvider(IntPtr userdata);
/// <summary>
/// Native code supplies a name and receives a pointer back, following the same rule as the token
/// provider: the returned memory must still be valid when native code reads it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate IntPtr QuatezoE2EELoad(IntPtr name, IntPtr userdata);
/// <summary>
/// Returns an int status to native code. No length accompanies data, so its size must be worked out
/// from the data itself.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate int QuatezoE2EESave(IntPtr name, IntPtr data, IntPtr userdata);
