/*
 * Pure decision helpers for the printer: whether a command may be accepted, how fast to approach,
 * which layer rows must be finished, alignment tolerance, and when a changed value is worth
 * sending again.
 */
namespace LorriTor;

using System.Linq;
using System.Media;
using System.Windows.Forms;
using System.Text.Json;
using System.Xml.Serialization;
using NAudio.Wave;

public static class PrinterRules
{
    public const int BlueprintBlockCount = 4084;
    /// <summary>
    /// Accepts only defined enum values, a nonzero ProgramId for the programmable-block backend,
    /// the current session, nonzero ids, a feed of 0.01–5, and a timestamp within 10 s of now in
    /// either direction.
    /// </summary>
    public static bool CommandValid(PrinterCommand? c, string session, DateTime now)
    {
        return c is not null && Enum.IsDefined(c.Action) && Enum.IsDefined(c.Backend) &&
            (c.Backend != PrinterBackend.ProgrammableBlock || c.ProgramId != 0) && c.Session == session &&
            Math.Abs((now - c.Utc).TotalSeconds) < 10 && c.RemoteId != 0 && c.ProjectorId != 0 && c.WallId != 0 &&
            double.IsFinite(c.Feed) && c.Feed >= .01 && c.Feed <= 5;
    }
    /// <summary>
    /// Caps speed by the requested value, by a braking curve that stops 0.015 short, and by 1.5 ×
    /// distance. For distance 2, brake 4 and requested 10, the curve gives about 3.99, so 1.5 × 2 =
    /// 3 wins. Any invalid input gives 0.
    /// </summary>
    public static double ApproachSpeed(double distance, double requested, double brake)
    {
        return double.IsFinite(distance) && double.IsFinite(requested) && double.IsFinite(brake) && distance >= 0 && requested > 0 && brake > 0
            ? Math.Min(requested, Math.Min(Math.Sqrt(2 * brake * Math.Max(0, distance - .015)), distance * 1.5))
            : 0;
    }
    public static bool Required(int rowLayer, int layer, int skipped, bool final)
    {
        // Final mode or a negative layer always requires the row. Otherwise the row must lie
        // strictly between skipped and layer, so layer 5 with skipped 2 requires rows 3 and 4.
        return final || rowLayer < 0 || (rowLayer < layer && rowLayer > skipped);
    }
    public static bool LayersReady(IEnumerable<(int Layer, char State)> rows, int layer, int skipped, bool final)
    {
        return rows.All(r => !Required(r.Layer, layer, skipped, final) || r.State == '1');
    }
    public static bool NearAlignment(double along, double side)
    {
        return double.IsFinite(along) && double.IsFinite(side) && along >= -.1 && along <= 20 && side <= 2.5;
    }
    public static bool ShouldSendThrust(double previous, double value, double seconds, double acceleration)
    {
        // Resends on the first value, on a drop to zero, on a change that is large once scaled by
        // acceleration (acceleration floored at 0.01), or after 0.1 s.
        return !double.IsFinite(previous) || value == 0 && previous != 0 || Math.Abs(value - previous) * Math.Max(.01, acceleration) >= .002 || seconds >= .1;
    }
    public static bool ShouldSend(double previous, double value, double secondsSinceSend)
    {
        // Resends on the first value, on a change of at least 0.001, or once a second.
        return !double.IsFinite(previous) || Math.Abs(value - previous) >= .001 || secondsSinceSend >= 1;
    }
}
