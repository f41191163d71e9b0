/*
 * Pure helpers for a welding supply cycle: compute shortages, detect useful deliveries, size
 * transfers, and decide readiness.
 */
namespace LorriTor;


public static class WeldingSupplyRules
{
    /// <summary>
    /// For each positive, finite need, subtracts stock (non-finite or negative stock counts as 0)
    /// and keeps gaps of at least 1. A need of 5 with stock 4.5 is dropped.
    /// </summary>
    public static Dictionary<string, double> Shortages(IReadOnlyDictionary<string, double> needed,
        IReadOnlyDictionary<string, double> stock) => needed.Where(p => p.Value > 0 && double.IsFinite(p.Value))
        .Select(p => new KeyValuePair<string, double>(p.Key, Math.Max(0, p.Value -
            (stock.TryGetValue(p.Key, out var value) && double.IsFinite(value) ? Math.Max(0, value) : 0))))
        .Where(p => p.Value >= 1).ToDictionary(p => p.Key, p => p.Value);
    /// <summary>
    /// True when any shortage item rose by at least 1; an item absent from before counts as 0.
    /// </summary>
    public static bool ReceivedUseful(IReadOnlyDictionary<string, double> shortages,
        IReadOnlyDictionary<string, double> before, IReadOnlyDictionary<string, double> now) =>
        shortages.Any(p => p.Value >= 1 && now.TryGetValue(p.Key, out var value) &&
            value - (before.TryGetValue(p.Key, out var old) ? old : 0) >= 1);
    /// <summary>
    /// Whole units only: the smallest of need, availability and space, floored. Any non-finite
    /// input gives 0.
    /// </summary>
    public static double TransferAmount(double needed, double available, double fits) =>
        !double.IsFinite(needed) || !double.IsFinite(available) || !double.IsFinite(fits) ? 0 :
        Math.Floor(Math.Max(0, Math.Min(needed, Math.Min(available, fits))));
    /// <summary>
    /// Ready when nothing is pending and resources are ready, and either there are no shortages or
    /// a useful receipt arrived after all pairs were checked.
    /// </summary>
    public static bool Ready(bool shortages, bool usefulReceipt, bool pending, bool allPairsChecked,
        bool resourcesReady) => !pending && resourcesReady && (!shortages || usefulReceipt && allPairsChecked);
}
