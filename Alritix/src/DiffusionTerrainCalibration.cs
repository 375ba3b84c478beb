/*
 * Turns coarse model elevation and climate for one block column into a block height, river carving
 * and a biome, adding seeded noise. SampleAt converts meters to a base height, shifts temperature
 * and precipitation by noise, and carves rivers toward a riverbed. It classifies the biome from
 * the uncarved height, so rivers never change it.
 */
namespace Alritix;

/// <summary>Converts low-resolution model land/depth/climate samples into stable block-level structure.</summary>
public sealed class DiffusionTerrainCalibration
{
    private readonly PerlinNoise noise;

    public DiffusionTerrainCalibration(long seed)
    {
        // Folds the high and low 32 bits of the seed, together with a fixed constant, into the int
        // seed the noise takes.
        int coordinateSeed = unchecked((int)seed ^ (int)(seed >> 32) ^ 0x5D3A_91C7);
        noise = new(coordinateSeed);
    }

    public TerrainFieldSample SampleAt(
        int worldX,
        int worldZ,
        int waterLevel,
        short elevationMeters,
        float modelTemperature,
        float temperatureVariation,
        float modelPrecipitation,
        float precipitationVariation)
    {
        int baseHeight = HeightFromMeters(elevationMeters, waterLevel);
        // Depth grows linearly to 1 at -900 m, so -450 m gives 0.5; land gives 0.
        double oceanDepth = Math.Clamp(-elevationMeters / 900d, 0, 1);
        double macro = noise.FBM(worldX * 0.00072 + 431, worldZ * 0.00072 - 719, 4, 0.52);
        double regional = noise.FBM(worldX * 0.0021 - 181, worldZ * 0.0021 + 307, 2, 0.50);
        float temperature = modelTemperature + (float)(macro * 38 + regional * 7);
        double humidity = noise.FBM(worldX * 0.00063 - 863, worldZ * 0.00063 + 557, 4, 0.52);
        double weather = noise.FBM(worldX * 0.0018 + 239, worldZ * 0.0018 - 419, 2, 0.50);
        float precipitation = Math.Clamp(modelPrecipitation + (float)(humidity * 1900 + weather * 350), 0, 5000);
        double riverInfluence = RiverInfluenceAt(worldX, worldZ, baseHeight, waterLevel, oceanDepth);
        int height = baseHeight;
        if (riverInfluence > 0)
        {
            double beverage = noise.FBM(worldX * 0.0015 + 73, worldZ * 0.0015 - 127, 2, 0.50);
            // The riverbed sits 2 below water, or 3 below where beverage exceeds 0.22.
            int riverbed = waterLevel - 2 - (beverage > 0.22 ? 1 : 0);
            // Blends toward the riverbed by influence: height 70, riverbed 60 and influence 0.5
            // give 65.
            height = (int)Math.Round(height + (riverbed - height) * riverInfluence);
        }
        BiomeType biome = ClassifyBiome(
            baseHeight,
            waterLevel,
            temperature,
            precipitation,
            precipitationVariation);
        return new(
            height,
            biome,
            oceanDepth,
            riverInfluence,
            temperature,
            temperatureVariation,
            precipitation,
            precipitationVariation);
    }

    /// <summary>Maps model elevation in meters to a block height relative to the water level.</summary>
    public static int HeightFromMeters(short meters, int waterLevel)
    {
        const int MinimumSurface = -58, MaximumSurface = 318;
        double offsetFromWater;
        if (meters >= 0)
        {
            // Above sea level it adds one block per 6 m, plus one per 4 m beyond 120 m, so 600 m
            // gives 100 + 120 = 220 blocks above water before clamping.
            offsetFromWater = meters / 6d + Math.Max(0, meters - 120) / 4d;
            return Math.Clamp(waterLevel + (int)Math.Round(offsetFromWater), MinimumSurface, MaximumSurface);
        }
        // Below sea level, depth grows with a square root: -90 m gives 10 - 3.16 = 6.84, so the
        // offset -7.84 rounds to 8 below water, and -1 m still lands 1 below.
        double bathymetry = Math.Sqrt(Math.Abs(meters) + 10) - Math.Sqrt(10);
        offsetFromWater = -1 - bathymetry;
        return Math.Clamp(waterLevel + (int)Math.Round(offsetFromWater), MinimumSurface, MaximumSurface);
    }

