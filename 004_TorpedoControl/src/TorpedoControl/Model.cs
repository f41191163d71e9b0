/*
 * Defines the JSON-serialized data that the other classes read: Snapshot holds world state, radar
 * frame and launch candidates, while Command, Lease and the preference classes hold instructions
 * and settings. Files maps each name to a .json path, choosing between a resolvable exchange
 * folder and the local application-data folder. It reads with sharing that tolerates concurrent
 * writers and writes through a temporary file that then replaces the target in one step.
 */
using System.Linq;
using System.Text.Json;

namespace TorpedoControl;

public sealed class BlockInfo {
  public long Id { get; set; }
  public string Name { get; set; } = "";
  public override string ToString() => $"{Name} [{Id}]";
}
public sealed class GridInfo {
  public long Id { get; set; }
  public string Name { get; set; } = "";
  public bool Static { get; set; }
  public double Distance { get; set; }
  public double X { get; set; }
  public double Y { get; set; }
  public double Z { get; set; }
  public bool IsEnemy { get; set; }
  public string Ownership { get; set; } = "Не определено";
  public bool HasPilot { get; set; }
  /// <summary>
  /// Null means unknown. RadarHudRules only counts true as present.
  /// </summary>
  public bool? HasWeapons { get; set; }
  public bool? HasCockpit { get; set; }
  public bool CanControlPower { get; set; }
  public int PowerSources { get; set; }
  public int EnabledPowerSources { get; set; }
  public List<BlockInfo> Remotes { get; set; } = [];
  public List<BlockInfo> Merges { get; set; } = [];
  /// <summary>
  /// Null is read differently elsewhere: RadarVisibility hides only false, while RadarHudRules
  /// requires true.
  /// </summary>
  public bool? HasPower { get; set; }
  public int BlockCount { get; set; }
  public int WarheadCount { get; set; }
  public override string ToString() => $"{Name} — {Distance:N0} м [{Id}]";
}
public sealed class PlayerInfo {
  public long Id { get; set; }
  public string Name { get; set; } = "";
  public bool IsEnemy { get; set; }
  public bool IsDead { get; set; }
  public double Distance { get; set; }
  public double X { get; set; }
  public double Y { get; set; }
  public double Z { get; set; }
}
public sealed class Snapshot {
    /// <summary>
    /// A mismatch with LaunchScheduler's current session blocks automatic launches.
    /// </summary>
    public string Session { get; set; } = "";
  /// <summary>
  /// Defaults to creation time. LaunchScheduler ignores snapshots stamped 3 s or more from its own
  /// clock.
  /// </summary>
  public DateTime Utc { get; set; } = DateTime.UtcNow;
  public string World { get; set; } = "";
  public bool Active { get; set; }
  public int ActiveCount { get; set; }
  public bool SupportsAutomaticLaunch { get; set; }
  public bool CommandAccepted { get; set; }
  public string State { get; set; } = "Ожидание мира";
  public double Distance { get; set; }
  public double Speed { get; set; }
  /// <summary>
  /// When false, radar visibility checks and range-limited launches reject every grid.
  /// </summary>
  public bool HasRadarTelemetry { get; set; }
  /// <summary>
  /// The player position is the origin for RadarMath.Project. The Right and Forward vectors below
  /// are its axes, and Up is derived from them rather than stored.
  /// </summary>
  public double PlayerX { get; set; }
  public double PlayerY { get; set; }
  public double PlayerZ { get; set; }
  public double RightX { get; set; }
  public double RightY { get; set; }
  public double RightZ { get; set; }
  public double ForwardX { get; set; }
  public double ForwardY { get; set; }
  public double ForwardZ { get; set; }
  public string CommandId { get; set; } = "";
  public List<FlightInfo> Flights { get; set; } = [];
  /// <summary>
  /// Remotes listed here are excluded from every launch selection.
  /// </summary>
  public List<long> ActiveRemoteIds { get; set; } = [];
  public List<LaunchCandidate> Candidates { get; set; } = [];
  public List<GridInfo> Grids { get; set; } = [];
  public List<PlayerInfo> Players { get; set; } = [];
  /// <summary>
  /// This is a shallow copy, so every list except Grids stays shared with the original. Changing
  /// Candidates on the copy changes both.
  /// </summary>
  public Snapshot WithGrids(IEnumerable<GridInfo> grids) {
    var copy = (Snapshot)MemberwiseClone();
    copy.Grids = grids.ToList();
    return copy;
  }
}
public sealed class Command {
  /// <summary>
  /// Each new command gets a fresh 32-hex-digit identifier without hyphens.
  /// </summary>
  public string Id { get; set; } = Guid.NewGuid().ToString("N");
  public string Session { get; set; } = "";
  public DateTime Utc { get; set; } = DateTime.UtcNow;
  public double Speed { get; set; } = 90;
  public bool Stop { get; set; }
  public TargetPowerAction Power { get; set; }
  public TargetAimMode AimMode { get; set; }
  public FlightMode FlightMode { get; set; }
  public DepartureDirection DepartureDirection { get; set; }
  public bool CenterDepartureOnCarrier { get; set; }
  public bool Automatic { get; set; }
  public bool LaunchAll { get; set; }
  public bool Detached { get; set; }
  public long RemoteId { get; set; }
  public long MergeId { get; set; }
  public long TargetId { get; set; }
}
public sealed class LaunchCandidate {
  public long GridId { get; set; }
  public long RemoteId { get; set; }
  public long MergeId { get; set; }
  public int Warheads { get; set; }
  public bool Detached { get; set; }
  public bool Ready { get; set; }
  public List<long> CarrierRemoteIds { get; set; } = [];
  public string CarrierKind { get; set; } = "unknown";
  public string Name { get; set; } = "";
  public string Reason { get; set; } = "";
}
public sealed class Lease {
  public string Session { get; set; } = "";
  public DateTime Utc { get; set; } = DateTime.UtcNow;
  public long TargetId { get; set; }
  public List<long>? RadarContacts { get; set; }
}
public sealed class SalvoPreferences { public bool Enabled { get; set; } }
public sealed class AimPreferences { public TargetAimMode Mode { get; set; } }

