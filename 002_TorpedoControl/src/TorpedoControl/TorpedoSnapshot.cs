/*
 * Holds the data classes for snapshot, command, lease, candidate and preference records, plus the
 * logic the interface applies to a snapshot. Files maps each name to a .json path and reads or
 * writes it with System.Text.Json. A fixed set of exchange names goes to the resolvable game
 * folder, and every other name goes to the local application-data folder. RadarMath projects world
 * positions into the player's right/forward frame. RadarVisibility, Targeting, LaunchSelection and
 * LaunchScheduler use that projection and the snapshot's grids and candidates to decide what to
 * show, target or launch. SirenWave builds a complete WAV file as a byte array.
 */
using System.Text.Json;

namespace TorpedoControl;

public sealed class BlockInfo { public long Id { get; set; } public string Name { get; set; } = ""; public override string ToString() => $"{Name} [{Id}]"; }

public sealed class GridInfo
{
   public long Id { get; set; } public string Name { get; set; } = ""; public bool Static { get; set; }
   public double Distance { get; set; } public double X { get; set; } public double Y { get; set; } public double Z { get; set; }
   public bool IsEnemy { get; set; } public string Ownership { get; set; } = "Не определено"; public bool HasPilot { get; set; }
   public bool? HasWeapons { get; set; } public bool? HasCockpit { get; set; }
   public bool CanControlPower { get; set; }
   public int PowerSources { get; set; }
   public int EnabledPowerSources { get; set; }
   /// <summary>
   /// HasPower has three states. Targeting.Choose and RadarVisibility.IsOnMap without filters keep
   /// grids whose value is null as well as true. BlueprintShipFilters.Allows with Energy set
   /// accepts only true.
   /// </summary>
   public bool? HasPower { get; set; }
   public int BlockCount { get; set; }
   public int WarheadCount { get; set; }
   public List<BlockInfo> Remotes { get; set; } = new();
   public List<BlockInfo> Merges { get; set; } = new();
   public override string ToString() => $"{Name} — {Distance:N0} м [{Id}]";
}

public sealed class PlayerInfo
{
   public long Id { get; set; }
   public string Name { get; set; } = "";
   public bool IsEnemy { get; set; }
   public bool IsDead { get; set; }
   public double Distance { get; set; }
   public double X { get; set; }
   public double Y { get; set; }
   public double Z { get; set; }
}

public sealed class Snapshot
{
   /// <summary>
   /// MemberwiseClone is shallow, so the copy shares Flights, Candidates, Players and every other
   /// list with the original. Only Grids gets a new list, and that list still holds the same
   /// GridInfo objects.
   /// </summary>
   public Snapshot WithGrids(IEnumerable<GridInfo> grids)
   {
      var copy = (Snapshot)MemberwiseClone();
      copy.Grids = grids.ToList();
      return copy;
   }

   public bool Active { get; set; }
   public int ActiveCount { get; set; }
   public bool SupportsAutomaticLaunch { get; set; }
   public bool CommandAccepted { get; set; }
   public string Session { get; set; } = "";
   /// <summary>
   /// LaunchScheduler.Next ignores a snapshot whose Utc is 3 seconds or more away from the current
   /// time, in either direction.
   /// </summary>
   public DateTime Utc { get; set; } = DateTime.UtcNow;
   public string World { get; set; } = "";
   public string State { get; set; } = "Ожидание мира";
   public string CommandId { get; set; } = "";
   public bool HasRadarTelemetry { get; set; }
   public double Distance { get; set; }
   public double PlayerX { get; set; }
   public double PlayerY { get; set; }
   public double PlayerZ { get; set; }
   public double RightX { get; set; }
   public double RightY { get; set; }
   public double RightZ { get; set; }
   public double ForwardX { get; set; }
   public double ForwardY { get; set; }
   public double ForwardZ { get; set; }
   public double Speed { get; set; }
   public List<FlightInfo> Flights { get; set; } = new();
   public List<long> ActiveRemoteIds { get; set; } = new();
   public List<LaunchCandidate> Candidates { get; set; } = new();
   public List<GridInfo> Grids { get; set; } = new();
   public List<PlayerInfo> Players { get; set; } = new();
}

