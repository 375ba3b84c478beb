/*
 * Runs worlds and player movement in-process with no server. SmallWorld builds a one-chunk world
 * that is saved in full, saved incrementally, exported as a server map and imported over an older
 * copy, each time loading back the same blocks, owner, spawn, chests and explored set. Further
 * tests cover world settings listing and deletion, and a player falling, walking, dodging into a
 * wall, standing in water and flying.
 */
using System.Numerics;
using Alritix;
using Xunit;

/// <summary>Local saves and player movement through World's second constructor, as the client builds its world.</summary>
public class LocalWorldTests
{
    /// <summary>One air chunk at (2,-1) with a stone block at (33, 70, -11), owned by 3 and a home.</summary>
    static World SmallWorld()
    {
        var world = new World(0, persistent: true, templatePath: null, seed: 5);
        // Chunk (2,-1) spans x 32 to 47 and z -16 to -1, so the stone at (33, 70, -11) lies inside
        // it.
        world.InstallChunk(2, -1, new ushort[ChunkData.BlockCount], 3, true);
        world.SetBlockRaw(33, 70, -11, BlockType.Stone);
        world.SetWorldSpawn(new Vector3(33f, 71f, -11f));
        return world;
    }

    [Fact]
    public void LocalSavesAndServerMapsLoadBackTheSameBlocks()
    {
        // A chest above the stone; only its second entry, 4, is checked after loading.
        var chests = new Dictionary<Vector3i, int[]> { [new Vector3i(33, 71, -11)] = [0, 4] };
        // alpha is a full save and gamma an incremental one from a captured snapshot; both must
        // load the same.
        WorldStore.Save("clientlib", "alpha", SmallWorld(), chests, [42L]);
        WorldStore.SaveIncremental("clientlib", "gamma", WorldStore.Capture(SmallWorld(), chests, [42L]));

        foreach (string id in new[] { "alpha", "gamma" })
        {
            var world = new World(0, persistent: true, templatePath: null, seed: 5);
            var loadedChests = new Dictionary<Vector3i, int[]>();
            var explored = new HashSet<long>();
            Assert.True(WorldStore.Load("clientlib", id, world, loadedChests, explored));
            Assert.Equal(BlockType.Stone, world.GetBlock(33, 70, -11));
            Assert.Equal(BlockType.Air, world.GetBlock(33, 71, -11));
            Assert.True(world.TryGetOwner(2, -1, out int owner) && owner == 3 && world.IsHomeChunk(2, -1));
            Assert.Equal((true, new Vector3(33f, 71f, -11f)), (world.HasWorldSpawn, world.WorldSpawn));
            Assert.Equal(4, loadedChests[new Vector3i(33, 71, -11)][1]);
            Assert.Equal([42L], explored);
        }
        // One chunk can be read straight from an incremental save, as a full block array.
        Assert.True(WorldStore.TryLoadChunkIncremental("clientlib", "gamma", 2, -1, out ushort[] blocks));
        Assert.Equal(ChunkData.BlockCount, blocks.Length);

        string map = Path.Combine(TestGameData.Home, "export", "map.sav");
        WorldStore.ExportServerSave("clientlib", "alpha", map);
        // An older chunk folder of the same world gives way to the import.
        var older = SmallWorld();
        // beta holds air where alpha has stone, so stone after the import shows the map replaced
        // it.
        older.SetBlockRaw(33, 70, -11, BlockType.Air);
        WorldStore.SaveIncremental("clientlib", "beta", WorldStore.Capture(older));
        WorldStore.ImportServerSave(map, "clientlib", "beta");
        var imported = new World(0, persistent: true, templatePath: null, seed: 5);
        var importedChests = new Dictionary<Vector3i, int[]>();
        Assert.True(WorldStore.Load("clientlib", "beta", imported, importedChests));
        Assert.Equal(BlockType.Stone, imported.GetBlock(33, 70, -11));
        Assert.Equal(new Vector3(33f, 71f, -11f), imported.WorldSpawn);
        Assert.Equal(4, importedChests[new Vector3i(33, 71, -11)][1]);
        // Exporting a world that was never saved throws.
        Assert.Throws<InvalidDataException>(() => WorldStore.ExportServerSave("clientlib", "never-saved", map));
    }

