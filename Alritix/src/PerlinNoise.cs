/*
 * Builds a seeded 2D gradient noise from a shuffled permutation table and sums octaves of it into
 * fractal noise. The same seed always gives the same table through System.Random, so the same
 * coordinates give the same values.
 */
using System;

namespace Alritix;

/// <summary>Procedural world noise: gradient noise plus fractal summation.</summary>
public class PerlinNoise {
    /// <summary>
    /// The 256-entry permutation is stored twice, so nested lookups such as p[p[X] + Y + 1] reach
    /// index 511 without wrapping.
    /// </summary>
    private readonly int[] p = new int[512];

    public PerlinNoise(int seed) {
        var perm = new int[256];
        for (int i = 0; i < 256; i++) perm[i] = i;
        var rng = new Random(seed);
        // Fisher-Yates shuffle
        for (int i = 255; i > 0; i--) {
            int j = rng.Next(i + 1);
            (perm[i], perm[j]) = (perm[j], perm[i]);
        }
        for (int i = 0; i < 512; i++) p[i] = perm[i & 255];
    }

    /// <summary>
    /// This is 6t^5 - 15t^4 + 10t^3, which is 0 at t = 0 and 1 at t = 1 with zero slope at both
    /// ends, so cells join smoothly.
    /// </summary>
    private static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);
    private static double Lerp(double a, double b, double t) => a + t * (b - a);

    private static double Grad(int hash, double x, double y) {
        int h = hash & 7;
        double u = h < 4 ? x : y, v = h < 4 ? y : x;
        // Every hash value yields one of the four diagonal sums ±x ± y, and each sum is chosen by
        // two hash values.
        return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
    }

    public double Noise(double x, double y) {
        // Masking with 255 makes the noise repeat every 256 units. Lattice points themselves
        // always return 0.
        int X = (int)Math.Floor(x) & 255, Y = (int)Math.Floor(y) & 255;
        x -= Math.Floor(x); y -= Math.Floor(y);
        double u = Fade(x), v = Fade(y);
        int A = p[p[X] + Y], B = p[p[X] + Y + 1];
        int AA = p[p[X + 1] + Y], BA = p[p[X + 1] + Y + 1];
        double g1 = Lerp(Grad(A, x, y), Grad(AA, x - 1, y), u);
        double g2 = Lerp(Grad(B, x, y - 1), Grad(BA, x - 1, y - 1), u);
        return Lerp(g1, g2, v);
    }

    public double FBM(double x, double y, int octaves, double persistence) {
        double total = 0, freq = 1, amp = 1, maxValue = 0;
        for (int i = 0; i < octaves; i++) {
            total += Noise(x * freq, y * freq) * amp;
            maxValue += amp;
            amp *= persistence;
            freq *= 2;
        }
        // With 3 octaves and persistence 0.5, the amplitudes are 1, 0.5 and 0.25, so the sum is
        // divided by 1.75. Zero octaves gives 0 / 0, which is NaN.
        return total / maxValue;
    }
}
