/*
 * Contract for a terrain generator that samples one column at a time for a given water level.
 */
namespace Alritix;

public interface ITerrainFieldProvider
{
    TerrainGeneratorKind Kind { get; }
    int Version { get; }
    string Revision { get; }

    TerrainFieldSample SampleAt(int worldX, int worldZ, int waterLevel);
}