    [Fact]
    public void WorldSettingsListNewestFirstAndDeleteTheWorld()
    {
        // UniqueId turns the space into an underscore; once that id is saved, the same name gets a
        // _2 suffix.
        var meta = new WorldMeta { Id = WorldMeta.UniqueId("meta-tag", "My World"), Name = "My World", Seed = -12, Type = WorldType.Flat,
            Generator = TerrainGeneratorKind.Diffusion, DiffusionTilesAcross = 4, Mode = GameMode.Creative, Mobs = false, CreatedUtcTicks = 200 };
        Assert.Equal("My_World", meta.Id);
        meta.Save("meta-tag");
        // Created earlier (100 ticks against 200), so it lists second.
        new WorldMeta { Id = WorldMeta.UniqueId("meta-tag", "My World"), Name = "Older", CreatedUtcTicks = 100 }.Save("meta-tag");
        WorldStore.Save("meta-tag", "My_World", SmallWorld());

        var all = WorldMeta.LoadAll("meta-tag");
        Assert.Equal(["My_World", "My_World_2"], all.Select(m => m.Id));
        var loaded = all[0];
        // Weather was never set and loads as true.
        Assert.Equal(("My World", -12, WorldType.Flat, TerrainGeneratorKind.Diffusion, 4, GameMode.Creative, false, true),
            (loaded.Name, loaded.Seed, loaded.Type, loaded.Generator, loaded.DiffusionTilesAcross, loaded.Mode, loaded.Mobs, loaded.Weather));

        WorldMeta.Delete("meta-tag", "My_World");
        Assert.Null(WorldMeta.Load("meta-tag", "My_World"));
        // Delete removes the saved blocks as well as the settings.
        Assert.False(WorldStore.Exists("meta-tag", "My_World"));
    }

    [Fact]
    public void PlayerFallsLandsAndStopsAtAWall()
    {
        var world = new World(0, persistent: true, templatePath: null, seed: 5);
        world.InstallChunk(0, 0, new ushort[ChunkData.BlockCount], -1, false);
        // A stone floor at y 64 over the chunk, with a two-block wall at x = 8.
        for (int x = 0; x < 16; x++)
        for (int z = 0; z < 16; z++)
        {
            world.SetBlockRaw(x, 64, z, BlockType.Stone);
            if (x == 8) { world.SetBlockRaw(x, 65, z, BlockType.Stone); world.SetBlockRaw(x, 66, z, BlockType.Stone); }
        }

        // Starts 3 blocks above the floor's top face at 65.
        var player = new Player(new Vector3(4.5f, 68f, 4.5f));
        float impact = 0f;
        // 40 steps of 0.05 s, keeping the largest fall impact seen.
        for (int frame = 0; frame < 40; frame++)
        {
            player.Walk(world, Vector3.Zero, false, false, false, 0.05f);
            impact = Math.Max(impact, player.LastFallImpact);
        }
        Assert.True(player.OnGround);
        Assert.Equal(65f, player.Position.Y, 2);
        Assert.True(impact > 0f);

        // Walking +X stops between 7.6 and 7.7, short of the wall face at x = 8, with Y still 65.
        for (int frame = 0; frame < 40; frame++) player.Walk(world, Vector3.UnitX, false, false, true, 0.05f);
        Assert.InRange(player.Position.X, 7.6f, 7.7f);
        Assert.Equal(65f, player.Position.Y, 2);

        // A dodge back toward the wall slides into it and stops there too.
        player.Position = new Vector3(6f, 65f, 4.5f);
        player.Dodge(Vector3.UnitX, 20f);
        // 20 steps of 0.05 s carry the dodge into the same wall.
        for (int frame = 0; frame < 20; frame++) player.ApplyDodgeMotion(world, 0.05f);
        Assert.InRange(player.Position.X, 7.6f, 7.7f);

        world.SetBlockRaw(2, 65, 2, BlockType.Water);
        player.Position = new Vector3(2.5f, 65f, 2.5f);
        Assert.True(player.IsInWater(world));

        // Fly adds the offset straight to the position, (2.5, 65, 2.5) + (0, 10, 1) = (2.5, 75,
        // 3.5), and clears velocity and ground contact.
        player.Fly(new Vector3(0f, 10f, 1f));
        Assert.Equal((new Vector3(2.5f, 75f, 3.5f), Vector3.Zero, false), (player.Position, player.Velocity, player.OnGround));
    }
}
