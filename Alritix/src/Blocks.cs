/*
 * Answers every per-block question the game asks from a BlockType alone: fallback colour, texture
 * name, how light passes and is emitted, whether and where a block collides, and how oriented or
 * staged variants relate. Most variants live in the ID itself. Facing, top or bottom, open or
 * mirrored state and growth stage are read back as offsets from the first ID of a range, and
 * turning or toggling a block means returning a neighbouring ID. Shaped blocks such as slabs,
 * stairs, vertical slabs, beams and roof pieces are reduced to a base material by ShapeMaterial
 * before colour and texture lookups. Collision takes two steps: CollisionBoxCount gives the number
 * of boxes, then TryGetCollisionBounds is called once per part index, and stairs and roofs take a
 * quadrant or corner mask like those StairStepMask and RoofSurfaceMask produce. Everything is
 * static and stateless, so the one shared rule is the BlockType enumeration layout that all the
 * range checks depend on.
 */
namespace Alritix;

public static class Blocks
{
    /// <summary>
    /// Largest light level; used both as the opacity of blocking blocks in LightOpacity and as
    /// Glowstone's emission, so changing it changes both.
    /// </summary>
    public const int LightOpaque = 15;

    /// <summary>
    /// Shown text for the rule CanGrowMushroom checks: a Dirt substrate with no direct sky above
    /// it.
    /// </summary>
    public const string MushroomPlantingHint = "Plant mushrooms on dirt beneath an opaque roof";
    /// <summary>
    /// Gap on each side of the single Bed block's collision box along X, so the box is 1 - 2 * 0.21
    /// = 0.58 wide.
    /// </summary>
    public const float BedSideInset = 0.21f;
    /// <summary>
    /// Gap at each end of the single Bed block's box along Z, leaving 1 - 2 * 0.035 = 0.93 of
    /// length.
    /// </summary>
    public const float BedEndInset = 0.035f;
    /// <summary>
    /// Top of the single Bed box and of a bed head half; a foot half stops lower, at 0.405.
    /// </summary>
    public const float BedHeight = 0.46f;

    /// <summary>
    /// A filter basket that carries a sample item has this base plus the item's numeric value as
    /// its ID; see FilterBasketSample and FilterBasketWithSample.
    /// </summary>
    private const int FilterBasketSampleBase = 512;

    /// <summary>
    /// Colour prefixes indexed by a block's offset from the white member of its colour family, so
    /// every family read in ResourceTextureName must list its 16 IDs in exactly this order.
    /// </summary>
    private static readonly string[] ResourceColors =
    {
        "white", "orange", "magenta", "light_blue", "yellow", "lime", "pink", "gray",
        "light_gray", "cyan", "purple", "blue", "brown", "green", "red", "black",
    };

    /// <summary>
    /// Dry and moist farmland both count.
    /// </summary>
    public static bool IsFarmland(BlockType type) =>
        type is BlockType.Farmland or BlockType.MoistFarmland;

    /// <summary>
    /// Recovers the sample item by subtracting the base from the block ID. Example: an item with
    /// value 7 stored as block 519 gives back 519 - 512 = 7. A result of 0 or below, or at or above
    /// Items.Count, yields ItemType.None, which covers the plain FilterBasket and every ordinary
    /// block. This relies on no other block type having an ID from 513 to 511 + Count.
    /// </summary>
    public static ItemType FilterBasketSample(BlockType type)
    {
        int sampleValue = (int)type - FilterBasketSampleBase;
        return sampleValue is > 0 and < (int)Items.Count ? (ItemType)sampleValue : ItemType.None;
    }
    /// <summary>
    /// A basket counts whether it is empty, as the named FilterBasket ID, or holds a sample in its
    /// encoded ID range.
    /// </summary>
    public static bool IsFilterBasket(BlockType type) => type == BlockType.FilterBasket || FilterBasketSample(type) != ItemType.None;

    /// <summary>
    /// Inverse of FilterBasketSample: None, lower values and anything at or past Count fall back to
    /// the empty FilterBasket; otherwise the item value is added to the base, so a round trip
    /// returns the same item.
    /// </summary>
    public static BlockType FilterBasketWithSample(ItemType item) =>
        item <= ItemType.None || (int)item >= Items.Count
            ? BlockType.FilterBasket
            : (BlockType)((int)FilterBasketSampleBase + (int)item);

    /// <summary>
    /// Closed and open gates are separate IDs, and both count.
    /// </summary>
    public static bool IsSluiceGate(BlockType type) => type is BlockType.SluiceGate or BlockType.SluiceGateOpen;

    /// <summary>
    /// Chooses a fallback colour in priority order: wool first, then any filter basket, then the
    /// decorative table, which maps shaped blocks to their material first, then the explicit
    /// switch, and finally Magenta for anything unlisted.
    /// </summary>
    public static RgbColor BaseColor(BlockType type)
    {
        if (IsWool(type)) return WoolColor(type);
        // Every basket ID, with or without a sample, shares one colour; the switch below lists no
        // basket IDs, so this check must come first.
        if (IsFilterBasket(type)) return new RgbColor(0.72f, 0.53f, 0.32f);
        // Shaped blocks are mapped to their material only inside TryDecorativeColor; if that
        // lookup fails, the switch below receives the original, unmapped type.
        if (TryDecorativeColor(type, out RgbColor decorativeColor)) return decorativeColor;
        // Furnaces and doors list every facing and state so all variants share one colour; lit
        // furnaces get a slightly redder grey than unlit ones.
        return type switch
        {
            BlockType.Grass => new RgbColor(0.40f, 0.75f, 0.30f),
            BlockType.Dirt => new RgbColor(0.50f, 0.35f, 0.20f),
            BlockType.Stone => new RgbColor(0.50f, 0.50f, 0.52f),
            BlockType.Sand => new RgbColor(0.85f, 0.80f, 0.55f),
            BlockType.Water => new RgbColor(0.20f, 0.45f, 0.85f),
            BlockType.Snow => new RgbColor(0.93f, 0.96f, 0.98f),
            BlockType.Ice => new RgbColor(0.62f, 0.78f, 0.92f),
            BlockType.Wood => new RgbColor(0.45f, 0.32f, 0.16f),
            BlockType.Leaves => new RgbColor(0.25f, 0.60f, 0.25f),
            BlockType.AutumnLeaves => new RgbColor(0.82f, 0.32f, 0.10f),
            BlockType.Honeycomb => new RgbColor(0.92f, 0.62f, 0.12f),
            BlockType.Glowstone => new RgbColor(1.00f, 0.90f, 0.55f),
            BlockType.CoalOre => new RgbColor(0.32f, 0.32f, 0.34f),
            BlockType.Torch => new RgbColor(1.00f, 0.78f, 0.30f),
            BlockType.IronOre => new RgbColor(0.62f, 0.55f, 0.48f),
            BlockType.CopperOre => new RgbColor(0.60f, 0.46f, 0.34f),
            BlockType.GoldOre => new RgbColor(0.70f, 0.60f, 0.30f),
            BlockType.DiamondOre => new RgbColor(0.52f, 0.78f, 0.80f),
            BlockType.Bedrock => new RgbColor(0.24f, 0.24f, 0.26f),
            BlockType.Furnace or BlockType.FurnaceEast or BlockType.FurnaceSouth or BlockType.FurnaceWest =>
                new RgbColor(0.40f, 0.40f, 0.42f),
            BlockType.FurnaceLit or BlockType.FurnaceEastLit or BlockType.FurnaceSouthLit or BlockType.FurnaceWestLit =>
                new RgbColor(0.46f, 0.42f, 0.40f),
            BlockType.Lava => new RgbColor(1.00f, 0.45f, 0.10f),
            BlockType.Fire => new RgbColor(1.00f, 0.55f, 0.12f),
            BlockType.Campfire => new RgbColor(0.62f, 0.39f, 0.20f),
            BlockType.CraftingTable => new RgbColor(0.46f, 0.32f, 0.17f),
            BlockType.FineWood => new RgbColor(0.62f, 0.46f, 0.26f),
            BlockType.Glass => new RgbColor(0.78f, 0.90f, 0.95f),
            BlockType.Door or BlockType.DoorOpen or BlockType.DoorTop or BlockType.DoorTopOpen or BlockType.DoorMirror or BlockType.DoorMirrorOpen or BlockType.DoorMirrorTop or BlockType.DoorMirrorTopOpen or
            BlockType.DoorSide or BlockType.DoorSideOpen or BlockType.DoorSideTop or BlockType.DoorSideTopOpen or BlockType.DoorSideMirror or BlockType.DoorSideMirrorOpen or BlockType.DoorSideMirrorTop or BlockType.DoorSideMirrorTopOpen =>
                new RgbColor(0.40f, 0.27f, 0.13f),
            BlockType.Rail => new RgbColor(0.48f, 0.50f, 0.55f),
            BlockType.RailTerminal => new RgbColor(0.82f, 0.62f, 0.25f),
            BlockType.PressurePlate => new RgbColor(0.62f, 0.43f, 0.24f),
            BlockType.LiftStop => new RgbColor(0.79f, 0.53f, 0.25f),
            BlockType.LiftPlatform => new RgbColor(0.53f, 0.41f, 0.29f),
            BlockType.CargoCart => new RgbColor(0.39f, 0.41f, 0.47f),
            BlockType.Chest => new RgbColor(0.50f, 0.32f, 0.13f),
            BlockType.Hopper => new RgbColor(0.62f, 0.38f, 0.25f),
            BlockType.SluiceGate => new RgbColor(0.56f, 0.34f, 0.23f),
            BlockType.SluiceGateOpen => new RgbColor(0.29f, 0.59f, 0.52f),
            BlockType.Ladder => new RgbColor(0.58f, 0.42f, 0.22f),
            BlockType.Farmland => new RgbColor(0.36f, 0.24f, 0.13f),
            BlockType.Wheat0 => new RgbColor(0.42f, 0.66f, 0.20f),
            BlockType.Wheat1 => new RgbColor(0.65f, 0.70f, 0.24f),
            BlockType.Wheat2 => new RgbColor(0.90f, 0.72f, 0.25f),
            BlockType.Carrot0 => new RgbColor(0.30f, 0.62f, 0.20f),
            BlockType.Carrot1 => new RgbColor(0.36f, 0.72f, 0.22f),
            BlockType.Carrot2 => new RgbColor(0.42f, 0.78f, 0.24f),
            BlockType.Beet0 => new RgbColor(0.32f, 0.58f, 0.22f),
            BlockType.Beet1 => new RgbColor(0.40f, 0.68f, 0.25f),
            BlockType.Beet2 => new RgbColor(0.48f, 0.72f, 0.27f),
            BlockType.Potato0 => new RgbColor(0.36f, 0.62f, 0.24f),
            BlockType.Potato1 => new RgbColor(0.44f, 0.70f, 0.28f),
            BlockType.Potato2 => new RgbColor(0.52f, 0.75f, 0.31f),
            BlockType.Watermelon0 => new RgbColor(0.30f, 0.64f, 0.21f),
            BlockType.Watermelon1 => new RgbColor(0.38f, 0.72f, 0.24f),
            BlockType.Watermelon2 => new RgbColor(0.24f, 0.66f, 0.20f),
            BlockType.Sapling => new RgbColor(0.34f, 0.68f, 0.24f),
            BlockType.Cobblestone => new RgbColor(0.46f, 0.46f, 0.48f),
            BlockType.MossyCobblestone => new RgbColor(0.40f, 0.47f, 0.38f),
            BlockType.Gravel => new RgbColor(0.52f, 0.50f, 0.49f),
            BlockType.MasonryBench => new RgbColor(0.50f, 0.47f, 0.43f),
            BlockType.StoneBricks or BlockType.StoneTrim or BlockType.StonePillar or BlockType.CarvedStonePanel => new RgbColor(0.52f, 0.52f, 0.54f),
            BlockType.NetherPortal => new RgbColor(0.50f, 0.18f, 0.66f),
            BlockType.GoldBlock => new RgbColor(0.96f, 0.80f, 0.30f),
            BlockType.IronBlock => new RgbColor(0.86f, 0.86f, 0.88f),
            BlockType.Bricks => new RgbColor(0.62f, 0.34f, 0.28f),
            BlockType.Obsidian => new RgbColor(0.10f, 0.08f, 0.16f),
            BlockType.Bookshelf => new RgbColor(0.52f, 0.40f, 0.24f),
            BlockType.Dandelion => new RgbColor(0.95f, 0.85f, 0.20f),
            BlockType.Poppy => new RgbColor(0.85f, 0.16f, 0.14f),
            BlockType.RedMushroom or BlockType.RedMushroomStart or BlockType.RedMushroomGrown => new RgbColor(0.82f, 0.20f, 0.18f),
            BlockType.BrownMushroom or BlockType.BrownMushroomStart or BlockType.BrownMushroomGrown => new RgbColor(0.60f, 0.45f, 0.32f),
            BlockType.SlabStone or BlockType.SlabStoneTop => new RgbColor(0.58f, 0.58f, 0.60f),
            BlockType.Bed => new RgbColor(0.72f, 0.16f, 0.16f),
            BlockType.SignNorth or BlockType.SignEast or BlockType.SignSouth or BlockType.SignWest => new RgbColor(0.62f, 0.46f, 0.26f),
            BlockType.CartographyTable => new RgbColor(0.36f, 0.52f, 0.42f),
            _ => RgbColor.Magenta,
        };
    }

