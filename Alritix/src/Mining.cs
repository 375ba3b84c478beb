/*
 * Decides, for each block, what it drops, whether the held item may break it, and how many seconds
 * breaking takes. Drop works through wool and a numeric palette range, then named cases, then
 * indexed lookup arrays for shaped blocks. RequiredTool and RequiredTier gate breaking, and
 * BestTool, Hardness and ToolTimeMultiplier supply the numbers that BreakTime combines. BreakTime
 * is the one path that calls the gates and the timing helpers together, and TillTime reuses the
 * dirt hardness. Several rules test the same numeric id ranges in Drop, RequiredTool and BestTool,
 * so a change to block ids has to be matched in each of them. The class keeps no state beyond
 * read-only lookup arrays.
 */
namespace Alritix;

/// <summary>What a block gives you when mined.</summary>
public static class Mining
{
    // Shaped-block drops in palette order (oak, cobblestone, brick, sandstone, quartz, marble,
    // limestone, slate).
    private static readonly ItemType[] SlabItems =
    {
        ItemType.OakSlab, ItemType.CobblestoneSlab, ItemType.BrickSlab, ItemType.SandstoneSlab,
        ItemType.QuartzSlab, ItemType.MarbleSlab, ItemType.LimestoneSlab, ItemType.SlateSlab,
    };

    /// <summary>
    /// Indexed with (id - 272) / 4 % 8, so each kind covers four consecutive ids and the eight
    /// kinds repeat twice across 272..335.
    /// </summary>
    private static readonly ItemType[] StairsItems =
    {
        ItemType.OakStairs, ItemType.CobblestoneStairs, ItemType.BrickStairs, ItemType.SandstoneStairs,
        ItemType.QuartzStairs, ItemType.MarbleStairs, ItemType.LimestoneStairs, ItemType.SlateStairs,
    };

    /// <summary>
    /// Indexed with (id - 336) / 4, four ids per kind over 336..367.
    /// </summary>
    private static readonly ItemType[] VerticalSlabItems =
    {
        ItemType.OakVerticalSlab, ItemType.CobblestoneVerticalSlab, ItemType.BrickVerticalSlab,
        ItemType.SandstoneVerticalSlab, ItemType.QuartzVerticalSlab, ItemType.MarbleVerticalSlab,
        ItemType.LimestoneVerticalSlab, ItemType.SlateVerticalSlab,
    };

    /// <summary>
    /// Indexed with (id - 368) / 3, three ids per beam kind over 368..385. Every entry counts as a
    /// wooden shape in IsWoodShape.
    /// </summary>
    private static readonly ItemType[] BeamItems =
    {
        ItemType.OakBeam, ItemType.SpruceBeam, ItemType.BirchBeam,
        ItemType.JungleBeam, ItemType.AcaciaBeam, ItemType.DarkOakBeam,
    };

    /// <summary>
    /// Indexed with (id - 386) / 4 % 8 like the stairs. Index 2, WoodenRoofSlope, is the only entry
    /// that IsWoodShape treats as wooden.
    /// </summary>
    private static readonly ItemType[] RoofSlopeItems =
    {
        ItemType.ClayRoofSlope, ItemType.SlateRoofSlope, ItemType.WoodenRoofSlope, ItemType.CopperRoofSlope,
        ItemType.PrismarineRoofSlope, ItemType.BrickRoofSlope, ItemType.SandstoneRoofSlope, ItemType.MossyRoofSlope,
    };

