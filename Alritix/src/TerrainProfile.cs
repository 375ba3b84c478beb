/*
 * Turns a seed into deterministic terrain. Every field samples one PerlinNoise built from the
 * seed, so a coordinate always yields the same value on every machine. SampleAt is the main path:
 * TerrainHeightAt combines continental, ocean and river fields into a column height. The private
 * BiomeAt then classifies that height together with ocean depth and four climate fields.
 * Underground biomes, caves and caverns are separate per-block queries that also depend on y.
 * Structure and tall-grass decisions use integer hashes instead of noise, and the grass helpers
 * are static, using only coordinates and a salt.
 */
namespace Alritix;

// Shared between server & clients: the single source of truth for terrain
// shape, biome selection, caves and decoration rolls.
//
// Decoration placement (such as tall grass) is a deterministic noise rule keyed
// only on world-XZ, so both sides compute it locally from this shared formula
// instead of sending every generated column over the wire. Any change here must
// be made identically on both sides and reflected by a version bump.
public sealed class TerrainProfile : ITerrainFieldProvider
{
    /// <summary>
    /// Each field samples this noise at its own frequency and offset, so the fields read different
    /// parts of the same noise.
    /// </summary>
    private readonly PerlinNoise noise;
    /// <summary>
    /// Used only by StructureHash; the noise already received the seed through its constructor.
    /// </summary>
    private readonly int seed;

    public TerrainProfile(int seed)
    {
        this.seed = seed;
        noise = new PerlinNoise(seed);
    }

    public TerrainGeneratorKind Kind => TerrainGeneratorKind.Classic;
    public int Version => 1;
    public string Revision => "classic_v1";

    public TerrainFieldSample SampleAt(int worldX, int worldZ, int waterLevel)
    {
        // Height is computed first because biome selection needs both the final height and the
        // ocean depth produced with it. The four trailing fields of the sample are left at zero by
        // this generator.
        int height = TerrainHeightAt(worldX, worldZ, waterLevel, out double oceanDepth, out double riverInfluence);
        BiomeType biome = BiomeAt(worldX, worldZ, height, waterLevel, oceanDepth);
        return new TerrainFieldSample(height, biome, oceanDepth, riverInfluence, 0f, 0f, 0f, 0f);
    }

    /// <summary>
    /// Assumes a water level of 63. Callers using another level should call SampleAt so the
    /// height-dependent rules see the right level.
    /// </summary>
    public BiomeType BiomeAt(int worldX, int worldZ)
        => SampleAt(worldX, worldZ, 63).Biome;

