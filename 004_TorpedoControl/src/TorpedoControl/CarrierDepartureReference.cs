/*
 * Keeps, per rocket entity id, the carrier frame a departing torpedo should orient against.
 * Remember stores either a chosen ship controller or the carrier's largest grid, with a snapshot
 * of its world matrix. Resolve first refreshes that record from the merge partner's section when
 * one is attached. It then prefers a live entity's current matrix over the stored snapshot. The
 * cache is shared static state tied to the current session.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using VRageMath;
using VRage.Game.Entity;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using SpaceEngineers.Game.Entities.Blocks;
using LorriTor;

namespace TorpedoControl;

internal static class CarrierDepartureReference
{
    private static MySession session;
    private static void CheckSession()
    {
        // A new MySession instance drops every record, so entity ids from an earlier session are
        // never looked up.
        if (session == MySession.Static) return;
        session = MySession.Static;
        known.Clear();
    }

    private sealed record Reference(long Controller, long Grid, MatrixD Frame);

    private static readonly Dictionary<long, Reference> known = [];

    public static void Remember(MyRemoteControl rocket, MyCubeBlock[] carrier)
    {
        CheckSession();
        // Ranking: the block the local player controls, then the main cockpit, a piloted cockpit,
        // any remote control, and finally the lowest entity id as a stable tie-break; the rocket's
        // own remote is excluded.
        var controller = carrier.OfType<MyShipController>().Where(c => !c.Closed && c.IsFunctional && c.EntityId != rocket.EntityId).OrderByDescending(c => MySession.Static?.ControlledEntity == c).ThenByDescending(c => c.IsMainCockpit).ThenByDescending(c => c is MyCockpit ckp && ckp.Pilot != null).ThenByDescending(c => c is MyRemoteControl).ThenBy(c => c.EntityId).FirstOrDefault();
        if (controller != null)
        {
            known[rocket.EntityId] = new(controller.EntityId, controller.CubeGrid.EntityId, controller.WorldMatrix);
            return;
        }
        // With no usable controller, the grid with most blocks is kept; Controller 0 marks such
        // grid-only records.
        var grid = carrier.Select(b => b.CubeGrid).Distinct().OrderByDescending(g => g.BlocksCount).ThenBy(g => g.EntityId).FirstOrDefault();
        if (grid != null) known[rocket.EntityId] = new(0, grid.EntityId, grid.WorldMatrix);
    }

    public static MatrixD Resolve(MyRemoteControl rocket, MyShipMergeBlock partner)
    {
        CheckSession();
        if (partner != null && !partner.Closed)
        {
            var carrier = FleetHardware.Section(partner.SlimBlock);
            // A section that still contains the rocket means the merge has not split it off, so no
            // carrier direction can be chosen.
            if (carrier.Any(b => b.EntityId == rocket.EntityId)) throw new InvalidOperationException("Не удалось отделить секцию носителя от торпеды для выбора направления");
            Remember(rocket, carrier);
        }
        if (known.TryGetValue(rocket.EntityId, out var r))
        {
            if (r.Controller != 0 && MyEntities.TryGetEntityById(r.Controller, out var entity, false) && entity is MyShipController controller && !controller.Closed && controller.CubeGrid != rocket.CubeGrid) return controller.WorldMatrix;
            if (partner != null && r.Controller != 0 && MyEntities.TryGetEntityById(r.Controller, out var remembered, false) && remembered is MyShipController source && !source.Closed) return source.WorldMatrix;
            if (r.Controller == 0 && MyEntities.TryGetEntityById(r.Grid, out var gridEntity, false) && gridEntity is MyCubeGrid grid && !grid.Closed && (partner != null || grid != rocket.CubeGrid)) return grid.WorldMatrix;
            // The frame snapshot is used when no remembered entity is still usable.
            return r.Frame;
        }
        // Without a record, the block the player is sitting in counts as carrier unless it is on
        // the rocket's own grid.
        if (MySession.Static?.ControlledEntity is MyShipController selected && !selected.Closed && selected.CubeGrid != rocket.CubeGrid) return selected.WorldMatrix;
        throw new InvalidOperationException("Носитель для отлёта не определён: сядьте в его кабину или снимите «Центрировать по кораблю»");
    }
}
