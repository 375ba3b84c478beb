/*
 * Maps every item type to the fixed facts the rest of the game reads about it, using lookups only;
 * the class keeps no mutable state of its own. Name, BlockFor, LegacyItemIndex, Kind, Tier,
 * FoodValue and ArmorSlotFor are switch tables. The 16-colour families and the watering-can fill
 * states are worked out by arithmetic on consecutive enum values before any table is consulted.
 * Other queries build on those tables: IsBlock and Color go through BlockFor, Defense combines the
 * armor slot with Tier, and the melee chain feeds AttackCooldown and AttackDamage into MeleeHit
 * and then CombatHit. WearArmor and CopyArmorWear are the only members that write anything, and
 * they change arrays owned by the caller, indexed by item value.
 */
namespace Alritix;

/// <summary>Item definitions (names, placeable blocks, durability, combat, farming, lore items).</summary>
public static class Items
{
    public const int Count = 408;

    /// <summary>
    /// Cells the object an item places covers, as offsets from its target cell, indexed by
    /// ItemType. Every object covers its own cell; a door's two halves are each checked on theirs.
    /// </summary>
    public static readonly Vector3i[][] ItemDeltas = Enumerable.Repeat(new[] { new Vector3i(0, 0, 0) }, Count).ToArray();

    /// <summary>
    /// Number of pours a full can holds. The fill level is stored in the item type itself: ten
    /// depleted item values cover 1..10 pours left, and the plain WateringCan is the zero-pour
    /// state. This value therefore sets both the range WateringCanPours accepts and the count Name
    /// shows.
    /// </summary>
    public const int WateringCanCapacity = 10;

    /// <summary>
    /// Number of uses an armor piece survives. WearArmor breaks a piece on the use that takes its
    /// counter to 100, which is the 100th use. CopyArmorWear caps loaded counters at 99, so no
    /// piece arrives already broken.
    /// </summary>
    public const int ArmorDurability = 100;
    /// <summary>
    /// On this 100-point scale a full bar covers three dodges at 30 each (90) with 10 left over, or
    /// two heavy axe swings at 44 each from AttackStaminaCost.
    /// </summary>
    public const float MaxStamina = 100f;
    public const float StaminaRegenPerSecond = 28f;
    public const float StaminaRegenDelay = 0.65f;
    public const float DodgeStaminaCost = 30f;
    /// <summary>
    /// At 16, six blocks fit in a full bar (96). The extra damage share removed while blocking
    /// comes from BlockReduction, which is 0.65 for a Shield and 0 for any other item.
    /// </summary>
    public const float BlockStaminaCost = 16f;
    public const float HeavyHoldSeconds = 0.42f;
    public const float ParryWindowSeconds = 0.18f;
    public const float ComboWindowSeconds = 0.72f;
    /// <summary>
    /// BowDamage and BowSpeed clamp charge to 0..1, and this value is that upper bound. A half draw
    /// gives 3 + 3.5 = 6.5 damage, which rounds to even as 6, at speed 20. A full draw gives 10 and
    /// 26.
    /// </summary>
    public const float BowMaxDraw = 1f;

    /// <summary>
    /// Raw item value that ends the colour run BlockFor maps by offset. It is compared against
    /// (int)i, so it has to be moved whenever items are added before it.
    /// </summary>
    private const int LastRangedBlockItem = 308;

    public static bool IsWatercraft(ItemType item)
        => item is ItemType.Boat or ItemType.Ship;

    /// <summary>Watering can pours remaining, -1 for non-can (full capacity can = WateringCanCapacity).</summary>
    public static int WateringCanPours(ItemType item)
    {
        // The plain can counts as zero pours left. Name therefore skips the numbered label and
        // uses the plain table entry for it.
        if (item == ItemType.WateringCan) return 0;
        // The ten depleted states are treated as consecutive values starting at
        // WateringCanDepleted9, and d is the offset into that run.
        int d = item - ItemType.FilledWateringCan;
        // Items outside that run, which includes every item that is not a can, report -1.
        if (d is < 0 or > 9) return -1;
        // Offset 0 is the fullest state: WateringCanDepleted9 gives 10 - 0 = 10 pours, and offset
        // 9 gives 1.
        return WateringCanCapacity - d;
    }

    /// <summary>
    /// Inclusive range test, so it assumes the 16 wool items run consecutively from white to black
    /// in the order of WoolColorNames. BlockFor relies on the same offset to pick the block.
    /// </summary>
    public static bool IsWoolItem(ItemType i) => i >= ItemType.WoolWhite && i <= ItemType.WoolBlack;

    /// <summary>
    /// Inverse of WateringCanPours for 0..10: pours 10 gives WateringCanDepleted9 + 0, pours 1
    /// gives WateringCanDepleted9 + 9, and 0 gives the plain can. Values outside 0..10 land outside
    /// the depleted run, where WateringCanPours answers -1.
    /// </summary>
    public static ItemType WateringCanWithPours(int pours)
        => pours == 0 ? ItemType.WateringCan : (ItemType)((int)ItemType.FilledWateringCan + WateringCanCapacity - pours);

