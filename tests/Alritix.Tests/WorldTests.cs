/*
 * Tests World generation, reads that must not load chunks, edit permissions, removal events, fluid
 * settling, lighting, and removing and installing chunks. Each test builds its own seed-7 world
 * with chunk radius 1 and a solid floor, so nothing carries over between tests. TopY finds a
 * column's highest non-air block.
 */
using System.Numerics;
using Alritix;
using Xunit;

public class WorldTests
{
    const int Seed = 7;

    static World NewWorld() => new(Seed, chunkRadius: 1) { SolidFloor = true };

    static int TopY(ChunkData chunk, int x, int z)
    {
        // Scans down from MaxY and stops at MinY without checking it, so an all-air column returns
        // MinY.
        int y = VoxelDimensions.MaxY;
        while (y > VoxelDimensions.MinY && chunk.GetLocal(x, y, z) == BlockType.Air) y--;
        return y;
    }

    [Fact]
    public void GenerationIsDeterministicPerSeedAndFillsEveryColumn()
    {
        Chunk chunk = NewWorld().GenerateChunkData(2, -1);

        // Generation depends only on seed and chunk: the same seed gives the same hash and seed +
        // 1 gives a different one.
        Assert.Equal(chunk.ComputeBlockHash(), NewWorld().GenerateChunkData(2, -1).ComputeBlockHash());
        Assert.NotEqual(chunk.ComputeBlockHash(), new World(Seed + 1, chunkRadius: 1) { SolidFloor = true }.GenerateChunkData(2, -1).ComputeBlockHash());
        var profile = new TerrainProfile(Seed);
        int caveCells = 0, surfaceColumns = 0;
        for (int x = 0; x < 16; x++)
        for (int z = 0; z < 16; z++)
        {
            Assert.Equal(BlockType.Bedrock, chunk.GetLocal(x, VoxelDimensions.MinY, z));
            // Chunk (2, -1) covers blocks x 32 to 47 and z -16 to -1. Water columns fill up to the
            // water level, so a column reaches the surface when its top is at least max(surface,
            // water level).
            int surface = profile.SampleAt(2 * 16 + x, -16 + z, World.WaterLevel).SurfaceHeight;
            if (TopY(chunk, x, z) >= Math.Max(surface, World.WaterLevel)) surfaceColumns++;
            // Cells from just above the bedrock floor up to four below the surface are counted as
            // caves when they hold air or lava.
            for (int y = VoxelDimensions.MinY + 1; y < surface - 4; y++)
                if (chunk.GetLocal(x, y, z) is BlockType.Air or BlockType.Lava) caveCells++;
        }
        // Cave mouths may open a few columns; every other column keeps its surface.
        Assert.True(surfaceColumns > 200, $"{surfaceColumns} columns reach the surface");
        Assert.True(caveCells > 0, "no caves carved");
        // Without SolidFloor the bottom layer is air, not bedrock.
        Assert.Equal(BlockType.Air, new World(Seed, chunkRadius: 1).GenerateChunkData(2, -1).GetLocal(0, VoxelDimensions.MinY, 0));
    }

    [Fact]
    public void LowColumnsFillWithWaterUpToTheWaterLevel()
    {
        var profile = new TerrainProfile(Seed);
        // Steps x by 7 until the profile gives a surface at least 5 below the water level. wx >> 4
        // is its chunk and wx & 15 its local x.
        int wx = 0;
        while (profile.SampleAt(wx, 0, World.WaterLevel).SurfaceHeight >= World.WaterLevel - 4) wx += 7;
        int surface = profile.SampleAt(wx, 0, World.WaterLevel).SurfaceHeight;

        Chunk chunk = NewWorld().GenerateChunkData(wx >> 4, 0);

        Assert.Equal(World.WaterLevel, TopY(chunk, wx & 15, 0));
        Assert.Equal(BlockType.Water, chunk.GetLocal(wx & 15, surface + 1, 0));
        Assert.NotEqual(BlockType.Water, chunk.GetLocal(wx & 15, surface, 0));
    }

    [Fact]
    public void ReadsNeverGenerateChunks()
    {
        World world = NewWorld();

        // Reading an unloaded chunk returns Air and creates nothing. GetSurfaceHeight predicts the
        // height without loading, while TryGetSurfaceHeight fails until the chunk is loaded. Once
        // it is loaded, both give the same height.
        Assert.Equal(BlockType.Air, world.GetBlock(5, 10, 5));
        Assert.Null(world.GetChunk(0, 0));
        Assert.False(world.TryGetSurfaceHeight(5, 5, out _));
        int predicted = world.GetSurfaceHeight(5, 5);
        Assert.Null(world.GetChunk(0, 0));

        world.EnsureChunk(0, 0);
        Assert.Equal(predicted, world.GetSurfaceHeight(5, 5));
        Assert.True(world.TryGetSurfaceHeight(5, 5, out int measured));
        Assert.Equal(predicted, measured);
    }

