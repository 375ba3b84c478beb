/*
 * Handles loot piles and inventories, both stored as count arrays indexed by item id with index 0
 * skipped. StepWaterCollection moves a pile one cell per call through water: it sinks first,
 * otherwise it moves toward a neighbour with a higher fluid level. It then calls TryDeposit to put
 * items into a chest two blocks below the pile, through the collector block directly under it.
 * StacksFor, UsedStacks and AmountThatFits measure pack space in 64-item stacks. MiningYield rolls
 * block drops, and GroundMinedLoot and CanReach place piles and test whether they can be reached.
 */
using System.Numerics;

namespace Alritix;

public static class LootPickup
{
    public const double WaterStepSeconds = 0.35;
    private const float Reach = 1.5f;
    private const float Clearance = 0.3f;
    public const int PackStacks = 32;
    public const int StackSize = 64;

    /// <summary>
    /// Only horizontal neighbours are listed, and the first neighbour that qualifies wins, so this
    /// order breaks ties.
    /// </summary>
    private static readonly Vector3i[] WaterNeighbors =
    {
        new Vector3i(1, 0, 0), new Vector3i(-1, 0, 0), new Vector3i(0, 0, 1), new Vector3i(0, 0, -1)
    };

    /// <summary>Moves a loot pile one step along flowing water and drops it into a chest below a collector.</summary>
    public static bool StepWaterCollection(IBlockWorld world, ref Vector3 position, int[] items,
        Func<Vector3i, int[]> getChest, out Vector3i? changedChest)
    {
        var x = (int)MathF.Floor(position.X);
        var y = (int)MathF.Floor(position.Y);
        var z = (int)MathF.Floor(position.Z);
        var below = world.GetBlock(x, y - 1, z);
        // A pile already sitting over a filter tries to deposit before it moves. If that succeeds,
        // the pile stays where it is for this step.
        if ((int)Blocks.FilterBasketSample(below) != 0 &&
            TryDeposit(world, x, y, z, below, items, getChest, out changedChest))
            return true;

        var moved = false;
        if (CanCarryItems(world, x, y, z))
        {
            // Sinking takes priority over sideways drift.
            if (CanCarryItems(world, x, y - 1, z))
            {
                y--;
                moved = true;
            }
            else
            {
                var level = world.GetFluidState(x, y, z).Level;
                foreach (var offset in WaterNeighbors)
                {
                    var nx = x + offset.X;
                    var nz = z + offset.Z;
                    // The neighbour's Level must be strictly higher; an equal level leaves the
                    // pile in place.
                    if (CanCarryItems(world, nx, y, nz) && world.GetFluidState(nx, y, nz).Level > level)
                    {
                        x = nx;
                        z = nz;
                        moved = true;
                        break;
                    }
                }
            }
        }
        if (moved)
        {
            // The pile is recentred in its new cell and rests at the cell's bottom.
            position = new Vector3(x + .5f, y, z + .5f);
            // The collector is read again, so the deposit below checks the cell the pile moved
            // into.
            below = world.GetBlock(x, y - 1, z);
        }
        // Reports true if the pile either moved or gave up items.
        return TryDeposit(world, x, y, z, below, items, getChest, out changedChest) | moved;
    }

    static bool CanCarryItems(IBlockWorld world, int x, int y, int z) =>
        world.GetBlock(x, y, z) is BlockType.Water && !FluidSimulation.IsBlockedBySluice(world, x, y, z);

    static bool TryDeposit(IBlockWorld world, int x, int y, int z, BlockType collector, int[] items,
        Func<Vector3i, int[]> getChest, out Vector3i? changedChest)
    {
        changedChest = null;
        // A nonzero filter limits the transfer to that single item index. With filter 0 (a
        // hopper), every index from 1 upward is transferred.
        var filter = (int)Blocks.FilterBasketSample(collector);
        // A non-hopper collector is used only when its filter names an item index that exists and
        // that the pile actually holds.
        if (collector is not BlockType.Hopper &&
            (filter == 0 || filter >= items.Length || items[filter] <= 0))
            return false;
        if (world.GetBlock(x, y - 2, z) is not BlockType.Chest) return false;
        var chestPosition = new Vector3i(x, y - 2, z);
        var chest = getChest(chestPosition);
        if (chest is null) return false;
        var first = filter == 0 ? 1 : filter;
        // End is also bounded by the chest's length. For example, filter 5 gives first 5 and end
        // min(chest.Length, 6), so only index 5 moves.
        var end = Math.Min(chest.Length, filter == 0 ? items.Length : filter + 1);
        for (var item = first; item < end; item++)
        {
            // Transfers can be partial: whatever ChestStorage.SpaceFor does not accept stays in
            // the pile.
            var amount = Math.Min(items[item], ChestStorage.SpaceFor(chest, item));
            if (amount <= 0) continue;
            items[item] -= amount;
            chest[item] += amount;
            changedChest = chestPosition;
        }
        // Returns true only if at least one item actually moved.
        return changedChest.HasValue;
    }

    /// <summary>Number of stacks needed to hold the given amount.</summary>
    public static int StacksFor(int count) =>
        count <= 0 ? 0 : 1 + (count - 1) / StackSize;

    /// <summary>
    /// Counts stacks over every index except 0, and sums them as a long.
    /// </summary>
    public static long UsedStacks(int[] inventory)
    {
        long stacks = 0;
        for (var i = 1; i < inventory.Length; i++)
            stacks += StacksFor(inventory[i]);
        return stacks;
    }