    /// <summary>
    /// Builds the display name in priority order: a can with pours left, then each 16-colour family
    /// by range and offset into WoolColorNames, then a fixed table. Some labels differ from the
    /// member name: Stone reads Cobblestone and SmoothStone reads Stone, matching the blocks
    /// BlockFor places for them.
    /// </summary>
    public static string Name(ItemType i)
    {
        // Only cans with a count above zero get the numbered label. The plain can (0) and non-cans
        // (-1) continue, and the plain can is then named by the table below.
        int wPours = WateringCanPours(i);
        if (wPours > 0) return $"Watering Can ({wPours}/{WateringCanCapacity})";
        // Each family below indexes WoolColorNames by its offset from its own white member. For
        // example, the item three past WhiteConcreteItem reads Light Blue Concrete.
        if (IsWoolItem(i))
            return WoolColorNames[i - ItemType.WoolWhite] + " Wool";
        if (i >= ItemType.ConcreteWhite && i <= ItemType.ConcreteBlack)
            return WoolColorNames[i - ItemType.ConcreteWhite] + " Concrete";
        if (i >= ItemType.ConcretePowderWhite && i <= ItemType.ConcretePowderBlack)
            return WoolColorNames[i - ItemType.ConcretePowderWhite] + " Concrete Powder";
        if (i >= ItemType.TerracottaWhite && i <= ItemType.TerracottaBlack)
            return WoolColorNames[i - ItemType.TerracottaWhite] + " Terracotta";
        if (i >= ItemType.GlazedWhite && i <= ItemType.GlazedBlack)
            return WoolColorNames[i - ItemType.GlazedWhite] + " Glazed Terracotta";
        if (i >= ItemType.StainedGlassWhite && i <= ItemType.StainedGlassBlack)
            return WoolColorNames[i - ItemType.StainedGlassWhite] + " Stained Glass";
        if (i >= ItemType.CarpetWhite && i <= ItemType.CarpetBlack)
            return WoolColorNames[i - ItemType.CarpetWhite] + " Carpet";
        // Items with no arm here, such as Grass, Torch or Shield, fall through to ToString and
        // show the bare enum identifier. A new item without an entry therefore still gets a name
        // instead of an exception.
        return i switch
        {
            ItemType.Boat => "Boat (River Skiff)",
            ItemType.Ship => "Large Ship",
            ItemType.Bed => "Bed",
            ItemType.WateringCan => "Watering Can",
            ItemType.EmptyBucket => "Empty Bucket",
            ItemType.LavaBucket => "Lava Bucket",
            ItemType.Charcoal => "Charcoal",
            ItemType.Water => "Water Bucket",
            ItemType.Terracotta => "Terracotta",
            ItemType.SpruceLog => "Spruce Log",
            ItemType.BirchLog => "Birch Log",
            ItemType.JungleLog => "Jungle Log",
            ItemType.AcaciaLog => "Acacia Log",
            ItemType.DarkOakLog => "Dark Oak Log",
            ItemType.SprucePlanks => "Spruce Planks",
            ItemType.BirchPlanks => "Birch Planks",
            ItemType.JunglePlanks => "Jungle Planks",
            ItemType.AcaciaPlanks => "Acacia Planks",
            ItemType.DarkOakPlanks => "Dark Oak Planks",
            ItemType.Sandstone => "Sandstone",
            ItemType.SmoothSandstone => "Smooth Sandstone",
            ItemType.ChiseledSandstone => "Chiseled Sandstone",
            ItemType.QuartzBlock => "Quartz Block",
            ItemType.QuartzPillar => "Quartz Pillar",
            ItemType.ChiseledQuartz => "Chiseled Quartz Block",
            ItemType.Granite => "Granite",
            ItemType.PolishedGranite => "Polished Granite",
            ItemType.Diorite => "Diorite",
            ItemType.PolishedDiorite => "Polished Diorite",
            ItemType.Andesite => "Andesite",
            ItemType.PolishedAndesite => "Polished Andesite",
            ItemType.CobblestoneWall => "Cobblestone Wall",
            ItemType.MossyCobblestoneWall => "Mossy Cobblestone Wall",
            ItemType.OakFence => "Oak Fence",
            ItemType.SpruceFence => "Spruce Fence",
            ItemType.BirchFence => "Birch Fence",
            ItemType.JungleFence => "Jungle Fence",
            ItemType.AcaciaFence => "Acacia Fence",
            ItemType.DarkOakFence => "Dark Oak Fence",
            ItemType.Marble => "Marble",
            ItemType.PolishedMarble => "Polished Marble",
            ItemType.MarbleTiles => "Marble Tiles",
            ItemType.Limestone => "Limestone",
            ItemType.PolishedLimestone => "Polished Limestone",
            ItemType.LimestoneBricks => "Limestone Bricks",
            ItemType.Slate => "Slate",
            ItemType.PolishedSlate => "Polished Slate",
            ItemType.SlateTiles => "Slate Tiles",
            ItemType.ClayRoofTiles => "Clay Roof Tiles",
            ItemType.SlateRoofTiles => "Slate Roof Tiles",
            ItemType.WoodenRoofTiles => "Wooden Roof Tiles",
            ItemType.MudBricks => "Mud Bricks",
            ItemType.DeepslateBricks => "Deepslate Bricks",
            ItemType.BlackstoneBricks => "Blackstone Bricks",
            ItemType.Calcite => "Calcite",
            ItemType.Tuff => "Tuff",
            ItemType.Dripstone => "Dripstone Block",
            ItemType.Basalt => "Basalt",
            ItemType.SmoothBasalt => "Smooth Basalt",
            ItemType.Parquet => "Parquet Flooring",
            ItemType.HerringboneWood => "Herringbone Wood",
            ItemType.MosaicStone => "Mosaic Stone",
            ItemType.CheckerboardTiles => "Checkerboard Tiles",
            ItemType.CopperRoofTiles => "Copper Roof Tiles",
            ItemType.DarkPrismarineRoofTiles => "Dark Prismarine Roof Tiles",
            ItemType.BrickRoofTiles => "Brick Roof Tiles",
            ItemType.SandstoneRoofTiles => "Sandstone Roof Tiles",
            ItemType.MossyRoofTiles => "Mossy Roof Tiles",
            ItemType.IronPanels => "Iron Panels",
            ItemType.CopperPanels => "Copper Panels",
            ItemType.WoodWallPanels => "Wood Wall Panels",
            ItemType.SteelBlock => "Steel Block",
            ItemType.HazardBlock => "Hazard Block",
            ItemType.Vent => "Vent",
            ItemType.Grate => "Metal Grate",
            ItemType.CorrugatedMetal => "Corrugated Metal",
            ItemType.TintedGlass => "Tinted Glass",
            ItemType.FrostedGlass => "Frosted Glass",
            ItemType.OakSlab => "Oak Slab",
            ItemType.CobblestoneSlab => "Cobblestone Slab",
            ItemType.BrickSlab => "Brick Slab",
            ItemType.SandstoneSlab => "Sandstone Slab",
            ItemType.QuartzSlab => "Quartz Slab",
            ItemType.MarbleSlab => "Marble Slab",
            ItemType.LimestoneSlab => "Limestone Slab",
            ItemType.SlateSlab => "Slate Slab",
            ItemType.OakStairs => "Oak Stairs",
            ItemType.CobblestoneStairs => "Cobblestone Stairs",
            ItemType.BrickStairs => "Brick Stairs",
            ItemType.SandstoneStairs => "Sandstone Stairs",
            ItemType.QuartzStairs => "Quartz Stairs",
            ItemType.MarbleStairs => "Marble Stairs",
            ItemType.LimestoneStairs => "Limestone Stairs",
            ItemType.SlateStairs => "Slate Stairs",
            ItemType.OakVerticalSlab => "Oak Vertical Slab",
            ItemType.CobblestoneVerticalSlab => "Cobblestone Vertical Slab",
            ItemType.BrickVerticalSlab => "Brick Vertical Slab",
            ItemType.SandstoneVerticalSlab => "Sandstone Vertical Slab",
            ItemType.QuartzVerticalSlab => "Quartz Vertical Slab",
            ItemType.MarbleVerticalSlab => "Marble Vertical Slab",
            ItemType.LimestoneVerticalSlab => "Limestone Vertical Slab",
            ItemType.SlateVerticalSlab => "Slate Vertical Slab",
            ItemType.OakBeam => "Oak Beam / Post",
            ItemType.SpruceBeam => "Spruce Beam / Post",
            ItemType.BirchBeam => "Birch Beam / Post",
            ItemType.JungleBeam => "Jungle Beam / Post",
            ItemType.AcaciaBeam => "Acacia Beam / Post",
            ItemType.DarkOakBeam => "Dark Oak Beam / Post",
            ItemType.ClayRoofSlope => "Clay Roof Slope",
            ItemType.SlateRoofSlope => "Slate Roof Slope",
            ItemType.WoodenRoofSlope => "Wooden Roof Slope",
            ItemType.CopperRoofSlope => "Copper Roof Slope",
            ItemType.PrismarineRoofSlope => "Dark Prismarine Roof Slope",
            ItemType.BrickRoofSlope => "Brick Roof Slope",
            ItemType.SandstoneRoofSlope => "Sandstone Roof Slope",
            ItemType.MossyRoofSlope => "Mossy Roof Slope",
            ItemType.Carrot => "Carrot",
            ItemType.Beetroot => "Beetroot",
            ItemType.Potato => "Potato",
            ItemType.Watermelon => "Watermelon",
            ItemType.CarrotSeeds => "Carrot Seeds",
            ItemType.BeetSeeds => "Beet Seeds",
            ItemType.PotatoSeeds => "Potato Seeds",
            ItemType.WatermelonSeeds => "Watermelon Seeds",
            ItemType.Snow => "Snow",
            ItemType.Ice => "Ice",
            ItemType.AutumnLeaves => "Autumn Leaves",
            ItemType.Honeycomb => "Honeycomb",
            ItemType.CarityOrb => "Carity",
            ItemType.ScoutGlider => "Scout Glider",
            ItemType.Stone => "Cobblestone",
            ItemType.Coal => "Coal",
            ItemType.IronRaw => "Raw Iron",
            ItemType.IronIngot => "Iron Ingot",
            ItemType.WoodPickaxe => "Wooden Pickaxe",
            ItemType.WoodShovel => "Wooden Shovel",
            ItemType.WoodAxe => "Wooden Axe",
            ItemType.WoodSword => "Wooden Sword",
            ItemType.StonePickaxe => "Stone Pickaxe",
            ItemType.StoneShovel => "Stone Shovel",
            ItemType.StoneAxe => "Stone Axe",
            ItemType.StoneSword => "Stone Sword",
            ItemType.IronPickaxe => "Iron Pickaxe",
            ItemType.IronShovel => "Iron Shovel",
            ItemType.IronAxe => "Iron Axe",
            ItemType.IronSword => "Iron Sword",
            ItemType.CraftingTable => "Crafting Table",
            ItemType.Campfire => "Campfire",
            ItemType.ArchitectsChisel => "Architect’s Chisel",
            ItemType.FineWood => "Fine Wood",
            ItemType.Glass => "Glass",
            ItemType.Door => "Door",
            ItemType.PressurePlate => "Pressure Plate",
            ItemType.MasonryBench => "Masonry Bench",
            ItemType.StoneTrim => "Stone Trim",
            ItemType.StonePillar => "Stone Pillar",
            ItemType.CarvedStonePanel => "Carved Stone Panel",
            ItemType.IronHelmet => "Iron Helmet",
            ItemType.IronChestplate => "Iron Chestplate",
            ItemType.IronLeggings => "Iron Leggings",
            ItemType.IronBoots => "Iron Boots",
            ItemType.Chest => "Chest",
            ItemType.Hopper => "Hopper",
            ItemType.Rail => "Rail",
            ItemType.RailTerminal => "Rail Terminal",
            ItemType.CargoCart => "Cargo Cart",
            ItemType.LiftStop => "Lift Stop",
            ItemType.LiftPlatform => "Lift Platform",
            ItemType.SluiceGate => "Sluice Gate",
            ItemType.FilterBasket => "Filter Basket",
            ItemType.Ladder => "Ladder",
            ItemType.Bow => "Bow",
            ItemType.FishingRod => "Fishing Rod",
            ItemType.RawRiverFish => "Raw River Fish",
            ItemType.CookedRiverFish => "Cooked River Fish",
            ItemType.Arrow => "Arrow",
            ItemType.Farmland => "Farmland",
            ItemType.Seeds => "Wheat Seeds",
            ItemType.Wheat => "Wheat",
            ItemType.Bread => "Bread",
            ItemType.MushroomStew => "Mushroom Stew",
            ItemType.PorkRoast => "Pork Roast",
            ItemType.BeefPie => "Beef Pie",
            ItemType.Apple => "Apple",
            ItemType.WoodHoe => "Wooden Hoe",
            ItemType.StoneHoe => "Stone Hoe",
            ItemType.IronHoe => "Iron Hoe",
            ItemType.RawCopper => "Raw Copper",
            ItemType.RawGold => "Raw Gold",
            ItemType.Diamond => "Diamond",
            ItemType.CopperIngot => "Copper Ingot",
            ItemType.GoldIngot => "Gold Ingot",
            ItemType.CopperPickaxe => "Copper Pickaxe",
            ItemType.CopperShovel => "Copper Shovel",
            ItemType.CopperAxe => "Copper Axe",
            ItemType.CopperSword => "Copper Sword",
            ItemType.CopperHoe => "Copper Hoe",
            ItemType.GoldPickaxe => "Golden Pickaxe",
            ItemType.GoldShovel => "Golden Shovel",
            ItemType.GoldAxe => "Golden Axe",
            ItemType.GoldSword => "Golden Sword",
            ItemType.GoldHoe => "Golden Hoe",
            ItemType.DiamondPickaxe => "Diamond Pickaxe",
            ItemType.DiamondShovel => "Diamond Shovel",
            ItemType.DiamondAxe => "Diamond Axe",
            ItemType.DiamondSword => "Diamond Sword",
            ItemType.DiamondHoe => "Diamond Hoe",
            ItemType.Sprout => "Oak Sapling",
            ItemType.MossyCobblestone => "Mossy Cobblestone",
            ItemType.Gravel => "Gravel",
            ItemType.StoneBricks => "Stone Bricks",
            ItemType.NetherPortal => "Nether Portal",
            ItemType.SmoothStone => "Stone",
            ItemType.GoldBlock => "Block of Gold",
            ItemType.IronBlock => "Block of Iron",
            ItemType.Bricks => "Bricks",
            ItemType.Obsidian => "Obsidian",
            ItemType.Bookshelf => "Bookshelf",
            ItemType.Dandelion => "Dandelion",
            ItemType.Poppy => "Poppy",
            ItemType.RedMushroom => "Red Mushroom",
            ItemType.BrownMushroom => "Brown Mushroom",
            ItemType.StoneSlab => "Stone Slab",
            ItemType.Sign => "Sign",
            ItemType.Porkchop => "Cooked Porkchop",
            ItemType.Mutton => "Cooked Lambchop",
            ItemType.RawPorkchop => "Raw Porkchop",
            ItemType.RawMutton => "Raw Lambchop",
            ItemType.DungeonKey => "Dungeon Key",
            ItemType.RawBeef => "Raw Beef",
            ItemType.Steak => "Steak",
            ItemType.Leather => "Leather",
            ItemType.LeatherHelmet => "Leather Cap",
            ItemType.LeatherChestplate => "Leather Tunic",
            ItemType.LeatherLeggings => "Leather Pants",
            ItemType.LeatherBoots => "Leather Boots",
            ItemType.CartographyTable => "Cartography Table",
            ItemType.Map => "Map",
            ItemType.HomeCompass => "Home Compass",
            ItemType.String => "String",
            ItemType.SpiderEye => "Spider Eye",
            ItemType.RedDye => "Red Dye",
            ItemType.YellowDye => "Yellow Dye",
            ItemType.WoodHelmet => "Wooden Helmet",
            ItemType.WoodChestplate => "Wooden Chestplate",
            ItemType.WoodLeggings => "Wooden Leggings",
            ItemType.WoodBoots => "Wooden Boots",
            ItemType.StoneHelmet => "Stone Helmet",
            ItemType.StoneChestplate => "Stone Chestplate",
            ItemType.StoneLeggings => "Stone Leggings",
            ItemType.StoneBoots => "Stone Boots",
            ItemType.CopperHelmet => "Copper Helmet",
            ItemType.CopperChestplate => "Copper Chestplate",
            ItemType.CopperLeggings => "Copper Leggings",
            ItemType.CopperBoots => "Copper Boots",
            ItemType.GoldHelmet => "Golden Helmet",
            ItemType.GoldChestplate => "Golden Chestplate",
            ItemType.GoldLeggings => "Golden Leggings",
            ItemType.GoldBoots => "Golden Boots",
            ItemType.DiamondHelmet => "Diamond Helmet",
            ItemType.DiamondChestplate => "Diamond Chestplate",
            ItemType.DiamondLeggings => "Diamond Leggings",
            ItemType.DiamondBoots => "Diamond Boots",
            _ => i.ToString()
        };
    }