    /// <summary>
    /// Anything other than Air counts, including Water, Torch and plants; use IsSolidCollision or
    /// Occludes where walking through blocks or hiding faces matters.
    /// </summary>
    public static bool IsSolid(BlockType type) => type != BlockType.Air;

    /// <summary>
    /// True for all eight furnace IDs: four facings, each unlit or lit.
    /// </summary>
    public static bool IsFurnace(BlockType t) =>
        t is BlockType.Furnace or BlockType.FurnaceEast or BlockType.FurnaceSouth or BlockType.FurnaceWest ||
             IsFurnaceLit(t);

    public static bool IsFurnaceLit(BlockType t) =>
        t is BlockType.FurnaceLit or BlockType.FurnaceEastLit or BlockType.FurnaceSouthLit or BlockType.FurnaceWestLit;

    /// <summary>
    /// Maps the furnace facing to a face index: 3 for south, 4 for east, 5 for west, and 2 for the
    /// plain north Furnace and for any non-furnace input. SignFrontFace uses the same numbering.
    /// </summary>
    public static int FurnaceFrontFace(BlockType t) => t switch
    {
        BlockType.FurnaceSouth or BlockType.FurnaceSouthLit => 3,
        BlockType.FurnaceEast or BlockType.FurnaceEastLit => 4,
        BlockType.FurnaceWest or BlockType.FurnaceWestLit => 5,
        _ => 2,
    };

    /// <summary>
    /// Chooses a facing from a horizontal direction. The larger axis wins; positive dx gives east
    /// and negative gives west, negative dz gives south and anything else north. Ties and the zero
    /// vector fall to the Z branch, so (0, 0) gives the plain Furnace. Example: (-0.2, -0.9) gives
    /// FurnaceSouth.
    /// </summary>
    public static BlockType FurnaceFacing(float dx, float dz) =>
        Math.Abs(dx) > Math.Abs(dz)
            ? (dx > 0 ? BlockType.FurnaceEast : BlockType.FurnaceWest)
            : (dz < 0 ? BlockType.FurnaceSouth : BlockType.Furnace);

    /// <summary>
    /// Non-furnace inputs and furnaces that are already lit come back unchanged, so a repeated call
    /// does nothing more.
    /// </summary>
    public static BlockType FurnaceLitOf(BlockType t) => t switch
    {
        BlockType.Furnace => BlockType.FurnaceLit,
        BlockType.FurnaceEast => BlockType.FurnaceEastLit,
        BlockType.FurnaceSouth => BlockType.FurnaceSouthLit,
        BlockType.FurnaceWest => BlockType.FurnaceWestLit,
        _ => t,
    };

    /// <summary>
    /// Mirror of FurnaceLitOf: unlit and non-furnace inputs pass through, so the pair round-trips
    /// every furnace facing.
    /// </summary>
    public static BlockType FurnaceUnlitOf(BlockType t) => t switch
    {
        BlockType.FurnaceLit => BlockType.Furnace,
        BlockType.FurnaceEastLit => BlockType.FurnaceEast,
        BlockType.FurnaceSouthLit => BlockType.FurnaceSouth,
        BlockType.FurnaceWestLit => BlockType.FurnaceWest,
        _ => t,
    };

    /// <summary>
    /// These range checks rely on each family's 16 colour IDs being consecutive in the BlockType
    /// enumeration, white first and black last.
    /// </summary>
    public static bool IsWool(BlockType t) => t >= BlockType.WoolWhite && t <= BlockType.WoolBlack;
    public static bool IsCarpet(BlockType t) => t >= BlockType.CarpetWhite && t <= BlockType.CarpetBlack;
    public static bool IsGlazed(BlockType t) => t >= BlockType.GlazedWhite && t <= BlockType.GlazedBlack;
    public static bool IsConcretePowder(BlockType t) => t >= BlockType.ConcretePowderWhite && t <= BlockType.ConcretePowderBlack;
    public static bool IsStainedGlass(BlockType t) => t >= BlockType.StainedGlassWhite && t <= BlockType.StainedGlassBlack;
    /// <summary>
    /// Stained glass plus the two extra glass kinds; Occludes, IsTranslucent and LightTransparent
    /// all consult this.
    /// </summary>
    public static bool IsSpecialtyGlass(BlockType t) =>
        IsStainedGlass(t) || t is BlockType.TintedGlass or BlockType.FrostedGlass;
    /// <summary>
    /// Six fences, oak to dark oak, again as one consecutive ID range.
    /// </summary>
    public static bool IsFence(BlockType t) => t >= BlockType.OakFence && t <= BlockType.DarkOakFence;
    public static bool IsWall(BlockType t) => t is BlockType.CobblestoneWall or BlockType.MossyCobblestoneWall;

