/*
 * Builds the list of tile coordinates to pre-generate, nearest to the origin first, in a fixed
 * order so the same width always yields the same sequence.
 */
namespace Alritix;

/// <summary>Bounded, origin-centric shell-major tile requests for Worldweaver preload.</summary>
public static class WorldweaverPreloadPlan
{
    /// <param name="width">Tile units along each side.</param>
    public static IReadOnlyList<(int X, int Z)> CenteredSquare(int width)
    {
        if (width <= 0 || width > 256) throw new ArgumentOutOfRangeException(nameof(width), "The pre-generation size must be between 1 and 256 units across.");
        // Odd widths are centred exactly: width 5 spans -2..2, while width 4 spans -2..1, one
        // extra tile on the negative side.
        var first = -(width / 2);
        var last = first + width - 1;
        // At the largest width of 256 the list holds 65536 entries.
        var coordinates = new List<(int X, int Z)>(width * width);
        for (var tileX = first; tileX <= last; tileX++)
            for (var tileZ = first; tileZ <= last; tileZ++)
                coordinates.Add((tileX, tileZ));
        // Sort key: the ring max(|x|, |z|), then |x| + |z| so ring edges come before corners, then
        // Z and X as tie-breakers. Ring 1 yields (0,-1), (-1,0), (1,0), (0,1), then the four
        // corners.
        coordinates.Sort(static (left, right) =>
        {
            var shell = Math.Max(Math.Abs(left.X), Math.Abs(left.Z)).CompareTo(Math.Max(Math.Abs(right.X), Math.Abs(right.Z)));
            if (shell != 0) return shell;
            var manhattan = (Math.Abs(left.X) + Math.Abs(left.Z)).CompareTo(Math.Abs(right.X) + Math.Abs(right.Z));
            if (manhattan != 0) return manhattan;
            var zOrder = left.Z.CompareTo(right.Z);
            return zOrder != 0 ? zOrder : left.X.CompareTo(right.X);
        });
        return coordinates;
    }
}