    private BiomeType BiomeAt(int worldX, int worldZ, int height, int waterLevel, double oceanDepth)
    {
        // Four broad climate fields. Together with height and ocean depth they
        // pick the biome; transitional biomes sit between neighbouring ones.
        // The paired auxiliary scales add continental and local variation.
        const double basisFrequency = 0.0022;
        double temperature = noise.FBM(worldX * basisFrequency + 411, worldZ * basisFrequency - 173, 3, 0.5);
        const double humidityFrequency = 0.0025;
        double humidity = noise.FBM(worldX * humidityFrequency - 257, worldZ * humidityFrequency + 349, 3, 0.5);
        const double continentalFrequency = 0.0011;
        double continentalTemperature = noise.FBM(worldX * continentalFrequency - 811, worldZ * continentalFrequency + 277, 3, 0.5);
        const double localHumidityFrequency = 0.0013;
        double localHumidity = noise.FBM(worldX * localHumidityFrequency + 619, worldZ * localHumidityFrequency - 443, 3, 0.5);

        // ---- High ground -------------------------------------------------
        if (height <= waterLevel - 10 && oceanDepth > 0.2) return BiomeType.DeepOcean;
        // Rules are tested top to bottom and the first match wins, so each later threshold only
        // sees columns that earlier rules let through. Every column at 82 or higher becomes a
        // mountain biome, whatever its humidity.
        if (height >= 82)
        {
            // high ground: snowy peaks in the cold, volcanic wastes in
            // localised highlands, otherwise highlands
            if (temperature < -0.04) return BiomeType.FrozenPeaks;
            // Example: at height 90, temperature 0.0 with localHumidity 0.25 gives VolcanicWastes.
            // With temperature -0.1 the same spot is FrozenPeaks, because cold is tested first.
            if (localHumidity > 0.18) return BiomeType.VolcanicWastes;
            return BiomeType.Highlands;
        }

        // ---- Coastline ---------------------------------------------------
        // only where the ocean actually meets the land -- a deep basin stays
        // open water instead of becoming a coast hundreds of blocks inland.
        // This occurs before temperature classification so every ocean shore
        // has a complete beach transition in each climate.
        if (oceanDepth > 0.01 && height >= waterLevel - 9 && height <= waterLevel + 3)
            return temperature > 0.13 ? BiomeType.TropicalCoast : BiomeType.RockyCoast;

        // ---- Cold block (temperature < -0.12) ----------------------------
        if (temperature < -0.12)
        {
            // Inside this band, humidity alone chooses between conifers and tundra; height plays
            // no part once the mountain and coast rules are passed.
            return humidity > -0.05 ? BiomeType.SnowyTaiga : BiomeType.Tundra;
        }

        // ---- Wet block (humidity > 0.24) ---------------------------------
        if (humidity > 0.24 && height <= 64)
            return temperature > 0.08 ? BiomeType.MangroveSwamp : BiomeType.Swamp;

        // ---- Warm / dry blocks ------------------------------------------
        if (temperature > 0.15 && humidity > 0.24) return BiomeType.Jungle;
        // Jungle above can only match when height is over 64, because humid columns at or below 64
        // already became swamps. Order also matters here: temperature 0.25 with humidity -0.25 is
        // Badlands, not Desert, because Badlands is tested first.
        if (temperature > 0.2 && humidity < -0.2) return BiomeType.Badlands;
        if (temperature > 0.12 && humidity < -0.1) return BiomeType.Desert;
        // Savanna takes the warm columns that the two arid rules left, up to humidity 0.12.
        if (temperature > 0.1 && humidity < 0.12) return BiomeType.Savanna;

        // ---- Seasonal block ----------------------------------------------
        // Narrow boundaries between cold conifers and broadleaves.
        if (temperature > -0.02 && temperature < 0.12 && humidity > 0.1 && humidity <= 0.18
            && continentalTemperature < 0.08)
            return BiomeType.AutumnForest;

        // ---- Temperate block (humidity > 0.18) ----------------------------
        if (humidity > 0.18)
        {
            // the continental field gives adjacent temperate biomes a
            // direct relationship instead of forcing all forests through plains
            if (continentalTemperature > 0.16) return BiomeType.MushroomFields;
            // Within the humid temperate band, colder columns become birch groves before humidity
            // can select dark forest.
            if (temperature < -0.02) return BiomeType.BirchGrove;
            if (humidity > 0.25) return BiomeType.DarkForest;
            return BiomeType.Forest;
        }

        // ---- Dry block ---------------------------------------------------
        if (humidity > 0.07 && continentalTemperature > 0.12) return BiomeType.FlowerMeadow;
        // Example: temperature 0.0 and humidity -0.05 pass every earlier rule and become Steppe;
        // with humidity 0.05 the same column would be Plains.
        if (temperature < 0.06 && humidity < 0) return BiomeType.Steppe;
        return BiomeType.Plains;
    }

    /// <summary>
    /// These three are exactly the biomes that BiomeAt returns for heights of 82 and above.
    /// </summary>
    public static bool IsMountainBiome(BiomeType biome)
        => biome is BiomeType.Highlands or BiomeType.FrozenPeaks or BiomeType.VolcanicWastes;

    public static bool IsColdBiome(BiomeType biome)
        => biome is BiomeType.SnowyTaiga or BiomeType.FrozenPeaks or BiomeType.Tundra;

    /// <summary>
    /// AutumnForest counts as a temperate forest even though BiomeAt picks it in the seasonal band,
    /// not in the humidity &gt; 0.18 block.
    /// </summary>
    public static bool IsTemperateForestBiome(BiomeType biome)
        => biome is BiomeType.Forest or BiomeType.BirchGrove or BiomeType.DarkForest or BiomeType.AutumnForest;