public sealed class Command
{
   /// <summary>
   /// Each new Command gets a fresh GUID, written as 32 hex digits without hyphens.
   /// </summary>
   public string Id { get; set; } = Guid.NewGuid().ToString("N");
   public string Session { get; set; } = "";
   public DateTime Utc { get; set; } = DateTime.UtcNow;
   public bool Stop { get; set; }
   public long RemoteId { get; set; }
   public long MergeId { get; set; }
   public bool Detached { get; set; }
   public long TargetId { get; set; }
   public double Speed { get; set; } = 90;
   public TargetPowerAction Power { get; set; }
   public TargetAimMode AimMode { get; set; }
   public FlightMode FlightMode { get; set; }
   public DepartureDirection DepartureDirection { get; set; }
   public bool CenterDepartureOnCarrier { get; set; }
   public bool Automatic { get; set; }
   public bool LaunchAll { get; set; }
}

public sealed class LaunchCandidate
{
   public long GridId { get; set; }
   public long RemoteId { get; set; }
   public long MergeId { get; set; }
   public int Warheads { get; set; }
   public bool Detached { get; set; }
   public bool Ready { get; set; }
   public List<long> CarrierRemoteIds { get; set; } = new();
   public string CarrierKind { get; set; } = "unknown";
   public string Name { get; set; } = "";
   public string Reason { get; set; } = "";
}

public sealed class Lease
{
   public string Session { get; set; } = "";
   public DateTime Utc { get; set; } = DateTime.UtcNow;
   public long TargetId { get; set; }
   public List<long>? RadarContacts { get; set; }
}

public sealed class SalvoPreferences
{
   public bool Enabled { get; set; }
}

public sealed class AimPreferences
{
   public TargetAimMode Mode { get; set; }
}

// Writes go to a temporary file that then replaces the destination.
public static class Files
{
   public static string DefaultFolder => Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorpedoControl");
   /// <summary>
   /// The getter is private, so callers only install the resolver. A null resolver, or one that
   /// returns null, falls back to DefaultFolder.
   /// </summary>
   public static Func<string?>? GameFolderResolver { private get; set; }
   public static string Folder => GameFolderResolver?.Invoke() ?? DefaultFolder;

   /// <summary>
   /// Only the listed exchange names follow the resolver. For example, At("lease") is lease.json in
   /// the resolved game folder, while any other name always lands in DefaultFolder, whatever the
   /// resolver returns.
   /// </summary>
   public static string At(string name) => Path.Combine(name is "snapshot" or "lease" or "command" or "camera-request" or "camera-status" or "torpedo-build-times" or "blueprint-export" or "blueprint-result" ? Folder : DefaultFolder, name + ".json");

   public static T Read<T>(string name)
   {
      // A missing preference file is served from FactoryDefaults.Read instead of disk. Any other
      // missing file fails in the FileStream constructor with FileNotFoundException.
      if (!File.Exists(At(name)) && FactoryDefaults.IsPreference(name))
         return FactoryDefaults.Read<T>(name);
      // Sharing ReadWrite and Delete lets another writer replace or delete the file while this
      // read is open.
      using var stream = new FileStream(At(name), FileMode.Open, FileAccess.Read,
         FileShare.ReadWrite | FileShare.Delete);
      // A file containing JSON null is reported as an IOException. Malformed JSON throws from the
      // deserializer instead.
      var value = JsonSerializer.Deserialize<T>(stream); if (value is null) throw new IOException("Пустой файл");
      return value;
   }

   public static void Write<T>(string name, T value)
   {
      // Creating the directory on every write lets the first write into a fresh folder succeed.
      var path = At(name); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      var text = JsonSerializer.Serialize(value);
      // The GUID gives each call its own temporary file, so concurrent writers never overwrite
      // each other's partial text.
      var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try
      {
         File.WriteAllText(temporary, text);
         // File.Replace needs an existing destination, so the first write of a name uses File.Move
         // instead.
         if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
      }
      finally { if (File.Exists(temporary)) File.Delete(temporary); }
   }
}

