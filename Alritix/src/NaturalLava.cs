/*
 * Generates natural surface lava column by column from a per-region hash. Each 256-block region
 * has at most one vent. SurfaceAt finds the vent for the column's region, rejects columns outside
 * its reach, and reads terrain height at the vent centre through the caller's heightAt callback.
 * It then builds either a basalt volcanic cone or a stone-lined pool. The result is a Column whose
 * TryBlock answers one altitude at a time, so a caller can ask it for every altitude in the
 * column. Cave springs and the falling lava state come from the same hash.
 */
using System;

namespace Alritix;

/// <summary>
/// Deterministic exposed surface lava: one candidate vent per region, forming
/// either a sparse lava pool with a stone lining or, rarely, a volcanic cone
/// of basalt with a lava crater and a flowing channel down one flank.
/// </summary>
public static class NaturalLava {
    /// <summary>Maximum rise of a newly generated volcanic cone.</summary>
    public const int VolcanoRelief = 24;
    /// <summary>
    /// Shifting right by 8 turns a world coordinate into its region index, which matches the
    /// 256-column Spacing. The arithmetic shift floors, so x = -1 falls in region -1, not region 0.
    /// </summary>
    private const int RegionShift = 8;
    private const int Spacing = 256;

    /// <summary>One deterministic vertical extent inside a single column.</summary>
    public readonly struct Column {
        public readonly int Bottom;
        public readonly int Top;
        /// <summary>
        /// ground is the highest lining altitude. When lava is set, lava sits at ground + 1, and
        /// channel makes that lava a packed flowing state rather than a plain block.
        /// </summary>
        private readonly int ground;
        private readonly bool lava;
        private readonly bool channel;
        private readonly BlockType lining;

        public Column(int bottom, int top, int ground, bool lava, bool channel,
                      BlockType lining) {
            Bottom = bottom;
            Top = top;
            this.ground = ground;
            this.lava = lava;
            this.channel = channel;
            this.lining = lining;
        }

        /// <summary>Adds any lava/lining block at one altitude.</summary>
        public readonly bool TryBlock(int y, out ushort block) {
            block = 0;
            // A default Column has Top 0 and yields nothing. Inside the extent, altitudes up to
            // ground get the lining and ground + 1 may get lava. Every other altitude still
            // returns true, with block 0.
            if (Top == 0 || y < Bottom || y > Top) return false;
            if (y <= ground) block = (ushort)lining;
            else if (lava && y == ground + 1)
                block = channel
                    ? FluidState.Pack(BlockType.Lava,
                        new FluidState(0, FluidDirection.PositiveX))
                    : (ushort)BlockType.Lava;
            return true;
        }
    }