    /// <summary>
    /// Shared by every 16-colour family in Name. The index is the item's offset from that family's
    /// white member, so this order has to match the enum order of every family.
    /// </summary>
    private static readonly string[] WoolColorNames =
    {
        "White", "Orange", "Magenta", "Light Blue",
        "Yellow", "Lime", "Pink", "Gray",
        "Light Gray", "Cyan", "Purple", "Blue",
        "Brown", "Green", "Red", "Black",
    };

    /// <summary>Placeable block for this item, or <see cref="BlockType.Air"/> if none.</summary>
    public static BlockType BlockFor(ItemType i)
    {
        // Wool maps by offset: the item n past WhiteWoolItem places Blocks.Wool + n. The block run
        // must therefore be in the same colour order as the item run.
        if (IsWoolItem(i)) return BlockType.WoolWhite + (ushort)(i - ItemType.WoolWhite);
        // Every raw item value from WhiteConcreteItem through LastRangedBlockItem maps by one
        // shared offset from Blocks.Concrete. All coloured families in that span must lie in the
        // same order, with no gaps, in both enums. Adding an item inside the span shifts the block
        // chosen for every item after it.
        if (i >= ItemType.ConcreteWhite && (int)i <= LastRangedBlockItem)
            return BlockType.ConcreteWhite + (ushort)(i - ItemType.ConcreteWhite);
        // Items that match neither range nor an arm get Air, which IsBlock reads as not placeable.
        // Directional blocks always come back as one fixed variant (SignNorth, the North stairs,
        // vertical slabs and roofs, the X beams); BlockFor never chooses another.
        return i switch
        {
            ItemType.Grass => BlockType.Grass,
            ItemType.Dirt => BlockType.Dirt,
            ItemType.Stone => BlockType.Cobblestone,
            ItemType.Sand => BlockType.Sand,
            ItemType.Wood => BlockType.Wood,
            ItemType.Leaves => BlockType.Leaves,
            ItemType.Glowstone => BlockType.Glowstone,
            ItemType.Torch => BlockType.Torch,
            ItemType.Water => BlockType.Water,
            ItemType.Furnace => BlockType.Furnace,
            ItemType.Lava => BlockType.Lava,
            ItemType.Fire => BlockType.Fire,
            ItemType.CraftingTable => BlockType.CraftingTable,
            ItemType.Campfire => BlockType.Campfire,
            ItemType.FineWood => BlockType.FineWood,
            ItemType.Glass => BlockType.Glass,
            ItemType.Door => BlockType.Door,
            ItemType.PressurePlate => BlockType.PressurePlate,
            ItemType.MasonryBench => BlockType.MasonryBench,
            ItemType.StoneTrim => BlockType.StoneTrim,
            ItemType.StonePillar => BlockType.StonePillar,
            ItemType.CarvedStonePanel => BlockType.CarvedStonePanel,
            ItemType.Chest => BlockType.Chest,
            ItemType.Hopper => BlockType.Hopper,
            ItemType.Rail => BlockType.Rail,
            ItemType.RailTerminal => BlockType.RailTerminal,
            ItemType.CargoCart => BlockType.CargoCart,
            ItemType.LiftStop => BlockType.LiftStop,
            ItemType.LiftPlatform => BlockType.LiftPlatform,
            ItemType.SluiceGate => BlockType.SluiceGate,
            ItemType.FilterBasket => BlockType.FilterBasket,
            ItemType.Ladder => BlockType.Ladder,
            ItemType.Farmland => BlockType.Farmland,
            ItemType.MossyCobblestone => BlockType.MossyCobblestone,
            ItemType.Gravel => BlockType.Gravel,
            ItemType.StoneBricks => BlockType.StoneBricks,
            ItemType.NetherPortal => BlockType.NetherPortal,
            ItemType.SmoothStone => BlockType.Stone,
            ItemType.GoldBlock => BlockType.GoldBlock,
            ItemType.IronBlock => BlockType.IronBlock,
            ItemType.Bricks => BlockType.Bricks,
            ItemType.Obsidian => BlockType.Obsidian,
            ItemType.Bookshelf => BlockType.Bookshelf,
            ItemType.Dandelion => BlockType.Dandelion,
            ItemType.Poppy => BlockType.Poppy,
            ItemType.RedMushroom => BlockType.RedMushroom,
            ItemType.BrownMushroom => BlockType.BrownMushroom,
            ItemType.StoneSlab => BlockType.SlabStone,
            ItemType.Sign => BlockType.SignNorth,
            ItemType.CartographyTable => BlockType.CartographyTable,
            ItemType.Bed => BlockType.Bed,
            ItemType.Snow => BlockType.Snow,
            ItemType.Ice => BlockType.Ice,
            ItemType.AutumnLeaves => BlockType.AutumnLeaves,
            ItemType.Honeycomb => BlockType.Honeycomb,
            ItemType.OakSlab => BlockType.OakSlab,
            ItemType.CobblestoneSlab => BlockType.CobblestoneSlab,
            ItemType.BrickSlab => BlockType.BrickSlab,
            ItemType.SandstoneSlab => BlockType.SandstoneSlab,
            ItemType.QuartzSlab => BlockType.QuartzSlab,
            ItemType.MarbleSlab => BlockType.MarbleSlab,
            ItemType.LimestoneSlab => BlockType.LimestoneSlab,
            ItemType.SlateSlab => BlockType.SlateSlab,
            ItemType.OakStairs => BlockType.OakStairsNorth,
            ItemType.CobblestoneStairs => BlockType.CobblestoneStairsNorth,
            ItemType.BrickStairs => BlockType.BrickStairsNorth,
            ItemType.SandstoneStairs => BlockType.SandstoneStairsNorth,
            ItemType.QuartzStairs => BlockType.QuartzStairsNorth,
            ItemType.MarbleStairs => BlockType.MarbleStairsNorth,
            ItemType.LimestoneStairs => BlockType.LimestoneStairsNorth,
            ItemType.SlateStairs => BlockType.SlateStairsNorth,
            ItemType.OakVerticalSlab => BlockType.OakVerticalSlabNorth,
            ItemType.CobblestoneVerticalSlab => BlockType.CobblestoneVerticalSlabNorth,
            ItemType.BrickVerticalSlab => BlockType.BrickVerticalSlabNorth,
            ItemType.SandstoneVerticalSlab => BlockType.SandstoneVerticalSlabNorth,
            ItemType.QuartzVerticalSlab => BlockType.QuartzVerticalSlabNorth,
            ItemType.MarbleVerticalSlab => BlockType.MarbleVerticalSlabNorth,
            ItemType.LimestoneVerticalSlab => BlockType.LimestoneVerticalSlabNorth,
            ItemType.SlateVerticalSlab => BlockType.SlateVerticalSlabNorth,
            ItemType.OakBeam => BlockType.OakBeamX,
            ItemType.SpruceBeam => BlockType.SpruceBeamX,
            ItemType.BirchBeam => BlockType.BirchBeamX,
            ItemType.JungleBeam => BlockType.JungleBeamX,
            ItemType.AcaciaBeam => BlockType.AcaciaBeamX,
            ItemType.DarkOakBeam => BlockType.DarkOakBeamX,
            ItemType.ClayRoofSlope => BlockType.ClayRoofNorth,
            ItemType.SlateRoofSlope => BlockType.SlateRoofNorth,
            ItemType.WoodenRoofSlope => BlockType.WoodenRoofNorth,
            ItemType.CopperRoofSlope => BlockType.CopperRoofNorth,
            ItemType.PrismarineRoofSlope => BlockType.PrismarineRoofNorth,
            ItemType.BrickRoofSlope => BlockType.BrickRoofNorth,
            ItemType.SandstoneRoofSlope => BlockType.SandstoneRoofNorth,
            ItemType.MossyRoofSlope => BlockType.MossyRoofNorth,
            _ => BlockType.Air
        };
    }

