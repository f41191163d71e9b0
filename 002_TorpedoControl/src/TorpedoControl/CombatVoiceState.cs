/*
 * Turns successive radar snapshots into two one-shot signals. A caption fires when an in-range
 * enemy grid last seen powered loses power, and a phrase fires when an enemy player on the map is
 * seen dying.
 */
namespace TorpedoControl;

/// <summary>Tracks known radar grids and bridges without repeating unless power/destruction changes.</summary>
public sealed class CombatVoiceState
{
	Dictionary<long, bool> powered = new();
	Dictionary<long, bool> dead = new();
	string session = "";
	DateTime last;
	public (bool Caption, bool Phrase) Update(Snapshot snapshot, double radius)
	{
		if (snapshot.Session.Length == 0 || !snapshot.HasRadarTelemetry) { Reset(); return (false, false); }
		// A session change or a gap over 3 seconds clears memory, so the next snapshot only
		// records state and cannot fire.
		if (snapshot.Session != session || (snapshot.Utc - last).TotalSeconds > 3) Reset();
		// Older or repeated timestamps are ignored without touching state.
		if (snapshot.Utc <= last) return (false, false);
		session = snapshot.Session; last = snapshot.Utc;
		bool caption = false, phrase = false;
		var nextPowered = new Dictionary<long, bool>();
		var nextDead = new Dictionary<long, bool>();
		foreach (var grid in snapshot.Grids.Where(g => g.IsEnemy && g.HasPower is not null
			&& RadarVisibility.IsWithinRange(snapshot, g, radius)))
		{
			bool value = grid.HasPower!.Value;
			// Only a powered-to-unpowered change fires; a grid first seen unpowered does not.
			if (powered.TryGetValue(grid.Id, out bool old) && old && !value) caption = true;
			nextPowered[grid.Id] = value;
		}
		foreach (var player in (snapshot.Players ?? new List<PlayerInfo>()).Where(p => p.IsEnemy
			&& RadarVisibility.IsPlayerOnMap(snapshot, p, radius)))
		{
			if (dead.TryGetValue(player.Id, out bool old) && !old && player.IsDead) phrase = true;
			nextDead[player.Id] = player.IsDead;
		}
		// Grids and players that drop out of view are forgotten, so if they return already
		// unpowered or dead, nothing fires.
		powered = nextPowered; dead = nextDead;
		return (caption, phrase);
	}
	public void Reset() { powered.Clear(); dead.Clear(); session = ""; last = DateTime.MinValue; }
}
