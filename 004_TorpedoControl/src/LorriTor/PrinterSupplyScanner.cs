/*
 * Works out, over many short update calls, whether the inventories near a welding wall hold enough
 * components to finish the blocks a projector shows. Update polls a request file every 500 ms and
 * accepts a request only if its Id is new, it belongs to the given session, its timestamp is
 * within 10 seconds of now and both ids are nonzero. Begin then resolves the projector and wall,
 * and snapshots the projected blocks and the inventory blocks on the grids mechanically linked to
 * the wall's grid. Update walks the ghost blocks first and the inventories second, each under
 * per-call time and count budgets. Only when both are done does it publish a sorted Status and
 * schedule a rescan 5 seconds later; any exception ends the pass, marks Status incomplete with the
 * message and retries after the same delay.
 */
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ModAPI;

namespace LorriTor
{
    internal sealed class PrinterSupplyScanner
    {
        /// <summary>
        /// Replaced by a new object when a request is accepted and when a pass finishes; Begin and
        /// the error handler change the current instance in place instead.
        /// </summary>
        public PrinterSupplyStatus Status { get; private set; } = new PrinterSupplyStatus { Supported = true };
        /// <summary>
        /// Id of the last request read, whether accepted or not, so a rejected request is never
        /// reconsidered until the file carries a new Id.
        /// </summary>
        private string seen = "";
        private PrinterSupplyRequest request;
        /// <summary>
        /// readAt throttles file reads; next is the earliest time Begin may run again after a
        /// finished or failed pass.
        /// </summary>
        private DateTime readAt, next;
        private MyProjectorBase projector;
        private MyCubeGrid projection, baseGrid;
        /// <summary>
        /// Snapshot of projected blocks for the running pass; null means no pass is running, which
        /// is how Update knows to call Begin.
        /// </summary>
        private MySlimBlock[] ghosts;
        private IMyTerminalBlock[] inventories;
        /// <summary>
        /// Cursors that let a pass resume across calls; errors counts inaccessible blocks, null
        /// inventories and failed reads, and readInventories counts inventories actually read.
        /// </summary>
        private int ghostIndex, inventoryIndex, errors, readInventories;
        /// <summary>
        /// Totals keyed by component subtype name: needed sums what the projection still lacks,
        /// stock sums the component items found.
        /// </summary>
        private readonly Dictionary<string, double> needed = new Dictionary<string, double>(), stock = new Dictionary<string, double>();
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();

