/*
 * Receives 16-bit PCM sample arrays through its only method, Write.
 */
namespace Quatezo.Core.Calls;

public interface ICallAudioSink
{
    void Write(short[] pcm);
}
