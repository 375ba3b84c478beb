/*
 * Walks a view ray through IBlockWorld cells by sampling points at a fixed spacing, so the result
 * depends only on the world's current blocks and the ray passed in.
 */
namespace Alritix;

// Steps a fixed 0.05-block ray through the world until it finds a solid block.
// Returns both the block that was hit and the last empty block the ray passed through.
public static class WorldRaycast
{
    public static bool TryCast(
        IBlockWorld world,
        float originX, float originY, float originZ,
        float directionX, float directionY, float directionZ,
        float maxDistance,
        out Vector3i hit,
        out Vector3i previous)
    {
        hit = default;
        previous = default;
        var lengthSquared = directionX * directionX + directionY * directionY + directionZ * directionZ;
        // A zero or near-zero direction cannot be normalised, so the cast reports no hit.
        if (lengthSquared < 0.000001f) return false;
        // After normalising, distance is measured in blocks, so a maxDistance of 5 samples about
        // 100 points.
        var inverseLength = 1f / MathF.Sqrt(lengthSquared);
        directionX *= inverseLength;
        directionY *= inverseLength;
        directionZ *= inverseLength;

        // Starting at the origin cell means an origin inside a solid block hits at distance 0 with
        // previous equal to hit.
        var previousPosition = new Vector3i(
            (int)Math.Floor(originX),
            (int)Math.Floor(originY),
            (int)Math.Floor(originZ));
        for (var distance = 0f; distance <= maxDistance; distance += 0.05f)
        {
            var blockX = (int)Math.Floor(originX + directionX * distance);
            var blockY = (int)Math.Floor(originY + directionY * distance);
            var blockZ = (int)Math.Floor(originZ + directionZ * distance);
            if (Blocks.IsSolid(world.GetBlock(blockX, blockY, blockZ)))
            {
                hit = new Vector3i(blockX, blockY, blockZ);
                previous = previousPosition;
                return true;
            }

            // previous is the cell of the last sample before the hit; when two samples straddle an
            // edge it can differ from hit on more than one axis.
            previousPosition = new Vector3i(blockX, blockY, blockZ);
        }

        return false;
    }
}