    /// <summary>The item a block drops when broken, or None for blocks that drop nothing.</summary>
    public static ItemType Drop(BlockType b)
    {
        // Wool drops the wool item of the matching colour.
        if (Blocks.IsWool(b))
        {
            // The block's distance from 66 is added to 83. For example, block 66 gives item 83 and
            // block 67 gives item 84. This test runs before the palette range below, so any wool
            // id that falls in that range still maps here.
            return (ItemType)(83 + ((ushort)b - 66));
        }
        // Palette blocks from 90 up drop the item at the same offset from 143.
        if ((ushort)b >= 90 && (ushort)b <= 255)
        {
            // Any id in 90..255 returns here before the named cases are consulted. For example,
            // block 90 gives item 143 and block 100 gives item 153.
            return (ItemType)(143 + ((ushort)b - 90));
        }
        // Several blocks come in orientations or lit states, and each set collapses to a single
        // item, so placement state is never carried into the inventory.
        switch (b)
        {
            case BlockType.Wood: return ItemType.Wood;
            case BlockType.Leaves: return ItemType.Leaves;
            case BlockType.AutumnLeaves: return ItemType.AutumnLeaves;
            case BlockType.Honeycomb: return ItemType.Honeycomb;
            case BlockType.Stone: return ItemType.Stone;
            case BlockType.Cobblestone: return ItemType.Stone; // drops as the same stack as stone
            case BlockType.MossyCobblestone: return ItemType.MossyCobblestone;
            case BlockType.Gravel: return ItemType.Gravel;
            case BlockType.StoneBricks: return ItemType.StoneBricks;
            case BlockType.NetherPortal: return ItemType.NetherPortal;
            case BlockType.CoalOre: return ItemType.Coal;
            case BlockType.IronOre: return ItemType.IronRaw;
            case BlockType.CopperOre: return ItemType.RawCopper;
            case BlockType.GoldOre: return ItemType.RawGold;
            case BlockType.DiamondOre: return ItemType.Diamond;
            case BlockType.Grass: return ItemType.Dirt;
            case BlockType.Dirt: return ItemType.Dirt;
            case BlockType.Sand: return ItemType.Sand;
            case BlockType.Snow: return ItemType.Snow;
            case BlockType.Ice: return ItemType.Ice;
            case BlockType.Glowstone: return ItemType.Glowstone;
            case BlockType.Torch: return ItemType.Torch;
            case BlockType.Furnace:
            case BlockType.FurnaceEast:
            case BlockType.FurnaceSouth:
            case BlockType.FurnaceWest:
            case BlockType.FurnaceLit:
            case BlockType.FurnaceEastLit:
            case BlockType.FurnaceSouthLit:
            // All four facings, both unlit and lit, give one Furnace item.
            case BlockType.FurnaceWestLit: return ItemType.Furnace;
            case BlockType.CraftingTable: return ItemType.CraftingTable;
            case BlockType.Campfire: return ItemType.Campfire;
            case BlockType.FineWood: return ItemType.FineWood;
            case BlockType.Glass: return ItemType.Glass;
            case BlockType.MasonryBench: return ItemType.MasonryBench;
            case BlockType.StoneTrim: return ItemType.StoneTrim;
            case BlockType.StonePillar: return ItemType.StonePillar;
            case BlockType.CarvedStonePanel: return ItemType.CarvedStonePanel;
            case BlockType.Chest: return ItemType.Chest;
            case BlockType.Hopper: return ItemType.Hopper;
            case BlockType.Rail: return ItemType.Rail;
            case BlockType.RailTerminal: return ItemType.RailTerminal;
            case BlockType.CargoCart: return ItemType.CargoCart;
            case BlockType.LiftStop: return ItemType.LiftStop;
            case BlockType.LiftPlatform: return ItemType.LiftPlatform;
            case BlockType.PressurePlate: return ItemType.PressurePlate;
            case BlockType.SluiceGate:
            case BlockType.SluiceGateOpen: return ItemType.SluiceGate;
        }
        // Filter baskets are matched by a predicate between the two switches, so every variant it
        // accepts drops the same item.
        if (Blocks.IsFilterBasket(b))
        {
            return ItemType.FilterBasket;
        }
        switch (b)
        {
            case BlockType.Ladder: return ItemType.Ladder;
            case BlockType.Farmland:
            case BlockType.MoistFarmland: return ItemType.Farmland;
            // For crops, growth stages 0 and 1 drop the seed item, and only the final stage 2
            // drops the produce. Breaking an unripe crop therefore gives back seeds.
            case BlockType.Wheat0:
            case BlockType.Wheat1: return ItemType.Seeds;
            case BlockType.Wheat2: return ItemType.Wheat;
            case BlockType.Carrot0:
            case BlockType.Carrot1: return ItemType.CarrotSeeds;
            case BlockType.Carrot2: return ItemType.Carrot;
            case BlockType.Beet0:
            case BlockType.Beet1: return ItemType.BeetSeeds;
            case BlockType.Beet2: return ItemType.Beetroot;
            case BlockType.Potato0:
            case BlockType.Potato1: return ItemType.PotatoSeeds;
            case BlockType.Potato2: return ItemType.Potato;
            case BlockType.Watermelon0:
            case BlockType.Watermelon1: return ItemType.WatermelonSeeds;
            case BlockType.Watermelon2: return ItemType.Watermelon;
            case BlockType.Sapling: return ItemType.Sprout;
            case BlockType.GoldBlock: return ItemType.GoldBlock;
            case BlockType.IronBlock: return ItemType.IronBlock;
            case BlockType.Bricks: return ItemType.Bricks;
            case BlockType.Obsidian: return ItemType.Obsidian;
            case BlockType.Bookshelf: return ItemType.Bookshelf;
            case BlockType.Dandelion: return ItemType.Dandelion;
            case BlockType.Poppy: return ItemType.Poppy;
            // The plain, start and grown mushroom states all drop the same mushroom item.
            case BlockType.RedMushroom:
            case BlockType.RedMushroomStart:
            case BlockType.RedMushroomGrown: return ItemType.RedMushroom;
            case BlockType.BrownMushroom:
            case BlockType.BrownMushroomStart:
            case BlockType.BrownMushroomGrown: return ItemType.BrownMushroom;
            // A bottom and a top stone slab give the same StoneSlab stack.
            case BlockType.SlabStone:
            case BlockType.SlabStoneTop: return ItemType.StoneSlab;
            case BlockType.SignNorth:
            case BlockType.SignEast:
            case BlockType.SignSouth:
            case BlockType.SignWest: return ItemType.Sign;
            case BlockType.CartographyTable: return ItemType.CartographyTable;
        }
        // Bed is tested after the switches, so every block that IsBed accepts drops a single Bed
        // item.
        if (Blocks.IsBed(b))
        {
            return ItemType.Bed;
        }
        // Slabs, stairs, vertical slabs, beams and roof slopes: every placement of a kind drops
        // that kind's item. Stairs and roof slopes come in two runs of eight kinds each.
        ushort id = (ushort)b;
        // Two ids per kind. For example, id 259 gives (259 - 256) / 2 = 1, which is
        // CobblestoneSlab.
        if (id >= 256 && id <= 271)
        {
            return SlabItems[(id - 256) / 2];
        }
        // For example, id 305 gives 33 / 4 = 8 and 8 % 8 = 0, so the second run also starts at
        // OakStairs.
        if (id >= 272 && id <= 335)
        {
            return StairsItems[(id - 272) / 4 % 8];
        }
        if (id >= 336 && id <= 367)
        {
            return VerticalSlabItems[(id - 336) / 4];
        }
        // For example, id 377 gives 9 / 3 = 3, which is JungleBeam.
        if (id >= 368 && id <= 385)
        {
            return BeamItems[(id - 368) / 3];
        }
        // For example, id 394 gives 8 / 4 = 2, which is WoodenRoofSlope.
        if (id >= 386 && id <= 449)
        {
            return RoofSlopeItems[(id - 386) / 4 % 8];
        }
        // Every block that none of the tests above matched drops nothing.
        return ItemType.None;
    }

