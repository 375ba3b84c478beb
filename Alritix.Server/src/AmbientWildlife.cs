/*
 * Holds a fixed roster of wildlife profiles and answers questions about them by species. Each
 * WildlifeProfile bundles one species' spawn rules, and its Fits and IsActive methods turn a
 * column's biome and the current daylight value into yes-or-no answers. AmbientWildlife keeps the
 * roster in an array for ordered listing and, when the class initializes, copies it into a
 * dictionary keyed by species for lookups. The habitat helpers build on that lookup and answer
 * false for any species not in the roster. Body width and height come from two separate switches
 * by species, each with its own default for species it does not list.
 */
using System;
using System.Collections.Generic;

namespace Alritix;

/// <summary>
/// Static profiles for the wildlife added in <see cref="EntityManager.SpawnAmbientLife"/>:
/// the habitat, biomes, activity window and group size of each species.
/// </summary>
public sealed class WildlifeProfile
{
    /// <param name="biomes">The habitats this species belongs in.</param>
    /// <param name="activity">When it is out, as a fraction of a day already computed by
    /// the sunlight curve: midnight at 0.2, sunrise at 0.5, noon at 0.8, and back down.</param>
    /// <param name="speed">Blocks per second while passing through.</param>
    /// <param name="health">Hit points of a freshly spawned animal.</param>
    /// <param name="groupMin">Smallest number spawned together; the largest is never below it.</param>
    /// <param name="skittish">Flees from nearby players.</param>
    /// <param name="needsPrecipitation">Only spawned when it is raining.</param>
    public WildlifeProfile(
        MobSpecies species,
        string     displayName,
        string     assetName,
        WildlifeHabitat habitat,
        WildlifeBiome   biomes,
        WildlifeActivity activity,
        float   speed,
        int     health,
        int     groupMin = 1,
        int     groupMax = 2,
        bool    skittish = true,
        bool    needsPrecipitation = false)
    {
        Species             = species;
        DisplayName         = displayName;
        AssetName           = assetName;
        Habitat             = habitat;
        Biomes              = biomes;
        Activity            = activity;
        Speed               = speed;
        Health              = health;
        GroupMin            = groupMin;
        // Clamps so the range is never inverted: groupMin 3 with groupMax 2 stores 3 and 3, so any
        // pick between the two bounds has a valid range. Only the maximum is adjusted; a zero or
        // negative groupMin is stored as given.
        GroupMax            = Math.Max(groupMin, groupMax);
        Skittish            = skittish;
        NeedsPrecipitation  = needsPrecipitation;
    }

    /// <summary>
    /// Key for the species index in AmbientWildlife; two profiles with the same species make that
    /// index throw while it is built.
    /// </summary>
    public MobSpecies      Species             { get; }
    public string          DisplayName         { get; }

    /// <summary>The asset pack's expected id.</summary>
    public string          AssetName           { get; }
    /// <summary>
    /// IsFlying, IsAquatic and IsCave each test two of these values, so CaveAir counts as both
    /// flying and cave, and WaterSurface counts as aquatic.
    /// </summary>
    public WildlifeHabitat Habitat             { get; }
    /// <summary>
    /// A bit mask: entries combine flags with |, such as Plains | Forest. Fits tests it against the
    /// single flag BiomeFlag returns, so a species matches a column when any of its flags equals
    /// that biome's group.
    /// </summary>
    public WildlifeBiome   Biomes              { get; }
    /// <summary>
    /// Read by IsActive: Day is true at daylight 0.42 and above, Night below 0.52, Twilight from
    /// 0.28 to 0.68 inclusive, and any other value, such as Any, always. Day and Night overlap, so
    /// at 0.45 both Day and Night species are active, while at 0.9 only Day and Any species are.
    /// </summary>
    public WildlifeActivity Activity           { get; }
    public float           Speed               { get; }
    public int             Health              { get; }
    /// <summary>
    /// Stored exactly as passed; the constructor adjusts only GroupMax, so this is the lower bound
    /// as written in the catalog.
    /// </summary>
    public int             GroupMin            { get; }
    /// <summary>
    /// Never below GroupMin because of the clamp in the constructor; IsSocial reads it and counts
    /// only species whose maximum exceeds two.
    /// </summary>
    public int             GroupMax            { get; }
    /// <summary>
    /// Defaults to true in the constructor, so every entry that omits the argument is skittish;
    /// nothing in this class reads it.
    /// </summary>
    public bool            Skittish            { get; }
    /// <summary>
    /// Defaults to false, and only Puddle Skater and Dewdrop Snail set it. Nothing in this class
    /// checks the weather itself.
    /// </summary>
    public bool            NeedsPrecipitation  { get; }

