/*
 * Routes block property writes and terminal actions through a programmable block running an
 * embedded executor script when the programmable-block backend is selected, instead of applying
 * them directly. Set and Action find or install an executor for the block's mechanically connected
 * construct through Owner, remember the desired value and queue a text command. Read returns the
 * remembered value, so callers see what they asked for. Flush is called repeatedly: it reads each
 * executor's CustomData for an acknowledgement, drops confirmed commands and sends pending or
 * unconfirmed ones in packets of up to 24. ReleaseAll sends final values and a STOP packet, then
 * forgets every channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using TorpedoControl;
using VRage.Game.ModAPI;

namespace LorriTor
{
    internal static class FlightActuation
    {
        /// <summary>
        /// channels holds one Channel per executor block. owners maps a controlled block's entity
        /// id to its channel, so many blocks can share one executor.
        /// </summary>
        static readonly List<Channel> channels = new();
        static readonly Dictionary<long, Channel> owners = new();
        /// <summary>
        /// cursor is the round-robin position into channels used by Flush; ReleaseAll resets it.
        /// </summary>
        static int cursor;
        public static string Summary { get; private set; } = "Плагин";
        public static bool Enabled { get; private set; }

        /// <summary>
        /// Per-executor state. Token and Epoch identify this session in every packet, and a reply
        /// counts only if CustomData starts with the prefix followed by this Token. Sequence
        /// numbers outgoing packets, and Confirmed is the highest sequence the executor has
        /// acknowledged.
        /// </summary>
        sealed class Channel
        {
            public MyProgrammableBlock Program;
            public readonly string Token = Guid.NewGuid().ToString("N");
            public readonly long Epoch = DateTime.UtcNow.Ticks;
            public long Confirmed, Sequence;
            public DateTime Sent = DateTime.MinValue, Created = DateTime.UtcNow, Acknowledged = DateTime.UtcNow;
            public string LastAck = "";
            /// <summary>
            /// Pending holds commands not yet sent, keyed "entityId,property". Desired holds the
            /// last value for each key. InFlight holds sent commands with the sequence of the
            /// packet that carried them, and they are resent until confirmed.
            /// </summary>
            public readonly Dictionary<string, string> Pending = new();
            public readonly Dictionary<string, object> Desired = new();
            public readonly Dictionary<string, (string Command, long Sequence)> InFlight = new();
        }

        public static void Configure(FlightBackend backend)
        {
            bool active = backend == FlightBackend.ProgrammableBlock;
            // A backend switch in either direction first releases every channel, so no channel
            // outlives the mode that created it.
            if (Enabled != active)
            {
                ReleaseAll();
                Enabled = active;
            }
        }

        /// <summary>
        /// Returns the block's channel, creating one on first use. A cached channel is reused only
        /// while its executor is open and on the same construct. Otherwise the executor is chosen
        /// again, and if its program differs from the embedded script, the old program, CustomData
        /// and storage are written to a backup file before the script replaces it. Throws when
        /// access, in-game scripts or a working executor are missing.
        /// </summary>
        static Channel Owner(IMyTerminalBlock block)
        {
            if (block == null || block.Closed || !ControlAccess.Allowed(block, MySession.Static.LocalPlayerId))
                throw new Exception("Нет доступа к блоку исполнителя ПБ");
            if (owners.TryGetValue(block.EntityId, out var existing) && !existing.Program.Closed
                && block.IsSameConstructAs(existing.Program))
                return existing;
            if (!MySession.Static.EnableIngameScripts)
                throw new Exception("Сервер отключил программируемые блоки");
            var source = block.CubeGrid as MyCubeGrid;
            var connected = new List<MyCubeGrid>();
            source.GetConnectedGrids(GridLinkTypeEnum.Mechanical, connected);
            // The source grid is added if the list lacks it, so the block's own grid is always
            // searched.
            if (!connected.Contains(source)) connected.Add(source);
            // A block whose name contains "VELLANIA Flight" is preferred, then the lowest entity
            // id. This keeps the choice the same across calls.
            var pb = connected.SelectMany(g => g.GetFatBlocks().OfType<MyProgrammableBlock>())
                .Where(p => p.IsWorking && ControlAccess.Allowed(p, MySession.Static.LocalPlayerId))
                .OrderByDescending(p => p.CustomName.ToString().Contains("VELLANIA Flight", StringComparison.OrdinalIgnoreCase))
                .ThenBy(p => p.EntityId).FirstOrDefault();
            if (pb == null) throw new Exception(
                $"«{source.DisplayName}»: нужен рабочий доступный программируемый блок");
            // Controlled blocks on one construct resolve to the same executor, so an existing
            // channel for that executor is reused rather than duplicated.
            var channel = channels.FirstOrDefault(c => c.Program == pb);
            if (channel == null)
            {
                using var stream = typeof(FlightActuation).Assembly
                    .GetManifestResourceStream("LorriTor.FlightExecutor.txt");
                using var reader = new System.IO.StreamReader(stream);
                string script = reader.ReadToEnd();
                var target = pb as IMyProgrammableBlock;
                if (target.ProgramData != script)
                {
                    // On a client the player must be allowed to edit scripts; the server skips
                    // this check.
                    if (!Sync.IsServer && !MySession.Static.IsUserScripter(Sync.MyId))
                        throw new Exception("Сервер не разрешает вам изменять программы ПБ");
                    string dir = Path.Combine(Files.Folder, "FlightProgramBackups");
                    Directory.CreateDirectory(dir);
                    // The backup name joins the executor id and the current UTC ticks, e.g.
                    // executor 123 gives "123-<ticks>.xml", so repeated installs write separate
                    // files.
                    Files.Write(Path.Combine(dir,
                        pb.EntityId + "-" + DateTime.UtcNow.Ticks + ".xml"),
                        new RailgunProgramBackup { GridId = source.EntityId, BlockId = pb.EntityId,
                            Program = target.ProgramData, CustomData = pb.CustomData, Storage = target.StorageData });
                    target.ProgramData = script;
                }
                channel = new Channel { Program = pb };
                channels.Add(channel);
            }
            // The mapping is refreshed on every call, so a block that moved to another construct
            // is rebound.
            owners[block.EntityId] = channel;
            return channel;
        }

        /// <summary>
        /// While the backend is on, returns the value last passed to Set for this block and
        /// property, converted with the invariant culture. Otherwise, or if nothing was set, it
        /// calls native. A block never passed through Set or Action has no owner and always reads
        /// natively.
        /// </summary>
        public static T Read<T>(object target, string property, Func<T> native)
        {
            if (Enabled && target is IMyTerminalBlock block
                && owners.TryGetValue(block.EntityId, out var channel)
                && channel.Desired.TryGetValue(block.EntityId + "," + property, out var value))
                return (T)Convert.ChangeType(value, typeof(T),
                    System.Globalization.CultureInfo.InvariantCulture);
            return native();
        }

        /// <summary>
        /// Values must convert to double because the command text carries them in round-trip form.
        /// For example, true becomes 1 and 2.5f becomes 2.5, giving "entityId,property,2.5".
        /// </summary>
        public static T Set<T>(IMyTerminalBlock block, string property, T value, Action<T> native)
        {
            if (!Enabled) { native(value); return value; }
            var channel = Owner(block);
            string key = block.EntityId + "," + property;
            // Only a changed value is queued; Desired keeps it for Read and for ReleaseAll.
            if (!channel.Desired.TryGetValue(key, out var old) || !Equals(old, value))
            {
                channel.Desired[key] = value;
                // A newer value for the same key replaces an unsent one, so only the latest value
                // reaches the executor.
                channel.Pending[key] = key + "," + Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture)
                    .ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }
            return value;
        }

        /// <summary>
        /// Actions are queued under an "@"-prefixed key with a dummy value of 0, so repeating an
        /// action before the next packet leaves a single command. Nothing goes into Desired, so
        /// Read and ReleaseAll ignore actions.
        /// </summary>
        public static void Action(IMyTerminalBlock b, string action, Action native)
        {
            if (!Enabled) { native(); return; }
            var channel = Owner(b);
            string key = b.EntityId + ",@" + action;
            channel.Pending[key] = key + ",0";
        }

        /// <summary>
        /// Removes a queued or unconfirmed action so it is neither sent nor resent. It works even
        /// when the backend is off and does nothing for blocks without a channel.
        /// </summary>
        public static void CancelAction(IMyTerminalBlock block, string action)
        {
            if (owners.TryGetValue(block.EntityId, out var channel))
            {
                string key = block.EntityId + ",@" + action;
                channel.Pending.Remove(key);
                channel.InFlight.Remove(key);
            }
        }

        /// <summary>
        /// Visits at most two channels per call and advances cursor round-robin. With three
        /// executors, successive calls visit 0,1, then 2,0, then 1,2.
        /// </summary>
        public static void Flush()
        {
            if (!Enabled || channels.Count == 0)
            {
                Summary = Enabled ? "ПБ: ожидание команд" : "Плагин";
                return;
            }
            int n = channels.Count;
            var now = DateTime.UtcNow;
            for (int step = 0; step < Math.Min(2, n); step++)
            {
                var channel = channels[cursor % n];
                cursor = (cursor + 1) % n;
                if (channel.Program.Closed || !channel.Program.IsWorking)
                    throw new Exception("Исполнитель ПБ недоступен: " + channel.Program.CubeGrid.DisplayName);
                string custom = channel.Program.CustomData ?? "";
                // Only a reply carrying this channel's Token counts; text left by another session
                // is ignored.
                if (custom.StartsWith("VELLANIA_FLIGHT2|" + channel.Token + "|", StringComparison.Ordinal))
                {
                    channel.LastAck = custom;
                    string[] reply = custom.Split('|');
                    // The third field is the highest sequence the executor has processed. If keys
                    // were sent in packets 4 and 6, a reply of 5 removes only the first, and the
                    // second stays in flight.
                    if (reply.Length > 2 && long.TryParse(reply[2], out long confirmed) && confirmed > channel.Confirmed)
                    {
                        channel.Confirmed = confirmed;
                        channel.Acknowledged = now;
                        foreach (var key in channel.InFlight.Where(p => p.Value.Sequence <= confirmed).Select(p => p.Key).ToArray())
                            channel.InFlight.Remove(key);
                    }
                    // An error reported by the executor aborts Flush with the whole reply in the
                    // message.
                    if (custom.Contains("|ERROR|")) throw new Exception("ПБ: " + custom);
                }
                // Acknowledged starts at channel creation, so a new executor has six seconds to
                // answer before Flush throws.
                if ((now - channel.Acknowledged).TotalSeconds > 6)
                    throw new Exception("Нет подтверждения ПБ «" + channel.Program.CubeGrid.DisplayName
                        + "»: проверьте связь, доступ и лимит скриптов");
                // Packets go out at most every 0.2 s. When there is nothing to send, an empty
                // packet still goes out every 0.5 s, so acknowledgements keep arriving.
                if ((now - channel.Sent).TotalSeconds < 0.20
                    || (channel.Pending.Count == 0 && channel.InFlight.Count == 0
                        && (now - channel.Sent).TotalSeconds < 0.5)) continue;
                // New commands fill the packet first, then in-flight commands whose key is not
                // already included, up to 24 in total; the rest wait for later packets.
                var commands = channel.Pending.Take(24)
                    .ToDictionary(p => p.Key, p => p.Value);
                foreach (var p in channel.InFlight)
                    if (commands.Count < 24 && !commands.ContainsKey(p.Key)) commands[p.Key] = p.Value.Command;
                long sequence = ++channel.Sequence;
                // START is sent until the executor confirms any packet, and SET after that.
                string packet = "VELLANIA_FLIGHT2|" + (channel.Confirmed == 0 ? "START" : "SET") + "|"
                    + channel.Token + "|" + channel.Epoch + "|" + sequence + "|"
                    + string.Join(";", commands.Values);
                ((IMyProgrammableBlock)channel.Program).Run(packet);
                // Every sent command moves to InFlight tagged with this sequence, replacing older
                // entries for the same key.
                foreach (var p in commands)
                {
                    channel.Pending.Remove(p.Key);
                    channel.InFlight[p.Key] = (p.Value, sequence);
                }
                channel.Sent = now;
            }
            Summary = "ПБ: " + n + " исполнителей · очередь: "
                + channels.Sum(c => c.Pending.Count) + " · до 24 команд в пакете";
        }

        /// <summary>
        /// For each open executor, replays every stored value except thrust, gyro, pitch/yaw/roll,
        /// dampener and target-velocity keys in packets of 24, then sends STOP. Errors are
        /// swallowed per channel, so one failing executor does not block the rest. Afterwards every
        /// channel and owner is forgotten.
        /// </summary>
        public static void ReleaseAll()
        {
            foreach (var channel in channels)
            {
                try
                {
                    if (channel.Program.Closed) continue;
                    string[] all = channel.Desired
                        .Where(p => !p.Key.Contains("ThrustOverride") && !p.Key.Contains("GyroOverride")
                            && !p.Key.Contains(",Pitch") && !p.Key.Contains(",Yaw")
                            && !p.Key.Contains(",Roll") && !p.Key.Contains("DampenersOverride")
                            && !p.Key.Contains("TargetVelocityRad"))
                        .Select(p => p.Key + "," + Convert.ToDouble(p.Value,
                            System.Globalization.CultureInfo.InvariantCulture).ToString("R",
                            System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    // For example, 50 values go out in packets of 24, 24 and 2, each with its own
                    // sequence.
                    for (int i = 0; i < all.Length; i += 24)
                        ((IMyProgrammableBlock)channel.Program).Run("VELLANIA_FLIGHT2|" + (channel.Confirmed == 0 ? "START" : "SET") + "|"
                            + channel.Token + "|" + channel.Epoch + "|" + (++channel.Sequence) + "|"
                            + string.Join(";", all.Skip(i).Take(24)));
                    ((IMyProgrammableBlock)channel.Program).Run("VELLANIA_FLIGHT2|STOP|" + channel.Token + "|"
                        + channel.Epoch + "|" + (++channel.Sequence) + "|");
                }
                catch { }
            }
            channels.Clear(); owners.Clear(); cursor = 0;
        }

        /// <summary>
        /// Unlike Configure, this always turns the backend off and restores the default summary.
        /// </summary>
        public static void Reset()
        {
            ReleaseAll();
            Enabled = false;
            Summary = "Плагин";
        }
    }
}