    /// <summary>
    /// Returns the name of a shared texture, or null when there is none, which includes base blocks
    /// not listed, such as Stone or Dirt. Shaped blocks are first reduced to their material, so a
    /// sandstone stair or slab uses the Sandstone texture.
    /// </summary>
    public static string? ResourceTextureName(BlockType t)
    {
        if (IsSlab(t) || IsStairs(t) || IsVerticalSlab(t) || IsBeam(t) || IsRoofSlope(t))
            t = ShapeMaterial(t);
        // Colour families index ResourceColors by their offset from the white ID. Example: the
        // fourth terracotta ID has offset 3 and yields light_blue_terracotta.
        if (t >= BlockType.ConcreteWhite && t <= BlockType.ConcreteBlack)
            return ResourceColors[t - BlockType.ConcreteWhite] + "_concrete";
        if (t >= BlockType.ConcretePowderWhite && t <= BlockType.ConcretePowderBlack)
            return ResourceColors[t - BlockType.ConcretePowderWhite] + "_concrete_powder";
        if (t >= BlockType.TerracottaWhite && t <= BlockType.TerracottaBlack)
            return ResourceColors[t - BlockType.TerracottaWhite] + "_terracotta";
        if (t >= BlockType.GlazedWhite && t <= BlockType.GlazedBlack)
            return ResourceColors[t - BlockType.GlazedWhite] + "_glazed_terracotta";
        if (t >= BlockType.StainedGlassWhite && t <= BlockType.StainedGlassBlack)
            return ResourceColors[t - BlockType.StainedGlassWhite] + "_stained_glass";
        // Carpet reuses the wool texture of the same colour, so there is no separate carpet
        // texture name.
        if (t >= BlockType.CarpetWhite && t <= BlockType.CarpetBlack)
            return ResourceColors[t - BlockType.CarpetWhite] + "_wool";
        // Several materials borrow an existing texture, such as Marble using quartz_block and
        // Slate using black_concrete; their colour still comes from TryDecorativeColor.
        return t switch
        {
            BlockType.Terracotta => "terracotta",
            BlockType.SpruceLog => "spruce_log",
            BlockType.BirchLog => "birch_log",
            BlockType.JungleLog => "jungle_log",
            BlockType.AcaciaLog => "acacia_log",
            BlockType.DarkOakLog => "dark_oak_log",
            BlockType.SprucePlanks => "spruce_planks",
            BlockType.BirchPlanks => "birch_planks",
            BlockType.JunglePlanks => "jungle_planks",
            BlockType.AcaciaPlanks => "acacia_planks",
            BlockType.DarkOakPlanks => "dark_oak_planks",
            BlockType.Sandstone => "sandstone",
            BlockType.SmoothSandstone => "smooth_sandstone",
            BlockType.ChiseledSandstone => "chiseled_sandstone",
            BlockType.QuartzBlock => "quartz_block",
            BlockType.QuartzPillar => "quartz_pillar",
            BlockType.ChiseledQuartz => "chiseled_quartz_block",
            BlockType.Granite => "granite",
            BlockType.PolishedGranite => "polished_granite",
            BlockType.Diorite => "diorite",
            BlockType.PolishedDiorite => "polished_diorite",
            BlockType.Andesite => "andesite",
            BlockType.PolishedAndesite => "polished_andesite",
            BlockType.CobblestoneWall => "cobblestone",
            BlockType.MossyCobblestoneWall => "mossy_cobblestone",
            BlockType.OakFence => "oak_planks",
            BlockType.SpruceFence => "spruce_planks",
            BlockType.BirchFence => "birch_planks",
            BlockType.JungleFence => "jungle_planks",
            BlockType.AcaciaFence => "acacia_planks",
            BlockType.DarkOakFence => "dark_oak_planks",
            BlockType.Marble => "quartz_block",
            BlockType.PolishedMarble => "polished_diorite",
            BlockType.MarbleTiles => "quartz_bricks",
            BlockType.Limestone => "sandstone",
            BlockType.PolishedLimestone => "smooth_sandstone",
            BlockType.LimestoneBricks => "cut_sandstone",
            BlockType.Slate => "black_concrete",
            BlockType.PolishedSlate => "gray_concrete",
            BlockType.SlateTiles => "stone_bricks",
            BlockType.ClayRoofTiles => "red_terracotta",
            BlockType.SlateRoofTiles => "polished_andesite",
            BlockType.WoodenRoofTiles => "oak_planks",
            BlockType.MudBricks => "mud_bricks",
            BlockType.DeepslateBricks => "deepslate_bricks",
            BlockType.BlackstoneBricks => "polished_blackstone_bricks",
            BlockType.Calcite => "calcite",
            BlockType.Tuff => "tuff",
            BlockType.Dripstone => "dripstone_block",
            BlockType.Basalt => "basalt_side",
            BlockType.SmoothBasalt => "smooth_basalt",
            BlockType.Parquet => "bamboo_mosaic",
            BlockType.HerringboneWood => "bamboo_planks",
            BlockType.MosaicStone => "chiseled_stone_bricks",
            BlockType.CheckerboardTiles => "polished_diorite",
            BlockType.CopperRoofTiles => "cut_copper",
            BlockType.DarkPrismarineRoofTiles => "dark_prismarine",
            BlockType.BrickRoofTiles => "bricks",
            BlockType.SandstoneRoofTiles => "cut_sandstone",
            BlockType.MossyRoofTiles => "mossy_stone_bricks",
            BlockType.IronPanels => "iron_block",
            BlockType.CopperPanels => "copper_block",
            BlockType.WoodWallPanels => "stripped_oak_wood",
            BlockType.SteelBlock => "iron_block",
            BlockType.HazardBlock => "yellow_concrete",
            BlockType.Vent => "polished_blackstone",
            BlockType.Grate => "iron_bars",
            BlockType.CorrugatedMetal => "oxidized_copper",
            BlockType.TintedGlass => "tinted_glass",
            BlockType.FrostedGlass => "white_stained_glass",
            BlockType.Snow => "snow",
            BlockType.Ice => "ice",
            BlockType.AutumnLeaves => "oak_leaves",
            BlockType.Honeycomb => "honeycomb_block",
            _ => null,
        };
    }

    /// <summary>
    /// Supplies colours for decorative materials and colour families. Returns false, with Magenta
    /// in c, when the block is not covered, so BaseColor can keep looking.
    /// </summary>
    private static bool TryDecorativeColor(BlockType t, out RgbColor c)
    {
        // Shaped blocks are reduced to their material here, so stairs, slabs, beams and roofs
        // share their material's colour.
        if (IsSlab(t) || IsStairs(t) || IsVerticalSlab(t) || IsBeam(t) || IsRoofSlope(t)) t = ShapeMaterial(t);
        // Offset of the block within whichever 16-ID colour family it belongs to, or -1 for none.
        // Example: the third stained glass ID gives offset 2.
        int woolOffset =
            t is >= BlockType.ConcreteWhite and <= BlockType.ConcreteBlack ? t - BlockType.ConcreteWhite :
            t is >= BlockType.ConcretePowderWhite and <= BlockType.ConcretePowderBlack ? t - BlockType.ConcretePowderWhite :
            t is >= BlockType.TerracottaWhite and <= BlockType.TerracottaBlack ? t - BlockType.TerracottaWhite :
            t is >= BlockType.GlazedWhite and <= BlockType.GlazedBlack ? t - BlockType.GlazedWhite :
            t is >= BlockType.StainedGlassWhite and <= BlockType.StainedGlassBlack ? t - BlockType.StainedGlassWhite :
            t is >= BlockType.CarpetWhite and <= BlockType.CarpetBlack ? t - BlockType.CarpetWhite :
            -1;
        // Every colour family reuses the wool colour at the same offset, which requires the wool
        // IDs to follow the same colour order; offset 2 gives WoolMagenta.
        if (woolOffset >= 0) { c = WoolColor((BlockType)((int)BlockType.WoolWhite + woolOffset)); return true; }
        bool found = true;
        // As in ResourceTextureName, related materials share one colour, for example all five
        // non-oak logs and all six fences.
        c = t switch
        {
            BlockType.Terracotta => new RgbColor(0.60f, 0.38f, 0.28f),
            BlockType.Sandstone or BlockType.SmoothSandstone or BlockType.ChiseledSandstone => new RgbColor(0.82f, 0.76f, 0.55f),
            BlockType.QuartzBlock or BlockType.QuartzPillar or BlockType.ChiseledQuartz => new RgbColor(0.88f, 0.86f, 0.82f),
            BlockType.Granite or BlockType.PolishedGranite => new RgbColor(0.58f, 0.40f, 0.34f),
            BlockType.Diorite or BlockType.PolishedDiorite => new RgbColor(0.72f, 0.72f, 0.70f),
            BlockType.Andesite or BlockType.PolishedAndesite => new RgbColor(0.48f, 0.49f, 0.48f),
            BlockType.SpruceLog or BlockType.BirchLog or BlockType.JungleLog or BlockType.AcaciaLog or BlockType.DarkOakLog => new RgbColor(0.43f, 0.31f, 0.18f),
            BlockType.SprucePlanks or BlockType.BirchPlanks or BlockType.JunglePlanks or BlockType.AcaciaPlanks or BlockType.DarkOakPlanks => new RgbColor(0.58f, 0.43f, 0.25f),
            BlockType.CobblestoneWall => new RgbColor(0.44f, 0.46f, 0.43f),
            BlockType.MossyCobblestoneWall => new RgbColor(0.44f, 0.46f, 0.43f),
            BlockType.OakFence or BlockType.SpruceFence or BlockType.BirchFence or BlockType.JungleFence or BlockType.AcaciaFence or BlockType.DarkOakFence => new RgbColor(0.56f, 0.40f, 0.22f),
            BlockType.Marble or BlockType.PolishedMarble or BlockType.MarbleTiles => new RgbColor(0.86f, 0.85f, 0.82f),
            BlockType.Limestone or BlockType.PolishedLimestone or BlockType.LimestoneBricks => new RgbColor(0.76f, 0.71f, 0.54f),
            BlockType.Slate or BlockType.PolishedSlate or BlockType.SlateTiles => new RgbColor(0.25f, 0.28f, 0.31f),
            BlockType.ClayRoofTiles => new RgbColor(0.62f, 0.28f, 0.20f),
            BlockType.SlateRoofTiles => new RgbColor(0.28f, 0.31f, 0.34f),
            BlockType.WoodenRoofTiles => new RgbColor(0.50f, 0.35f, 0.20f),
            BlockType.MudBricks => new RgbColor(0.49f, 0.35f, 0.27f),
            BlockType.DeepslateBricks or BlockType.BlackstoneBricks => new RgbColor(0.18f, 0.19f, 0.21f),
            BlockType.Calcite => new RgbColor(0.86f, 0.84f, 0.77f),
            BlockType.Tuff or BlockType.Dripstone => new RgbColor(0.43f, 0.43f, 0.37f),
            BlockType.Basalt or BlockType.SmoothBasalt => new RgbColor(0.28f, 0.29f, 0.31f),
            BlockType.Parquet or BlockType.HerringboneWood or BlockType.WoodWallPanels => new RgbColor(0.62f, 0.47f, 0.27f),
            BlockType.MosaicStone or BlockType.CheckerboardTiles => new RgbColor(0.62f, 0.62f, 0.60f),
            BlockType.CopperRoofTiles or BlockType.CopperPanels => new RgbColor(0.69f, 0.39f, 0.25f),
            BlockType.DarkPrismarineRoofTiles => new RgbColor(0.20f, 0.36f, 0.34f),
            BlockType.BrickRoofTiles => new RgbColor(0.58f, 0.27f, 0.20f),
            BlockType.SandstoneRoofTiles => new RgbColor(0.78f, 0.70f, 0.49f),
            BlockType.MossyRoofTiles => new RgbColor(0.38f, 0.45f, 0.31f),
            BlockType.IronPanels or BlockType.SteelBlock or BlockType.Vent or BlockType.Grate => new RgbColor(0.58f, 0.60f, 0.62f),
            BlockType.HazardBlock => new RgbColor(0.82f, 0.68f, 0.10f),
            BlockType.CorrugatedMetal => new RgbColor(0.34f, 0.53f, 0.47f),
            BlockType.TintedGlass => new RgbColor(0.18f, 0.16f, 0.21f),
            BlockType.FrostedGlass => new RgbColor(0.78f, 0.84f, 0.85f),
            BlockType.Snow => new RgbColor(0.93f, 0.96f, 0.98f),
            BlockType.Ice => new RgbColor(0.62f, 0.78f, 0.92f),
            BlockType.AutumnLeaves => new RgbColor(0.82f, 0.32f, 0.10f),
            BlockType.Honeycomb => new RgbColor(0.92f, 0.62f, 0.12f),
            _ => NoColor(out found),
        };
        return found;

        // Lets the default arm of the switch expression clear found while still producing a value
        // for c.
        static RgbColor NoColor(out bool known)
        {
            known = false;
            return RgbColor.Magenta;
        }
    }