    /// <summary>
    /// An item is placeable exactly when BlockFor returns something other than Air, so Color
    /// depends on this too. Each call runs BlockFor's range checks and table again.
    /// </summary>
    public static bool IsBlock(ItemType i) => BlockFor(i) != BlockType.Air;

    /// <summary>Texture name for this item, or null if it has none.</summary>
    public static string? ModernTextureName(ItemType i) => i switch
    {
        ItemType.Bed => "bed",
        ItemType.Coal => "coal",
        ItemType.IronRaw => "raw_iron",
        ItemType.IronIngot => "iron_ingot",
        ItemType.WoodPickaxe => "wooden_pickaxe",
        ItemType.WoodShovel => "wooden_shovel",
        ItemType.WoodAxe => "wooden_axe",
        ItemType.WoodSword => "wooden_sword",
        ItemType.WoodHoe => "wooden_hoe",
        ItemType.StonePickaxe => "stone_pickaxe",
        ItemType.StoneShovel => "stone_shovel",
        ItemType.StoneAxe => "stone_axe",
        ItemType.StoneSword => "stone_sword",
        ItemType.StoneHoe => "stone_hoe",
        ItemType.IronPickaxe => "iron_pickaxe",
        ItemType.IronShovel => "iron_shovel",
        ItemType.IronAxe => "iron_axe",
        ItemType.IronSword => "iron_sword",
        ItemType.IronHoe => "iron_hoe",
        ItemType.RawCopper => "raw_copper",
        ItemType.RawGold => "raw_gold",
        ItemType.Diamond => "diamond",
        ItemType.CopperIngot => "copper_ingot",
        ItemType.CopperPickaxe => "copper_pickaxe",
        ItemType.CopperShovel => "copper_shovel",
        ItemType.CopperAxe => "copper_axe",
        ItemType.CopperSword => "copper_sword",
        ItemType.CopperHoe => "copper_hoe",
        ItemType.GoldIngot => "gold_ingot",
        ItemType.GoldPickaxe => "golden_pickaxe",
        ItemType.GoldShovel => "golden_shovel",
        ItemType.GoldAxe => "golden_axe",
        ItemType.GoldSword => "golden_sword",
        ItemType.GoldHoe => "golden_hoe",
        ItemType.DiamondPickaxe => "diamond_pickaxe",
        ItemType.DiamondShovel => "diamond_shovel",
        ItemType.DiamondAxe => "diamond_axe",
        ItemType.DiamondSword => "diamond_sword",
        ItemType.DiamondHoe => "diamond_hoe",
        ItemType.IronHelmet => "iron_helmet",
        ItemType.IronChestplate => "iron_chestplate",
        ItemType.IronLeggings => "iron_leggings",
        ItemType.IronBoots => "iron_boots",
        ItemType.Bow => "bow",
        ItemType.FishingRod => "fishing_rod",
        ItemType.PressurePlate => "pressure_plate",
        ItemType.RawRiverFish => "raw_river_fish",
        ItemType.CookedRiverFish => "cooked_river_fish",
        ItemType.Arrow => "arrow",
        ItemType.Seeds => "wheat_seeds",
        ItemType.Wheat => "wheat",
        ItemType.Bread => "bread",
        ItemType.Apple => "apple",
        ItemType.Carrot => "carrot",
        ItemType.Beetroot => "beetroot",
        ItemType.Potato => "potato",
        ItemType.Watermelon => "melon_slice",
        ItemType.CarrotSeeds => "carrot",
        ItemType.BeetSeeds => "beetroot_seeds",
        ItemType.PotatoSeeds => "potato",
        ItemType.WatermelonSeeds => "melon_seeds",
        ItemType.Sprout => "oak_sapling",
        ItemType.Porkchop => "cooked_porkchop",
        ItemType.Mutton => "cooked_mutton",
        ItemType.RawPorkchop => "porkchop",
        ItemType.RawMutton => "mutton",
        ItemType.RawBeef => "beef",
        ItemType.Steak => "cooked_beef",
        ItemType.Leather => "leather",
        ItemType.String => "string",
        ItemType.SpiderEye => "spider_eye",
        ItemType.RedDye => "red_dye",
        ItemType.YellowDye => "yellow_dye",
        ItemType.Shield => "shield",
        ItemType.WoodHelmet => "wooden_helmet",
        ItemType.WoodChestplate => "wooden_chestplate",
        ItemType.WoodLeggings => "wooden_leggings",
        ItemType.WoodBoots => "wooden_boots",
        ItemType.StoneHelmet => "stone_helmet",
        ItemType.StoneChestplate => "stone_chestplate",
        ItemType.StoneLeggings => "stone_leggings",
        ItemType.StoneBoots => "stone_boots",
        ItemType.CopperHelmet => "copper_helmet",
        ItemType.CopperChestplate => "copper_chestplate",
        ItemType.CopperLeggings => "copper_leggings",
        ItemType.CopperBoots => "copper_boots",
        ItemType.GoldHelmet => "golden_helmet",
        ItemType.GoldChestplate => "golden_chestplate",
        ItemType.GoldLeggings => "golden_leggings",
        ItemType.GoldBoots => "golden_boots",
        ItemType.DiamondHelmet => "diamond_helmet",
        ItemType.DiamondChestplate => "diamond_chestplate",
        ItemType.DiamondLeggings => "diamond_leggings",
        ItemType.DiamondBoots => "diamond_boots",
        ItemType.LeatherHelmet => "leather_helmet",
        ItemType.LeatherChestplate => "leather_chestplate",
        ItemType.LeatherLeggings => "leather_leggings",
        ItemType.LeatherBoots => "leather_boots",
        _ => null
    };

