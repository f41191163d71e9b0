// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// Plug-in entry interface, gateway, input, power and capacitor components, and the namespaces the
// plug-in imports without using a type from them.
using Sandbox.Game.Entities;
using VRage;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.ModAPI;

namespace VRage.Plugins
{
    public interface IPlugin : IDisposable
    {
        void Init(object gameInstance);
        void Update();
    }
}

namespace VRage.Input
{
    /// <summary>
    /// Only four keys are defined here, while the game's enum covers the whole keyboard.
    /// </summary>
    public enum MyKeys : byte { A = 65, D = 68, S = 83, W = 87 }
}

namespace Sandbox.ModAPI
{
    public interface IMyGui
    {
        bool IsCursorVisible { get; }
    }

    public static class MyAPIGateway
    {
        public static IMyInput? Input { get; set; }
        public static IMyGui? Gui { get; set; }
        public static IMyPlayerCollection? Players => Sandbox.Game.World.MySession.Static?.Players;
    }
}

namespace Sandbox.Game.GUI
{
    public static class MyBlueprintUtils
    {
        public static string BLUEPRINT_FOLDER_LOCAL { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpaceEngineers", "Blueprints", "local");
    }
}

namespace Sandbox.Game.Entities
{
    public class MyEntityCapacitorComponent
    {
        public float Capacity { get; set; }
        public float StoredPower { get; set; }
        public float TimeRemaining { get; set; }
    }
}

namespace Sandbox.Game.EntityComponents
{
    public class MyResourceDistributorComponent
    {
        readonly MyCubeGrid grid;
        internal MyResourceDistributorComponent(MyCubeGrid grid) { this.grid = grid; }
        public static MyDefinitionId ElectricityId { get; } = new(new VRage.ObjectBuilders.MyObjectBuilderType("MyObjectBuilder_GasProperties"), "Electricity");
        /// <summary>
        /// The type id and recompute flag are ignored: the state is Ok only when a working battery
        /// with stored power sits on an electrically linked grid. Reactors and other producers
        /// count in the game but not here.
        /// </summary>
        public MyResourceStateEnum ResourceStateByType(MyDefinitionId typeId, bool withRecompute = true, MyCubeGrid? grid = null) =>
            (grid ?? this.grid).GetConnectedGrids(GridLinkTypeEnum.Electrical).SelectMany(g => g.GetFatBlocks()).OfType<MyBatteryBlock>()
                .Any(b => b.IsWorking && b.CurrentStoredPower > 0) ? MyResourceStateEnum.Ok : MyResourceStateEnum.NoPower;
    }
}

namespace ParallelTasks { internal static class NamespaceMarker { } }
namespace Sandbox.Game.Components { internal static class NamespaceMarker { } }
namespace Sandbox.Game.Lights { internal static class NamespaceMarker { } }
namespace Sandbox.Game.Localization { internal static class NamespaceMarker { } }
namespace Sandbox.Graphics.GUI { internal static class NamespaceMarker { } }
namespace Sandbox.ModAPI.Weapons { internal static class NamespaceMarker { } }
namespace VRage.Collections { internal static class NamespaceMarker { } }
namespace VRage.Game.Definitions { internal static class NamespaceMarker { } }
namespace VRage.Game.GUI.TextPanel { internal static class NamespaceMarker { } }
namespace VRage.Game.ModAPI.Ingame.Utilities { internal static class NamespaceMarker { } }
namespace VRage.Game.ObjectBuilders.Definitions { internal static class NamespaceMarker { } }