    public static BiomeType ClassifyBiome(
        int naturalHeight,
        int waterLevel,
        float temperature,
        float precipitation,
        float precipitationVariation)
    {
        const float Cold = 0, Cool = 8, Temperate = 18, Warm = 25;
        const float Arid = 350, Humid = 1500, VeryWet = 1700;

        // Checks run in order and the first match wins, so height bands override climate.
        if (naturalHeight < waterLevel - 10) return BiomeType.DeepOcean;
        if (naturalHeight <= waterLevel + 2)
            return temperature < Cool ? BiomeType.RockyCoast : BiomeType.TropicalCoast;
        if (naturalHeight >= 96)
            return temperature < 5 ? BiomeType.FrozenPeaks : BiomeType.Highlands;

        if (temperature < Cold)
            return precipitation <= 350 ? BiomeType.Tundra : BiomeType.SnowyTaiga;
        if (temperature > Warm && precipitation < 300) return BiomeType.Badlands;
        // Temperature 20 with precipitation 500 at mid height skips Badlands and lands here in
        // Desert.
        if (temperature > Temperate && precipitation < 600) return BiomeType.Desert;
        if (temperature > 21 && precipitation > Humid) return BiomeType.Jungle;
        if (precipitation > VeryWet && naturalHeight <= waterLevel + 8)
            return temperature > 17 ? BiomeType.MangroveSwamp : BiomeType.Swamp;
        if (temperature > 16 && precipitation < 950) return BiomeType.Savanna;
        if (precipitation > 1200) return BiomeType.Forest;
        return precipitationVariation > 0.75f || precipitation < Arid ? BiomeType.Steppe : BiomeType.Plains;
    }

    private double RiverInfluenceAt(
        int worldX,
        int worldZ,
        int naturalHeight,
        int waterLevel,
        double oceanDepth)
    {
        // Open ocean (depth 0.18 or more, about -162 m), ground 3 or more below water, and heights
        // of 128 and up get no river.
        if (oceanDepth >= 0.18 || naturalHeight <= waterLevel - 3 || naturalHeight >= 128) return 0;

        const double WidthScale = 0.0022;
        double broadField = noise.FBM(worldX * WidthScale + 977, worldZ * WidthScale - 641, 3, 0.5);
        double widthVariation = noise.FBM(worldX * 0.0009 - 313, worldZ * 0.0009 + 829, 2, 0.5);
        double width = 0.035 + Math.Max(0, widthVariation) * 0.025;
        double broadRiver = ChannelInfluence(broadField, width);
        double localField = noise.FBM(worldX * 0.0062 - 151, worldZ * 0.0062 + 223, 3, 0.5);
        // A finer, narrower channel field is scaled to at most 0.72, and the stronger of the two
        // channels is kept.
        double localChannel = ChannelInfluence(localField, 0.018) * 0.72;
        double channel = Math.Max(broadRiver, localChannel);
        // Rivers fade out between heights 94 and 122, running at half strength at 108.
        double highlandFade = 1 - SmoothStep(94, 122, naturalHeight);
        return channel * highlandFade;
    }

    private static double ChannelInfluence(double field, double width)
    {
        // Influence is 1 where the field is 0 and falls smoothly to 0 where |field| equals the
        // width, so field 0.0175 with width 0.035 gives 0.5.
        double t = Math.Clamp((width - Math.Abs(field)) / width, 0, 1);
        return t * t * (3 - 2 * t);
    }

    private static double SmoothStep(double first, double last, double value)
    {
        double t = Math.Clamp((value - first) / (last - first), 0, 1);
        return t * t * (3 - 2 * t);
    }
}