public static class Files {
  public static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorpedoControl");
  /// <summary>
  /// This is write-only. When it is set and returns non-null, its result replaces DefaultFolder for
  /// the shared exchange files.
  /// </summary>
  public static Func<string>? GameFolderResolver { private get; set; }
  public static string Folder => GameFolderResolver?.Invoke() ?? DefaultFolder;
  /// <summary>
  /// Only the eight listed names resolve under Folder, and every other name stays in DefaultFolder.
  /// For example, "lease" becomes Folder/lease.json, while "x" becomes DefaultFolder/x.json.
  /// </summary>
  public static string At(string name) => Path.Combine(name is "snapshot" or "lease" or "command" or "camera-request" or "camera-status" or "torpedo-build-times" or "blueprint-export" or "blueprint-result" ? Folder : DefaultFolder, name + ".json");
  public static T Read<T>(string name) {
    // A missing preference file falls back to FactoryDefaults. Any other missing file throws when
    // the stream opens.
    if (!File.Exists(At(name)) && FactoryDefaults.IsPreference(name))
      return FactoryDefaults.Read<T>(name, null)!;
    // ReadWrite and Delete sharing let another process rewrite or replace the file while it is
    // being read.
    using var stream = new FileStream(At(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    // A file containing JSON null deserializes to null and is reported as an IOException.
    return JsonSerializer.Deserialize<T>(stream) ?? throw new IOException("Пустой файл");
  }
  public static void Write<T>(string name, T value) {
    var target = At(name);
    var directory = Path.GetDirectoryName(target)!;
    Directory.CreateDirectory(directory);
    // A unique temp name next to the target keeps Replace and Move on one volume and stops
    // parallel writers colliding.
    var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      File.WriteAllText(temp, JsonSerializer.Serialize(value));
      // File.Replace needs an existing target, so the first write uses Move instead.
      if (File.Exists(target)) File.Replace(temp, target, null);
      else File.Move(temp, target);
    } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
}
public sealed class FlightPreferences { public FlightMode Mode { get; set; } }
