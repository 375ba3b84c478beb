/*
 * Tests castle behaviour on a seed-7 world: finding the nearest ruined castle, capturing it, and
 * saving and loading that state. They also check that the fortress is built under a captured
 * castle, that restorations charge their cost once, and that each loot seeder fills only its own
 * chest, the same way every time. CastleWorld supplies the castle's anchor chunk and ground
 * height. Castle calls take chunk coordinates, while block reads use block coordinates derived as
 * chunk * 16 + local offset. AssertSeedsLoot checks each seeder's output for content,
 * repeatability and position.
 */
using Alritix;
using Xunit;

public class WorldCastlesTests
{
    const int Seed = 7;

    /// <summary>
    /// All worlds share one seed, so a freshly built world has its castles at the same chunks as
    /// the world that was saved.
    /// </summary>
    static World NewWorld() => new(Seed, chunkRadius: 1) { SolidFloor = true };

    static (World World, int AnchorX, int AnchorZ, int Ground) CastleWorld()
    {
        World world = NewWorld();
        Assert.True(world.TryFindNearestRuinedCastle(0, 0, out int anchorX, out int anchorZ));
        // Ground is one below the warden's Y. The fortress floor and the block positions in later
        // tests are derived from this value.
        return (world, anchorX, anchorZ, (int)world.CastleWardenPosition(anchorX, anchorZ).Y - 1);
    }

    [Fact]
    public void KeepIsFoundAndCaptureWithBossesSurvivesSaveAndLoad()
    {
        var (world, anchorX, anchorZ, _) = CastleWorld();
        // Only the anchor chunk is the keep, but neighbouring chunks such as (anchorX + 1, anchorZ
        // - 1) still belong to the castle.
        Assert.True(world.IsCastleKeepChunk(anchorX, anchorZ));
        Assert.False(world.IsCastleKeepChunk(anchorX + 1, anchorZ));
        Assert.True(world.IsRuinedCastleChunk(anchorX + 1, anchorZ - 1));
        Assert.False(world.IsCastleCaptured(anchorX, anchorZ));

        // A capture through any castle chunk takes the whole castle: player 6 can't capture it
        // again through the anchor, and ownership reaches the opposite corner chunk.
        Assert.True(world.CaptureCastle(anchorX + 1, anchorZ, 5));
        Assert.False(world.CaptureCastle(anchorX, anchorZ, 6));
        Assert.True(world.TryGetOwner(anchorX - 1, anchorZ + 1, out int owner) && owner == 5);
        // The boss is marked through a neighbour chunk but queried at the anchor, so defeats are
        // recorded per castle, not per chunk.
        world.MarkFortressBossDefeated(anchorX - 1, anchorZ, FortressBossKind.GateWarden);
        var stream = new MemoryStream();
        world.SaveCastles(new BinaryWriter(stream));
        World loaded = NewWorld();
        stream.Position = 0;
        loaded.LoadCastles(new BinaryReader(stream));

        Assert.True(loaded.IsCastleCaptured(anchorX - 1, anchorZ - 1));
        Assert.True(loaded.IsFortressBossDefeated(anchorX, anchorZ, FortressBossKind.GateWarden));
        Assert.Equal(1, loaded.FortressWardensDefeatedCount(anchorX, anchorZ));
        // The progress message is checked against the state read back from the stream, not against
        // the original world.
        Assert.Equal("1/8 wardens defeated; next: Collapsed Mine: Buried Foreman.",
            loaded.FortressProgressMessage(anchorX, anchorZ, FortressBossKind.GateWarden));
        // A fresh world with the same seed that loaded nothing stays uncaptured, so the capture
        // comes only from LoadCastles.
        Assert.False(NewWorld().IsCastleCaptured(anchorX, anchorZ));
    }

