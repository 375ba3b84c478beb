/*
 * Tests crop and mushroom growth, sapling growth, hazards, settlements and authored structures on
 * seed-7 worlds. Most crop cases build a lone farmland cell with a crop above it inside loaded
 * chunk (0, 0). They drive TickCrops with a second argument that rises across calls, and they
 * check the exact block changes each call returns.
 */
using Alritix;
using Xunit;

public class WorldFarmingTests
{
    static World NewWorld() => new(7, chunkRadius: 1) { SolidFloor = true };

    /// <summary>Farmland high in open sky at (8,300,8) with the given crop on it.</summary>
    static World Field(BlockType crop)
    {
        // The chunk must be loaded first, because ForceEdit into an unloaded chunk does nothing
        // (see WorldTests).
        World world = NewWorld();
        world.EnsureChunk(0, 0);
        world.ForceEdit(8, 300, 8, BlockType.Farmland);
        world.ForceEdit(8, 301, 8, crop);
        return world;
    }

    [Fact]
    public void ACropOnMoistFarmlandAdvancesItsStagesAndItsTimingSurvivesSaveAndLoad()
    {
        World world = Field(BlockType.Wheat0);
        // Watering turns the farmland into MoistFarmland, and only moist farmland lets the wheat
        // advance in these steps.
        Assert.True(world.WaterFarmland(8, 300, 8));
        Assert.Equal(BlockType.MoistFarmland, world.GetBlock(8, 300, 8));

        // No change at 0.0 or 0.2, and stage 1 at 0.3. After loading, no change at 0.5 and stage 2
        // at 0.56. So the loaded world must carry the pending timing over, not restart it.
        Assert.Empty(world.TickCrops(1f, 0.0));
        Assert.Empty(world.TickCrops(1f, 0.2));
        Assert.Equal([(8, 301, 8, BlockType.Wheat1)], world.TickCrops(1f, 0.3));

        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        world.SaveFarming(writer);
        // A sentinel written after SaveFarming and read back after LoadFarming proves that loading
        // consumes exactly the bytes that saving wrote.
        writer.Write(12345);
        World loaded = NewWorld();
        // Farming state and blocks are carried separately, so the loaded world gets the blocks by
        // installing a copy of the chunk.
        loaded.InstallChunk(0, 0, world.GetChunk(0, 0).CopyBlocks(), owner: -1, home: false);
        stream.Position = 0;
        var reader = new BinaryReader(stream);
        loaded.LoadFarming(reader);
        Assert.Equal(12345, reader.ReadInt32());

        Assert.Empty(loaded.TickCrops(1f, 0.5));
        Assert.Equal([(8, 301, 8, BlockType.Wheat2)], loaded.TickCrops(1f, 0.56));
        Assert.Empty(loaded.TickCrops(1f, 0.9));
        // By 1.0 the moist farmland has dried back to Farmland, and that is the only change
        // reported.
        Assert.Equal([(8, 300, 8, BlockType.Farmland)], loaded.TickCrops(1f, 1.0));
    }

