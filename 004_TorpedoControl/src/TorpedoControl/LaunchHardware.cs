/*
 * Records which of five launch prerequisites a torpedo meets and turns the first missing one into
 * a user-facing message. The static helpers derive the battery and engine flags from raw block
 * readings; NaN or infinite readings fail them.
 */
namespace TorpedoControl;

public readonly record struct LaunchHardware(bool Remote, bool ForwardThrust, bool Gyro, bool Battery, bool Warhead) {
  /// <summary>
  /// The checks run in a fixed order, so only the earliest failure is reported. An empty string
  /// means all five hold.
  /// </summary>
  public string Failure {
    get {
      if (!Remote) return "Remote Control неисправен, выключен, без питания или недоступен";
      if (!ForwardThrust) return "Нет рабочего маршевого двигателя по направлению носа Remote Control";
      if (!Gyro) return "Нет рабочего доступного гироскопа с ненулевой мощностью";
      if (!Battery) return "Нет рабочей заряженной батареи в режиме выдачи энергии";
      return Warhead ? "" : "Нет исправной доступной боеголовки";
    }
  }
  public static bool BatteryReady(bool working, bool enabled, bool access, double storedPower, bool canDischarge) =>
    working && enabled && access && double.IsFinite(storedPower) && storedPower > 0 && canDischarge;
  public static bool ForwardEngine(bool available, double effectiveThrust, double alignment) =>
    available && double.IsFinite(effectiveThrust) && effectiveThrust > 0 && double.IsFinite(alignment) && alignment > .99;
}