    /// <summary>
    /// Each field adds y into its sample position, so underground regions drift sideways with depth
    /// instead of forming vertical columns. The first matching rule wins, which gives the deep,
    /// ore-driven biomes priority over the rock, crystal and humidity ones.
    /// </summary>
    public UndergroundBiomeType UndergroundBiomeAt(int worldX, int y, int worldZ)
    {
        const double regionFrequency = 0.0048, depthFrequency = 0.0025;
        double crystalField = noise.FBM(worldX * regionFrequency + y * depthFrequency + 1377, worldZ * regionFrequency - y * 0.0027 - 941, 3, 0.55);
        double oreField = noise.FBM(worldX * 0.0031 - 1061, worldZ * 0.0031 + y * 0.0021 + 823, 3, 0.50);
        double rockField = noise.FBM(worldX * 0.0039 + y * 0.0017 - 503, worldZ * 0.0039 + y * 0.0019 + 1201, 3, 0.52);
        double humidityField = noise.FBM(worldX * 0.0034 - y * 0.0022 + 337, worldZ * 0.0034 + y * 0.0018 - 1297, 3, 0.53);
        // Example: at y = -40, an oreField of 0.30 gives ObsidianRifts and 0.20 gives
        // VolcanicDepths. At y = -10, a value of 0.30 fails both depth rules.
        if (y <= -36 && oreField > 0.24) return UndergroundBiomeType.ObsidianRifts;
        if (y <= -20 && oreField > 0.18) return UndergroundBiomeType.VolcanicDepths;
        if (y <= -28 && rockField < -0.28) return UndergroundBiomeType.SlateChasms;
        if (y <= 24 && humidityField > 0.30) return UndergroundBiomeType.SunkenCaverns;
        // Unlike the rules above, the remaining rules apply at any depth.
        if (oreField < -0.28) return UndergroundBiomeType.IceCaves;
        if (rockField > 0.28) return UndergroundBiomeType.MarbleCaves;
        if (rockField > 0.14) return UndergroundBiomeType.LimestoneHollows;
        if (crystalField > 0.20) return UndergroundBiomeType.CrystalCaverns;
        if (crystalField < -0.20) return UndergroundBiomeType.DripstoneCaverns;
        if (humidityField > 0.12) return UndergroundBiomeType.FungalGrottoes;
        return UndergroundBiomeType.Standard;
    }

    /// <summary>
    /// Land height before ocean and river carving. It is a base of 65 plus 24 times the detail
    /// noise, truncated toward zero, with a mountain bonus added only where the continental field
    /// exceeds 0.10.
    /// </summary>
    private int ElevatedLandHeightAt(int worldX, int worldZ, double continental)
    {
        const double regionFrequency = 0.015;
        double perlin = noise.FBM(worldX * regionFrequency, worldZ * regionFrequency, 4, 0.5);
        int baseHeight = (int)(65 + perlin * 24);
        // The weight rises linearly from 0 at continental 0.10 to 1 at 0.30. Example: continental
        // 0.20 gives a weight of 0.5; with peakNoise 0.25 the bonus is round(0.5 × (24 + 8)) = 16
        // blocks.
        double mountainWeight = System.Math.Clamp((continental - 0.10) / 0.20, 0, 1);
        const double peakFrequency = 0.028;
        // Abs folds the noise, so both its highs and its lows become peaks.
        double peakNoise = System.Math.Abs(noise.FBM(worldX * peakFrequency + 73, worldZ * peakFrequency - 219, 3, 0.5));
        return baseHeight + (int)System.Math.Round(mountainWeight * (24 + peakNoise * 32));
    }

    /// <summary>
    /// Steps run in order: land height, then ocean lowering, then river carving toward a fixed bed
    /// level, then a final clamp. Both out values are always assigned and lie in 0..1.
    /// </summary>
    public int TerrainHeightAt(int worldX, int worldZ, int waterLevel, out double oceanDepth, out double riverInfluence)
    {
        // The continental field raises mountains on top of the local land height.
        double continental = ContinentalFieldAt(worldX, worldZ);
        int elevatedHeight = ElevatedLandHeightAt(worldX, worldZ, continental);

        // Ocean depth comes from its own large-scale field, not from the biome
        // noise; it lowers the land by up to 30 blocks.
        double ocean = OceanFieldAt(worldX, worldZ);
        // The ocean field maps linearly to depth: -0.12 or above gives 0, and -0.60 or below gives
        // 1. Example: ocean = -0.36 gives 0.5, which the smoothstep keeps at 0.5, lowering the
        // land by 15 blocks.
        oceanDepth = System.Math.Clamp((-0.12 - ocean) / 0.48, 0, 1);
        // Smoothstep: zero slope at the coast and at the basin floor, so
        // height curves meet the ocean/land boundaries without creases.
        oceanDepth = oceanDepth * oceanDepth * (3 - 2 * oceanDepth);
        int height = elevatedHeight - (int)System.Math.Round(oceanDepth * 30);

        // Vary channel width along the river.
        double river = RiverFieldAt(worldX, worldZ);
        // Low-frequency noise, so width changes gradually along a river. Only its positive part
        // widens the channel, so width is never below 0.048.
        double widthNoise = noise.FBM(worldX * 0.0018 - 337, worldZ * 0.0018 + 751, 2, 0.5);
        double width = 0.048 + System.Math.Max(0, widthNoise) * 0.035;
        // Channels follow where the river field is near zero. Influence is 1 on the centre line
        // and falls to 0 at |river| = width. Example: width 0.048 and river = 0.024 give 0.5,
        // which stays 0.5 after the smoothstep.
        double riverInfluence01 = System.Math.Clamp((width - System.Math.Abs(river)) / width, 0, 1);
        riverInfluence01 = riverInfluence01 * riverInfluence01 * (3 - 2 * riverInfluence01);
        // Rivers only cut land. Where the ocean basin is meaningful (oceanDepth > 0.25),
        // a riparian carve would leave the bed *below* the basin floor, so the
        // river surface renders as a step in the water plane. Fade the carve to
        // zero before that point and let the basin own the shape.
        riverInfluence01 *= 1 - System.Math.Clamp(oceanDepth / 0.25, 0, 1);
        if (riverInfluence01 > 0)
        {
            // the widest channels get a bed one block deeper
            int riverBed = waterLevel - 2 - (widthNoise > 0.42 ? 1 : 0);
            // Height is pulled toward the bed rather than replaced, so the banks slope. Example:
            // water level 63 gives bed 61, and a column at 75 with influence 0.5 becomes round(75
            // − 7) = 68.
            height = (int)System.Math.Round(height + (riverBed - height) * riverInfluence01);
        }
        riverInfluence = riverInfluence01;

        // Every returned height is bounded to -58..318, including after deep ocean and river
        // carving.
        return System.Math.Clamp(height, -58, 318);
    }

