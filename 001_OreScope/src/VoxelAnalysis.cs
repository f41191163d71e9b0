/*
 * Walks voxel storage in 16-cell chunks and reduces one chunk's content and material data to a
 * nearest matching cell, a material presence test or per-material totals. Next and End step a
 * cursor through a box, and WorldPoint places a chunk in world space.
 */
using System;
using VRage.Voxels;
using VRageMath;

namespace LorriTor;

/// <summary>Constant-memory exact voxel selection and completion-safe iteration helpers.</summary>
internal static class VoxelAnalysis
{
  public const int Chunk = 16;

  /// <summary>
  /// units, best and target are carried by ref, so successive chunks share one running nearest
  /// cell. Strict less-than keeps the earlier cell on ties, and the return value tells whether this
  /// chunk improved it.
  /// </summary>
  public static bool SelectMiningTarget(MyStorageData data, Vector3I size, Vector3I offset,
    Vector3D origin, bool whole, bool[] materials, ref long units, ref double best, ref Vector3I target)
  {
    var changed = false;
    // The linear index has x varying fastest; for example, in a 16-cube, cell (1,2,3) is
    // (3*16+2)*16+1 = 801.
    for (var z = 0; z < size.Z; z++) for (var y = 0; y < size.Y; y++) for (var x = 0; x < size.X; x++)
    {
      var linear = (z * size.Y + y) * size.X + x;
      var content = data.Content(linear);
      if (content == 0 || !(whole || materials[data.Material(linear)])) continue;
      units += content;
      var cell = offset + new Vector3I(x, y, z);
      var distance = Vector3D.DistanceSquared((Vector3D)cell + Vector3D.One * 0.5, origin);
      if (distance < best) { changed = true; best = distance; target = cell; }
    }
    return changed;
  }

  public static bool HasInterestingMaterial(MyStorageData data, bool[] include)
  {
    // Checks the material of every voxel, empty ones included.
    for (var i = 0; i < data.SizeLinear; i++) if (include[data.Material(i)]) return true;
    return false;
  }

  public static void SumMaterials(MyStorageData data, double[] amounts, bool[] include = null, int lod = 0, int[] units = null)
  {
    // units and amounts are cleared first, so buffers can be reused; both need 256 entries.
    units ??= new int[256]; Array.Clear(units); Array.Clear(amounts);
    for (var i = 0; i < data.SizeLinear; i++)
    {
      var content = data.Content(i); if (content == 0) continue;
      var material = data.Material(i);
      if (include is null || include[material]) units[material] += content;
    }
    // Content 255 is one full voxel, and each LOD level covers 8 times the cells, so 255 at lod 1
    // counts as 8.
    var scale = (1 << 3 * lod) / 255.0;
    for (var i = 0; i < 256; i++) amounts[i] = units[i] * scale;
  }

  /// <summary>
  /// Inclusive end of the chunk, clamped to max; with max.X 20, cursor 0 gives 15 and cursor 16
  /// gives 20.
  /// </summary>
  public static Vector3I End(Vector3I cursor, Vector3I max) => Vector3I.Min(cursor + new Vector3I(Chunk - 1), max);

  /// <summary>
  /// Steps in row order, with X fastest; Z is never wrapped, so after the last chunk Z passes
  /// max.Z.
  /// </summary>
  public static Vector3I Next(Vector3I cursor, Vector3I min, Vector3I max)
  {
    cursor.X += Chunk;
    if (cursor.X > max.X) { cursor.X = min.X; cursor.Y += Chunk; }
    if (cursor.Y > max.Y) { cursor.Y = min.Y; cursor.Z += Chunk; }
    return cursor;
  }

  /// <summary>
  /// Cursor plus end plus one, halved, is the centre of the inclusive range, scaled by 2^lod into
  /// LOD 0 units; cursor 0 and end 15 give 8.
  /// </summary>
  public static Vector3D WorldPoint(Vector3I cursor, Vector3I end, Vector3I storageMin, Vector3 halfSize, MatrixD matrix, int lod = 0)
    => Vector3D.Transform(((Vector3D)cursor + end + Vector3D.One) * (0.5 * (1 << lod)) - storageMin - halfSize, matrix);
}
