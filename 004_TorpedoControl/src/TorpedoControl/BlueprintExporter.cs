/*
 * Exports ships named in a request file to local blueprint folders, one ship at a time. Tick reads
 * the request file at most every 100 ms and queues the distinct grid ids from each new request.
 * For each id, Snapshot copies the grid and its mechanically linked grids on the calling thread,
 * builds a prefab, and starts Save as a background task. A later Tick collects that task's folder
 * or error into the shared result and publishes progress through Files.Write. While a write is
 * pending, no new snapshot starts. When the queue is empty, the result is marked Done and the
 * request is cleared so the next one can be read.
 */
using Sandbox.Common.ObjectBuilders;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.GUI;
using Sandbox.Engine.Networking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using VRage;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ObjectBuilders.Private;
using VRage.Utils;
using VRageMath;

namespace TorpedoControl
{
    /// <summary>
    /// Выгружает корабли по заявке в локальные чертежи: стандартный prefab, без
    /// самодельных определений. Снимок корабля и сборка prefab выполняются в игровом
    /// потоке; запись файла и его проверка чтением — в фоновой задаче.
    /// </summary>
    internal sealed class BlueprintExporter
    {
        /// <summary>
        /// Id of the last accepted request, so a request file left unchanged is not processed a
        /// second time.
        /// </summary>
        private string seen = "";
        private BlueprintExportRequest request;
        private readonly Queue<long> queue = new Queue<long>();
        private readonly HashSet<long> copied = new HashSet<long>();
        private BlueprintExportResult result;
        /// <summary>
        /// The pending background save; while it is set and not finished, Tick returns early.
        /// </summary>
        private Task<string> writer;

        private DateTime pollAt;

        public void Tick(string session)
        {
            // Заявка приходит файлом — опрашивать его каждый тик не нужно.
            if (DateTime.UtcNow < pollAt) return;
            pollAt = DateTime.UtcNow.AddMilliseconds(100);
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // the recorded error is its plain message.
            if (writer != null)
            {
                if (!writer.IsCompleted) return;
                try { result.Folders.Add(writer.GetAwaiter().GetResult()); }
                catch (Exception e) { result.Errors.Add(e.Message); }
                writer = null;
                Publish();
            }
            if (request == null)
            {
                BlueprintExportRequest r;
                // Any exception while reading leaves no request, and the read is retried on the
                // next poll.
                try { r = Files.Read<BlueprintExportRequest>("blueprint-export"); }
                catch { return; }
                if (r.Id == seen || !r.Fresh(session, DateTime.UtcNow)) return;
                seen = r.Id;
                request = r;
                copied.Clear();
                // Duplicates are dropped before counting, so Grids {5, 5, 7} gives Requested = 2.
                foreach (var id in r.Grids.Distinct()) queue.Enqueue(id);
                result = new BlueprintExportResult { Id = r.Id, Session = session, Requested = queue.Count };
                Publish();
            }
            // Ids already copied as part of an earlier ship are skipped. A failed snapshot is
            // logged and the next id is tried. A successful one returns, so each save finishes
            // before the next id is taken.
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                if (copied.Contains(id)) continue;
                try { Snapshot(id); }
                catch (Exception e)
                {
                    result.Errors.Add(e.Message);
                    Publish();
                    continue;
                }
                return;
            }
            // Reached only with no pending writer and an empty queue.
            result.Done = true;
            Publish();
            request = null;
        }

