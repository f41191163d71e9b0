/*
 * Checks the voxel terrain around a mining ship's cross-section and manages the ship leaving a
 * connector dock. MiningSlabClear does a coarse test for any voxel inside a padded box.
 * MiningAirClearance passes that test to MiningGeometry.AirClearance to measure free space ahead
 * of the tool or behind the stern, and MiningSectionClear samples the hull mask with trilinear
 * interpolation along a swept path. For docking, one path connects a connectable connector and
 * holds the launch command until MagneticDockReleaseUpdate sees the connection. The other path
 * checks a saved DockProfile in BeginMiningDeparture, which TryResumeDockDeparture re-enters once
 * the ship is already loose. All the checks share miningMap, miningData and the mining axes, and
 * CleanupMining resets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage.Game.ModAPI;
using VRage.Voxels;
using VRageMath;
using MyShipConnectorStatus = Sandbox.ModAPI.Ingame.MyShipConnectorStatus;

namespace LorriTor
{
    sealed partial class Autopilot : IDisposable
    {
        /// <summary>Ближайший рельеф в направлении: перед инструментом (вперёд) либо за кормой при возврате (назад).</summary>
        double MiningAirClearance(Vector3D position, bool returning)
        {
            // The start plane is half a metre behind miningRear when returning, or one metre past
            // miningToolFront otherwise. direction flips the sign so that positive offsets given
            // to the predicate move away from the ship.
            double front = returning ? miningRear - 0.5 : miningToolFront + 1;
            double direction = returning ? -1 : 1;
            return MiningGeometry.AirClearance((from, to) => MiningSlabClear(position, front + direction * from, front + direction * to));
        }
        /// <summary>Грубая проверка: в объёме между плоскостями from и to по габариту сечения нет вокселей.</summary>
        bool MiningSlabClear(Vector3D position, double from, double to, double margin = 0)
        {
            MatrixD inverse = MatrixD.Invert(miningMap.WorldMatrix);
            Vector3D min = new Vector3D(double.PositiveInfinity), max = new Vector3D(double.NegativeInfinity);
            // Bit 4 of i picks the from or to plane, bit 1 the right extent and bit 2 the up
            // extent, so the eight points are the corners of the slab widened by margin. Their min
            // and max give an axis-aligned box in storage voxel coordinates.
            for (int i = 0; i < 8; i++)
            {
                Vector3D local = Vector3D.Transform(position + miningDirection * ((i & 4) == 0 ? from : to) + miningRight * ((i & 1) == 0 ? miningMinX - margin : miningMaxX + margin) + miningUp * ((i & 2) == 0 ? miningMinY - margin : miningMaxY + margin), inverse) + miningMap.SizeInMetresHalf + miningMap.StorageMin;
                min = Vector3D.Min(min, local); max = Vector3D.Max(max, local);
            }
            // The box is padded by one voxel on each side and clamped to the storage range. A slab
            // wholly outside the map therefore gets an empty size and counts as clear.
            Vector3I begin = Vector3I.Max(Vector3I.Floor(min) - Vector3I.One, miningMap.StorageMin);
            Vector3I end = Vector3I.Min(Vector3I.Floor(max) + Vector3I.One, Vector3I.Min(miningMap.Storage.Size, miningMap.StorageMax) - Vector3I.One);
            Vector3I size = end - begin + Vector3I.One;
            if (size.X <= 0 || size.Y <= 0 || size.Z <= 0) return true;
            // Reading more than 262144 voxels (64 cubed) is refused, and the slab is reported as
            // blocked rather than clear.
            if ((long)size.X * size.Y * size.Z > 262144) return false;
            // clear stays false unless the pinned callback actually runs, so a read that never
            // happens counts as blocked.
            bool clear = false;
            miningMap.Storage.PinAndExecute(() =>
            {
                miningData.Resize(begin, end);
                miningMap.Storage.ReadRange(miningData, MyStorageDataTypeFlags.Content, 0, begin, end);
                clear = true;
                // Any voxel with nonzero content marks the slab as blocked; this coarse test
                // ignores the hull mask.
                for (int i = 0; i < miningData.SizeLinear; i++) if (miningData.Content(i) > 0) { clear = false; return; }
            });
            return clear;
        }
        /// <summary>Проверяет, что сечение корабля, проведённое от plane до endPlane и со сдвигом на correction, не задевает грунт.</summary>
        bool MiningSectionClear(Vector3D position, double plane, double? endPlane = null, Vector3D correction = default)
        {
            MatrixD inverse = MatrixD.Invert(miningMap.WorldMatrix);
            Func<Vector3D, Vector3D> toVoxel = world => Vector3D.Transform(world, inverse) + miningMap.SizeInMetresHalf + miningMap.StorageMin;
            Vector3D min = new Vector3D(double.PositiveInfinity), max = new Vector3D(double.NegativeInfinity);
            double endLocalPlane = endPlane ?? plane;
            // length counts 0.25 m steps between the planes. For example, plane 0 and endPlane 1
            // give 4, so the planes at 0, 0.25, 0.5, 0.75 and 1 are sampled.
            int length = (int)Math.Ceiling(Math.Abs(endLocalPlane - plane) / 0.25);
            // translations counts 0.02 m steps along correction, with at least one when it is
            // nonzero. A 0.05 m correction gives ceil(2.5) = 3, i.e. shifts of 0, 1/3, 2/3 and all
            // of correction. A near-zero correction gives 0, so only the unshifted position is
            // tested.
            int translations = correction.LengthSquared() > 1e-12 ? Math.Max(1, (int)Math.Ceiling(correction.Length() / 0.02)) : 0;
            // The total sample count is capped at two million; above that the section is reported
            // as blocked without any read.
            if ((long)(miningSamplesX + 1) * (miningSamplesY + 1) * (length + 1) * (translations + 1) > 2000000) return false;
            // Bit 8 adds the correction, so the 16 corners bound the section at both planes, both
            // shifted and unshifted.
            for (int corner = 0; corner < 16; corner++)
            {
                Vector3D world = position + ((corner & 8) == 0 ? Vector3D.Zero : correction) + miningDirection * ((corner & 4) == 0 ? plane : endLocalPlane) + miningRight * ((corner & 1) == 0 ? miningMinX : miningMaxX) + miningUp * ((corner & 2) == 0 ? miningMinY : miningMaxY);
                Vector3D local = toVoxel(world);
                min = Vector3D.Min(min, local); max = Vector3D.Max(max, local);
            }
            Vector3I begin = Vector3I.Max(Vector3I.Floor(min) - Vector3I.One, miningMap.StorageMin);
            Vector3I end = Vector3I.Min(Vector3I.Floor(max) + Vector3I.One, Vector3I.Min(miningMap.Storage.Size, miningMap.StorageMax) - Vector3I.One);
            Vector3I size = end - begin + Vector3I.One;
            if (size.X <= 0 || size.Y <= 0 || size.Z <= 0) return true;
            if ((long)size.X * size.Y * size.Z > 262144) return false;
            bool read = false;
            miningMap.Storage.PinAndExecute(() =>
            {
                miningData.Resize(begin, end);
                miningMap.Storage.ReadRange(miningData, MyStorageDataTypeFlags.Content, 0, begin, end);
                read = true;
            });
            // As in the slab test, a read that never ran counts as blocked.
            if (!read) return false;
            int columns = miningSamplesX, rows = miningSamplesY;
            // miningHullMask is indexed column*(rows+1)+row, so it must hold (columns+1)*(rows+1)
            // entries that match miningSamplesX and miningSamplesY.
            if ((long)(columns + 1) * (rows + 1) > 65536) throw new Exception("Слишком большое сечение для проверки тоннеля");
            // Voxels outside the range read into miningData count as empty. The one-voxel padding
            // keeps every interpolation neighbour inside that range.
            Func<int, int, int, double> containment = (x, y, z) =>
            {
                Vector3I sample = new Vector3I(x, y, z) - begin;
                if (sample.X < 0 || sample.Y < 0 || sample.Z < 0 || sample.X >= size.X || sample.Y >= size.Y || sample.Z >= size.Z) return 0;
                return miningData.Content(ref sample);
            };
            for (int long_ = 0; long_ <= length; long_++)
            {
                for (int pushStep = 0; pushStep <= translations; pushStep++)
                {
                    for (int column = 0; column <= columns; column++)
                    {
                        for (int row = 0; row <= rows; row++)
                        {
                            // Only grid points flagged in the hull mask are tested, so the check
                            // follows the hull outline rather than the full rectangle.
                            if (miningHullMask[column * (rows + 1) + row])
                            {
                                // Each sample interpolates between the two planes, between no
                                // shift and the full correction, and across both section extents.
                                // The Math.Max(1, …) guards keep the division valid when a count
                                // is zero.
                                Vector3D world = position + correction * ((double)pushStep / Math.Max(1, translations)) + miningDirection * (plane + (endLocalPlane - plane) * long_ / Math.Max(1, length)) + miningRight * (miningMinX + (miningMaxX - miningMinX) * column / Math.Max(1, columns)) + miningUp * (miningMinY + (miningMaxY - miningMinY) * row / Math.Max(1, rows));
                                Vector3D cell = toVoxel(world);
                                int x0 = (int)Math.Floor(cell.X), y0 = (int)Math.Floor(cell.Y), z0 = (int)Math.Floor(cell.Z);
                                double wx = cell.X - x0, wy = cell.Y - y0, wz = cell.Z - z0, value = 0;
                                // This is trilinear interpolation of voxel content. A cell X of
                                // 2.25 weights the voxels at 2 and 3 by 0.75 and 0.25, and Y and Z
                                // are weighted the same way.
                                for (int dz = 0; dz < 2; dz++) for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 2; dx++) value += containment(x0 + dx, y0 + dy, z0 + dz) * (dx == 0 ? 1 - wx : wx) * (dy == 0 ? 1 - wy : wy) * (dz == 0 ? 1 - wz : wz);
                                // An interpolated content of 32 or more at any sample fails the
                                // whole section at once.
                                if (value >= 32) return false;
                            }
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Restores each drill's saved Enabled and TerrainClearingMode values (Item2, Item3) unless
        /// the block is closed. A failure on one drill is swallowed so the remaining drills are
        /// still restored. The list, map and mask are then reset.
        /// </summary>
        void CleanupMining() { CleanupMiningMission(); foreach (var item in miningDrills) { try { if (!item.Item1.Closed) { FlightActuation.Set(item.Item1, "Enabled", item.Item2, v => item.Item1.Enabled = v); FlightActuation.Set(item.Item1, "TerrainClearingMode", item.Item3, v => item.Item1.TerrainClearingMode = v); } } catch { } } miningDrills.Clear(); miningMap = null; miningHullMask = Array.Empty<bool>(); }

        /// <summary>
        /// Returns true when it has started connecting and the command must wait for
        /// MagneticDockReleaseUpdate; false lets the caller go on without this step. Sun and
        /// ReturnBase commands never take this path.
        /// </summary>
        bool BeginMagneticDockRelease(AutopilotCommand c)
        {
            if (c.Mode == AutopilotMode.Sun || c.Mode == AutopilotMode.ReturnBase) return false;
            IMyShipConnector[] connectors = grid.GetFatBlocks().OfType<IMyShipConnector>().ToArray();
            // With no connector chosen, a ship with several connectors, any of them Connectable,
            // has no way to pick one, so the method throws.
            if (c.ShipConnectorId == 0 && connectors.Length > 1 && connectors.Any(connector => connector.Status == MyShipConnectorStatus.Connectable)) throw new Exception("Выберите коннектор корабля в настройках стыковки");
            // If any connector is already connected, no release is done here.
            if (connectors.Any(connector => connector.Status == MyShipConnectorStatus.Connected)) return false;
            IMyShipConnector[] own = connectors.Where(connector => connector.Status == MyShipConnectorStatus.Connectable && (c.ShipConnectorId == 0 || connector.EntityId == c.ShipConnectorId)).ToArray();
            if (own.Length == 0) return false;
            if (own.Length != 1) throw new Exception("Несколько коннекторов готовы к стыковке: оставьте один для автоматического вылета");
            IMyShipConnector connector = own[0];
            if (!connector.IsFunctional || !connector.Enabled || !connector.HasPlayerAccess(MySession.Static.LocalPlayerId)) throw new Exception("Нет доступа к коннектору для снятия магнитного притяжения");
            // These three fields form the pending launch that MagneticDockReleaseUpdate consumes;
            // pendingDockAt starts its five-second timeout.
            pendingDockLaunch = c; pendingDockConnector = connector; pendingDockAt = DateTime.UtcNow;
            FlightActuation.Action(connector, "Connect", () => connector.Connect());
            Status.State = "Подготовка вылета: стыковка для отключения магнитного притяжения";
            return true;
        }
        /// <summary>Ждёт соединения коннектора, затем запускает отложенную команду вылета.</summary>
        void MagneticDockReleaseUpdate()
        {
            try
            {
                if (!ControlIsValid() || pendingDockConnector == null || pendingDockConnector.Closed || !pendingDockConnector.HasPlayerAccess(MySession.Static.LocalPlayerId))
                { Stop("Подготовка вылета отменена: ручное управление или потеря доступа", false); return; }
                if (pendingDockConnector.Status == MyShipConnectorStatus.Connected)
                {
                    // The pending fields are cleared before Start so the deferred command runs
                    // only once.
                    AutopilotCommand c = pendingDockLaunch; pendingDockLaunch = null; pendingDockConnector = null;
                    RecordDock(c.ShipConnectorId); Start(c, false);
                }
                else if (DateTime.UtcNow - pendingDockAt > TimeSpan.FromSeconds(5)) Stop("Не удалось соединить коннекторы для снятия магнитного притяжения; вылет отменён", false);
            }
            catch (Exception exception) { Stop("Не удалось подготовить вылет: " + exception.Message, false); }
        }

        void BeginMiningDeparture(DockProfile profile, IMyShipConnector connector, bool alreadyDetached = false)
        {
            if (connector.EntityId != profile.ShipConnectorId) throw new Exception("Для вылета нужно соединение одним коннектором с сохранённой базой");
            // In the detached case the connected-count and base-connector checks are skipped.
            // Because && binds tighter than ||, each half is gated separately.
            if (!alreadyDetached && grid.GetFatBlocks().OfType<IMyShipConnector>().Count(c => c.Status == MyShipConnectorStatus.Connected) != 1 || !alreadyDetached && connector.OtherConnector?.EntityId != profile.BaseConnectorId) throw new Exception("Для вылета нужно соединение одним коннектором с сохранённой базой");
            if (alreadyDetached && HasDockAttachment()) throw new Exception("Корабль ещё соединён с другим гридом");
            if (grid.GetFatBlocks().OfType<SpaceEngineers.Game.ModAPI.IMyLandingGear>().Any(g => g.IsLocked)) throw new Exception("Перед вылетом освободите шасси");
            List<MyCubeGrid> connected = new List<MyCubeGrid>();
            grid.GetConnectedGrids(GridLinkTypeEnum.Mechanical, connected);
            // Any other grid reached through mechanical links causes a rejection.
            if (connected.Any(g => g != grid)) throw new Exception("Автоматический вылет пока не поддерживает механические подсетки корабля");
            // dockPlan and profile.Outward are set before the gravity and corridor checks below,
            // so a throw from those checks leaves them assigned.
            dockPlan = profile;
            dockShipConnector = connector;
            profile.Outward = DockingGeometry.Array(DockingGeometry.DepartureDirection(connector.WorldMatrix.Forward));
            Vector3D expectedPilotForward = DockingGeometry.Vector(profile.PilotForward), expectedPilotUp = DockingGeometry.Vector(profile.PilotUp);
            // The pilot-position check applies only while still docked. Both orientation checks,
            // with a 0.003 tolerance, apply in either case.
            if (!alreadyDetached && Vector3D.Distance(pilot.GetPosition(), DockingGeometry.Vector(profile.PilotPosition)) > .5 || DockingGeometry.AlignmentError(pilot.WorldMatrix.Forward, expectedPilotForward) > 0.003 || DockingGeometry.AlignmentError(pilot.WorldMatrix.Up, expectedPilotUp) > 0.003) throw new Exception("Текущая стыковка отличается от сохранённой: заново запомните базу");
            MyCubeGrid baseGrid = MyEntities.GetEntities().OfType<MyCubeGrid>().FirstOrDefault(g => g.GetFatBlocks().OfType<IMyShipConnector>().Any(c => c.EntityId == profile.BaseConnectorId));
            if (baseGrid == null) throw new Exception("База для выхода не загружена");
            // The grid's bounding-sphere radius plus the pilot's offset from the sphere's centre
            // gives a sphere around the pilot that covers the whole grid.
            double departureRadius = grid.PositionComp.WorldVolume.Radius + Vector3D.Distance(pilot.GetPosition(), grid.PositionComp.WorldVolume.Center);
            profile.Approach = DockingGeometry.Array(DockingGeometry.DepartureApproach(DockingGeometry.Vector(profile.PilotPosition), DockingGeometry.Vector(profile.Outward), baseGrid.PositionComp.WorldAABB, departureRadius));
            ResolveDockBase();
            Vector3D departureGravity = pilot.GetTotalGravity();
            // When gravity is above 0.1, the thrust available against it must reach 20% of its
            // magnitude; at 9.81 m/s² that is about 1.96 m/s².
            if (departureGravity.Length() > 0.1)
            {
                double availability = AvailableAcceleration(-Vector3D.Normalize(departureGravity), pilot.CalculateShipMass().PhysicalMass);
                if (availability < departureGravity.Length() * 0.2) throw new Exception("Недостаточно тяги для удержания корабля после отстыковки");
            }

            Vector3D outward = DockingGeometry.Vector(profile.Outward);
            // The corridor is tested for a move of one tenth of the outward vector; on failure
            // dockObstacle names what blocks it.
            if (!DockCorridorClear(outward * 0.1)) throw new Exception("Вылет с базы заблокирован: " + dockObstacle);
            // The connector's Enabled state is recorded before it is switched off below.
            departureConnectorEnabled = connector.Enabled;
            departingBase = dockingActive = true;
            departureReleased = false;
            departureAt = DateTime.UtcNow;
            departureClearSince = DateTime.MinValue;
            // The flight target is the approach point computed outside the base.
            destination = DockingGeometry.Vector(profile.Approach);
            Status.Target = profile.Name;
            FlightActuation.Set(pilot, "DampenersOverride", true, v => pilot.DampenersOverride = v);
            FlightActuation.Action(connector, "Disconnect", () => connector.Disconnect());
            FlightActuation.Set(connector, "Enabled", false, v => connector.Enabled = v);
            Status.State = "Отсоединение от базы перед полётом";
        }

        bool TryResumeDockDeparture()
        {
            // Resuming applies only to a ship with no dock attachment that has a saved profile
            // file. An unreadable profile means no resume rather than an error.
            if (HasDockAttachment() || !File.Exists(DockProfile.PathFor(grid.EntityId))) return false;
            DockProfile profile; try { profile = LoadMiningDock(); } catch { return false; }
            Vector3D pilotForward = DockingGeometry.Vector(profile.PilotForward), pilotUp = DockingGeometry.Vector(profile.PilotUp);
            if (DockingGeometry.AlignmentError(pilot.WorldMatrix.Forward, pilotForward) > 0.003 || DockingGeometry.AlignmentError(pilot.WorldMatrix.Up, pilotUp) > 0.003) return false;
            IMyShipConnector connector = grid.GetFatBlocks().OfType<IMyShipConnector>().FirstOrDefault(c => c.EntityId == profile.ShipConnectorId);
            if (connector == null || !connector.IsFunctional || !connector.HasPlayerAccess(MySession.Static.LocalPlayerId)) return false;
            MyCubeGrid baseGrid = MyEntities.GetEntities().OfType<MyCubeGrid>().FirstOrDefault(g => g.GetFatBlocks().OfType<IMyShipConnector>().Any(c => c.EntityId == profile.BaseConnectorId));
            if (baseGrid == null) return false;
            double departureRadius = grid.PositionComp.WorldVolume.Radius + Vector3D.Distance(pilot.GetPosition(), grid.PositionComp.WorldVolume.Center);
            BoundingBoxD area = baseGrid.PositionComp.WorldAABB;
            // The ship must be within departureRadius plus 45 m of the base grid's bounding box.
            area.Inflate(departureRadius + 45);
            if (area.Contains(pilot.GetPosition()) == ContainmentType.Disjoint) return false;
            // The saved pilot position is replaced with the current one, so the approach computed
            // in BeginMiningDeparture starts from where the detached ship is now.
            profile.PilotPosition = DockingGeometry.Array(pilot.GetPosition());
            BeginMiningDeparture(profile, connector, true);
            return true;
        }
    }
}
