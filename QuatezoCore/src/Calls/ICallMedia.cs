namespace Quatezo.Core.Calls;

// The shell's media surface through which the session drives codecs and
// render.
public interface ICallMedia
{
    void Start(string kind, uint localStreamId);
    void Stop();
    void SetMuted(bool muted);
    /// <summary>
    /// seq lets the shell reorder or detect gaps in audio.
    /// </summary>
    void PushAudio(int seq, byte[] payload);
    /// <summary>
    /// keyframe marks frames a decoder can start from.
    /// </summary>
    void PushVideo(byte[] payload, bool keyframe, uint pts);
}