    [Fact]
    public void CaptureOpensTheFortressInResidentAndLaterInstalledPieces()
    {
        var (world, anchorX, anchorZ, ground) = CastleWorld();
        // This chunk is resident before the capture, and chunk (anchorX - 1, anchorZ - 1) is
        // loaded only afterwards. This covers both ways a fortress piece can appear. Vault and
        // mine are fortress-local cells (24, 43) and (3, 3) mapped to world positions.
        world.EnsureChunk(anchorX, anchorZ + 1);
        int floor = UndergroundFortressGenerator.Floor(ground);
        var (vaultX, vaultZ) = UndergroundFortressGenerator.WorldPosition(anchorX, anchorZ, 24, 43);
        var (mineX, mineZ) = UndergroundFortressGenerator.WorldPosition(anchorX, anchorZ, 3, 3);

        Assert.True(world.CaptureCastle(anchorX, anchorZ, 5));
        world.EnsureChunk(anchorX - 1, anchorZ - 1);

        Assert.Equal(BlockType.Chest, world.GetBlock(vaultX, floor + 1, vaultZ));
        Assert.True(world.IsDungeonVaultChest(vaultX, floor + 1, vaultZ));
        Assert.Equal(BlockType.Chest, world.GetBlock(mineX, floor, mineZ));
        // A second pass builds nothing over what players changed.
        world.ForceEdit(mineX, floor, mineZ, BlockType.Air);
        // EnsureCastleDungeon is called again after the mine chest's cell was cleared.
        world.EnsureCastleDungeon(anchorX, anchorZ);
        Assert.Equal(BlockType.Air, world.GetBlock(mineX, floor, mineZ));
    }

    [Fact]
    public void RestorationTakesItsCostOnceAndChangesStatusAndBlocks()
    {
        var (world, anchorX, anchorZ, ground) = CastleWorld();
        var inventory = new int[Items.Count];
        // Before a capture, the restore fails with a message naming the warden, and nothing is
        // charged.
        Assert.False(world.TryRestoreCastle(anchorX, anchorZ, 5, "farm", inventory, out string message));
        Assert.Contains("Warden", message);
        // The corner chunk is loaded so that the farm's blocks have somewhere to go.
        world.EnsureChunk(anchorX - 1, anchorZ - 1);
        Assert.True(world.CaptureCastle(anchorX, anchorZ, 5));

        Assert.False(world.TryRestoreCastle(anchorX, anchorZ, 5, "farm", inventory, out message));
        Assert.Contains("16 Wheat Seeds", message);
        inventory[(int)ItemType.Seeds] = 20;
        inventory[(int)ItemType.Dirt] = 16;
        // The restore still fails for a player who is not the owner and for an unknown restoration
        // name, even with enough items. The status line keeps showing the farm's cost of 16.
        Assert.False(world.TryRestoreCastle(anchorX, anchorZ, 6, "farm", inventory, out _));
        Assert.False(world.TryRestoreCastle(anchorX, anchorZ, 5, "moat", inventory, out _));
        Assert.Contains("farm: 16 ", world.CastleRestorationStatus(anchorX, anchorZ, 5));

        // The name matches ignoring case, through a neighbour chunk. Cost is 16 seeds and 16 dirt:
        // 20 seeds leave 4 and 16 dirt leave 0.
        Assert.True(world.TryRestoreCastle(anchorX + 1, anchorZ, 5, "Farm", inventory, out message));
        Assert.Equal(4, inventory[(int)ItemType.Seeds]);
        Assert.Equal(0, inventory[(int)ItemType.Dirt]);
        Assert.Contains("farm: restored", world.CastleRestorationStatus(anchorX, anchorZ, 5));
        // The farmland lands at local (6, 12) of chunk (anchorX - 1, anchorZ - 1), at ground
        // height.
        Assert.Equal(BlockType.Farmland, world.GetBlock((anchorX - 1) * 16 + 6, ground, (anchorZ - 1) * 16 + 12));
        inventory[(int)ItemType.Seeds] = 16;
        inventory[(int)ItemType.Dirt] = 16;
        // A second restore of the same thing fails and takes nothing, so seeds stay at 16.
        Assert.False(world.TryRestoreCastle(anchorX, anchorZ, 5, "farm", inventory, out _));
        Assert.Equal(16, inventory[(int)ItemType.Seeds]);
    }

    /// <summary>
    /// Seeds the same cell twice and the cell at x + 1 once. Loot must be non-empty, identical on
    /// both runs, and absent one block away, so each table is tied to its exact position.
    /// </summary>
    static void AssertSeedsLoot(Action<int, int, int, int[]> seedLoot, int x, int y, int z)
    {
        int[] first = new int[Items.Count], second = new int[Items.Count], elsewhere = new int[Items.Count];
        seedLoot(x, y, z, first);
        seedLoot(x, y, z, second);
        seedLoot(x + 1, y, z, elsewhere);
        Assert.True(first.Sum() > 0, $"no loot at ({x},{y},{z})");
        Assert.Equal(first, second);
        Assert.Equal(0, elsewhere.Sum());
    }

