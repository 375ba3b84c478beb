/*
 * The loot of generated chests, seeded by NetServer on a chest's first opening. Each Seed method
 * recognises only its own structure's chest positions, as the generators place them, and adds a
 * fixed roll per position to the counts (indexed by ItemType), so a chest always holds the same
 * loot for the same seed. Distant structures mark their loot spot with a hay block; generation
 * puts a chest there (PlaceDistantStructureChest).
 */
namespace Alritix;

public sealed partial class World
{
    /// <summary>Each entry: the chance in percent that the item is there, and its count range.</summary>
    static readonly (ItemType Item, int Chance, int Min, int Max)[] CastleLoot =
    [
        (ItemType.Bread, 100, 1, 3), (ItemType.Arrow, 60, 4, 12), (ItemType.IronIngot, 60, 1, 4),
        (ItemType.Torch, 50, 2, 6), (ItemType.Coal, 50, 2, 6), (ItemType.GoldIngot, 20, 1, 2),
        (ItemType.IronSword, 15, 1, 1), (ItemType.Shield, 10, 1, 1), (ItemType.IronHelmet, 10, 1, 1),
    ];

    static readonly (ItemType Item, int Chance, int Min, int Max)[] FortressLoot =
    [
        (ItemType.IronIngot, 100, 2, 5), (ItemType.Bone, 60, 1, 4), (ItemType.Coal, 50, 3, 8),
        (ItemType.Arrow, 50, 4, 10), (ItemType.GoldIngot, 40, 1, 3), (ItemType.Lantern, 25, 1, 2),
        (ItemType.IronPickaxe, 15, 1, 1), (ItemType.IronChestplate, 10, 1, 1), (ItemType.Diamond, 10, 1, 1),
    ];

    static readonly (ItemType Item, int Chance, int Min, int Max)[] DungeonVaultLoot =
    [
        (ItemType.Diamond, 100, 2, 4), (ItemType.GoldIngot, 100, 4, 8), (ItemType.Emerald, 70, 1, 3),
        (ItemType.IronIngot, 60, 4, 8), (ItemType.GoldBlock, 30, 1, 1), (ItemType.DiamondSword, 25, 1, 1),
        (ItemType.DiamondChestplate, 15, 1, 1),
    ];

    static readonly (ItemType Item, int Chance, int Min, int Max)[] UnderwaterRuinLoot =
    [
        (ItemType.CopperIngot, 100, 2, 5), (ItemType.RawRiverFish, 60, 1, 3), (ItemType.GoldIngot, 50, 1, 3),
        (ItemType.Emerald, 35, 1, 2), (ItemType.FishingRod, 15, 1, 1), (ItemType.Diamond, 15, 1, 1),
        (ItemType.Map, 10, 1, 1),
    ];

    static readonly (ItemType Item, int Chance, int Min, int Max)[] ForestClearingLoot =
    [
        (ItemType.Apple, 100, 1, 4), (ItemType.Seeds, 70, 2, 6), (ItemType.Stick, 60, 2, 6),
        (ItemType.Acorn, 50, 1, 3), (ItemType.Bread, 40, 1, 2), (ItemType.Leather, 30, 1, 3),
        (ItemType.Honeycomb, 20, 1, 2), (ItemType.WoodAxe, 20, 1, 1),
    ];

    static readonly (ItemType Item, int Chance, int Min, int Max)[] UndergroundCacheLoot =
    [
        (ItemType.Coal, 100, 3, 8), (ItemType.IronRaw, 60, 2, 5), (ItemType.RawCopper, 60, 2, 6),
        (ItemType.Torch, 60, 3, 8), (ItemType.Bread, 30, 1, 2), (ItemType.RawGold, 25, 1, 3),
        (ItemType.StonePickaxe, 20, 1, 1), (ItemType.Diamond, 8, 1, 1),
    ];

    static readonly (ItemType Item, int Chance, int Min, int Max)[] DistantStructureLoot =
    [
        (ItemType.GoldIngot, 100, 2, 5), (ItemType.IronIngot, 60, 3, 6), (ItemType.Emerald, 50, 1, 3),
        (ItemType.Bread, 50, 1, 3), (ItemType.Diamond, 40, 1, 2), (ItemType.Map, 30, 1, 1),
        (ItemType.HomeCompass, 10, 1, 1),
    ];

    /// <summary>Rolls every entry of a table from the position hash, each with its own mix of it.</summary>
    static void AddLoot(int[] counts, int hash, (ItemType Item, int Chance, int Min, int Max)[] table)
    {
        for (int i = 0; i < table.Length; i++)
        {
            uint mixed = (uint)hash * 2654435761u ^ (uint)(i + 1) * 0x9E3779B9u;
            mixed ^= mixed >> 15;
            mixed *= 0x2C1B3C6Du;
            mixed ^= mixed >> 12;
            var (item, chance, min, max) = table[i];
            if (mixed % 100 < chance) counts[(int)item] += min + (int)(mixed / 100 % (uint)(max - min + 1));
        }
    }

    int LootHash(int x, int y, int z, int salt) => terrain.StructureHash(x, z, y * 131 + salt);

    /// <summary>The ground of the castle around (x, z), when that column lies in one.</summary>
    bool TryGetCastleGround(int x, int z, out int anchorX, out int anchorZ, out int ground)
    {
        var (cx, cz) = ChunkOf(x, z);
        ground = 0;
        if (!TryGetCastleAnchorCoordinates(cx, cz, out anchorX, out anchorZ)) return false;
        ground = landmarks.CastleGround(anchorX, anchorZ, WaterLevel, out _);
        return true;
    }

