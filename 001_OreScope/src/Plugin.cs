/*
 * Drives the plugin on each game update. It watches for a world change and reloads settings from
 * disk every 2 s. It keeps one incremental voxel Scan per nearby asteroid and steps them in turn
 * within a millisecond budget. Once a second it builds a Snapshot of scan, ship, inventory,
 * highlight and autopilot state. The snapshot goes to the overlay and to the pending slot, and a
 * 250 ms timer writes whichever snapshot is pending, so snapshots that were never written are
 * replaced. Scan reads voxel storage in 16-cell chunks at a chosen LOD and restarts after edits
 * settle; PrinterGeometry supplies stateless motion and rotation math.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Sandbox.Definitions;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using SpaceEngineers.Game.Entities.Blocks;
using VRage;
using Sandbox.Game.Entities.Blocks;
using System.Collections.Concurrent;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRage.ObjectBuilders;
using VRage.Plugins;
using VRage.Utils;
using VRage.Game.Definitions;
using VRage.Game.Voxels;
using VRage.Voxels;
using VRageMath;

namespace LorriTor;

public sealed class Plugin : IDisposable
{
    /// <summary>
    /// Compared by reference with MySession.Static to detect a world change.
    /// </summary>
    Sandbox.Game.World.MySession session;
    readonly Dictionary<long, Scan> scans = new();
    /// <summary>
    /// An array copy of scans.Values; Discover and Clear keep it in step with scans, and Update
    /// steps it round-robin through turn.
    /// </summary>
    Scan[] schedule = Array.Empty<Scan>();
    System.Threading.Timer writer;
    /// <summary>
    /// The newest snapshot not yet written. It is swapped atomically between the game thread and
    /// the timer thread.
    /// </summary>
    Snapshot pending;
    /// <summary>
    /// 0 or 1; keeps timer callbacks that overlap from writing at the same time.
    /// </summary>
    int writing;
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Due times in clock milliseconds, a monotonic source that wall-clock changes cannot move.
    /// </summary>
    long nextDiscovery, nextPublish, retryAt;
    /// <summary>
    /// The last RescanToken seen; a different value in settings forces all scans to restart.
    /// </summary>
    long lastToken;
    Settings settings = new ();
    string status = "Ожидание игрового мира";
    readonly HudOverlay overlay = new ();
    readonly ShipScanner ships = new ();
    readonly OreCalculatorScanner oreCalculator = new ();
    readonly InventoryFillScanner inventoryFill = new ();
    readonly P3DInspector printerInspector = new ();
    Autopilot autopilot = new ();
    /// <summary>
    /// Masked with int.MaxValue before the modulo, so wrapping past int.MaxValue never gives a
    /// negative index.
    /// </summary>
    int turn;
    /// <summary>
    /// Number of asteroids within the radius before the MaxAsteroids cut.
    /// </summary>
    int loaded;
    /// <summary>
    /// Fleet members are used only when the stored fleet world name matches the current session;
    /// otherwise an empty list is passed.
    /// </summary>
    public FleetShipInfo[] HudMembers => autopilot.HudMembers(settings.FleetWorld == session?.Name ? settings.FleetMembers : Array.Empty<long>());

    public void Init(object gameInstance)
    {
        Directory.CreateDirectory(Files.Folder);
        overlay.Init();
        AreaWelder.Init();
        // The first tick is immediate, then every 250 ms.
        writer = new (_ => Flush(), null, 0, 250);
    }

    void Flush()
    {
        // A nonzero previous value means another Flush is running; this call returns, and a later
        // tick picks up pending.
        if (Interlocked.Exchange(ref writing, 1) != 0)
            return;
        try
        {
            // Takes and clears the slot in one step. A snapshot published after this line waits
            // for the next tick.
            var item = Interlocked.Exchange(ref pending, null);
            if (item != null)
                Files.Write(Files.SnapshotPath, item);
        }
        catch (Exception ex)
        {
            Log(ex);
        }
        finally
        {
            // Releases the guard even when the write throws, so later ticks can still write.
            Volatile.Write(ref writing, 0);
        }
    }

    static void Log(Exception ex)
    {
        try
        {
            // Each entry carries an ISO 8601 UTC timestamp. Errors while logging are swallowed so
            // Log never throws into its caller.
            File.AppendAllText(Path.Combine(Files.Folder, "plugin.log"),
                DateTime.UtcNow.ToString("O") + " " + ex + Environment.NewLine);
        }
        catch
        {
        }
    }

    public void Update()
    {
        var now = clock.ElapsedMilliseconds;
        // After a failure, all work pauses until retryAt, 5 s later.
        if (now < retryAt)
            return;
        try
        {
            if (!ReferenceEquals(session, MySession.Static))
            {
                autopilot.Dispose();
                autopilot = new ();
                BlockHighlights.Clear();
                TurretRefill.Clear();
                Clear(); ships.Clear(); oreCalculator.Clear();
                inventoryFill.Clear();
                printerInspector.Clear();
                session = MySession.Static;
                // Setting both to 0 makes discovery and publishing run in this same call for the
                // new world.
                nextDiscovery = nextPublish = 0;
            }
            autopilot.Update();
            BlockHighlights.Update(settings);
            AreaWelder.Update(settings);
            TurretRefill.Update(settings);
            printerInspector.Update();

            if (now >= nextDiscovery)
            {
                // Settings reload, rescan checks and asteroid discovery run once every 2000 ms.
                nextDiscovery = now + 2000;
                if (File.Exists(Files.SettingsPath))
                {
                    try
                    {
                        var next = Files.Read<Settings>(Files.SettingsPath);
                        next.Validate();
                        // Scans built at the old LOD would mix resolutions, so a LOD change throws
                        // them all away. A settings file that cannot be read or validated is
                        // logged, and the previous settings are kept.
                        if (next.ScanLod != settings.ScanLod)
                            Clear();
                        settings = next;
                    }
                    catch (Exception ex)
                    {
                        Log(ex);
                    }
                }
                if (lastToken != settings.RescanToken)
                {
                    Clear();
                    lastToken = settings.RescanToken;
                }
                // With no character, no session or scanning turned off, all scans are dropped
                // instead of kept.
                if (session != null && session.LocalCharacter != null && settings.Enabled)
                    Discover(session.LocalCharacter.PositionComp.GetPosition());
                else if (!settings.Enabled || session == null || session.LocalCharacter == null)
                    Clear();
            }
            var player = session?.LocalCharacter?.PositionComp.GetPosition();
            if (player != null)
                oreCalculator.Update(player.Value, settings.RadiusMeters);
            if (player != null)
                inventoryFill.Update(player.Value, settings.RadiusMeters);
            else
                inventoryFill.Clear();
            // Ships get half the budget; the voxel loop below then also uses half.
            if (player != null && settings.ShipsEnabled)
                ships.Update(player.Value, settings.RadiusMeters,
                    settings.BudgetMilliseconds * 0.5);
            else
                ships.Clear();

            status = session == null ? "Ожидание игрового мира"
                : player == null ? "Ожидание персонажа"
                : !settings.Enabled ? "Сканирование приостановлено"
                : OreRules.Mode(settings.ScanLod) + (settings.ScanLod == 0
                    ? " • объём по LOD0 • камень исключён"
                    : " • объём оценочный; мелкая руда может быть пропущена • камень исключён");

            if (player != null && settings.Enabled && scans.Count > 0)
            {
                var items = schedule;
                var start = Stopwatch.GetTimestamp();
                int done = 0, idle = 0;
                // do-while runs at least one step even with a zero budget. idle counts Step calls
                // in a row that made no progress, and reaching items.Length means a full lap
                // without progress. For example, three finished scans break after three steps.
                // scans.Count > 0 guarantees a nonzero modulo.
                do
                {
                    if (items[(turn++ & int.MaxValue) % items.Length].Step())
                        idle = 0;
                    else
                        idle++;
                    done++;
                    if (idle >= items.Length || done >= 256)
                        break;
                }
                while (Stopwatch.GetElapsedTime(start).TotalMilliseconds <
                    settings.BudgetMilliseconds * (settings.ShipsEnabled ? 0.5 : 1.0));
            }

            if (now >= nextPublish)
            {
                // Publishing happens once every 1000 ms.
                nextPublish = now + 1000;
                Publish(player);
            }
        }
        catch (Exception ex)
        {
            autopilot.Stop("Ошибка плагина", true);
            Log(ex);
            Clear();
            status = "Ошибка сканера: " + ex.Message;
            // Replaces any pending snapshot with one carrying only the error status, so the
            // written file shows the failure.
            pending = new Snapshot { Status = status, World = session?.Name ?? "" };
            retryAt = now + 5000;
        }
    }

    void Discover(VRageMath.Vector3D player)
    {
        var nearby = new List<MyVoxelMap>();
        foreach (var voxel in session.VoxelMaps.Instances)
        {
            // Skips maps that are closing or have no open storage, and non-root voxel maps.
            if (voxel is not MyVoxelMap map || map.Closed || map.MarkedForClose ||
                map.Storage == null || map.Storage.Closed || map.RootVoxel != map)
                continue;
            var box = map.PositionComp.WorldAABB;
            // Measures to the nearest point of the bounding box, so a large asteroid whose surface
            // is close but whose center is far still counts.
            var closest = Vector3D.Clamp(player, box.Min, box.Max);
            if (Vector3D.DistanceSquared(player, closest) <=
                settings.RadiusMeters * settings.RadiusMeters)
                nearby.Add(map);
        }
        loaded = nearby.Count;
        var ordered = nearby.OrderBy(m => Vector3D.DistanceSquared(player,
            m.PositionComp.GetPosition()));
        // Ordered by center distance; MaxAsteroids 0 means no limit.
        var selected = (settings.MaxAsteroids == 0 ? ordered
            : ordered.Take(settings.MaxAsteroids)).ToArray();
        var ids = new HashSet<long>(selected.Select(m => m.EntityId));
        // ToArray collects the ids first so entries can be removed without changing the dictionary
        // during enumeration.
        foreach (var id in scans.Keys.Where(id => !ids.Contains(id)).ToArray())
        {
            scans[id].Dispose();
            scans.Remove(id);
        }
        foreach (var map in selected)
        {
            if (scans.TryGetValue(map.EntityId, out var old))
            {
                // Same entity id but a different map or storage object: the old scan reads stale
                // storage, so it is rebuilt.
                if (!ReferenceEquals(old.Map, map) || !ReferenceEquals(old.Storage, map.Storage))
                {
                    old.Dispose();
                    scans.Remove(map.EntityId);
                }
            }
            if (!scans.ContainsKey(map.EntityId))
                scans.Add(map.EntityId, new Scan(map, settings.ScanLod));
        }
        schedule = scans.Values.ToArray();
    }

    void Publish(VRageMath.Vector3D? player)
    {
        var value = new Snapshot
        {
            Status = status, World = session?.Name ?? "", LoadedAsteroids = loaded,
            RadiusMeters = settings.RadiusMeters, Printer = autopilot.Printer,
            Autopilot = autopilot.Status, ScanLod = settings.ScanLod,
            EspStatus = overlay.Status
        };
        value.ServerInfoSupported = true;
        value.BlockHighlightSupported = true;
        value.BlockHighlightTypes = BlockHighlights.Types;
        value.BlockHighlightStatus = BlockHighlights.Status;
        value.AreaWeldingStatus = AreaWelder.Status + "\n" + AreaWelder.SupplyStatus;
        value.BlockSupplyShips = AreaWelder.Sources.ToList();
        value.TurretRefillStatus = TurretRefill.Status;
        value.OreCalculatorSupported = true;
        value.OreCalculatorStatus = oreCalculator.Status;
        value.Bases = oreCalculator.Results;
        value.InventoryFillSupported = true;
        value.InventoryCategoriesSupported = true;
        value.InventoryFillStatus = inventoryFill.Status;
        value.InventoryGroups = inventoryFill.Results;
        value.Server = CurrentServer();
        // Key is asteroid, ore and cell coordinates. Each cell keeps only its nearest point and
        // that point's squared distance, so dense points collapse into one marker per cell.
        var markers = new Dictionary<(long, string, long, long, long),
            (double, ResourceMarkerInfo)>();
        if (player != null && settings.Enabled)
            foreach (var scan in scans.Values)
            {
                // Scans with pending edits or closed storage are left out entirely, not published
                // with stale results.
                if (scan.Invalid)
                    continue;
                var p = scan.Map.PositionComp.GetPosition();
                value.Asteroids.Add(new AsteroidInfo
                {
                    Id = scan.Map.EntityId, Name = scan.Name,
                    Progress = scan.Progress, Status = scan.Status,
                    X = p.X, Y = p.Y, Z = p.Z,
                    DistanceMeters = VRageMath.Vector3D.Distance(player.Value, p),
                    ScanLod = scan.Lod,
                    SamplesRead = scan.SamplesRead,
                    SkippedChunks = scan.SkippedChunks,
                    ScanMilliseconds = scan.ScanMilliseconds
                });
                foreach (var item in scan.Ores)
                {
                    double best = double.MaxValue;
                    var nearest = VRageMath.Vector3D.Zero;
                    bool show = settings.ShowResources &&
                        OreRules.Matches(new OreInfo {
                            Ore = item.Key, Asteroid = scan.Name },
                            settings.EspFilterOnly ? settings.EspFilter : "");
                    foreach (var local in item.Value.Points)
                    {
                        var point = local;
                        var distance = VRageMath.Vector3D.DistanceSquared(player.Value, point);
                        // 900 m limit, compared in squared meters.
                        if (show && distance < 900.0 * 900)
                        {
                            var key = (scan.Map.EntityId, item.Key, ResourceRules.Cell(point.X),
                                ResourceRules.Cell(point.Y), ResourceRules.Cell(point.Z));
                            if (!markers.TryGetValue(key, out var current) ||
                                distance < current.Item1)
                                markers[key] = (distance, new ResourceMarkerInfo {
                                    AsteroidId = scan.Map.EntityId, Ore = item.Key,
                                    X = point.X, Y = point.Y, Z = point.Z, ScanLod = scan.Lod
                                });
                        }
                        // The nearest point is tracked whether or not markers are shown. Every ore
                        // entry has at least one point, because Step adds a point whenever it
                        // creates an entry.
                        if (distance < best)
                        {
                            best = distance;
                            nearest = point;
                        }
                    }
                    value.Ores.Add(new OreInfo
                    {
                        AsteroidId = scan.Map.EntityId, Asteroid = scan.Name,
                        Ore = item.Key, VolumeM3 = item.Value.Volume,
                        DistanceMeters = Math.Sqrt(best),
                        X = nearest.X, Y = nearest.Y, Z = nearest.Z,
                        Progress = scan.Progress, Complete = scan.Complete,
                        ScanLod = scan.Lod
                    });
                }
            }
        // Keeps the 128 nearest markers.
        value.ResourceMarkers = markers.Values.OrderBy(v => v.Item1).Take(128).Select(v => v.Item2).ToList();
        if (player != null && settings.ShipsEnabled)
            value.Ships = ships.Snapshot(player.Value);
        // Overwrites any snapshot that was not yet written; only the latest reaches disk.
        Interlocked.Exchange(ref pending, value);
        overlay.SetSnapshot(value, settings);
    }

    ServerConnection CurrentServer()
    {
        var multiplayer = MyMultiplayer.Static;
        // Returns null when there is no world, no multiplayer, or this client is the host.
        if (session == null || multiplayer == null || multiplayer.IsServer)
            return null;
        if (multiplayer.IsLobby)
            return new ServerConnection { Name = session.Name, LobbyId = multiplayer.LobbyId };
        // Server is read through reflection. A missing property, a null value or an empty
        // connection string all give null.
        var serverProperty = multiplayer.GetType().GetProperty("Server");
        var server = serverProperty?.GetValue(multiplayer) as VRage.GameServices.MyGameServerItem;
        return server == null || string.IsNullOrWhiteSpace(server.ConnectionString)
            ? null
            : new ServerConnection { Name = server.Name ?? session.Name,
                Address = server.ConnectionString };
    }

    void Clear()
    {
        // Disposing each scan removes its storage change handler.
        foreach (var scan in scans.Values)
            scan.Dispose();
        scans.Clear();
        schedule = Array.Empty<Scan>();
        loaded = 0;
        overlay.Clear();
    }

    public void Dispose()
    {
        autopilot.Dispose();
        Clear();
        ships.Clear();
        overlay.Dispose();
        AreaWelder.Dispose();
        TurretRefill.Clear();
        writer?.Dispose();
        // Queues a final stopped status and writes it synchronously after the timer is disposed.
        Interlocked.Exchange(ref pending, new Snapshot { Status = "Плагин остановлен" });
        Flush();
    }
}
/// <summary>
/// Total volume of one ore and the chunk center points where it was found.
/// </summary>
sealed class OreTotal
{
    public double Volume;
    public readonly List<VRageMath.Vector3D> Points = new ();
}

sealed class Scan : IDisposable
{
    public readonly MyVoxelMap Map;
    public readonly VRage.Game.Voxels.IMyStorage Storage;
    public readonly int Lod;
    /// <summary>
    /// Stopwatch timestamp of the last storage change, or 0 when clean. It is accessed only through
    /// Interlocked and Volatile.
    /// </summary>
    long dirtyAt;
    /// <summary>
    /// sizeError lasts for the scan's lifetime and is restored on every reset; error also holds
    /// read or memory failures.
    /// </summary>
    string error, sizeError;
    /// <summary>
    /// Inclusive cell bounds at the scan's LOD.
    /// </summary>
    readonly VRageMath.Vector3I min, max;
    VRageMath.Vector3I cursor;
    long done, total;
    int points;
    const int Chunk = 16;
    public long SamplesRead { get; private set; }
    public long SkippedChunks { get; private set; }
    public double ScanMilliseconds { get; private set; }

    public readonly Dictionary<string, OreTotal> Ores = new ();
    readonly MyStorageData data = new ();
    /// <summary>
    /// Indexed by voxel material index, 0–255.
    /// </summary>
    readonly double[] amounts = new double[256];
    readonly string[] materialNames = new string[256];
    readonly bool[] includeMaterial = new bool[256];
    readonly int[] contentUnits = new int[256];

    public Scan(MyVoxelMap map, int lod)
    {
        Map = map;
        Storage = map.Storage;
        Lod = lod;
        // Each LOD level halves coordinates. Storage cells 0..511 at LOD 2 become 0..127.
        min = VRageMath.Vector3I.Max(VRageMath.Vector3I.Zero, map.StorageMin) >> lod;
        // max is inclusive: the smaller of Size and StorageMax, minus one, then shifted.
        max = ((VRageMath.Vector3I.Min(Storage.Size, map.StorageMax) -
            VRageMath.Vector3I.One) >> lod);
        cursor = min;
        var size = max - min + VRageMath.Vector3I.One;
        // Counts chunks with rounding up on each axis. 128 cells per axis gives 8×8×8 = 512
        // chunks.
        total = (size.X + Chunk - 1L) / Chunk * ((size.Y + Chunk - 1L) / Chunk) *
            ((size.Z + Chunk - 1L) / Chunk);
        // Allows at most 524,288 chunks and requires a positive size on every axis; with this
        // error set, Step never reads.
        if (size.X <= 0 || size.Y <= 0 || size.Z <= 0 || total > 2 * 1024 * 1024 / 4)
            error = sizeError = "Размер хранилища превышает лимит сканера";
        foreach (var definition in MyDefinitionManager.Static.GetVoxelMaterialDefinitions())
        {
            materialNames[definition.Index] = definition.MinedOre;
            includeMaterial[definition.Index] = OreRules.IsOre(definition.MinedOre);
        }
        // Dispose removes this handler.
        Storage.RangeChanged += Changed;
    }

    /// <summary>
    /// Only records when the change happened; the restart is left to Step.
    /// </summary>
    void Changed(VRageMath.Vector3I a, VRageMath.Vector3I b, MyStorageDataTypeFlags flags) =>
        Interlocked.Exchange(ref dirtyAt, Stopwatch.GetTimestamp());

    /// <summary>
    /// Returns true when a chunk was processed. It returns false while closed, waiting, finished,
    /// failed, or when the read did not run.
    /// </summary>
    public bool Step()
    {
        if (Map.Closed || Map.MarkedForClose || Storage.Closed || Storage.MarkedForClose)
            return false;
        var due = Volatile.Read(ref dirtyAt);
        if (due != 0)
        {
            // Waits until 2 s pass with no further change, so repeated edits cause only one
            // restart.
            if (Stopwatch.GetElapsedTime(due).TotalSeconds < 2)
                return false;
            Ores.Clear();
            points = 0;
            done = 0;
            cursor = min;
            SamplesRead = SkippedChunks = 0;
            ScanMilliseconds = 0;
            error = sizeError;
            // Clears the dirty mark only if no newer change arrived during the reset; otherwise
            // the scan stays dirty and waits again.
            if (Interlocked.CompareExchange(ref dirtyAt, 0, due) != due)
                return false;
        }
        if (error != null || Complete)
            return false;
        var scanStarted = Stopwatch.GetTimestamp();
        try
        {
            VRageMath.Vector3I to = VoxelAnalysis.End(cursor, max);
            data.Resize(cursor, to);
            bool read = false, interesting = false;
            // Material is read first. Content is read only if the chunk holds an included
            // material, which saves the second read on empty rock.
            Storage.PinAndExecute(() =>
            {
                Storage.ReadRange(data, MyStorageDataTypeFlags.Material, Lod, cursor, to);
                interesting = VoxelAnalysis.HasInterestingMaterial(data, includeMaterial);
                if (interesting)
                    Storage.ReadRange(data, MyStorageDataTypeFlags.Content, Lod, cursor, to);
                read = true;
            });
            // The delegate did not run, so the cursor stays put and the chunk is retried.
            if (!read)
                return false;
            SamplesRead += data.SizeLinear;
            if (!interesting)
            {
                SkippedChunks++;
                done++;
                cursor = VoxelAnalysis.Next(cursor, min, max);
                return true;
            }
            VoxelAnalysis.SumMaterials(data, amounts, includeMaterial, Lod, contentUnits);
            var center = VoxelAnalysis.WorldPoint(cursor, to, Map.StorageMin,
                Map.SizeInMetresHalf, Map.WorldMatrix, Lod);
            // Every included material with a positive amount adds its volume and the same chunk
            // center, so one chunk can add a point to several ores.
            for (int i = 0; i < amounts.Length; i++)
            {
                if (amounts[i] <= 0)
                    continue;
                var name = materialNames[i];
                if (!includeMaterial[i])
                    continue;
                if (!Ores.TryGetValue(name, out var ore))
                    Ores.Add(name, ore = new ());
                ore.Volume += amounts[i];
                ore.Points.Add(center);
                points++;
            }
            done++;
            cursor = VoxelAnalysis.Next(cursor, min, max);
            // After 200,000 points the scan stops with partial results kept. done < total avoids
            // flagging a scan that has just finished.
            if (points > 200_000 && done < total)
                error = "Лимит памяти: результат частичный; уменьшите радиус/число астероидов";
            return true;
        }
        catch (Exception ex)
        {
            // A read error stops the scan until a storage change resets error back to sizeError.
            error = "Ошибка чтения: " + ex.Message;
            return false;
        }
        finally
        {
            // Time is added for every step, including failed ones.
            ScanMilliseconds += Stopwatch.GetElapsedTime(scanStarted).TotalMilliseconds;
        }
    }

    /// <summary>
    /// Percent of chunks done; 128 of 512 gives 25.
    /// </summary>
    public double Progress => total == 0 ? 0 : 100.0 * done / total;
    /// <summary>
    /// Needs every chunk done, no error and valid storage; a partial result after an error is never
    /// Complete.
    /// </summary>
    public bool Complete => done == total && error == null && !Invalid;
    public string Status => error ?? (Complete ? Lod == 0 ? "Готово LOD0"
        : "Готова оценка LOD" + Lod.ToString() : "Сканирование LOD" + Lod.ToString());
    public bool Invalid => Volatile.Read(ref dirtyAt) != 0 || Map.Closed ||
        Map.MarkedForClose || Storage.Closed;
    public string Name => string.IsNullOrWhiteSpace(Map.StorageName)
        ? Map.EntityId.ToString() : Map.StorageName;

    public void Dispose() => Storage.RangeChanged -= Changed;
}
static class PrinterGeometry
{
    /// <summary>
    /// v²/(2a) + 3v + 0.1, with a = max(0.02, 0.3·braking). At speed 10 and braking 5: 100/3 + 30 +
    /// 0.1 ≈ 63.4.
    /// </summary>
    public static double BrakeDistance(double speed, double braking) =>
        speed * speed / (2 * Math.Max(0.02, braking * .3)) + speed * 3 + .1;

    public static VRageMath.Vector3D BrakeAcceleration(VRageMath.Vector3D velocity,
        double available)
    {
        var speed = velocity.Length();
        // Points against the velocity, with size min(available clamped to ≥ 0, 4·speed). Velocity
        // (2,0,0) with available 10 gives (−8,0,0).
        return speed < 1e-8 ? VRageMath.Vector3D.Zero
            : -velocity / speed * Math.Min(Math.Max(0, available), speed * 4);
    }

    public static double RotationAngle(VRageMath.MatrixD from, VRageMath.MatrixD to)
    {
        // The sum of the three axis dot products is the trace of the relative rotation, and (trace
        // − 1)/2 is the cosine of its angle. Identical frames give (3 − 1)/2 = 1, so 0 rad.
        var value = (VRageMath.Vector3D.Dot(VRageMath.Vector3D.Normalize(from.Right),
            VRageMath.Vector3D.Normalize(to.Right)) +
            VRageMath.Vector3D.Dot(VRageMath.Vector3D.Normalize(from.Up),
            VRageMath.Vector3D.Normalize(to.Up)) +
            VRageMath.Vector3D.Dot(VRageMath.Vector3D.Normalize(from.Backward),
            VRageMath.Vector3D.Normalize(to.Backward)) - 1) / 2;
        // The clamp keeps rounding error outside the Acos domain from producing NaN.
        return Math.Acos(Math.Clamp(value, -1, 1));
    }

    public static double RotationMargin(double radius, double angle) =>
        2 * radius * Math.Sin(Math.Clamp(angle, 0, Math.PI) / 2) + .15;

    public static VRageMath.BoundingBoxD HalfCellBounds(VRageMath.Vector3I cell, double size,
        VRageMath.MatrixD orientation)
    {
        var bounds = VRageMath.BoundingBoxD.CreateInvalid();
        for (int i = 0; i < 8; i++)
        {
            // Covers x and y from −0.5 to 0.5 but z only from −0.5 to 0, the half of the cell on
            // the negative local Z side.
            var local = new VRageMath.Vector3D(
                (i & 1) == 0 ? -.5 : .5, (i & 2) == 0 ? -.5 : .5,
                (i & 4) == 0 ? -.5 : 0);
            // Corners are rotated around the cell center at cell·size. The result is the
            // world-axis box around that rotated half cell.
            bounds.Include((VRageMath.Vector3D)cell * size + VRageMath.Vector3D.TransformNormal(local * size,
                orientation));
        }
        return bounds;
    }

    public static VRageMath.Vector3D LocalTurnRate(VRageMath.MatrixD from, VRageMath.MatrixD to)
    {
        // MatrixD is a struct, so zeroing translations here does not affect the caller's matrices.
        from.Translation = to.Translation = VRageMath.Vector3D.Zero;
        var quaternion = VRageMath.QuaternionD.CreateFromRotationMatrix(
            VRageMath.MatrixD.Transpose(from) * to);
        quaternion.Normalize();
        var axis = new VRageMath.Vector3D(quaternion.X, quaternion.Y, quaternion.Z) *
            (quaternion.W < 0 ? -1 : 1);
        var length = axis.Length();
        if (length < 1e-10)
            return VRageMath.Vector3D.Zero;
        var angle = 2 * Math.Atan2(length, Math.Abs(quaternion.W));
        // Turn rate is 1.2 × the remaining angle, capped at 0.15. 0.1 rad gives 0.12; 1 rad gives
        // 0.15.
        return axis / length * Math.Min(.15, angle * 1.2);
    }

    public static VRageMath.MatrixD TurnPose(VRageMath.MatrixD ship, VRageMath.MatrixD pilot,
        VRageMath.MatrixD target, VRageMath.Vector3D pivotLocal, VRageMath.Vector3D center,
        double fraction)
    {
        pilot.Translation = target.Translation = ship.Translation =
            VRageMath.Vector3D.Zero;
        var source = VRageMath.QuaternionD.CreateFromRotationMatrix(pilot);
        source.Normalize();
        var objective = VRageMath.QuaternionD.CreateFromRotationMatrix(target);
        objective.Normalize();
        var local = VRageMath.MatrixD.CreateFromQuaternion(
            VRageMath.QuaternionD.Slerp(source, objective, fraction));
        // Keeps the ship's orientation relative to the pilot and applies it to the interpolated
        // pilot orientation. Fraction 0 leaves the ship's orientation unchanged; fraction 1 puts
        // the pilot at the target.
        var value = ship * VRageMath.MatrixD.Transpose(pilot) * local;
        // Chooses the translation so the pivot, given in ship-local space, stays at center during
        // the turn.
        value.Translation = center - VRageMath.Vector3D.TransformNormal(pivotLocal, value);
        return value;
    }

    public static VRageMath.Vector3D Acceleration(VRageMath.Vector3D error,
        VRageMath.Vector3D axis, VRageMath.Vector3D velocity, double maximum, double braking)
    {
        var progress = Vector3D.Dot(error, axis);
        var offset = error - axis * progress;
        var speed = PrinterRules.ApproachSpeed(Math.Abs(progress), maximum, braking);
        // Lateral correction is 1.3 × offset, capped at 0.08. An offset of 0.05 gives 0.065; an
        // offset of 1 is capped at 0.08.
        var lateral = offset * 1.3;
        if (lateral.Length() > .08)
            lateral = VRageMath.Vector3D.Normalize(lateral) * .08;
        // The desired velocity is along the axis toward the target plus the lateral correction.
        // Twice its difference from the current velocity is the acceleration.
        return (axis * Math.Sign(progress) * speed + lateral - velocity) * 2;
    }

    public static IEnumerable<VRageMath.Vector3D[]> ApproachRoutes(VRageMath.Vector3D start,
        VRageMath.Vector3D origin, VRageMath.Vector3D axis, VRageMath.Vector3D outer)
    {
        // Tried in order: straight to outer first. Then, for each detour point, via that point,
        // and via that point after moving along axis to the start's level.
        yield return new[] { outer };
        foreach (var point in WeldingGeometry.LocalDetours(origin, outer, start))
        {
            yield return new[] { point, outer };
            var aligned = point + axis * Vector3D.Dot(start - point, axis);
            yield return new[] { aligned, point, outer };
        }
    }

    public static VRageMath.Vector3D TransitAcceleration(VRageMath.Vector3D error,
        VRageMath.Vector3D velocity, double maximum, double braking)
    {
        var distance = error.Length();
        // Speed is also capped at 0.15 × distance, so 20 m left allows at most 3 m/s.
        var speed = Math.Min(PrinterRules.ApproachSpeed(distance, maximum, braking),
            distance * .15);
        return ((distance > 1e-8 ? error / distance * speed : VRageMath.Vector3D.Zero) -
            velocity) * .6;
    }

    public static VRageMath.MatrixD PilotFrame(VRageMath.MatrixD projector,
        VRageMath.MatrixD pilot, VRageMath.MatrixD desiredProjector)
    {
        pilot.Translation = desiredProjector.Translation = projector.Translation =
            VRageMath.Vector3D.Zero;
        // projector·pilotᵀ is the projector's orientation relative to the pilot. Its transpose
        // times desiredProjector is the pilot orientation that puts the projector at the desired
        // orientation.
        return VRageMath.MatrixD.Transpose(projector *
            VRageMath.MatrixD.Transpose(pilot)) * desiredProjector;
    }
}
