/*
 * Defines the shared value types that stored and sent game data uses: enumerations for tools,
 * items, mobs, terrain generators, world types, underground biomes, weather, settlements and
 * submission outcomes, plus fixed world dimensions, a block mask and a non-player owner ID. Most
 * enums number their members implicitly from zero in declaration order, so a member's value comes
 * from its position. Inserting, removing or reordering a member shifts every later value, while
 * appending at the end leaves existing values intact. The explicit underlying types (ushort, byte)
 * cap how many members an enum can hold. In every enum here the first member is zero, which is
 * also what an unassigned field of that type reads as.
 */
namespace Alritix;

/// <summary>
/// No underlying type is given, so the values are int; None is 0 and is what a default ToolKind
/// reads as.
/// </summary>
public enum ToolKind
{
    None,
    Pickaxe,
    Shovel,
    Axe,
    Sword,
    Hoe
}

/// <summary>
/// Stored as ushort and numbered 0 upward in declaration order: None is 0, and ArchitectsChisel,
/// the last member, is 397. Appending new members after it is the only change that keeps every
/// existing stored value pointing at the same item.
/// </summary>
public enum ItemType : ushort
{
    None,
    Grass,
    Dirt,
    Stone,
    Sand,
    Wood,
    Leaves,
    Glowstone,
    Torch,
    Water,
    Furnace,
    Lava,
    Fire,
    Coal,
    IronRaw,
    IronIngot,
    WoodPickaxe,
    WoodShovel,
    WoodAxe,
    StonePickaxe,
    StoneShovel,
    StoneAxe,
    StoneSword,
    IronPickaxe,
    IronShovel,
    IronAxe,
    IronSword,
    WoodSword,
    CraftingTable,
    FineWood,
    Glass,
    Door,
    IronHelmet,
    IronChestplate,
    IronLeggings,
    IronBoots,
    Chest,
    Ladder,
    Bow,
    Arrow,
    Farmland,
    Seeds,
    Wheat,
    Bread,
    Apple,
    WoodHoe,
    StoneHoe,
    IronHoe,
    RawCopper,
    RawGold,
    Diamond,
    CopperIngot,
    GoldIngot,
    CopperPickaxe,
    CopperShovel,
    CopperAxe,
    CopperSword,
    CopperHoe,
    GoldPickaxe,
    GoldShovel,
    GoldAxe,
    GoldSword,
    GoldHoe,
    DiamondPickaxe,
    DiamondShovel,
    DiamondAxe,
    DiamondSword,
    DiamondHoe,
    Sprout,
    MossyCobblestone,
    Gravel,
    StoneBricks,
    NetherPortal,
    SmoothStone,
    GoldBlock,
    IronBlock,
    Bricks,
    Obsidian,
    Bookshelf,
    Dandelion,
    Poppy,
    RedMushroom,
    BrownMushroom,
    WoolWhite,
    WoolOrange,
    WoolMagenta,
    WoolLightBlue,
    WoolYellow,
    WoolLime,
    WoolPink,
    WoolGray,
    WoolLightGray,
    WoolCyan,
    WoolPurple,
    WoolBlue,
    WoolBrown,
    WoolGreen,
    WoolRed,
    WoolBlack,
    StoneSlab,
    Sign,
    Porkchop,
    Mutton,
    String,
    SpiderEye,
    RedDye,
    YellowDye,
    Shield,
    WoodHelmet,
    WoodChestplate,
    WoodLeggings,
    WoodBoots,
    StoneHelmet,
    StoneChestplate,
    StoneLeggings,
    StoneBoots,
    CopperHelmet,
    CopperChestplate,
    CopperLeggings,
    CopperBoots,
    GoldHelmet,
    GoldChestplate,
    GoldLeggings,
    GoldBoots,
    DiamondHelmet,
    DiamondChestplate,
    DiamondLeggings,
    DiamondBoots,
    RawPorkchop,
    RawMutton,
    DungeonKey,
    RawBeef,
    Steak,
    Leather,
    CartographyTable,
    Map,
    Boat,
    Ship,
    LeatherHelmet,
    LeatherChestplate,
    LeatherLeggings,
    LeatherBoots,
    Bed,
    ConcreteWhite,
    ConcreteOrange,
    ConcreteMagenta,
    ConcreteLightBlue,
    ConcreteYellow,
    ConcreteLime,
    ConcretePink,
    ConcreteGray,
    ConcreteLightGray,
    ConcreteCyan,
    ConcretePurple,
    ConcreteBlue,
    ConcreteBrown,
    ConcreteGreen,
    ConcreteRed,
    ConcreteBlack,
    ConcretePowderWhite,
    ConcretePowderOrange,
    ConcretePowderMagenta,
    ConcretePowderLightBlue,
    ConcretePowderYellow,
    ConcretePowderLime,
    ConcretePowderPink,
    ConcretePowderGray,
    ConcretePowderLightGray,
    ConcretePowderCyan,
    ConcretePowderPurple,
    ConcretePowderBlue,
    ConcretePowderBrown,
    ConcretePowderGreen,
    ConcretePowderRed,
    ConcretePowderBlack,
    Terracotta,
    TerracottaWhite,
    TerracottaOrange,
    TerracottaMagenta,
    TerracottaLightBlue,
    TerracottaYellow,
    TerracottaLime,
    TerracottaPink,
    TerracottaGray,
    TerracottaLightGray,
    TerracottaCyan,
    TerracottaPurple,
    TerracottaBlue,
    TerracottaBrown,
    TerracottaGreen,
    TerracottaRed,
    TerracottaBlack,
    GlazedWhite,
    GlazedOrange,
    GlazedMagenta,
    GlazedLightBlue,
    GlazedYellow,
    GlazedLime,
    GlazedPink,
    GlazedGray,
    GlazedLightGray,
    GlazedCyan,
    GlazedPurple,
    GlazedBlue,
    GlazedBrown,
    GlazedGreen,
    GlazedRed,
    GlazedBlack,
    StainedGlassWhite,
    StainedGlassOrange,
    StainedGlassMagenta,
    StainedGlassLightBlue,
    StainedGlassYellow,
    StainedGlassLime,
    StainedGlassPink,
    StainedGlassGray,
    StainedGlassLightGray,
    StainedGlassCyan,
    StainedGlassPurple,
    StainedGlassBlue,
    StainedGlassBrown,
    StainedGlassGreen,
    StainedGlassRed,
    StainedGlassBlack,
    CarpetWhite,
    CarpetOrange,
    CarpetMagenta,
    CarpetLightBlue,
    CarpetYellow,
    CarpetLime,
    CarpetPink,
    CarpetGray,
    CarpetLightGray,
    CarpetCyan,
    CarpetPurple,
    CarpetBlue,
    CarpetBrown,
    CarpetGreen,
    CarpetRed,
    CarpetBlack,
    SpruceLog,
    BirchLog,
    JungleLog,
    AcaciaLog,
    DarkOakLog,
    SprucePlanks,
    BirchPlanks,
    JunglePlanks,
    AcaciaPlanks,
    DarkOakPlanks,
    Sandstone,
    SmoothSandstone,
    ChiseledSandstone,
    QuartzBlock,
    QuartzPillar,
    ChiseledQuartz,
    Granite,
    PolishedGranite,
    Diorite,
    PolishedDiorite,
    Andesite,
    PolishedAndesite,
    CobblestoneWall,
    MossyCobblestoneWall,
    OakFence,
    SpruceFence,
    BirchFence,
    JungleFence,
    AcaciaFence,
    DarkOakFence,
    Marble,
    PolishedMarble,
    MarbleTiles,
    Limestone,
    PolishedLimestone,
    LimestoneBricks,
    Slate,
    PolishedSlate,
    SlateTiles,
    ClayRoofTiles,
    SlateRoofTiles,
    WoodenRoofTiles,
    MudBricks,
    DeepslateBricks,
    BlackstoneBricks,
    Calcite,
    Tuff,
    Dripstone,
    Basalt,
    SmoothBasalt,
    Parquet,
    HerringboneWood,
    MosaicStone,
    CheckerboardTiles,
    CopperRoofTiles,
    DarkPrismarineRoofTiles,
    BrickRoofTiles,
    SandstoneRoofTiles,
    MossyRoofTiles,
    IronPanels,
    CopperPanels,
    WoodWallPanels,
    SteelBlock,
    HazardBlock,
    Vent,
    Grate,
    CorrugatedMetal,
    TintedGlass,
    FrostedGlass,
    OakSlab,
    CobblestoneSlab,
    BrickSlab,
    SandstoneSlab,
    QuartzSlab,
    MarbleSlab,
    LimestoneSlab,
    SlateSlab,
    OakStairs,
    CobblestoneStairs,
    BrickStairs,
    SandstoneStairs,
    QuartzStairs,
    MarbleStairs,
    LimestoneStairs,
    SlateStairs,
    OakVerticalSlab,
    CobblestoneVerticalSlab,
    BrickVerticalSlab,
    SandstoneVerticalSlab,
    QuartzVerticalSlab,
    MarbleVerticalSlab,
    LimestoneVerticalSlab,
    SlateVerticalSlab,
    OakBeam,
    SpruceBeam,
    BirchBeam,
    JungleBeam,
    AcaciaBeam,
    DarkOakBeam,
    ClayRoofSlope,
    SlateRoofSlope,
    WoodenRoofSlope,
    CopperRoofSlope,
    PrismarineRoofSlope,
    BrickRoofSlope,
    SandstoneRoofSlope,
    MossyRoofSlope,
    Carrot,
    Beetroot,
    Potato,
    Watermelon,
    CarrotSeeds,
    BeetSeeds,
    PotatoSeeds,
    WatermelonSeeds,
    Snow,
    Ice,
    AutumnLeaves,
    Honeycomb,
    CarityOrb,
    ScoutGlider,
    EmptyBucket,
    LavaBucket,
    Charcoal,
    WateringCan,
    FilledWateringCan,
    /// <summary>
    /// These nine members are consecutive, so WateringCan9 is 366 and WateringCan1 is 374, and the
    /// value rises as the trailing digit falls. Keeping them adjacent and in this order preserves
    /// that one-step relation between neighbours.
    /// </summary>
    WateringCan9,
    WateringCan8,
    WateringCan7,
    WateringCan6,
    WateringCan5,
    WateringCan4,
    WateringCan3,
    WateringCan2,
    WateringCan1,
    MushroomStew,
    PorkRoast,
    BeefPie,
    Hopper,
    SluiceGate,
    FilterBasket,
    Rail,
    RailTerminal,
    CargoCart,
    HomeCompass,
    Lantern,
    LiftStop,
    LiftPlatform,
    FishingRod,
    RawRiverFish,
    CookedRiverFish,
    PressurePlate,
    MasonryBench,
    StoneTrim,
    StonePillar,
    CarvedStonePanel,
    Campfire,
    ArchitectsChisel,
    Stick,
    Paper,
    Emerald,
    Bone,
    Acorn,
    RoyalCrownLost
}

