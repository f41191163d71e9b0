// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// Session, players, identities, factions and relations, characters, control, multiplayer and camera.
using System.Runtime.CompilerServices;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.Weapons;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRageMath;

namespace Sandbox.Game.World
{
    public class MySession
    {
        public static MySession? Static { get; set; }
        public string Name { get; set; } = "World";
        public MyObjectBuilder_SessionSettings Settings { get; } = new();
        public MyPlayerCollection Players { get; } = new();
        public MyFactionCollection Factions { get; } = new();
        public MyVoxelMaps VoxelMaps { get; } = new();
        public MyPlayer? LocalHumanPlayer { get; set; }
        public MyCharacter? LocalCharacter => LocalHumanPlayer?.Character;
        public long LocalPlayerId => LocalHumanPlayer?.Identity.IdentityId ?? 0;
        public IMyControllableEntity? ControlledEntity => LocalHumanPlayer?.Controller.ControlledEntity;
        public bool EnableIngameScripts { get; set; } = true;
        public bool CreativeMode { get; set; }
        public float RefinerySpeedMultiplier { get; set; } = 1;
        /// <summary>
        /// Always true in this stub; the game answers from the world's scripting settings and the
        /// user's rights.
        /// </summary>
        public bool IsUserScripter(ulong userId) => true;
        /// <summary>
        /// Always true, and nothing is shown; the game checks the owner's block and PCU limits and
        /// notifies the player when a build would pass them.
        /// </summary>
        public bool CheckLimitsAndNotify(long ownerId, string blockName, int pcuToBuild, int blocksToBuild = 0, int blocksCount = 0) => true;
        /// <summary>
        /// Always true; the game refuses blocks that the identity has not yet researched when
        /// research is enabled.
        /// </summary>
        public bool CheckResearchAndNotify(long identityId, MyDefinitionId id) => true;
    }

    public class MyIdentity
    {
        public MyIdentity(long identityId, string displayName) { IdentityId = identityId; DisplayName = displayName; }
        public long IdentityId { get; }
        public string DisplayName { get; }
        public MyCharacter? Character { get; internal set; }
    }

    public class MyPlayer : IMyPlayer
    {
        public MyPlayer(MyIdentity identity) { Identity = identity; Controller = new MyEntityController(this); }
        public MyIdentity Identity { get; }
        public MyEntityController Controller { get; }
        public long IdentityId => Identity.IdentityId;
        public string DisplayName => Identity.DisplayName;
        public MyCharacter? Character => Identity.Character;
        public Vector3D GetPosition() => Controller.ControlledEntity?.Entity.PositionComp.GetPosition() ?? Character?.PositionComp.GetPosition() ?? Vector3D.Zero;
        IMyCharacter? IMyPlayer.Character => Character;
    }

    public class MyPlayerCollection : IMyPlayerCollection
    {
        readonly List<MyPlayer> players = new();
        public void Add(MyPlayer player) => players.Add(player);
        public void GetPlayers(List<IMyPlayer> list, Func<IMyPlayer, bool>? collect = null) => list.AddRange(players.Where(p => collect == null || collect(p)));
    }

    public class MyControllerInfo
    {
        public MyEntityController? Controller { get; internal set; }
    }

    public class MyEntityController
    {
        IMyControllableEntity? controlled;
        internal MyEntityController(MyPlayer player) { Player = player; }
        public MyPlayer Player { get; }
        public IMyControllableEntity? ControlledEntity
        {
            get => controlled;
            set
            {
                if (controlled != null) controlled.ControllerInfo.Controller = null;
                controlled = value;
                if (value != null) value.ControllerInfo.Controller = this;
            }
        }
    }

    public static class MySector
    {
        public static VRage.Game.Utils.MyCamera? MainCamera { get; set; }
        /// <summary>
        /// Fixed values that only a caller changes; in the game these follow the world's sun and
        /// can turn as time passes.
        /// </summary>
        public static Vector3 DirectionToSunNormalized { get; set; } = new(0, 1, 0);
        public static Vector3 SunRotationAxis { get; set; } = new(1, 0, 0);
    }
}

