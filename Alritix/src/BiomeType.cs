/*
 * Values follow declaration order from Plains = 0 to DeepOcean = 21, so reordering or inserting
 * members changes the number of every later biome.
 */
namespace Alritix;

// Surface biomes, including transitional ones between neighbouring biomes
// (coasts beside every climate, autumn forests between conifers and
// broadleaves, flower meadows between plains and forests).
public enum BiomeType
{
    Plains, Forest, Desert, Highlands, Badlands, Swamp,
    Jungle, Savanna, SnowyTaiga, FrozenPeaks, BirchGrove, DarkForest,
    FlowerMeadow, MangroveSwamp, Tundra, Steppe,
    RockyCoast, TropicalCoast, VolcanicWastes, MushroomFields,
    AutumnForest, DeepOcean,
    AlpineMeadow, BlockMountains, Canyon, GravellyMountains, HillyPlateau, Lake, LatticeForest,
    MountainBeech, MountainSpruce, MysticForest, OakTaiga, Sakura, SparkFields, Vineyard
}