public sealed class FlightPreferences { public FlightMode Mode { get; set; } }

// X is right, Y is forward, Vertical is along Right × Forward.
public static class RadarMath
{
   public static (double X, double Y, double Vertical, double Distance) Project(Snapshot s, GridInfo g) => Project(s, g.X, g.Y, g.Z);
   public static (double X, double Y, double Vertical, double Distance) Project(Snapshot s, PlayerInfo p) => Project(s, p.X, p.Y, p.Z);
   static (double X, double Y, double Vertical, double Distance) Project(Snapshot s, double px, double py, double pz)
   {
      var dx = px - s.PlayerX; var dy = py - s.PlayerY; var dz = pz - s.PlayerZ;
      // (ux, uy, uz) is Right × Forward, the axis that becomes the Vertical coordinate.
      var ux = s.RightY * s.ForwardZ - s.RightZ * s.ForwardY;
      var uy = s.RightZ * s.ForwardX - s.RightX * s.ForwardZ;
      var uz = s.RightX * s.ForwardY - s.RightY * s.ForwardX;
      // Each coordinate is a dot product of the offset from the player with one axis. Example:
      // player at the origin, Right (1,0,0) and Forward (0,1,0) give u = (0,0,1), so a point at
      // (3,4,12) projects to X 3, Y 4, Vertical 12 and Distance 13. Distance ignores the axes
      // entirely.
      return (dx * s.RightX + dy * s.RightY + dz * s.RightZ,
         dx * s.ForwardX + dy * s.ForwardY + dz * s.ForwardZ,
         dx * ux + dy * uy + dz * uz, Math.Sqrt(dx * dx + dy * dy + dz * dz));
   }
}

// Piloted enemies come first; the most dangerous mode then prefers larger grids
// before nearer ones. Id only makes the choice stable across refreshes.
public static class Targeting
{
   public static GridInfo? Choose(IEnumerable<GridInfo> grids, bool mostDangerous, long excludedId,
      EnemyContactFilters? filters = null)
   {
      // Grids with a non-finite or negative Distance are dropped, as is excludedId. Ordering
      // descending by HasPilot puts true before false.
      var candidates = grids.Where(g => g.IsEnemy
         && (filters is null ? g.HasPower != false : filters.Allows(g))
         && g.Id != excludedId && double.IsFinite(g.Distance) && g.Distance >= 0)
         .OrderByDescending(g => g.HasPilot);
      // Example: grid A, piloted with 50 blocks at 900 m, beats grid B, unpiloted with 400 blocks
      // at 100 m, in both modes, because the pilot ordering comes first. An empty candidate set
      // yields null.
      return mostDangerous
         ? candidates.ThenByDescending(g => g.BlockCount).ThenBy(g => g.Distance).ThenBy(g => g.Id).FirstOrDefault()
         : candidates.ThenBy(g => g.Distance).ThenBy(g => g.Id).FirstOrDefault();
   }
}

public sealed class LaunchScheduler
{
   string session = "";
   /// <summary>
   /// Maps each remote Id to the time Next last returned it. That time drives the
   /// least-recently-attempted ordering.
   /// </summary>
   readonly Dictionary<long, DateTime> attempted = new();
   int attempts;
   public bool Enabled { get; private set; }
   public DateTime NextAt { get; private set; }
   public int AttemptedCount => attempts;
   public double IntervalSeconds { get; set; } = 10;
   public double MaximumLaunchDistance { get; set; } = double.PositiveInfinity;