namespace Sandbox.Game.Entities
{
    using Sandbox.Game.World;

    public interface IMyControllableEntity
    {
        MyEntity Entity { get; }
        MyControllerInfo ControllerInfo { get; }
    }

    public static class MyIDModule
    {
        public static MyRelationsBetweenPlayerAndBlock GetRelationPlayerBlock(long owner, long user,
            MyOwnershipShareModeEnum share = MyOwnershipShareModeEnum.None,
            MyRelationsBetweenPlayerAndBlock noFactionResult = MyRelationsBetweenPlayerAndBlock.Enemies,
            MyRelationsBetweenFactions defaultFactionRelations = MyRelationsBetweenFactions.Enemies,
            MyRelationsBetweenPlayerAndBlock defaultShareWithAllRelations = MyRelationsBetweenPlayerAndBlock.FactionShare,
            MyRelationsBetweenPlayerAndBlock noOwnershipResult = MyRelationsBetweenPlayerAndBlock.NoOwnership)
        {
            if (owner == user) return MyRelationsBetweenPlayerAndBlock.Owner;
            if (owner == 0 || user == 0) return noOwnershipResult;
            if (share == MyOwnershipShareModeEnum.All) return defaultShareWithAllRelations;
            var factions = MySession.Static?.Factions;
            long? a = factions?.GetPlayerFaction(user), b = factions?.GetPlayerFaction(owner);
            if (a == null || b == null) return noFactionResult;
            if (a == b) return share == MyOwnershipShareModeEnum.Faction ? MyRelationsBetweenPlayerAndBlock.FactionShare : MyRelationsBetweenPlayerAndBlock.Friends;
            return factions!.GetRelation(a.Value, b.Value, defaultFactionRelations) switch
            {
                MyRelationsBetweenFactions.Neutral => MyRelationsBetweenPlayerAndBlock.Neutral,
                MyRelationsBetweenFactions.Enemies => MyRelationsBetweenPlayerAndBlock.Enemies,
                _ => MyRelationsBetweenPlayerAndBlock.Friends
            };
        }

        public static MyRelationsBetweenPlayers GetRelationPlayerPlayer(long a, long b,
            MyRelationsBetweenFactions defaultFactionRelations = MyRelationsBetweenFactions.Enemies,
            MyRelationsBetweenPlayers defaultNoFactionRelation = MyRelationsBetweenPlayers.Enemies, bool checkAlliance = true, bool checkNeutral = true)
        {
            if (a == b) return MyRelationsBetweenPlayers.Self;
            var factions = MySession.Static?.Factions;
            long? fa = factions?.GetPlayerFaction(a), fb = factions?.GetPlayerFaction(b);
            if (fa == null || fb == null) return defaultNoFactionRelation;
            if (fa == fb) return MyRelationsBetweenPlayers.Allies;
            return factions!.GetRelation(fa.Value, fb.Value, defaultFactionRelations) switch
            {
                MyRelationsBetweenFactions.Enemies => MyRelationsBetweenPlayers.Enemies,
                MyRelationsBetweenFactions.Neutral => MyRelationsBetweenPlayers.Neutral,
                _ => MyRelationsBetweenPlayers.Allies
            };
        }
    }
}

namespace Sandbox.Game.Multiplayer
{
    public class MyFactionCollection
    {
        readonly Dictionary<long, long> members = new();
        readonly Dictionary<(long, long), MyRelationsBetweenFactions> relations = new();
        public void SetPlayerFaction(long identityId, long factionId) => members[identityId] = factionId;
        public void SetRelation(long factionA, long factionB, MyRelationsBetweenFactions relation) => relations[(Math.Min(factionA, factionB), Math.Max(factionA, factionB))] = relation;
        internal long? GetPlayerFaction(long identityId) => members.TryGetValue(identityId, out var f) ? f : null;
        internal MyRelationsBetweenFactions GetRelation(long a, long b, MyRelationsBetweenFactions fallback) =>
            relations.TryGetValue((Math.Min(a, b), Math.Max(a, b)), out var r) ? r : fallback;
    }