    /// <summary>Whether this species' biome mask includes the biome at a column.</summary>
    public bool Fits(BiomeType biome) => (Biomes & BiomeFlag(biome)) != 0;

    /// <summary>Whether the species is awake at this point in the day,
    /// where 0.2 is midnight, 0.5 sunrise, and 0.8 noon.</summary>
    public bool IsActive(float daylight) => Activity switch
    {
        WildlifeActivity.Day      => daylight >= 0.42f,
        WildlifeActivity.Night    => daylight <  0.52f,
        WildlifeActivity.Twilight => daylight >= 0.28f && daylight <= 0.68f,
        _                         => true,
    };

    /// <summary>
    /// Collapses the fine biome list into the four flags the catalog uses. Some groupings are not
    /// obvious from the names: Savanna and MesaPlateau count as Desert; Jungle, Mangrove and
    /// SnowyTaiga count as Forest; and any BiomeType value not named here falls through to Plains.
    /// So a Desert-only species such as Dune Kite fits a Savanna column, while the Highlands-only
    /// Rock Goat does not fit SnowyTaiga.
    /// </summary>
    private static WildlifeBiome BiomeFlag(BiomeType biome) => biome switch
    {
        BiomeType.Forest or BiomeType.BirchGrove or BiomeType.AutumnForest
        or BiomeType.MangroveSwamp or BiomeType.Jungle or BiomeType.SnowyTaiga
        or BiomeType.DarkForest or BiomeType.SnowyTaiga => WildlifeBiome.Forest,
        BiomeType.Desert or BiomeType.Savanna
        or BiomeType.Badlands => WildlifeBiome.Desert,
        BiomeType.Highlands or BiomeType.Canyon or BiomeType.FrozenPeaks
        or BiomeType.GravellyMountains or BiomeType.HillyPlateau
        or BiomeType.BlockMountains => WildlifeBiome.Highlands,
        // Any other biome counts as plains.
        _ => WildlifeBiome.Plains,
    };
}