/// <summary>The kinds of mob the world can spawn.</summary>
public enum MobSpecies : byte
{
    /// <summary>
    /// Byte-backed and implicitly numbered: Zombie is 0 and MountainEagleNest is 79. That leaves
    /// 176 more values before the byte limit of 255.
    /// </summary>
    Zombie,
    Spider,
    Pig,
    Sheep,
    Cow,
    Hollow,
    Bird,
    Fish,
    SporeProwler,
    Shardback,
    Ashwing,
    SiegeGnawer,
    Wayfarer,
    SheepHerder,
    Cat,
    CinderHound,
    Latch,
    Snuffer,
    Stormcaller,
    Quill,
    Draybeast,
    Deepmaw,
    Glimmer,
    AcornRunner,
    Ribbonwing,
    BarkDrummer,
    MossBadger,
    CanopyGlider,
    ReedCricket,
    PuddleSkater,
    MarshTurtle,
    GlassDragonfly,
    Mudhopper,
    Dustroller,
    PrairieBison,
    RockGoat,
    StripeSkunk,
    Bristleback,
    RiverDolphin,
    SunningSeal,
    KelpDancer,
    CleanerShrimp,
    MoonJelly,
    HouseGecko,
    CellarRoach,
    ChimneySwift,
    LichenMillipede,
    PebbleMouse,
    DuneSifter,
    Bellwether,
    Threshhare,
    Bramblehart,
    Rimehorn,
    Seamnose,
    Rook,
    EmberScorpion,
    DuneKite,
    FrostPtarmigan,
    BlindCaveNewt,
    DewdropSnail,
    Sunscale,
    Kilnback,
    Echojaw,
    Cairnhand,
    Miregraft,
    Airloom,
    Frostlace,
    Tillermoth,
    Hushowl,
    Broodbloom,
    EchoBat,
    InkletOctopus,
    PrairieDog,
    LeafcutterAnt,
    SuncrestPeafowl,
    Bee,
    Elio,
    Skeleton,
    MountainEagle,
    MountainEagleNest
}

