/*
 * Declares a contract for setting video bitrate bounds, querying quality, target and step sizes,
 * and sending units.
 */
namespace Quatezo.Core.Calls;

public interface ICallVideoLink
{
  void SetVideoBitrateRange(int floorBps, int startBps, int ceilingBps);
  int VideoQualityFloor();
  CallMediaTarget Target();
  (int Width, int Height)? StepSize(int step);
  int Send(byte[] unit, uint ptsMs, bool keyframe);
}
