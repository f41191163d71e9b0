using System;
using System.Linq;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Cube;
using VRageMath;

namespace LorriTor;

/// <summary>
/// Compares the P3D projection with the hull printed on the tug, 512 rows per Step. Rows are the
/// projection's blocks by layer: layer 0 lies nearest the projector, each further 2.5 m slice
/// ahead of it is the next layer. A finished pass sets States, one char per row: '1' built and
/// fully welded, '2' built but not fully welded, '0' not built.
/// </summary>
internal sealed class PrinterInspection
{
    public readonly record struct Row(int Layer, string Type, Vector3I Cell);
    /// <summary>
    /// Shared by every inspection; P3DInspector drops them with the world or their projector.
    /// </summary>
    public static Row[] Rows { get; private set; } = [];
    internal static MyProjectorBase Source { get; private set; }
    MyProjectorBase projector;
    char[] scan = [];
    int cursor;
    public string States { get; private set; } = "";
    public bool Ready { get; private set; }
    public string Error { get; private set; } = "";

    internal static void Forget() { Rows = []; Source = null; }

    public void Bind(MyProjectorBase value) { projector = value; scan = []; cursor = 0; States = Error = ""; Ready = false; }

    public void Step()
    {
        if (projector == null || projector.Closed || projector.ProjectedGrid == null)
        { Ready = false; Error = "Проектор не показывает проекцию P3D"; return; }
        if (!ReferenceEquals(Source, projector) || scan.Length != Rows.Length) { Read(projector); scan = new char[Rows.Length]; cursor = 0; }
        var grid = projector.CubeGrid;
        for (int end = Math.Min(Rows.Length, cursor + 512); cursor < end; cursor++)
        {
            var planned = projector.ProjectedGrid.GetCubeBlock(Rows[cursor].Cell);
            var built = planned == null ? null : grid.GetCubeBlock(grid.WorldToGridInteger(planned.WorldPosition));
            scan[cursor] = built == null || built.BlockDefinition.Id != planned.BlockDefinition.Id ? '0' : built.IsFullIntegrity ? '1' : '2';
        }
        if (cursor < Rows.Length) return;
        States = new string(scan); Ready = true; Error = ""; cursor = 0;
    }

    /// <summary>
    /// Any printed block, even a bare frame, holds the hull on the tug; a hologram does not.
    /// </summary>
    public bool HasAttachment() => States.Any(s => s != '0');
    public bool Empty() => !HasAttachment();

    /// <summary>
    /// The projector's cell in the projection's own grid: a projection offset moves it, and the
    /// tug's start point with it.
    /// </summary>
    public static Vector3I Anchor(MyProjectorBase projector) =>
        projector.ProjectedGrid?.WorldToGridInteger(projector.PositionComp.GetPosition()) ?? throw new Exception("Проектор не показывает проекцию P3D");

    static void Read(MyProjectorBase projector)
    {
        var plan = projector.ProjectedGrid; var forward = projector.WorldMatrix.Forward; var origin = projector.PositionComp.GetPosition();
        var depth = plan.GetBlocks().ToDictionary(b => b, b => Vector3D.Dot(b.WorldPosition - origin, forward));
        double nearest = depth.Count == 0 ? 0 : depth.Values.Min();
        Rows = depth.Select(p => new Row((int)Math.Round((p.Value - nearest) / plan.GridSize), p.Key.BlockDefinition.DisplayNameText ?? p.Key.BlockDefinition.Id.SubtypeName, p.Key.Position))
            .OrderBy(r => r.Layer).ThenBy(r => r.Cell.X).ThenBy(r => r.Cell.Y).ThenBy(r => r.Cell.Z).ToArray();
        Source = projector;
    }
}

/// <summary>
/// Keeps the shared plan rows of PrinterInspection to one world and one live projector.
/// </summary>
internal sealed class P3DInspector
{
    public void Clear() => PrinterInspection.Forget();
    public void Update() { if (PrinterInspection.Source?.Closed == true) PrinterInspection.Forget(); }
}