    /// <summary>
    /// Only values near zero mark a channel; TerrainHeightAt compares their absolute value against
    /// the local width.
    /// </summary>
    public double RiverFieldAt(int worldX, int worldZ) =>
        noise.FBM(worldX * 0.0042 + 903, worldZ * 0.0042 - 611, 3, 0.5);

    private double ContinentalFieldAt(int worldX, int worldZ) =>
        noise.FBM(worldX * 0.0017 + 97, worldZ * 0.0017 - 523, 3, 0.5);

    /// <summary>
    /// Returns the raw value that TerrainHeightAt turns into ocean depth; lower values mean deeper
    /// water.
    /// </summary>
    private double OceanFieldAt(int worldX, int worldZ)
    {
        double regional = noise.FBM(worldX * 0.0035 + 187, worldZ * 0.0035 - 91, 3, 0.5);
        // Preserve the standard spawn: within Chebyshev radius 96 of the origin
        // only the regional field applies. Only outside that zone do
        // larger oceans and basins become available.
        double distance = System.Math.Max(System.Math.Abs(worldX), System.Math.Abs(worldZ));
        if (distance <= 96) return regional;
        double tectonic = noise.FBM(worldX * 0.00065 + 251.4, worldZ * 0.00065 - 91.7, 3, 0.4) * 2.1 - 0.36 + regional * 0.16;
        double basin = noise.FBM(worldX * 0.0045 - 329.6, worldZ * 0.0045 + 579.2, 3, 0.45);
        // The larger of the broad tectonic signal and the narrower basin signal
        // wins; it is blended in over the 160 blocks beyond the spawn zone.
        double candidate = System.Math.Max(tectonic, basin * 2.4 - 0.76);
        // Example: at Chebyshev distance 176 the blend is 80 / 160 = 0.5, which the smoothstep
        // keeps at 0.5, so the result lies halfway between regional and candidate. From distance
        // 256 onward the candidate applies alone.
        double distanceBlend = System.Math.Clamp((distance - 96.0) / 160.0, 0, 1);
        distanceBlend = distanceBlend * distanceBlend * (3 - 2 * distanceBlend);
        return regional + (candidate - regional) * distanceBlend;
    }

    // Cave selection lives here (not on the client) so both sides carve the
    // exact same void from these two shared fields.
    public void CaveFields(int worldX, int y, int worldZ, out double first, out double second)
    {
        // The two fields swap X and Z and drift with y in opposite directions, so at the same
        // block they vary independently.
        first = noise.FBM(worldX * 0.045 + 21.3, worldZ * 0.045 + y * 0.05, 3, 0.5);
        second = noise.FBM(worldZ * 0.045 - 9.7, worldX * 0.045 - y * 0.05, 3, 0.5);
    }

    public double CavernFieldAt(int worldX, int y, int worldZ)
    {
        double horizontal = noise.FBM(worldX * 0.018 + y * 0.010 + 137, worldZ * 0.018 - y * 0.012 - 281, 3, 0.55);
        double vertical = noise.FBM(worldZ * 0.021 + y * 0.014 - 419, worldX * 0.021 + y * 0.009 + 163, 3, 0.55);
        // The weights add up to 1, so the mix keeps the scale of a single FBM field.
        return horizontal * 0.58 + vertical * 0.42;
    }