    /// <summary>Whether a shaped block (ids 256..449) is one of the wooden kinds: oak slabs,
    /// stairs and vertical slabs, every beam, and the wooden roof slopes.</summary>
    private static bool IsWoodShape(ushort id)
    {
        // The caller must pass an id already known to lie in 256..449. The checks only test upper
        // bounds, so they rely on that range and on running in ascending order.
        if (id <= 271)
        {
            // Only slab index 0 (oak) counts as wood.
            return (id - 256) / 2 == 0;
        }
        if (id <= 335)
        {
            // Index 0 in either run of eight stairs is oak.
            return (id - 272) / 4 % 8 == 0;
        }
        if (id <= 367)
        {
            return (id - 336) / 4 == 0;
        }
        if (id <= 385)
        {
            // Every beam kind is wooden.
            return true;
        }
        // Roof slopes use the same two-runs-of-eight layout as the stairs, and index 2 is
        // WoodenRoofSlope.
        return (id - 386) / 4 % 8 == 2;
    }

    /// <summary>The tool kind that must be held, of any tier, to break a block at all. With a tool
    /// of a different kind, or none at all, the block can't be broken and drops nothing. The
    /// minimum tier is a separate gate, see RequiredTier. None means the block can be broken
    /// with bare fists.</summary>
    public static ToolKind RequiredTool(BlockType b)
    {
        // The named stone-type blocks are matched first, and the numeric id ranges below are only
        // reached for other blocks.
        switch (b)
        {
            // Stone-type blocks need a pickaxe.
            case BlockType.Stone:
            case BlockType.CoalOre:
            case BlockType.IronOre:
            case BlockType.CopperOre:
            case BlockType.GoldOre:
            case BlockType.DiamondOre:
            case BlockType.Cobblestone:
            case BlockType.MossyCobblestone:
            case BlockType.StoneBricks:
            case BlockType.Furnace:
            case BlockType.FurnaceEast:
            case BlockType.FurnaceSouth:
            case BlockType.FurnaceWest:
            case BlockType.FurnaceLit:
            case BlockType.FurnaceEastLit:
            case BlockType.FurnaceSouthLit:
            case BlockType.FurnaceWestLit:
            case BlockType.GoldBlock:
            case BlockType.IronBlock:
            case BlockType.Bricks:
            case BlockType.Obsidian:
            case BlockType.SlabStone:
            case BlockType.SlabStoneTop:
            case BlockType.Ice:
                return ToolKind.Pickaxe;
        }
        ushort id = (ushort)b;
        // These id ranges are the same ones BestTool marks as pickaxe blocks, so a block here both
        // needs a pickaxe and mines fastest with one.
        if ((id >= 90 && id <= 105) || (id >= 122 && id <= 154) || (id >= 197 && id <= 210))
        {
            return ToolKind.Pickaxe;
        }
        if (id >= 217 && id <= 253)
        {
            // Within 217..253, WoodenRoofTiles is the only block that needs an axe instead of a
            // pickaxe.
            return b == BlockType.WoodenRoofTiles ? ToolKind.Axe : ToolKind.Pickaxe;
        }
        // Shaped blocks: the wooden kinds are axe work, the masonry kinds pickaxe work.
        if (id >= 256 && id <= 449)
        {
            // For example, oak stairs need an axe, while cobblestone stairs need a pickaxe.
            return IsWoodShape(id) ? ToolKind.Axe : ToolKind.Pickaxe;
        }
        if (id >= 491 && id <= 494)
        {
            return ToolKind.Pickaxe;
        }
        // A block that returns None here can be broken with any held item, including none, and the
        // tier check in BreakTime is skipped for it.
        return ToolKind.None;
    }