/// <summary>
/// The ambient wildlife catalog: thirty-six species across plains, forest, desert and
/// highlands. Kept separate from <see cref="EntityManager"/> so the roster, the rules each
/// species spawns under, and the body dimensions all live in one place.
/// </summary>
public static class AmbientWildlife
{
    /// <summary>
    /// Array order is the order Profiles exposes. Each species may appear only once, because
    /// BuildIndex adds entries with Dictionary.Add. A repeat would throw while the class
    /// initializes, leaving every member of AmbientWildlife unusable. Named arguments that are left
    /// out take the constructor defaults: a group of 1 to 2, skittish, and no rain needed.
    /// </summary>
    private static readonly WildlifeProfile[] profiles =
    {
        // ------------------------------------------------------------------
        // Forest
        // ------------------------------------------------------------------
        new(MobSpecies.AcornRunner,       "Acorn Runner",
            "acornrunner",
            WildlifeHabitat.Ground, WildlifeBiome.Forest,   WildlifeActivity.Day,
            speed: 2.2f, health: 5,  groupMin: 2, groupMax: 3),
        new(MobSpecies.Ribbonwing,        "Ribbonwing",
            "ribbonwing",
            WildlifeHabitat.Air,    WildlifeBiome.Plains | WildlifeBiome.Forest, WildlifeActivity.Day,
            speed: 2.4f, health: 2,  groupMin: 3, groupMax: 5),
        new(MobSpecies.BarkDrummer,       "Bark Drummer",
            "barkdrummer",
            WildlifeHabitat.Air,    WildlifeBiome.Forest,   WildlifeActivity.Day,
            speed: 3.0f, health: 4,  groupMin: 1, groupMax: 2),
        new(MobSpecies.MossBadger,        "Moss Badger",
            "mossbadger",
            WildlifeHabitat.Ground, WildlifeBiome.Forest,   WildlifeActivity.Night,
            speed: 1.25f, health: 16, groupMin: 2, groupMax: 3, skittish: false),
        new(MobSpecies.CanopyGlider,      "Canopy Glider",
            "canopyglider",
            WildlifeHabitat.Air,    WildlifeBiome.Forest,   WildlifeActivity.Night,
            speed: 3.6f, health: 5,  groupMin: 2, groupMax: 4),
        new(MobSpecies.ReedCricket,       "Reed Cricket",
            "reedcricket",
            WildlifeHabitat.Shore,  WildlifeBiome.Plains | WildlifeBiome.Forest, WildlifeActivity.Night,
            speed: 1.1f, health: 2,  groupMin: 3, groupMax: 6),

        // ------------------------------------------------------------------
        // Water and land
        // ------------------------------------------------------------------
        new(MobSpecies.PuddleSkater,      "Puddle Skater",
            "puddleskater",
            WildlifeHabitat.WaterSurface, WildlifeBiome.All,                    WildlifeActivity.Day,
            speed: 2.8f, health: 2,  groupMin: 3, groupMax: 6, needsPrecipitation: true),
        new(MobSpecies.MarshTurtle,       "Marsh Turtle",
            "marshturtle",
            WildlifeHabitat.Shore,  WildlifeBiome.Plains | WildlifeBiome.Forest, WildlifeActivity.Day,
            speed: 0.55f, health: 18, groupMin: 2, groupMax: 4, skittish: false),
        new(MobSpecies.GlassDragonfly,    "Glass Dragonfly",
            "glassdragonfly",
            WildlifeHabitat.Air,    WildlifeBiome.Plains | WildlifeBiome.Forest, WildlifeActivity.Day,
            speed: 4.2f, health: 2,  groupMin: 2, groupMax: 4),
        new(MobSpecies.Mudhopper,         "Mudhopper",
            "mudhopper",
            WildlifeHabitat.WaterSurface, WildlifeBiome.Plains | WildlifeBiome.Forest, WildlifeActivity.Day,
            speed: 1.7f, health: 4,  groupMin: 2, groupMax: 5),

        new(MobSpecies.Dustroller,        "Dustroller",
            "dustroller",
            WildlifeHabitat.Ground, WildlifeBiome.Plains | WildlifeBiome.Desert, WildlifeActivity.Day,
            speed: 1.0f, health: 3,  groupMin: 2, groupMax: 4),
        new(MobSpecies.PrairieBison,      "Prairie Bison",
            "prairiebison",
            WildlifeHabitat.Ground, WildlifeBiome.Plains,               WildlifeActivity.Day,
            speed: 1.15f, health: 30, groupMin: 3, groupMax: 5, skittish: false),
        new(MobSpecies.RockGoat,          "Rock Goat",
            "rockgoat",
            WildlifeHabitat.Ground, WildlifeBiome.Highlands,            WildlifeActivity.Day,
            speed: 1.65f, health: 14, groupMin: 2, groupMax: 4, skittish: false),
        new(MobSpecies.StripeSkunk,       "Stripe Skunk",
            "stripeskunk",
            WildlifeHabitat.Ground, WildlifeBiome.Plains | WildlifeBiome.Forest, WildlifeActivity.Night,
            speed: 1.35f, health: 9,  groupMin: 1, groupMax: 2),
        new(MobSpecies.Bristleback,       "Bristleback",
            "bristleback",
            WildlifeHabitat.Ground, WildlifeBiome.Forest | WildlifeBiome.Highlands, WildlifeActivity.Any,
            speed: 1.0f, health: 15, groupMin: 1, groupMax: 3, skittish: false),

        new(MobSpecies.RiverDolphin,      "River Dolphin",
            "riverdolphin",
            WildlifeHabitat.Water, WildlifeBiome.All,                   WildlifeActivity.Day,
            speed: 3.8f, health: 18, groupMin: 2, groupMax: 4, skittish: false),
        new(MobSpecies.SunningSeal,       "Sunning Seal",
            "sunningseal",
            WildlifeHabitat.Shore, WildlifeBiome.All,                   WildlifeActivity.Day,
            speed: 1.00f, health: 20, groupMin: 2, groupMax: 5, skittish: false),
        new(MobSpecies.KelpDancer,        "Kelp Dancer",
            "kelpdancer",
            WildlifeHabitat.Water, WildlifeBiome.All,                   WildlifeActivity.Any,
            speed: 1.3f,  health: 3,  groupMin: 2, groupMax: 4),
        new(MobSpecies.CleanerShrimp,     "Cleaner Shrimp",
            "cleanershrimp",
            WildlifeHabitat.Water, WildlifeBiome.All,                   WildlifeActivity.Any,
            speed: 0.8f,  health: 2,  groupMin: 3, groupMax: 6),
        new(MobSpecies.MoonJelly,         "Moon Jelly",
            "moonjelly",
            WildlifeHabitat.Water, WildlifeBiome.All,                   WildlifeActivity.Night,
            speed: 0.7f,  health: 3,  groupMin: 3, groupMax: 6, skittish: false),

        new(MobSpecies.HouseGecko,        "House Gecko",
            "housegecko",
            WildlifeHabitat.Ground, WildlifeBiome.All,                  WildlifeActivity.Night,
            speed: 1.8f,  health: 3,  groupMin: 1, groupMax: 3),
        new(MobSpecies.CellarRoach,       "Cellar Roach",
            "cellarroach",
            WildlifeHabitat.Cave,   WildlifeBiome.All,                  WildlifeActivity.Any,
            speed: 2.4f,  health: 2,  groupMin: 3, groupMax: 6),
        new(MobSpecies.ChimneySwift,      "Chimney Swift",
            "chimneyswift",
            WildlifeHabitat.Air,    WildlifeBiome.Plains | WildlifeBiome.Forest, WildlifeActivity.Twilight,
            speed: 4.4f,  health: 3,  groupMin: 3, groupMax: 6),
        new(MobSpecies.LichenMillipede,   "Lichen Millipede",
            "lichenmillipede",
            WildlifeHabitat.Cave,   WildlifeBiome.All,                  WildlifeActivity.Any,
            speed: 0.55f, health: 5,  groupMin: 2, groupMax: 4, skittish: false),
        new(MobSpecies.PebbleMouse,       "Pebble Mouse",
            "pebblemouse",
            WildlifeHabitat.Ground, WildlifeBiome.Plains | WildlifeBiome.Forest, WildlifeActivity.Night,
            speed: 2.1f,  health: 3,  groupMin: 2, groupMax: 5),
        new(MobSpecies.EmberScorpion,     "Ember Scorpion",
            "emberscorpion",
            WildlifeHabitat.Ground, WildlifeBiome.Desert,               WildlifeActivity.Night,
            speed: 1.15f, health: 7,  groupMin: 1, groupMax: 2, skittish: false),
        new(MobSpecies.DuneKite,          "Dune Kite",
            "dunekite",
            WildlifeHabitat.Air,    WildlifeBiome.Desert,               WildlifeActivity.Day,
            speed: 3.1f,  health: 5,  groupMin: 2, groupMax: 4, skittish: false),
        new(MobSpecies.FrostPtarmigan,    "Frost Ptarmigan",
            "frostptarmigan",
            WildlifeHabitat.Ground, WildlifeBiome.Highlands,            WildlifeActivity.Twilight,
            speed: 1.65f, health: 5,  groupMin: 3, groupMax: 5),
        new(MobSpecies.BlindCaveNewt,     "Blind Cave Newt",
            "blindcavenewt",
            WildlifeHabitat.Cave,   WildlifeBiome.All,                  WildlifeActivity.Any,
            speed: 0.65f, health: 4,  groupMin: 1, groupMax: 3, skittish: false),
        new(MobSpecies.DewdropSnail,      "Dewdrop Snail",
            "dewdropsnail",
            WildlifeHabitat.Ground, WildlifeBiome.Plains | WildlifeBiome.Forest, WildlifeActivity.Night,
            speed: 0.28f, health: 4,  groupMin: 1, groupMax: 2, skittish: false, needsPrecipitation: true),

        new(MobSpecies.EchoBat,           "Echo Bat",
            "echobat",
            WildlifeHabitat.CaveAir, WildlifeBiome.All,                 WildlifeActivity.Any,
            speed: 3.4f,  health: 3,  groupMin: 3, groupMax: 6),
        new(MobSpecies.InkletOctopus,     "Inklet Octopus",
            "inkletoctopus",
            WildlifeHabitat.Water, WildlifeBiome.All,                   WildlifeActivity.Night,
            speed: 1.1f,  health: 6,  groupMin: 1, groupMax: 2, skittish: false),
        new(MobSpecies.PrairieDog,        "Prairie Dog",
            "prairiedog",
            WildlifeHabitat.Ground, WildlifeBiome.Plains,               WildlifeActivity.Day,
            speed: 1.8f,  health: 6,  groupMin: 3, groupMax: 6),
        new(MobSpecies.LeafcutterAnt,     "Leafcutter Ant",
            "leafcutterant",
            WildlifeHabitat.Ground, WildlifeBiome.Forest,               WildlifeActivity.Day,
            speed: 1.0f,  health: 2,  groupMin: 4, groupMax: 6),
        new(MobSpecies.SuncrestPeafowl,   "Suncrest Peafowl",
            "suncrestpeafowl",
            WildlifeHabitat.Ground, WildlifeBiome.Plains | WildlifeBiome.Forest, WildlifeActivity.Day,
            speed: 1.25f, health: 10, groupMin: 1, groupMax: 3, skittish: false),
        new(MobSpecies.Bee,               "Bee",
            "bee",
            WildlifeHabitat.Air,    WildlifeBiome.Plains | WildlifeBiome.Forest, WildlifeActivity.Day,
            speed: 5.0f,  health: 4,  groupMin: 3, groupMax: 6, skittish: false),
    };