    /// <summary>
    /// Only the decorative plant blocks. Mushroom start and grown stages count as crops instead,
    /// though both groups are pass-through for collision.
    /// </summary>
    public static bool IsPlant(BlockType t) =>
        t is BlockType.TallGrass or BlockType.Dandelion or BlockType.Poppy
          or BlockType.RedMushroom or BlockType.BrownMushroom;

    public static bool IsLeaves(BlockType type) => type is BlockType.Leaves or BlockType.AutumnLeaves;

    // A slab is half a block. Each of the eight slab materials has two adjacent
    // IDs: the bottom (unsuffixed) and the top. Stone keeps its own
    // SlabStone/SlabStoneTop pair.
    public static bool IsSlab(BlockType t) =>
        t == BlockType.SlabStone || t == BlockType.SlabStoneTop ||
        (t >= BlockType.OakSlab && t <= BlockType.SlateSlabTop);

    /// True for slabs that occupy the upper half of the cell.
    public static bool IsTopSlab(BlockType t) =>
        t == BlockType.SlabStoneTop ||
        (t >= BlockType.OakSlab && t <= BlockType.SlateSlabTop && (t - BlockType.OakSlab) % 2 == 1);

    // A stair is one of 8 variants per material: 4 facings (north, east,
    // south, west) times 2 vertical orientations (right-side-up or upside-down).
    public static bool IsStairs(BlockType t) => t >= BlockType.OakStairsNorth && t <= BlockType.SlateStairsWestTop;

    /// True for upside-down stairs whose full-depth block half is the top half.
    /// Right-side-up stairs use the bottom half, under a top step.
    public static bool IsUpsideDownStairs(BlockType t) => t >= BlockType.OakStairsNorthTop && t <= BlockType.SlateStairsWestTop;

    /// A vertical slab fills half the cell at full height, in 4 facings per material.
    public static bool IsVerticalSlab(BlockType t) =>
        t >= BlockType.OakVerticalSlabNorth && t <= BlockType.SlateVerticalSlabWest;

    /// <summary>
    /// Reads the facing as the offset from OakVerticalSlabN modulo 4: 0 north, 1 east, 2 south, 3
    /// west, matching the cases in TryGetCollisionBounds. Blocks that are not vertical slabs give
    /// 0.
    /// </summary>
    public static int VerticalSlabFacing(BlockType t) =>
        IsVerticalSlab(t) ? (t - BlockType.OakVerticalSlabNorth) % 4 : 0;

    /// <summary>
    /// Adds a facing offset to the material's north ID from a placement direction. The larger axis
    /// wins; positive dx gives east and negative gives west, positive dz gives south and anything
    /// else north. Ties take the Z branch. Example: (dx, dz) = (-2, 1) adds 3, for west.
    /// </summary>
    public static BlockType VerticalSlabFacing(BlockType northVariant, int dx, int dz) =>
        (BlockType)((int)northVariant + (Math.Abs(dx) > Math.Abs(dz) ? (dx > 0 ? 1 : 3) : (dz > 0 ? 2 : 0)));

    // Rotating a placed piece only changes the facing its ID encodes; slabs
    // flip between bottom and top.
    public static BlockType RotateBuildingPiece(BlockType type)
    {
        // Slabs have no facing, so rotating flips between the bottom ID and the top ID one above
        // it.
        if (IsSlab(type))
            return (BlockType)((int)type + (IsTopSlab(type) ? -1 : 1));

        // Only stairs, roof pieces and vertical slabs carry a facing; every other block, beams
        // included, gets -1 and is returned unchanged.
        int facing = IsStairs(type) ? StairFacing(type)
                   : IsRoofSlope(type) ? RoofFacing(type)
                   : IsVerticalSlab(type) ? VerticalSlabFacing(type)
                   : -1;
        // Moves the facing one step in the order N, E, S, W, wrapping W back to N, by removing the
        // current offset and adding the next one. Example: a west stair (facing 3) becomes type -
        // 3 + 0, the north stair of the same material and orientation.
        return facing < 0 ? type : (BlockType)(ushort)((int)type - facing + (facing + 1) % 4);
    }

    /// An axial beam is one material in three axes. The axis is encoded by
    /// three adjacent block IDs per material: X-aligned, Y-aligned, Z-aligned,
    /// across the six beam materials in order: Wood, SpruceLog, BirchLog,
    /// JungleLog, AcaciaLog, DarkOakLog.
    public static bool IsBeam(BlockType t) => t >= BlockType.OakBeamX && t <= BlockType.DarkOakBeamZ;

    /// Returns 0=X, 1=Y, 2=Z for the beam axis. For non-beams returns 1 (Y).
    public static int BeamAxis(BlockType t) => IsBeam(t) ? (t - BlockType.OakBeamX) % 3 : 1;

    /// Creates a beam block whose axis follows the given face normal.
    public static BlockType BeamFacing(BlockType xVariant, int dx, int dy, int dz) =>
        (BlockType)((int)xVariant + (dy != 0 ? 1 : (dx != 0 ? 0 : 2)));

    /// True for any roof cell.
    public static bool IsRoofSlope(BlockType t) => t >= BlockType.ClayRoofNorth && t <= BlockType.MossyRoofWestTop;

    /// True for roof cells flipped ceiling-down.
    public static bool IsUpsideDownRoof(BlockType t) => t >= BlockType.ClayRoofNorthTop && t <= BlockType.MossyRoofWestTop;

    /// Returns 0=North, 1=East, 2=South, 3=West for the roof's direction.
    /// For non-roofs returns 0.
    public static int RoofFacing(BlockType t)
    {
        // Roof IDs cycle through four facings per material, so the offset from RoofClayN modulo 4
        // is the facing.
        if (!IsRoofSlope(t))
            return 0;
        return (t - BlockType.ClayRoofNorth) % 4;  // 4 directions cycle: N, E, S, W
    }

    /// Creates a roof block with the given direction from a horizontal normal.
    public static BlockType RoofFacing(BlockType northVariant, float x, float z) =>
        (BlockType)((int)northVariant + (Math.Abs(x) > Math.Abs(z) ? (x >= 0f ? 1 : 3) : (z >= 0f ? 2 : 0)));

    /// Bilinear height of the roof surface at a unit horizontal position,
    /// taken from the four corner bits of the mask.
    public static float RoofHeight(int mask, float x, float z)
    {
        // Corner bits 1, 2, 4 and 8 go around the cell starting at low X and low Z, in the same
        // order as the stair quadrants; a set bit lifts that corner to full height.
        float low = (mask & 1) != 0 ? 1f : 0f;          // low X edge (low Z)
        float high = (mask & 2) != 0 ? 1f : 0f;         // high X edge (low Z)
        float highLow = (mask & 4) != 0 ? 1f : 0f;      // high X edge (high Z)
        float lowLow = (mask & 8) != 0 ? 1f : 0f;       // low X edge (high Z)
        // Interpolates along X on each Z edge, then along Z between the two edges. Example: mask
        // 0b0011 (north) at x = 0.5, z = 0.25 gives zLow = 1, zHigh = 0 and a height of 0.75.
        float zLow = low + (high - low) * x;
        float zHigh = lowLow + (highLow - lowLow) * x;
        return zLow + (zHigh - zLow) * z;
    }

    /// Corner mask of a roof piece, joined with a perpendicular matching
    /// neighbour into an inner or outer corner.
    public static int RoofSurfaceMask(BlockType type,
        BlockType north, BlockType east, BlockType south, BlockType west)
    {
        // A neighbour joins the corner only if it is a roof piece of the same material with the
        // same upside-down state.
        bool Compatible(BlockType other) =>
            IsRoofSlope(other) && IsUpsideDownRoof(other) == IsUpsideDownRoof(type) &&
            ShapeMaterial(other) == ShapeMaterial(type);

        int direction = RoofFacing(type);
        // Each facing starts with two raised corners: north 0b0011 on the low-Z edge, east 0b0110
        // on the high-X edge, south 0b1100 on the high-Z edge, west 0b1001 on the low-X edge.
        int result = direction switch { 0 => 0b0011, 1 => 0b0110, 2 => 0b1100, _ => 0b1001 };
        // The tangent neighbour lies in the piece's own facing direction; the opposite neighbour
        // lies behind it.
        BlockType tangent = direction switch { 0 => north, 1 => east, 2 => south, _ => west };
        BlockType opposite = direction switch { 0 => south, 1 => west, 2 => north, _ => east };
        // Two facings are perpendicular when their lowest bits differ. A perpendicular tangent
        // neighbour narrows the shape to the shared corner, an outer corner. Example: north 0b0011
        // with an east-facing roof to the north gives 0b0011 & 0b0110 = 0b0010.
        if (Compatible(tangent) && (RoofFacing(tangent) & 1) != (direction & 1))
            return result & (RoofFacing(tangent) switch { 0 => 0b0011, 1 => 0b0110, 2 => 0b1100, _ => 0b1001 });
        // Otherwise a perpendicular piece behind widens the shape to three corners, an inner
        // corner. Example: north 0b0011 with a west-facing roof to the south gives 0b0011 | 0b1001
        // = 0b1011. The tangent check runs first, so it wins when both neighbours qualify.
        if (Compatible(opposite) && (RoofFacing(opposite) & 1) != (direction & 1))
            return result | (RoofFacing(opposite) switch { 0 => 0b0011, 1 => 0b0110, 2 => 0b1100, _ => 0b1001 });
        // Straight runs, mismatched materials and parallel neighbours keep the plain two-corner
        // mask.
        return result;
    }