        public void Update(string session)
        {
            try
            {
                if (DateTime.UtcNow >= readAt)
                {
                    // Set before reading, so a missing or failing file is retried only every 500
                    // ms.
                    readAt = DateTime.UtcNow.AddMilliseconds(500);
                    if (File.Exists(Files.PrinterSupplyPath))
                    {
                        PrinterSupplyRequest item = null;
                        // A read that throws IOException or InvalidOperationException leaves item
                        // null, and seen is untouched, so the next poll tries again.
                        try { item = Files.Read<PrinterSupplyRequest>(Files.PrinterSupplyPath); }
                        catch (IOException) { }
                        catch (InvalidOperationException) { }
                        if (item != null && item.Id != seen)
                        {
                            seen = item.Id;
                            // Example: a request stamped 12 s ago fails the age check even with a
                            // matching session, and since seen already holds its Id it is dropped
                            // for good.
                            if (item.Session == session && Math.Abs((DateTime.UtcNow - item.Utc).TotalSeconds) < 10 && item.ProjectorId != 0 && item.WallId != 0)
                            {
                                request = item;
                                // Clearing ghosts and next forces Begin on this same call and
                                // abandons any pass in progress.
                                ghosts = null;
                                next = DateTime.MinValue;
                                Status = new PrinterSupplyStatus
                                {
                                    Supported = true,
                                    ProjectorId = item.ProjectorId,
                                    WallId = item.WallId,
                                    State = "Проверка компонентов"
                                };
                            }
                        }
                    }
                }
                if (request == null) return;
                if (ghosts == null)
                {
                    // Between passes this waits out the 5 second delay set at the end of the
                    // previous pass or failure.
                    if (DateTime.UtcNow < next) return;
                    Begin();
                }
                // Checked on every call because a pass spans many calls; if any grid closes, the
                // projector shows another projection or access is lost, the catch discards the
                // partial totals.
                if (projector.Closed || projection.Closed || baseGrid.Closed || !ReferenceEquals(projector.ProjectedGrid, projection) || !projector.HasPlayerAccess(MySession.Static.LocalPlayerId))
                    throw new Exception("База или проекция изменилась; данные недоступны");
                Stopwatch clock = Stopwatch.StartNew(); int guard = 0;
                // Each call handles at most 128 ghosts or about 0.75 ms of work, whichever ends
                // first, so a 20000-block projection needs at least 157 calls.
                while (ghostIndex < ghosts.Length && guard++ < 128 && clock.Elapsed.TotalMilliseconds < 0.75)
                {
                    MySlimBlock ghost = ghosts[ghostIndex++];
                    // Maps the ghost's grid position into world space and back into the
                    // projector's own grid to find the block already built at that spot.
                    MySlimBlock actual = projector.CubeGrid.GetCubeBlock(projector.CubeGrid.WorldToGridInteger(projection.GridIntegerToWorld(ghost.Position)));
                    // A built block with the same definition adds only its missing components; an
                    // absent or different block adds the ghost's full component list.
                    if (actual != null && actual.BlockDefinition.Id == ghost.BlockDefinition.Id)
                    {
                        Dictionary<string, int> missing = new Dictionary<string, int>();
                        actual.GetMissingComponents(missing);
                        foreach (KeyValuePair<string, int> pair in missing) Add(needed, pair.Key, pair.Value);
                    }
                    else
                        foreach (MyCubeBlockDefinition.Component c in ghost.BlockDefinition.Components) Add(needed, c.Definition.Id.SubtypeName, c.Count);
                    // Names are recorded for every ghost, so components counted from
                    // GetMissingComponents still get display names.
                    foreach (MyCubeBlockDefinition.Component c in ghost.BlockDefinition.Components) names[c.Definition.Id.SubtypeName] = c.Definition.DisplayNameText;
                }
                guard = 0;
                // Inventories start only once all ghosts are done, possibly in the same call, with
                // at most 8 blocks per call and a 1 ms limit that includes the ghost phase.
                while (ghostIndex == ghosts.Length && inventoryIndex < inventories.Length && guard++ < 8 && clock.Elapsed.TotalMilliseconds < 1)
                {
                    IMyTerminalBlock block = inventories[inventoryIndex++];
                    try
                    {
                        // An inaccessible block counts one error and is skipped; errors only mark
                        // the result as partial, they never stop the pass.
                        if (block.Closed || !block.HasPlayerAccess(MySession.Static.LocalPlayerId)) { errors++; continue; }
                        for (int i = 0; i < block.InventoryCount; i++)
                        {
                            VRage.Game.ModAPI.IMyInventory inv = block.GetInventory(i);
                            if (inv == null) { errors++; continue; }
                            List<VRage.Game.ModAPI.Ingame.MyInventoryItem> items = new List<VRage.Game.ModAPI.Ingame.MyInventoryItem>();
                            inv.GetItems(items);
                            // Counted per inventory, not per block, so a block with two
                            // inventories adds 2.
                            readInventories++;
                            foreach (VRage.Game.ModAPI.Ingame.MyInventoryItem item in items)
                            {
                                // Items with any other type id are ignored; amounts for the same
                                // subtype are summed across all inventories.
                                if (item.Type.TypeId == "MyObjectBuilder_Component") Add(stock, item.Type.SubtypeId, (double)item.Amount);
                            }
                        }
                    }
                    catch { errors++; }
                }
                // While either phase is unfinished the totals stay in the fields for the next
                // call.
                if (ghostIndex < ghosts.Length || inventoryIndex < inventories.Length) return;
                // One row per component still needed, with Available 0 when none is in stock,
                // ordered by Percent and then by display name.
                var rows = needed.Where(p => p.Value > 0).Select(p => new PrinterComponentStock { Id = p.Key, Name = names.GetValueOrDefault(p.Key, p.Key), Needed = p.Value, Available = stock.GetValueOrDefault(p.Key) }).OrderBy(x => x.Percent).ThenBy(x => x.Name).ToList();
                // State order: any error gives the partial message; otherwise no rows means
                // nothing remains; otherwise any row with Missing above zero means a shortage, and
                // if none has, supplies are enough.
                Status = new PrinterSupplyStatus { Supported = true, ProjectorId = request.ProjectorId, WallId = request.WallId, Base = baseGrid.DisplayName, Utc = DateTime.UtcNow, Complete = errors == 0, Errors = errors, Blocks = ghosts.Length, Inventories = readInventories, Components = rows, State = errors > 0 ? "Данные частичные: недоступных/ошибок " + errors : rows.Count == 0 ? "Оставшиеся компоненты не требуются" : rows.Any(x => x.Missing > 0) ? "Компонентов не хватает" : "Компонентов достаточно" };
                // The request stays active, so a full rescan runs every 5 seconds until a new
                // request replaces it.
                ghosts = null; next = DateTime.UtcNow.AddSeconds(5);
            }
            catch (Exception error)
            {
                ghosts = null;
                next = DateTime.UtcNow.AddSeconds(5);
                // Edits the existing Status in place, keeping its ids and earlier counts, while
                // clearing its component list and setting Utc to MinValue.
                Status.Checking = false; Status.Complete = false; Status.State = "Компоненты: " + error.Message;
                Status.Utc = DateTime.MinValue; Status.Components.Clear();
            }
        }