    /// <summary>
    /// Must stay declared after profiles. Static field initializers run in text order, so
    /// BuildIndex sees a filled array only because profiles is assigned first; moved above it, the
    /// loop would read a null array. A species missing from this index gets null from Get, so
    /// IsFlying, IsAquatic, IsCave and IsSocial all return false for it. IsSocial also needs
    /// GroupMax above two: Acorn Runner (2 to 3) counts, while Stripe Skunk (1 to 2) does not.
    /// </summary>
    private static readonly Dictionary<MobSpecies, WildlifeProfile> bySpecies = BuildIndex();

    /// <summary>Every wildlife profile, in presentation order.</summary>
    public static IReadOnlyList<WildlifeProfile> Profiles => profiles;

    /// <summary>Whether a mob type takes part in ambient wildlife spawning.</summary>
    public static bool IsAmbient(MobSpecies species) => bySpecies.ContainsKey(species);

    /// <summary>The profile for a species, or <c>null</c> for anything that is not wildlife.</summary>
    public static WildlifeProfile? Get(MobSpecies species)
        => bySpecies.TryGetValue(species, out var profile) ? profile : null;

    /// <summary>Whether a species flies, in the open or in caves.</summary>
    public static bool IsFlying(MobSpecies species)
        => Get(species)?.Habitat is WildlifeHabitat.Air or WildlifeHabitat.CaveAir;