/// <summary>
/// Heightmap terrain generators.
/// </summary>
public enum TerrainGeneratorKind
{
    /// <summary>
    /// Classic is 0, so a default TerrainGeneratorKind selects it.
    /// </summary>
    Classic,
    Diffusion
}

/// <summary>
/// How a world is generated.
/// </summary>
public enum WorldType
{
    /// <summary>
    /// Alritix is 0 and is the value an unset WorldType takes.
    /// </summary>
    Alritix,
    PlainSurvival,
    Flat
}

/// <summary>The underground biome assigned to a column.
/// <see cref="Standard"/> is ordinary exposed-stone caves.</summary>
public enum UndergroundBiomeType
{
    /// <summary>
    /// Standard is 0, so a default value means ordinary caves; the other ten members follow as 1 to
    /// 10, ending at SunkenCaverns.
    /// </summary>
    Standard,
    DripstoneCaverns,
    CrystalCaverns,
    VolcanicDepths,
    FungalGrottoes,
    IceCaves,
    MarbleCaves,
    LimestoneHollows,
    SlateChasms,
    ObsidianRifts,
    SunkenCaverns
}

public static class VoxelDimensions
{
    public const int Size = 16;
    /// <summary>
    /// MinY is below zero, so subtracting MinY turns a y coordinate into a zero-based offset: y =
    /// -64 gives 0 and y = 319 gives 383.
    /// </summary>
    public const int MinY = -64;
    public const int MaxY = 319;
    /// <summary>
    /// Counts an inclusive range: 319 - (-64) + 1 = 384. The +1 counts both ends; without it the
    /// top layer at MaxY would fall outside the range.
    /// </summary>
    public const int Height = MaxY - MinY + 1;
    /// <summary>
    /// 0x03FF sets the low 10 bits, so ANDing a ushort with it keeps values 0 to 1023 and clears
    /// the top 6 bits.
    /// </summary>
    public const ushort BlockMask = 0x03FF;
}

