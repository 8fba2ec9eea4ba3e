using Quatezo.Core.Calls;

namespace Quatezo.App;

public sealed partial class MainWindow
{
    private CallAudio? callAudio;
    private CallMedia? callMedia;
    private CallBar? callBar;

    /// <summary>Passes a call's events on to the call screen.</summary>
    private sealed partial class CallEvents
    {
        internal void EscalationFailed(string room, string operation, string reason) =>
            bjc(() => phone.OnCallEscalationFailed(room, operation, reason));

        internal void NeedsConsent(string room, string reason) =>
            bjc(() => phone.OnCallNeedsConsent(room, reason));

        internal void OperationError(int type, string message) =>
            bjc(() => phone.OnOperationError(type, message));

        internal void Connected() => bjc(phone.Connected);

        internal void Disconnected(string room) => bjc(phone.TransportDisconnected);

        internal void VideoChanged()
        {
            // Video is followed only while this call is still the window's current call.
            if (bix.call == phone) bix.WatchVideo(media.Video);
        }

        internal void Muted(string room) => bjc(() =>
        {
            // Being muted forces the microphone to show as silent, regardless of its prior state.
            bix.microphoneSilent = true;
            bix.ShowCall();
        });

        internal void SilenceChanged(bool silent) => bjc(() =>
        {
            bix.microphoneSilent = silent;
            bix.ShowCall();
        });
    }

    /// <summary>Keeps the calls tab and its badge current with the call log.</summary>
    private sealed class CallLogEvents
    {
        public MainWindow owner = null!;
        public CallLog log = null!;
        public CallSession phone = null!;
        public CallHistoryRecorder recorder = null!;

        /// <summary>
        /// Log changes may come from another thread, so the refresh is queued onto the UI thread.
        /// </summary>
        internal void LogChanged() => owner.ui.TryEnqueue(Refresh);

        void Refresh()
        {
            // A log that is no longer the window's current one is ignored, so a replaced log
            // cannot redraw the tab.
            if (owner.callLog != log) return;
            owner.ShowCallsBadge();
            // The badge always updates; the list is redrawn only when the calls tab is showing.
            if (owner.tab == "calls") owner.ShowCalls();
        }

        internal void StateChanged(CallState s)
        {
            // Events from a call that is no longer the current one are dropped.
            if (owner.call == phone) owner.OnCallState(s);
        }

        internal void Missed(string room, string caller, string kind)
        {
            if (owner.call == phone) recorder.Missed(caller, kind);
        }

        internal void ClearAsked(bool asking)
        {
            if (owner.call == phone) owner.OnClearCallAsked(asking);
        }
    }
}