    /// <summary>
    /// The generated lava column at world column (x, z), or an empty column
    /// where no vent reaches. The vent's height is read at its centre through
    /// <paramref name="heightAt"/>.
    /// </summary>
    public static Column SurfaceAt(int x, int z, int surface, int waterLevel,
        Func<int, int, int> heightAt) {
        int rx = x >> RegionShift, rz = z >> RegionShift;
        int hash = TerrainProfile.OreHash(rx, 0, rz, 4101);
        // For a non-negative hash the centre lies 32 to 223 blocks into its region. The widest
        // reach is 20, so a vent's footprint stays inside the region whose hash placed it.
        int centerX = rx * Spacing + 32 + hash % (Spacing - 64);
        int centerZ = rz * Spacing + 32 + (hash >> 8) % (Spacing - 64);
        int dx = x - centerX, dz = z - centerZ;
        // A vent becomes a volcano when the hash is a multiple of 23. The reach limit is then 20
        // instead of 11.
        bool volcano = hash % 23 == 0;
        int limit = volcano ? 20 : 11;
        // This cheap square test runs before heightAt, so the callback is only called for columns
        // near a vent.
        if (Math.Abs(dx) > limit || Math.Abs(dz) > limit) return default;
        int h = heightAt(centerX, centerZ);
        // Volcanoes need their centre at least 2 blocks above water and pools at least 4. Either
        // kind is dropped above 295.
        if (h < waterLevel + (volcano ? 2 : 4) || h > 295) return default;
        if (volcano) {
            double r = Math.Sqrt(dx * dx + dz * dz);
            // The sine term wobbles the cone's edge by up to 0.8 blocks, so its outline is not a
            // perfect circle.
            double radius = limit + Math.Sin(dx * 1.15 + dz * 0.62) * 0.8;
            if (r >= radius) return default;
            // The crest falls linearly from h + 24 at the centre to h at the edge. For example, r
            // = 10 with radius 20 gives h + 12.
            int crest = h + (int)(VolcanoRelief * (1 - r / radius));
            bool crater = r < 4;
            // The channel is a three-wide strip on the dx >= 0 flank that wanders with a sine of
            // dx. It is cut 2 blocks below the crest, while the crater floor is fixed at h + 18.
            bool drift = dx >= 0 && Math.Abs(dz - (int)(2 * Math.Sin(dx * 0.31))) <= 1;
            int top = crater ? h + VolcanoRelief - 6 : crest - (drift ? 2 : 0);
            if (top <= waterLevel) return default;
            // A plain cone column that does not rise above the existing surface adds nothing, so
            // it is dropped. Lava columns are kept even when they are lower.
            if (!crater && !drift && top <= surface) return default;
            // The extent spans from just below the lower of surface and top up to above the higher
            // one. Basalt fills up to top, and lava goes at top + 1 for crater or channel cells.
            return new Column(Math.Min(surface, top) - 1, Math.Max(surface, top + 1),
                top, crater || drift, drift && !crater, BlockType.Basalt);
        }
        // The low 8 bits set the lobe phase. Bit 8, tested with Spacing as the mask, picks which
        // axis the pool is wider along.
        double phase = (hash & 255) * (2 * Math.PI / 256);
        bool wideX = (hash & Spacing) == 0;
        bool exact = InsidePool(dx, dz, phase, wideX);
        // A column outside the outline but next to it on one of the four sides becomes the dry
        // stone rim ring.
        if (!exact && !InsidePool(dx - 1, dz, phase, wideX) &&
            !InsidePool(dx + 1, dz, phase, wideX) && !InsidePool(dx, dz - 1, phase, wideX) &&
            !InsidePool(dx, dz + 1, phase, wideX)) return default;
        // Four cross-shaped neighbours keep pools off steep slopes.
        if (!SuitablePoolSlope(heightAt(centerX - 7, centerZ), h) ||
            !SuitablePoolSlope(heightAt(centerX + 7, centerZ), h) ||
            !SuitablePoolSlope(heightAt(centerX, centerZ - 7), h) ||
            !SuitablePoolSlope(heightAt(centerX, centerZ + 7), h)) return default;
        // With h = 70, an inner column gets stone up to 68 and lava at 69. A rim column gets stone
        // up to the surface, clamped to 69 or 70.
        int pool = h - 1;
        int dry = Math.Clamp(surface, pool, pool + 1);
        int rim = exact ? pool - 1 : dry;
        return new Column(Math.Min(surface, pool - 1), Math.Max(surface, exact ? pool : dry),
            rim, exact, false, BlockType.Stone);
    }

    private static bool SuitablePoolSlope(int height, int center) =>
        Math.Abs(height - center) <= 3;

    /// <summary>Whether an offset from the vent centre lies inside the lobed pool outline.</summary>
    private static bool InsidePool(int dx, int dz, double phase, bool wideX) {
        // The offset is scaled onto an ellipse with half-axes 8.5 and 6, swapped by wideX. The
        // boundary is a unit circle bent by a three-lobe and a five-lobe term, so it varies
        // between 0.8 and 1.2.
        double a = dx / (wideX ? 8.5 : 6), z = dz / (wideX ? 6 : 8.5);
        double angle = Math.Atan2(z, a);
        double boundary = 1 + 0.12 * Math.Sin(3 * angle + phase) +
            0.08 * Math.Cos(5 * angle - phase);
        return a * a + z * z < boundary * boundary;
    }

    /// <summary>Whether world column (x, z) holds a cave spring.</summary>
    public static bool IsCaveSpring(int x, int z) =>
        TerrainProfile.OreHash(x, 0, z, 4217) % 2017 == 0;

    /// <summary>A freshly poured flowing lava column.</summary>
    public static FluidState Falling => new(1, FluidDirection.Down);
}
