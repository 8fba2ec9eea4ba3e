/*
 * Signalling port for the call code: start, answer, cancel and hang up calls, join and leave
 * rooms, and join call media. Most methods return a bool, CallInviteEncrypted returns a nullable
 * bool, and CallSecurity returns a string.
 */
namespace Quatezo.Core.Calls;

public interface ICallSignaling
{
    bool StartCall(string peer, string room, string kind);
    bool AnswerCall(string callId, string room, string kind, uint streamId);
    bool CancelCall(string callId, string room, string reason);
    bool HangUp(uint streamId);
    bool JoinCallMedia(string callId, string room, uint streamId);
    bool JoinRoom(string room);
    bool LeaveRoom(string room);
    string CallSecurity();
    bool ConfirmClearCall(string room);
    bool? CallInviteEncrypted(string callId);
    void SetAudioBitrateRange(int startBps);
}