    /// <summary>
    /// Returns -1 for items with no entry, such as every copper item. IronRaw and IronIngot both
    /// answer 23, so an index does not identify a single item.
    /// </summary>
    public static int LegacyItemIndex(ItemType i) => i switch
    {
        ItemType.Coal => 7,
        ItemType.IronRaw => 23,
        ItemType.IronIngot => 23,
        ItemType.GoldIngot => 39,
        ItemType.Diamond => 55,
        ItemType.WoodSword => 64,
        ItemType.StoneSword => 65,
        ItemType.IronSword => 66,
        ItemType.DiamondSword => 67,
        ItemType.GoldSword => 68,
        ItemType.WoodShovel => 80,
        ItemType.StoneShovel => 81,
        ItemType.IronShovel => 82,
        ItemType.DiamondShovel => 83,
        ItemType.GoldShovel => 84,
        ItemType.WoodPickaxe => 96,
        ItemType.StonePickaxe => 97,
        ItemType.IronPickaxe => 98,
        ItemType.DiamondPickaxe => 99,
        ItemType.GoldPickaxe => 100,
        ItemType.WoodAxe => 112,
        ItemType.StoneAxe => 113,
        ItemType.IronAxe => 114,
        ItemType.DiamondAxe => 115,
        ItemType.GoldAxe => 116,
        ItemType.WoodHoe => 128,
        ItemType.StoneHoe => 129,
        ItemType.IronHoe => 130,
        ItemType.DiamondHoe => 131,
        ItemType.GoldHoe => 132,
        ItemType.IronHelmet => 2,
        ItemType.IronChestplate => 18,
        ItemType.IronLeggings => 34,
        ItemType.IronBoots => 50,
        ItemType.Bow => 21,
        ItemType.Arrow => 24,
        ItemType.Seeds => 9,
        ItemType.Wheat => 25,
        ItemType.Bread => 41,
        ItemType.Apple => 10,
        ItemType.Sprout => 15,
        _ => -1
    };

