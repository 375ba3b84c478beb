/*
 * The server's world: an IBlockWorld over a WorldChunkStore of Chunks (chunks, owners and home
 * marks), and the one place that builds and drives the shared generators and simulations. Blocks
 * are packed ushorts (id plus fluid level and direction) in each chunk's layer-major array. Reads
 * never generate; GenerateChunkData builds a detached chunk on any thread, and the game thread
 * installs it. Crops, hazards and settlements are in World.Farming.cs, castles, the fortress and
 * chest loot in World.Castles.cs, and chunk generation in World.Generation.cs.
 */
using System.Numerics;

namespace Alritix;

public sealed partial class World : IBlockWorld
{
    /// <summary>The sea level every generator and biome rule assumes.</summary>
    public const int WaterLevel = 63;

    readonly WorldChunkStore<Chunk> store = new();
    readonly int seed;
    /// <summary>Always built from the seed: structure hashes, caves, caverns and ores exist only here.</summary>
    readonly TerrainProfile terrain;
    /// <summary>Surface heights and biomes: the Diffusion provider when given, else the profile.</summary>
    readonly ITerrainFieldProvider fields;
    readonly LandmarkGenerator landmarks;
    readonly DistantStructureGenerator distant;
    readonly AuthoredStructureGenerator authored;
    readonly WorldLighting lighting;
    readonly FluidSimulation fluids;
    readonly FireSimulation fire;
    /// <summary>Chunks within this Chebyshev radius of the origin get no generated structures.</summary>
    readonly int spawnRadius;

    public World(int seed, ITerrainFieldProvider terrainGeneration = null, int chunkRadius = 16)
        : this(chunkRadius, persistent: true, templatePath: null, seed, terrainGeneration)
    {
    }

    /// <summary>
    /// Creates no chunks: chunks come from the region store, a save or generation on demand.
    /// Every chunk installed or generated is kept until RemoveChunk, whatever persistent says, and
    /// templatePath is accepted for the save tools that pass it.
    /// </summary>
    public World(int radius, bool persistent, string templatePath, int seed, ITerrainFieldProvider terrainGeneration = null)
    {
        this.seed = seed;
        spawnRadius = radius;
        terrain = new TerrainProfile(seed);
        fields = terrainGeneration ?? terrain;
        landmarks = new LandmarkGenerator(seed, terrain, fields);
        distant = new DistantStructureGenerator(terrain, fields);
        authored = new AuthoredStructureGenerator(terrain, fields);
        lighting = new WorldLighting(GetChunk, GetBlock);
        fluids = new FluidSimulation(this);
        fire = new FireSimulation(this, () => store.Chunks, lighting.GetSkyLight);
    }

    public event Action<Vector3i> ChestRemoved;
    public event Action<Vector3i, BlockType> BedRemoved;

    /// <summary>Invoked on the generator thread with the elapsed Stopwatch ticks of each chunk.</summary>
    public Action<long> ChunkGeneratedTicks { get; set; }

    /// <summary>Generated columns stand on an unbreakable bedrock floor; when false (hub) they float over a void.</summary>
    public bool SolidFloor { get; set; }

    public bool HasWorldSpawn { get; private set; }
    public Vector3 WorldSpawn { get; private set; }
    public float Daylight { get; set; } = 1f;
    public WeatherState Weather { get; } = new();

    public void SetWorldSpawn(Vector3 spawn)
    {
        WorldSpawn = spawn;
        HasWorldSpawn = true;
    }

#region Blocks
    public ushort GetPackedBlock(int x, int y, int z)
    {
        if (y > VoxelDimensions.MaxY) return 0;
        if (y < VoxelDimensions.MinY) return SolidFloor ? (ushort)BlockType.Bedrock : (ushort)0;
        var (cx, cz) = ChunkOf(x, z);
        Chunk chunk = store.Get(cx, cz);
        return chunk == null ? (ushort)0 : chunk.GetPackedLocal(x - cx * 16, y, z - cz * 16);
    }

    public BlockType GetBlock(int x, int y, int z) => FluidState.BlockOf(GetPackedBlock(x, y, z));

    public FluidState GetFluidState(int x, int y, int z) => FluidState.StateOf(GetPackedBlock(x, y, z));

    /// <summary>A silent write: no relight and no fluid wake-up. True only when the stored value changed.</summary>
    public bool SetBlockRaw(int x, int y, int z, BlockType type) => Write(x, y, z, (ushort)type);

    public bool SetFluidStateRaw(int x, int y, int z, FluidState state)
    {
        BlockType block = GetBlock(x, y, z);
        return block is BlockType.Water or BlockType.Lava && Write(x, y, z, FluidState.Pack(block, state));
    }

