/*
 * Reports Ready once detached and systems-ready hold for three consecutive updates within 8 s. Any
 * lapse restarts the count, and a NaN elapsed time counts as a timeout.
 */
namespace TorpedoControl;

public sealed class SeparationReadiness {
  public SeparationStatus Update(double elapsedSeconds, bool detached, bool systemsReady) {
    if (!double.IsFinite(elapsedSeconds) || elapsedSeconds > 8) return SeparationStatus.TimedOut;
    if (!detached || !systemsReady) {
      stableFrames = 0;
      return SeparationStatus.Waiting;
    }
    return ++stableFrames < 3 ? SeparationStatus.Waiting : SeparationStatus.Ready;
  }
  private int stableFrames;
}

public enum SeparationStatus
{
    Waiting,
    Ready,
    TimedOut
}
