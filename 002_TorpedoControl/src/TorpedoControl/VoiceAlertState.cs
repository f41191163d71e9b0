namespace TorpedoControl;

/// <summary>Edge detection for optional voice alerts. After a session change, every visible enemy counts as new.</summary>
public sealed class VoiceAlertState
{
	HashSet<long> enemies = new();
	long locked;
	string session = "";
	public (bool Enemy, bool Lock) Update(string currentSession, IEnumerable<long> visibleEnemies, long selected)
	{
		if (session != currentSession) Reset();
		session = currentSession;
		var current = visibleEnemies.ToHashSet();
		// This fires when any visible id was absent on the previous call, including an enemy that
		// left and returned.
		bool enemy = current.Any(id => !enemies.Contains(id));
		// Zero means no selection, so reselecting a target after clearing counts as a new lock.
		bool lockNew = selected != 0 && selected != locked;
		enemies = current; locked = selected;
		return (enemy, lockNew);
	}
	public void Reset() { enemies.Clear(); locked = 0; session = ""; }
}