    /// <summary>
    /// All three conditions must hold: y between -54 and 32, a strong local cavern value, and a
    /// coarse regional mask that allows large caverns only in some areas. The y test runs first, so
    /// both noise lookups are skipped outside the band.
    /// </summary>
    public bool IsMajorCavernAt(int worldX, int y, int worldZ)
        => y is >= -54 and <= 32
           && CavernFieldAt(worldX, y, worldZ) > 0.245
           && noise.FBM(worldX * 0.006 - 733, worldZ * 0.006 + 587, 3, 0.55) > 0.05;

    // Deterministic per-column hash for sparse decorations (trees, flowers,
    // shrubs, cactus, obsidian). `salt` lets unrelated decisions for the same
    // column be independent of each other.
    public int StructureHash(int x, int z, int salt)
        => (x * 73856093 ^ z * 19349663 ^ seed * 83492791 ^ salt * 40503671) & 0x7FFFFFFF;

    // Tall-grass meadows and the growing height of each blade. Both are direct
    // functions of world XZ only (plus a local bilinear overlay for patch edges),
    // so client and server simulation can never disagree about where the grass is.
    public static bool HasTallGrass(int worldX, int worldZ)
    {
        // Deterministic patchy mask: a per-8-block hash grid is bilinearly
        // interpolated so meadows have soft edges and a varying local density.
        float Patch(int x, int z) => TallGrassVariation(x, z, 71);
        static float Smooth(float t) => t * t * (3 - 2 * t);
        static float Lerp(float a, float b, float t) => a + (b - a) * t;
        // The arithmetic shift and the mask give floor division even for negative coordinates.
        // Example: worldX = -3 lands in cell -1 at offset 5, so tx = Smooth(0.625) ≈ 0.68.
        int cellX = worldX >> 3, cellZ = worldZ >> 3;
        float tx = Smooth((worldX & 7) / 8f), tz = Smooth((worldZ & 7) / 8f);
        float a = Lerp(Patch(cellX, cellZ), Patch(cellX + 1, cellZ), tx);
        float b = Lerp(Patch(cellX, cellZ + 1), Patch(cellX + 1, cellZ + 1), tx);
        float density = Lerp(a, b, tz);

        // sparse zones keep ≈ 5% coverage, the densest meadows reach ≈ 60%
        float mask = TallGrassVariation(worldX, worldZ, 72);
        // Density lies in 0..1, so the threshold runs from 0.05 to 0.60. Salt 72 keeps the
        // per-block mask independent of the salt-71 patch grid. Example: density 0.5 gives a
        // threshold of 0.1875.
        return mask < 0.05f + 0.55f * density * density;
    }

    // grown heights: about a third are low blades, the rest taller; with clear
    // space above, the top 14% grow into tall tufts
    public static float TallGrassHeight(int worldX, int worldZ, bool clearAbove)
    {
        // One hash value picks among three bands. Below 0.35, heights run from 0.28 to 0.55;
        // otherwise they run from 0.62 to 1.0; with clearAbove, values from 0.86 give 1.45 to 2.0.
        // Example: v = 0.93 gives 1.725 with clear space and about 0.96 without.
        float v = TallGrassVariation(worldX, worldZ, 73);
        if (clearAbove && v >= 0.86f) return 1.45f + (v - 0.86f) / 0.14f * 0.55f;
        if (v < 0.35f) return 0.28f + v / 0.35f * 0.27f;
        return 0.62f + (v - 0.35f) / 0.65f * 0.38f;
    }

    /// <summary>
    /// Spreads the coordinate hash with shift-xor-multiply rounds, then keeps the top 24 bits of
    /// the unsigned result and divides by 2^24, giving a float in [0, 1). The result depends only
    /// on coordinates and salt, never on the world seed.
    /// </summary>
    public static float TallGrassVariation(int worldX, int worldZ, int salt)
    {
        int h = OreHash(worldX, 0, worldZ, salt);
        h = (h ^ (h >>> 16)) * 0x7feb352d;
        // The constant exceeds int.MaxValue, so it needs an unchecked cast. The multiplications
        // are expected to wrap on overflow.
        h = (h ^ (h >>> 15)) * unchecked((int)0x846ca68b);
        h ^= h >>> 16;
        return ((uint)h >> 8) / 16777216f;
    }

    // Deterministic coordinates-in -> hash-out, usable for ore placement etc.
    public static int OreHash(int worldX, int y, int worldZ, int salt)
        => (worldX * 73856093 ^ y * 19349663 ^ worldZ * 83492791 ^ salt * 40503671) & 0x7FFFFFFF;
}
