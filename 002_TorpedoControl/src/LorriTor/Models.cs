/*
 * Holds the plain data types that the program serializes to XML, along with small static rule
 * helpers that filter, format and compute over them. Settings is loaded and then forced into safe
 * ranges by Validate. Snapshot gathers per-world state (asteroids, ores, resource markers, ships,
 * bases, inventories, printer and autopilot status) into one object graph. Files resolves one
 * folder and reads or writes any of these types there; each write goes to a temporary file that is
 * then swapped into place. RefiningCalculator turns a BaseResources record into a per-recipe
 * refining plan with an overall duration.
 */
namespace LorriTor;

using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// User options stored as XML. The field initializers supply the defaults, and Validate must run
/// after loading because a deserialized file can hold out-of-range or non-finite numbers.
/// </summary>
public sealed class Settings
{
    public bool Enabled = true;
    public long RemoteControllerId;
    public string RemoteControllerWorld = "";
    public double MinimumBatteryPercent = 15;
    public double MinimumHydrogenPercent = 85;
    public bool MiningVeinsOnly = true;
    public bool MiningAllowUncovered;
    public bool MiningAutoDock;
    public List<DockConnectorChoice> DockConnectors = [];
    public List<long> FleetMembers = [];
    public string FleetWorld = "";
    public double FleetGap = 50;
    public FleetPattern FleetPattern;
    /// <summary>
    /// The default 127 sets exactly the low seven bits, which are the bits Validate keeps.
    /// </summary>
    public int InventoryCategoryMask = 127;
    public string PrinterWorld = "";
    public double PrinterFeed = .2;
    public double RadiusMeters = 5000;
    public double BudgetMilliseconds = 2;
    public int ScanLod = 2;
    public int OreCalculatorColumns;
    public bool EspEnabled = true;
    public long PrinterRemoteId;
    public long PrinterProjectorId;
    public long PrinterWallId;
    public PrinterBackend PrinterBackend;
    public long PrinterProgramId;
    public bool HighlightOwn = true;
    public int MaxAsteroids;
    public bool EspOreMarkers;
    public bool ShowResources;
    public bool HighlightBlocks;
    public bool HighlightEnemies;
    public bool HighlightNeutral;
    public bool AreaWelding;
    public bool AreaWeldProjections;
    public bool AutoAreaWelding;
    public bool HighlightUnfinishedOnly;
    public bool AreaWeldSupply;
    public bool RefillTurrets;
    public long AreaWeldSupplyGrid;
    public string AreaWeldSupplyReset = "";
    public bool ShipsEnabled = true;
    public string EspFilter = "";
    public List<string> HighlightTypes;
    public bool EspFilterOnly;
    public long RescanToken;

    /// <summary>
    /// Each ranged number is clamped, but a NaN or infinity is first replaced by the field's
    /// default, because Math.Clamp passes NaN through unchanged. For example, FleetGap 5 becomes
    /// 10, 3000 becomes 2000, and NaN becomes 50.
    /// </summary>
    public void Validate()
    {
        FleetGap = double.IsFinite(FleetGap) ? Math.Clamp(FleetGap, 10, 2000) : 50;
        // A numeric enum value from XML that names no member falls back to Wedge.
        if (!Enum.IsDefined(FleetPattern)) FleetPattern = FleetPattern.Wedge;
        // A null list becomes empty, zero ids are dropped, and duplicates are removed while
        // first-seen order is kept.
        FleetMembers = (FleetMembers ?? []).Where(id => id != 0).Distinct().ToList();
        // Keeps bits 0–6 only (2^7 − 1 = 127), so 255 becomes 127.
        InventoryCategoryMask &= (int)Math.Pow(2, 7) - 1;
        PrinterFeed = double.IsFinite(PrinterFeed) ? Math.Clamp(PrinterFeed, .01, 5) : .2;
        MinimumBatteryPercent = double.IsFinite(MinimumBatteryPercent) ? Math.Clamp(MinimumBatteryPercent, 0, 100) : 15;
        MinimumHydrogenPercent = double.IsFinite(MinimumHydrogenPercent) ? Math.Clamp(MinimumHydrogenPercent, 0, 100) : 85;
        RadiusMeters = double.IsFinite(RadiusMeters) ? Math.Clamp(RadiusMeters, 100, 50000) : 5000;
        BudgetMilliseconds = double.IsFinite(BudgetMilliseconds) ? Math.Clamp(BudgetMilliseconds, .25, 5) : 2;
        // Only a lower bound applies, and 0 is allowed.
        MaxAsteroids = Math.Max(0, MaxAsteroids);
        ScanLod = Math.Clamp(ScanLod, 0, 2);
        // A null filter becomes empty, and surrounding whitespace is stripped.
        EspFilter = (EspFilter ?? "").Trim();
    }
}