    /// <summary>Minimum tool tier needed to get drops from a block (1 = any tool, else pick tier).</summary>
    internal static int RequiredTier(BlockType b)
    {
        // BreakTime only compares this tier against Items.Tier(held) when RequiredTool is not
        // None. For example, obsidian needs a tier-6 pickaxe, and any lower tier makes BreakTime
        // return -1.
        return b switch
        {
            BlockType.IronOre or BlockType.CopperOre => 2,
            BlockType.GoldOre or BlockType.DiamondOre => 4,
            BlockType.Obsidian => 6,
            _ => 1,
        };
    }

    /// <summary>The tool best suited to a block, used for mining speed. None if fists are best.</summary>
    internal static ToolKind BestTool(BlockType b)
    {
        // The result only sets a speed factor in BreakTime: 2 when the held kind matches,
        // otherwise 1. It never blocks breaking.
        switch (b)
        {
            case BlockType.Grass:
            case BlockType.Dirt:
            case BlockType.Farmland:
            case BlockType.MoistFarmland:
            case BlockType.Sand:
            case BlockType.Gravel:
            case BlockType.Snow:
                return ToolKind.Shovel;
            case BlockType.Stone:
            case BlockType.CoalOre:
            case BlockType.IronOre:
            case BlockType.Furnace:
            case BlockType.FurnaceEast:
            case BlockType.FurnaceSouth:
            case BlockType.FurnaceWest:
            case BlockType.FurnaceLit:
            case BlockType.FurnaceEastLit:
            case BlockType.FurnaceSouthLit:
            case BlockType.FurnaceWestLit:
            case BlockType.CopperOre:
            case BlockType.GoldOre:
            case BlockType.DiamondOre:
            case BlockType.Cobblestone:
            case BlockType.MossyCobblestone:
            case BlockType.StoneBricks:
            case BlockType.GoldBlock:
            case BlockType.IronBlock:
            case BlockType.Bricks:
            case BlockType.Obsidian:
            case BlockType.SlabStone:
            case BlockType.SlabStoneTop:
            case BlockType.Ice:
            case BlockType.MasonryBench:
            case BlockType.StoneTrim:
            case BlockType.StonePillar:
            case BlockType.CarvedStonePanel:
                return ToolKind.Pickaxe;
            case BlockType.Wood:
            case BlockType.FineWood:
            case BlockType.CraftingTable:
            case BlockType.CartographyTable:
            case BlockType.Ladder:
            case BlockType.Chest:
            case BlockType.Bookshelf:
            case BlockType.SignNorth:
            case BlockType.SignEast:
            case BlockType.SignSouth:
            case BlockType.SignWest:
            case BlockType.Bed:
            case BlockType.Door:
            case BlockType.DoorOpen:
            case BlockType.DoorTop:
            case BlockType.DoorTopOpen:
            case BlockType.DoorMirror:
            case BlockType.DoorMirrorOpen:
            case BlockType.DoorMirrorTop:
            case BlockType.DoorMirrorTopOpen:
            case BlockType.DoorSide:
            case BlockType.DoorSideOpen:
            case BlockType.DoorSideTop:
            case BlockType.DoorSideTopOpen:
            case BlockType.DoorSideMirror:
            case BlockType.DoorSideMirrorOpen:
            case BlockType.DoorSideMirrorTop:
            case BlockType.DoorSideMirrorTopOpen:
                return ToolKind.Axe;
        }
        // The fallback id ranges mirror RequiredTool for the pickaxe blocks, and add shovel and
        // axe ranges that have no matching requirement. Blocks in those added ranges can be broken
        // by hand.
        ushort id = (ushort)b;
        if ((id >= 90 && id <= 105) || (id >= 122 && id <= 154) || (id >= 197 && id <= 210))
        {
            return ToolKind.Pickaxe;
        }
        if (id >= 106 && id <= 121)
        {
            return ToolKind.Shovel;
        }
        if ((id >= 187 && id <= 196) || (id >= 211 && id <= 216))
        {
            return ToolKind.Axe;
        }
        if (id >= 217 && id <= 253)
        {
            // In 217..253, WoodenRoofTiles, ids 237 and 238 and WoodWallPanels are the only blocks
            // that are faster with an axe. RequiredTool demands an axe only for WoodenRoofTiles,
            // so a block such as WoodWallPanels still needs a pickaxe to break but mines faster
            // with an axe.
            return b == BlockType.WoodenRoofTiles || id == 237 || id == 238 || b == BlockType.WoodWallPanels
                ? ToolKind.Axe
                : ToolKind.Pickaxe;
        }
        if (id >= 256 && id <= 449)
        {
            return IsWoodShape(id) ? ToolKind.Axe : ToolKind.Pickaxe;
        }
        // Every block left over, including any block outside these ranges, mines no faster with a
        // tool.
        return ToolKind.None;
    }

