/*
 * Polls a shared request file and, for an accepted request, works out which components a
 * projector's blueprint still needs and how many of each are in the inventories of the base grid
 * and its mechanically linked grids. Update does all of the work. It re-reads the file at most
 * every 500 ms, then spreads the scan over many calls within per-call time budgets. Ghost blocks
 * are summed into needed first, and inventories are summed into stock after that. When both phases
 * finish it publishes a sorted result in Status and schedules another pass 5 seconds later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRageMath;
namespace OreScope
{
    internal sealed class PrinterSupplyScanner
    {
        public PrinterSupplyStatus Status { get; private set; } = new PrinterSupplyStatus { Supported = true };
        /// <summary>
        /// Id of the last request read, so that each request file is acted on only once even when
        /// it is read repeatedly.
        /// </summary>
        string seen = "";
        PrinterSupplyRequest request;
        /// <summary>
        /// readAt limits file polling to once every 500 ms. next holds back a new scan pass until 5
        /// seconds after the last one finished or failed.
        /// </summary>
        DateTime readAt, next;
        MyProjectorBase projector; MyCubeGrid projection, baseGrid;
        MySlimBlock[] ghosts;
        IMyTerminalBlock[] inventories;
        int ghostIndex, inventoryIndex, errors, readInventories;
        readonly Dictionary<string, double> needed = new(), stock = new();
        readonly Dictionary<string, string> names = new();
        public void Update(string session)
        {
            try {
                if (DateTime.UtcNow >= readAt) {
                    readAt = DateTime.UtcNow.AddMilliseconds(500);
                    if (File.Exists(Files.PrinterSupplyPath)) {
                        PrinterSupplyRequest read = null;
                        try { read = Files.Read<PrinterSupplyRequest>(Files.PrinterSupplyPath); }
                        catch (IOException) { } catch (InvalidOperationException) { }
                        if (read != null && read.Id != seen) {
                            seen = read.Id;
                            // A request is taken only if it is for the current session, its
                            // timestamp is within 10 seconds of now in either direction, and both
                            // ids are nonzero.
                            if (read.Session == session && Math.Abs((DateTime.UtcNow - read.Utc).TotalSeconds) < 10 && read.ProjectorId != 0 && read.WallId != 0) {
                                // Clearing ghosts and setting next to MinValue makes Begin run in
                                // this same call.
                                request = read; ghosts = null; next = DateTime.MinValue;
                                Status = new PrinterSupplyStatus {
                                    Supported = true, ProjectorId = read.ProjectorId, WallId = read.WallId,
                                    State = "Проверка компонентов"
                                };
                            }
                        }
                    }
                }
                if (request == null) return;
                if (ghosts == null) {
                    if (DateTime.UtcNow < next) return;
                    Begin();
                }
                // This is checked on every call because a scan spans many frames and the projector
                // or grids can change between them.
                if (projector.Closed || projection.Closed || baseGrid.Closed || projector.ProjectedGrid != projection
                    || !projector.HasPlayerAccess(MySession.Static.LocalPlayerId)) throw new Exception("База или проекция изменилась; данные недоступны");
                var frame = System.Diagnostics.Stopwatch.StartNew(); int slices = 0;
                // Each call handles at most 128 ghost blocks and stops once 0.75 ms have passed.
                // ghostIndex keeps the position, so the next call resumes from there.
                while (ghostIndex < ghosts.Length && slices++ < 128 && frame.Elapsed.TotalMilliseconds < .75) {
                    var g = ghosts[ghostIndex++];
                    // The ghost's grid cell is mapped to world space and then to the projector's
                    // grid cell, to find the real block built at that spot.
                    var b = projector.CubeGrid.GetCubeBlock(projector.CubeGrid.WorldToGridInteger(projection.GridIntegerToWorld(g.Position)));
                    // A block of the same definition already built adds only its missing
                    // components. An empty or mismatched cell adds the full component list.
                    if (b != null && b.BlockDefinition.Id == g.BlockDefinition.Id) {
                        var missing = new Dictionary<string, int>(); b.GetMissingComponents(missing);
                        foreach (var c in missing) Add(needed, c.Key, c.Value);
                    } else foreach (var c in g.BlockDefinition.Components) Add(needed, c.Definition.Id.SubtypeName, c.Count);
                    foreach (var c in g.BlockDefinition.Components) names[c.Definition.Id.SubtypeName] = c.Definition.DisplayNameText;
                }
                slices = 0;
                // Inventories are read only after every ghost is done, at most 8 blocks per call.
                // The 1 ms limit is measured from the same stopwatch, so time spent on ghosts
                // counts against it.
                while (ghostIndex == ghosts.Length && inventoryIndex < inventories.Length && slices++ < 8 && frame.Elapsed.TotalMilliseconds < 1) {
                    var b = inventories[inventoryIndex++];
                    try {
                        // An inaccessible block or a failed read counts as an error, which marks
                        // the final result as partial instead of stopping the scan.
                        if (b.Closed || !b.HasPlayerAccess(MySession.Static.LocalPlayerId)) { errors++; continue; }
                        for (int n = 0; n < b.InventoryCount; n++) {
                            var inventory = b.GetInventory(n);
                            if (inventory == null) { errors++; continue; }
                            var items = new List<VRage.Game.ModAPI.Ingame.MyInventoryItem>(); inventory.GetItems(items); readInventories++;
                            // Only component items are counted, and amounts of the same subtype
                            // are summed across all inventories.
                            foreach (var item in items) if (item.Type.TypeId == "MyObjectBuilder_Component") Add(stock, item.Type.SubtypeId, (double)item.Amount);
                        }
                    } catch { errors++; }
                }
                // Until both phases are complete, the call returns here and the next call
                // continues the work.
                if (ghostIndex < ghosts.Length || inventoryIndex < inventories.Length) return;
                // Only components still needed become rows. Rows are ordered by ascending Percent,
                // with ties broken by name.
                var rows = needed.Where(p => p.Value > 0).Select(p => new PrinterComponentStock {
                    Id = p.Key, Name = names.GetValueOrDefault(p.Key, p.Key), Needed = p.Value, Available = stock.GetValueOrDefault(p.Key)
                }).OrderBy(x => x.Percent).ThenBy(x => x.Name).ToList();
                Status = new PrinterSupplyStatus {
                    Supported = true, ProjectorId = request.ProjectorId, WallId = request.WallId,
                    Base = baseGrid.DisplayName, Utc = DateTime.UtcNow, Complete = errors == 0,
                    Errors = errors, Blocks = ghosts.Length, Inventories = readInventories, Components = rows,
                    State = errors > 0 ? "Данные частичные: недоступных/ошибок " + errors
                        : rows.Count == 0 ? "Оставшиеся компоненты не требуются"
                        : rows.Any(x => x.Missing > 0) ? "Компонентов не хватает" : "Компонентов достаточно"
                };
                // After a full pass the scan repeats every 5 seconds for as long as the same
                // request stays active.
                ghosts = null; next = DateTime.UtcNow.AddSeconds(5);
            } catch (Exception e) {
                // Any failure, including one from Begin, drops the progress and retries in 5
                // seconds. The current Status is kept, but it is marked incomplete, given the
                // error text, and its rows are cleared.
                ghosts = null; next = DateTime.UtcNow.AddSeconds(5);
                Status.Checking = false; Status.Complete = false; Status.State = "Компоненты: " + e.Message; Status.Utc = DateTime.MinValue; Status.Components.Clear();
            }
        }
        void Begin()
        {
            // Resolves both entities from the request and throws with a user-facing message if
            // either is missing, closed or not accessible to the local player.
            MyEntities.TryGetEntityById(request.ProjectorId, out MyEntity p);
            MyEntities.TryGetEntityById(request.WallId, out MyEntity w);
            projector = p as MyProjectorBase;
            var terminal = w as IMyTerminalBlock;
            if (projector == null || projector.Closed || projector.ProjectedGrid == null
                || !projector.HasPlayerAccess(MySession.Static.LocalPlayerId)) throw new Exception("Выберите доступный проектор с загруженной проекцией");
            if (terminal == null || terminal.Closed || !terminal.HasPlayerAccess(MySession.Static.LocalPlayerId))
                throw new Exception("Выберите доступную сварочную стенку");
            baseGrid = terminal.CubeGrid as MyCubeGrid; projection = projector.ProjectedGrid;
            if (baseGrid == null || baseGrid.Physics == null) throw new Exception("База не загружена");
            if (projection.CubeBlocks.Count > 20000) throw new Exception("Проекция слишком велика для проверки");
            // The base grid is added explicitly if it is not already in the list, so its own
            // inventories are always included.
            var grids = new List<MyCubeGrid>(); baseGrid.GetConnectedGrids(GridLinkTypeEnum.Mechanical, grids);
            if (!grids.Contains(baseGrid)) grids.Add(baseGrid);
            // Distinct removes any block that appears more than once before the array is built.
            inventories = grids.Where(g => !g.Closed).SelectMany(g => g.GetFatBlocks().OfType<IMyTerminalBlock>())
                .Where(b => b.HasInventory).Distinct().ToArray();
            // A snapshot of the projection's blocks is taken, and all counters are reset for a
            // fresh pass.
            ghosts = projection.CubeBlocks.ToArray(); ghostIndex = inventoryIndex = errors = readInventories = 0;
            needed.Clear(); stock.Clear(); names.Clear();
            Status.Checking = true; Status.State = "Проверка компонентов…"; Status.ProjectorId = request.ProjectorId; Status.WallId = request.WallId;
        }
        static void Add(Dictionary<string, double> target, string key, double value)
        {
            // Zero and negative amounts are ignored. Adding 3 and then 2 to the same key gives 5.
            if (value > 0) target[key] = target.GetValueOrDefault(key) + value;
        }
    }
}