/// <summary>
/// Each new request gets a fresh 32-hex-digit id without dashes and its creation time in UTC.
/// </summary>
public sealed class PrinterSupplyRequest
{
    public string Id = Guid.NewGuid().ToString("N"), Session = "";
    public long ProjectorId, WallId;
    public DateTime Utc = DateTime.UtcNow;
}

public sealed class PrinterComponentStock
{
    public string Id = "", Name = "";
    public double Needed, Available;
    /// <summary>
    /// The shortfall never goes below zero: needed 10 with 14 available gives 0.
    /// </summary>
    public double Missing => Math.Max(0, Needed - Available);
    /// <summary>
    /// A need of zero or less counts as fully supplied (100). Otherwise the ratio is capped to
    /// 0–100, so 3 available of 4 needed gives 75.
    /// </summary>
    public double Percent => Needed <= 0 ? 100 : Math.Clamp(Available / Needed * 100, 0, 100);
}

public sealed class PrinterSupplyStatus
{
    public bool Supported, Checking, Complete;
    public string State = "Ожидание проверки компонентов", Base = "";
    public long ProjectorId, WallId;
    public DateTime Utc;
    public int Errors, Blocks, Inventories;
    public List<PrinterComponentStock> Components = [];
}

public sealed class Snapshot
{
    public int Version = 3;
    public bool BlockHighlightSupported;
    public bool ServerInfoSupported;
    public DateTime Utc = DateTime.UtcNow;
    public string Status = "Ожидание игрового мира", World = "", EspStatus = "";
    public ServerConnection? Server;
    public PrinterStatus Printer = new();
    public AutopilotStatus Autopilot = new();
    public int LoadedAsteroids;
    public double RadiusMeters;
    public int ScanLod;
    public bool OreCalculatorSupported, InventoryFillSupported, InventoryCategoriesSupported;
    public List<AsteroidInfo> Asteroids = [];
    public List<OreInfo> Ores = [];
    public List<ResourceMarkerInfo> ResourceMarkers = [];
    public List<ShipInfo> Ships = [];
    public string OreCalculatorStatus = "";
    public List<BaseResources> Bases = [];
    public string InventoryFillStatus = "";
    public List<InventoryGroup> InventoryGroups = [];
    public List<string> BlockHighlightTypes = [];
    public string BlockHighlightStatus = "";
    public string AreaWeldingStatus = "";
    public string TurretRefillStatus = "";
    public List<BlockSupplyShipInfo> BlockSupplyShips = [];
}

public sealed class BlockSupplyShipInfo
{
    public long Id;
    public string Name = "";
    public override string ToString() => Name;
}

public sealed class InventoryGroup
{
    public long Id;
    public string Name = "";
    public bool IsStation;
    public double DistanceMeters;
    public List<InventoryFill> Inventories = [];
    public DateTime Utc;
    public int Errors;
    /// <summary>
    /// The display text adds a base or ship tag, chosen by IsStation.
    /// </summary>
    public override string ToString() => Name + (IsStation ? " • база" : " • корабль");
}

public sealed class InventoryFill
{
    public long BlockId;
    public string Name = "", GridName = "";
    public InventoryCategory Category;
    public int Index;
    public double UsedM3, CapacityM3;
    /// <summary>
    /// A capacity of zero or less reports 0 % instead of dividing by zero; otherwise the result is
    /// capped to 0–100.
    /// </summary>
    public double Percent => CapacityM3 <= 0 ? 0 : Math.Clamp(UsedM3 / CapacityM3 * 100, 0, 100);
}

public sealed class ServerConnection
{
    public string Name = "", Address = "";
    public ulong LobbyId;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a nonzero LobbyId alone makes the connection
    /// valid. Otherwise Address must be non-blank, at most 1024 characters long, and free of
    /// control characters.
    /// </summary>
    public bool Valid()
    {
        return LobbyId != 0 || !string.IsNullOrWhiteSpace(Address) && Address.Length <= 1024 &&
            !Address.Any(char.IsControl);
    }