    /// <summary>
    /// Gives the tool family regardless of material: all six materials of each family map to the
    /// same kind. Anything else, including armor and the Shield, is ToolKind.None. AttackDamage,
    /// AttackReach, AttackCooldown and AttackStaminaCost all branch on this result.
    /// </summary>
    public static ToolKind Kind(ItemType i) => i switch
    {
        ItemType.WoodPickaxe or ItemType.StonePickaxe or ItemType.IronPickaxe
            or ItemType.CopperPickaxe or ItemType.GoldPickaxe or ItemType.DiamondPickaxe => ToolKind.Pickaxe,
        ItemType.WoodShovel or ItemType.StoneShovel or ItemType.IronShovel
            or ItemType.CopperShovel or ItemType.GoldShovel or ItemType.DiamondShovel => ToolKind.Shovel,
        ItemType.WoodAxe or ItemType.StoneAxe or ItemType.IronAxe
            or ItemType.CopperAxe or ItemType.GoldAxe or ItemType.DiamondAxe => ToolKind.Axe,
        ItemType.StoneSword or ItemType.IronSword or ItemType.WoodSword
            or ItemType.CopperSword or ItemType.GoldSword or ItemType.DiamondSword => ToolKind.Sword,
        ItemType.WoodHoe or ItemType.StoneHoe or ItemType.IronHoe
            or ItemType.CopperHoe or ItemType.GoldHoe or ItemType.DiamondHoe => ToolKind.Hoe,
        _ => ToolKind.None
    };

    /// <summary>Tool tier 1 (wood) .. 6 (diamond). 0 means not a tool.</summary>
    public static int Tier(ItemType i) => i switch
    {
        ItemType.WoodPickaxe or ItemType.WoodShovel or ItemType.WoodAxe or ItemType.WoodSword
            or ItemType.WoodHoe or ItemType.WoodHelmet or ItemType.WoodChestplate
            or ItemType.WoodLeggings or ItemType.WoodBoots
            or ItemType.LeatherHelmet or ItemType.LeatherChestplate or ItemType.LeatherLeggings or ItemType.LeatherBoots => 1,
        ItemType.StonePickaxe or ItemType.StoneShovel or ItemType.StoneAxe or ItemType.StoneSword
            or ItemType.StoneHoe or ItemType.StoneHelmet or ItemType.StoneChestplate
            or ItemType.StoneLeggings or ItemType.StoneBoots => 2,
        ItemType.CopperPickaxe or ItemType.CopperShovel or ItemType.CopperAxe or ItemType.CopperSword
            or ItemType.CopperHoe or ItemType.CopperHelmet or ItemType.CopperChestplate
            or ItemType.CopperLeggings or ItemType.CopperBoots => 3,
        ItemType.IronPickaxe or ItemType.IronShovel or ItemType.IronAxe or ItemType.IronSword
            or ItemType.IronHelmet or ItemType.IronChestplate
            or ItemType.IronLeggings or ItemType.IronBoots or ItemType.IronHoe => 4,
        ItemType.GoldPickaxe or ItemType.GoldShovel or ItemType.GoldAxe or ItemType.GoldSword
            or ItemType.GoldHoe or ItemType.GoldHelmet or ItemType.GoldChestplate
            or ItemType.GoldLeggings or ItemType.GoldBoots => 5,
        ItemType.DiamondPickaxe or ItemType.DiamondShovel or ItemType.DiamondAxe or ItemType.DiamondSword
            or ItemType.DiamondHoe or ItemType.DiamondHelmet or ItemType.DiamondChestplate
            or ItemType.DiamondLeggings or ItemType.DiamondBoots => 6,
        _ => 0
    };

    /// <summary>
    /// True only for the five tool families of Kind. Armor has a Tier but does not count as a tool
    /// here.
    /// </summary>
    public static bool IsTool(ItemType i) => Kind(i) != ToolKind.None;

    /// <summary>
    /// An item is food when it has a positive FoodValue, so adding an item to that table is enough
    /// to pass this test.
    /// </summary>
    public static bool IsFood(ItemType i) => FoodValue(i) > 0;

    /// <summary>
    /// Food points per item, with 0 meaning not food. Raw and cooked counterparts differ, for
    /// example RawBeef 1 against Steak 7 and RawRiverFish 2 against CookedRiverFish 6.
    /// </summary>
    public static int FoodValue(ItemType i) => i switch
    {
        ItemType.Apple => 4,
        ItemType.Carrot => 3,
        ItemType.Beetroot => 2,
        ItemType.Potato => 2,
        ItemType.Watermelon => 3,
        ItemType.Bread => 7,
        ItemType.MushroomStew => 9,
        ItemType.PorkRoast => 14,
        ItemType.BeefPie => 19,
        ItemType.Porkchop => 6,
        ItemType.Mutton => 5,
        ItemType.RawPorkchop => 1,
        ItemType.RawMutton => 1,
        ItemType.RawRiverFish => 2,
        ItemType.CookedRiverFish => 6,
        ItemType.RawBeef => 1,
        ItemType.Steak => 7,
        ItemType.SpiderEye => 1,
        _ => 0
    };

    /// <summary>
    /// Each of the seven armor materials maps by piece to one of four slots. Everything else gets
    /// ArmorSlot.None, which IsArmor, Defense, WearArmor and CopyArmorWear all use to skip it.
    /// </summary>
    public static ArmorSlot ArmorSlotFor(ItemType i) => i switch
    {
        ItemType.IronHelmet or ItemType.WoodHelmet or ItemType.StoneHelmet or ItemType.CopperHelmet
            or ItemType.GoldHelmet or ItemType.DiamondHelmet or ItemType.LeatherHelmet => ArmorSlot.Helmet,
        ItemType.IronChestplate or ItemType.WoodChestplate or ItemType.StoneChestplate or ItemType.CopperChestplate
            or ItemType.GoldChestplate or ItemType.DiamondChestplate or ItemType.LeatherChestplate => ArmorSlot.Chest,
        ItemType.IronLeggings or ItemType.WoodLeggings or ItemType.StoneLeggings or ItemType.CopperLeggings
            or ItemType.GoldLeggings or ItemType.DiamondLeggings or ItemType.LeatherLeggings => ArmorSlot.Legs,
        ItemType.IronBoots or ItemType.WoodBoots or ItemType.StoneBoots or ItemType.CopperBoots
            or ItemType.GoldBoots or ItemType.DiamondBoots or ItemType.LeatherBoots => ArmorSlot.Boots,
        _ => ArmorSlot.None
    };

    /// <summary>
    /// The Shield has no slot, so it does not count as armor here.
    /// </summary>
    public static bool IsArmor(ItemType i) => ArmorSlotFor(i) != ArmorSlot.None;