        // Снимок корабля со всеми механически связанными гридами; запись уходит в фон.
        private void Snapshot(long id)
        {
            MyEntity entity;
            var grid = MyEntities.TryGetEntityById(id, out entity) ? entity as MyCubeGrid : null;
            if (grid == null || grid.Closed || grid.IsPreview || grid.Physics == null)
                throw new IOException("Корабль " + id + " больше не загружен");
            var grids = new List<MyCubeGrid>();
            grid.GetConnectedGrids(GridLinkTypeEnum.Mechanical, grids);
            // Makes sure the requested grid is in the list whatever GetConnectedGrids returns.
            if (!grids.Contains(grid)) grids.Add(grid);
            // If the requested grid passes the filter, it sorts first (true before false when
            // descending), and the rest follow by EntityId. CreatePrefab gives the ship name to
            // grid 0.
            var selected = grids.Where(g => !g.Closed && !g.MarkedForClose && !g.IsPreview
                && g.BlocksCount > 0).OrderByDescending(g => g == grid).ThenBy(g => g.EntityId).ToArray();
            var built = selected.Select(g => (MyObjectBuilder_CubeGrid)g.GetObjectBuilder(true)).ToArray();
            var prefab = CreatePrefab(built, grid.DisplayName);
            // Grids are marked as copied only after CreatePrefab succeeds. If it throws, they stay
            // available to later ids.
            foreach (var g in selected) copied.Add(g.EntityId);
            // The last argument counts ships already finished: 1 saved plus 1 failed gives 2.
            var folder = BlueprintExportNames.NewFolder(
                MyBlueprintUtils.BLUEPRINT_FOLDER_LOCAL, grid.DisplayName, request.Id,
                result.Folders.Count + result.Errors.Count);
            writer = Task.Run(() => Save(prefab, folder));
            // Reading Exception marks a fault as observed. Tick still receives the same exception
            // through GetResult.
            writer.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Rejects the whole ship if any grid has no blocks. On the copied builders it zeroes
        /// velocities, removes pilots and stops turret fire, then wraps the grids in one ship
        /// blueprint inside a definitions container.
        /// </summary>
        internal static MyObjectBuilder_Definitions CreatePrefab(MyObjectBuilder_CubeGrid[] grids, string name)
        {
            if (grids == null || grids.Length == 0
                || grids.Any(g => g.CubeBlocks == null || g.CubeBlocks.Count == 0))
                throw new IOException("Пустой грид нельзя сохранить в чертежи");
            foreach (var g in grids)
            {
                g.LinearVelocity = Vector3.Zero;
                g.AngularVelocity = Vector3.Zero;
                g.GridGeneralDamageModifier = 1;
                g.Immune = false;
                foreach (var cockpit in g.CubeBlocks.OfType<MyObjectBuilder_Cockpit>()) cockpit.Pilot = null;
                foreach (var turret in g.CubeBlocks.OfType<MyObjectBuilder_LargeMissileTurret>()) turret.IsShooting = false;
            }
            var prefab = MyObjectBuilderSerializerKeen.CreateNewObject<MyObjectBuilder_ShipBlueprintDefinition>();
            prefab.Id = new MyDefinitionId(typeof(MyObjectBuilder_ShipBlueprintDefinition), BlueprintExportNames.Safe(name));
            prefab.CubeGrids = grids;
            prefab.RespawnShip = false;
            // The blueprint's DisplayName holds the local user name, while the ship name goes on
            // the first grid.
            prefab.DisplayName = MyGameService.UserName;
            prefab.OwnerSteamId = MyGameService.UserId;
            prefab.CubeGrids[0].DisplayName = name;
            // Список DLC по определениям блоков, где они и объявлены.
            prefab.DLCs = grids.SelectMany(g => g.CubeBlocks)
                .Select(b => MyDefinitionManager.Static.GetCubeBlockDefinition(b))
                .Where(d => d?.DLCs != null).SelectMany(d => d.DLCs).Distinct().ToArray();
            var container = MyObjectBuilderSerializerKeen.CreateNewObject<MyObjectBuilder_Definitions>();
            container.ShipBlueprints = new[] { prefab };
            return container;
        }

        /// <summary>
        /// Serializes to a uniquely named temp file in the target folder and reads it back. It
        /// compares the grid count and each grid's block count, then moves the temp file to bp.sbc.
        /// File.Move throws if bp.sbc already exists.
        /// </summary>
        internal static string Save(MyObjectBuilder_Definitions prefab, string folder)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "bp.sbc");
            var temp = Path.Combine(folder, ".bpexport-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var xml = new XmlTextWriter(temp, new UTF8Encoding(false)) { Formatting = Formatting.Indented })
                    MyXmlSerializerManager.GetSerializer(typeof(MyObjectBuilder_Definitions))
                        .Serialize(xml, prefab);
                // For example, grids with 120 and 8 blocks must read back as exactly two grids
                // with 120 and 8 blocks.
                if (!MyObjectBuilderSerializerKeen.DeserializeXML(temp, out MyObjectBuilder_Definitions check)
                    || check.ShipBlueprints == null || check.ShipBlueprints.Length != 1
                    || check.ShipBlueprints[0].CubeGrids?.Length != prefab.ShipBlueprints[0].CubeGrids.Length)
                    throw new IOException("Чертёж не прошёл проверку чтения");
                for (var i = 0; i < prefab.ShipBlueprints[0].CubeGrids.Length; i++)
                    if (check.ShipBlueprints[0].CubeGrids[i].CubeBlocks?.Count
                        != prefab.ShipBlueprints[0].CubeGrids[i].CubeBlocks.Count)
                        throw new IOException("При сохранении потеряны блоки чертежа");
                File.Move(temp, path);
                return folder;
            }
            finally
            {
                // After a successful Move the temp file is gone, so this deletes only leftovers
                // from a failure.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Stamps the time and builds a progress line such as "1 / 3" while running. When done, it
        /// gives the saved count plus the error count and first error.
        /// </summary>
        private void Publish()
        {
            result.Utc = DateTime.UtcNow;
            result.Message = result.Done
                ? $"Сохранено чертежей: {result.Folders.Count}" + (result.Errors.Count > 0
                    ? $" · Ошибок: {result.Errors.Count} · {result.Errors[0]}" : "")
                : $"Сохранение чертежей: {result.Folders.Count} / {result.Requested}";
            Files.Write("blueprint-result", result);
        }
    }
}