    [Fact]
    public void CropsGrowOnlyOnMoistLitFarmlandAndMushroomsOnlyOnRoofedDirt()
    {
        // This farmland is never watered, so nothing grows by 2, yet CanCropGrow still answers
        // true for the crop cell.
        World dry = Field(BlockType.Carrot0);
        dry.TickCrops(1f, 0);
        Assert.Empty(dry.TickCrops(1f, 2));
        Assert.True(dry.CanCropGrow(8, 301, 8));

        World dark = Field(BlockType.Carrot0);
        // Puts stone on all eight neighbours at heights 300 to 302, plus directly above the crop
        // at 302, for 25 blocks in all. The crop and farmland cells are left alone, so the crop
        // sits in the dark with its own column blocked.
        for (int dx = -1; dx <= 1; dx++)
        for (int dz = -1; dz <= 1; dz++)
        for (int dy = 0; dy <= 2; dy++)
            if (dx != 0 || dz != 0 || dy == 2) dark.ForceEdit(8 + dx, 300 + dy, 8 + dz, BlockType.Stone);
        dark.WaterFarmland(8, 300, 8);
        dark.TickCrops(1f, 0);
        Assert.False(dark.CanCropGrow(8, 301, 8));
        Assert.Empty(dark.TickCrops(1f, 0.5));

        World cave = NewWorld();
        cave.EnsureChunk(0, 0);
        // Dirt under open sky refuses a mushroom. Stone four blocks above the cell roofs it and
        // makes planting allowed.
        cave.ForceEdit(8, 300, 8, BlockType.Dirt);
        Assert.False(cave.CanPlantMushroom(8, 301, 8));
        cave.ForceEdit(8, 305, 8, BlockType.Stone);
        Assert.True(cave.CanPlantMushroom(8, 301, 8));
        cave.ForceEdit(8, 301, 8, BlockType.RedMushroomStart);
        cave.TickCrops(1f, 0);
        Assert.Equal([(8, 301, 8, BlockType.RedMushroomGrown)], cave.TickCrops(1f, 0.3));
    }

    [Fact]
    public void ASaplingGrowsIntoAYoungOakAfterItsDelayUnlessItHasNoRoom()
    {
        World world = NewWorld();
        world.EnsureChunk(0, 0);
        // Stone two above the sapling blocks the tree, so GrowSaplingNow returns no changes.
        world.ForceEdit(8, 299, 8, BlockType.Dirt);
        world.ForceEdit(8, 300, 8, BlockType.Sapling);
        world.ForceEdit(8, 302, 8, BlockType.Stone);
        Assert.Empty(world.GrowSaplingNow(8, 300, 8));

        // Ticks one second at a time, up to 800 seconds, and stops at the first tick that reports
        // any change. The seeded rng decides when growth happens.
        world.ForceEdit(8, 302, 8, BlockType.Air);
        var rng = new Random(1);
        var changes = new List<(int X, int Y, int Z, BlockType Type)>();
        for (int second = 0; second < 800 && changes.Count == 0; second++) changes.AddRange(world.TickSaplings(1f, rng));

        Assert.Contains((8, 300, 8, BlockType.Wood), changes);
        Assert.Contains((8, 304, 8, BlockType.Leaves), changes);
        Assert.Equal(BlockType.Wood, world.GetBlock(8, 303, 8));
        Assert.Equal(BlockType.Leaves, world.GetBlock(10, 303, 8));
        // After growth the sapling is gone, so even a 1000-second tick changes nothing.
        Assert.Empty(world.TickSaplings(1000f, rng));
    }

    [Fact]
    public void AHazardIsWrittenIntoTheSurfaceOfTheChunk()
    {
        // Counts blocks of one type in the chunk by local coordinates, from fromY up to MaxY.
        static int Count(Chunk chunk, BlockType type, int fromY)
        {
            int count = 0;
            for (int x = 0; x < 16; x++)
            for (int z = 0; z < 16; z++)
            for (int y = fromY; y <= VoxelDimensions.MaxY; y++)
                if (chunk.GetLocal(x, y, z) == type) count++;
            return count;
        }
        // Each hazard gets a fresh world and chunk (-3, 1). Parkour is checked through the lava it
        // places. The count must rise and BlockRevision must increase.
        foreach (var (hazard, block) in new[] { (HazardType.Lava, BlockType.Lava), (HazardType.Fire, BlockType.Fire), (HazardType.Parkour, BlockType.Lava) })
        {
            World world = NewWorld();
            Chunk chunk = world.EnsureChunk(-3, 1);
            int before = Count(chunk, block, World.WaterLevel - 8);
            long revision = chunk.BlockRevision;

            world.ApplyHazard(-3, 1, hazard);

            Assert.True(Count(chunk, block, World.WaterLevel - 8) > before, hazard.ToString());
            Assert.True(chunk.BlockRevision > revision);
        }
    }