    [Fact]
    public void EachLootTableFillsItsOwnChestDeterministically()
    {
        var (world, anchorX, anchorZ, ground) = CastleWorld();
        int floor = UndergroundFortressGenerator.Floor(ground);
        var (vaultX, vaultZ) = UndergroundFortressGenerator.WorldPosition(anchorX, anchorZ, 24, 43);
        var (armoryX, armoryZ) = UndergroundFortressGenerator.WorldPosition(anchorX, anchorZ, 42, 28);
        // The castle chest sits at local (23, 20) of chunk (anchorX - 1, anchorZ - 1), one block
        // above ground.
        AssertSeedsLoot(world.SeedCastleChestLoot, (anchorX - 1) * 16 + 23, ground + 1, (anchorZ - 1) * 16 + 20);
        AssertSeedsLoot(world.SeedFortressChestLoot, armoryX, floor, armoryZ);
        AssertSeedsLoot(world.SeedDungeonVaultLoot, vaultX, floor + 1, vaultZ);
        var vault = new int[Items.Count];
        // The fortress seeder puts nothing in the vault chest, so the two tables don't fill each
        // other's cells.
        world.SeedFortressChestLoot(vaultX, floor + 1, vaultZ, vault);
        Assert.Equal(0, vault.Sum());

        // Multiplication binds tighter than ^, and & int.MaxValue clears the sign bit so % 23 is
        // never negative. The loop finds the first chunk x, with chunk z fixed at 3, where this
        // value is a multiple of 23. Loot is then seeded at that chunk's centre, 8 below the water
        // level.
        int ruinX = 0;
        while (((ruinX * 73856093 ^ 3 * 19349663 ^ Seed) & int.MaxValue) % 23 != 0) ruinX++;
        AssertSeedsLoot(world.SeedUnderwaterRuinLoot, ruinX * 16 + 8, World.WaterLevel - 8, 3 * 16 + 8);

        var profile = new TerrainProfile(Seed);
        int clearingX = 0, clearingZ = 0;
        // Scans chunk x from 0 to 300 and then moves to the next z row. It stops at the first
        // chunk whose structure hash with salt 83 is a multiple of 17 and whose centre column is
        // temperate forest.
        while (profile.StructureHash(clearingX, clearingZ, 83) % 17 != 0
               || !TerrainProfile.IsTemperateForestBiome(world.GetBiomeAt(clearingX * 16 + 8, clearingZ * 16 + 8)))
            if (++clearingX > 300) { clearingX = 0; clearingZ++; }
        AssertSeedsLoot(world.SeedForestClearingLoot, clearingX * 16 + 10, World.WaterLevel + 10, clearingZ * 16 + 8);

        // The first call only finds a chunk x in chunk row 2 that has a cache column. The second
        // call fetches that column's block coordinates.
        int cacheChunk = 0;
        while (!world.TryGetUndergroundCacheColumn(cacheChunk, 2, out _, out _)) cacheChunk++;
        world.TryGetUndergroundCacheColumn(cacheChunk, 2, out int cacheX, out int cacheZ);
        AssertSeedsLoot(world.SeedUndergroundCacheLoot, cacheX, -30, cacheZ);
    }

    [Fact]
    public void DistantStructureLootSpotHoldsASeededChest()
    {
        World world = NewWorld();
        var generator = new DistantStructureGenerator(new TerrainProfile(Seed));
        // Scans a 160 by 160 chunk area and tries each structure site's loot cell, using anchor *
        // 16 plus the kind's offset, at ground plus the kind's height. x >> 4 gives the chunk even
        // for negative x. Sites without a chest there are skipped. The test passes at the first
        // chest and fails only if none is found.
        for (int chunkX = 0; chunkX < 160; chunkX++)
        for (int chunkZ = 0; chunkZ < 160; chunkZ++)
        {
            if (!generator.TryGetStructure(chunkX, chunkZ, World.WaterLevel, world.IsRuinedCastleChunk, out var site)) continue;
            var (offsetX, offsetZ) = DistantStructureGenerator.LootPosition(site.Kind);
            int x = site.AnchorX * 16 + offsetX, y = site.Ground + DistantStructureGenerator.LootHeight(site.Kind), z = site.AnchorZ * 16 + offsetZ;
            world.EnsureChunk(x >> 4, z >> 4);
            if (world.GetBlock(x, y, z) != BlockType.Chest) continue;
            AssertSeedsLoot(world.SeedDistantStructureLoot, x, y, z);
            return;
        }
        Assert.Fail("no distant structure with a chest found");
    }
}
