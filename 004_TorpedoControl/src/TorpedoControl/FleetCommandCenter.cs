/*
 * Small helpers for a fleet HUD: a display row, readiness fractions for weapon cooldowns and
 * builds, and a filter that turns fleet events into voice cues. The voice filter keeps its state
 * across calls: it remembers the world session and the last event id it saw.
 */
using System;

namespace TorpedoControl;

public sealed class FleetHudRow
{
    public string Name { get; set; } = "";
    public double Fraction { get; set; }
    public bool Ready { get; set; }
    public string Detail { get; set; } = "";
}

public static class WeaponReadiness
{
    public static double Cooldown(double elapsed, double duration)
    {
        // A non-positive duration counts as fully ready; for example, 3 s elapsed of 6 s gives
        // 0.5.
        return duration <= 0 ? 1 : Math.Clamp(elapsed / duration, 0, 1);
    }

    public static double BuildFraction(double elapsed, double? duration, double observed,
        bool complete)
    {
        // An unfinished build is capped at 0.99, so only a complete one shows 1. A positive
        // duration uses the elapsed ratio; otherwise the observed fraction is used.
        return complete ? 1 : duration is > 0
            ? Math.Clamp(elapsed / duration.Value, 0, .99)
            : Math.Clamp(observed, 0, .99);
    }
}

public sealed class FleetVoiceState
{
    private string session = "";
    private string seen = "";

    /// <summary>
    /// A new world session takes the current event as its baseline. Only
    /// later events are reported, skipping repeats of the last one seen.
    /// </summary>
    public string Observe(string worldSession, string id, string kind, bool fresh)
    {
        if (!fresh)
            return "";
        if (session != worldSession)
        {
            session = worldSession;
            seen = id;
            return "";
        }
        if (string.IsNullOrEmpty(id) || seen == id)
            return "";
        seen = id;
        // Events of other kinds still update seen, so a repeat of them is also suppressed, but
        // they return an empty cue.
        return kind is "AttackOn" or "ReturnToFormation" or "FormationStarted" ? kind : "";
    }
}