    public static int AmountThatFits(
        int[] inventory, int item, int requested,
        int stackCapacity = PackStacks)
    {
        if (requested <= 0) return 0;
        var held = Math.Max(0, inventory[item]);
        // Clamped at zero when the pack already holds more stacks than its capacity.
        var freeStacks = (int)Math.Max(0, stackCapacity - UsedStacks(inventory));
        // This is the room left in the item's partly filled stack. For example, held 70 gives 64 -
        // 6 = 58, and held 64 gives 0.
        var topping = (StackSize - held % StackSize) % StackSize;
        // For example, with held 70, 30 of 32 stacks used and 200 requested, the result is
        // min(200, 58 + 2*64) = 186. The int.MaxValue - held bound keeps the count from
        // overflowing.
        return Math.Min(requested,
            Math.Min(int.MaxValue - held,
                topping + freeStacks * StackSize));
    }

    public static int[] MiningYield(BlockType block, Random random, bool rollLeafBonus = true)
    {
        var counts = new int[Items.Count];
        var drop = Blocks.IsDoor(block) ? ItemType.Door : Mining.Drop(block);
        // A grown mushroom drops two of its item; any other block with a drop gives one.
        if (drop is not ItemType.None) counts[(int)drop] = Blocks.IsGrownMushroom(block) ? 2 : 1;

        var seed = block switch
        {
            BlockType.Wheat2 => ItemType.Seeds,
            BlockType.Carrot2 => ItemType.CarrotSeeds,
            BlockType.Beet2 => ItemType.BeetSeeds,
            BlockType.Potato2 => ItemType.PotatoSeeds,
            BlockType.Watermelon2 => ItemType.WatermelonSeeds,
            _ => ItemType.None
        };
        // random.Next(1, 3) adds one or two seeds.
        if (seed is not ItemType.None) counts[(int)seed] += random.Next(1, 3);
        if (block is BlockType.TallGrass && random.NextDouble() < 0.18)
            counts[(int)ItemType.Seeds]++;
        // Grass is an ordinary ground cover as well as a crop surface.
        // Breaking it can rarely reveal vegetable seeds without a plot.
        // Keep the chance modest: grass is renewed continuously and should
        // reward gardening, not become an unlimited seed source.
        if (block is BlockType.Grass && random.NextDouble() < 0.12)
        {
            // Each of the four seed kinds is equally likely.
            ItemType groundSeed = random.Next(4) switch
            {
                0 => ItemType.CarrotSeeds,
                1 => ItemType.BeetSeeds,
                2 => ItemType.PotatoSeeds,
                _ => ItemType.WatermelonSeeds,
            };
            counts[(int)groundSeed]++;
        }

        // Deciduous foliage can occasionally yield sticks and saplings.
        if (rollLeafBonus && block is BlockType.Leaves or BlockType.AutumnLeaves)
        {
            if (random.NextDouble() < 0.08) counts[(int)ItemType.Stick]++;
            if (random.NextDouble() < 0.22) counts[(int)ItemType.Sprout]++;
        }
        return counts;
    }

    /// <summary>
    /// First climbs out of any solid blocks, up to y 320, then drops while the block below is not
    /// solid, down to y -63. The pile ends centred on top of its support.
    /// </summary>
    public static Vector3 GroundMinedLoot(int x, int y, int z, Func<int,int,int,BlockType> sample)
    {
        while (y <= 319 && Blocks.IsSolidCollision(sample(x, y, z))) y++;
        while (y > -63 && !Blocks.IsSolidCollision(sample(x, y - 1, z))) y--;
        return new Vector3(x + .5f, y, z + .5f);
    }

    public static bool CanReach(Vector3 feet, Vector3 pile, Func<int, int, int, BlockType> sample)
    {
        var delta = pile - feet;
        // Piles more than 1.5 blocks away are never reachable.
        if (delta.LengthSquared() > Reach * Reach) return false;
        // Takes one sample per tenth of a block, with at least one. The feet point itself is
        // skipped and the pile point is included; for example, 1.2 blocks gives 12 samples.
        for (int steps = Math.Max(1, (int)MathF.Ceiling(delta.Length() * 10)), step = 1;
             step <= steps; step++)
        {
            var sample3 = feet + delta * (step / (float)steps);
            // Keep the sample above its own floor so a pile resting on its
            // support block is attainable, while walls at waist height and a
            // projecting roof still interpose.
            sample3 += Vector3.UnitY * Clearance;
            var x = (int)MathF.Floor(sample3.X);
            var y = (int)MathF.Floor(sample3.Y);
            var z = (int)MathF.Floor(sample3.Z);
            var block = sample(x, y, z);
            // The comparisons are strict, so a sample lying exactly on a collision box face does
            // not block.
            for (var i = 0; i < Blocks.CollisionBoxCount(block); i++)
                if (Blocks.TryGetCollisionBounds(block, x, y, z, i, out var bounds) &&
                    sample3.X > bounds.Min.X && sample3.X < bounds.Max.X &&
                    sample3.Y > bounds.Min.Y && sample3.Y < bounds.Max.Y &&
                    sample3.Z > bounds.Min.Z && sample3.Z < bounds.Max.Z)
                    return false;
        }
        return true;
    }
}