    /// <summary>
    /// Invalid data yields an empty array. A nonzero lobby id takes precedence over an address and
    /// is formatted with the invariant culture.
    /// </summary>
    public string[] LaunchArguments()
    {
        return !Valid() ? []
            : LobbyId == 0 ? ["+connect", Address]
            : ["+connect_lobby", LobbyId.ToString(System.Globalization.CultureInfo.InvariantCulture)];
    }
}

public sealed class TechCounts
{
    public double Tech2x, Tech4x, Tech8x;
    /// <summary>
    /// Subtype matching is exact and case-sensitive, and any other subtype is silently ignored.
    /// </summary>
    public void Add(string subtype, double amount)
    {
        if (subtype == "Tech2x") Tech2x += amount;
        else if (subtype == "Tech4x") Tech4x += amount;
        else if (subtype == "Tech8x") Tech8x += amount;
    }
    /// <summary>
    /// N0 rounds each count to a whole number and uses the current culture's group separators.
    /// </summary>
    public string Summary() => $"T2 {Tech2x:N0} / T4 {Tech4x:N0} / T8 {Tech8x:N0}";
}

public sealed class ShipInfo
{
    public long Id;
    public string Name = "";
    public bool IsStation;
    public double X, Y, Z, DistanceMeters;
    public int BlocksRead, BlocksTotal, InventoriesRead, Errors;
    public DateTime Utc;
    public bool Complete;
    public TechCounts Inventory = new(), Mounted = new(), Stockpile = new();
    public string Status = "";
    /// <summary>
    /// True when any of the nine counters across the three locations is positive.
    /// </summary>
    public bool HasTechnologies => Inventory.Tech2x > 0 || Inventory.Tech4x > 0 || Inventory.Tech8x > 0 ||
        Mounted.Tech2x > 0 || Mounted.Tech4x > 0 || Mounted.Tech8x > 0 ||
        Stockpile.Tech2x > 0 || Stockpile.Tech4x > 0 || Stockpile.Tech8x > 0;
}

public sealed class AsteroidInfo
{
    public long Id;
    public string Name = "", Status = "";
    public double Progress, X, Y, Z, DistanceMeters;
    public int ScanLod;
    public long SamplesRead, SkippedChunks;
    public double ScanMilliseconds;
}

public sealed class OreInfo
{
    public long AsteroidId;
    public string Asteroid = "", Ore = "";
    public double VolumeM3, DistanceMeters, X, Y, Z, Progress;
    public bool Complete;
    public int ScanLod;
}

public sealed class ResourceMarkerInfo
{
    public long AsteroidId;
    public string Ore = "";
    public double X, Y, Z;
    public int ScanLod;
}

public static class ResourceRules
{
    public const double Range = 800;
    public const int PublishedLimit = 128, DrawLimit = 64;
    /// <summary>
    /// Takes the squared distance so callers can skip the square root. The cutoff is 800² = 640000,
    /// so 700 is visible while exactly 800, negative values and NaN are not.
    /// </summary>
    public static bool Visible(double distanceSquared) =>
        double.IsFinite(distanceSquared) && distanceSquared >= 0 && distanceSquared < Range * Range;
    /// <summary>
    /// Buckets a coordinate into cells 32 units wide. Flooring sends negatives down, so 31.9 → 0
    /// and −0.1 → −1.
    /// </summary>
    public static long Cell(double coordinate) => (long)Math.Floor(coordinate / 32);
    /// <summary>
    /// Scales by 0.008 per unit of distance and clamps to 2–6: 100 → 2, 500 → 4, 1000 → 6.
    /// </summary>
    public static double RingRadius(double distance) => Math.Clamp(distance * .008, 2, 6);
}