    /// <summary>Applies one use of all equipped armor; returns true and mutates arrays if any piece was equipped.</summary>
    public static bool WearArmor(ItemType[] equipment, int[] wear, out bool broke)
    {
        // The result reports whether any equipped slot held armor, even when nothing broke, so the
        // caller knows the arrays were changed.
        bool changed = false;
        broke = false;
        // equipment is walked slot by slot, but wear is indexed by item value. wear must therefore
        // be at least as long as the largest armor item value. Two equipped pieces of the same
        // item type advance one shared counter.
        for (int si = 0; si < equipment.Length; si++)
        {
            ItemType it = equipment[si];
            // Empty slots and non-armor items are skipped without touching wear.
            if (!IsArmor(it)) continue;
            changed = true;
            int host = (int)it;
            // The counter is incremented before the comparison: a counter at 99 becomes 100, meets
            // ArmorDurability, and the piece breaks on this use.
            if (++wear[host] >= ArmorDurability)
            {
                // The counter is reset so a new piece of the same type starts unworn, and the slot
                // is emptied. Other pieces still take their use in the same call.
                wear[host] = 0;
                equipment[si] = ItemType.None;
                // Once any piece breaks in this pass, broke stays true.
                broke = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Loads wear counters for armor items only. target is zeroed first, so a null or short source
    /// leaves the remaining entries unworn, and non-armor entries always end up 0.
    /// </summary>
    public static void CopyArmorWear(int[]? source, int[] target)
    {
        Array.Clear(target);
        if (source is null) return;
        // Only indices present in both arrays are read. Each index is treated as an item value,
        // the same way WearArmor indexes wear.
        for (int i = 0; i < Math.Min(source.Length, target.Length); i++)
        {
            // Clamping to 0..99 removes negative counters and keeps every loaded piece at least
            // one use away from breaking.
            if (IsArmor((ItemType)i))
                target[i] = Math.Clamp(source[i], 0, ArmorDurability - 1);
        }
    }

    /// <summary>
    /// Material scale for armor defense. Iron is the 1.0 reference, and tier 0 (not armor) gives 0,
    /// so Defense is 0 for anything that is not armor.
    /// </summary>
    private static float ArmorTierMul(int tier) => tier switch
    {
        1 => 0.5f,
        2 => 0.65f,
        3 => 0.8f,
        4 => 1f,
        5 => 1.1f,
        6 => 1.35f,
        _ => 0f
    };

    /// <summary>Fraction of incoming damage mitigated by this armor piece.</summary>
    public static float Defense(ItemType i)
    {
        // For a full set the slot bases add up to 0.61, with the chest counting most.
        float slotBase = ArmorSlotFor(i) switch
        {
            ArmorSlot.Helmet => 0.10f,
            ArmorSlot.Chest => 0.25f,
            ArmorSlot.Legs => 0.18f,
            ArmorSlot.Boots => 0.08f,
            _ => 0f
        };
        // Examples: an iron chestplate gives 0.25 x 1.0 = 0.25, a diamond one 0.25 x 1.35 =
        // 0.3375, and a leather cap 0.10 x 0.5 = 0.05. Leather shares tier 1 with wood, so both
        // give the same defense.
        return slotBase * ArmorTierMul(Tier(i));
    }

    /// <summary>Extra reduction while actively blocking with a shield in the off-hand.</summary>
    public static float BlockReduction(ItemType i) => i == ItemType.Shield ? 0.65f : 0f;

    /// <summary>Damage per swing against a mob (tools only; fists do 1).</summary>
    public static float AttackDamage(ItemType i)
    {
        // Only the five tool families scale with tier. Anything else, including the Shield and
        // armor, hits for 1 like an empty hand.
        ToolKind k = Kind(i);
        if (k == ToolKind.None) return 1f;
        int tier = Tier(i);
        // Each family loses a fixed step per tier below diamond. An iron sword (tier 4) does 6 - 2
        // x 0.8 = 4.4, an iron axe 4 - 2 x 0.5 = 3, and an iron pickaxe 2 - 2 x 0.2 = 1.6. Gold
        // (tier 5) outdamages iron because Tier ranks gold above iron.
        float baseDamage = k switch
        {
            ToolKind.Sword => 6f - (6 - tier) * 0.8f, // diamond 6 .. wood 2
            ToolKind.Axe => 4f - (6 - tier) * 0.5f, // diamond 4 .. wood 1.5
            _ => 2f - (6 - tier) * 0.2f, // pickaxe/shovel/hoe: blunt weapons
        };
        // Returned unrounded; MeleeHit applies the recharge scale and does the rounding.
        return baseDamage;
    }

    /// <summary>
    /// Reach depends only on the tool family, not the tier. Swords reach farthest at 4.0, and items
    /// that are not tools reach 3.0.
    /// </summary>
    public static float AttackReach(ItemType i) => Kind(i) switch
    {
        ToolKind.Sword => 4.0f,
        ToolKind.Axe => 3.4f,
        ToolKind.None => 3.0f,
        _ => 3.2f
    };

    /// <summary>
    /// Full recharge time used by MeleeHit. Items that are not tools recharge fastest at 0.25 s and
    /// the axe slowest at 0.90 s. Every value is positive, so MeleeHit never divides by zero.
    /// </summary>
    public static float AttackCooldown(ItemType i) => Kind(i) switch
    {
        ToolKind.Sword => 0.55f,
        ToolKind.Axe => 0.90f,
        ToolKind.None => 0.25f,
        _ => 0.35f
    };

    /// <summary>
    /// Heavy moves skip the light-attack table: they cost 44 with an axe and 38 with anything else.
    /// On the 100-point bar that allows two heavy axe swings (88) but not three.
    /// </summary>
    public static float AttackStaminaCost(ItemType i, CombatMove move)
    {
        if (move == CombatMove.Heavy)
            return Kind(i) == ToolKind.Axe ? 44f : 38f;
        // Light moves cost 18 with a sword, 28 with an axe, and 10 with all other items, tools or
        // not.
        return Kind(i) switch
        {
            ToolKind.Sword => 18f,
            ToolKind.Axe => 28f,
            _ => 10f,
        };
    }

    /// <summary>
    /// Heavy recovery is 1.55 times the cooldown, so an axe's 0.90 s becomes 1.395 s. Light moves
    /// use the plain cooldown.
    /// </summary>
    public static float AttackRecovery(ItemType i, CombatMove move)
        => AttackCooldown(i) * (move == CombatMove.Heavy ? 1.55f : 1f);

    /// <summary>Swing damage: scales with how long it has been since the last swing (0.35x instant .. 1x fully recharged, +25% on crit).</summary>
    public static (int Dmg, bool Crit) MeleeHit(ItemType held, double secondsSinceLastAttack)
    {
        // Charge is the elapsed time as a fraction of this item's cooldown.
        float recharge = AttackCooldown(held);
        // The value is clamped to 0..1, so waiting longer than the cooldown adds nothing and a
        // negative elapsed time counts as an instant swing.
        float t = Math.Clamp((float)(secondsSinceLastAttack / recharge), 0f, 1f);
        // Damage rises linearly from 35 percent at t = 0 to full at t = 1. For example, an iron
        // sword at half charge does 4.4 x (0.35 + 0.325) = 2.97.
        float broad = AttackDamage(held) * (0.35f + 0.65f * t);
        // A crit needs only 98 percent of the recharge, leaving a small margin below the full
        // cooldown.
        bool crit = t >= 0.98f;
        // Math.Round sends midpoints to the even integer: a fully recharged iron sword crit is 4.4
        // x 1.25 = 5.5, returned as 6. An instant swing with a non-tool item is 0.35, returned as
        // 0, because this method applies no minimum.
        return ((int)Math.Round(crit ? broad * 1.25f : broad), crit);
    }

    /// <summary>
    /// Applies move and combo multipliers on top of the already rounded MeleeHit result, so the
    /// damage is rounded twice.
    /// </summary>
    public static (int Dmg, bool Crit) CombatHit(ItemType held, double secondsSinceLastAttack, CombatMove move, int comboStep)
    {
        var (baseDmg, crit) = MeleeHit(held, secondsSinceLastAttack);
        // Heavy moves use 2.0 with an axe and 1.75 otherwise and ignore comboStep. Light moves
        // scale by combo step: step 1 gives 1.12, step 2 gives 1.30, and any other step, including
        // 0 or 3, gives 1.0.
        float mul = move == CombatMove.Heavy
            ? (Kind(held) == ToolKind.Axe ? 2.0f : 1.75f)
            : comboStep switch
            {
                1 => 1.12f,
                2 => 1.30f,
                _ => 1.0f,
            };
        // The floor of 1 means every landed hit does damage even when MeleeHit returned 0, and a
        // heavy move always reports a crit. Example: a fully charged iron sword crit at combo step
        // 2 is 6 x 1.30 = 7.8, giving 8. A fully charged heavy iron axe is round(3 x 1.25) = 4,
        // times 2.0, giving 8.
        return (Math.Max(1, (int)Math.Round(baseDmg * mul)), crit || move == CombatMove.Heavy);
    }

    /// <summary>Arrow damage from bow charge (0..1): 3..10.</summary>
    public static int BowDamage(float charge) => (int)Math.Round(3f + 7f * Math.Clamp(charge, 0f, BowMaxDraw));

    /// <summary>Arrow launch speed from bow charge: 14..26.</summary>
    public static float BowSpeed(float charge) => 14f + 12f * Math.Clamp(charge, 0f, BowMaxDraw);

    /// <summary>Primary tint/outline color for blocks and items.</summary>
    public static RgbColor Color(ItemType i)
    {
        // Placeable items take their block's base colour from Blocks.BaseColor, so the table below
        // is only consulted for items BlockFor maps to Air.
        if (IsBlock(i)) return Blocks.BaseColor(BlockFor(i));
        // Arms are tried top to bottom. The explicit entries for materials and leather armor come
        // before the tier guards, so leather pieces keep their own brown instead of the tier 1
        // colour. Every other tool or armor piece takes its tier colour, and the items listed
        // after the guards all have tier 0. Anything unlisted comes out magenta.
        return i switch
        {
            ItemType.Porkchop => new RgbColor(0.66f, 0.31f, 0.20f),
            ItemType.Mutton => new RgbColor(0.57f, 0.27f, 0.18f),
            ItemType.RawPorkchop => new RgbColor(0.92f, 0.58f, 0.56f),
            ItemType.RawMutton => new RgbColor(0.80f, 0.34f, 0.32f),
            ItemType.RawBeef => new RgbColor(0.72f, 0.22f, 0.20f),
            ItemType.Steak => new RgbColor(0.48f, 0.20f, 0.13f),
            ItemType.Leather => new RgbColor(0.62f, 0.36f, 0.16f),
            ItemType.LeatherHelmet or ItemType.LeatherChestplate or ItemType.LeatherLeggings or ItemType.LeatherBoots => new RgbColor(0.55f, 0.30f, 0.13f),
            ItemType.HomeCompass => new RgbColor(0.86f, 0.65f, 0.31f),
            ItemType.Map => new RgbColor(0.88f, 0.82f, 0.62f),
            ItemType.String => new RgbColor(0.9f, 0.9f, 0.86f),
            ItemType.SpiderEye => new RgbColor(0.52f, 0.16f, 0.18f),
            ItemType.RedDye => new RgbColor(0.78f, 0.16f, 0.14f),
            ItemType.YellowDye => new RgbColor(0.94f, 0.84f, 0.20f),
            ItemType.Coal => new RgbColor(0.12f, 0.12f, 0.14f),
            ItemType.IronRaw => new RgbColor(0.72f, 0.62f, 0.52f),
            ItemType.IronIngot => new RgbColor(0.85f, 0.84f, 0.86f),
            ItemType.RawCopper => new RgbColor(0.78f, 0.46f, 0.30f),
            ItemType.RawGold => new RgbColor(0.92f, 0.78f, 0.30f),
            ItemType.Diamond => new RgbColor(0.45f, 0.86f, 0.88f),
            ItemType.CopperIngot => new RgbColor(0.82f, 0.52f, 0.34f),
            ItemType.GoldIngot => new RgbColor(0.96f, 0.82f, 0.32f),
            _ when Tier(i) == 1 => new RgbColor(0.72f, 0.55f, 0.33f),
            _ when Tier(i) == 2 => new RgbColor(0.55f, 0.55f, 0.58f),
            _ when Tier(i) == 3 => new RgbColor(0.80f, 0.50f, 0.32f),
            _ when Tier(i) == 4 => new RgbColor(0.86f, 0.85f, 0.88f),
            _ when Tier(i) == 5 => new RgbColor(0.95f, 0.82f, 0.30f),
            _ when Tier(i) == 6 => new RgbColor(0.55f, 0.90f, 0.92f),
            ItemType.Arrow => new RgbColor(0.88f, 0.86f, 0.72f),
            ItemType.FishingRod => new RgbColor(0.54f, 0.34f, 0.18f),
            ItemType.RawRiverFish => new RgbColor(0.28f, 0.64f, 0.68f),
            ItemType.CookedRiverFish => new RgbColor(0.72f, 0.43f, 0.25f),
            ItemType.Bow => new RgbColor(0.46f, 0.26f, 0.10f),
            ItemType.Seeds => new RgbColor(0.68f, 0.78f, 0.26f),
            ItemType.Wheat => new RgbColor(0.88f, 0.72f, 0.28f),
            ItemType.Bread => new RgbColor(0.72f, 0.46f, 0.22f),
            ItemType.Apple => new RgbColor(0.82f, 0.12f, 0.10f),
            ItemType.Carrot => new RgbColor(0.92f, 0.42f, 0.10f),
            ItemType.Beetroot => new RgbColor(0.66f, 0.12f, 0.20f),
            ItemType.Potato => new RgbColor(0.72f, 0.58f, 0.28f),
            ItemType.Watermelon => new RgbColor(0.92f, 0.24f, 0.28f),
            ItemType.CarrotSeeds => new RgbColor(0.62f, 0.72f, 0.24f),
            ItemType.BeetSeeds => new RgbColor(0.52f, 0.64f, 0.22f),
            ItemType.PotatoSeeds => new RgbColor(0.66f, 0.54f, 0.26f),
            ItemType.WatermelonSeeds => new RgbColor(0.42f, 0.28f, 0.18f),
            ItemType.Sprout => new RgbColor(0.34f, 0.68f, 0.24f),
            ItemType.Shield => new RgbColor(0.55f, 0.40f, 0.22f),
            ItemType.DungeonKey => new RgbColor(0.72f, 0.46f, 0.92f),
            ItemType.CarityOrb => new RgbColor(0.98f, 0.88f, 0.04f),
            ItemType.EmptyBucket => new RgbColor(0.64f, 0.68f, 0.71f),
            ItemType.LavaBucket => new RgbColor(1f, 0.32f, 0.06f),
            ItemType.Charcoal => new RgbColor(0.26f, 0.21f, 0.18f),
            ItemType.Water => new RgbColor(0.24f, 0.51f, 0.83f),
            ItemType.ScoutGlider => new RgbColor(0.78f, 0.62f, 0.36f),
            _ => RgbColor.Magenta,
        };
    }
}
