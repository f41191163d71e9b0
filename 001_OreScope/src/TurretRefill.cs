/*
 * Moves ammunition from the local character's backpack into nearby turrets the player may use,
 * with one request at a time. Each Update rescans grids within 200 m in slices of about a
 * millisecond and refreshes the fill markers four times a second. It then either waits for the
 * previous transfer to arrive in the target or issues a new one, at most once a second. A transfer
 * counts as confirmed only when the target's amount of that ammo rises; if it does not within
 * three seconds, the turret is skipped for ten. Draw renders the cached markers for turrets that
 * are still accessible.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Weapons;
using Sandbox.Game.World;
using Sandbox.ModAPI.Ingame;
using VRage.Game;
using VRage.Game.Entity;
using VRage.ModAPI;
using VRage.ObjectBuilders;
using VRageMath;

namespace LorriTor;

/// <summary>Discrete client-side turret reloading through the normal Move Item path; never overfills a target.</summary>
internal static class TurretRefill
{
  /// <summary>
  /// Range in metres, compared in squared form (40000).
  /// </summary>
  const double Radius = 200;
  /// <summary>
  /// turrets holds the last completed scan and found the one in progress, so readers never see a
  /// half-built list.
  /// </summary>
  static readonly List<MyLargeTurretBase> turrets = [];
  static readonly List<MyLargeTurretBase> found = [];
  static readonly List<(MyLargeTurretBase Turret, string Text, Color Color, float Fill)> markers = [];
  /// <summary>
  /// Earliest time, per turret entity id, at which another transfer may be tried.
  /// </summary>
  static readonly Dictionary<long, DateTime> retry = [];
  /// <summary>
  /// grids and blocks let a scan resume across frames: the queue of grids still to visit and the
  /// enumerator over the current grid's blocks.
  /// </summary>
  static Queue<MyCubeGrid> grids = [];
  static IEnumerator<MyCubeBlock> blocks;
  static DateTime scanAt, requestAt, deadline, markersAt;
  static int turn;
  /// <summary>
  /// The in-flight transfer: target turret, ammo type, the target's amount before the request, and
  /// the confirmation deadline.
  /// </summary>
  static MyLargeTurretBase pending;
  static VRage.Game.MyDefinitionId pendingAmmo;
  static double before;
  public static string Status = "Пополнение турелей выключено";

  public static void Clear()
  {
    blocks?.Dispose(); blocks = null; grids.Clear(); turrets.Clear(); found.Clear();
    retry.Clear(); markers.Clear(); pending = null; requestAt = scanAt = markersAt = default; turn = 0;
    Status = "Пополнение турелей выключено";
  }

  /// <summary>
  /// True only while the turret is intact, is still the block at its own cell, is functional and is
  /// within Radius. The turret must also be owned, faction-shared or friendly and usable by the
  /// local player. It is checked again at each use because the cached lists can go stale.
  /// </summary>
  static bool Accessible(MyLargeTurretBase turret, Vector3D position) =>
    turret is not null && !turret.Closed && !turret.CubeGrid.Closed && turret.CubeGrid.Physics is not null &&
    !turret.CubeGrid.IsPreview && turret.CubeGrid.GetCubeBlock(turret.Position) == turret.SlimBlock &&
    turret.IsFunctional && Vector3D.DistanceSquared(turret.PositionComp.GetPosition(), position) <= Radius * Radius &&
    MyIDModule.GetRelationPlayerBlock(turret.OwnerId, MySession.Static.LocalPlayerId,
      MyOwnershipShareModeEnum.Faction, MyRelationsBetweenPlayerAndBlock.Enemies, MyRelationsBetweenFactions.Enemies,
      MyRelationsBetweenPlayerAndBlock.FactionShare, MyRelationsBetweenPlayerAndBlock.NoOwnership) is
      MyRelationsBetweenPlayerAndBlock.Owner or MyRelationsBetweenPlayerAndBlock.FactionShare or MyRelationsBetweenPlayerAndBlock.Friends &&
    ((IMyTerminalBlock)turret).HasPlayerAccess(MySession.Static.LocalPlayerId, MyRelationsBetweenPlayerAndBlock.NoOwnership);

  public static void Update(Settings settings)
  {
    var local = MySession.Static?.LocalCharacter;
    // Disabling the feature or losing a live character drops all cached state, including any
    // pending transfer.
    if (!settings.RefillTurrets || local is null || local.IsDead)
    {
      Clear();
      if (settings.RefillTurrets) Status = "Пополнение турелей: нужен живой персонаж";
      return;
    }
    var position = local.PositionComp.GetPosition();
    var now = DateTime.UtcNow;
    Scan(position, now);
    RefreshMarkers(position, now);
    // While a transfer has neither arrived nor timed out, no new request is made.
    if (pending is not null)
    {
      var target = Accessible(pending, position) ? pending.GetInventory(0) : null;
      // Comparing against the amount recorded before the request is how arrival is confirmed; the
      // move itself is carried out by the server.
      if (target is not null && (double)target.GetItemAmount(pendingAmmo) > before)
      {
        Status = $"Турели: боеприпасы поступили в «{pending.CustomName}»";
        pending = null;
      }
      else if (now >= deadline || target is null)
      {
        // A timeout or an unreachable target gives up and blocks that turret for ten seconds.
        retry[pending.EntityId] = now.AddSeconds(10); pending = null;
        Status = "Турели: перенос не подтверждён. Проверьте доступ и ограничения сервера";
      }
      else return;
    }
    // At most one new request per second.
    if (now < requestAt) return;
    requestAt = now.AddSeconds(1);
    var backpack = local.GetInventory(0);
    if (backpack is null) return;
    var ammo = backpack.GetItems().Where(i => i.Content.GetObjectId().TypeId == typeof(MyObjectBuilder_AmmoMagazine)).ToArray();
    if (ammo.Length == 0) { Status = "Пополнение турелей: в рюкзаке нет ракет или боеприпасов"; return; }
    for (var checkedTurrets = 0; checkedTurrets < turrets.Count; checkedTurrets++)
    {
      // turn persists between calls so attempts rotate over the turrets; the uint casts keep the
      // index non-negative after overflow.
      var turret = turrets[(int)((uint)turn++ % (uint)turrets.Count)];
      if (!Accessible(turret, position) || (retry.TryGetValue(turret.EntityId, out var retryAt) && now < retryAt)) continue;
      var target = turret.GetInventory(0);
      if (target is null || turret.GunBase is null) continue;
      foreach (var item in ammo)
      {
        var id = item.Content.GetObjectId();
        if (!turret.GunBase.IsAmmoMagazineCompatible(id) || !target.CheckConstraint(id)) continue;
        // Moves at most 10 whole items, limited by what the backpack holds and what fits. For
        // example, 25 in the backpack with room for 7.6 gives 7, while room for 0.4 gives 0 and
        // the item is skipped.
        var desired = Math.Floor(Math.Min(10, Math.Min((double)item.Amount, (double)target.ComputeAmountThatFits(id))));
        if (desired < 1) continue;
        // This state is recorded before the request so the next Update can compare against it.
        before = (double)target.GetItemAmount(id); pendingAmmo = id; pending = turret;
        deadline = now.AddSeconds(3);
        MyInventory.TransferByUser(backpack, target, item.ItemId, -1, (VRage.MyFixedPoint)desired);
        Status = $"Турели: запрошено {desired:N0} × {id.SubtypeName} в «{turret.CustomName}». Ожидание сервера";
        // Returning after one request keeps a single transfer in flight.
        return;
      }
    }
    Status = blocks is null && grids.Count <= 0
      ? $"Пополнение турелей: найдено {turrets.Count}; нет доступной турели для имеющихся боеприпасов (либо ожидание повторной попытки)"
      : "Пополнение турелей: поиск своих/союзных турелей до 200 м";
  }

  static void Scan(Vector3D position, DateTime now)
  {
    // A new pass starts only when the previous one is done and the 2 s rescan delay has passed.
    if (blocks is null && grids.Count == 0)
    {
      if (now < scanAt) return;
      found.Clear();
      grids = new(MyEntities.GetEntities().OfType<MyCubeGrid>()
        .Where(g => !g.Closed && !g.IsPreview && g.Physics is not null && g.PositionComp.WorldAABB.DistanceSquared(position) <= Radius * Radius));
    }
    var timer = Stopwatch.StartNew(); var attempts = 0;
    // Each call works for at most 1 ms and 512 iterations; unfinished grids continue on the next
    // call.
    while (attempts++ < 512 && timer.Elapsed.TotalMilliseconds < 1)
    {
      if (blocks is null)
      {
        if (grids.Count == 0) break;
        var grid = grids.Dequeue(); if (grid.Closed) continue;
        blocks = grid.GetFatBlocks().GetEnumerator();
      }
      bool moved;
      // Enumeration fails if the grid's blocks change mid-pass, and that grid is then dropped for
      // this pass.
      try { moved = blocks.MoveNext(); }
      catch (InvalidOperationException) { blocks.Dispose(); blocks = null; continue; }
      if (!moved) { blocks.Dispose(); blocks = null; continue; }
      if (blocks.Current is MyLargeTurretBase turret && Accessible(turret, position)) found.Add(turret);
    }
    if (blocks is null && grids.Count == 0)
    {
      // Sorting by entity id keeps the round-robin order in Update stable across scans. Retry
      // entries for turrets no longer found are pruned.
      turrets.Clear(); turrets.AddRange(found.OrderBy(t => t.EntityId)); scanAt = now.AddSeconds(2);
      var ids = new HashSet<long>(turrets.Select(t => t.EntityId));
      foreach (var id in retry.Keys.Where(id => !ids.Contains(id)).ToArray()) retry.Remove(id);
    }
  }

  static void RefreshMarkers(Vector3D position, DateTime now)
  {
    if (now < markersAt) return;
    markersAt = now.AddMilliseconds(250);
    markers.Clear();
    // Only the 128 nearest accessible turrets get markers.
    foreach (var turret in turrets.Where(t => Accessible(t, position)).OrderBy(t =>
               Vector3D.DistanceSquared(t.PositionComp.GetPosition(), position)).Take(128))
    {
      var inventory = turret.GetInventory(0);
      var capacity = inventory is null ? 0 : (double)inventory.MaxVolume;
      // Without an inventory, or with zero capacity, the fill is unknown and is shown with a
      // placeholder and an empty bar.
      if (capacity <= 0) markers.Add((turret, "Боезапас: ?", new Color(255, 220, 90), 0));
      else
      {
        var fill = new InventoryFill { UsedM3 = (double)inventory.CurrentVolume, CapacityM3 = capacity }.Percent;
        // Below 25% is red, below 75% yellow, otherwise green; the bar fraction is the percentage
        // divided by 100.
        markers.Add((turret, $"Боезапас: {Math.Floor(fill):0}%", fill < 25 ? new(255, 90, 80) : fill < 75 ? new(255, 220, 90) : new(80, 255, 170), (float)(fill / 100)));
      }
    }
  }

  public static void Draw(IMyCamera camera)
  {
    var local = MySession.Static?.LocalCharacter;
    if (local is null || local.IsDead) return;
    var position = local.PositionComp.GetPosition();
    foreach (var marker in markers)
    {
      var turret = marker.Turret;
      if (!Accessible(turret, position)) continue;
      var block = turret.SlimBlock;
      // The block centre in grid-local metres is the midpoint of the Min and Max cells times the
      // grid size. For example, Min (0,0,0), Max (2,2,2) and size 2.5 give (2.5,2.5,2.5), which is
      // then moved to world space.
      var p = Vector3D.Transform(((Vector3D)block.Min + (Vector3D)block.Max) * (0.5 * turret.CubeGrid.GridSize), turret.CubeGrid.WorldMatrix);
      if (!Projection.TryScreen(p, camera.ViewMatrix, camera.ProjectionMatrix, camera.ViewportOffset, camera.ViewportSize, out var screen)) continue;
      // Lifts the label 28 pixels above the projected point.
      screen.Y -= 28;
      var normalized = Sandbox.Graphics.MyGuiManager.GetNormalizedCoordinateFromScreenCoordinate(screen);
      // The text is drawn twice, with a black copy one pixel down and right drawn first, so it
      // stays readable against any background.
      var shadow = Sandbox.Graphics.MyGuiManager.GetNormalizedCoordinateFromScreenCoordinate(screen + Vector2.One);
      Sandbox.Graphics.MyGuiManager.DrawString("White", marker.Text, shadow, 0.6f, Color.Black,
        VRage.Utils.MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_BOTTOM, false, float.PositiveInfinity, false);
      Sandbox.Graphics.MyGuiManager.DrawString("White", marker.Text, normalized, 0.6f, marker.Color,
        VRage.Utils.MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_BOTTOM, false, float.PositiveInfinity, false);
      // A 56-pixel bar sits under the label: a thick black track, then a thinner coloured line
      // scaled by Fill, so 0.5 gives 28 pixels.
      var a = screen + new Vector2(-28, 5); var b = a + new Vector2(56, 0);
      HudOverlay.DrawResourceLine(a, b, Color.Black, 7);
      if (marker.Fill > 0) HudOverlay.DrawResourceLine(a, a + new Vector2(56 * marker.Fill, 0), marker.Color, 4);
    }
  }
}