    [Fact]
    public void TryEditRefusesUnloadedAndForeignChunksWhileForceEditOnlyNeedsALoadedChunk()
    {
        World world = NewWorld();
        Assert.False(world.ForceEdit(3, 100, 3, BlockType.Stone));
        world.EnsureChunk(0, 0);

        // TryEdit's first argument is the player. Player 5 is refused on an unowned chunk. After
        // player 4 takes the chunk, player 5 is still refused and player 4 succeeds.
        Assert.False(world.TryEdit(5, 3, 100, 3, BlockType.Stone));
        world.SetOwner(0, 0, 4);
        Assert.False(world.TryEdit(5, 3, 100, 3, BlockType.Stone));
        Assert.True(world.TryEdit(4, 3, 100, 3, BlockType.Stone));
        Assert.Equal(BlockType.Stone, world.GetBlock(3, 100, 3));
        Assert.False(world.ForceEdit(3, VoxelDimensions.MaxY + 1, 3, BlockType.Stone));
        Assert.True(world.ForceEdit(3, 101, 3, BlockType.Stone));
        // The block is already stone, so SetBlockRaw reports no change.
        Assert.False(world.SetBlockRaw(3, 101, 3, BlockType.Stone));
    }

    [Fact]
    public void ReplacingAChestOrBedRaisesItsRemovalEvent()
    {
        World world = NewWorld();
        world.EnsureChunk(0, 0);
        var chests = new List<Vector3i>();
        var beds = new List<(Vector3i, BlockType)>();
        // Placing a chest or bed raises nothing. Overwriting one does, whether through ForceEdit
        // or SetBlockRaw, and the bed event carries the old block type.
        world.ChestRemoved += chests.Add;
        world.BedRemoved += (cell, block) => beds.Add((cell, block));

        world.ForceEdit(1, 120, 1, BlockType.Chest);
        world.ForceEdit(2, 120, 1, BlockType.Bed);
        Assert.Empty(chests);
        world.ForceEdit(1, 120, 1, BlockType.Air);
        world.SetBlockRaw(2, 120, 1, BlockType.Stone);

        Assert.Equal([new Vector3i(1, 120, 1)], chests);
        Assert.Equal([(new Vector3i(2, 120, 1), BlockType.Bed)], beds);
    }

    [Fact]
    public void MiningNextToStillWaterWakesTheFluid()
    {
        World world = NewWorld();
        world.EnsureChunk(0, 0);
        // Builds a closed basin: floors under (4, 4) and (5, 4) at y 149, and four walls around
        // (4, 150, 4). The water is set raw, so the first tick has nothing to move.
        foreach (var (x, y, z) in new[] { (4, 149, 4), (5, 149, 4), (3, 150, 4), (5, 150, 4), (4, 150, 3), (4, 150, 5) })
            world.SetBlockRaw(x, y, z, BlockType.Stone);
        world.SetBlockRaw(4, 150, 4, BlockType.Water);
        Assert.Empty(world.TickFluids(1f));

        // Opening the east wall, which has floor under it, lets the water spread into that cell
        // within five ticks.
        world.ForceEdit(5, 150, 4, BlockType.Air);
        var changes = new List<(int x, int y, int z, BlockType type)>();
        for (int i = 0; i < 5; i++) changes.AddRange(world.TickFluids(1f));

        Assert.Contains((5, 150, 4, BlockType.Water), changes);
    }

    [Fact]
    public void AGeneratedCaveSpringStaysStillUntilSomethingNextToItChanges()
    {
        World world = NewWorld();
        int x = 0, z = 0, roof = int.MinValue;
        // Walks cells with x = i % 4096 and z = i / 4096. It skips columns that are not springs
        // and columns at local x 0 or 15, so x + 1 stays inside the loaded chunk. Each candidate's
        // lava is searched from 8 below the column top downward, and the first lava found is the
        // roof.
        for (int i = 1; roof == int.MinValue; i++)
        {
            (x, z) = (i % 4096, i / 4096);
            if (!NaturalLava.IsCaveSpring(x, z) || (x & 15) is 0 or 15) continue;
            Chunk chunk = world.EnsureChunk(x >> 4, z >> 4);
            for (int y = TopY(chunk, x & 15, z & 15) - 8; y > VoxelDimensions.MinY && roof == int.MinValue; y--)
                if (chunk.GetLocal(x & 15, y, z & 15) == BlockType.Lava) roof = y;
        }
        // Generated chunks bring nothing that flows on its own.
        Assert.Empty(world.TickFluids(1f));

        // Opening the cell beside the lava at roof height must bring lava down the same column,
        // below the roof, within three ticks.
        world.ForceEdit(x + 1, roof, z, BlockType.Air);
        var changes = new List<(int x, int y, int z, BlockType type)>();
        for (int i = 0; i < 3; i++) changes.AddRange(world.TickFluids(1f));

        Assert.Contains(changes, c => (c.x, c.z, c.type) == (x, z, BlockType.Lava) && c.y < roof);
    }

