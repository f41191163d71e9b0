/*
 * Latches once speed reaches 0.2 and reports failure if that never happens within 8 seconds.
 */
namespace TorpedoControl;

public sealed class LaunchMotionWatch {
  public bool HasMoved { get; private set; }
  public bool Failed(double elapsedSeconds, double speed) {
    if (double.IsFinite(speed) && speed >= .2) HasMoved = true;
    return !HasMoved && elapsedSeconds > 8;
  }
}
