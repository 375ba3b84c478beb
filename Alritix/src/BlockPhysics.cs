/*
 * Applies gravity to falling blocks in one world column through IBlockWorld and returns each move
 * as a pair of block changes.
 */
namespace Alritix;

public static class BlockPhysics
{
    // Settles every unsupported sand or concrete powder block in a column downward, in one pass,
    // and returns every change made.
    public static List<(int X, int Y, int Z, BlockType Block)> SettleSandColumn(
        IBlockWorld world, int worldX, int startY, int worldZ)
    {
        var changes = new List<(int X, int Y, int Z, BlockType Block)>();
        // Scanning upward moves lower blocks first, so a higher block sees them and stacks on top:
        // sand at 70 and 71 over air down to a solid block at 59 lands at 60 and 61.
        for (var y = Math.Max(-64, startY); y <= 319; y++)
        {
            var block = world.GetBlock(worldX, y, worldZ);
            if (block != BlockType.Sand && !Blocks.IsConcretePowder(block)) continue;

            var landY = y;
            while (landY - 1 >= -64 && !Blocks.IsSolidCollision(world.GetBlock(worldX, landY - 1, worldZ))) landY--;
            if (landY == y) continue;

            // If clearing the old cell fails, the block stays where it is and nothing is recorded.
            if (!world.SetBlockRaw(worldX, y, worldZ, BlockType.Air)) continue;
            if (!world.SetBlockRaw(worldX, landY, worldZ, block))
            {
                // Placement failed, so the block goes back to its old cell and nothing is recorded.
                world.SetBlockRaw(worldX, y, worldZ, block);
                continue;
            }
            // Each move records the removal before the placement.
            changes.Add((worldX, y, worldZ, BlockType.Air));
            changes.Add((worldX, landY, worldZ, block));
        }

        // Moving a block changes the light around the column, so the surrounding area is relit.
        if (changes.Count > 0) world.RelightRegion(worldX - 16, worldX + 16, worldZ - 16, worldZ + 16);

        return changes;
    }
}