    /// <summary>
    /// The common write path: every block change passes here, so a chest or bed replaced by any
    /// means (edits, mobs, fluids, WorldEdit) raises its removal event.
    /// </summary>
    bool Write(int x, int y, int z, ushort packed)
    {
        if (y < VoxelDimensions.MinY || y > VoxelDimensions.MaxY) return false;
        var (cx, cz) = ChunkOf(x, z);
        Chunk chunk = store.Get(cx, cz);
        if (chunk == null) return false;
        int localX = x - cx * 16, localZ = z - cz * 16;
        BlockType previous = chunk.GetLocal(localX, y, localZ);
        if (!chunk.SetPackedLocal(localX, y, localZ, packed)) return false;
        chunk.InvalidateMeshSectionForBlock(y);
        if (previous != FluidState.BlockOf(packed))
        {
            if (previous == BlockType.Chest) ChestRemoved?.Invoke(new Vector3i(x, y, z));
            if (Blocks.IsBed(previous)) BedRemoved?.Invoke(new Vector3i(x, y, z), previous);
            TrackFarming(x, y, z, FluidState.BlockOf(packed));
        }
        return true;
    }

    /// <summary>
    /// The authoritative edit with no claim check. False outside the world border or height
    /// range or in a chunk that is not loaded; otherwise the block is written (water and lava as
    /// sources), fluids next to it wake and the area is relit.
    /// </summary>
    public bool ForceEdit(int x, int y, int z, BlockType type)
    {
        if (!WorldBorder.ContainsBlock(x, z) || y < VoxelDimensions.MinY || y > VoxelDimensions.MaxY) return false;
        var (cx, cz) = ChunkOf(x, z);
        if (store.Get(cx, cz) == null) return false;
        BlockType previous = GetBlock(x, y, z);
        if (!SetBlockRaw(x, y, z, type)) return true;
        fluids.BlockChanged(x, y, z, previous);
        RelightRegion(x - 15, x + 15, z - 15, z + 15);
        return true;
    }

    /// <summary>The claim-checked edit: only in a loaded chunk whose recorded owner is ownerId.</summary>
    public bool TryEdit(int ownerId, int x, int y, int z, BlockType type)
    {
        var (cx, cz) = ChunkOf(x, z);
        return store.TryGetOwner(cx, cz, out int owner) && owner == ownerId && ForceEdit(x, y, z, type);
    }

    public List<(int X, int Y, int Z, BlockType Type)> SettleSandColumn(int x, int y, int z) =>
        BlockPhysics.SettleSandColumn(this, x, y, z);

    public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out Vector3i hit, out Vector3i previous) =>
        WorldRaycast.TryCast(this, origin.X, origin.Y, origin.Z, direction.X, direction.Y, direction.Z,
            maxDistance, out hit, out previous);

    /// <summary>
    /// Whether an object covering the given offsets from (x,y,z) fits: every cell inside the
    /// height range, in a loaded chunk, and free of solid collision (a door may replace a door).
    /// </summary>
    public bool CanPlaceObject(int x, int y, int z, IReadOnlyList<Vector3i> deltas)
    {
        foreach (Vector3i delta in deltas)
        {
            int cellX = x + delta.X, cellY = y + delta.Y, cellZ = z + delta.Z;
            var (cx, cz) = ChunkOf(cellX, cellZ);
            if (cellY < VoxelDimensions.MinY || cellY > VoxelDimensions.MaxY || store.Get(cx, cz) == null) return false;
            BlockType block = GetBlock(cellX, cellY, cellZ);
            if (Blocks.IsSolidCollision(block) && !Blocks.IsDoor(block)) return false;
        }
        return true;
    }
#endregion