    /// Returns 0=North, 1=East, 2=South, 3=West for the stair's facing. For
    /// non-stair blocks returns 0.
    public static int StairFacing(BlockType t) => IsStairs(t) ? (t - BlockType.OakStairsNorth) % 4 : 0;

    /// Quadrants of the stair's step, joined with a perpendicular matching
    /// neighbour into an inner or outer corner.
    public static int StairStepMask(BlockType type, BlockType north, BlockType east, BlockType south, BlockType west)
    {
        // Same joining rule as RoofSurfaceMask, applied to stair step quadrants: neighbours must
        // be stairs of the same material and the same upside-down state.
        bool Compatible(BlockType other) =>
            IsStairs(other) && IsUpsideDownStairs(other) == IsUpsideDownStairs(type) &&
            ShapeMaterial(other) == ShapeMaterial(type);

        int direction = StairFacing(type);
        // Quadrant bits follow TryGetCollisionBounds: bit 0 is low X and low Z, bit 1 high X and
        // low Z, bit 2 high X and high Z, bit 3 low X and high Z.
        int result = direction switch { 0 => 0b0011, 1 => 0b0110, 2 => 0b1100, _ => 0b1001 };
        BlockType tangent = direction switch { 0 => north, 1 => east, 2 => south, _ => west };
        BlockType opposite = direction switch { 0 => south, 1 => west, 2 => north, _ => east };

        // Outer corner: a perpendicular stair ahead leaves a single step quadrant, so the
        // collision count drops from 3 boxes to 2.
        if (Compatible(tangent) && (StairFacing(tangent) & 1) != (direction & 1))
            return result & (StairFacing(tangent) switch { 0 => 0b0011, 1 => 0b0110, 2 => 0b1100, _ => 0b1001 });
        // Inner corner: a perpendicular stair behind adds a quadrant, three in all, which gives 4
        // collision boxes.
        if (Compatible(opposite) && (StairFacing(opposite) & 1) != (direction & 1))
            return result | (StairFacing(opposite) switch { 0 => 0b0011, 1 => 0b0110, 2 => 0b1100, _ => 0b1001 });
        return result;
    }

    /// Creates a stair block with the given facing from a horizontal normal.
    /// The larger axis wins; ties resolve toward north/south.
    public static BlockType StairsFacing(BlockType northVariant, float x, float z) =>
        Math.Abs(x) > Math.Abs(z)
            ? (BlockType)((int)northVariant + (x >= 0f ? 1 : 3))  // East/West
            : (BlockType)((int)northVariant + (z >= 0f ? 2 : 0)); // South/North

    /// Maps a shaped block (slab, stair, vertical slab, beam, roof) to its
    /// base material; any other block maps to itself.
    public static BlockType ShapeMaterial(BlockType t)
    {
        // Each branch turns the ID's position within its range into a material group. Slabs,
        // stairs and vertical slabs list the same eight materials, FineWood through Slate; beams
        // use the six log materials and roofs the eight roof tile materials. Stone slabs keep
        // their own pair and map to Stone, and blocks that are not shaped come back unchanged.
        if (t is BlockType.SlabStone or BlockType.SlabStoneTop)
            return BlockType.Stone;
        else if (t >= BlockType.OakSlab && t <= BlockType.SlateSlabTop)
            return ((t - BlockType.OakSlab) / 2) switch
            {
                0 => BlockType.FineWood,
                1 => BlockType.Cobblestone,
                2 => BlockType.Bricks,
                3 => BlockType.Sandstone,
                4 => BlockType.QuartzBlock,
                5 => BlockType.Marble,
                6 => BlockType.Limestone,
                _ => BlockType.Slate,
            };
        else if (IsStairs(t))
            return ((t - BlockType.OakStairsNorth) % 32 / 4) switch
            {
                0 => BlockType.FineWood,
                1 => BlockType.Cobblestone,
                2 => BlockType.Bricks,
                3 => BlockType.Sandstone,
                4 => BlockType.QuartzBlock,
                5 => BlockType.Marble,
                6 => BlockType.Limestone,
                _ => BlockType.Slate,
            };
        else if (IsVerticalSlab(t))
            return ((t - BlockType.OakVerticalSlabNorth) / 4) switch
            {
                0 => BlockType.FineWood,
                1 => BlockType.Cobblestone,
                2 => BlockType.Bricks,
                3 => BlockType.Sandstone,
                4 => BlockType.QuartzBlock,
                5 => BlockType.Marble,
                6 => BlockType.Limestone,
                _ => BlockType.Slate,
            };
        else if (IsBeam(t))
            return ((t - BlockType.OakBeamX) / 3) switch
            {
                0 => BlockType.Wood,
                1 => BlockType.SpruceLog,
                2 => BlockType.BirchLog,
                3 => BlockType.JungleLog,
                4 => BlockType.AcaciaLog,
                _ => BlockType.DarkOakLog,
            };
        else if (IsRoofSlope(t))
            return ((t - BlockType.ClayRoofNorth) % 32 / 4) switch
            {
                0 => BlockType.ClayRoofTiles,
                1 => BlockType.SlateRoofTiles,
                2 => BlockType.WoodenRoofTiles,
                3 => BlockType.CopperRoofTiles,
                4 => BlockType.DarkPrismarineRoofTiles,
                5 => BlockType.BrickRoofTiles,
                6 => BlockType.SandstoneRoofTiles,
                _ => BlockType.MossyRoofTiles,
            };
        else
            return t;
    }

    /// <summary>
    /// Four consecutive sign IDs, north to west.
    /// </summary>
    public static bool IsSign(BlockType t) => t >= BlockType.SignNorth && t <= BlockType.SignWest;

    /// <summary>
    /// Same face numbering as FurnaceFrontFace: 3 south, 4 east, 5 west, and 2 for north and for
    /// blocks that are not signs.
    /// </summary>
    public static int SignFrontFace(BlockType t) => t switch
    {
        BlockType.SignSouth => 3,
        BlockType.SignEast => 4,
        BlockType.SignWest => 5,
        _ => 2,
    };

    /// <summary>
    /// Same axis rule and signs as FurnaceFacing, so a sign and a furnace placed from the same
    /// direction face the same way.
    /// </summary>
    public static BlockType SignFacing(float dx, float dz) =>
        Math.Abs(dx) > Math.Abs(dz)
            ? (dx > 0 ? BlockType.SignEast : BlockType.SignWest)
            : (dz < 0 ? BlockType.SignSouth : BlockType.SignNorth);

    /// <summary>
    /// Any non-wool input falls back to the white colour. That is why BaseColor checks IsWool first
    /// and TryDecorativeColor passes WoolWhite plus a family offset.
    /// </summary>
    public static RgbColor WoolColor(BlockType t) => t switch
    {
        BlockType.WoolWhite => new RgbColor(0.94f, 0.94f, 0.94f),
        BlockType.WoolOrange => new RgbColor(0.92f, 0.52f, 0.18f),
        BlockType.WoolMagenta => new RgbColor(0.74f, 0.32f, 0.74f),
        BlockType.WoolLightBlue => new RgbColor(0.42f, 0.62f, 0.86f),
        BlockType.WoolYellow => new RgbColor(0.92f, 0.86f, 0.28f),
        BlockType.WoolLime => new RgbColor(0.50f, 0.78f, 0.24f),
        BlockType.WoolPink => new RgbColor(0.92f, 0.62f, 0.72f),
        BlockType.WoolGray => new RgbColor(0.34f, 0.36f, 0.38f),
        BlockType.WoolLightGray => new RgbColor(0.62f, 0.62f, 0.60f),
        BlockType.WoolCyan => new RgbColor(0.22f, 0.56f, 0.62f),
        BlockType.WoolPurple => new RgbColor(0.50f, 0.26f, 0.70f),
        BlockType.WoolBlue => new RgbColor(0.22f, 0.28f, 0.62f),
        BlockType.WoolBrown => new RgbColor(0.42f, 0.28f, 0.16f),
        BlockType.WoolGreen => new RgbColor(0.34f, 0.46f, 0.18f),
        BlockType.WoolRed => new RgbColor(0.64f, 0.22f, 0.20f),
        BlockType.WoolBlack => new RgbColor(0.10f, 0.11f, 0.12f),
        _ => new RgbColor(0.94f, 0.94f, 0.94f),
    };

    /// <summary>
    /// Two ID ranges, Door to DoorTopOpen and DoorMirror to DoorSideMirrorTopOpen, so the
    /// enumeration layout between those ends must stay intact.
    /// </summary>
    public static bool IsDoor(BlockType t) =>
        t is >= BlockType.Door and <= BlockType.DoorTopOpen
            or >= BlockType.DoorMirror and <= BlockType.DoorSideMirrorTopOpen;

    /// <summary>
    /// Open, top, mirror and side are four independent flags spread across the 16 door IDs; each of
    /// these predicates lists the eight IDs that have its flag set.
    /// </summary>
    public static bool IsDoorOpen(BlockType t) =>
        t is BlockType.DoorOpen or BlockType.DoorTopOpen or BlockType.DoorMirrorOpen ||
             t is BlockType.DoorMirrorTopOpen or BlockType.DoorSideOpen or BlockType.DoorSideTopOpen or
             BlockType.DoorSideMirrorOpen or BlockType.DoorSideMirrorTopOpen;