/// <summary>The live weather kinds. <see cref="Clear"/> is the resting state.</summary>
public enum WeatherKind : byte
{
    /// <summary>
    /// Byte-backed; Clear is 0, so a default WeatherKind is the resting state.
    /// </summary>
    Clear,
    Rain,
    Snow,
    Fog,
    Thunderstorm,
}

/// <summary>The kinds of world-placed settlement. Values are wire-stable.</summary>
public enum SettlementKind : byte
{
    /// <summary>
    /// By position, FrontierCamp is 0 and FarmingVillage is 1.
    /// </summary>
    FrontierCamp,
    FarmingVillage,
    /// <summary>
    /// Set explicitly to 3, so no member has the value 2. A byte of 2 cast to this type gives an
    /// unnamed value without error, and a member added after RuinedCamp without its own value would
    /// take 4.
    /// </summary>
    RuinedCamp = 3,
}

/// <summary>
/// Worldweaver acceptance outcomes.
/// </summary>
public enum WorldweaverSubmissionOutcome
{
    /// <summary>
    /// Rejected is 0, so an outcome that is never assigned reads as Rejected; Recorded, Accepted
    /// and Conflicted follow as 1 to 3.
    /// </summary>
    Rejected,
    Recorded,
    Accepted,
    Conflicted
}

/// <summary>Named owner IDs that aren't a player.</summary>
public static class SettlementIds
{
    /// <summary>The settlement holds its own ground.</summary>
    public const int NeutralOwner = -100;
}
