/*
 * Hands railgun aiming to a programmable block script on the controlled grid, falling back to
 * built-in aiming. The constructor picks a block and, if its code differs from the embedded
 * script, saves the old program, custom data and storage to an XML backup before installing the
 * script. Track runs the block with pipe-separated target data at most every 200 ms and reads the
 * script's replies from the block's CustomData, matched by a per-instance token. Stop sends a stop
 * command and resets tracking, so the next Track begins a fresh handshake.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using HarmonyLib;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using SharpDX.Direct3D11;
using TorpedoControl;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.Input;
using VRage.ModAPI;
using VRage.Utils;
using VRageMath;
using VRageRender;

namespace LorriTor
{
    internal sealed class RailgunAimProgram
    {
        /// <summary>
        /// token is unique per instance, so replies meant for another instance are ignored; seen is
        /// the last CustomData read, baseline the CustomData when tracking began.
        /// </summary>
        readonly string token = Guid.NewGuid().ToString("N"); string seen = "", baseline = "";
        /// <summary>
        /// sent is the next send time, changed is when CustomData last changed, started is when
        /// tracking began; nativeFallback means built-in aiming should be used.
        /// </summary>
        DateTime sent, changed, started; bool tracking, acknowledged, nativeFallback;
        public string Issue { get; private set; } = ""; public string Source { get; private set; } = "";
        public bool FireOwned { get { return block != null && !block.Closed && block.IsWorking && tracking && !nativeFallback; } }
        MyProgrammableBlock block;
        public RailgunAimProgram(MyCubeGrid grid, long user)
        {
            // No block is chosen on this path, so Track clears Source and returns false.
            if (FlightActuation.Enabled) { Source = "Плагин / исполнитель ПБ"; return; }
            if (!MySession.Static.EnableIngameScripts) { Issue = grid.DisplayName + ": программные блоки отключены сервером; встроенное наведение"; return; }
            // Picks a working, permitted block, preferring names containing "VELLANIA" and then the
            // lowest EntityId.
            block = grid.GetFatBlocks().OfType<MyProgrammableBlock>().Where(p => p.IsWorking && ControlAccess.Allowed(p, user)).OrderByDescending(p => p.CustomName.ToString().Contains("VELLANIA", StringComparison.OrdinalIgnoreCase)).ThenBy(p => p.EntityId).FirstOrDefault();
            if (block == null) { Issue = grid.DisplayName + ": нет доступного программного блока; встроенное наведение"; return; }
            try
            {
                using (Stream stream = typeof(RailgunAimProgram).Assembly.GetManifestResourceStream("LorriTor.RailgunAim.txt"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string program = reader.ReadToEnd();
                    IMyProgrammableBlock programmable = block;
                    // The script is written only when the code differs, so an unchanged block is
                    // neither backed up nor reset.
                    if (programmable.ProgramData != program)
                    {
                        string folder = Path.Combine(Files.Folder, "RailgunProgramBackups");
                        Directory.CreateDirectory(folder);
                        // The name combines the block id and current ticks, so each overwrite gets
                        // its own backup file.
                        Files.Write(Path.Combine(folder, block.EntityId + "-" + DateTime.UtcNow.Ticks + ".xml"), new RailgunProgramBackup { GridId = grid.EntityId, BlockId = block.EntityId, Program = programmable.ProgramData, CustomData = block.CustomData, Storage = programmable.StorageData });
                        programmable.ProgramData = program;
                    }
                }
            }
            catch (Exception error) { Issue = grid.DisplayName + ": скрипт не установлен: " + error.Message; block = null; }
        }
        /// <summary>
        /// Round-trip, culture-invariant formatting keeps every double exact and the decimal
        /// separator fixed for the script to parse.
        /// </summary>
        string C(double x) { return x.ToString("R", CultureInfo.InvariantCulture); }
        public bool Track(IMyRemoteControl remote, IMyUserControllableGun gun, MyCubeGrid target, RailgunAimTarget sample)
        {
            if (block == null || block.Closed || !block.IsWorking) { Source = ""; return false; }
            try
            {
                DateTime now = DateTime.UtcNow;
                // The first call after construction or Stop starts a handshake; the current
                // CustomData becomes the baseline, so an older IDLE reply is not taken as new.
                if (!tracking) { tracking = true; nativeFallback = acknowledged = false; started = changed = now; sent = DateTime.MinValue; seen = baseline = block.CustomData ?? ""; }
                if (now >= sent)
                {
                    sent = now.AddMilliseconds(200);
                    Vector3D p = sample.Position, v = sample.Velocity;
                    var ammo = RailgunWeapons.Ammo(gun);
                    MatrixD inverse = MatrixD.Transpose(target.WorldMatrix);
                    // Position relative to the target's bounding-box center and velocity relative
                    // to its linear velocity, rotated into the grid's local axes by the transposed
                    // world matrix.
                    Vector3D local = Vector3D.TransformNormal(p - target.PositionComp.WorldAABB.Center, inverse), localV = Vector3D.TransformNormal(v - target.Physics.LinearVelocity, inverse);
                    ((IMyProgrammableBlock)block).Run(string.Join("|", "VELLANIA_AIM1", "TRACK", token, remote.EntityId, gun.EntityId, C(p.X), C(p.Y), C(p.Z), C(v.X), C(v.Y), C(v.Z), C(ammo.Item1), C(ammo.Item2), C(ammo.Item3), target.EntityId, "1", C(sample.Radius), sample.Module ? "1" : "0", C(local.X), C(local.Y), C(local.Z), C(localV.X), C(localV.Y), C(localV.Z)));
                }
                // changed records when CustomData last changed, so an AIM reply counts only within
                // 1 second of being written.
                string value = block.CustomData ?? ""; if (value != seen) { seen = value; changed = now; }
                // An AIM reply carrying this token confirms the script; its fifth field, when
                // present, becomes Source.
                if (value.StartsWith("VELLANIA_RAIL_AIM_V1|" + token + "|AIM|", StringComparison.Ordinal) && (now - changed).TotalSeconds < 1)
                { acknowledged = true; nativeFallback = false; Issue = ""; string[] p = value.Split('|'); Source = p.Length > 4 ? p[4] : "ПБ"; }
                // An IDLE reply for this token that differs from the baseline switches to built-in
                // aiming until a later AIM reply.
                if (value != baseline && value.StartsWith("VELLANIA_RAIL_AIM_V1|" + token + "|IDLE|", StringComparison.Ordinal)) { acknowledged = false; nativeFallback = true; Source = ""; }
                // While no AIM reply has been acknowledged, built-in aiming takes over once 4
                // seconds have passed since tracking began.
                if (!acknowledged && (now - started).TotalSeconds > 4) { nativeFallback = true; Issue = block.CubeGrid.DisplayName + ": нет ответа скрипта; встроенное наведение"; Source = ""; }
                return !nativeFallback;
            }
            catch (Exception error) { Issue = "Скрипт наведения: " + error.Message; return false; }
        }
        /// <summary>
        /// Does nothing unless tracking; the stop command is sent on a best-effort basis and its
        /// errors are ignored.
        /// </summary>
        public void Stop() { if (!tracking) return; tracking = false; acknowledged = nativeFallback = false; Source = ""; try { if (block != null && !block.Closed) ((IMyProgrammableBlock)block).Run("VELLANIA_AIM1|STOP|" + token); } catch { } }
    }
    /// <summary>
    /// Serialized snapshot of a block's previous program, custom data and storage, written before
    /// the script replaces them.
    /// </summary>
    public sealed class RailgunProgramBackup
    {
        public long GridId, BlockId;
        public string Program = "", CustomData = "", Storage = "";
    }

    /// <summary>
    /// Target sample handed to Track; Radius and Module are forwarded to the script as fields of
    /// the TRACK message.
    /// </summary>
    internal readonly struct RailgunAimTarget
    {
        public readonly Vector3D Position, Velocity;
        public readonly double Radius;
        public readonly bool Module;
        public RailgunAimTarget(Vector3D position, Vector3D velocity, double radius, bool module) { Position = position; Velocity = velocity; Radius = radius; Module = module; }
    }
}
