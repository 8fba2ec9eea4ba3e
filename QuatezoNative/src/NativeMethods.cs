/*
 * Declares the managed entry points into the native library named by Library: each extern method
 * maps one exported C function, called with the Cdecl convention and found under its exact name.
 * Managed strings go in as temporary NUL-terminated UTF-8 copies, client and identity objects
 * travel as opaque 64-bit handles, and native strings come back as raw pointers that the caller
 * reads and then hands to Quatezo_FreeString. Callbacks are registered in two styles: most setters
 * take a raw function pointer plus a userdata pointer, while a run of room, typing, presence and
 * message setters take typed delegates that the marshaler turns into native-callable thunks. A
 * caller first obtains a handle from Quatezo_NewClient or Quatezo_IdentityDial and passes it to
 * the matching family of calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Quatezo.Native;

/// <summary>
/// Static and stateless: it keeps no handles, delegates or buffers of its own, so anything that
/// must outlive a single call, such as a registered callback delegate or a pinned frame buffer, has
/// to be kept alive by the caller.
/// </summary>
public static class NativeMethods
{
    /// <summary>
    /// Every DllImport below names this constant, so changing it retargets all of them at once. The
    /// runtime adds platform-specific prefixes and extensions while probing, so the bare name
    /// resolves to the shared library's file name on each operating system.
    /// </summary>
    public const string Library = "libverboo";

    /// <summary>
    /// Client handles are carried as 64-bit unsigned values, not IntPtr. Every later call that
    /// takes "handle" expects a value obtained from this function. The config string is marshaled
    /// as a temporary NUL-terminated UTF-8 copy that lives only for the duration of the call, and a
    /// null string is passed as a null pointer. Quatezo_NewClientLastError is the separate entry
    /// point for reading a failure reason after creation.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern ulong Quatezo_NewClient([MarshalAs(UnmanagedType.LPUTF8Str)] string? config_json);

    /// <summary>
    /// Takes a handle from Quatezo_NewClient and reports only a 32-bit status instead of throwing;
    /// readable failure text is a separate call, Quatezo_GetLastConnectError, which takes the same
    /// handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_Connect(ulong handle);

    /// <summary>
    /// Returns nothing, so this layer cannot tell whether the handle was valid. Delegates
    /// registered for this handle through the typed setters should stay referenced at least until
    /// this call returns, because native code may still hold their thunks until then.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_Close(ulong handle);

    /// <summary>
    /// Returns a raw pointer rather than a marshaled string, so the runtime neither copies nor
    /// frees it. Read it with Marshal.PtrToStringUTF8 and release it through Quatezo_FreeString. A
    /// string return type here would make the marshaler free the memory with the wrong allocator.
    /// The same rule applies to every entry point below that returns IntPtr.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SendTextMessage(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? target,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message_id);

    /// <summary>
    /// Returns an int status rather than an IntPtr, so unlike Quatezo_SendTextMessage there is no
    /// native string to read or free after this call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SendToRoom(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message);

    /// <summary>
    /// All three text arguments are bare pointers, so their order must match the native signature
    /// exactly; swapping message_id and text compiles and marshals without any error and only
    /// misbehaves at run time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SendMessageEdit(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? target,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? text);

    /// <summary>
    /// remove and peer_message are 32-bit ints, not bool, so a wrapper converts its flags itself,
    /// for example remove ? 1 : 0, and any non-boolean value is passed through unchanged.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SendReaction(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? target,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? emoji,
        int remove,
        int peer_message);

    /// <summary>
    /// status is passed as free UTF-8 text; nothing on the managed side restricts it to particular
    /// values, so a misspelled value surfaces only through the native result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SendReceipt(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? target,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? status);

    /// <summary>
    /// Typing is sent here by peer, while Quatezo_SendTyping and Quatezo_SendGroupTyping take a
    /// room_id; typing is a 32-bit int flag in all three.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SendDirectTyping(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peer,
        int typing);

    /// <summary>
    /// The int is the only synchronous result; Quatezo_SetOnPresence is the typed-delegate setter
    /// with the matching name.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_QueryPresence(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peer);

    /// <summary>
    /// Carries nothing beyond the handle and returns nothing, so it is a one-way notification into
    /// the native client with no result to check.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_NetworkAvailable(ulong handle);

    /// <summary>
    /// The JSON text is not parsed or validated on this side; a malformed document reaches native
    /// code as is and only the int return reports the outcome.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SeedReceivedSeqs(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? seqs_json);

    /// <summary>
    /// The returned text can be stored and later handed back to Quatezo_SeedReceivedSeqs. Copy it
    /// with Marshal.PtrToStringUTF8 before calling Quatezo_FreeString, since the pointer is invalid
    /// afterwards; an IntPtr.Zero result reads back as a null string.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_ExportReceivedSeqs(ulong handle);

    /// <summary>
    /// Another owned string pointer; no setter in this class takes the exported text back in,
    /// unlike the Seed/Export pairs.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_ExportECHConfig(ulong handle);

    /// <summary>
    /// cb must be a native-callable function pointer, for example from
    /// Marshal.GetFunctionPointerForDelegate over a delegate marked
    /// UnmanagedFunctionPointer(CallingConvention.Cdecl), and that delegate must stay referenced
    /// while registered or the collector can free its thunk. userdata is opaque here; a GCHandle
    /// converted with GCHandle.ToIntPtr is one way to route calls back to a managed object. Every
    /// later setter with this (ulong, IntPtr, IntPtr) shape follows the same rules.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnECHBlocked(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Takes no handle, so it can be called when no client handle is available to pass; its result
    /// is an owned pointer like the other IntPtr returns.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_NewClientLastError();

    /// <summary>
    /// A plain ulong instead of JSON, so the value round-trips with Quatezo_ExportReceivedCmdSeq
    /// without any string marshaling or freeing.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SeedReceivedCmdSeq(ulong handle, ulong seq);

    /// <summary>
    /// Returned by value, so there is nothing to free; both directions use ulong, so the full
    /// 64-bit range survives the round trip unchanged.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern ulong Quatezo_ExportReceivedCmdSeq(ulong handle);

    /// <summary>
    /// Same by-value ulong pattern as Quatezo_SeedReceivedCmdSeq, kept as a separate counter from
    /// the command sequence.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SeedReceivedFileSeq(ulong handle, ulong seq);

    /// <summary>
    /// By-value ulong; pairs with Quatezo_SeedReceivedFileSeq and needs no Quatezo_FreeString call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern ulong Quatezo_ExportReceivedFileSeq(ulong handle);

    /// <summary>
    /// JSON counterpart of the Seed calls above; the text is only borrowed for the call and the int
    /// result is the sole feedback.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SeedSeenFileNotifs(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? seen_json);

    /// <summary>
    /// Owned string pointer whose text matches what Quatezo_SeedSeenFileNotifs accepts; read it
    /// before freeing it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_ExportSeenFileNotifs(ulong handle);

    /// <summary>
    /// Same borrowed-JSON seeding pattern; null is passed as a null pointer rather than as an empty
    /// document.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SeedResyncCursors(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? cursors_json);

    /// <summary>
    /// Owned string pointer; copy, then free, then persist the managed copy if it is to be seeded
    /// back later.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_ExportResyncCursors(ulong handle);

    /// <summary>
    /// scope is free text, so the distinction between scopes lives entirely on the native side; the
    /// int return is a status, not a deleted-message count.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_DeleteMessage(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peer_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? scope);

    /// <summary>
    /// Extends Quatezo_DeleteMessage's argument list with media_type as a fifth string; the first
    /// four keep the same order, so a wrapper can share code with the plain delete.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_DeleteMediaMessage(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peer_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? scope,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? media_type);

    /// <summary>
    /// Takes the same peer_id and scope pair as the delete calls but no message_id, so it targets
    /// the whole conversation rather than one entry.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_ClearChat(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peer_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? scope);

    /// <summary>
    /// Returns nothing, so a caller cannot learn success from this call; the local_path copy exists
    /// only for the call's duration, so anything native code needs later it must keep itself.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SendFileAsync(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? target,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? local_path);

    /// <summary>
    /// Adds file_id after local_path; the same name appears on Quatezo_CancelUpload,
    /// Quatezo_CancelDownload and Quatezo_DownloadFile, so one id string can be carried through all
    /// of them.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SendFileWithIDAsync(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? target,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? local_path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? file_id);

    /// <summary>
    /// Unlike the upload calls this one returns an int, so a failed start is visible immediately
    /// even though the transfer itself is reported elsewhere.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_DownloadFile(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? file_id);

    /// <summary>
    /// Takes a local path and JSON metadata and returns an int, unlike Quatezo_SendFileAsync which
    /// returns nothing.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SendMedia(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? target,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? local_path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? meta_json);

    /// <summary>
    /// media_type travels as text next to file_id; Quatezo_DownloadSealedMedia instead takes a
    /// single JSON document.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_DownloadMedia(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? file_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? media_type);

    /// <summary>
    /// Everything needed for the download is packed into media_json, so changing what is sent means
    /// changing the JSON, not this signature.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_DownloadSealedMedia(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? media_json);

    /// <summary>
    /// Returns an owned string pointer, unlike the other media calls which return int; free it
    /// after reading.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_ForwardMedia(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peer,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? forward_json);

    /// <summary>
    /// Raw-pointer registration; same keep-alive and userdata rules as Quatezo_SetOnECHBlocked.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnSealedMediaSent(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Connect notifications arrive through this pointer rather than through the int returned by
    /// Quatezo_Connect; register it before calling Quatezo_Connect so no early notification is
    /// missed.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnConnect(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; the delegate behind cb must stay alive as long as the handle may
    /// disconnect.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnDisconnect(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer message callback; Quatezo_SetOnMessageJSON and the typed
    /// Quatezo_SetOnMessageEvent are separate registrations with their own pointers.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnMessage(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration for file availability; follows the Quatezo_SetOnECHBlocked rules.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnFileAvailable(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; its delegate is independent of the availability callback and must
    /// be kept alive separately.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnFileReceived(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; a progress callback can fire many times per transfer, so its
    /// managed target should return quickly.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnProgress(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration for cancelled transfers; same lifetime rules as the other setters.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnFileCancel(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// A managed method behind this pointer must not let exceptions escape: an exception crossing
    /// back into native frames cannot be caught there and on most platforms ends the process. The
    /// same holds for every callback registered in this class.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnLog(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// file_id is the same identifier passed to Quatezo_SendFileWithIDAsync; the int result is a
    /// status.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_CancelUpload(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? file_id);

    /// <summary>
    /// Counterpart of Quatezo_CancelUpload for downloads, with the same single file_id argument.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_CancelDownload(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? file_id);

    /// <summary>
    /// Three strings, with call_id and room_id first in the same order as Quatezo_AnswerCall and
    /// Quatezo_JoinCallMedia; reason may be null and is then sent as a null pointer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_CancelCall(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? call_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? reason);

    /// <summary>
    /// The caller names callee_id, room_id and kind; no stream_id is passed here, unlike
    /// Quatezo_AnswerCall.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_StartCall(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? callee_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? kind);

    /// <summary>
    /// stream_id is a uint; the same width is used by Quatezo_JoinCallMedia, Quatezo_HangUp and
    /// both frame senders, so one value passes through all of them without conversion.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_AnswerCall(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? call_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? kind,
        uint stream_id);

    /// <summary>
    /// Same call_id, room_id and stream_id triple as Quatezo_AnswerCall but without kind.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_JoinCallMedia(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? call_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        uint stream_id);

    /// <summary>
    /// Takes only stream_id, not call_id, so the caller must keep the stream id it used when
    /// answering or joining.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_HangUp(ulong handle, uint stream_id);

    /// <summary>
    /// Returns nothing; e2e is a 32-bit int flag, so a wrapper passes 0 or 1 explicitly.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_NoteCallInvite(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? call_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? caller_id,
        int e2e);

    /// <summary>
    /// Owned string pointer taking only the handle; read and free it like the other IntPtr results.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_CallSecurity(ulong handle);

    /// <summary>
    /// Keyed by room_id alone, unlike Quatezo_CallInviteEncrypted which is keyed by call_id.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_ConfirmClearCall(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id);

    /// <summary>
    /// The int return is the only result; no string is produced for this query.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_CallInviteEncrypted(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? call_id);

    /// <summary>
    /// Raw-pointer registration; same rules as Quatezo_SetOnECHBlocked.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnCallNeedsConsent(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// data is passed as a bare pointer, so the marshaler neither pins nor copies it: the bytes
    /// must sit in unmanaged memory or in an array pinned with fixed or GCHandle.Alloc(Pinned) for
    /// the whole call. len is the byte count and cannot exceed int.MaxValue; pts is a uint, so a
    /// counter cast from a larger type wraps after 4294967295.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SendAudioFrame(
        ulong handle,
        uint stream_id,
        uint pts,
        IntPtr data,
        int len);

    /// <summary>
    /// Same layout as Quatezo_SendAudioFrame with an extra int keyframe flag between pts and data;
    /// a wrapper that drops or moves that flag shifts the pointer into an int slot without any
    /// compile error.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SendVideoFrame(
        ulong handle,
        uint stream_id,
        uint pts,
        int keyframe,
        IntPtr data,
        int len);

    /// <summary>
    /// Three separate ints in the order floor, start, ceiling; each is capped at 2147483647 bps, so
    /// a value such as 2500000 passes directly while anything held in a long needs a checked cast.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetVideoBitrateRange(ulong handle, int floor_bps, int start_bps, int ceiling_bps);

    /// <summary>
    /// Takes a single start_bps; there is no floor or ceiling argument on the audio side.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetAudioBitrateRange(ulong handle, int start_bps);

    /// <summary>
    /// Returns a C# long, which is always 64 bits regardless of process bitness.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern long Quatezo_VideoTarget(ulong handle);

    /// <summary>
    /// Raw-pointer registration for call invites; see Quatezo_SetOnECHBlocked for the lifetime
    /// rules.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnCallInvite(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; its delegate is kept independently of the invite callback.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnCallCancelled(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; follows the same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnCallInviteAck(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same rules as the other call setters.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnCallRedirect(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same rules as the other call setters.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnCallAnswered(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; the delegate must remain referenced until the handle is closed if
    /// end notifications are still wanted.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnCallEnded(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same rules as the other call setters.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnCallTimeout(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same rules as the other call setters.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnCallEscalationFailed(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Per-handle counterpart of Quatezo_NewClientLastError; the result is an owned pointer, and a
    /// zero pointer reads as a null string.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_GetLastConnectError(ulong handle);

    /// <summary>
    /// Owned string pointer describing the handle's transport; read then free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_GetActiveTransport(ulong handle);

    /// <summary>
    /// Raw-pointer registration; if the callback is handed buffer pointers, copy the bytes before
    /// returning, since this class gives no guarantee they outlive the call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnAudioFrame(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration for video frames; same rules as the audio frame callback.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnVideoFrame(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Four strings in the order room_id, name, desc, room_type; null for any is sent as a null
    /// pointer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_CreateRoom(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? desc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_type);

    /// <summary>
    /// Returns only an int; the list itself is delivered through the typed delegate given to
    /// Quatezo_SetOnRoomList.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_GetRoomList(ulong handle);

    /// <summary>
    /// Same room_id, name, desc order as Quatezo_CreateRoom, without room_type.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_UpdateRoomMeta(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? desc);

    /// <summary>
    /// reason may be null; all three strings are borrowed only for the call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_KickMember(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? user_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? reason);

    /// <summary>
    /// new_role is free text; nothing on this side limits it to particular role names.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_ChangeRole(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? user_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? new_role);

    /// <summary>
    /// Only room_id is passed; the int is a status.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_DeleteRoom(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id);

    /// <summary>
    /// Single room_id argument; Quatezo_JoinEncryptedGroup is the separate call that also takes an
    /// invite and link key.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_JoinRoom(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id);

    /// <summary>
    /// Single room_id argument, mirroring Quatezo_JoinRoom.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_LeaveRoom(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id);

    /// <summary>
    /// typing is an int flag passed per room.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SendTyping(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        int typing);

    /// <summary>
    /// prefix is sent as UTF-8 text; matches come back through the typed delegate given to
    /// Quatezo_SetOnUserSearchResult.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SearchUsers(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? prefix);

    /// <summary>
    /// cb is a delegate type, not an IntPtr: the marshaler builds a native-callable thunk during
    /// this call, and that thunk stays valid only while the delegate object is reachable, so the
    /// caller must store the delegate in a field or static. A null delegate marshals as a null
    /// function pointer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnRoomUpdate(
        ulong handle,
        QuatezoOnRoomUpdate? cb,
        IntPtr userdata);

    /// <summary>
    /// Typed delegate setter; the same reachability rule as Quatezo_SetOnRoomUpdate applies to the
    /// delegate passed here.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnRoomList(
        ulong handle,
        QuatezoOnRoomList? cb,
        IntPtr userdata);

    /// <summary>
    /// Typed delegate setter; keep the delegate referenced for as long as search results may
    /// arrive.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnUserSearchResult(
        ulong handle,
        QuatezoOnUserSearchResult? cb,
        IntPtr userdata);

    /// <summary>
    /// Typed delegate setter; same thunk lifetime rule as Quatezo_SetOnRoomUpdate.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnTyping(
        ulong handle,
        QuatezoOnTyping? cb,
        IntPtr userdata);

    /// <summary>
    /// Typed delegate setter; same thunk lifetime rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnRoomDeleted(
        ulong handle,
        QuatezoOnRoomDeleted? cb,
        IntPtr userdata);

    /// <summary>
    /// Typed delegate setter; same thunk lifetime rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnOperationError(
        ulong handle,
        QuatezoOnOperationError? cb,
        IntPtr userdata);

    /// <summary>
    /// Typed delegate setter; same thunk lifetime rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnMessageDeleted(
        ulong handle,
        QuatezoOnMessageDeleted? cb,
        IntPtr userdata);

    /// <summary>
    /// Typed delegate setter; same thunk lifetime rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnChatCleared(
        ulong handle,
        QuatezoOnChatCleared? cb,
        IntPtr userdata);

    /// <summary>
    /// Typed delegate setter, separate from the raw-pointer Quatezo_SetOnMessage and
    /// Quatezo_SetOnMessageJSON registrations.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnMessageEvent(
        ulong handle,
        QuatezoOnMessageEvent? cb,
        IntPtr userdata);

    /// <summary>
    /// Typed delegate setter; same thunk lifetime rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnMessageSent(
        ulong handle,
        QuatezoOnMessageSent? cb,
        IntPtr userdata);

    /// <summary>
    /// Typed delegate setter; pairs by name with Quatezo_QueryPresence.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnPresence(
        ulong handle,
        QuatezoOnPresence? cb,
        IntPtr userdata);

    /// <summary>
    /// Identity handles form a separate family from client handles. Pass them only to the functions
    /// whose first parameter is named identity_handle, and release them with
    /// Quatezo_IdentityClose, not Quatezo_Close. Failure text comes from
    /// Quatezo_IdentityLastError, not from the client error function.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern ulong Quatezo_IdentityDial(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? config_json);

    /// <summary>
    /// Takes no handle, so it can be read when Quatezo_IdentityDial gave nothing usable to pass;
    /// owned pointer, free after reading.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityLastError();

    /// <summary>
    /// Returns an int status, whereas Quatezo_Close for client handles returns nothing.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_IdentityClose(ulong identity_handle);

    /// <summary>
    /// Owned string pointer result; read it with Marshal.PtrToStringUTF8, then free it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityRegisterCheckUsername(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? username);

    /// <summary>
    /// Returns an owned pointer; Quatezo_IdentityRegisterSubmitEmailTerms takes the same two
    /// strings plus terms_version.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityRegisterSubmitEmail(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? username,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? email);

    /// <summary>
    /// Same first arguments as Quatezo_IdentityRegisterSubmitEmail with terms_version appended.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityRegisterSubmitEmailTerms(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? username,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? email,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? terms_version);

    /// <summary>
    /// Single confirmation_token argument; Quatezo_IdentityRegisterConfirmWithCodeword adds
    /// username and codeword after it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityRegisterConfirm(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? confirmation_token);

    /// <summary>
    /// Token first, then username, then codeword; three adjacent string pointers, so their order
    /// has to match the native signature exactly.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityRegisterConfirmWithCodeword(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? confirmation_token,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? username,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? codeword);

    /// <summary>
    /// Takes no handle at all, so it works without a client or identity handle; its result is still
    /// an owned pointer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_NewCodeword();

    /// <summary>
    /// Handle-free like Quatezo_NewCodeword; free the returned pointer after reading it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_RecoveryPhraseWords();

    /// <summary>
    /// Three strings in the order username, password, device_label; each is a temporary UTF-8 copy
    /// that exists only during the call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityLogin(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? username,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? password,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? device_label);

    /// <summary>
    /// Extends Quatezo_IdentityLogin with platform and app_version appended after device_label.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityLoginFrom(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? username,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? password,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? device_label,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? platform,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? app_version);

    /// <summary>
    /// Takes session_id before refresh_token; both are borrowed only for the call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityRefresh(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? session_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? refresh_token);

    /// <summary>
    /// Single email argument and an owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityRecoveryStart(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? email);

    /// <summary>
    /// Same single email argument as Quatezo_IdentityRecoveryStart, with its own owned result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityRecoverByEmail(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? email);

    /// <summary>
    /// Takes only a confirmation_token, using the identity handle family.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityLogoutConfirm(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? confirmation_token);

    /// <summary>
    /// Takes recovery_token then codeword; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityRecoveryConfirm(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? recovery_token,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? codeword);

    /// <summary>
    /// Single redeem_token argument; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityRecoveryRedeem(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? redeem_token);

    /// <summary>
    /// username then codeword; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityRecoverByCodeword(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? username,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? codeword);

    /// <summary>
    /// Single confirmation_token argument on the identity handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_IdentityChangeEmailConfirm(
        ulong identity_handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? confirmation_token);

    /// <summary>
    /// The first parameter is named handle, not identity_handle, so by the rule on
    /// Quatezo_IdentityDial this takes a client handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_IdentityLogout(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? session_id);

    /// <summary>
    /// confirm is an int flag; the result of the deletion arrives through
    /// Quatezo_SetOnAccountDeleted, and only a status comes back here.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_DeleteAccount(ulong handle, int confirm);

    /// <summary>
    /// Raw-pointer registration; same rules as Quatezo_SetOnECHBlocked.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnAccountDeleted(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Takes only a codeword string on a client handle; completion is reported through
    /// Quatezo_SetOnPasswordChanged.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_ChangePassword(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? codeword);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnPasswordChanged(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// new_email then codeword; the int return is a status.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_ChangeEmail(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? new_email,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? codeword);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnEmailChanged(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Five strings; any of them, such as voip_token, may be null and is then passed as a null
    /// pointer rather than an empty string.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_RegisterPush(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? platform,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? env,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? token,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? voip_token,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? prefs_json);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnPushRegistered(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Takes only the handle; returns a status.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_UnregisterPush(ulong handle);

    /// <summary>
    /// background is an int flag, 1 or 0 as the caller converts it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SetAppBackground(ulong handle, int background);

    /// <summary>
    /// Raw-pointer registration for a provider; its delegate must stay referenced for as long as
    /// native code may ask it for tokens.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetTokenProvider(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// call_id is the only argument; the status arrives through Quatezo_SetOnCallStatus.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_QueryCallStatus(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? call_id);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnCallStatus(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// cached_rev is a ulong sent alongside the username; the result is an owned string pointer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_GetProfile(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? username,
        ulong cached_rev);

    /// <summary>
    /// Batch form of Quatezo_GetProfile, taking revisions as one JSON string instead of a single
    /// ulong.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_GetProfiles(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? revs_json);

    /// <summary>
    /// The whole profile travels as JSON text; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SetProfile(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? profile_json);

    /// <summary>
    /// Same pinning rule as the frame senders: data must stay fixed in memory for the call and len,
    /// an int, is its byte count; visibility is a plain int.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_PutAvatar(ulong handle, IntPtr data, int len, int visibility);

    /// <summary>
    /// Same buffer arguments as Quatezo_PutAvatar with a color string appended.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_PutAvatarOnColor(
        ulong handle,
        IntPtr data,
        int len,
        int visibility,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? color);

    /// <summary>
    /// Buffer and length only, with no visibility argument; the bytes must stay pinned for the
    /// duration of the call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_PutProfileMedia(
        ulong handle,
        IntPtr data,
        int len);

    /// <summary>
    /// Single media_id argument; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_DeleteProfileMedia(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? media_id);

    /// <summary>
    /// The ordering is passed as a JSON list of ids rather than as an array, so no array marshaling
    /// is involved.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_OrderProfileMedia(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? ids_json);

    /// <summary>
    /// username then media_id; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_GetProfileMedia(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? username,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? media_id);

    /// <summary>
    /// username then a JSON list of ids; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_GetProfileMediaThumbs(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? username,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? ids_json);

    /// <summary>
    /// Returns an int that a wrapper treats as a flag; there is no string to free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_ServerSupportsProfileMedia(ulong handle);

    /// <summary>
    /// Returns an int count-like value by value; nothing to free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_ServerProfileMediaItems(ulong handle);

    /// <summary>
    /// Handle-only query with an owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_ModerationAccount(ulong handle);

    /// <summary>
    /// The report is a single JSON string; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SendReport(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? report_json);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnProfileMediaResult(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Handle-only query with an owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_Sessions(ulong handle);

    /// <summary>
    /// The request travels as JSON; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_RemoteLogout(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? request_json);

    /// <summary>
    /// accept may be null, which is passed as a null pointer; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_Terms(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? accept);

    /// <summary>
    /// Takes no handle, so it is not tied to any client or identity handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetLanguage([MarshalAs(UnmanagedType.LPUTF8Str)] string? lang);

    /// <summary>
    /// Returns nothing, like Quatezo_SendFileAsync; the path string is only borrowed for the call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SendDiagnosticLogAsync(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? local_path);

    /// <summary>
    /// Pure function of width and height with no handle; a caller can use it before any client
    /// exists.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_VideoQualityCeiling(int width, int height);

    /// <summary>
    /// Takes no arguments and no handle; returns an int.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_VideoQualityFloor();

    /// <summary>
    /// Takes an int step and returns a 64-bit long, so the result can exceed the int range of its
    /// input.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern long Quatezo_VideoQualityStepSize(int step);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnSwarmEvent(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Handle-only call with an owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_DeleteAvatar(ulong handle);

    /// <summary>
    /// Same username and ulong cached_rev shape as Quatezo_GetProfile.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_GetAvatar(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? username,
        ulong cached_rev);

    /// <summary>
    /// Contacts travel as one JSON string; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_UpsertContacts(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? contacts_json);

    /// <summary>
    /// updated_at is a C# long, always 64 bits, passed next to the JSON list of ids.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_DeleteContacts(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? ids_json,
        long updated_at);

    /// <summary>
    /// cursor_json may be null for a first sync, sent as a null pointer; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SyncContacts(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? cursor_json);

    /// <summary>
    /// blocked is an int flag, so the same call both sets and clears a block.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_BlockUser(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? quatezo_id,
        int blocked);

    /// <summary>
    /// set and hide are two separate int flags; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_PresencePrivacy(ulong handle, int set, int hide);

    /// <summary>
    /// Int flag query with nothing to free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_ServerSupportsBlockList(ulong handle);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnProfileResult(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnAvatarResult(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnContactsChanges(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Takes two callback pointers but one userdata, so both callbacks receive the same context
    /// pointer; the delegates behind load_cb and save_cb must both stay referenced while this
    /// handle is in use.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_EnableE2EE(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? user,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? session,
        IntPtr load_cb,
        IntPtr save_cb,
        IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnE2EELost(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// sessions_json is borrowed only for the call; the int is a status.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_E2EEKeepSessions(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? sessions_json);

    /// <summary>
    /// Handle-only call returning a status.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_E2EELeave(ulong handle);

    /// <summary>
    /// Returns nothing, so any outcome has to be observed through a registered callback.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_RefreshOwnKeys(ulong handle);

    /// <summary>
    /// users_json is a JSON list; the call returns nothing.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_RefreshPeerKeys(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? users_json);

    /// <summary>
    /// Owned string pointer; read then free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_E2EEState(ulong handle);

    /// <summary>
    /// peer is the only argument; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SafetyCode(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peer);

    /// <summary>
    /// Same peer argument as Quatezo_SafetyCode; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SafetyBoard(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peer);

    /// <summary>
    /// Owned string pointer; pairs by name with Quatezo_E2EEAcceptLink, which takes a code string
    /// back in.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_E2EELinkCode(ulong handle);

    /// <summary>
    /// code is passed as text; the int return is a status.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_E2EEAcceptLink(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? code);

    /// <summary>
    /// The password is marshaled as a temporary UTF-8 copy for the call only.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_E2EEResetKeys(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnE2EEState(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnPeerKeys(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnE2EEError(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Single codeword string; int status.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_E2EEUseCodeword(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? codeword);

    /// <summary>
    /// codeword then password; both adjacent string pointers, so order matters.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_E2EESetCodeword(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? codeword,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    /// <summary>
    /// Single codeword string; int status.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_E2EERestoreBackup(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? codeword);

    /// <summary>
    /// on is an int flag, 1 or 0.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_E2EESetBackupOn(ulong handle, int on);

    /// <summary>
    /// Owned string pointer; read then free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_E2EEBackupState(ulong handle);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnE2EEBackup(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Keyed by message_id; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_MessageSecurity(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message_id);

    /// <summary>
    /// Keyed by user; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_E2EEPeerState(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? user);

    /// <summary>
    /// payload is a bare pointer with an int length, so the bytes must be unmanaged or pinned for
    /// the call and cannot exceed int.MaxValue bytes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_E2EESubmitHeld(ulong handle, IntPtr payload, int payload_len);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnE2EEPending(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnE2EESent(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnE2EESendFailed(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnE2EEAccountKeyCreated(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Returns an owned string pointer, while the accept and confirm steps return int statuses.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_E2EEVerifyStart(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peer);

    /// <summary>
    /// peer then id; the id string is the one that Quatezo_E2EEVerifyConfirm also takes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_E2EEVerifyAccept(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peer,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? id);

    /// <summary>
    /// match is an int flag appended after the same peer and id pair as Quatezo_E2EEVerifyAccept.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_E2EEVerifyConfirm(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peer,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? id,
        int match);

    /// <summary>
    /// Int result used as a flag; nothing to free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_E2EEPeerVerified(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peer);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnE2EEVerify(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration; same keep-alive rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnGroup(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Raw-pointer registration, separate from Quatezo_SetOnMessage and the typed
    /// Quatezo_SetOnMessageEvent.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_SetOnMessageJSON(ulong handle, IntPtr cb, IntPtr userdata);

    /// <summary>
    /// Int flag query; nothing to free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_GroupsSupported(ulong handle);

    /// <summary>
    /// The operation is described entirely by op_json; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_GroupOp(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? op_json);

    /// <summary>
    /// message_id comes before text here, whereas Quatezo_SendTextMessage puts the message before
    /// message_id; wrappers sharing code between them must not reuse one argument order.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SendFormattedMessage(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? target,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? text,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? entities_json);

    /// <summary>
    /// Same argument order as Quatezo_SendFormattedMessage, so one wrapper can build both argument
    /// lists.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SendFormattedEdit(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? target,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? text,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? entities_json);

    /// <summary>
    /// Returns an owned string pointer, whereas Quatezo_DeleteMessage returns an int status.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_DeleteGroupMessage(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message_id);

    /// <summary>
    /// Group form of the typing calls; typing is an int flag.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_SendGroupTyping(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        int typing);

    /// <summary>
    /// room_id, local_path then meta_json; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_UploadPostFile(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? local_path,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? meta_json);

    /// <summary>
    /// text, entities_json and media_json follow room_id; any can be null and is then a null
    /// pointer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SendPost(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? text,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? entities_json,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? media_json);

    /// <summary>
    /// Same leading arguments as Quatezo_SendPost with poll_json appended.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SendPollPost(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? text,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? entities_json,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? media_json,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? poll_json);

    /// <summary>
    /// option and remove are ints; remove is a flag, so one call both adds and withdraws a vote.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SendVote(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message_id,
        int option,
        int remove);

    /// <summary>
    /// JSON form of Quatezo_SendVote, taking the whole vote as one string instead of option and
    /// remove ints.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SendVoteJSON(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? vote_json);

    /// <summary>
    /// Same text, entities_json and media_json trio as Quatezo_SendPost, preceded by room_id and
    /// message_id.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SendPostEdit(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? message_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? text,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? entities_json,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? media_json);

    /// <summary>
    /// room_id then file_id; int status.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_DownloadChannelMedia(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? file_id);

    /// <summary>
    /// Int flag query; nothing to free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_EncryptedGroupsSupported(ulong handle);

    /// <summary>
    /// Keyed by room_id; int result used as a flag.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int Quatezo_GroupIsEncrypted(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id);

    /// <summary>
    /// members_json carries the member list as one string; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_CreateEncryptedGroup(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? desc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? members_json);

    /// <summary>
    /// card_json is borrowed only for the call; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SetGroupCard(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? card_json);

    /// <summary>
    /// sealed_card is passed as text; Quatezo_OpenGroupCardWithLink takes the same two strings plus
    /// link_key.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_OpenGroupCard(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? sealed_card);

    /// <summary>
    /// Extends Quatezo_OpenGroupCard with a link_key string appended.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_OpenGroupCardWithLink(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? sealed_card,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? link_key);

    /// <summary>
    /// Owned string pointer keyed by room_id.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_GroupLinkKey(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id);

    /// <summary>
    /// room_id, invite, then link_key; three adjacent string pointers whose order must match the
    /// native signature.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_JoinEncryptedGroup(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? invite,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? link_key);

    /// <summary>
    /// Keyed by room_id alone; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_RevokeEncryptedGroupLink(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id);

    /// <summary>
    /// The image travels as base64 text instead of a pointer and length as in Quatezo_PutAvatar;
    /// base64 turns each 3 bytes into 4 characters, so a 30000-byte image becomes a 40000-character
    /// string before UTF-8 marshaling.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SetGroupPicture(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? image_base64);

    /// <summary>
    /// color and emoji are both free text; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_SetGroupPictureStyle(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? color,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? emoji);

    /// <summary>
    /// room_id, sealed_card, then sealed_base64; owned string result.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern IntPtr Quatezo_OpenGroupPicture(
        ulong handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? room_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? sealed_card,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? sealed_base64);

    /// <summary>
    /// Accepts every pointer returned by the IntPtr entry points above; after this call the pointer
    /// must be treated as invalid, so copy its text with Marshal.PtrToStringUTF8 first and pass
    /// each pointer here only once.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern void Quatezo_FreeString(IntPtr s);
}
