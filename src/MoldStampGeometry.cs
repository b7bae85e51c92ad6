/*
 * Converts a mold model into a 32-cell-per-side sand volume with an air cavity, and back into
 * model elements. FlattenShape walks the element tree, composing each parent's matrix with the
 * child's pose, and yields world-space boxes. TryBuildStamp rasterizes them on a half-unit grid
 * and flood-fills the empty cells. It keeps as cavity only the regions that reach the top while
 * touching neither the side walls nor the floor of that grid, places them in the volume and may
 * carve a slot. GreedyMesh then merges the remaining sand into boxes, and ToShapeElements turns
 * those into elements in model units. StampResult.Sand is the array GreedyMesh takes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Vintagestory.API.Common;

namespace IndustrialStory;

/// <summary>
/// Turns the mold model into blocky voxel data. Three stages:
///
/// 1. Pose-flatten the model's own cuboids to world boxes (origin translate,
///    rotations X,Y,Z in degrees, scale, minus origin).
/// 2. Voxelize on a shared half-voxel grid; the enclosed open-top cavity is
///    found by flood filling the unsolid cells.
/// 3. Center that cavity in the 32^3 sand volume, flush with its top, and
///    carve the pour slot in from the outer wall when the shape is connected.
/// </summary>
public static class MoldStampGeometry
{
    /// <summary>
    /// Each cell is half a model unit, so 32 cells span 16 units, matching the 16 - coordinate UVs
    /// in ToShapeElements.
    /// </summary>
    public const int R = 32;

    // Pour slot: x range and top y range, carved along z from the outer wall.
    private const int SlotX1 = 12, SlotX2 = 20, SlotY1 = 30, SlotY2 = R;

    /// <summary>Result of converting shape boxes to voxels.</summary>
    public sealed class StampResult
    {
        /// <summary>32^3, true = sand. Cavity cells are false.</summary>
        public bool[] Sand;

        /// <summary>Lowest cell layer (cy) that holds a cavity cell.</summary>
        public int CavityFloorCell;
        public int CavityDepthCells;   // R - CavityFloorCell
        /// <summary>
        /// These bounds are computed before the pour slot is carved, so they describe only the
        /// cavity and never include slot cells.
        /// </summary>
        public int[][] CavityLayerBounds; // per layer offset (cy - floor): {x0,z0,x1,z1} exclusive, {0,0,0,0} = empty
    }

    /// <summary>
    /// Layout is x-major, then y, then z, so z neighbours are adjacent in memory; for example
    /// Idx(1,0,0) is 1024.
    /// </summary>
    private static int Idx(int x, int y, int z) => (x * R + y) * R + z;

    // ------------------------------------------------------------------
    // 1. Shape element flattening (pose only, nothing snapped in between)
    // ------------------------------------------------------------------

    private static double[] MatIdentity()
        => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

    /// <summary>
    /// Row-major 4x4 product a·b. Points are transformed as m·p, so in a chain of products the
    /// rightmost factor acts on the point first.
    /// </summary>
    private static double[] MatMul(double[] a, double[] b)
    {
        var c = new double[16];
        for (int r = 0; r < 4; r++)
        for (int cc = 0; cc < 4; cc++)
            c[r * 4 + cc] =
                a[r * 4 + 0] * b[cc] + a[r * 4 + 1] * b[4 + cc] + a[r * 4 + 2] * b[8 + cc] + a[r * 4 + 3] * b[12 + cc];
        return c;
    }

    private static double[] MatTranslate(double x, double y, double z)
        => new double[] { 1, 0, 0, x, 0, 1, 0, y, 0, 0, 1, z, 0, 0, 0, 1 };

    private static double[] MatScale(double x, double y, double z)
        => new double[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 };

    /// <summary>
    /// Angle is in degrees; axis 0 is X, 1 is Y and any other value is Z.
    /// </summary>
    private static double[] MatRotate(double deg, int axis)
    {
        double a = deg * Math.PI / 180.0;
        double c = Math.Cos(a), s = Math.Sin(a);
        return axis switch {
            0 => new double[] { 1, 0, 0, 0, 0, c, -s, 0, 0, s, c, 0, 0, 0, 0, 1 },
            1 => new double[] { c, 0, s, 0, 0, 1, 0, 0, -s, 0, c, 0, 0, 0, 0, 1 },
            _ => new double[] { c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 },
        };
    }

    /// <summary>
    /// Only the top three rows are used, so m is treated as affine with w = 1.
    /// </summary>
    private static void Apply(double[] m, double x, double y, double z, out double ox, out double oy, out double oz)
    {
        ox = m[0] * x + m[1] * y + m[2] * z + m[3];
        oy = m[4] * x + m[5] * y + m[6] * z + m[7];
        oz = m[8] * x + m[9] * y + m[10] * z + m[11];
    }

    /// <summary>
    /// Flattens a shape's element tree into world-space AABBs {minX,minY,minZ,maxX,maxY,maxZ}.
    /// </summary>
    public static List<double[]> FlattenShape(Shape shape)
    {
        var boxes = new List<double[]>();
        // A null shape or null element list yields an empty list, which TryBuildStamp then
        // rejects.
        if (shape?.Elements != null) FlattenElements(shape.Elements, MatIdentity(), boxes);
        return boxes;
    }

    private static void FlattenElements(ShapeElement[] elems, double[] m, List<double[]> boxes)
    {
        foreach (var el in elems)
        {
            // Starting from the parent matrix, a local point is moved by From minus origin, then
            // scaled, then rotated about Z, then Y, then X, then shifted back by the origin,
            // because the rightmost factor applies first.
            double[] me = m;
            double ox = el.RotationOrigin?[0] ?? 0, oy = el.RotationOrigin?[1] ?? 0, oz = el.RotationOrigin?[2] ?? 0;
            me = MatMul(me, MatTranslate(ox, oy, oz));
            if (el.RotationX != 0) me = MatMul(me, MatRotate(el.RotationX, 0));
            if (el.RotationY != 0) me = MatMul(me, MatRotate(el.RotationY, 1));
            if (el.RotationZ != 0) me = MatMul(me, MatRotate(el.RotationZ, 2));
            if (el.ScaleX != 1 || el.ScaleY != 1 || el.ScaleZ != 1) me = MatMul(me, MatScale(el.ScaleX, el.ScaleY, el.ScaleZ));
            me = MatMul(me, MatTranslate(el.From[0] - ox, el.From[1] - oy, el.From[2] - oz));

            double sx = el.To[0] - el.From[0], sy = el.To[1] - el.From[1], sz = el.To[2] - el.From[2];
            // Only boxes with no positive extent at all are skipped; a flat box with one zero
            // extent is still kept. Children of a skipped box are still visited.
            if (sx > 0 || sy > 0 || sz > 0)
            {
                double minx = double.MaxValue,  miny = double.MaxValue, minz = double.MaxValue;
                double maxx = double.MinValue,  maxy = double.MinValue,  maxz = double.MinValue;
                // The three low bits of i choose min or size on each axis, giving all eight
                // corners. Their AABB encloses the rotated box, so a rotated element becomes a
                // larger axis-aligned box.
                for (int i = 0; i < 8; i++)
                {
                    Apply(me, (i & 1) != 0 ? sx : 0, (i & 2) != 0 ? sy : 0, (i & 4) != 0 ? sz : 0,
                        out double px, out double py, out double pz);
                    minx = Math.Min(minx, px); maxx = Math.Max(maxx, px);
                    miny = Math.Min(miny, py); maxy = Math.Max(maxy, py);
                    minz = Math.Min(minz, pz); maxz = Math.Max(maxz, pz);
                }
                boxes.Add(new[] { minx, miny, minz, maxx, maxy, maxz });
            }

            // Children receive me, including this element's From translation, so their coordinates
            // are relative to the parent's From corner.
            if (el.Children != null) FlattenElements(el.Children, me, boxes);
        }
    }

    // ------------------------------------------------------------------
    // 2+3. Voxelize, center in the sand volume, open the pour slot
    // ------------------------------------------------------------------

    /// <summary>
    /// Converts world AABBs to the final stamp. Returns false and writes
    /// a diagnostic into <paramref name="error"/> if the geometry can't be
    /// represented (no elements, too large, no top-open cavity).
    /// </summary>
    public static bool TryBuildStamp(List<double[]> boxes, bool connected, out StampResult result, out string error)
    {
        result = null;
        if (boxes == null || boxes.Count == 0) { error = "shape has no elements"; return false; }

        // --- shared half-voxel grid over the shape's own bounds ---
        var glo = new int[3];
        var ghi = new int[3];
        for (int a = 0; a < 3; a++)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (var b in boxes) { lo = Math.Min(lo, b[a]); hi = Math.Max(hi, b[a + 3]); }
            // Bounds are doubled into half units, with the low end floored and the high end ceiled
            // so every box fits. For example, lo 3.25 gives 6 and hi 12.75 gives 26, so the grid
            // is 20 cells wide.
            glo[a] = (int)Math.Floor(lo * 2);
            ghi[a] = (int)Math.Ceiling(hi * 2);
        }
        int gX = ghi[0] - glo[0], gY = ghi[1] - glo[1], gZ = ghi[2] - glo[2];
        // More than R cells means the model is wider than 16 units on that axis.
        if (gX > R || gY > R || gZ > R) { error = $"mold exceeds one block ({gX / 2.0}x{gY / 2.0}x{gZ / 2.0} voxels)"; return false; }

        // Same layout as Idx, but sized to the shape's own grid.
        int MIdx(int x, int y, int z) => (x * gY + y) * gZ + z;

        var solid = new bool[gX * gY * gZ];
        foreach (var b in boxes)
        {
            // Box faces are rounded to the nearest half unit and then clamped to the grid. A box
            // thinner than about a quarter unit can round to zero width and mark no cells.
            int x0 = Math.Max(0, (int)Math.Round(b[0] * 2) - glo[0]), x1 = Math.Min(gX, (int)Math.Round(b[3] * 2) - glo[0]);
            int y0 = Math.Max(0, (int)Math.Round(b[1] * 2) - glo[1]), y1 = Math.Min(gY, (int)Math.Round(b[4] * 2) - glo[1]);
            int z0 = Math.Max(0, (int)Math.Round(b[2] * 2) - glo[2]), z1 = Math.Min(gZ, (int)Math.Round(b[5] * 2) - glo[2]);
            for (int x = x0; x < x1; x++)
            for (int y = y0; y < y1; y++)
            for (int z = z0; z < z1; z++) solid[MIdx(x, y, z)] = true;
        }

        // --- unsolid components; top-open ones touching neither walls nor floor form the cavity ---
        var comp = new int[gX * gY * gZ];
        // Indexed by component id. Entry 0 is a placeholder because comp 0 means solid or not yet
        // visited.
        var isCavity = new List<bool> { false };
        var q = new Queue<int>();
        int compCount = 0;
        // Each empty cell not yet labelled seeds a breadth-first fill with six-neighbour
        // connectivity, which assigns the next component id.
        for (int k = 0; k < solid.Length; k++)
        {
            if (solid[k] || comp[k] != 0) continue;
            compCount++;
            bool openTop = false, touchesFloor = false, touchesWall = false;
            comp[k] = compCount; q.Enqueue(k);
            while (q.Count > 0)
            {
                int n = q.Dequeue();
                // Inverse of MIdx.
                int nx = n / (gY * gZ), ny = n / gZ % gY, nz = n % gZ;
                // For a cup shape, the air around it touches the grid's side walls and is dropped,
                // while the air inside reaches only the top row and is kept.
                if (ny == gY - 1) openTop = true;
                if (ny == 0) touchesFloor = true;
                if (nx == 0 || nx == gX - 1 || nz == 0 || nz == gZ - 1) touchesWall = true;
                for (int d = 0; d < 6; d++)
                {
                    int mx = nx + (d == 0 ? 1 : d == 1 ? -1 : 0);
                    int my = ny + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    int mz = nz + (d == 4 ? 1 : d == 5 ? -1 : 0);
                    if (mx < 0 || mx >= gX || my < 0 || my >= gY || mz < 0 || mz >= gZ) continue;
                    int m = MIdx(mx, my, mz);
                    if (solid[m] || comp[m] != 0) continue;
                    comp[m] = compCount; q.Enqueue(m);
                }
            }
            isCavity.Add(openTop && !touchesWall && !touchesFloor);
        }

        // --- centered cavity: every cavity cell becomes air, the rest stays sand ---
        var sand = new bool[R * R * R];
        for (int i = 0; i < sand.Length; i++) sand[i] = true;

        // The cavity is centred in x and z by integer division and raised so the grid's top row
        // lands at cy 31. For example, gX 20 gives offsetX 6, so cells 6 to 25 are used.
        int offsetX = (R - gX) / 2, offsetZ = (R - gZ) / 2, offsetY = R - gY;
        // R is a sentinel; it survives only when no cavity cell exists, which is rejected just
        // below.
        int cavityFloorCell = R;  // lowest layer containing a cavity voxel
        int cavityCellCount = 0;
        for (int y = 0; y < gY; y++)
        for (int x = 0; x < gX; x++)
        for (int z = 0; z < gZ; z++)
        {
            if (!isCavity[comp[MIdx(x, y, z)]]) continue;
            int cy = y + offsetY;
            sand[Idx(x + offsetX, cy, z + offsetZ)] = false;
            cavityCellCount++;
            if (cy < cavityFloorCell) cavityFloorCell = cy;
        }
        if (cavityCellCount == 0) { error = "shape has no top-open cavity"; return false; }

        // --- per-layer cavity bounds ---
        int cavityDepth = R - cavityFloorCell;
        var layerBounds = new int[cavityDepth][];
        // Before the slot is carved, the only air in the volume is cavity cells, so scanning the
        // whole layer finds exactly the cavity's extent. Max values are exclusive, hence the +1.
        for (int cy = cavityFloorCell; cy < R; cy++)
        {
            int minX = R, minZ = R, maxX = -1, maxZ = -1;
            for (int x = 0; x < R; x++)
            for (int z = 0; z < R; z++)
                if (!sand[Idx(x, cy, z)]) { minX = Math.Min(minX, x); maxX = Math.Max(maxX, x + 1); minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z + 1); }
            layerBounds[cy - cavityFloorCell] = maxX < 0 ? new[] { 0, 0, 0, 0 } : new[] { minX, minZ, maxX, maxZ };
        }

        // --- open the pour slot from the outer wall up to the cavity when connected ---
        if (connected)
        {
            // Starting at the z = 0 wall, each slice of the slot cross-section (x 12 to 19, top
            // two rows) is cleared until a slice already contains air. If the cavity never meets
            // that cross-section, the slot runs through all 32 slices.
            for (int z = 0; z < R; z++)
            {
                bool reachesCavity = false;
                for (int x = SlotX1; x < SlotX2 && !reachesCavity; x++)
                for (int y = SlotY1; y < SlotY2 && !reachesCavity; y++) reachesCavity = !sand[Idx(x, y, z)];
                if (reachesCavity) break;
                for (int x = SlotX1; x < SlotX2; x++)
                for (int y = SlotY1; y < SlotY2; y++) sand[Idx(x, y, z)] = false;
            }
        }

        result = new StampResult {
            Sand = sand,
            CavityFloorCell = cavityFloorCell,
            CavityDepthCells = cavityDepth,
            CavityLayerBounds = layerBounds,
        };
        error = null;
        return true;
    }

    // ------------------------------------------------------------------
    // 32^3 bool[] -> greedy-meshed ShapeElements (sand-texture faces)
    // ------------------------------------------------------------------

    public static List<int[]> GreedyMesh(bool[] sand)
    {
        // Works on a copy so the caller's array is untouched; cells are cleared here as they are
        // claimed.
        var solid = (bool[])sand.Clone();
        var boxes = new List<int[]>();

        // Cells are visited in x, y, z order, so the first unclaimed solid cell found is the min
        // corner of the next box.
        for (int sx = 0; sx < R; sx++)
        for (int sy = 0; sy < R; sy++)
        for (int sz = 0; sz < R; sz++)
        {
            if (!solid[Idx(sx, sy, sz)]) continue;

            // The box grows along x first, then along z for the whole x run, then along y for the
            // whole x-z rectangle. Each far bound is exclusive.
            int dx = sx + 1;
            while (dx < R && solid[Idx(dx, sy, sz)]) dx++;

            int dz = sz + 1;
            for (bool ok = true; dz < R && ok;)
            {
                for (int x = sx; x < dx; x++) if (!solid[Idx(x, sy, dz)]) { ok = false; break; }
                if (ok) dz++;
            }

            int dy = sy + 1;
            for (bool ok = true; dy < R && ok;)
            {
                for (int x = sx; x < dx && ok; x++)
                for (int z = sz; z < dz; z++) if (!solid[Idx(x, dy, z)]) { ok = false; break; }
                if (ok) dy++;
            }

            // Claimed cells are cleared so later seeds skip them; the boxes therefore never
            // overlap, and together they cover every sand cell.
            for (int x = sx; x < dx; x++)
            for (int y = sy; y < dy; y++)
            for (int z = sz; z < dz; z++) solid[Idx(x, y, z)] = false;

            // Box format is {x0, y0, z0, x1, y1, z1} in cells, with exclusive upper bounds.
            boxes.Add(new[] { sx, sy, sz, dx, dy, dz });
        }
        return boxes;
    }

    public static ShapeElement[] ToShapeElements(List<int[]> cellBoxes)
    {
        var els = new ShapeElement[cellBoxes.Count];
        for (int i = 0; i < cellBoxes.Count; i++)
        {
            var b = cellBoxes[i];
            // Halving converts cells to model units, the inverse of the doubling in TryBuildStamp.
            float x0 = b[0] / 2f, y0 = b[1] / 2f, z0 = b[2] / 2f;
            float x1 = b[3] / 2f, y1 = b[4] / 2f, z1 = b[5] / 2f;
            els[i] = new ShapeElement {
                Name = "sand" + i,
                From = new[] { (double)x0, y0, z0 },
                To = new[] { (double)x1, y1, z1 },
                FacesResolved = new[] {
                    Face(16 - x1, 16 - y1, 16 - x0, 16 - y0),
                    Face(16 - z1, 16 - y1, 16 - z0, 16 - y0),
                    Face(x0, 16 - y1, x1, 16 - y0),
                    Face(z0, 16 - y1, z1, 16 - y0),
                    Face(x0, z0, x1, z1),
                    Face(x0, z0, x1, z1),
                },
            };
        }
        return els;
    }

    /// <summary>
    /// Every face uses the texture code "sand", which the model has to define.
    /// </summary>
    private static ShapeElementFace Face(float u1, float v1, float u2, float v2)
        => new ShapeElementFace { Texture = "sand", Uv = new[] { u1, v1, u2, v2 } };
}