   /// <summary>
   /// Passing the current session changes nothing. A new session clears the attempt history and
   /// count and disables launching until Start is called again.
   /// </summary>
   public void ResetSession(string value)
   {
      if (value == session) return;
      session = value; attempted.Clear(); attempts = 0; Enabled = false;
   }
   /// <summary>
   /// Setting NextAt to now lets the very next call to Next launch at once.
   /// </summary>
   public void Start(DateTime now) { Enabled = true; NextAt = now; }
   public void Stop() => Enabled = false;
   public LaunchCandidate? Next(Snapshot snapshot, long targetId, DateTime now)
   {
      // Next returns null without touching any state when the scheduler is disabled or not yet
      // due. It does the same when the snapshot lacks automatic-launch support, belongs to another
      // session, is stale, or does not contain the target grid.
      if (!Enabled || now < NextAt || !snapshot.SupportsAutomaticLaunch || snapshot.Session != session
         || Math.Abs((now - snapshot.Utc).TotalSeconds) >= 3
         || !snapshot.Grids.Any(g => g.Id == targetId)) return null;
      var candidate = snapshot.Candidates.Where(c => c.Ready && c.Warheads > 0 && c.GridId != targetId
            && !snapshot.ActiveRemoteIds.Contains(c.RemoteId)
            && InRange(snapshot, c, targetId, MaximumLaunchDistance))
         // Least recently attempted remote first, then by Id.
         .OrderBy(c => attempted.GetValueOrDefault(c.RemoteId, DateTime.MinValue)).ThenBy(c => c.RemoteId).FirstOrDefault();
      if (candidate is null) return null;
      // The clamp keeps the interval between 0.5 s and 3600 s. For example, IntervalSeconds 0
      // waits 0.5 s, 10 waits 10 s, and 5000 waits 3600 s.
      attempted[candidate.RemoteId] = now; attempts++; NextAt = now.AddSeconds(Math.Clamp(IntervalSeconds, .5, 3600));
      return candidate;
   }
   // An unlimited maximum allows every launch; a finite one needs radar
   // telemetry and both grids in the snapshot.
   public static bool InRange(Snapshot snapshot, LaunchCandidate candidate, long targetId, double maximum)
   {
      if (double.IsPositiveInfinity(maximum)) return true;
      if (!snapshot.HasRadarTelemetry || !double.IsFinite(maximum) || maximum < 0) return false;
      var carrier = snapshot.Grids.FirstOrDefault(g => g.Id == candidate.GridId);
      var target = snapshot.Grids.FirstOrDefault(g => g.Id == targetId);
      if (carrier is null || target is null) return false;
      var dx = carrier.X - target.X; var dy = carrier.Y - target.Y; var dz = carrier.Z - target.Z;
      var squared = dx * dx + dy * dy + dz * dz;
      // Comparing squared lengths avoids a square root. Example: carrier at (0,0,0), target at
      // (300,400,0), maximum 500 gives 250000 ≤ 250000, so the launch is in range. A square that
      // overflows to infinity is out of range.
      return double.IsFinite(squared) && squared <= maximum * maximum;
   }
}

public static class LaunchSelection
{
   /// <summary>
   /// Duplicate remote Ids keep their first candidate in snapshot order. The result is sorted by
   /// carrier grid distance, and carriers missing from Grids sort last at double.MaxValue.
   /// </summary>
   public static List<LaunchCandidate> ChooseAll(Snapshot snapshot, long targetId)
      => snapshot.Candidates.Where(c => c.Ready && c.Warheads > 0 && c.GridId != targetId
            && !snapshot.ActiveRemoteIds.Contains(c.RemoteId))
         .GroupBy(c => c.RemoteId).Select(g => g.First())
         .OrderBy(c => snapshot.Grids.FirstOrDefault(g => g.Id == c.GridId)?.Distance ?? double.MaxValue)
         .ThenBy(c => c.RemoteId).ToList();
   /// <summary>
   /// The preferred remote wins only if it passes the same filters. Otherwise the nearest carrier
   /// wins, with RemoteId breaking ties.
   /// </summary>
   public static LaunchCandidate? Choose(Snapshot snapshot, long targetId, long preferredId)
      => snapshot.Candidates.Where(c => c.Ready && c.Warheads > 0 && c.GridId != targetId
            && !snapshot.ActiveRemoteIds.Contains(c.RemoteId))
         .OrderBy(c => c.RemoteId == preferredId ? 0 : 1)
         .ThenBy(c => snapshot.Grids.FirstOrDefault(g => g.Id == c.GridId)?.Distance ?? double.MaxValue)
         .ThenBy(c => c.RemoteId).FirstOrDefault();
}

