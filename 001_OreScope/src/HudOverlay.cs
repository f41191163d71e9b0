using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;
using VRage.ModAPI;
using VRage.Utils;
using VRageMath;
using ModColor = VRageMath.Color;
using ModRect = VRageMath.RectangleF;
using ModVec = VRageMath.Vector2;
using VRageRender;
using Sandbox.Graphics;
using Sandbox.Game.Gui;
using Sandbox.Game.World;

namespace LorriTor;

/// <summary>
/// SetSnapshot builds frames and the HUD postfix reads them, so whole frames are swapped with
/// Volatile and never edited in place.
/// </summary>
internal sealed class HudOverlay : IDisposable
{
    private sealed class Marker
    {
        public Vector3D Position;
        public string Text = null!;
        public int Lines;
        public bool Ore;
        public bool Estimate;
    }
    private sealed class Frame
    {
        public DateTime Utc;
        public Marker[] Markers = null!;
        public ResourceMarkerInfo[] Resources = Array.Empty<ResourceMarkerInfo>();
    }
    private const string Owner = "OreScope.Local.Hud";
    /// <summary>
    /// Static because the Harmony postfix is static; only the most recently initialized instance
    /// receives draws.
    /// </summary>
    private static HudOverlay? active;
    private Harmony? harmony;
    private System.Reflection.MethodInfo? drawMethod;
    private Frame? frame;
    private bool failed;
    private readonly List<ModRect> occupied = new List<ModRect>();
    public string Status { get; private set; } = "ESP выключен";
    public void Init()
    {
        try
        {
            // Assigned before patching so the first postfix call already finds an instance.
            active = this;
            drawMethod = AccessTools.Method(typeof(MyGuiScreenHudSpace), "Draw", Type.EmptyTypes);
            if (drawMethod == null) throw new MissingMethodException("MyGuiScreenHudSpace.Draw");
            harmony = new Harmony(Owner);
            harmony.Patch(drawMethod, postfix: new(typeof(HudOverlay), nameof(AfterDraw)));
            Status = "ESP готов";
        }
        catch (Exception exception)
        {
            // Once set, SetSnapshot and Draw stay inactive for the rest of this instance's life.
            failed = true;
            Status = "ESP: " + exception.Message;
        }
    }
    private static void AfterDraw(bool __result)
    {
        // __result is the patched Draw's return value; the overlay is drawn only when that call
        // returned true.
        if (__result) active?.Draw();
    }
    public void SetSnapshot(Snapshot snapshot, Settings settings)
    {
        if (failed) return;
        // With filtering off this is empty, and an empty filter lets every ore marker through.
        string resourceFilter = settings.EspFilterOnly ? settings.EspFilter : "";
        var allowedResources = snapshot.Ores
            .Where(o => OreRules.Matches(o, resourceFilter))
            .Select(o => (o.AsteroidId, o.Ore)).ToHashSet();
        var resources = settings.ShowResources
            ? snapshot.ResourceMarkers.Where(r => OreRules.IsOre(r.Ore) &&
                (resourceFilter.Length == 0 || allowedResources.Contains((r.AsteroidId, r.Ore)))).ToArray()
            : Array.Empty<ResourceMarkerInfo>();
        // ESP off still publishes a frame, so resource rings keep drawing without text markers.
        if (!settings.EspEnabled)
        {
            Volatile.Write(ref frame, new Frame { Utc = snapshot.Utc, Markers = Array.Empty<Marker>(), Resources = resources });
            Status = settings.ShowResources ? "Ресурсы: 3D-кружки при расстоянии <800 м" : "ESP выключен";
            return;
        }
        string filter = settings.EspFilterOnly ? settings.EspFilter : "";
        bool filtering = filter.Length > 0;
        Status = filtering ? "ESP включён • только: " + filter : "ESP включён";
        var markers = new List<Marker>();
        foreach (ShipInfo ship in snapshot.Ships.Where(s => s.HasTechnologies).OrderBy(s => s.DistanceMeters))
        {
            string label = (ship.IsStation ? "Станция: " : "Корабль: ") + ship.Name;
            if (label.Length > 42) label = label.Substring(0, 42);
            markers.Add(new Marker { Position = new Vector3D(ship.X, ship.Y, ship.Z),
                Text = label + " | " +
                    (ship.DistanceMeters / 1000).ToString("F2") + " км\nГруз*: " + ship.Inventory.Summary() + "\nБлоки: " + ship.Mounted.Summary() + "\nСтройзапас: " + ship.Stockpile.Summary() + "\n" +
                    (ship.Complete ? "Обход готов" : "Обход " + ship.BlocksRead + "/" + ship.BlocksTotal) + " | *данные клиента",
                Lines = 5, Ore = true });
        }
        var oreByAsteroid = snapshot.Ores.Where(o => OreRules.Matches(o, filter)).ToLookup(o => o.AsteroidId);
        foreach (AsteroidInfo field in snapshot.Asteroids.OrderBy(a => a.DistanceMeters))
        {
            OreInfo[] available = oreByAsteroid[field.Id].OrderBy(o => o.Ore).ToArray();
            // Under a filter, asteroids with no matching ore are hidden; otherwise they show
            // search or no-ore text.
            if (filtering && available.Length == 0) continue;
            // Shows the last six hex digits, zero-padded so 0xAB becomes "0000AB".
            string title = "Астероид " + field.Id.ToString("X").PadLeft(6, '0')[^6..];
            string ores = available.Length == 0 ? (field.Progress >= 100 ? "Руда не обнаружена" : "Поиск руды...") :
                string.Join("\n", available.Take(6).Select(o => OreRules.Name(o.Ore) + " " + (o.ScanLod > 0 ? "~" : "") + o.VolumeM3.ToString("N0") + " м3"));
            // Only six ore types are listed and the rest are counted.
            if (available.Length > 6) ores += "\nещё типов: " + (available.Length - 6);
            string progress = (field.Progress < 100 ? " | " + field.Progress.ToString("F0") + "%" : "") + (field.Progress >= 100 ? " | готово" : "");
            string lod = field.ScanLod > 0 ? "\nLOD" + field.ScanLod + ": примерный объём" : "";
            string body = title + " | " + (field.DistanceMeters / 1000).ToString("F2") + " км" + progress + lod + "\n" + ores;
            markers.Add(new Marker { Position = new Vector3D(field.X, field.Y, field.Z), Text = body,
                Lines = body.Count(c => c == '\n') + 1, Estimate = field.ScanLod > 0 });
        }
        if (settings.EspOreMarkers)
            foreach (OreInfo nearbyOre in snapshot.Ores.Where(o => OreRules.Matches(o, filter)).OrderBy(o => o.DistanceMeters).Take(32))
                markers.Add(new Marker { Position = new Vector3D(nearbyOre.X, nearbyOre.Y, nearbyOre.Z), Ore = true, Estimate = nearbyOre.ScanLod > 0, Lines = 1,
                    Text = "+ " + OreRules.Name(nearbyOre.Ore) + " ~" + nearbyOre.DistanceMeters.ToString("N0") + " м" });
        Volatile.Write(ref frame, new Frame { Utc = snapshot.Utc, Markers = markers.ToArray(), Resources = resources });
    }
    private void Draw()
    {
        Frame? current = Volatile.Read(ref frame);
        // A frame older than 5 s is ignored so markers vanish when snapshots stop; DrawResources
        // also needs the local character.
        if (failed || current == null || (DateTime.UtcNow - current.Utc).TotalSeconds > 5 || MySession.Static?.LocalCharacter == null) return;
        try
        {
            IMyCamera camera = MySector.MainCamera;
            if (camera == null) return;
            BlockHighlights.Draw(camera);
            TurretRefill.Draw(camera);
            DrawResources(current.Resources, camera);
            occupied.Clear();
            foreach (Marker marker in current.Markers)
            {
                if (!Projection.TryScreen(marker.Position, camera.ViewMatrix, camera.ProjectionMatrix, camera.ViewportOffset, camera.ViewportSize, out var p)) continue;
                // 17 px per line plus 5 px; 5 lines give 90 px.
                float height = marker.Lines * 17 + 5;
                float maximumWidth = camera.ViewportOffset.X + camera.ViewportSize.X - 310;
                float maximumHeight = camera.ViewportOffset.Y + camera.ViewportSize.Y - height;
                // Skips markers when the viewport cannot fit a 300 px box plus margin.
                if (maximumWidth < camera.ViewportOffset.X || maximumHeight < camera.ViewportOffset.Y) continue;
                p.X = Math.Clamp(p.X + 8, camera.ViewportOffset.X + 4, maximumWidth);
                p.Y = Math.Clamp(p.Y + 8, camera.ViewportOffset.Y + 4, maximumHeight);
                var rect = new ModRect(p.X, p.Y, 300, height);
                bool placed = false;
                // Tries up to five spots, each moved down by height + 6 px, and drops the marker
                // if none is free.
                for (int step = 0; step < 5; step++)
                {
                    // Rectangles that only touch at an edge do not count as overlapping.
                    if (!occupied.Any(r => r.X < rect.X + rect.Width && rect.X < r.X + r.Width && r.Y < rect.Y + rect.Height && rect.Y < r.Y + r.Height))
                    {
                        placed = true; break;
                    }
                    rect.Y += height + 6;
                    if (rect.Y > maximumHeight) break;
                }
                if (!placed) continue;
                occupied.Add(rect);
                var position = MyGuiManager.GetNormalizedCoordinateFromScreenCoordinate(new ModVec(rect.X, rect.Y));
                var shadow = MyGuiManager.GetNormalizedCoordinateFromScreenCoordinate(new ModVec(rect.X + 1, rect.Y + 1));
                var color = marker.Ore ? new ModColor(160, 210, 255) : marker.Estimate ? new ModColor(255, 213, 110) : new ModColor(93, 225, 190);
                MyGuiManager.DrawString("White", marker.Text, shadow, 0.58f, ModColor.Black);
                MyGuiManager.DrawString("White", marker.Text, position, 0.58f, color);
            }
        }
        catch (Exception exception)
        {
            // Any drawing error turns the overlay off for good and drops the current frame.
            failed = true;
            Clear();
            Status = "ESP остановлен: " + exception.Message;
        }
    }
    private static ModColor ResourceColor(string ore) => ore switch
    {
        "Iron" => new ModColor(230, 180, 130),
        "Nickel" => new ModColor(130, 240, 160),
        "Cobalt" => new ModColor(100, 160, 255),
        "Gold" => new ModColor(255, 220, 70),
        "Silver" => new ModColor(225, 235, 245),
        "Uranium" => new ModColor(130, 255, 90),
        "Platinum" => new ModColor(200, 170, 255),
        "Ice" => new ModColor(100, 235, 255),
        _ => new ModColor(255, 150, 220)
    };
    private static void DrawResources(ResourceMarkerInfo[] resources, IMyCamera camera)
    {
        if (resources.Length == 0) return;
        Vector3D player = MySession.Static.LocalCharacter.PositionComp.GetPosition();
        MatrixD inverse = MatrixD.Invert(camera.ViewMatrix);
        // Markers at the identical position share one ring; groups keep the nearest-first order,
        // and at most 64 rings are drawn.
        foreach (var nearby in resources.Select(r => (r, position: new Vector3D(r.X, r.Y, r.Z)))
            .Select(r => (r.r, r.position, distance: Vector3D.DistanceSquared(player, r.position)))
            .Where(r => ResourceRules.Visible(r.distance))
            .OrderBy(r => r.distance).GroupBy(r => r.position).Take(64))
        {
            var first = nearby.First();
            if (!Projection.TryScreen(first.position, camera.ViewMatrix, camera.ProjectionMatrix, camera.ViewportOffset, camera.ViewportSize, out var center)) continue;
            double distance = Math.Sqrt(first.distance);
            double radius = ResourceRules.RingRadius(distance);
            ModColor color = ResourceColor(first.r.Ore);
            // Right and Up of the inverse view matrix keep the 32-segment ring facing the camera.
            Vector3D previous = first.position + inverse.Right * radius;
            for (int step = 1; step <= 32; step++)
            {
                double angle = step * Math.PI * 2 / 32;
                Vector3D point = first.position + (inverse.Right * Math.Cos(angle) + inverse.Up * Math.Sin(angle)) * radius;
                // A segment is drawn only when both of its ends project onto the screen.
                if (Projection.TryScreen(previous, camera.ViewMatrix, camera.ProjectionMatrix, camera.ViewportOffset, camera.ViewportSize, out var a)
                    && Projection.TryScreen(point, camera.ViewMatrix, camera.ProjectionMatrix, camera.ViewportOffset, camera.ViewportSize, out var b))
                {
                    // A 4 px black line under the 2 px coloured one acts as an outline.
                    DrawResourceLine(a, b, ModColor.Black, 4);
                    DrawResourceLine(a, b, color, 2);
                }
                previous = point;
            }
            string ore = string.Join(", ", nearby.Select(r => OreRules.Name(r.Item1.Ore)).Distinct()) + " ~" + distance.ToString("N0") + " м";
            var pos = MyGuiManager.GetNormalizedCoordinateFromScreenCoordinate(new ModVec(center.X, center.Y - 14));
            var shadow = MyGuiManager.GetNormalizedCoordinateFromScreenCoordinate(new ModVec(center.X + 1, center.Y - 13));
            MyGuiManager.DrawString("White", ore, shadow, 0.50f, ModColor.Black, MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_BOTTOM);
            MyGuiManager.DrawString("White", ore, pos, 0.50f, color, MyGuiDrawAlignEnum.HORISONTAL_CENTER_AND_VERTICAL_BOTTOM);
        }
    }
    internal static void DrawResourceLine(ModVec from, ModVec to, ModColor color, float thickness)
    {
        ModVec delta = to - from; float length = delta.Length();
        // Skips NaN or near-zero segments, for which no angle can be taken.
        if (!float.IsFinite(length) || length < 0.01f) return;
        ModVec center = (from + to) * 0.5f;
        // The sprite is centred on the midpoint and rotated by atan2; the extra pixel closes gaps
        // between segments.
        var rect = new ModRect(center.X - length * 0.5f, center.Y - thickness * 0.5f, length + 1, thickness);
        MyRenderProxy.DrawSprite(@"Textures\GUI\Blank.dds", ref rect, null, color, (float)Math.Atan2(delta.Y, delta.X), false);
    }
    public void Clear()
    {
        Volatile.Write(ref frame, null);
    }
    public void Dispose()
    {
        Clear();
        active = null;
        // Removes only this owner's postfix and leaves other patches on the method in place.
        if (drawMethod != null && harmony != null) harmony.Unpatch(drawMethod, HarmonyPatchType.Postfix, Owner);
    }
}
