/*
 * Holds client-side helpers and rule checks: a data grid that can suspend layout and repaint
 * during bulk updates, saved docking geometry with its validity check, and small timing objects
 * that confirm fleet detachment and step fleet jumps through their stages. The remaining static
 * classes are pure boolean rules for cockpit recovery, manual piloting, fleet attack validity,
 * jump range and inventory category masks. The timing objects keep their own state and expect to
 * be fed observations in time order, and FleetJumpProgress expects its methods in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LorriTor;

internal sealed class StableGrid : DataGridView {
  [DllImport("user32.dll", EntryPoint = "SendMessage")] private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
  public StableGrid() => DoubleBuffered = true;
  /// <summary>
  /// Must be paired with EndUpdate; both send the window message only when a handle exists, so
  /// calls before the control is shown only suspend layout.
  /// </summary>
  public void BeginUpdate() { SuspendLayout(); if (IsHandleCreated) SendMessage(Handle, 11, nint.Zero, nint.Zero); }
  /// <summary>
  /// Sends the same message with wParam 1 and then invalidates, so the grid repaints once after the
  /// batch.
  /// </summary>
  public void EndUpdate() { ResumeLayout(); if (IsHandleCreated) SendMessage(Handle, 11, (nint)1, nint.Zero); Invalidate(); }
}
public sealed class DockProfile {
  public long ShipGridId, CabinId, ShipConnectorId, BaseConnectorId;
  public string Name = "", World = "";
  public int ShipBlocks, BaseBlocks;
  public double[] PilotPosition = new double[3], PilotForward = new double[3], PilotUp = new double[3], Outward = new double[3], Approach = new double[3], BasePosition = new double[3], BaseForward = new double[3], BaseUp = new double[3];
  /// <summary>
  /// One docking profile file per ship grid id, inside Files.Folder.
  /// </summary>
  public static string PathFor(long gridId) => Path.Combine(Files.Folder, $"dock-{gridId}.xml");
  public bool Valid() {
    bool Point(double[] v) => v is { Length: 3 } && Array.TrueForAll(v, double.IsFinite);
    bool Unit(double[] v) => Point(v) && Math.Abs(v[0] * v[0] + v[1] * v[1] + v[2] * v[2] - 1) < 0.001;
    // Requires nonzero ids, positive block counts, finite positions and unit direction vectors;
    // only the pilot and base forward/up pairs must also be perpendicular, while Outward is
    // checked for unit length alone.
    return ShipGridId != 0 && CabinId != 0 && ShipConnectorId != 0 && BaseConnectorId != 0 && ShipBlocks > 0 && BaseBlocks > 0 && Point(PilotPosition) && Point(Approach) && Point(BasePosition)
      && Unit(PilotForward) && Unit(PilotUp) && Unit(Outward) && Unit(BaseForward) && Unit(BaseUp)
      && Math.Abs(PilotForward[0] * PilotUp[0] + PilotForward[1] * PilotUp[1] + PilotForward[2] * PilotUp[2]) < 0.001
      && Math.Abs(BaseForward[0] * BaseUp[0] + BaseForward[1] * BaseUp[1] + BaseForward[2] * BaseUp[2]) < 0.001;
  }
}
// Detachment is confirmed once the ship stays clear for a short moment;
// a ship still attached after the timeout is an error.
public sealed class FleetDetachGate {
  private readonly DateTime started;
  private DateTime clearSince;
  public FleetDetachGate(DateTime now) => started = now;
  public bool Observe(bool attached, DateTime now) {
    // Any attached reading restarts the clear interval; the 8 s timeout counts from construction,
    // not from the last clear moment, and is checked only on attached readings.
    if (attached) { clearSince = default; if ((now - started).TotalSeconds >= 8) throw new InvalidOperationException("Отделение от носителя не подтверждено: проверьте магнитные пластины, коннекторы и merge block"); return false; }
    if (clearSince == default) clearSince = now;
    // Example: clear at 1.0 s, attached at 1.2 s, clear again at 1.3 s; Observe first returns true
    // at 1.65 s. A default DateTime marks "not clear yet".
    return (now - clearSince).TotalSeconds >= 0.35;
  }
}
public sealed class FleetPreparation {
  public string Session = "", Id = Guid.NewGuid().ToString("N");
  public DateTime Utc = DateTime.UtcNow;
  public List<long> Remotes = [];
}
public static class CockpitRecoveryRules {
  /// <summary>
  /// A pilot alone counts; an owner counts only while controlling this block.
  /// </summary>
  public static bool LiveOwner(bool pilot, bool owner, bool controlsThisBlock) => pilot || (owner && controlsThisBlock);
  public static bool CanRestore(bool shipControl, bool working, bool access, bool mainAllowed, bool otherPilot, bool autopilot)
    => shipControl && working && access && mainAllowed && !otherPilot && !autopilot;
}
public static class FleetPilotRules {
  public static bool Manual(bool livingPilot, bool actualController, bool localControlledBlock)
    => livingPilot || actualController || localControlledBlock;
}
public sealed class CockpitRecoveryDiagnostic {
  public DateTime Utc;
  public string State = "";
  public long GridId, CockpitId, CurrentControllerId, ControllingPlayer;
  public int Attempt;
}
public sealed class FleetAttackTarget {
  public string Session = "";
  public DateTime Utc = DateTime.UtcNow;
  public long TargetId;
  public int AimMode;
  /// <summary>
  /// Needs the same non-empty session and a timestamp within 3 s either way, so a timestamp up to 3
  /// s in the future still counts as fresh.
  /// </summary>
  public bool Fresh(string session, DateTime now) => Session == session && !string.IsNullOrEmpty(session) && Math.Abs((now - Utc).TotalSeconds) < 3;
}
public sealed class FleetShipInfo {
  public long RemoteId, GridId;
  public string Name = "";
  public int JumpDrives, ChargedDrives, Railguns, Welders, Weapons;
  public double Radius, JumpRange;
  /// <summary>
  /// Recomputed on each read from the current counts.
  /// </summary>
  public FleetRole Role => FleetRules.Role(Railguns, Welders, Weapons);
  public override string ToString() => Name + (JumpDrives > 0 ? $" • прыжковых: {ChargedDrives} / {JumpDrives}" : "");
}
public static class FleetRules {
  public static bool AllAttackEnabled(IEnumerable<long> candidates, IEnumerable<long> enabled) {
    var formation = candidates.Distinct().ToArray();
    var enabledIds = enabled.ToHashSet();
    // Duplicate candidates are ignored, and an empty formation is never treated as all enabled.
    return formation.Length != 0 && formation.All(enabledIds.Contains);
  }
  /// <summary>
  /// Welders take precedence over railguns, and railguns over other weapons; e.g. 2 railguns and 1
  /// welder give TorpedoBuilder.
  /// </summary>
  public static FleetRole Role(int railguns, int welders, int weapons) => welders > 0 ? FleetRole.TorpedoBuilder : railguns > 0 ? FleetRole.Railgun : weapons > 0 ? FleetRole.Frigate : FleetRole.Unknown;
  public static bool Valid(AutopilotCommand c) {
    // A batch attack only needs Formation mode. Otherwise there must be no attack fields and no
    // cancel, or a positive attack remote in Formation mode that is listed in FleetMembers.
    bool attackCommand = c.AttackBatch ? c.Mode == AutopilotMode.Formation : (c.AttackRemoteId == 0 && c.AttackTargetId == 0 && !c.CancelAttack) ||
      (c.AttackRemoteId > 0 && c.Mode == AutopilotMode.Formation && c.FleetMembers != null && c.FleetMembers.Contains(c.AttackRemoteId));
    if (!attackCommand || !Enum.IsDefined(c.FleetPattern) || !double.IsFinite(c.FleetGap) || c.FleetGap is < 10 or > 2000) return false;
    // Modes other than Formation and GroupJump need no member list.
    if (c.Mode is not AutopilotMode.Formation and not AutopilotMode.GroupJump) return true;
    return c.FleetMembers is { Count: >0 } && c.FleetMembers.All(id => id != 0) && c.FleetMembers.Distinct().Count() == c.FleetMembers.Count;
  }
  public static bool JumpRange(double distance, double minimum, double maximum)
    => double.IsFinite(distance) && double.IsFinite(minimum) && double.IsFinite(maximum) && minimum > 0 && maximum >= minimum && distance >= minimum && distance <= maximum;
}
public sealed class FleetJumpProgress {
  // Only observed new-jump states may satisfy a command issued by this client.
  private bool freshCountdown;
  public int Total { get; }
  public int Completed { get; private set; }
  public FleetJumpStage Stage { get; private set; }
  public bool Finished => Stage == FleetJumpStage.Done;
  /// <summary>
  /// Counts the jump awaiting release as done, so it can be one more than Completed.
  /// </summary>
  public int Confirmed => Completed + (Stage == FleetJumpStage.Release ? 1 : 0);
  public FleetJumpProgress(int total) { if (total < 1) throw new ArgumentOutOfRangeException(nameof(total)); Total = total; }
  /// <summary>
  /// Only one jump can be pending at a time; a request outside Acquire throws.
  /// </summary>
  public void Requested() { if (Stage != FleetJumpStage.Acquire) throw new InvalidOperationException(); Stage = FleetJumpStage.Countdown; freshCountdown = false; }
  /// <summary>
  /// A jumped reading completes the countdown only after a jumping-but-not-jumped reading has been
  /// seen; it returns true only on the step into Release.
  /// </summary>
  public bool Observe(bool jumping, bool jumped) { if (Stage != FleetJumpStage.Countdown) return false; if (jumping && !jumped) freshCountdown = true; if (!freshCountdown || !jumped) return false; Stage = FleetJumpStage.Release; return true; }
  /// <summary>
  /// Example: Total 2: the first release sets Completed to 1 and returns to Acquire, and the second
  /// reaches Done, after which Requested throws.
  /// </summary>
  public void Released() { if (Stage != FleetJumpStage.Release) throw new InvalidOperationException(); Completed++; Stage = Completed == Total ? FleetJumpStage.Done : FleetJumpStage.Acquire; }
}
public static class InventoryFilterRules {
  /// <summary>
  /// Seven category bits set, so each category's bit up to index 6 is included.
  /// </summary>
  public const int All = 0b1111111;
  /// <summary>
  /// An undefined category falls back to bit 0; e.g. category value 3 gives 8.
  /// </summary>
  public static int Bit(InventoryCategory category) => 1 << (Enum.IsDefined(category) ? (int)category : 0);
  /// <summary>
  /// A mask of 0 includes nothing, and All includes every category whose bit is below 7.
  /// </summary>
  public static bool Includes(InventoryFill inventory, int mask) => (mask & Bit(inventory.Category)) != 0;
}
public sealed class FlightBackendPreferences { public FlightBackend Backend; }