    [Fact]
    public void TwoLavaFlowsThatMeetSettle()
    {
        World world = NewWorld();
        world.EnsureChunk(0, 0);
        // A stone floor at y 199 holds two lava sources at x 3 and 10. After 40 ticks the flows
        // must be settled, so a further tick changes nothing.
        for (int x = 0; x < 16; x++)
        for (int z = 0; z < 16; z++)
            world.SetBlockRaw(x, 199, z, BlockType.Stone);
        world.ForceEdit(3, 200, 8, BlockType.Lava);
        world.ForceEdit(10, 200, 8, BlockType.Lava);

        for (int i = 0; i < 40; i++) world.TickFluids(1f);

        Assert.Empty(world.TickFluids(1f));
    }

    [Fact]
    public void SkyLightReachesUnderAnOverhangButNotFromAnUnloadedNeighbour()
    {
        World world = NewWorld();
        Chunk chunk = world.EnsureChunk(0, 0);
        // A 5 by 5 stone roof at y 250. The cave cell sits 20 below the top at local (0, 5), next
        // to chunk (-1, 0), which is not loaded.
        for (int x = 4; x <= 8; x++)
        for (int z = 4; z <= 8; z++)
            world.SetBlockRaw(x, 250, z, BlockType.Stone);
        int cave = TopY(chunk, 0, 5) - 20;
        world.SetBlockRaw(0, cave, 5, BlockType.Air);

        world.RelightRegion(0, 15, 0, 15);

        // The cell under the roof's edge has open sky beside it at x 3 and gets 14. The cave cell,
        // bordering only the unloaded chunk, gets 0.
        Assert.Equal(14, world.GetSkyLight(4, 249, 6));
        Assert.Equal(0, world.GetSkyLight(0, cave, 5));
    }

    [Fact]
    public void AChunkCopiedOutAndInstalledAgainKeepsItsBlocksAndOwnership()
    {
        World world = NewWorld();
        Chunk chunk = world.EnsureChunk(1, 1);
        world.ForceEdit(20, 130, 20, BlockType.Glowstone);
        world.SetOwner(1, 1, 9);
        world.MarkHome(1, 1);
        // Blocks and hash are copied before removal. RemoveChunk unloads the blocks but keeps the
        // ownership and home mark.
        ushort[] blocks = chunk.CopyBlocks();
        ulong hash = chunk.ComputeBlockHash();

        Assert.True(world.RemoveChunk(1, 1));
        Assert.Null(world.GetChunk(1, 1));
        Assert.True(world.TryGetOwner(1, 1, out int owner) && owner == 9 && world.IsHomeChunk(1, 1));
        Assert.Contains((1, 1, 9, true), world.AllOwnership());

        // Installing with owner -1 and home false restores identical blocks. The glowstone's block
        // light of 15 shows that lighting is rebuilt on install.
        world.InstallChunk(1, 1, blocks, owner: -1, home: false);
        Assert.Equal(hash, world.GetChunk(1, 1).ComputeBlockHash());
        Assert.Equal(BlockType.Glowstone, world.GetBlock(20, 130, 20));
        Assert.Equal(15, world.GetBlockLight(20, 130, 20));
    }

    [Fact]
    public void AGeneratedChunkIsDroppedWhenOneBecameResidentMeanwhile()
    {
        World world = NewWorld();
        Chunk generated = world.GenerateChunkData(0, 0);
        Chunk resident = world.EnsureChunk(0, 0);

        // The generated chunk was made before the resident one appeared, so installing it must
        // leave the resident chunk in place.
        world.InstallGeneratedChunk(generated);

        Assert.Same(resident, world.GetChunk(0, 0));
    }

    [Fact]
    public void AShortStoredArrayIsCompletedByGenerationOnlyWhenAsked()
    {
        World world = NewWorld();
        ushort[] generated = world.GenerateChunkData(0, 0).CopyBlocks();
        // The prefix holds 16 * 16 * 64 zeros. Without generateMissing, the rest of the chunk
        // stays air. With it, the stored prefix is kept and every later entry matches generation.
        var prefix = new ushort[16 * 16 * 64];

        world.InstallChunk(0, 0, prefix, -1, false);
        Assert.Equal(BlockType.Air, world.GetChunk(0, 0).GetLocal(0, 100, 0));
        world.InstallChunk(0, 0, prefix, -1, false, generateMissing: true);

        ushort[] installed = world.GetChunk(0, 0).CopyBlocks();
        Assert.Equal(0, installed[0]);
        Assert.Equal(generated[prefix.Length..], installed[prefix.Length..]);
    }

    [Fact]
    public void RelightingABoxWiderThanTheLightingTileWorks()
    {
        World world = NewWorld();
        world.EnsureChunk(0, 0);
        // Chunk (12, 0) spans x 192 to 207 and holds the glowstone at x 200. The relit x range
        // from -10 to 210 spans both loaded chunks, and the cells on either side of the glowstone
        // must both get 14.
        world.EnsureChunk(12, 0);
        world.SetBlockRaw(200, 140, 5, BlockType.Glowstone);

        world.RelightRegion(-10, 210, 0, 10);

        Assert.Equal(14, world.GetBlockLight(201, 140, 5));
        Assert.Equal(14, world.GetBlockLight(199, 140, 5));
    }
}
