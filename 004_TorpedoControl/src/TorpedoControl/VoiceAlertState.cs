/*
 * Compares each update's visible enemy ids and selected lock with the previous update. It reports
 * whether a never-before-seen enemy appeared and whether the lock moved to a different non-zero
 * target. A session change clears the history, so the first update of a session treats every
 * visible enemy as new.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorpedoControl;

public sealed class VoiceAlertState
{
    private HashSet<long> enemies = new();
    private long locked;
    private string session = "";

    public (bool NewEnemy, bool LockChanged) Update(string currentSession,
        IEnumerable<long> visibleEnemies, long selected)
    {
        if (session != currentSession)
            Reset();
        session = currentSession;
        var current = visibleEnemies.ToHashSet();
        var newEnemy = current.Any(id => !enemies.Contains(id));
        // Clearing the selection to 0 is not a change. Selecting the same target again after a 0
        // counts as one.
        var lockChanged = selected != 0 && selected != this.locked;
        enemies = current;
        this.locked = selected;
        return (newEnemy, lockChanged);
    }

    public void Reset()
    {
        enemies.Clear();
        locked = 0;
        session = "";
    }
}