    [Fact]
    public void SettlementsAreTheSameForTheSeedSkipPlayerChunksAndAreHeldByTheNeutralOwner()
    {
        World world = NewWorld();
        // Player 3 owns chunk (6, -7) before any settlement is placed.
        world.SetOwner(6, -7, 3);

        // The same-seed world without that owner gets two settlements, so the claimed chunk keeps
        // one out. The second EnsureSettlements call leaves chunk (9, 5) with the same hash, so it
        // doesn't rebuild.
        Settlement village = Assert.Single(world.EnsureSettlements());
        ulong built = world.GetChunk(9, 5).ComputeBlockHash();
        Settlement again = Assert.Single(world.EnsureSettlements());

        Assert.Equal(GreenrowVillage.Name, village.Name);
        Assert.Equal(built, world.GetChunk(9, 5).ComputeBlockHash());
        World sameSeed = NewWorld();
        Assert.Equal(2, sameSeed.EnsureSettlements().Count());
        Assert.Equal(built, sameSeed.GetChunk(9, 5).ComputeBlockHash());
        Assert.Equal(village.Npcs[0].Pos.Y, again.Npcs[0].Pos.Y);
        Assert.True(world.TryGetOwner(9, 5, out int owner) && owner == SettlementIds.NeutralOwner);
        Assert.True(world.IsHomeChunk(9, 5));
        Assert.True(world.TryGetOwner(6, -7, out owner) && owner == 3);
        // Cobblestone lies under the first NPC at block (152, 88), the centre of chunk (9, 5).
        Assert.Equal(BlockType.Cobblestone, world.GetBlock(9 * 16 + 8, (int)village.Npcs[0].Pos.Y - 1, 5 * 16 + 8));
    }

    [Fact]
    public void ACapturedStructureIsSavedAndLoadedBack()
    {
        // The structure folder comes from this variable. Pointing it at a unique temp folder, then
        // restoring it and deleting the folder in finally, keeps other runs unaffected.
        string previous = Environment.GetEnvironmentVariable("ALRITIX_STRUCTURES");
        string folder = Path.Combine(Path.GetTempPath(), "alritix-structures-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ALRITIX_STRUCTURES", folder);
        try
        {
            World world = NewWorld();
            world.EnsureChunk(0, 0);
            world.ForceEdit(1, 300, 1, BlockType.Stone);
            world.ForceEdit(2, 301, 1, BlockType.Glowstone);
            var selection = new WorldEditSession();
            // Without corner positions the save fails, and the message mentions //pos1.
            Assert.False(world.SaveAuthoredStructure(selection, "hut", 10000, out string message));
            Assert.Contains("//pos1", message);

            // Corners are inclusive: x 0 to 3 gives size 4 and y 300 to 302 gives 3. Blocks are
            // stored relative to Pos1, so (1, 300, 1) becomes (1, 0, 1). Only non-air blocks
            // appear, and the name "Hut" is stored as "hut".
            selection.Pos1 = new Vector3i(0, 300, 0);
            selection.Pos2 = new Vector3i(3, 302, 3);
            Assert.True(world.SaveAuthoredStructure(selection, "Hut", 10000, out message), message);

            Assert.Equal(["hut"], world.AuthoredStructureNames);
            AuthoredStructureTemplate template = Assert.Single(AuthoredStructureStore.LoadAll(out _));
            Assert.Equal((4, 3, 4), (template.SizeX, template.SizeY, template.SizeZ));
            Assert.Equal([(1, 0, 1, BlockType.Stone), (2, 1, 1, BlockType.Glowstone)],
                template.Blocks.Select(block => (block.X, block.Y, block.Z, block.Type)));
            // A new world lists the structure too, because it is read back from the folder.
            Assert.Equal(["hut"], NewWorld().AuthoredStructureNames);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ALRITIX_STRUCTURES", previous);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