    /// <summary>Whether a species lives in the water and should stay on it.</summary>
    public static bool IsAquatic(MobSpecies species)
        => Get(species)?.Habitat is WildlifeHabitat.Water or WildlifeHabitat.WaterSurface;

    /// <summary>Whether a species is defined to live in a cave.</summary>
    public static bool IsCave(MobSpecies species)
        => Get(species)?.Habitat is WildlifeHabitat.Cave or WildlifeHabitat.CaveAir;

    /// <summary>Whether a species gathers in numbers at all.</summary>
    public static bool IsSocial(MobSpecies species)
        => Get(species) is { GroupMax: > 2 };

    /// <summary>
    /// The width and height, in blocks, of a species' loaded entity asset. These have
    /// to match the pack, so they live in one place rather than being repeated as literals
    /// at every call site that needs to know how big a mob is.
    /// </summary>
    public static float BodyWidth(MobSpecies species) => species switch
    {
        MobSpecies.PrairieBison      => 1.35f,
        MobSpecies.RiverDolphin      => 1.25f,
        MobSpecies.SunningSeal       => 1.15f,
        MobSpecies.MossBadger        or MobSpecies.CanopyGlider or MobSpecies.Bristleback => 0.90f,
        MobSpecies.MarshTurtle       or MobSpecies.RockGoat => 0.82f,
        MobSpecies.StripeSkunk       or MobSpecies.MoonJelly => 0.72f,
        MobSpecies.LichenMillipede   => 0.62f,
        MobSpecies.FrostPtarmigan    => 0.62f,
        MobSpecies.DuneKite          => 1.15f,
        MobSpecies.EmberScorpion     => 0.78f,
        MobSpecies.BlindCaveNewt     => 0.54f,
        MobSpecies.DewdropSnail      => 0.48f,
        MobSpecies.EchoBat           => 0.62f,
        MobSpecies.InkletOctopus     => 0.85f,
        MobSpecies.PrairieDog        => 0.58f,
        MobSpecies.LeafcutterAnt     => 0.38f,
        MobSpecies.SuncrestPeafowl   => 0.80f,
        MobSpecies.Bee               => 0.42f,
        MobSpecies.AcornRunner       or MobSpecies.Ribbonwing or MobSpecies.BarkDrummer
        or MobSpecies.PuddleSkater   or MobSpecies.GlassDragonfly or MobSpecies.Mudhopper
        or MobSpecies.HouseGecko     or MobSpecies.ChimneySwift => 0.54f,
        MobSpecies.Dustroller        or MobSpecies.KelpDancer or MobSpecies.CellarRoach => 0.46f,
        MobSpecies.ReedCricket       or MobSpecies.CleanerShrimp or MobSpecies.PebbleMouse => 0.40f,
        _                                  => 0.80f,
    };