    public static bool IsDoorTop(BlockType t) =>
        t is BlockType.DoorTop or BlockType.DoorTopOpen or BlockType.DoorMirrorTop or BlockType.DoorMirrorTopOpen or
             BlockType.DoorSideTop or BlockType.DoorSideTopOpen or BlockType.DoorSideMirrorTop or BlockType.DoorSideMirrorTopOpen;

    public static bool IsDoorMirror(BlockType t) =>
        t is BlockType.DoorMirror or BlockType.DoorMirrorOpen or BlockType.DoorMirrorTop or BlockType.DoorMirrorTopOpen or
             BlockType.DoorSideMirror or BlockType.DoorSideMirrorOpen or BlockType.DoorSideMirrorTop or BlockType.DoorSideMirrorTopOpen;

    public static bool IsDoorSide(BlockType t) =>
        t is BlockType.DoorSide or BlockType.DoorSideOpen or BlockType.DoorSideTop or BlockType.DoorSideTopOpen or
             BlockType.DoorSideMirror or BlockType.DoorSideMirrorOpen or BlockType.DoorSideMirrorTop or BlockType.DoorSideMirrorTopOpen;

    /// <summary>
    /// Swaps only the open flag and keeps half, mirror and side; non-doors pass through. Top and
    /// bottom halves are separate IDs, so toggling one half leaves the other as it was.
    /// </summary>
    public static BlockType DoorToggled(BlockType t) => t switch
    {
        BlockType.Door => BlockType.DoorOpen, BlockType.DoorOpen => BlockType.Door,
        BlockType.DoorTop => BlockType.DoorTopOpen, BlockType.DoorTopOpen => BlockType.DoorTop,
        BlockType.DoorMirror => BlockType.DoorMirrorOpen, BlockType.DoorMirrorOpen => BlockType.DoorMirror,
        BlockType.DoorMirrorTop => BlockType.DoorMirrorTopOpen, BlockType.DoorMirrorTopOpen => BlockType.DoorMirrorTop,
        BlockType.DoorSide => BlockType.DoorSideOpen, BlockType.DoorSideOpen => BlockType.DoorSide,
        BlockType.DoorSideTop => BlockType.DoorSideTopOpen, BlockType.DoorSideTopOpen => BlockType.DoorSideTop,
        BlockType.DoorSideMirror => BlockType.DoorSideMirrorOpen, BlockType.DoorSideMirrorOpen => BlockType.DoorSideMirror,
        BlockType.DoorSideMirrorTop => BlockType.DoorSideMirrorTopOpen, BlockType.DoorSideMirrorTopOpen => BlockType.DoorSideMirrorTop,
        _ => t,
    };

    /// <summary>
    /// Sets the mirror flag to the given value rather than flipping it, and keeps open, top and
    /// side; non-doors pass through.
    /// </summary>
    public static BlockType DoorWithMirror(BlockType t, bool mirror) => t switch
    {
        BlockType.Door or BlockType.DoorMirror => mirror ? BlockType.DoorMirror : BlockType.Door,
        BlockType.DoorOpen or BlockType.DoorMirrorOpen => mirror ? BlockType.DoorMirrorOpen : BlockType.DoorOpen,
        BlockType.DoorTop or BlockType.DoorMirrorTop => mirror ? BlockType.DoorMirrorTop : BlockType.DoorTop,
        BlockType.DoorTopOpen or BlockType.DoorMirrorTopOpen => mirror ? BlockType.DoorMirrorTopOpen : BlockType.DoorTopOpen,
        BlockType.DoorSide or BlockType.DoorSideMirror => mirror ? BlockType.DoorSideMirror : BlockType.DoorSide,
        BlockType.DoorSideOpen or BlockType.DoorSideMirrorOpen => mirror ? BlockType.DoorSideMirrorOpen : BlockType.DoorSideOpen,
        BlockType.DoorSideTop or BlockType.DoorSideMirrorTop => mirror ? BlockType.DoorSideMirrorTop : BlockType.DoorSideTop,
        BlockType.DoorSideTopOpen or BlockType.DoorSideMirrorTopOpen => mirror ? BlockType.DoorSideMirrorTopOpen : BlockType.DoorSideTopOpen,
        _ => t,
    };

    /// <summary>
    /// Sets the open flag to the given value; unlike DoorToggled, the result does not depend on the
    /// current state.
    /// </summary>
    public static BlockType DoorWithOpen(BlockType t, bool open) => t switch
    {
        BlockType.Door or BlockType.DoorOpen => open ? BlockType.DoorOpen : BlockType.Door,
        BlockType.DoorTop or BlockType.DoorTopOpen => open ? BlockType.DoorTopOpen : BlockType.DoorTop,
        BlockType.DoorMirror or BlockType.DoorMirrorOpen => open ? BlockType.DoorMirrorOpen : BlockType.DoorMirror,
        BlockType.DoorMirrorTop or BlockType.DoorMirrorTopOpen => open ? BlockType.DoorMirrorTopOpen : BlockType.DoorMirrorTop,
        BlockType.DoorSide or BlockType.DoorSideOpen => open ? BlockType.DoorSideOpen : BlockType.DoorSide,
        BlockType.DoorSideTop or BlockType.DoorSideTopOpen => open ? BlockType.DoorSideTopOpen : BlockType.DoorSideTop,
        BlockType.DoorSideMirror or BlockType.DoorSideMirrorOpen => open ? BlockType.DoorSideMirrorOpen : BlockType.DoorSideMirror,
        BlockType.DoorSideMirrorTop or BlockType.DoorSideMirrorTopOpen => open ? BlockType.DoorSideMirrorTopOpen : BlockType.DoorSideMirrorTop,
        _ => t,
    };

    public static bool IsRail(BlockType type) => type is BlockType.Rail or BlockType.RailTerminal;
    /// <summary>
    /// Chests and cargo carts.
    /// </summary>
    public static bool IsStorage(BlockType type) => type is BlockType.Chest or BlockType.CargoCart;

    // Full, opaque cubes that hide the faces of their neighbours.
    public static bool Occludes(BlockType type)
    {
        // Anything not excluded hides its neighbours' faces, so a new see-through or partial block
        // must be added to this list or the faces next to it will be culled. Leaves are not
        // excluded here.
        return type != BlockType.Air &&
            type != BlockType.Torch && !IsRail(type) && type != BlockType.CargoCart &&
            type != BlockType.Water && type != BlockType.Glass && type != BlockType.Ice &&
            type != BlockType.CraftingTable && type != BlockType.Campfire &&
            type != BlockType.Ladder && type != BlockType.Sapling && type != BlockType.NetherPortal &&
            !IsBed(type) && !IsCrop(type) &&
            !IsDoor(type) && !IsPlant(type) && !IsSlab(type) && !IsStairs(type) && !IsVerticalSlab(type) && !IsBeam(type) && !IsRoofSlope(type) && !IsSign(type) &&
            !IsCarpet(type) && type != BlockType.PressurePlate &&
            !IsFence(type) && !IsWall(type) && !IsSpecialtyGlass(type);
    }

    // See-through materials.
    public static bool IsTranslucent(BlockType type) =>
        type is BlockType.Glass or BlockType.Ice || (IsSpecialtyGlass(type) || type is BlockType.NetherPortal);

    /// Oak wood or any of the other log types.
    public static bool IsTreeLog(BlockType type) =>
        type == BlockType.Wood || type is >= BlockType.SpruceLog and <= BlockType.DarkOakLog;

    /// The shared solid-boundary rule for remote and local movement. Open doors,
    /// plants, crops and signs are pass-through.
    public static bool IsSolidCollision(BlockType type) =>
        type is not (BlockType.Air or BlockType.Water or BlockType.Lava or BlockType.Fire or BlockType.Torch or BlockType.NetherPortal or BlockType.Ladder or
            BlockType.Sapling or BlockType.DoorOpen or BlockType.DoorTopOpen or
            BlockType.DoorMirrorOpen or BlockType.DoorMirrorTopOpen or
            BlockType.DoorSideOpen or BlockType.DoorSideTopOpen or
            BlockType.DoorSideMirrorOpen or BlockType.DoorSideMirrorTopOpen) &&
        !IsCrop(type) && !IsPlant(type) && !IsSign(type);

    /// <summary>
    /// Box count when no stair mask is known: 0 for pass-through blocks, 16 for roof pieces in a 4
    /// by 4 grid, 3 for stairs (the solid half plus a plain two-quadrant step), and 1 otherwise.
    /// </summary>
    public static int CollisionBoxCount(BlockType type) =>
        IsSolidCollision(type) ? IsRoofSlope(type) ? 16 : IsStairs(type) ? 3 : 1 : 0;

    /// <summary>
    /// Same as above, except that stairs get one box for the solid half plus one per set quadrant.
    /// Example: outer corner mask 0b0010 gives 2, inner corner 0b1011 gives 4.
    /// </summary>
    public static int CollisionBoxCount(BlockType type, int stairMask) =>
        IsSolidCollision(type) ? IsRoofSlope(type) ? 16
            : IsStairs(type) ? 1 + BitCount4(stairMask) : 1 : 0;

    /// Thin panel bounds of a door along its closed or open side.
    public static Aabb DoorBounds(BlockType type, int x, int y, int z)
    {
        // Panels are 0.18 thick and always span the full cell height; the side, open and mirror
        // flags choose which edge the panel lies on.
        if (IsDoorSide(type))
        {
            // A closed side door stands on the low-X edge.
            if (!IsDoorOpen(type))
                return new Aabb(new System.Numerics.Vector3(x, y, z), new System.Numerics.Vector3(x + 0.18f, y + 1, z + 1));
            // Opened, a side door lies on the low-Z edge, or on the high-Z edge when mirrored.
            if (!IsDoorMirror(type))
                return new Aabb(new System.Numerics.Vector3(x, y, z), new System.Numerics.Vector3(x + 1, y + 1, z + 0.18f));
            return new Aabb(new System.Numerics.Vector3(x, y, z + 1 - 0.18f), new System.Numerics.Vector3(x + 1, y + 1, z + 1));
        }
        // A closed front door stands on the low-Z edge, spanning z to z + 0.18.
        if (!IsDoorOpen(type))
            return new Aabb(new System.Numerics.Vector3(x, y, z), new System.Numerics.Vector3(x + 1, y + 1, z + 0.18f));
        // Opened, a front door lies on the low-X edge, or on the high-X edge when mirrored.
        if (!IsDoorMirror(type))
            return new Aabb(new System.Numerics.Vector3(x, y, z), new System.Numerics.Vector3(x + 0.18f, y + 1, z + 1));
        return new Aabb(new System.Numerics.Vector3(x + 1 - 0.18f, y, z), new System.Numerics.Vector3(x + 1, y + 1, z + 1));
    }

