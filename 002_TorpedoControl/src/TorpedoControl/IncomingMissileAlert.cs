namespace TorpedoControl;

/// <summary>Incoming warhead grid with estimated time and distance to closest approach.</summary>
public sealed record IncomingThreat(long GridId, double TimeToClosest, double Distance, DateTime Utc);

/// <summary>Conservative offline predictor; one visible warhead sample cannot produce a closest-approach time.</summary>
public sealed class IncomingMissileAlert
{
	sealed record Observation(DateTime Utc, double X, double Y, double Z, double PlayerX, double PlayerY, double PlayerZ);
	readonly Dictionary<long, Observation> previous = new();
	readonly HashSet<long> announced = new();
	readonly Dictionary<long, IncomingThreat> threats = new();
	string session = "";
	DateTime lastSnapshot;
	/// <summary>
	/// Ordered by soonest closest approach, then by the nearer threat.
	/// </summary>
	public IReadOnlyList<IncomingThreat> Threats => threats.Values.OrderBy(t => t.TimeToClosest).ThenBy(t => t.Distance).ToArray();
	public bool Update(Snapshot snapshot, double radius)
	{
		if (!snapshot.HasRadarTelemetry || string.IsNullOrEmpty(snapshot.Session)) { Reset(); return false; }
		if (session != snapshot.Session || (snapshot.Utc - lastSnapshot).TotalSeconds > 5) Reset();
		if (snapshot.Utc <= lastSnapshot) return false;
		session = snapshot.Session; lastSnapshot = snapshot.Utc;
		bool announce = false;
		foreach (var grid in snapshot.Grids)
		{
			// Only enemy, non-static grids carrying warheads within radar range are tracked. Distance is computed
			// directly from the warhead grid position against the local ship.
			if (!grid.IsEnemy || grid.Static || grid.WarheadCount <= 0 ||
				!RadarVisibility.IsWithinRange(snapshot, grid, radius))
			{ previous.Remove(grid.Id); threats.Remove(grid.Id); continue; }
			var current = new Observation(snapshot.Utc, grid.X, grid.Y, grid.Z,
				snapshot.PlayerX, snapshot.PlayerY, snapshot.PlayerZ);
			if (previous.TryGetValue(grid.Id, out var old))
			{
				double dx = grid.X - old.X, dy = grid.Y - old.Y, dz = grid.Z - old.Z;
				// Movement under 0.1 (squared 0.01) is skipped without storing the sample, so dt
				// grows until real movement appears.
				if (dx * dx + dy * dy + dz * dz < 0.01) continue; // ignore distant target-lock telemetry jitter
				double dt = (snapshot.Utc - old.Utc).TotalSeconds;
				// Outside 0.75 to 5 seconds the speed estimate is unreliable and the threat is
				// dropped. The sample is still stored.
				if (dt is >= 0.75 and <= 5)
				{
					double rx = grid.X - snapshot.PlayerX, ry = grid.Y - snapshot.PlayerY, rz = grid.Z - snapshot.PlayerZ;
					double playerVx = (snapshot.PlayerX - old.PlayerX) / dt;
					double playerVy = (snapshot.PlayerY - old.PlayerY) / dt;
					double playerVz = (snapshot.PlayerZ - old.PlayerZ) / dt;
					// The warhead's velocity is made relative to the player, so a player flying
					// away lengthens the approach time.
					double vx = dx / dt - playerVx, vy = dy / dt - playerVy, vz = dz / dt - playerVz;
					double distance = Math.Sqrt(rx * rx + ry * ry + rz * rz);
					double speed2 = vx * vx + vy * vy + vz * vz;
					double dot = rx * vx + ry * vy + rz * vz;
					// The closest approach time is t = -(r·v)/|v|². For r = (1000,0,0) and v =
					// (-100,0,0), t = 100000/10000 = 10 s and miss = 0. A negative t means the
					// warhead is receding.
					double time = speed2 > 0 ? -dot / speed2 : -1;
					double miss = Math.Pow(rx + vx * time, 2) + Math.Pow(ry + vy * time, 2) + Math.Pow(rz + vz * time, 2);
					// This is the warhead's own squared speed, not the relative one. 400 means 20
					// units per second.
					double ownSpeed2 = (dx * dx + dy * dy + dz * dz) / (dt * dt);
					// Fast mover, inbound, imminent, and on a near-collision course.
					bool incoming = ownSpeed2 >= 400 && distance > 0 && -dot / distance >= 20
						&& time > 0 && time <= 30 && miss <= 150 * 150;
					if (incoming)
					{
						threats[grid.Id] = new IncomingThreat(grid.Id, time, distance, snapshot.Utc);
						// Each grid is announced at most once per session, because announced is
						// cleared only by Reset.
						if (announced.Add(grid.Id)) announce = true;
					}
					else threats.Remove(grid.Id);
				}
				else threats.Remove(grid.Id);
			}
			previous[grid.Id] = current;
		}
		// Expire threats from missiles that were destroyed, detonated, or left the cached grid set. A bounded
		// per-grid age catches edge cases where a warhead stops updating near the ship.
		var present = snapshot.Grids.Select(grid => grid.Id).ToHashSet();
		foreach (long gridId in previous.Keys.Where(id => !present.Contains(id)).ToArray()) previous.Remove(gridId);
		// A threat not refreshed for 3 seconds expires even while its grid is still present.
		foreach (long gridId in threats.Keys.Where(id => !present.Contains(id) ||
			(snapshot.Utc - threats[id].Utc).TotalSeconds >= 3).ToArray()) threats.Remove(gridId);
		return announce;
	}
	public void Reset() { previous.Clear(); announced.Clear(); threats.Clear(); session = ""; lastSnapshot = default; }
}
