// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// Inventories with items, fixed-point amounts and item transfer.
using Sandbox.Definitions;
using VRage;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI.Ingame;

namespace VRage
{
    public struct MyFixedPoint : IComparable<MyFixedPoint>
    {
        const long Scale = 1000000;
        readonly long raw;
        MyFixedPoint(long raw) { this.raw = raw; }
        public static MyFixedPoint Min(MyFixedPoint a, MyFixedPoint b) => a.raw <= b.raw ? a : b;
        public static implicit operator MyFixedPoint(int value) => new(value * Scale);
        public static explicit operator MyFixedPoint(double value) => new((long)Math.Round(value * Scale));
        public static explicit operator MyFixedPoint(float value) => (MyFixedPoint)(double)value;
        public static explicit operator double(MyFixedPoint value) => (double)value.raw / Scale;
        public static explicit operator float(MyFixedPoint value) => (float)value.raw / Scale;
        public static explicit operator int(MyFixedPoint value) => (int)(value.raw / Scale);
        public static MyFixedPoint operator +(MyFixedPoint a, MyFixedPoint b) => new(a.raw + b.raw);
        public static MyFixedPoint operator -(MyFixedPoint a, MyFixedPoint b) => new(a.raw - b.raw);
        public static bool operator <(MyFixedPoint a, MyFixedPoint b) => a.raw < b.raw;
        public static bool operator >(MyFixedPoint a, MyFixedPoint b) => a.raw > b.raw;
        public static bool operator <=(MyFixedPoint a, MyFixedPoint b) => a.raw <= b.raw;
        public static bool operator >=(MyFixedPoint a, MyFixedPoint b) => a.raw >= b.raw;
        public int CompareTo(MyFixedPoint other) => raw.CompareTo(other.raw);
        public override bool Equals(object? o) => o is MyFixedPoint f && f.raw == raw;
        public override int GetHashCode() => raw.GetHashCode();
        public override string ToString() => ((double)this).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public enum MyResourceStateEnum { Ok, OverloadAdaptible, OverloadBlackout, NoPower }
}

namespace Sandbox.Game
{
    public class MyInventory : MyInventoryBase, VRage.Game.ModAPI.IMyInventory
    {
        readonly List<MyPhysicalInventoryItem> items = new();
        uint nextItemId;
        internal MyInventory(MyFixedPoint maxVolume) { MaxVolume = maxVolume; }
        public MyFixedPoint MaxVolume { get; set; }
        public Func<MyDefinitionId, bool>? Constraint { get; set; }
        static MyPhysicalItemDefinition? Definition(MyDefinitionId id) => MyDefinitionManager.Static.GetPhysicalItemDefinition(id);
        static double VolumePerUnit(MyDefinitionId id) => Definition(id)?.Volume ?? 0.001;
        public MyFixedPoint CurrentVolume => (MyFixedPoint)items.Sum(i => (double)i.Amount * VolumePerUnit(i.Content.GetObjectId()));
        internal double CurrentMass => items.Sum(i => (double)i.Amount * (Definition(i.Content.GetObjectId())?.Mass ?? 1));

        public void AddItems(MyFixedPoint amount, MyDefinitionId id)
        {
            int index = items.FindIndex(i => i.Content.GetObjectId() == id);
            if (index >= 0) { var item = items[index]; item.Amount += amount; items[index] = item; return; }
            MyObjectBuilder_PhysicalObject content = id.TypeId.ToString() switch
            {
                nameof(MyObjectBuilder_Ore) => new MyObjectBuilder_Ore(),
                nameof(MyObjectBuilder_Ingot) => new MyObjectBuilder_Ingot(),
                nameof(MyObjectBuilder_Component) => new MyObjectBuilder_Component(),
                nameof(MyObjectBuilder_AmmoMagazine) => new MyObjectBuilder_AmmoMagazine(),
                _ => new MyObjectBuilder_PhysicalObject { TypeIdString = id.TypeId.ToString() }
            };
            content.SubtypeName = id.SubtypeName;
            items.Add(new MyPhysicalInventoryItem(amount, content, nextItemId++));
        }

        void Remove(uint itemId, MyFixedPoint amount)
        {
            int index = items.FindIndex(i => i.ItemId == itemId);
            var item = items[index];
            item.Amount -= amount;
            if (item.Amount <= 0) items.RemoveAt(index); else items[index] = item;
        }

        public override List<MyPhysicalInventoryItem> GetItems() => items;
        public MyPhysicalInventoryItem? GetItemByID(uint itemId) { int i = items.FindIndex(x => x.ItemId == itemId); return i < 0 ? null : items[i]; }
        public MyFixedPoint GetItemAmount(MyDefinitionId id) => items.Where(i => i.Content.GetObjectId() == id).Aggregate((MyFixedPoint)0, (sum, i) => sum + i.Amount);
        public bool CheckConstraint(MyDefinitionId id) => Constraint?.Invoke(id) ?? true;
        public MyFixedPoint ComputeAmountThatFits(MyDefinitionId id)
        {
            if (!CheckConstraint(id)) return 0;
            double free = Math.Max(0, (double)MaxVolume - (double)CurrentVolume), unit = VolumePerUnit(id);
            // The result can be fractional even for component items, which the game rounds down to
            // whole units. When the unit volume is zero or less, the fixed amount 1e9 is returned.
            return (MyFixedPoint)(unit > 0 ? free / unit : 1e9);
        }

        /// <summary>
        /// The destination index is ignored in this stub. Moved items merge into an existing stack
        /// with the same id or start a new one at the end of the list.
        /// </summary>
        public static bool TransferByUser(MyInventory source, MyInventory destination, uint sourceItemId, int destinationIndex = -1, MyFixedPoint? amount = null)
        {
            var item = source.GetItemByID(sourceItemId);
            if (item == null || source == destination) return false;
            var id = item.Value.Content.GetObjectId();
            var moved = MyFixedPoint.Min(amount ?? item.Value.Amount, MyFixedPoint.Min(item.Value.Amount, destination.ComputeAmountThatFits(id)));
            if (moved <= 0) return false;
            source.Remove(sourceItemId, moved);
            destination.AddItems(moved, id);
            return true;
        }

        static MyItemType TypeOf(MyDefinitionId id) => new(id.TypeId.ToString(), id.SubtypeName);
        void IMyInventory.GetItems(List<MyInventoryItem> list, Func<MyInventoryItem, bool>? filter)
        {
            foreach (var item in items)
            {
                var converted = new MyInventoryItem(TypeOf(item.Content.GetObjectId()), item.ItemId, item.Amount);
                if (filter == null || filter(converted)) list.Add(converted);
            }
        }
        bool IMyInventory.CanTransferItemTo(IMyInventory other, MyItemType type) => other is MyInventory o && o.CheckConstraint(type);
    }
}