#region Chunks
    public (int Cx, int Cz) ChunkOf(float x, float z) => ChunkOf((int)MathF.Floor(x), (int)MathF.Floor(z));

    public (int Cx, int Cz) ChunkOf(int x, int z) => (x >> 4, z >> 4);

    /// <summary>The resident chunk or null; never generates or loads.</summary>
    public Chunk GetChunk(int chunkX, int chunkZ) => store.Get(chunkX, chunkZ);

    public IEnumerable<Chunk> AllChunks() => store.Chunks;

    /// <summary>The resident chunk, or one generated and installed now.</summary>
    public Chunk EnsureChunk(int chunkX, int chunkZ)
    {
        Chunk chunk = store.Get(chunkX, chunkZ);
        if (chunk != null) return chunk;
        InstallGeneratedChunk(GenerateChunkData(chunkX, chunkZ));
        return store.Get(chunkX, chunkZ);
    }

    /// <summary>
    /// Installs a chunk built by GenerateChunkData, on the game thread. A chunk that became
    /// resident while it was generated wins, and this one is dropped.
    /// </summary>
    public void InstallGeneratedChunk(Chunk chunk)
    {
        if (store.Get(chunk.ChunkX, chunk.ChunkZ) != null) return;
        store.Put(chunk.ChunkX, chunk.ChunkZ, chunk);
        Settle(chunk);
    }

    /// <summary>
    /// Installs stored blocks, replacing any resident chunk. A short array keeps its stored
    /// prefix; the rest is generated when generateMissing is set and stays air otherwise.
    /// </summary>
    public void InstallChunk(int chunkX, int chunkZ, ushort[] blocks, int owner, bool home, bool generateMissing = false)
    {
        Chunk chunk = generateMissing && blocks.Length < ChunkData.BlockCount
            ? GenerateChunkData(chunkX, chunkZ)
            : new Chunk(chunkX, chunkZ);
        if (generateMissing && blocks.Length < ChunkData.BlockCount)
        {
            ushort[] merged = chunk.CopyBlocks();
            Array.Copy(blocks, merged, blocks.Length);
            blocks = merged;
        }
        chunk.LoadBlocks(blocks);
        Restore(chunk, owner, home);
    }

    /// <summary>Pre-v16 data: one byte per block id, from the bottom up.</summary>
    public void InstallLegacyChunk(int chunkX, int chunkZ, byte[] blocks, int owner, bool home, bool generateMissing = false)
    {
        if (generateMissing && blocks.Length < ChunkData.BlockCount)
        {
            ushort[] merged = GenerateChunkData(chunkX, chunkZ).CopyBlocks();
            for (int i = 0; i < blocks.Length; i++) merged[i] = blocks[i];
            InstallChunk(chunkX, chunkZ, merged, owner, home);
            return;
        }
        Chunk chunk = new(chunkX, chunkZ);
        chunk.LoadBlocks(blocks);
        Restore(chunk, owner, home);
    }

    void Restore(Chunk chunk, int owner, bool home)
    {
        store.Put(chunk.ChunkX, chunk.ChunkZ, chunk);
        if (owner >= 0) store.SetOwner(chunk.ChunkX, chunk.ChunkZ, owner);
        if (home) store.MarkHome(chunk.ChunkX, chunk.ChunkZ);
        chunk.RestoredFromStorage = true;
        Settle(chunk);
    }

    /// <summary>Lights a newly resident chunk with its neighbours' edges and resumes its flowing fluids.</summary>
    void Settle(Chunk chunk)
    {
        ApplyCastleState(chunk);
        int x0 = chunk.ChunkX * 16, z0 = chunk.ChunkZ * 16;
        RelightRegion(x0 - 1, x0 + 16, z0 - 1, z0 + 16);
        chunk.InvalidateMeshSectionsForRange(VoxelDimensions.MinY, VoxelDimensions.MaxY);
        if (!chunk.TryGetOccupiedBounds(out int minY, out int maxY)) return;
        for (int y = minY; y <= maxY; y++)
        for (int z = 0; z < 16; z++)
        for (int x = 0; x < 16; x++)
        {
            ushort packed = chunk.GetPackedLocal(x, y, z);
            if (FluidState.BlockOf(packed) is BlockType.Water or BlockType.Lava && !FluidState.StateOf(packed).IsSource)
                fluids.ResumeFluid(x0 + x, y, z0 + z);
        }
    }

    /// <summary>Evicts a chunk; its owner and home mark stay.</summary>
    public bool RemoveChunk(int chunkX, int chunkZ)
    {
        if (!store.Remove(chunkX, chunkZ, out Chunk chunk)) return false;
        chunk.DisposeMesh();
        return true;
    }
#endregion

#region Ownership
    public bool TryGetOwner(int chunkX, int chunkZ, out int ownerId) => store.TryGetOwner(chunkX, chunkZ, out ownerId);

    public void SetOwner(int chunkX, int chunkZ, int ownerId) => store.SetOwner(chunkX, chunkZ, ownerId);

    public bool ClearOwner(int chunkX, int chunkZ) => store.ClearOwner(chunkX, chunkZ);

    /// <summary>A captured chunk changes hands and stops being anyone's home.</summary>
    public void TransferChunk(int chunkX, int chunkZ, int newOwnerId)
    {
        store.SetOwner(chunkX, chunkZ, newOwnerId);
        store.UnmarkHome(chunkX, chunkZ);
    }

    public bool IsHomeChunk(int chunkX, int chunkZ) => store.IsHome(chunkX, chunkZ);

    public void MarkHome(int chunkX, int chunkZ) => store.MarkHome(chunkX, chunkZ);

    public bool UnmarkHome(int chunkX, int chunkZ) => store.UnmarkHome(chunkX, chunkZ);

    public IEnumerable<(int ChunkX, int ChunkZ, int OwnerId, bool HomeChunk)> AllOwnership() => store.OwnershipEntries;