    // Base hardness of a block; break times are derived from it.
    private static float Hardness(BlockType b)
    {
        // Every value here is divided by the hand factor, or by tool speed times tier multiplier,
        // in BreakTime. Changing one value scales all of that block's break times in proportion.
        switch (b)
        {
            case BlockType.Wood:
                return 1.4f;
            case BlockType.Stone:
                return 2.2f;
            case BlockType.Cobblestone:
            case BlockType.MossyCobblestone:
            case BlockType.StoneBricks:
            case BlockType.MasonryBench:
            case BlockType.StoneTrim:
            case BlockType.StonePillar:
            case BlockType.CarvedStonePanel:
                return 2.0f;
            case BlockType.Gravel:
                return 0.6f;
            case BlockType.NetherPortal:
                return 0.3f; // easy to break back down
            case BlockType.CoalOre:
                return 2.6f;
            case BlockType.IronOre:
                return 3.0f;
            case BlockType.CopperOre:
                return 3.0f;
            case BlockType.GoldOre:
                return 3.2f;
            case BlockType.DiamondOre:
                return 3.6f;
            case BlockType.Furnace:
            case BlockType.FurnaceEast:
            case BlockType.FurnaceSouth:
            case BlockType.FurnaceWest:
            case BlockType.FurnaceLit:
            case BlockType.FurnaceEastLit:
            case BlockType.FurnaceSouthLit:
            case BlockType.FurnaceWestLit:
                return 2.6f;
            case BlockType.Grass:
            case BlockType.Dirt:
                return 0.6f;
            case BlockType.Sand:
                return 0.5f;
            case BlockType.Snow:
                return 0.25f;
            case BlockType.Ice:
                return 0.5f;
            case BlockType.Leaves:
            case BlockType.AutumnLeaves:
                return 0.2f;
            case BlockType.Honeycomb:
                return 0.45f;
            case BlockType.Glowstone:
            case BlockType.Torch:
                return 0.3f;
            case BlockType.CraftingTable:
            case BlockType.FineWood:
            case BlockType.CartographyTable:
                return 1.5f;
            case BlockType.Door:
            case BlockType.DoorOpen:
            case BlockType.DoorTop:
            case BlockType.DoorTopOpen:
            case BlockType.DoorMirror:
            case BlockType.DoorMirrorOpen:
            case BlockType.DoorMirrorTop:
            case BlockType.DoorMirrorTopOpen:
            case BlockType.DoorSide:
            case BlockType.DoorSideOpen:
            case BlockType.DoorSideTop:
            case BlockType.DoorSideTopOpen:
            case BlockType.DoorSideMirror:
            case BlockType.DoorSideMirrorOpen:
            case BlockType.DoorSideMirrorTop:
            case BlockType.DoorSideMirrorTopOpen:
                return 1.5f;
            case BlockType.Glass:
                return 0.4f;
            case BlockType.Chest:
                return 1.8f;
            case BlockType.Hopper:
                return 2.5f;
            case BlockType.SluiceGate:
            case BlockType.SluiceGateOpen:
                return 1.8f;
            case BlockType.PressurePlate:
                return 0.5f;
        }
        // Filter baskets are tested by predicate between the two switches, so they get 1.5
        // whatever their exact variant.
        if (Blocks.IsFilterBasket(b))
        {
            return 1.5f;
        }
        switch (b)
        {
            case BlockType.Ladder:
                return 0.6f;
            case BlockType.Farmland:
            case BlockType.MoistFarmland:
                return 0.55f;
            case BlockType.Wheat0:
            case BlockType.Wheat1:
            case BlockType.Wheat2:
                return 0.15f;
            case BlockType.Carrot0:
            case BlockType.Carrot1:
            case BlockType.Carrot2:
            case BlockType.Watermelon0:
            case BlockType.Watermelon1:
            case BlockType.Watermelon2:
            case BlockType.Beet0:
            case BlockType.Beet1:
            case BlockType.Beet2:
            case BlockType.Potato0:
            case BlockType.Potato1:
            case BlockType.Potato2:
                return 0.15f;
            case BlockType.Sapling:
                return 0.15f;
            case BlockType.TallGrass:
                return 0.05f;
            case BlockType.GoldBlock:
                return 3.0f;
            case BlockType.IronBlock:
                return 5.0f;
            case BlockType.Bricks:
                return 2.0f;
            case BlockType.Obsidian:
                return 12.0f;
            case BlockType.Bookshelf:
                return 1.5f; // wood
            case BlockType.Bed:
                return 0.6f;
            case BlockType.SlabStone:
            case BlockType.SlabStoneTop:
                return 2.0f;
            case BlockType.Dandelion:
            case BlockType.Poppy:
            case BlockType.RedMushroom:
            case BlockType.BrownMushroom:
                return 0.1f;
        }
        // The start and grown mushroom states get the same 0.1 as the plain mushrooms.
        if (Blocks.IsMushroomStart(b) || Blocks.IsGrownMushroom(b))
        {
            return 0.1f;
        }
        // WoolWhite is checked before the general wool rule and takes the same 0.8.
        if (b == BlockType.WoolWhite)
        {
            return 0.8f;
        }
        // Ids 84 through 87 take 1.0 here, ahead of the wool test below.
        if ((ushort)b >= 84 && (ushort)b <= 87)
        {
            return 1.0f;
        }
        // Any block not matched anywhere above gets a hardness of 1.0.
        return Blocks.IsWool(b) ? 0.8f : 1.0f;
    }

