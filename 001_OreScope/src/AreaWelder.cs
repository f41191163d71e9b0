/*
 * Lets a held welder work on damaged blocks and projector ghost blocks around the player, not just
 * the block under its aim, and can keep it stocked with components from nearby cargo containers.
 * Init patches the engineer tool's target lookup and the character's weapon switch with Harmony,
 * and Update is the per-frame driver. Each frame, Update scans nearby grids for damaged friendly
 * blocks and works through projector ghosts, spreading both jobs over frames in slices of about
 * one millisecond. It then holds or releases the trigger and runs the supply step. TargetPostfix
 * hands the tool one of the scanned blocks. Supply moves one batch of components at a time and
 * waits for the server to confirm it. All state is static and shared between Update and the two
 * patched callbacks, and a change of session clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Weapons;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.Game.Entity;
using VRage.ModAPI;
using VRageMath;

namespace LorriTor
{
    /// <summary>
    /// Every field is static, so Update, TargetPostfix and BeforeSwitch all read and write one
    /// shared set of scan, trigger and supply state.
    /// </summary>
    internal static class AreaWelder
    {
        /// <summary>
        /// Harmony id; Dispose calls UnpatchAll with this id, so it removes only the patches made
        /// under it.
        /// </summary>
        private const string Owner = "OreScope.AreaWelder";
        private static Harmony harmony;
        /// <summary>
        /// enabled copies the AreaWelding setting on each Update. autoMode means this code presses
        /// the trigger itself. equipPending asks Update to equip a welder from the inventory.
        /// </summary>
        private static bool enabled, autoMode, equipPending;
        /// <summary>
        /// The welder the current scan belongs to; when a different welder is held, Update drops
        /// the scan and starts over.
        /// </summary>
        private static MyWelder tool;
        /// <summary>
        /// Reach in metres, always compared in squared form against squared distances.
        /// </summary>
        private static double range;
        /// <summary>
        /// Throttle deadlines compared with DateTime.UtcNow; DateTime.MinValue makes the next check
        /// due at once.
        /// </summary>
        private static DateTime scanAt, switchAt, sourcesAt, supplyAt, equipAt, projectionScanAt, projectionBuildAt;
        /// <summary>
        /// target is the block fed to the tool, kept for 500 ms; turn is a round-robin cursor into
        /// ready.
        /// </summary>
        private static MySlimBlock target;
        private static int turn;
        /// <summary>
        /// ready holds the sorted result of the last finished scan, while found gathers the scan in
        /// progress; being a set, it keeps multi-cell blocks only once.
        /// </summary>
        private static List<MySlimBlock> ready = new List<MySlimBlock>();
        private static HashSet<MySlimBlock> found = new HashSet<MySlimBlock>();
        /// <summary>
        /// grids still to scan, plus a cursor (scanning, min, max, cell) that lets one grid's box
        /// scan resume across frames.
        /// </summary>
        private static Queue<MyCubeGrid> grids = new Queue<MyCubeGrid>();
        private static MyCubeGrid scanning;
        private static Vector3I min, max, cell;
        public static string Status = "Сварка по области выключена";
        /// <summary>
        /// Containers gathered by UpdateSources every 2 s; Supply checks each again before using
        /// it, since the list may be stale.
        /// </summary>
        private static readonly List<MyCubeBlock> cargo = new List<MyCubeBlock>();
        /// <summary>
        /// One entry per grid that has at least one usable owned container.
        /// </summary>
        public static List<BlockSupplyShipInfo> Sources = new List<BlockSupplyShipInfo>();
        private static string supplyStatus = "";
        public static string SupplyStatus => supplyStatus;
        /// <summary>
        /// Keys are "gridId:position" for damaged blocks and "projection:projectorId:position" for
        /// ghost blocks.
        /// </summary>
        private static readonly WeldingNeedsMemory needsMemory = new WeldingNeedsMemory();
        /// <summary>
        /// Lets damaged blocks be found again by grid id and position after they leave range; holds
        /// up to 4096 keys.
        /// </summary>
        private static readonly Dictionary<string, (long grid, Vector3I position)> remembered = new Dictionary<string, (long, Vector3I)>();
        /// <summary>
        /// Blocks that were in range when supply requests were reset; they are not remembered again
        /// until they leave range or stop needing work.
        /// </summary>
        private static readonly HashSet<MySlimBlock> resetNearby = new HashSet<MySlimBlock>();
        /// <summary>
        /// Container entity id mapped to the time before which it is skipped, set after a transfer
        /// from it went unconfirmed.
        /// </summary>
        private static readonly Dictionary<long, DateTime> sourceRetry = new Dictionary<long, DateTime>();
        /// <summary>
        /// Ghost blocks whose full component list counts as a need; capped at 512.
        /// </summary>
        private static readonly Dictionary<string, (MyProjectorBase projector, MySlimBlock block)> projectionRequests = new Dictionary<string, (MyProjectorBase projector, MySlimBlock block)>();
        /// <summary>
        /// Ghosts seen before a reset; they can still be built but are not turned back into
        /// requests.
        /// </summary>
        private static readonly HashSet<MySlimBlock> resetGhosts = new HashSet<MySlimBlock>();
        private static readonly List<(MyProjectorBase projector, MySlimBlock block)> projectionCandidates = new List<(MyProjectorBase projector, MySlimBlock block)>();
        /// <summary>
        /// Set only when this code started the shooting itself, so StopAutomatic never releases a
        /// press the player made.
        /// </summary>
        private static bool ownsTrigger;
        private static MyCharacter triggerCharacter;
        private static MyWelder triggerTool;
        /// <summary>
        /// The session the caches belong to; when MySession.Static changes, Update wipes every
        /// cache.
        /// </summary>
        private static MySession memorySession;
        private static int refreshTurn;
        /// <summary>
        /// Last seen AreaWeldSupplyReset value; it starts null, so the first value read never
        /// counts as a reset.
        /// </summary>
        private static string resetRequest;
        /// <summary>
        /// The transfer in flight: component, amount in the backpack before it, deadline and source
        /// container; pendingSource 0 means nothing is pending.
        /// </summary>
        private static MyDefinitionId pendingComponent;
        private static double pendingBefore;
        private static DateTime pendingUntil;
        private static long pendingSource;
        /// <summary>
        /// Lazy enumerator over ProjectionBlocks, resumed across frames; null between passes.
        /// </summary>
        private static System.Collections.Generic.IEnumerator<(MyProjectorBase projector, MySlimBlock block)> projectionScan;
        /// <summary>
        /// Recomputed on each UpdateProjections call; when true, AutomaticTrigger keeps the trigger
        /// held even if no damaged block is in range.
        /// </summary>
        private static bool projectionReady;

        /// <summary>
        /// If a method lookup or a patch throws, the exception message goes into Status.
        /// </summary>
        public static void Init()
        {
            try
            {
                harmony = new Harmony(Owner);
                // Postfix lets the original pick its block first; TargetPostfix may then overwrite
                // __result.
                harmony.Patch(AccessTools.Method(typeof(MyEngineerToolBase), "GetTargetBlock"),
                    postfix: new HarmonyMethod(typeof(AreaWelder), nameof(TargetPostfix)));
                // Prefix runs before each weapon switch, so an auto-held trigger is released
                // before the tool changes.
                harmony.Patch(AccessTools.Method(typeof(MyCharacter), "SwitchToWeaponInternal"),
                    prefix: new HarmonyMethod(typeof(AreaWelder), nameof(BeforeSwitch)));
            }
            catch (Exception x) { Status = "Сварка по области недоступна: " + x.Message; }
        }
        /// <summary>
        /// Releases the trigger before unpatching; Clear resets only the scan, not supply memory or
        /// projections.
        /// </summary>
        public static void Dispose() { StopAutomatic(); harmony?.UnpatchAll(Owner); Clear(); }
        /// <summary>
        /// scanAt = MinValue makes the next Update start a fresh scan at once.
        /// </summary>
        private static void Clear() { ready.Clear(); found.Clear(); grids.Clear(); scanning = null; target = null; scanAt = DateTime.MinValue; tool = null; }
        /// <summary>
        /// A block with owner 0 falls back to the grid's first big owner. Owner, FactionShare and
        /// Friends relations count; any other relation is rejected.
        /// </summary>
        private static bool Own(MySlimBlock b)
        {
            long owner = b.OwnerId;
            if (owner == 0 && b.CubeGrid.BigOwners.Count > 0) owner = b.CubeGrid.BigOwners[0];
            MyRelationsBetweenPlayerAndBlock r = MyIDModule.GetRelationPlayerBlock(owner, MySession.Static.LocalPlayerId);
            return r == MyRelationsBetweenPlayerAndBlock.Owner || r == MyRelationsBetweenPlayerAndBlock.FactionShare ||
                r == MyRelationsBetweenPlayerAndBlock.Friends;
        }
        /// <summary>
        /// Rejects blocks on closed or physics-less grids, blocks no longer at their position, and
        /// fully built undeformed blocks. With range 6, a block 7 m away gives 49 &gt; 36 and
        /// fails.
        /// </summary>
        private static bool Valid(MySlimBlock b, Vector3D player)
        {
            return b != null && !b.CubeGrid.Closed && b.CubeGrid.Physics != null &&
                b.CubeGrid.GetCubeBlock(b.Position) == b && (!b.IsFullIntegrity || b.HasDeformation) &&
                Vector3D.DistanceSquared(b.WorldPosition, player) <= range * range && Own(b);
        }

        /// <summary>
        /// Step order matters: caches are reset first, then projections are updated before the scan
        /// so that projectionReady is current when AutomaticTrigger runs.
        /// </summary>
        public static void Update(Settings settings)
        {
            // A new session object means grids, ids and containers from the old one are
            // meaningless, so every cache is cleared.
            if (memorySession != MySession.Static)
            {
                StopAutomatic();
                Clear(); ClearProjections(); needsMemory.Clear(); remembered.Clear(); cargo.Clear(); Sources.Clear(); sourceRetry.Clear(); pendingSource = 0; resetNearby.Clear(); sourcesAt = supplyAt = DateTime.MinValue;
                memorySession = MySession.Static;
            }
            // A null setting counts as ""; any change from the last seen value triggers one reset.
            string reset = settings.AreaWeldSupplyReset ?? "";
            if (resetRequest != null && resetRequest != reset)
            {
                // Blocks now in ready go into resetNearby so RememberNeeds does not re-add them
                // right away; projection requests move to resetGhosts.
                foreach (var b in ready) resetNearby.Add(b); ResetProjectionRequests();
                needsMemory.Clear(); remembered.Clear(); sourceRetry.Clear(); pendingSource = 0;
                // Pushing supplyAt back 2 s keeps this message visible before Supply overwrites
                // it.
                supplyStatus = "Запросы компонентов сброшены"; supplyAt = DateTime.UtcNow.AddSeconds(2);
            }
            resetRequest = reset;
            UpdateSources();
            enabled = settings.AreaWelding;
            MyCharacter character = MySession.Static?.LocalCharacter;
            bool autoRequested = enabled && settings.AutoAreaWelding;
            // Raised only when auto mode turns on. It is cleared once a welder is held, so
            // switching away later does not re-equip.
            if (autoRequested && !autoMode) equipPending = true;
            if (!autoRequested) StopAutomatic();
            autoMode = autoRequested;
            // At most one equip attempt every 2 s, and only while the player controls a living
            // character that holds no welder.
            if (autoMode && equipPending && character != null && !character.IsDead && MySession.Static.ControlledEntity?.Entity == character &&
                !(character.CurrentWeapon is MyWelder) && DateTime.UtcNow >= equipAt)
            {
                equipAt = DateTime.UtcNow.AddSeconds(2);
                var inventory = character.GetInventory();
                // Takes any inventory item whose subtype starts with "Welder", ignoring case, and
                // picks the first in descending name order.
                var welder = inventory?.GetItems().Where(i => i.Content.SubtypeName.StartsWith("Welder", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(i => i.Content.SubtypeName).FirstOrDefault();
                if (welder.HasValue && welder.Value.Amount > 0) character.SwitchToWeapon(welder.Value.ItemId);
            }
            var currentWelder = character?.CurrentWeapon as MyWelder;
            if (currentWelder != null) equipPending = false;
            // Without a held welder and control of the character, the trigger is released and the
            // scan dropped, but Supply still runs.
            if (!enabled || currentWelder == null || character.IsDead || MySession.Static.ControlledEntity?.Entity != character)
            {
                StopAutomatic();
                Clear();
                Supply(settings);
                Status = enabled ? "Сварка по области: нужен сварщик в рюкзаке/руках и управление персонажем" : "Сварка по области выключена";
                return;
            }
            // Range depends on the tool definition, so a different welder invalidates the scan.
            if (tool != currentWelder) { Clear(); tool = currentWelder; }
            MyEngineerToolBaseDefinition definition = MyDefinitionManager.Static.TryGetHandItemForPhysicalItem(tool.PhysicalItemDefinition.Id)
                as MyEngineerToolBaseDefinition;
            // Without a definition the range is unknown, so the trigger and supply steps are
            // skipped this frame.
            if (definition == null) { Status = "Не определена дальность сварщика"; return; }
            // Keen's tool welds anything within 3x maximum reach, but its
            // targeting ray evaluates only one grid at a time. Area welding has
            // its own exact block selector and can therefore merge nearby grids.
            range = MyEngineerToolBase.DEFAULT_REACH_DISTANCE * definition.DistanceMultiplier * 3;
            // Runs before the block scan so projectionReady is set for AutomaticTrigger later in
            // this call.
            UpdateProjections(settings, character);
            Vector3D player = character.PositionComp.GetPosition();
            // A new scan starts only after the last one finished and its 200 ms cooldown ran out;
            // during the cooldown the trigger and supply still run.
            if (scanning == null && grids.Count == 0)
            {
                if (DateTime.UtcNow < scanAt)
                {
                    AutomaticTrigger(character); Supply(settings);
                    return;
                }
                found.Clear();
                // WorldAABB.DistanceSquared measures to the grid's box, so large grids whose
                // centres are far away still qualify.
                grids = new Queue<MyCubeGrid>(MyEntities.GetEntities().OfType<MyCubeGrid>()
                    .Where(g => !g.Closed && g.Physics != null && g.PositionComp.WorldAABB.DistanceSquared(player) <= range * range));
            }
            Stopwatch timer = Stopwatch.StartNew();
            // Each frame's slice stops after 2000 cell checks or about 1 ms, whichever comes
            // first, and may cross from one grid to the next.
            for (int n = 0; n++ < 2000 && timer.Elapsed.TotalMilliseconds < 1.0;)
            {
                if (scanning == null)
                {
                    if (grids.Count == 0) break;
                    scanning = grids.Dequeue();
                    if (scanning.Closed) { scanning = null; continue; }
                    Vector3I center = scanning.WorldToGridInteger(player);
                    // With range 6 on a 2.5 m grid: ceil(2.4) + 1 = 4, a box of 9×9×9 = 729 cells.
                    // On a 0.5 m grid: 13, so 27³ = 19683 cells, about ten slices.
                    int radius = (int)Math.Ceiling(range / scanning.GridSize) + 1;
                    min = center - new Vector3I(radius);
                    max = center + new Vector3I(radius);
                    cell = min;
                }
                // The grid can close between frames while its scan is paused.
                if (scanning.Closed) { scanning = null; continue; }
                var block = scanning.GetCubeBlock(cell);
                if (Valid(block, player)) found.Add(block);
                // Steps like an odometer: X first, then Y, then Z; once Z passes max, this grid is
                // done.
                if (++cell.X > max.X) { cell.X = min.X; if (++cell.Y > max.Y) { cell.Y = min.Y; if (++cell.Z > max.Z) scanning = null; } }
            }
            if (scanning == null && grids.Count == 0)
            {
                // The fixed order by grid id and then X, Y, Z gives TargetPostfix's round-robin a
                // stable sequence between scans.
                ready = found.OrderBy(b => b.CubeGrid.EntityId).ThenBy(b => b.Position.X).ThenBy(b => b.Position.Y).ThenBy(b => b.Position.Z).ToList();
                scanAt = DateTime.UtcNow.AddMilliseconds(200);
                Status = "Сварка по области: максимум " + range.ToString("N1") + " м • недоварено в радиусе: " + ready.Count +
                    (autoMode ? " • автосварка" : " • удерживайте ЛКМ");
            }
            AutomaticTrigger(character);
            Supply(settings);
        }
        /// <summary>
        /// Ownership is cleared before EndShootSync, so a failing call cannot leave it set; any
        /// exception from the release is swallowed.
        /// </summary>
        private static void StopAutomatic()
        {
            bool shouldRelease = ownsTrigger;
            MyCharacter character = triggerCharacter;
            ownsTrigger = false; triggerCharacter = null; triggerTool = null;
            if (shouldRelease && character != null)
            {
                try { character.EndShootSync(MyShootActionEnum.PrimaryAction); } catch { }
            }
        }
        /// <summary>
        /// Harmony prefix; it acts only when the switching character is the one whose trigger this
        /// code holds.
        /// </summary>
        private static void BeforeSwitch(MyCharacter __instance)
        {
            if (ownsTrigger && triggerCharacter == __instance) StopAutomatic();
        }
        /// <summary>
        /// Holds the trigger while a valid scanned block or a buildable ghost exists and no cursor
        /// is visible; otherwise it releases it.
        /// </summary>
        private static void AutomaticTrigger(MyCharacter character)
        {
            bool builderReady = MyAPIGateway.Gui?.IsCursorVisible != true &&
                (ready.Any(b => Valid(b, character.PositionComp.GetPosition())) || projectionReady);
            if (!autoMode || character.IsDead || !builderReady) { StopAutomatic(); return; }
            // A press owned for another character or tool is released, and can be pressed again
            // below in the same call.
            if (ownsTrigger && (character != triggerCharacter || tool != triggerTool)) StopAutomatic();
            // If the player is already shooting, ownership is not taken, so a later stop leaves
            // the player's press alone.
            if (!character.IsShooting(MyShootActionEnum.PrimaryAction))
            {
                character.BeginShootSync((Vector3)character.WorldMatrix.Forward, MyShootActionEnum.PrimaryAction);
                ownsTrigger = true; triggerCharacter = character; triggerTool = tool;
            }
        }
        /// <summary>
        /// Rebuilt at most every 2 s, and even while welding is off, so the source list stays
        /// current for settings.
        /// </summary>
        private static void UpdateSources()
        {
            if (DateTime.UtcNow < sourcesAt) return;
            sourcesAt = DateTime.UtcNow.AddSeconds(2);
            cargo.Clear(); Sources.Clear();
            MyCharacter c = MySession.Static?.LocalCharacter;
            if (c == null) return;
            Vector3D p = c.PositionComp.GetPosition();
            foreach (MyCubeGrid grid in MyEntities.GetEntities().OfType<MyCubeGrid>()
                .Where(g => !g.Closed && g.Physics != null && g.PositionComp.WorldAABB.DistanceSquared(p) <= 200 * 200))
            {
                MyCubeBlock[] containers = grid.GetFatBlocks().Where(b => b is IMyCargoContainer && Own(b.SlimBlock) &&
                    ((IMyTerminalBlock)b).HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership)).ToArray();
                if (containers.Length == 0) continue;
                cargo.AddRange(containers);
                Sources.Add(new BlockSupplyShipInfo { Id = grid.EntityId, Name = grid.DisplayName });
            }
        }
        /// <summary>
        /// First refreshes up to 64 remembered blocks, wherever they are, then adds valid blocks
        /// from the latest scan.
        /// </summary>
        private static void RememberNeeds()
        {
            // missing stays empty for a null, unowned or finished block, and the key then leaves
            // remembered.
            void Refresh(string key, MySlimBlock block)
            {
                var missing = new Dictionary<string, int>();
                if (block != null && Own(block) && (!block.IsFullIntegrity || block.HasDeformation)) block.GetMissingComponents(missing);
                needsMemory.Update(key, missing);
                if (missing.Count == 0) remembered.Remove(key);
            }
            // Refresh already-known damaged blocks as welding progresses.
            string[] keys = remembered.Keys.ToArray();
            for (int n = 0; n < Math.Min(64, keys.Length); n++)
            {
                // Masking the sign bit keeps the index non-negative after refreshTurn overflows.
                // With 100 keys, one call refreshes keys 0–63, and the next refreshes 64–99 and
                // then 0–27.
                string key = keys[(refreshTurn++ & int.MaxValue) % keys.Length];
                // A grid that is not loaded is skipped but its key stays, to be retried later.
                if (!remembered.TryGetValue(key, out var location) || !MyEntities.TryGetEntityById(location.grid, out MyEntity en, false) ||
                    !(en is MyCubeGrid grid) || grid.Closed || grid.Physics == null) continue;
                Refresh(key, grid.GetCubeBlock(location.position));
            }
            MyCharacter character = MySession.Static?.LocalCharacter;
            if (!(character?.CurrentWeapon is MyWelder) || MySession.Static.ControlledEntity?.Entity != character) return;
            resetNearby.RemoveWhere(b => !Valid(b, character.PositionComp.GetPosition()));
            foreach (MySlimBlock block in ready.Where(b => Valid(b, character.PositionComp.GetPosition()) && !resetNearby.Contains(b)))
            {
                string key = block.CubeGrid.EntityId + ":" + block.Position;
                // Once 4096 keys are held, new blocks are ignored, but known ones still refresh.
                if (!remembered.ContainsKey(key) && remembered.Count >= 4096) continue;
                remembered[key] = (block.CubeGrid.EntityId, block.Position);
                Refresh(key, block);
            }
        }
        /// <summary>
        /// Every 2 s at most: update needs, settle any pending transfer, work out shortages, then
        /// ask for one transfer from the nearest usable container.
        /// </summary>
        private static void Supply(Settings settings)
        {
            if (!settings.AreaWeldSupply || !settings.AreaWelding) { supplyStatus = ""; return; }
            if (DateTime.UtcNow < supplyAt) return;
            supplyAt = DateTime.UtcNow.AddSeconds(2);
            MyCharacter character = MySession.Static?.LocalCharacter;
            if (character == null || character.IsDead) return;
            MyInventory destination = character.GetInventory();
            if (destination == null) return;
            RememberNeeds();
            RememberProjectionNeeds(settings);
            // Confirmed when the backpack amount rises, e.g. from 3 to 23. After 4 s without a
            // rise, that container is skipped for 10 s; until then, nothing else is requested.
            if (pendingSource != 0)
            {
                if ((double)destination.GetItemAmount(pendingComponent) > pendingBefore) pendingSource = 0;
                else if (DateTime.UtcNow >= pendingUntil) { sourceRetry[pendingSource] = DateTime.UtcNow.AddSeconds(10); pendingSource = 0; }
                else { supplyStatus = "Пополнение: ожидается подтверждение переноса сервером"; return; }
            }
            var available = new Dictionary<string, double>();
            var need = needsMemory.Totals();
            // Available means only what is in the backpack; cargo stock is not counted.
            foreach (var kvp in need) available[kvp.Key] = (double)destination.GetItemAmount(new MyDefinitionId(typeof(MyObjectBuilder_Component), kvp.Key));
            var shortages = WeldingSupplyRules.Shortages(need, available);
            string totalStatus = "Память сварки: " + needsMemory.Count + " блоков • не хватает " + shortages.Values.Sum().ToString("N0") + " компонентов";
            if (shortages.Count == 0) { supplyStatus = need.Count == 0 ? "Память сварки: нет недостающих компонентов" : totalStatus + " • всё нужное в рюкзаке"; return; }
            // Nearest containers first, by squared distance to the player.
            foreach (MyCubeBlock cargoBlock in cargo.OrderBy(b => Vector3D.DistanceSquared(b.PositionComp.GetPosition(), character.PositionComp.GetPosition())))
            {
                // Re-checked because the cargo list may be 2 s old; an AreaWeldSupplyGrid of 0
                // allows every grid.
                if (cargoBlock.Closed || cargoBlock.CubeGrid.Closed ||
                    (settings.AreaWeldSupplyGrid != 0 && cargoBlock.CubeGrid.EntityId != settings.AreaWeldSupplyGrid) ||
                    Vector3D.DistanceSquared(cargoBlock.PositionComp.GetPosition(), character.PositionComp.GetPosition()) > 200 * 200 || !Own(cargoBlock.SlimBlock) ||
                    !((IMyTerminalBlock)cargoBlock).HasPlayerAccess(MySession.Static.LocalPlayerId,
                        MyRelationsBetweenPlayerAndBlock.NoOwnership)) continue;
                if (sourceRetry.TryGetValue(cargoBlock.EntityId, out DateTime retry) && DateTime.UtcNow < retry) continue;
                IMyInventory inventory = ((IMyTerminalBlock)cargoBlock).GetInventory();
                var source = inventory as MyInventory;
                if (source == null) continue;
                var items = new List<VRage.Game.ModAPI.Ingame.MyInventoryItem>(); inventory.GetItems(items);
                foreach (var item in items)
                {
                    if (item.Type.TypeId != "MyObjectBuilder_Component" ||
                        !shortages.TryGetValue(item.Type.SubtypeId, out double wanted)) continue;
                    // The item is found again on the MyInventory to read its definition id for
                    // constraint and fit checks.
                    var physical = source.GetItemByID(item.ItemId);
                    if (!physical.HasValue) continue;
                    MyDefinitionId definition = physical.Value.Content.GetObjectId();
                    if (!destination.CheckConstraint(definition)) continue;
                    // Capped at 50 per request: if TransferAmount yields 120, 50 are requested;
                    // results below 1 are skipped.
                    double transfer = Math.Min(50, WeldingSupplyRules.TransferAmount(wanted, (double)item.Amount, (double)destination.ComputeAmountThatFits(definition)));
                    if (transfer < 1) continue;
                    pendingComponent = definition;
                    // Snapshot taken before the request; the pending check compares against it on
                    // a later call.
                    pendingBefore = (double)destination.GetItemAmount(definition);
                    pendingUntil = DateTime.UtcNow.AddSeconds(4);
                    pendingSource = cargoBlock.EntityId;
                    MyInventory.TransferByUser(source, destination, item.ItemId, -1, (VRage.MyFixedPoint)transfer);
                    supplyStatus = totalStatus + "\nЗапрошено " + transfer.ToString("N0") + " × " + item.Type.SubtypeId +
                        " из «" + cargoBlock.CubeGrid.DisplayName + "». Перенос подтверждает сервер.";
                    // Only one request is sent per call, so at most one transfer waits for
                    // confirmation.
                    return;
                }
            }
            // Reached when no usable container holds any short component, or each found one gave a
            // transfer below 1.
            supplyStatus = totalStatus + " • ожидание базы/запаса в пределах 200 м или места в рюкзаке";
        }
        /// <summary>
        /// Swaps the tool's target for a scanned block; when no valid one exists, the original
        /// result stays.
        /// </summary>
        private static void TargetPostfix(MyEngineerToolBase __instance, ref MySlimBlock __result)
        {
            // Acts only on the welder this code scanned with, and only while the local player
            // controls the character.
            if (!enabled || __instance != tool || tool == null || MySession.Static?.LocalCharacter == null) return;
            MyCharacter character = MySession.Static.LocalCharacter;
            if (MySession.Static.ControlledEntity?.Entity != character) return;
            Vector3D player = character.PositionComp.GetPosition();
            // A target is kept for 500 ms unless it stops being valid.
            if (DateTime.UtcNow >= switchAt || !Valid(target, player))
            {
                target = null;
                for (int n = 0; n < ready.Count; n++)
                {
                    // With 3 ready blocks and turn 7, the first index tried is 7 % 3 = 1; the loop
                    // tries each index at most once.
                    MySlimBlock candidate = ready[(turn++ & int.MaxValue) % ready.Count];
                    if (!Valid(candidate, player)) continue;
                    target = candidate;
                    break;
                }
                switchAt = DateTime.UtcNow.AddMilliseconds(500);
            }
            if (target != null) __result = target;
        }
        /// <summary>
        /// The ghost must belong to this projector's projected grid and lie within weld range; the
        /// projector must be working, owned and accessible.
        /// </summary>
        private static bool ProjectionValid(MyProjectorBase p, MySlimBlock b, Vector3D player)
        {
            return p != null && !p.Closed && p.IsWorking && Own(p.SlimBlock) &&
                p.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership) &&
                p.ProjectedGrid == b?.CubeGrid && !b.CubeGrid.Closed &&
                Vector3D.DistanceSquared(b.WorldPosition, player) <= range * range;
        }
        /// <summary>
        /// The "projection:" prefix and the projector id keep these keys apart from damaged-block
        /// keys and from other projectors.
        /// </summary>
        private static string ProjectionKey(MyProjectorBase p, MySlimBlock b) { return "projection:" + p.EntityId + ":" + b.Position; }
        private static void ClearProjections()
        {
            projectionScan?.Dispose(); projectionScan = null; projectionRequests.Clear(); projectionCandidates.Clear(); resetGhosts.Clear();
            projectionReady = false; projectionScanAt = projectionBuildAt = DateTime.MinValue;
        }
        private static void ResetProjectionRequests()
        {
            // Keep the projector's own ghost blocks so they can receive the
            // post-reset material again instead of disappearing until another
            // cache rescan. They still do not count toward pending shortages.
            foreach (var request in projectionRequests.Values) resetGhosts.Add(request.block);
            foreach (var candidate in projectionCandidates) resetGhosts.Add(candidate.block);
            projectionRequests.Clear();
        }
        /// <summary>
        /// Lazy, and resumed across frames. Grid, projector and block lists are copied to arrays,
        /// so later frames never iterate live collections.
        /// </summary>
        private static IEnumerable<(MyProjectorBase projector, MySlimBlock block)> ProjectionBlocks()
        {
            foreach (MyCubeGrid grid in MyEntities.GetEntities().OfType<MyCubeGrid>().ToArray().Where(g => !g.Closed && g.Physics != null))
                foreach (MyProjectorBase projector in grid.GetFatBlocks().OfType<MyProjectorBase>().ToArray())
                {
                    if (projector.Closed || !projector.IsWorking || projector.ProjectedGrid == null || !Own(projector.SlimBlock) ||
                        !projector.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership)) continue;
                    foreach (MySlimBlock block in projector.ProjectedGrid.GetBlocks().ToArray()) yield return (projector, block);
                }
        }
        /// <summary>
        /// A time-sliced pass finds buildable ghosts in range; while shooting or in auto mode, at
        /// most one build is requested per second.
        /// </summary>
        private static void UpdateProjections(Settings settings, MyCharacter character)
        {
            projectionReady = false;
            // Stops scanning; existing requests are dropped by RememberProjectionNeeds on the next
            // supply step.
            if (!settings.AreaWeldProjections) { projectionScan?.Dispose(); projectionScan = null; projectionCandidates.Clear(); return; }
            Vector3D player = character.PositionComp.GetPosition();
            // Reset ghosts that leave range or close are forgotten, so they can become requests
            // again later.
            resetGhosts.RemoveWhere(b => b.CubeGrid.Closed || Vector3D.DistanceSquared(b.WorldPosition, player) > range * range);
            // Build validity expires as resources, placement rules, and player
            // position change. Rebuild the cache at the existing service cadence
            // rather than holding an enormous stale projection indefinitely.
            if (projectionScan == null && DateTime.UtcNow >= projectionScanAt)
            {
                projectionCandidates.Clear();
                projectionScan = ProjectionBlocks().GetEnumerator();
            }
            Stopwatch timer = Stopwatch.StartNew();
            // Keep single-frame latency bounded, but inspect enough blocks to
            // finish realistic projections in a few ticks instead of taking
            // roughly four seconds for a 2,000-block projection.
            for (int inspected = 0; projectionScan != null && inspected < 2000 && timer.Elapsed.TotalMilliseconds < 1.0; inspected++)
            {
                if (!projectionScan.MoveNext()) { projectionScan.Dispose(); projectionScan = null; projectionScanAt = DateTime.UtcNow.AddMilliseconds(500); break; }
                var item = projectionScan.Current;
                // Only ghosts whose CanBuild result is OK become candidates.
                if (!ProjectionValid(item.projector, item.block, player) || item.projector.CanBuild(item.block, true) != Sandbox.ModAPI.BuildCheckResult.OK) continue;
                projectionCandidates.Add(item);
                // Requests are made only with supply on, never for reset ghosts, and not beyond
                // 512.
                if (settings.AreaWeldSupply && !resetGhosts.Contains(item.block) && projectionRequests.Count < 512)
                    projectionRequests[ProjectionKey(item.projector, item.block)] = item;
            }
            // Every candidate, including ones from a finished pass, is re-checked each frame,
            // since build validity changes.
            projectionCandidates.RemoveAll(e => !ProjectionValid(e.projector, e.block, player) || e.projector.CanBuild(e.block, true) != Sandbox.ModAPI.BuildCheckResult.OK);
            projectionReady = projectionCandidates.Count > 0;
            // Auto mode alone allows building, even if the trigger is not down yet.
            bool shooting = autoMode || character.IsShooting(MyShootActionEnum.PrimaryAction);
            if (!projectionReady || !shooting || MyAPIGateway.Gui?.IsCursorVisible == true || DateTime.UtcNow < projectionBuildAt) return;
            projectionBuildAt = DateTime.UtcNow.AddSeconds(1);
            foreach (var item in projectionCandidates.OrderBy(e => Vector3D.DistanceSquared(e.block.WorldPosition, player)))
            {
                // Outside creative mode, the character must be able to start the block; failing
                // blocks are skipped in favour of the next nearest.
                if (!MySession.Static.CreativeMode && !character.CanStartConstruction(item.block.BlockDefinition)) continue;
                if (!MySession.Static.CheckResearchAndNotify(MySession.Static.LocalPlayerId, item.block.BlockDefinition.Id)) continue;
                // Creative mode charges the block's full PCU; otherwise it charges the
                // construction-stage cost.
                int pcu = MySession.Static.CreativeMode ? item.block.BlockDefinition.PCU : MyCubeBlockDefinition.PCU_CONSTRUCTION_STAGE_COST;
                if (!MySession.Static.CheckLimitsAndNotify(MySession.Static.LocalPlayerId, item.block.BlockDefinition.GetLimitType(), pcu, 0, item.projector.CubeGrid.BlocksCount)) continue;
                // Only the nearest block passing all checks is requested; the method then returns.
                item.projector.Build(item.block, MySession.Static.LocalPlayerId, character.EntityId, true, MySession.Static.LocalPlayerId);
                Status = "Стройка проекции: запрошен блок «" + item.block.BlockDefinition.DisplayNameText + "»";
                return;
            }
        }
        /// <summary>
        /// Turns each projection request into its block's full component list, since a ghost has
        /// none of its components yet.
        /// </summary>
        private static void RememberProjectionNeeds(Settings settings)
        {
            // With projections off, every projection key leaves needs memory.
            if (!settings.AreaWeldProjections) { foreach (string key in projectionRequests.Keys) needsMemory.Remove(key); projectionRequests.Clear(); return; }
            // Copied to an array because entries are removed inside the loop.
            foreach (var entry in projectionRequests.ToArray())
            {
                MyProjectorBase p = entry.Value.projector; MySlimBlock b = entry.Value.block;
                if (p.Closed || !p.IsWorking || p.ProjectedGrid != b.CubeGrid || b.CubeGrid.Closed || !Own(p.SlimBlock) ||
                    !p.HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership) ||
                    p.CanBuild(b, false) == Sandbox.ModAPI.BuildCheckResult.AlreadyBuilt) { needsMemory.Remove(entry.Key); projectionRequests.Remove(entry.Key); continue; }
                var missing = new Dictionary<string, int>();
                // Repeated entries add up: SteelPlate 4 and SteelPlate 2 give SteelPlate 6.
                foreach (var component in b.BlockDefinition.Components) { string id = component.Definition.Id.SubtypeName; missing[id] = (missing.TryGetValue(id, out int old) ? old : 0) + component.Count; }
                needsMemory.Update(entry.Key, missing);
            }
        }
    }
}