        /// <summary>
        /// Resolves and validates both entity ids, then resets every per-pass field; any failed
        /// check throws, and Update's catch turns that into a status message and a 5 second retry.
        /// </summary>
        private void Begin()
        {
            MyEntity e, w;
            MyEntities.TryGetEntityById(request.ProjectorId, out e);
            MyEntities.TryGetEntityById(request.WallId, out w);
            projector = e as MyProjectorBase;
            IMyTerminalBlock wall = w as IMyTerminalBlock;
            if (projector == null || projector.Closed || projector.ProjectedGrid == null || !projector.HasPlayerAccess(MySession.Static.LocalPlayerId))
                throw new Exception("Выберите доступный проектор с загруженной проекцией");
            if (wall == null || wall.Closed || !wall.HasPlayerAccess(MySession.Static.LocalPlayerId))
                throw new Exception("Выберите доступную сварочную стенку");
            baseGrid = wall.CubeGrid as MyCubeGrid;
            projection = projector.ProjectedGrid;
            if (baseGrid == null || baseGrid.Physics == null) throw new Exception("База не загружена");
            // Projections over 20000 blocks are refused before any snapshot is taken.
            if (projection.CubeBlocks.Count > 20000) throw new Exception("Проекция слишком велика для проверки");
            List<MyCubeGrid> grids = new List<MyCubeGrid>();
            baseGrid.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Mechanical, grids);
            // Adds the base grid if the connected list does not already hold it.
            if (!grids.Contains(baseGrid)) grids.Add(baseGrid);
            // Distinct keeps a block from being read twice if it appears more than once.
            inventories = grids.Where(g => !g.Closed).SelectMany(g => g.GetFatBlocks().OfType<IMyTerminalBlock>()).Where(b => b.HasInventory).Distinct().ToArray();
            ghosts = projection.CubeBlocks.ToArray(); ghostIndex = inventoryIndex = errors = readInventories = 0;
            needed.Clear(); stock.Clear(); names.Clear();
            // Checking is set here on the current Status; the new Status built at the end of the
            // pass does not set it.
            Status.Checking = true; Status.State = "Проверка компонентов…";
            Status.ProjectorId = request.ProjectorId; Status.WallId = request.WallId;
        }

        /// <summary>
        /// Only positive values are added, so zero or negative counts never create a key; adding 3
        /// and then 2 to an absent key leaves 5.
        /// </summary>
        private static void Add(Dictionary<string, double> target, string key, double value)
        {
            if (value > 0) target[key] = target.GetValueOrDefault(key) + value;
        }
    }
}
