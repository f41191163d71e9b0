/*
 * Hides a set of objects for the lifetime of the scope and restores them on Dispose. The
 * constructor records each distinct item that is currently visible and then hides it. Items
 * already hidden are neither recorded nor touched. Dispose makes the recorded items visible again
 * in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorpedoControl;

public sealed class VisibilityScope<T> : IDisposable where T : class
{
    private readonly Action<T, bool> set;
    private readonly List<(T Item, bool Visible)> originals = new();

    public VisibilityScope(IEnumerable<T> items, Func<T, bool> get, Action<T, bool> set)
    {
        this.set = set;
        try
        {
            foreach (var item in items.Distinct())
            {
                var visible = get(item);
                if (!visible)
                    continue;
                originals.Add((item, visible));
                set(item, false);
            }
        }
        catch
        {
            // If get or set throws part way, the items hidden so far are restored before the
            // exception propagates.
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        var failures = new List<Exception>();
        for (var i = originals.Count - 1; i >= 0; i--)
        {
            var original = originals[i];
            try
            {
                set(original.Item, original.Visible);
            }
            catch (Exception error)
            {
                // One failed restore does not stop the rest. All failures are thrown together
                // after the list is cleared, so a second Dispose does nothing.
                failures.Add(error);
            }
        }
        originals.Clear();
        if (failures.Count > 0)
            throw new AggregateException("Не удалось восстановить видимость объектов", failures);
    }
}