    private static int BitCount4(int value)
    {
        // Only the low four bits, one per quadrant, are counted.
        value &= 0xF;
        return (value & 1) + ((value >> 1) & 1) + ((value >> 2) & 1) + ((value >> 3) & 1);
    }

    /// <summary>
    /// Uses the facing's own mask in place of neighbour data. The mask matters only for stairs and
    /// roofs; other types receive the north mask and ignore it.
    /// </summary>
    public static bool TryGetCollisionBounds(BlockType type, int x, int y, int z, int part, out Aabb box)
    {
        int facing = IsRoofSlope(type) ? RoofFacing(type) : StairFacing(type);
        int ninety = facing switch { 0 => 0b0011, 1 => 0b0110, 2 => 0b1100, _ => 0b1001 };
        // Passes the facing's two-quadrant or two-corner mask as the stairMask argument.
        return TryGetCollisionBounds(type, x, y, z, ninety, part, out box);
    }

    public static bool TryGetCollisionBounds(BlockType type, int x, int y, int z, int stairMask, int part, out Aabb box)
    {
        // Rejects out-of-range parts and every pass-through block, since those have 0 boxes. The
        // valid parts are exactly 0 to CollisionBoxCount(type, stairMask) - 1 for the same mask.
        if (part < 0 || part >= CollisionBoxCount(type, stairMask)) { box = default; return false; }
        // The checks run in order and each one returns, so a type matching several predicates gets
        // the first box; anything unmatched falls through to a full cube.
        if (IsDoor(type))
        {
            box = DoorBounds(type, x, y, z);
            return true;
        }
        // Cargo cart: 0.84 wide, 0.72 high, centred in the cell.
        if (type == BlockType.CargoCart)
        {
            box = new Aabb(new System.Numerics.Vector3(x + 0.08f, y, z + 0.08f), new System.Numerics.Vector3(x + 0.92f, y + 0.72f, z + 0.92f));
            return true;
        }
        // A bottom slab fills the lower half of the cell and a top slab the upper half.
        if (IsSlab(type) && !IsTopSlab(type))
        {
            box = new Aabb(new System.Numerics.Vector3(x, y, z), new System.Numerics.Vector3(x + 1, y + 0.5f, z + 1));
            return true;
        }
        if (IsTopSlab(type))
        {
            box = new Aabb(new System.Numerics.Vector3(x, y + 0.5f, z), new System.Numerics.Vector3(x + 1, y + 1, z + 1));
            return true;
        }
        // Roof pieces become 16 columns in a 4 by 4 grid. Each column is as tall as the highest
        // corner of the roof surface above it, so no column sits below the sloped surface.
        if (IsRoofSlope(type))
        {
            // The low two bits of part choose the X column and the next two the Z row; direction
            // here does not mean facing. Example: part 9 gives column 1 and row 2, covering x 0.25
            // to 0.5 and z 0.5 to 0.75.
            int direction = part & 3;
            int vertical = part >> 2;
            float minimumX = direction * 0.25f;
            float maximumX = minimumX + 0.25f;
            float minimumZ = vertical * 0.25f;
            float maximumZ = minimumZ + 0.25f;
            // Example: a north roof with mask 0b0011 gives height 1 in row 0 and 0.25 in row 3,
            // whose highest corner is at z = 0.75.
            float height = System.Math.Max(System.Math.Max(RoofHeight(stairMask, minimumX, minimumZ),
                    RoofHeight(stairMask, minimumX, maximumZ)),
                System.Math.Max(RoofHeight(stairMask, maximumX, minimumZ),
                    RoofHeight(stairMask, maximumX, maximumZ)));
            // An upside-down roof hangs the same column down from the top of the cell instead of
            // standing it on the floor.
            float y0 = IsUpsideDownRoof(type) ? y + 1 - height : y;
            float y1 = IsUpsideDownRoof(type) ? y + 1 : y + height;
            box = new Aabb(new System.Numerics.Vector3(x + minimumX, y0, z + minimumZ),
                new System.Numerics.Vector3(x + maximumX, y1, z + maximumZ));
            return true;
        }
        // Part 0 is the full-width solid half; the later parts are the set quadrants of the step,
        // taken in bit order.
        if (IsStairs(type))
        {
            bool inverted = IsUpsideDownStairs(type);
            if (part == 0)
            {
                // Upright stairs have the solid half at the bottom; upside-down stairs move it to
                // the top and put the step below it.
                float fullY = inverted ? y + 0.5f : y;
                box = new Aabb(new System.Numerics.Vector3(x, fullY, z), new System.Numerics.Vector3(x + 1, fullY + 0.5f, z + 1));
                return true;
            }
            // Walks the quadrant bits from 0 to 3, counting remainingStep down at each set bit;
            // the bit where it reaches zero is this part's quadrant. Example: mask 0b1011 and part
            // 3 select quadrant 3.
            int stepQuadrant = -1, remainingStep = part - 1;
            for (int candidate = 0; candidate < 4; candidate++)
                if ((stairMask & 1 << candidate) != 0 && remainingStep-- == 0) { stepQuadrant = candidate; break; }
            // Quadrants 1 and 2 lie in the high-X half and quadrants 2 and 3 in the high-Z half,
            // matching the mask bit order.
            float x0 = x + (stepQuadrant is 1 or 2 ? 0.5f : 0f), x1 = x0 + 0.5f;
            float z0 = z + (stepQuadrant >= 2 ? 0.5f : 0f), z1 = z0 + 0.5f;
            float stepY = inverted ? y : y + 0.5f;
            box = new Aabb(new System.Numerics.Vector3(x0, stepY, z0), new System.Numerics.Vector3(x1, stepY + 0.5f, z1));
            return true;
        }
        // A vertical slab keeps full height and fills the half of the cell named by its facing:
        // north keeps low Z, east high X, south high Z and west low X.
        if (IsVerticalSlab(type))
        {
            float x0 = x, x1 = x + 1, z0 = z, z1 = z + 1;
            switch (VerticalSlabFacing(type))
            {
                case 0: z1 = z + 0.5f; break;
                case 1: x0 = x + 0.5f; break;
                case 2: z0 = z + 0.5f; break;
                default: x1 = x + 0.5f; break;
            }
            box = new Aabb(new System.Numerics.Vector3(x0, y, z0), new System.Numerics.Vector3(x1, y + 1, z1));
            return true;
        }
        if (IsBeam(type))
        {
            // A half-thick beam centred in the cell, running the full length
            // of its own axis.
            switch (BeamAxis(type))
            {
                // Axis 0 runs along X and axis 2 along Z; axis 1, like any other value, gives the
                // vertical post.
                case 0: box = new Aabb(new System.Numerics.Vector3(x, y + 0.25f, z + 0.25f), new System.Numerics.Vector3(x + 1, y + 0.75f, z + 0.75f)); break;
                case 2: box = new Aabb(new System.Numerics.Vector3(x + 0.25f, y + 0.25f, z), new System.Numerics.Vector3(x + 0.75f, y + 0.75f, z + 1)); break;
                default: box = new Aabb(new System.Numerics.Vector3(x + 0.25f, y, z + 0.25f), new System.Numerics.Vector3(x + 0.75f, y + 1, z + 0.75f)); break;
            }
            return true;
        }
        // Bed halves use north-local bounds rotated by BedPartBounds: 0.045 to 0.955 across, full
        // length, and a head at BedHeight that stands taller than the 0.405 foot.
        if (IsBedHalf(type))
        {
            var bounds = BedPartBounds(type, 0.045f, 0.955f, 0f, IsBedHead(type) ? BedHeight : 0.405f, 0f, 1f);
            // BedPartBounds returns cell-local coordinates, so the block position is added to both
            // corners.
            var origin = new System.Numerics.Vector3(x, y, z);
            box = new Aabb(origin + bounds.Min, origin + bounds.Max);
            return true;
        }
        // The single-block Bed is a fixed box that is not rotated by facing, inset by BedSideInset
        // on X and BedEndInset on Z.
        if (type == BlockType.Bed)
        {
            box = new Aabb(new System.Numerics.Vector3(x + BedSideInset, y, z + BedEndInset), new System.Numerics.Vector3(x + 1 - BedSideInset, y + BedHeight, z + 1 - BedEndInset));
            return true;
        }
        // Campfire: a low box 0.28 high, inset 0.09 on each side.
        if (type == BlockType.Campfire)
        {
            box = new Aabb(new System.Numerics.Vector3(x + 0.09f, y, z + 0.09f), new System.Numerics.Vector3(x + 0.91f, y + 0.28f, z + 0.91f));
            return true;
        }
        // Pressure plate: one sixteenth of a block high and inset one sixteenth on each side.
        if (type == BlockType.PressurePlate)
        {
            box = new Aabb(new System.Numerics.Vector3(x + 0.0625f, y, z + 0.0625f), new System.Numerics.Vector3(x + 1 - 0.0625f, y + 0.0625f, z + 1 - 0.0625f));
            return true;
        }
        // Carpet covers the whole floor of the cell and is one sixteenth high.
        if (IsCarpet(type))
        {
            box = new Aabb(new System.Numerics.Vector3(x, y, z), new System.Numerics.Vector3(x + 1, y + 0.0625f, z + 1));
            return true;
        }
        // Fences and walls collide 1.5 blocks high, reaching 0.5 above the cell they stand in.
        if (IsFence(type) || IsWall(type))
        {
            box = new Aabb(new System.Numerics.Vector3(x, y, z), new System.Numerics.Vector3(x + 1, y + 1.5f, z + 1));
            return true;
        }
        // Every other colliding block, including furnaces, glass and leaves, is a full unit cube.
        box = new Aabb(new System.Numerics.Vector3(x, y, z), new System.Numerics.Vector3(x + 1, y + 1, z + 1));
        return true;
    }

