/*
 * Learns how long a torpedo blueprint takes to build by watching its progress fraction across
 * repeated calls. BuildCycle.Observe is called with the current blueprint, fraction and activity
 * flag. It times a run from empty to full and, only if that run was uninterrupted, hands the time
 * to TorpedoBuildCatalog. The catalog keeps one profile per cleaned name, matched
 * case-insensitively, and never replaces a learned time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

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

    public TorpedoBuildProfile? Find(string name) => Torpedoes.FirstOrDefault(p =>
        string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool Remember(string name)
    {
        name = Clean(name);
        // An empty name or a case-insensitive duplicate adds nothing.
        if (name.Length == 0 || Find(name) is not null)
            return false;
        Torpedoes.Add(new() { Name = name });
        return true;
    }

    public bool Learn(string name, double seconds, DateTime now)
    {
        name = Clean(name);
        // Times from 0.2 s to 24 h are accepted. A profile that already holds a positive time is
        // not relearned.
        if (name.Length == 0 || !double.IsFinite(seconds) || seconds < .2 ||
            seconds > 86400 || Find(name)?.Seconds > 0)
            return false;
        // Remember's result is ignored because a profile remembered earlier with zero seconds is
        // filled in here as well.
        Remember(name);
        var profile = Find(name)!;
        profile.Seconds = seconds;
        profile.LearnedUtc = now;
        return true;
    }

    /// <summary>
    /// Drops control characters, keeps at most 100 characters, then trims.
    /// </summary>
    public static string Clean(string? value) => new string((value ?? "")
        .Where(c => !char.IsControl(c)).Take(100).ToArray()).Trim();
}

public sealed class BuildCycle
{
    /// <summary>
    /// Progress first seen part-way never sets sawEmpty, so such a build is not timed until the
    /// fraction returns to empty. Clean stays true only if the run had no pauses, gaps or stalls.
    /// </summary>
    private bool sawEmpty, running, clean;
    private string name = "";
    private DateTime last, changed;
    private double previous;

    public double Elapsed { get; private set; }
    public bool Running => running;

    public bool Observe(string blueprint, double fraction, bool active, DateTime now,
        TorpedoBuildCatalog catalog)
    {
        if (!double.IsFinite(fraction))
            return false;
        fraction = Math.Clamp(fraction, 0, 1);
        blueprint = TorpedoBuildCatalog.Clean(blueprint);
        // A different blueprint resets all tracking for the new name.
        if (blueprint != name)
        {
            name = blueprint;
            running = false;
            sawEmpty = false;
            Elapsed = 0;
            last = changed = now;
            previous = fraction;
        }

        var delta = (now - last).TotalSeconds;
        // Each call adds at most 2 s. A longer gap during a run also marks it unclean, so an
        // undercounted time is never learned.
        var contribution = Math.Clamp(delta, 0, 2);
        last = now;
        if (running && delta > 2)
            clean = false;
        if (fraction <= .001)
        {
            sawEmpty = true;
            if (running && previous > .05)
            {
                // A drop back to empty aborts the run; its time is not
                // carried into the next one.
                running = false;
                Elapsed = 0;
            }
        }
        // A run starts on the first progress after empty; 0 followed by 0.03 starts timing.
        if (!running && sawEmpty && fraction > .001 && fraction < 1)
        {
            running = true;
            clean = active;
            Elapsed = 0;
            changed = now;
        }
        if (running)
        {
            if (active)
                Elapsed += contribution;
            else
                clean = false;
            // Progress that has not risen for more than 3 s marks the run unclean.
            if (fraction > previous + 1e-5)
                changed = now;
            else if ((now - changed).TotalSeconds > 3)
                clean = false;
            if (fraction >= .99999)
            {
                running = false;
                sawEmpty = false;
                previous = fraction;
                // A finished but unclean run, or a name that already has a time, learns nothing.
                return clean && catalog.Learn(name, Elapsed, now);
            }
        }
        previous = fraction;
        return false;
    }
}