    /// <summary>
    /// Paired with BodyWidth, which lists species in a different order and in different groupings,
    /// so changing one species' size means editing both switches. Species with no arm get a tall
    /// default of 1.8 against a width default of 0.80. Bee, for instance, is 0.42 wide and 0.32
    /// tall, while Lichen Millipede is 0.62 wide but only 0.28 tall.
    /// </summary>
    public static float BodyHeight(MobSpecies species) => species switch
    {
        MobSpecies.PrairieBison      => 1.45f,
        MobSpecies.RockGoat          => 1.15f,
        MobSpecies.MoonJelly         => 0.9f,
        MobSpecies.MossBadger        or MobSpecies.Bristleback => 0.78f,
        MobSpecies.RiverDolphin      or MobSpecies.SunningSeal => 0.68f,
        MobSpecies.AcornRunner       or MobSpecies.BarkDrummer or MobSpecies.StripeSkunk => 0.62f,
        MobSpecies.KelpDancer        => 0.58f,
        MobSpecies.FrostPtarmigan    => 0.72f,
        MobSpecies.EmberScorpion     => 0.52f,
        MobSpecies.DuneKite          => 0.38f,
        MobSpecies.DewdropSnail      => 0.36f,
        MobSpecies.BlindCaveNewt     => 0.3f,
        MobSpecies.EchoBat           => 0.45f,
        MobSpecies.InkletOctopus     => 0.65f,
        MobSpecies.PrairieDog        => 0.68f,
        MobSpecies.LeafcutterAnt     => 0.25f,
        MobSpecies.SuncrestPeafowl   => 1.15f,
        MobSpecies.Bee               => 0.32f,
        MobSpecies.CanopyGlider      or MobSpecies.MarshTurtle => 0.52f,
        MobSpecies.Ribbonwing        or MobSpecies.Mudhopper or MobSpecies.Dustroller
        or MobSpecies.ChimneySwift   or MobSpecies.PebbleMouse => 0.38f,
        MobSpecies.ReedCricket       or MobSpecies.PuddleSkater or MobSpecies.GlassDragonfly
        or MobSpecies.CleanerShrimp  or MobSpecies.HouseGecko or MobSpecies.CellarRoach
        or MobSpecies.LichenMillipede => 0.28f,
        _                                  => 1.8f,
    };

    /// <summary>
    /// Runs once, from the bySpecies initializer, and copies each profile into a species-keyed
    /// dictionary so lookups need not scan the array.
    /// </summary>
    private static Dictionary<MobSpecies, WildlifeProfile> BuildIndex()
    {
        var index = new Dictionary<MobSpecies, WildlifeProfile>();
        // Uses Add rather than the indexer, so a duplicate species throws ArgumentException
        // instead of silently replacing the earlier profile.
        foreach (WildlifeProfile profile in profiles)
            index.Add(profile.Species, profile);
        return index;
    }
}