    public static class Sync
    {
        public static bool IsServer => Sandbox.Engine.Multiplayer.MyMultiplayer.Static?.IsServer ?? true;
        public static ulong MyId => Sandbox.Engine.Networking.MyGameService.UserId;
    }
}

namespace Sandbox.Game.Entities.Character
{
    using Sandbox.Game.World;

    public class MyCharacter : MyEntity, IMyCharacter, IMyControllableEntity
    {
        readonly MyIdentity identity;
        bool shooting;
        public MyCharacter(MyIdentity identity)
        {
            this.identity = identity;
            identity.Character = this;
            DisplayName = identity.DisplayName;
            Inventories.Add(new Sandbox.Game.MyInventory(1));
        }
        public bool IsDead { get; set; }
        public MyControllerInfo ControllerInfo { get; } = new();
        public MyEngineerToolBase? CurrentWeapon { get; set; }
        public MyIdentity GetIdentity() => identity;
        /// <summary>
        /// Always true; the game checks that the character can supply the block's first component
        /// unless building is free.
        /// </summary>
        public bool CanStartConstruction(MyCubeBlockDefinition definition) => true;
        public bool IsShooting(MyShootActionEnum action) => shooting;
        /// <summary>
        /// Sets a single flag whatever the direction or action; IsShooting ignores its action as
        /// well, so one action's state stands for all of them.
        /// </summary>
        public void BeginShootSync(Vector3 direction, MyShootActionEnum action = MyShootActionEnum.PrimaryAction) => shooting = true;
        public void EndShootSync(MyShootActionEnum action = MyShootActionEnum.PrimaryAction) => shooting = false;
        public void SwitchToWeapon(uint inventoryItemId)
        {
            var item = GetInventory()?.GetItemByID(inventoryItemId);
            if (item == null) return;
            var id = item.Value.Content.GetObjectId();
            // Always equips a welder, whatever the item is; the game chooses the tool type from
            // the item's definition.
            SwitchToWeaponInternal(new MyWelder { PhysicalItemDefinition = MyDefinitionManager.Static.GetPhysicalItemDefinition(id) ?? new MyPhysicalItemDefinition { Id = id } });
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void SwitchToWeaponInternal(MyEngineerToolBase? weapon) { shooting = false; CurrentWeapon = weapon; }
        MyEntity IMyControllableEntity.Entity => this;
    }
}

namespace Sandbox.Engine.Multiplayer
{
    public class MyMultiplayerBase
    {
        public bool IsServer { get; set; }
        public bool IsLobby { get; set; }
        public ulong LobbyId { get; set; }
        public VRage.GameServices.MyGameServerItem? Server { get; set; }
    }

    public static class MyMultiplayer
    {
        public static MyMultiplayerBase? Static { get; set; }
    }
}

namespace Sandbox.Engine.Networking
{
    public static class MyGameService
    {
        public static ulong UserId { get; set; }
        public static string UserName { get; set; } = "Player";
    }
}

namespace VRage.GameServices
{
    public class MyGameServerItem
    {
        public string? Name { get; set; }
        public string? ConnectionString { get; set; }
    }
}

namespace VRage.Game.Utils
{
    public class MyCamera : VRage.ModAPI.IMyCamera
    {
        public MatrixD WorldMatrix { get; set; } = MatrixD.Identity;
        /// <summary>
        /// Stays 1920 by 1080 unless it is set; the game's camera takes its viewport from the
        /// render window.
        /// </summary>
        public MyViewport Viewport { get; set; } = new(1920, 1080);
        public float FieldOfView { get; set; } = (float)(70 * Math.PI / 180);
        public MatrixD ViewMatrix => MatrixD.Invert(WorldMatrix);
        public MatrixD ProjectionMatrix => Matrix.CreatePerspectiveFieldOfView(FieldOfView, Viewport.Width / Viewport.Height, 0.05f, 1e6f);
        public Vector2 ViewportOffset => new(Viewport.OffsetX, Viewport.OffsetY);
        public Vector2 ViewportSize => new(Viewport.Width, Viewport.Height);
    }
}