    /// <summary>
    /// Shorthand for part 0 with the facing-derived mask, which is enough for single-box blocks and
    /// for the solid half of a stair.
    /// </summary>
    public static bool TryGetCollisionBounds(BlockType type, int x, int y, int z, out Aabb box) =>
        TryGetCollisionBounds(type, x, y, z, 0, out box);

    /// <summary>
    /// True for the single Bed block and for all eight directional halves.
    /// </summary>
    public static bool IsBed(BlockType type) => type == BlockType.Bed || IsBedHalf(type);

    public static bool IsBedHalf(BlockType type) =>
        type is >= BlockType.BedFootNorth and <= BlockType.BedHeadWest;

    /// <summary>
    /// BedDirection takes the offset from BedFootNorth modulo 4 for both ranges. The head range
    /// must therefore start a multiple of four IDs after BedFootNorth and keep the same direction
    /// order.
    /// </summary>
    public static bool IsBedHead(BlockType type) => type is >= BlockType.BedHeadNorth and <= BlockType.BedHeadWest;

    /// <summary>
    /// Picks the foot half from a horizontal direction. The larger axis wins; positive x gives east
    /// and negative gives west, positive z gives south and anything else north. Unlike
    /// FurnaceFacing and SignFacing, positive z here gives south.
    /// </summary>
    public static BlockType BedFootFacing(float x, float z) =>
        MathF.Abs(x) > MathF.Abs(z) ? (x > 0 ? BlockType.BedFootEast : BlockType.BedFootWest)
        : z > 0 ? BlockType.BedFootSouth : BlockType.BedFootNorth;

    // Bed direction within the foot and head ranges: 0 = -Z, 1 = +X,
    // 2 = +Z, 3 = -X.
    private static int BedDirection(BlockType type) => (type - BlockType.BedFootNorth) & 3;

    /// <summary>
    /// Keeps the direction and swaps foot for head, or head for foot, by adding the direction to
    /// the other range's north ID. Example: BedHeadEast (direction 1) becomes BedFootNorth + 1.
    /// </summary>
    public static BlockType OtherBedHalf(BlockType type) =>
        (BlockType)((int)(IsBedHead(type) ? BlockType.BedFootNorth : BlockType.BedHeadNorth) + BedDirection(type));

    /// <summary>
    /// Offset from this half to its partner. The foot steps one block along the bed direction to
    /// reach the head, and the head steps back. Example: an east bed gives (1, 0, 0) from the foot
    /// and (-1, 0, 0) from the head.
    /// </summary>
    public static Vector3i BedPartnerOffset(BlockType type)
    {
        var (dx, dz) = BedDirection(type) switch { 1 => (1, 0), 2 => (0, 1), 3 => (-1, 0), _ => (0, -1) };
        int sign = IsBedHead(type) ? -1 : 1;
        return new Vector3i(dx * sign, 0, dz * sign);
    }

    /// North-local bed geometry, rotated for the piece's direction. x spans
    /// the bed width; length runs along the foot-to-head axis.
    public static Aabb BedPartBounds(BlockType type, float x0, float x1,
        float y0, float y1, float length0, float length1)
    {
        // Direction 0 flips length so that length 0 lies on the high-Z edge. East maps length onto
        // X and width onto Z, south keeps length along Z, and west flips length along X. Example:
        // a north piece with length 0 to 0.4 covers z 0.6 to 1.
        return BedDirection(type) switch
        {
            0 => new Aabb(new System.Numerics.Vector3(x0, y0, 1 - length1), new System.Numerics.Vector3(x1, y1, 1 - length0)), // -Z
            1 => new Aabb(new System.Numerics.Vector3(length0, y0, x0), new System.Numerics.Vector3(length1, y1, x1)), // +X
            2 => new Aabb(new System.Numerics.Vector3(x0, y0, length0), new System.Numerics.Vector3(x1, y1, length1)), // +Z
            _ => new Aabb(new System.Numerics.Vector3(1 - length1, y0, x0), new System.Numerics.Vector3(1 - length0, y1, x1)), // -X
        };
    }

    /// <summary>
    /// Blocks that let light pass: air, water, fire, every kind of glass, ice, carpets, pressure
    /// plates, campfires, saplings, the portal, plants, crops, signs, ladders and open doors. Lava,
    /// furnaces and closed doors are not in this list.
    /// </summary>
    public static bool LightTransparent(BlockType type) =>
        type is BlockType.Air or BlockType.Water or BlockType.Fire or BlockType.Glass or BlockType.Ice || IsSpecialtyGlass(type) ||
             IsCarpet(type) || type is BlockType.PressurePlate or BlockType.Campfire or BlockType.Sapling or BlockType.NetherPortal ||
             IsCrop(type) || IsPlant(type) || IsSign(type) || type is BlockType.Ladder ||
             type is BlockType.DoorOpen or BlockType.DoorTopOpen or BlockType.DoorMirrorOpen or BlockType.DoorMirrorTopOpen or
                 BlockType.DoorSideOpen or BlockType.DoorSideTopOpen or BlockType.DoorSideMirrorOpen or BlockType.DoorSideMirrorTopOpen;

    /// <summary>
    /// Opacity is all or nothing: 0 for transparent blocks, leaves and beds, and LightOpaque (15)
    /// for the rest, including slabs, stairs and closed doors.
    /// </summary>
    public static int LightOpacity(BlockType type) =>
        LightTransparent(type) || IsLeaves(type) || IsBed(type) ? 0 : LightOpaque;

    /// <summary>
    /// Light given off: Glowstone at the maximum LightOpaque, lava and torches 14, lit furnaces 13,
    /// fire and campfires 12, the portal 11, and everything else 0, unlit furnaces included.
    /// </summary>
    public static int LightEmission(BlockType type) => type switch
    {
        BlockType.Glowstone => LightOpaque,
        BlockType.Lava => 14,
        BlockType.Torch => 14,
        BlockType.Fire or BlockType.Campfire => 12,
        BlockType.NetherPortal => 11,
        BlockType.FurnaceLit or BlockType.FurnaceEastLit or BlockType.FurnaceSouthLit or BlockType.FurnaceWestLit => 13,
        _ => 0,
    };

    public static bool IsClimbable(BlockType type) => type == BlockType.Ladder;

    /// <summary>
    /// Maps a mushroom item to its first growth stage; any other item yields Air, which marks it as
    /// not a mushroom.
    /// </summary>
    public static BlockType MushroomStart(ItemType item) => item switch
    {
        ItemType.RedMushroom => BlockType.RedMushroomStart,
        ItemType.BrownMushroom => BlockType.BrownMushroomStart,
        _ => BlockType.Air,
    };

    public static bool IsMushroomStart(BlockType type) =>
        type is BlockType.RedMushroomStart or BlockType.BrownMushroomStart;

    public static bool IsGrownMushroom(BlockType type) =>
        type is BlockType.RedMushroomGrown or BlockType.BrownMushroomGrown;

    /// <summary>
    /// Only bare Dirt works, so grass and farmland fail, and any direct sky stops growth. This is
    /// the rule MushroomPlantingHint describes.
    /// </summary>
    public static bool CanGrowMushroom(BlockType substrate, bool hasDirectSky) =>
        substrate == BlockType.Dirt && !hasDirectSky;

    /// <summary>
    /// Mushroom start and grown stages count as crops, so crop handling in Occludes,
    /// LightTransparent and IsSolidCollision applies to them; the plain RedMushroom and
    /// BrownMushroom are plants instead.
    /// </summary>
    public static bool IsCrop(BlockType type) =>
        IsMushroomStart(type) || IsGrownMushroom(type) ||
        type is BlockType.Wheat0 or BlockType.Wheat1 or BlockType.Wheat2 or
            BlockType.Carrot0 or BlockType.Carrot1 or BlockType.Carrot2 or
            BlockType.Beet0 or BlockType.Beet1 or BlockType.Beet2 or
            BlockType.Potato0 or BlockType.Potato1 or BlockType.Potato2 or
            BlockType.Watermelon0 or BlockType.Watermelon1 or BlockType.Watermelon2;

    /// <summary>
    /// Final stages only: stage 2 of each field crop and the grown mushrooms.
    /// </summary>
    public static bool IsMatureCrop(BlockType type) =>
        IsGrownMushroom(type) ||
        type is BlockType.Wheat2 or BlockType.Carrot2 or BlockType.Beet2 or
            BlockType.Potato2 or BlockType.Watermelon2;

    /// <summary>
    /// Advances one stage. Final stages and non-crops come back unchanged, so repeated calls stop
    /// at maturity. Field crops take two steps from stage 0; mushrooms take one.
    /// </summary>
    public static BlockType NextCropStage(BlockType type) => type switch
    {
        BlockType.RedMushroomStart => BlockType.RedMushroomGrown,
        BlockType.BrownMushroomStart => BlockType.BrownMushroomGrown,
        BlockType.Wheat0 => BlockType.Wheat1,
        BlockType.Wheat1 => BlockType.Wheat2,
        BlockType.Carrot0 => BlockType.Carrot1,
        BlockType.Carrot1 => BlockType.Carrot2,
        BlockType.Beet0 => BlockType.Beet1,
        BlockType.Beet1 => BlockType.Beet2,
        BlockType.Potato0 => BlockType.Potato1,
        BlockType.Potato1 => BlockType.Potato2,
        BlockType.Watermelon0 => BlockType.Watermelon1,
        BlockType.Watermelon1 => BlockType.Watermelon2,
        _ => type,
    };

    /// <summary>
    /// Only Fire hurts on contact, for 3; lava and campfires deal 0 here.
    /// </summary>
    public static int ContactDamage(BlockType type) => type == BlockType.Fire ? 3 : 0;
}