public static class OreRules
{
    /// <summary>
    /// Blank names, and "Stone" in any letter case with surrounding spaces ignored, are not ores.
    /// </summary>
    public static bool IsOre(string name) =>
        !string.IsNullOrWhiteSpace(name) && !name.Trim().Equals("Stone", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Maps known ore ids to Russian display names; unknown ids are returned unchanged.
    /// </summary>
    public static string Name(string ore) => ore switch
    {
        "Iron" => "Железо",
        "Nickel" => "Никель",
        "Cobalt" => "Кобальт",
        "Magnesium" => "Магний",
        "Silicon" => "Кремний",
        "Silver" => "Серебро",
        "Gold" => "Золото",
        "Platinum" => "Платина",
        "Uranium" => "Уран",
        "Ice" => "Лёд",
        _ => ore,
    };
    /// <summary>
    /// The filter is a comma-separated list with blank terms dropped, and an empty list matches
    /// every ore. Otherwise a term matches if it appears, ignoring case, in the display name, the
    /// raw ore id or the asteroid name, so "gold, ice" matches Gold on any asteroid.
    /// </summary>
    public static bool Matches(OreInfo ore, string filter)
    {
        if (!IsOre(ore.Ore))
            return false;
        var requested = (filter ?? "").Split(',').Select(term => term.Trim()).Where(term => term.Length > 0).ToArray();
        if (requested.Length == 0)
            return true;
        var value = Name(ore.Ore) + " " + ore.Ore + " " + ore.Asteroid;
        return requested.Any(f => value.Contains(f, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Only 0 and 1 get their own labels; every other value, including negatives, gets the LOD2
    /// label.
    /// </summary>
    public static string Mode(int lod) => lod switch { 0 => "Полный LOD0", 1 => "Сбалансированный LOD1", _ => "Быстрый LOD2" };
}

public static class Files
{
    /// <summary>
    /// When set and returning a non-null path, this overrides the default folder under the user's
    /// local application data.
    /// </summary>
    public static Func<string>? FolderResolver;
    public static string Folder => FolderResolver?.Invoke()
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorriTor");
    public static string SnapshotPath => Path.Combine(Folder, "snapshot.xml");
    public static string PrinterSupplyPath => Path.Combine(Folder, "printer-supply-request.xml");
    public static string PrinterPath => Path.Combine(Folder, "printer-command.xml");
    public static string AutopilotPath => Path.Combine(Folder, "autopilot.xml");
    public static string FleetAttackTargetPath => Path.Combine(Folder, "fleet-attack-target.xml");
    public static string FleetPreparationPath => Path.Combine(Folder, "fleet-prepare.xml");
    public static string CockpitRecoveryPath => Path.Combine(Folder, "cockpit-control-diagnostic.xml");
    public static string SettingsPath => Path.Combine(Folder, "settings.xml");

    public static T Read<T>(string path)
    {
        // Opens read-only while still letting other handles write, replace or delete the file. A
        // missing file or malformed XML throws to the caller.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return (T)new XmlSerializer(typeof(T)).Deserialize(stream)!;
    }
    /// <summary>
    /// Serializes to a uniquely named temporary file beside the target; CreateNew refuses to reuse
    /// an existing name. The file is then swapped in with File.Replace, or moved when no target
    /// exists yet. The finally block deletes the temporary file only if serialization or the swap
    /// failed, since after success it no longer exists.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

public sealed class ResourceAmount
{
    public string Id = "", Name = "", Kind = "";
    public double Amount;
}

public sealed class RefiningRecipe
{
    public string Id = "", Name = "";
    public double Seconds;
    public List<ResourceAmount> Inputs = [];
    public List<ResourceAmount> Outputs = [];
}

public sealed class RefineryCapacity
{
    public string Name = "";
    public double Speed, Efficiency;
    public List<string> Recipes = [];
}

public sealed class BaseResources
{
    public long Id;
    public string Name = "";
    public double Distance;
    public int Inventories, Errors, Refineries;
    public DateTime Utc;
    public List<ResourceAmount> Stock = [];
    public List<RefiningRecipe> Recipes = [];
    public List<RefineryCapacity> Machines = [];
    public override string ToString() => $"{Name} — {Distance:N0} м";
}

public sealed class RefiningEstimate
{
    public string Ore = "", Result = "";
    /// <summary>
    /// Seconds starts at −1, and the leftover-ore rows added by Calculate keep that value, so they
    /// carry no time estimate.
    /// </summary>
    public double Amount, Seconds = -1;
    public int Machines;
    public List<ResourceAmount> Outputs = [];
}

public sealed class RefiningPlan
{
    public List<RefiningEstimate> Rows = [];
    public double Seconds;
}

public static class RefiningCalculator
{
    /// <summary>
    /// Builds a greedy plan. Recipes are visited in ordinal Id order, and each consumes as many
    /// cycles (fractions allowed) as its scarcest input permits, so earlier recipes take shared ore
    /// first. Leftover ore becomes rows with no recipe. The plan duration is the largest total busy
    /// time of any machine, which treats machines as running in parallel and each machine's recipes
    /// as running back to back.
    /// </summary>
    public static RefiningPlan Calculate(BaseResources data)
    {
        var result = new RefiningPlan();
        // Only positive, finite ore amounts count, and amounts sharing an id are summed.
        var remaining = data.Stock.Where(s => s.Kind == "Ore" && double.IsFinite(s.Amount) && s.Amount > 0)
            .GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.Sum(s => s.Amount));
        // The first stock entry for each id supplies the display name for leftover rows.
        var first = data.Stock.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
        var machineBusy = new Dictionary<RefineryCapacity, double>();
        foreach (var recipe in data.Recipes.OrderBy(r => r.Id, StringComparer.Ordinal))
        {
            // Skips recipes with a non-positive or non-finite time, empty input or output lists,
            // any non-ore input, or any non-ingot output.
            if (!double.IsFinite(recipe.Seconds) || recipe.Seconds <= 0 || recipe.Inputs.Count == 0 || recipe.Outputs.Count == 0 || recipe.Inputs.Any(i => i.Kind != "Ore" || !double.IsFinite(i.Amount) || i.Amount <= 0) ||
                recipe.Outputs.Any(o => o.Kind != "Ingot" || !double.IsFinite(o.Amount) || o.Amount <= 0))
                continue;
            // Keeps only machines that list this recipe and have a positive, finite speed and
            // efficiency.
            var machines = data.Machines.Where(m => m.Recipes.Contains(recipe.Id) && double.IsFinite(m.Speed) && m.Speed > 0 && double.IsFinite(m.Efficiency) && m.Efficiency > 0).ToArray();
            if (machines.Length == 0)
                continue;
            // The scarcest input limits the number of cycles: 1000 ore at 100 per cycle gives 10.
            // An input missing from remaining yields 0 and the recipe is skipped, which also
            // guarantees that the indexer in the loop below finds every input.
            var cycles = recipe.Inputs.Min(i => remaining.TryGetValue(i.Id, out var value) ? value / i.Amount : 0);
            if (cycles <= 0)
                continue;
            // Each machine completes Speed / recipe.Seconds cycles per second. Speeds 1 and 2 on a
            // 10 s recipe give 0.3 per second, so 10 cycles take about 33.3 s.
            var speed = machines.Sum(m => m.Speed / recipe.Seconds);
            var seconds = cycles / speed;
            // Speed-weighted mean efficiency: 0.8 at speed 1 and 1.0 at speed 2 give (0.8 + 2.0) /
            // 3 ≈ 0.933.
            var yield = machines.Sum(m => m.Speed * m.Efficiency) / machines.Sum(m => m.Speed);
            var row = new RefiningEstimate
            {
                Ore = string.Join(" + ", recipe.Inputs.Select(i => i.Name)),
                Amount = recipe.Inputs.Sum(i => i.Amount) * cycles,
                Seconds = seconds,
                Machines = machines.Length,
            };
            foreach (var input in recipe.Inputs)
                remaining[input.Id] = Math.Max(0, remaining[input.Id] - input.Amount * cycles);
            foreach (var output in recipe.Outputs)
                row.Outputs.Add(new ResourceAmount { Id = output.Id, Name = output.Name, Kind = "Ingot", Amount = output.Amount * cycles * yield });
            row.Result = string.Join("; ", row.Outputs.Select(o => $"{o.Name}: {o.Amount:N2} кг"));
            foreach (var machine in machines)
                machineBusy[machine] = (machineBusy.TryGetValue(machine, out var busy) ? busy : 0) + seconds;
            result.Rows.Add(row);
        }
        foreach (var left in remaining.Where(p => p.Value > 1e-6))
            result.Rows.Add(new RefiningEstimate { Ore = first[left.Key].Name, Amount = left.Value, Result = "Нет доступного рецепта / переработчика" });
        // If no recipe ran, the plan takes 0 seconds.
        result.Seconds = machineBusy.Count == 0 ? 0 : machineBusy.Values.Max();
        return result;
    }
}
