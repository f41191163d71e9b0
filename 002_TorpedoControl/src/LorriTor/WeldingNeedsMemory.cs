/*
 * Remembers, per block name, only the positive counts of items it still lacks, and sums them
 * across blocks into per-item totals.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorriTor
{
    public sealed class WeldingNeedsMemory
    {
        private readonly Dictionary<string, Dictionary<string, int>> blocks = new();
        public int Count => blocks.Count;

        public void Update(string block, IReadOnlyDictionary<string, int> missing)
        {
            // Non-positive counts are dropped, and a block left with none is forgotten, so Count
            // only counts blocks still lacking something.
            var usable = missing.Where(p => p.Value > 0).ToDictionary(p => p.Key, p => p.Value);
            if (usable.Count == 0) blocks.Remove(block);
            else blocks[block] = usable;
        }
        public void Remove(string block) => blocks.Remove(block);
        public void Clear() => blocks.Clear();

        public Dictionary<string, double> Totals()
        {
            var totals = new Dictionary<string, double>();
            foreach (var block in blocks.Values)
                foreach (var kv in block)
                    totals[kv.Key] = (totals.TryGetValue(kv.Key, out var a) ? a : 0) + kv.Value;
            return totals;
        }
    }
}
