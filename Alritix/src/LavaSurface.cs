/*
 * Decides whether a point or an upright box lies under the lava surface. Each lava cell's surface
 * is modelled as two sloped triangles, and the height at each triangle corner comes from the four
 * cells that share that corner. ContainsPoint tests one cell, and TouchesBody tests every cell the
 * box overlaps. Both rely on HeightAt, which blends corner heights built by Corner.
 */
namespace Alritix;

public static class LavaSurface
{
    public static bool ContainsPoint(float x, float y, float z, Func<int, int, int, ushort> sample)
    {
        var x0 = (int)Math.Floor(x);
        var y0 = (int)Math.Floor(y);
        var z0 = (int)Math.Floor(z);
        if (FluidState.BlockOf(sample(x0, y0, z0)) is not BlockType.Lava) return false;
        // Compares heights in cell-local units. For example, y = 10.3 in cell 10 gives 0.3, which
        // must lie below the surface height found at the point's horizontal fraction.
        return y - y0 < HeightAt(x - x0, z - z0, x0, y0, z0, sample);
    }

    /// <summary>True when the upright body reaches below the surface of any lava block it overlaps.</summary>
    public static bool TouchesBody(float x, float y, float z, float halfWidth, float height, Func<int, int, int, ushort> sample)
    {
        var minX = x - halfWidth;
        var maxX = x + halfWidth;
        var minZ = z - halfWidth;
        var maxZ = z + halfWidth;
        for (var bz = (int)Math.Floor(minZ); bz < maxZ; bz++)
        for (var bx = (int)Math.Floor(minX); bx < maxX; bx++)
        for (var by = (int)Math.Floor(y); by < y + height; by++)
        {
            if (FluidState.BlockOf(sample(bx, by, bz)) is not BlockType.Lava) continue;
            float Surface(float fx, float fz) => HeightAt(fx, fz, bx, by, bz, sample);
            // The box's footprint is clamped to the cell's local 0..1 square, so only the
            // overlapped part is sampled.
            float lx0 = Math.Max(0, minX - bx), lx1 = Math.Min(1, maxX - bx);
            float lz0 = Math.Max(0, minZ - bz), lz1 = Math.Min(1, maxZ - bz);
            var fluidY = y - by;
            // The surface slopes over each of the two triangles of the cell.
            // Check the corners of the overlapped area, then the points where
            // it crosses the diagonal seam between the triangles.
            if (fluidY < Surface(lx0, lz0) || fluidY < Surface(lx0, lz1) ||
                fluidY < Surface(lx1, lz0) || fluidY < Surface(lx1, lz1)) return true;
            // The seam is fx + fz = 1. Its points inside the overlap have fx in [max(lx0, 1 -
            // lz1), min(lx1, 1 - lz0)]. Because each triangle is planar, the corners and these two
            // seam points are enough to find the highest surface over the area.
            var diagonalMin = Math.Max(lx0, 1 - lz1);
            var diagonalMax = Math.Min(lx1, 1 - lz0);
            if (diagonalMin > diagonalMax) continue;
            if (fluidY < Surface(diagonalMin, 1 - diagonalMin) ||
                fluidY < Surface(diagonalMax, 1 - diagonalMax)) return true;
        }
        return false;
    }

    private static float HeightAt(float fx, float fz, int bx, int by, int bz, Func<int, int, int, ushort> sample)
    {
        // Samples the 2x2 cells around grid corner (bx+dx, bz+dz) on this level, together with the
        // cell above each of them.
        float CornerAt(int dx, int dz)
        {
            var corner = new Corner();
            for (var cz = dz - 1; cz <= dz; cz++)
            for (var cx = dx - 1; cx <= dx; cx++)
            {
                var lava = sample(bx + cx, by, bz + cz);
                corner.Add(lava, sample(bx + cx, by + 1, bz + cz));
            }
            return corner.Height;
        }

        // The cell is split along the 1,0-0,1 diagonal.
        var c10 = CornerAt(1, 0);
        var c01 = CornerAt(0, 1);
        // These are barycentric weights that always sum to 1. On the upper triangle, fx = fz = 1
        // gives exactly CornerAt(1, 1), and fx = 1, fz = 0 gives exactly c10, so neighbouring
        // cells meet at shared corners.
        if (fx + fz > 1) return (1 - fz) * c10 + (1 - fx) * c01 + (fx + fz - 1) * CornerAt(1, 1);
        return fx * c10 + fz * c01 + (1 - fx - fz) * CornerAt(0, 0);
    }

    public struct Corner
    {
        float total;
        int count;
        int open;
        bool full;
        bool source;

        public void Add(ushort lava, ushort above)
        {
            var block = FluidState.BlockOf(lava);
            if (block is BlockType.Air) open++;
            if (block is not BlockType.Lava) return;
            var state = FluidState.StateOf(lava);
            // Lava that flows down, or lava with more lava above it, makes the whole corner full
            // at height 1.
            full |= state.Direction is FluidDirection.Down || FluidState.BlockOf(above) is BlockType.Lava;
            source |= state.IsSource;
            // Each fill fraction is capped at 0.94, so a corner below full never quite reaches the
            // top of the cell.
            total += Math.Min(state.FillFraction, 0.94f);
            count++;
        }

        /// <summary>
        /// Air cells pull the height down unless a source is present. For example, two non-source
        /// lava cells at 0.94 plus two air cells give 1.88 / (2 + 0.7) ≈ 0.70.
        /// </summary>
        public float Height => full ? 1 : count is 0 ? 0 : total / (count + (source ? 0 : open * 0.35f));
    }
}