    /// <summary>The vault on the Throne Crypt dais, fortress-local (24, floor + 1, 43).</summary>
    public bool IsDungeonVaultChest(int x, int y, int z) =>
        TryGetCastleGround(x, z, out int anchorX, out int anchorZ, out int ground)
        && UndergroundFortressGenerator.WorldPosition(anchorX, anchorZ, 24, 43) == (x, z)
        && y == UndergroundFortressGenerator.Floor(ground) + 1;

    /// <summary>The keep's two chests and the four tower chests of PlaceCastleDetails.</summary>
    public void SeedCastleChestLoot(int x, int y, int z, int[] counts)
    {
        if (!TryGetCastleGround(x, z, out int anchorX, out int anchorZ, out int ground)) return;
        int castleX = x - (anchorX - 1) * 16, castleZ = z - (anchorZ - 1) * 16, height = y - ground - 1;
        if ((castleX, height, castleZ) is (23, 0, 20) or (27, 5, 18) or (6, 0, 6) or (42, 0, 6) or (6, 0, 42) or (42, 0, 42))
            AddLoot(counts, LootHash(x, y, z, 501), CastleLoot);
    }

    /// <summary>The mine, barracks and armory chests of the fortress; the dais chest is the vault.</summary>
    public void SeedFortressChestLoot(int x, int y, int z, int[] counts)
    {
        if (!TryGetCastleGround(x, z, out int anchorX, out int anchorZ, out int ground)
            || y != UndergroundFortressGenerator.Floor(ground)) return;
        foreach (var (localX, localZ) in new[] { (3, 3), (44, 3), (42, 28) })
            if (UndergroundFortressGenerator.WorldPosition(anchorX, anchorZ, localX, localZ) == (x, z))
                AddLoot(counts, LootHash(x, y, z, 503), FortressLoot);
    }

    public void SeedDungeonVaultLoot(int x, int y, int z, int[] counts)
    {
        if (IsDungeonVaultChest(x, y, z)) AddLoot(counts, LootHash(x, y, z, 509), DungeonVaultLoot);
    }

    /// <summary>The chest at chunk-local (8, 8) of a ruin chunk, at least five blocks under the surface.</summary>
    public void SeedUnderwaterRuinLoot(int x, int y, int z, int[] counts)
    {
        var (cx, cz) = ChunkOf(x, z);
        if ((x & 15, z & 15) != (8, 8) || y > WaterLevel - 5
            || ((cx * 73856093 ^ cz * 19349663 ^ seed) & int.MaxValue) % 23 != 0) return;
        AddLoot(counts, landmarks.UnderwaterLootHash(x, y, z), UnderwaterRuinLoot);
    }

    /// <summary>The chest at chunk-local (10, 8) of a clearing chunk in a temperate forest.</summary>
    public void SeedForestClearingLoot(int x, int y, int z, int[] counts)
    {
        var (cx, cz) = ChunkOf(x, z);
        if ((x & 15, z & 15) != (10, 8) || y <= WaterLevel + 2 || terrain.StructureHash(cx, cz, 83) % 17 != 0
            || !TerrainProfile.IsTemperateForestBiome(GetBiomeAt(cx * 16 + 8, cz * 16 + 8))) return;
        AddLoot(counts, LootHash(x, y, z, 521), ForestClearingLoot);
    }

    /// <summary>A chest in a chunk's cache column, below the sealed surface layers.</summary>
    public void SeedUndergroundCacheLoot(int x, int y, int z, int[] counts)
    {
        var (cx, cz) = ChunkOf(x, z);
        if (!TryGetUndergroundCacheColumn(cx, cz, out int cacheX, out int cacheZ) || (cacheX, cacheZ) != (x, z)
            || y <= LavaLakeLevel || y >= fields.SampleAt(x, z, WaterLevel).SurfaceHeight - CaveSeal) return;
        AddLoot(counts, LootHash(x, y, z, 523), UndergroundCacheLoot);
    }

    /// <summary>The chest at the structure's loot spot (LootPosition, Ground + LootHeight).</summary>
    public void SeedDistantStructureLoot(int x, int y, int z, int[] counts)
    {
        if (TryGetDistantLootPosition(x, z, out int lootX, out int lootY, out int lootZ) && (lootX, lootY, lootZ) == (x, y, z))
            AddLoot(counts, LootHash(x, y, z, 541), DistantStructureLoot);
    }

    bool TryGetDistantLootPosition(int x, int z, out int lootX, out int lootY, out int lootZ)
    {
        var (cx, cz) = ChunkOf(x, z);
        lootX = lootY = lootZ = 0;
        if (!distant.TryGetStructure(cx, cz, WaterLevel, IsDistantReserved, out DistantStructureDefinition site)) return false;
        var (offsetX, offsetZ) = DistantStructureGenerator.LootPosition(site.Kind);
        lootX = site.AnchorX * 16 + offsetX;
        lootY = site.Ground + DistantStructureGenerator.LootHeight(site.Kind);
        lootZ = site.AnchorZ * 16 + offsetZ;
        return true;
    }

    /// <summary>Replaces the hay block that marks a distant structure's loot spot with a chest, in the chunk that holds it.</summary>
    void PlaceDistantStructureChest(Chunk chunk)
    {
        if (TryGetDistantLootPosition(chunk.ChunkX * 16, chunk.ChunkZ * 16, out int x, out int y, out int z)
            && ChunkOf(x, z) == (chunk.ChunkX, chunk.ChunkZ) && chunk.GetLocal(x & 15, y, z & 15) == BlockType.HayBlock)
            chunk.SetLocal(x & 15, y, z & 15, BlockType.Chest);
    }
}
