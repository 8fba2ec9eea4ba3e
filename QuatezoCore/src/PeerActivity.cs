namespace Quatezo.Core;

public enum PeerActivity
{
    // Values are the wire codes.
    Typing = 1,
    RecordingAudio = 2,
    RecordingVideo = 3,
}