public static class TargetPowerRules
{
   /// <summary>
   /// True for a command that neither stops, launches all nor runs automatically and names no
   /// remote or merge. A default new Command qualifies.
   /// </summary>
   public static bool IsIsolated(Command command)
      => !command.Stop && !command.LaunchAll && !command.Automatic
         && command.RemoteId == 0 && command.MergeId == 0;

   /// <summary>
   /// Checks run in order: unknown action, then a zero target, then missing power sources. The
   /// empty string is returned only when all three pass.
   /// </summary>
   public static string Failure(TargetPowerAction action, long target, bool hasSources)
      => action is not (TargetPowerAction.Off or TargetPowerAction.On) ? "Неизвестная команда питания"
         : target == 0 ? "Выберите корабль" : hasSources ? "" : "На выбранном гриде нет источников питания";
}

public static class RadarVisibility
{
   public static bool IsOnMap(Snapshot snapshot, GridInfo grid, double radius, EnemyContactFilters? filters = null)
      => (filters is null ? grid.HasPower != false : filters.Allows(grid))
         && IsWithinRange(snapshot, grid, radius);
   /// <summary>
   /// A grid counts as in range only with radar telemetry and a finite positive radius. Its
   /// reported distance and its projected distance must also be finite.
   /// </summary>
   public static bool IsWithinRange(Snapshot snapshot, GridInfo grid, double radius)
      => snapshot.HasRadarTelemetry && double.IsFinite(radius) && radius > 0
         && double.IsFinite(grid.Distance) && grid.Distance <= radius
         // Both the reported and the projected distance must lie within the radius.
         && RadarMath.Project(snapshot, grid).Distance is var distance
         && double.IsFinite(distance) && distance <= radius;
   public static bool IsEnemyOnMap(Snapshot snapshot, GridInfo grid, double radius, EnemyContactFilters? filters = null)
      => grid.IsEnemy && IsOnMap(snapshot, grid, radius, filters);
   /// <summary>
   /// This applies the same checks as IsWithinRange to a player, with no power or filter test.
   /// </summary>
   public static bool IsPlayerOnMap(Snapshot snapshot, PlayerInfo player, double radius)
      => snapshot.HasRadarTelemetry && double.IsFinite(radius) && radius > 0
         && double.IsFinite(player.Distance) && player.Distance <= radius
         && RadarMath.Project(snapshot, player).Distance is var distance && double.IsFinite(distance) && distance <= radius;
}

// A 2 s, 22.05 kHz 16-bit mono siren sweeping 390-910 Hz, generated in memory.
public static class SirenWave
{
   public static byte[] Create()
   {
      using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true);
      // The RIFF size is 36 header bytes plus 88200 data bytes, which is 44100 samples of 2 bytes
      // each.
      writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + 88200);
      writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
      // Byte rate 44100 is 22050 samples per second times 2 bytes, and block align is 2 bytes per
      // mono 16-bit frame.
      writer.Write(22050); writer.Write(44100); writer.Write((short)2); writer.Write((short)16);
      writer.Write(System.Text.Encoding.ASCII.GetBytes("data")); writer.Write(88200);
      double phase = 0; for (var index = 0; index < 44100; index++)
      {
         // A 25 ms linear fade at both ends. For example, at 0.0125 s the envelope is 0.5.
         var seconds = index / 22050.0; var envelope = Math.Min(1, Math.Min(seconds / .025, (2 - seconds) / .025));
         // The sine has a one-second period, so the 2 s clip sweeps up and down twice.
         var frequency = 650 + 260 * Math.Sin(2 * Math.PI * seconds);
         // Accumulating phase, rather than computing sin(2π·f·t), keeps the waveform continuous
         // while the frequency changes. Amplitude is 22% of full scale.
         phase += 2 * Math.PI * frequency / 22050; writer.Write((short)(Math.Sin(phase) * 32767 * .22 * envelope));
      }
      writer.Flush(); return stream.ToArray();
   }
}