#endregion

#region Light
    public byte GetSkyLight(int x, int y, int z) => lighting.GetSkyLight(x, y, z);

    public byte GetBlockLight(int x, int y, int z) => lighting.GetBlockLight(x, y, z);

    /// <summary>
    /// Relights an inclusive x/z box of any size. WorldLighting packs cells for squares of at
    /// most 126, so larger boxes are lit in tiles of 96.
    /// </summary>
    public void RelightRegion(int x0, int x1, int z0, int z1)
    {
        const int tile = 96;
        for (int tx = x0; tx <= x1; tx += tile)
        for (int tz = z0; tz <= z1; tz += tile)
            lighting.RelightArea(tx, Math.Min(x1, tx + tile - 1), tz, Math.Min(z1, tz + tile - 1));
    }

    public void RelightArea(int x0, int x1, int z0, int z1) => RelightRegion(x0, x1, z0, z1);
#endregion

#region Terrain queries
    /// <summary>
    /// Feet height: the first open y above the topmost non-air block. An unloaded column answers
    /// with the generator's prediction (surface or water, plus one) without generating.
    /// </summary>
    public int GetSurfaceHeight(int x, int z)
    {
        if (TryGetSurfaceHeight(x, z, out int y)) return y;
        return Math.Max(QuerySample(x, z).SurfaceHeight, WaterLevel) + 1;
    }

    /// <summary>
    /// The fields at a column for a query; where a Diffusion tile has not been accepted yet, the
    /// seed's own profile answers instead of failing the caller's tick.
    /// </summary>
    TerrainFieldSample QuerySample(int x, int z)
    {
        try { return fields.SampleAt(x, z, WaterLevel); }
        catch (AuthoritativeTerrainTileMissingException) { return terrain.SampleAt(x, z, WaterLevel); }
    }

    /// <summary>The same measurement for a loaded, non-empty column only.</summary>
    public bool TryGetSurfaceHeight(int x, int z, out int y)
    {
        y = 0;
        var (cx, cz) = ChunkOf(x, z);
        Chunk chunk = store.Get(cx, cz);
        if (chunk == null || !chunk.TryGetOccupiedBounds(out int minY, out int maxY)) return false;
        for (int top = maxY; top >= minY; top--)
            if (chunk.GetLocal(x - cx * 16, top, z - cz * 16) != BlockType.Air)
            {
                y = top + 1;
                return true;
            }
        return false;
    }

    public BiomeType GetBiomeAt(int x, int z) => QuerySample(x, z).Biome;

    public bool IsMajorCavernAt(int x, int y, int z) => terrain.IsMajorCavernAt(x, y, z);

    /// <summary>Far terrain for one 256-block tile, from the fields only, so it is safe on any thread.</summary>
    public DistantTerrainTileData BuildDistantTerrainTile(int tileX, int tileZ)
    {
        var heights = new short[DistantTerrainCodec.SampleCount];
        var biomes = new byte[DistantTerrainCodec.SampleCount];
        for (int gz = 0; gz < DistantTerrainCodec.GridSize; gz++)
        for (int gx = 0; gx < DistantTerrainCodec.GridSize; gx++)
        {
            TerrainFieldSample sample = fields.SampleAt(tileX * DistantTerrainCodec.TileSize + gx * DistantTerrainCodec.SampleStep,
                tileZ * DistantTerrainCodec.TileSize + gz * DistantTerrainCodec.SampleStep, WaterLevel);
            heights[gz * DistantTerrainCodec.GridSize + gx] = (short)sample.SurfaceHeight;
            biomes[gz * DistantTerrainCodec.GridSize + gx] = (byte)sample.Biome;
        }
        return new DistantTerrainTileData(tileX, tileZ, heights, biomes);
    }
#endregion

#region Simulation
    public List<(int x, int y, int z, BlockType type)> TickFluids(float dt) => fluids.Tick(dt);

    public List<(int X, int Y, int Z, BlockType Type)> TickFire(float dt, Random rng, bool allowSpread) =>
        fire.Tick(dt, rng, Weather.Kind, allowSpread);
#endregion
}
