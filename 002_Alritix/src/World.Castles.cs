/*
 * Ruined castles, the underground fortress beneath them and the loot of generated chests.
 */
using System.Numerics;

namespace Alritix;

public sealed partial class World
{
    public bool IsRuinedCastleChunk(int chunkX, int chunkZ) =>
        landmarks.IsRuinedCastleChunk(chunkX, chunkZ, WaterLevel, IsCastleReserved);

    public bool IsCastleKeepChunk(int chunkX, int chunkZ) => throw new NotImplementedException();

    public bool TryGetCastleAnchorCoordinates(int chunkX, int chunkZ, out int anchorX, out int anchorZ) =>
        throw new NotImplementedException();

    public bool IsSameCastle(Vector3 position, int chunkX, int chunkZ) => throw new NotImplementedException();

    public Vector3 CastleWardenPosition(int chunkX, int chunkZ) => throw new NotImplementedException();

    public bool IsCastleCaptured(int chunkX, int chunkZ) => throw new NotImplementedException();

    public bool CaptureCastle(int chunkX, int chunkZ, int ownerId) => throw new NotImplementedException();

    public void EnsureCastleDungeon(int chunkX, int chunkZ) => throw new NotImplementedException();

    public bool TryFindNearestRuinedCastle(int chunkX, int chunkZ, out int castleChunkX, out int castleChunkZ) =>
        throw new NotImplementedException();

    public string CastleRestorationStatus(int chunkX, int chunkZ, int ownerId) => throw new NotImplementedException();

    public bool TryRestoreCastle(int chunkX, int chunkZ, int ownerId, string upgrade, int[] inventory, out string message) =>
        throw new NotImplementedException();

    public bool IsGeneratedWatchtowerChunk(int chunkX, int chunkZ) => throw new NotImplementedException();

    public bool IsGeneratedRiverCrossingChunk(int chunkX, int chunkZ) => throw new NotImplementedException();

    public static IEnumerable<FortressBossKind> FortressWardens() => throw new NotImplementedException();

    public static string FortressDistrictName(FortressBossKind kind) => throw new NotImplementedException();

    public static string FortressBossName(FortressBossKind kind) => throw new NotImplementedException();

    public Vector3 FortressPosition(int chunkX, int chunkZ, int x, int z) => throw new NotImplementedException();

    public Vector3 FortressBossPosition(int chunkX, int chunkZ, FortressBossKind boss) => throw new NotImplementedException();

    public bool IsFortressBossDefeated(int chunkX, int chunkZ, FortressBossKind boss) => throw new NotImplementedException();

    public void MarkFortressBossDefeated(int chunkX, int chunkZ, FortressBossKind boss) => throw new NotImplementedException();

    public int FortressWardensDefeatedCount(int anchorX, int anchorZ) => throw new NotImplementedException();

    public bool AreFortressWardensDefeated(int chunkX, int chunkZ) => throw new NotImplementedException();

    public string FortressProgressMessage(int chunkX, int chunkZ, FortressBossKind kind) => throw new NotImplementedException();

    public bool IsDungeonVaultChest(int x, int y, int z) => throw new NotImplementedException();

    public void SeedCastleChestLoot(int x, int y, int z, int[] counts) => throw new NotImplementedException();

    public void SeedFortressChestLoot(int x, int y, int z, int[] counts) => throw new NotImplementedException();

    public void SeedDungeonVaultLoot(int x, int y, int z, int[] counts) => throw new NotImplementedException();

    public void SeedUnderwaterRuinLoot(int x, int y, int z, int[] counts) => throw new NotImplementedException();

    public void SeedForestClearingLoot(int x, int y, int z, int[] counts) => throw new NotImplementedException();

    public void SeedUndergroundCacheLoot(int x, int y, int z, int[] counts) => throw new NotImplementedException();

    public void SeedDistantStructureLoot(int x, int y, int z, int[] counts) => throw new NotImplementedException();
}
