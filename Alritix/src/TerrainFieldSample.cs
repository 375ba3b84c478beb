/*
 * Immutable bundle of one column's generated values: surface block height, biome, ocean depth,
 * river influence and climate values.
 */
namespace Alritix;

/// <summary>Terrain fields sampled for world generation.</summary>
public readonly struct TerrainFieldSample(
    int surfaceHeight,
    BiomeType biome,
    double oceanDepth,
    double riverInfluence,
    float temperature = 0,
    float temperatureVariation = 0,
    float precipitation = 0,
    float precipitationVariation = 0)
{
    public readonly int SurfaceHeight = surfaceHeight;
    public readonly BiomeType Biome = biome;
    /// <summary>
    /// As filled by SampleAt, both lie in 0 to 1, and RiverInfluence can reach 1 at a channel's
    /// center.
    /// </summary>
    public readonly double OceanDepth = oceanDepth, RiverInfluence = riverInfluence;
    public readonly float Temperature = temperature;
    public readonly float TemperatureVariation = temperatureVariation;
    public readonly float Precipitation = precipitation;
    public readonly float PrecipitationVariation = precipitationVariation;
}
