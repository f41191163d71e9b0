/*
 * Learns how long each blueprint takes to build by watching sampled progress fractions, and keeps
 * the first acceptable measurement per name. BuildCycle.Observe is called repeatedly with the
 * current blueprint, fill fraction, activity flag and time. It starts timing when a partial fill
 * follows an empty one, adds only active time, and on completion passes the elapsed seconds to
 * TorpedoBuildCatalog.Learn. WeaponReadiness turns elapsed times into 0–1 fractions,
 * FleetVoiceState reports each new fleet event once, and the blueprint classes filter grids and
 * check export requests.
 */
namespace TorpedoControl;

public sealed class TorpedoBuildProfile
{
   public string Name { get; set; } = "";
   public double Seconds { get; set; }
   public DateTime LearnedUtc { get; set; }
}

public sealed class TorpedoBuildCatalog
{
   public List<TorpedoBuildProfile> Torpedoes { get; set; } = new();

   /// <summary>
   /// Names match case-insensitively, and the first match wins.
   /// </summary>
   public TorpedoBuildProfile? Find(string name)
      => Torpedoes.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

   public bool Remember(string name)
   {
      name = Clean(name);
      // A name that is empty after cleaning, or already in the catalog, is rejected. A new profile
      // starts with Seconds 0, meaning not yet learned.
      if (name.Length == 0 || Find(name) is not null) return false;
      Torpedoes.Add(new() { Name = name }); return true;
   }

   public bool Learn(string name, double seconds, DateTime now)
   {
      name = Clean(name);
      // The duration must be between 0.2 s and 86400 s. A name that already has positive Seconds
      // is refused, so the first learned value is kept, while a remembered name at 0 can still
      // learn.
      if (name.Length == 0 || !double.IsFinite(seconds) || seconds < .2 || seconds > 86400
         || Find(name)?.Seconds > 0) return false;
      Remember(name);
      var profile = Find(name)!;
      profile.Seconds = seconds; profile.LearnedUtc = now;
      return true;
   }

   /// <summary>
   /// Control characters are removed, the result is cut to 100 characters and then trimmed. Null
   /// becomes "".
   /// </summary>
   public static string Clean(string value) => new string((value ?? "").Where(c => !char.IsControl(c)).Take(100).ToArray()).Trim();
}

public sealed class BuildCycle
{
   string name = ""; bool sawEmpty, running, clean; DateTime last, changed;
   double previous;
   public double Elapsed { get; private set; }
   public bool Running => running;

   public bool Observe(string blueprint, double fraction, bool active, DateTime now, TorpedoBuildCatalog catalog)
   {
      // Ignore samples without a finite fraction.
      if (!double.IsFinite(fraction)) return false;
      fraction = Math.Clamp(fraction, 0, 1); blueprint = TorpedoBuildCatalog.Clean(blueprint);
      if (blueprint != name)
      {
         name = blueprint; running = false; sawEmpty = false; Elapsed = 0; last = changed = now; previous = fraction;
      }
      // Each sample adds at most 2 s. For example, a 5 s gap while running adds 2 s and marks the
      // cycle as unfit to learn.
      var gap = (now - last).TotalSeconds; var seconds = Math.Clamp(gap, 0, 2); last = now;
      // A gap of more than two seconds makes the running cycle unfit to be learned.
      if (running && gap > 2) clean = false;
      if (fraction <= .001)
      {
         sawEmpty = true;
         // Falling back to empty after more than 5% progress abandons the cycle and clears
         // Elapsed.
         if (running && previous > .05) { running = false; Elapsed = 0; }
      }
      if (!running && sawEmpty && fraction > .001 && fraction < 1)
      {
         // A cycle starts once a partial fill follows an empty one.
         running = true; clean = active; Elapsed = 0; changed = now;
      }
      if (running)
      {
         if (active) Elapsed += seconds; else clean = false;
         // No rise for more than 3 s, or any inactive sample, makes the measurement unfit, though
         // timing continues.
         if (fraction > previous + .00001) changed = now;
         else if ((now - changed).TotalSeconds > 3) clean = false;
         if (fraction >= .99999)
         {
            running = false; sawEmpty = false; previous = fraction;
            // Returns true only when the catalog actually stored the duration.
            return clean && catalog.Learn(name, Elapsed, now);
         }
      }
      previous = fraction; return false;
   }
}

public sealed class FleetHudRow
{
   public string Name { get; set; } = "";
   public string Detail { get; set; } = "";
   public double Fraction { get; set; }
   public bool Ready { get; set; }
}

public static class WeaponReadiness
{
   public static double Cooldown(double elapsed, double duration)
      => duration <= 0 ? 1 : Math.Clamp(elapsed / duration, 0, 1);
   /// <summary>
   /// Build progress stays capped at 0.99 until complete. For example, 30 s elapsed of a 20 s
   /// duration shows 0.99, and a missing or zero duration falls back to the observed fraction.
   /// </summary>
   public static double BuildFraction(double elapsed, double? duration, double observed, bool complete)
      => complete ? 1 : duration is > 0 ? Math.Clamp(elapsed / duration.Value, 0, .99)
         : Math.Clamp(observed, 0, .99);
}

public sealed class FleetVoiceState
{
   string session = "", seen = "";

   public string Observe(string worldSession, string id, string kind, bool fresh)
   {
      // First evidence in a newly adopted world only establishes the baseline.
      if (!fresh) return "";
      // An empty or repeated id never speaks. Each kind is announced once per new id.
      if (session != worldSession) { session = worldSession; seen = id; return ""; }
      if (string.IsNullOrEmpty(id) || seen == id) return "";
      seen = id;
      // Speak fleet-changing states only.
      return kind is "AttackOn" or "ReturnToFormation" or "FormationStarted" ? kind : "";
   }
}

public sealed class BlueprintShipFilters
{
   public bool Energy { get; set; } = true;
   public bool Weapons { get; set; }
   public bool Cockpit { get; set; }
   public bool Enemy { get; set; }
   /// <summary>
   /// Each enabled filter requires a definite true, so null HasPower, HasWeapons or HasCockpit
   /// fails it.
   /// </summary>
   public bool Allows(GridInfo g)
      => (!Energy || g.HasPower == true) && (!Weapons || g.HasWeapons == true)
         && (!Cockpit || g.HasCockpit == true) && (!Enemy || g.IsEnemy);
}

// A request to export the listed grids; valid for ten seconds within its session.
public sealed class BlueprintExportRequest
{
   public string Id { get; set; } = Guid.NewGuid().ToString("N");
   public string Session { get; set; } = "";
   public DateTime Utc { get; set; } = DateTime.UtcNow;
   public List<long> Grids { get; set; } = new();
   /// <summary>
   /// Example: a request created 9 s ago in the same session with grids [5, 7] is fresh. At 10 s,
   /// or with an Id of 0 in the list, it is not.
   /// </summary>
   public bool Fresh(string session, DateTime now)
      => Session == session && !string.IsNullOrWhiteSpace(Id) && Math.Abs((now - Utc).TotalSeconds) < 10
         && Grids is { Count: > 0 } && Grids.All(id => id != 0);
}