    /// <summary>Seconds to break a block with a given held item. Returns -1 with willDrop false when
    /// the block can't be broken: bedrock, water unless water is held, or a block whose required
    /// tool kind or tier isn't held.</summary>
    public static float BreakTime(BlockType b, ItemType held, out bool willDrop)
    {
        // Each half of a bed breaks like the bed itself.
        if (Blocks.IsBedHalf(b))
        {
            // Each bed half is replaced by Bed before any lookup, so the tool checks and hardness
            // below use the Bed entries: 0.6 hardness, with an axe fastest.
            b = BlockType.Bed;
        }
        // willDrop starts true and is only cleared on the three refusal paths, which all return
        // -1.
        willDrop = true;
        if (b == BlockType.Bedrock)
        {
            willDrop = false;
            return -1f;
        }
        // Water can only be broken while a water item is held, and that path then falls through to
        // the normal timing with the default hardness.
        if (b == BlockType.Water && held != ItemType.Water)
        {
            willDrop = false;
            return -1f;
        }
        ToolKind required = RequiredTool(b);
        ToolKind held_kind = Items.Kind(held);
        if (required != ToolKind.None)
        {
            // The tool kind must match exactly and the tier must reach RequiredTier. For example,
            // iron ore with a tier-1 pickaxe fails because it needs tier 2.
            if (held_kind != required || Items.Tier(held) < RequiredTier(b))
            {
                willDrop = false;
                return -1f;
            }
        }
        // A tree log broken by hand takes a fixed time.
        if (held_kind == ToolKind.None && Blocks.IsTreeLog(b))
        {
            // This check comes before the general hand formula and replaces its result for tree
            // logs.
            return 1.6f;
        }
        if (held_kind == ToolKind.None)
        {
            // Bare hands divide hardness by 0.45. For example, dirt takes 0.6 / 0.45 ≈ 1.33
            // seconds.
            return Hardness(b) / 0.45f;
        }
        // The best tool halves hardness, and the tier multiplier then scales the result. For
        // example, stone with a tier-2 pickaxe takes 2.2 / 2 * 1.6 = 1.76 seconds, and obsidian
        // with a tier-6 pickaxe takes 12 / 2 * 0.5 = 3 seconds.
        float speed = (held_kind == BestTool(b)) ? 2f : 1f;
        return Hardness(b) / speed * ToolTimeMultiplier(held);
    }

    /// <summary>How long (seconds) it takes to till soil into farmland with the given hoe.</summary>
    public static float TillTime(ItemType hoe)
    {
        // Uses the dirt hardness of 0.6 without the best-tool halving. For example, a tier-1 hoe
        // takes 0.6 * 1.9 = 1.14 seconds and a tier-6 hoe takes 0.3 seconds.
        return Hardness(BlockType.Dirt) * ToolTimeMultiplier(hoe);
    }

    /// <summary>Break-time multiplier for a tool, by its tier.</summary>
    private static float ToolTimeMultiplier(ItemType tool)
    {
        // A lower multiplier means a faster break, and tier 4 leaves times unchanged. Any tier
        // outside 1..6, including that of a non-tool item, also gives 1.
        return Items.Tier(tool) switch
        {
            6 => 0.5f,
            5 => 0.9f,
            4 => 1f,
            3 => 1.3f,
            2 => 1.6f,
            1 => 1.9f,
            _ => 1f,
        };
    }
}
