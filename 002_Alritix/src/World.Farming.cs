/*
 * Crops, saplings and farmland, hazards, settlements and authored structures.
 */
namespace Alritix;

public sealed partial class World
{
    public List<(int X, int Y, int Z, BlockType Type)> TickCrops(float dt, double gameDay) =>
        throw new NotImplementedException();

    public List<(int X, int Y, int Z, BlockType Type)> TickSaplings(float dt, Random rng) =>
        throw new NotImplementedException();

    public List<(int, int, int, BlockType)> GrowSaplingNow(int x, int y, int z) =>
        throw new NotImplementedException();

    public bool CanCropGrow(int x, int y, int z) => throw new NotImplementedException();

    public bool CanPlantMushroom(int x, int y, int z) => throw new NotImplementedException();

    public bool WaterFarmland(int x, int y, int z) => throw new NotImplementedException();

    public void SaveFarming(BinaryWriter writer) => throw new NotImplementedException();

    public void LoadFarming(BinaryReader reader) => throw new NotImplementedException();

    // ApplyHazard(int chunkX, int chunkZ, HazardType hazard) belongs here once HazardType
    // (Alritix.Server.cs) compiles.

    public IEnumerable<Settlement> EnsureSettlements() => throw new NotImplementedException();

    public IReadOnlyList<string> AuthoredStructureNames => throw new NotImplementedException();

    public string AuthoredStructureDirectory => throw new NotImplementedException();

    public string ReloadAuthoredStructures() => throw new NotImplementedException();

    public bool SaveAuthoredStructure(WorldEditSession selection, string name, int rarity, out string message) =>
        throw new NotImplementedException();
}
