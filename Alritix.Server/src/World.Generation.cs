/*
 * Chunk generation. GenerateChunkData reads only immutable generator state and writes only the
 * chunk it creates, so it runs on background tasks. A base pass fills every column (floor, rock
 * with underground biomes, biome top layers, water and ice, caves and caverns, ores, natural lava,
 * trees, plants and underground caches); the structure stampers follow in priority order: castle
 * piece, distant structure, authored structure, landmarks. Each stamper's reservation predicate is
 * a pure function of chunk coordinates, because every footprint chunk decides placement alone.
 */
using System.Diagnostics;

namespace Alritix;

public sealed partial class World
{
    /// <summary>Builds a detached chunk; installing it is the game thread's job.</summary>
    public Chunk GenerateChunkData(int chunkX, int chunkZ)
    {
        long start = Stopwatch.GetTimestamp();
        var chunk = new Chunk(chunkX, chunkZ);
        FillColumns(chunk);
        if (landmarks.IsRuinedCastleChunk(chunkX, chunkZ, WaterLevel, IsCastleReserved))
            BuildCastle(chunk);
        else if (!distant.TryGenerate(chunk, WaterLevel, IsDistantReserved, out _)
            && !authored.TryGenerate(chunk, WaterLevel, IsAuthoredReserved, out _))
        {
            _ = landmarks.TryGenerateOasis(chunk, WaterLevel, IsLandmarkReserved)
                || landmarks.TryGenerateForestClearing(chunk, WaterLevel, IsLandmarkReserved)
                || landmarks.TryGenerateWatchtower(chunk, WaterLevel, IsLandmarkReserved)
                || landmarks.TryGenerateRiverCrossing(chunk, WaterLevel, IsLandmarkReserved)
                || !IsLandmarkReserved(chunkX, chunkZ) && landmarks.TryGenerateUnderwaterRuin(chunk, WaterLevel);
        }
        PlaceDistantStructureChest(chunk);
        ChunkGeneratedTicks?.Invoke(Stopwatch.GetTimestamp() - start);
        return chunk;
    }

#region Reservations
    /// <summary>Settlement chunks and the start area around the origin hold no generated structure.</summary>
    bool IsCastleReserved(int chunkX, int chunkZ) =>
        SettlementGenerator.IsSettlementChunk(chunkX, chunkZ)
        || Math.Max(Math.Abs(chunkX), Math.Abs(chunkZ)) < spawnRadius;

    bool IsDistantReserved(int chunkX, int chunkZ) =>
        IsCastleReserved(chunkX, chunkZ) || landmarks.IsRuinedCastleChunk(chunkX, chunkZ, WaterLevel, IsCastleReserved);

    bool IsAuthoredReserved(int chunkX, int chunkZ) =>
        IsDistantReserved(chunkX, chunkZ) || distant.TryGetStructure(chunkX, chunkZ, WaterLevel, IsDistantReserved, out _);

    bool IsLandmarkReserved(int chunkX, int chunkZ) =>
        IsAuthoredReserved(chunkX, chunkZ) || authored.TryGetInstance(chunkX, chunkZ, WaterLevel, IsAuthoredReserved, out _);
#endregion

    /// <summary>Levels this chunk's piece of the 3×3 castle site and builds the walls, towers and keep on it.</summary>
    void BuildCastle(Chunk chunk)
    {
        landmarks.TryGetCastleAnchor(chunk.ChunkX, chunk.ChunkZ, out int anchorX, out int anchorZ);
        int ground = landmarks.CastleGround(anchorX, anchorZ, WaterLevel, out _);
        int pieceX = chunk.ChunkX - anchorX + 1, pieceZ = chunk.ChunkZ - anchorZ + 1;
        landmarks.PrepareCastlePiece(chunk, pieceX, pieceZ, ground);
        landmarks.BuildCastlePiece(chunk, pieceX, pieceZ, ground + 1, anchorX, anchorZ);
    }

#region Base terrain
    /// <summary>Deepest layer of a wet column whose caves stay sealed, so seas and rivers keep their beds.</summary>
    const int CaveSeal = 4;
    /// <summary>Cave air at or below this height is a lava lake.</summary>
    const int LavaLakeLevel = -55;

    void FillColumns(Chunk chunk)
    {
        int baseX = chunk.ChunkX * 16, baseZ = chunk.ChunkZ * 16;
        var heights = new int[16, 16];
        var biomes = new BiomeType[16, 16];
        var rock = UndergroundRock(baseX, baseZ);
        for (int lx = 0; lx < 16; lx++)
        for (int lz = 0; lz < 16; lz++)
        {
            int x = baseX + lx, z = baseZ + lz;
            TerrainFieldSample sample = fields.SampleAt(x, z, WaterLevel);
            int height = sample.SurfaceHeight;
            heights[lx, lz] = height;
            biomes[lx, lz] = sample.Biome;
            bool wet = height < WaterLevel + 2;
            if (SolidFloor) chunk.SetLocal(lx, VoxelDimensions.MinY, lz, BlockType.Bedrock);
            int soil = SoilDepth(sample.Biome, height);
            for (int y = VoxelDimensions.MinY + 1; y <= height; y++)
            {
                BlockType block = y > height - soil ? SurfaceBlock(sample.Biome, height, y) : rock[lx >> 2, lz >> 2, (y - VoxelDimensions.MinY) >> 2];
                if ((!wet || y < height - CaveSeal) && IsCave(x, y, z))
                    block = y <= LavaLakeLevel ? BlockType.Lava : BlockType.Air;
                else if (y <= height - soil) block = Ore(x, y, z, block);
                if (block != BlockType.Air) chunk.SetLocal(lx, y, lz, block);
            }
            for (int y = height + 1; y <= WaterLevel; y++)
                chunk.SetLocal(lx, y, lz, y == WaterLevel && IsFrozen(sample.Biome) ? BlockType.Ice : BlockType.Water);
            AddNaturalLava(chunk, lx, lz, height);
        }
        for (int lx = 0; lx < 16; lx++)
        for (int lz = 0; lz < 16; lz++)
            Decorate(chunk, lx, lz, heights[lx, lz], biomes[lx, lz]);
        AddUndergroundCache(chunk, heights);
    }

    bool IsCave(int x, int y, int z)
    {
        if (y > VoxelDimensions.MinY + 4 && terrain.IsMajorCavernAt(x, y, z)) return true;
        terrain.CaveFields(x, y, z, out double first, out double second);
        return first * first + second * second < 0.0042;
    }

    /// <summary>Rock for each 4×4×4 cell of the chunk, by underground biome (sampled once per cell).</summary>
    BlockType[,,] UndergroundRock(int baseX, int baseZ)
    {
        var rock = new BlockType[4, 4, VoxelDimensions.Height / 4];
        for (int cx = 0; cx < 4; cx++)
        for (int cz = 0; cz < 4; cz++)
        for (int cy = 0; cy < VoxelDimensions.Height / 4; cy++)
            rock[cx, cz, cy] = terrain.UndergroundBiomeAt(baseX + cx * 4 + 2, VoxelDimensions.MinY + cy * 4 + 2, baseZ + cz * 4 + 2) switch
            {
                UndergroundBiomeType.ObsidianRifts or UndergroundBiomeType.VolcanicDepths => BlockType.Basalt,
                UndergroundBiomeType.SlateChasms => BlockType.Slate,
                UndergroundBiomeType.MarbleCaves => BlockType.Marble,
                UndergroundBiomeType.LimestoneHollows => BlockType.Limestone,
                UndergroundBiomeType.CrystalCaverns => BlockType.Calcite,
                UndergroundBiomeType.DripstoneCaverns => BlockType.Dripstone,
                UndergroundBiomeType.FungalGrottoes or UndergroundBiomeType.SunkenCaverns => BlockType.Tuff,
                _ => BlockType.Stone,
            };
        return rock;
    }

    /// <summary>An ore by depth and a fixed per-block roll, else the rock itself; basalt depths carry obsidian.</summary>
    static BlockType Ore(int x, int y, int z, BlockType rock)
    {
        int roll = TerrainProfile.OreHash(x, y, z, 211) % 1000;
        if (rock == BlockType.Basalt && y <= -36 && roll < 60) return BlockType.Obsidian;
        if (y <= -40 && roll < 2) return BlockType.DiamondOre;
        if (y <= 0 && roll < 5) return BlockType.GoldOre;
        if (y <= 64 && roll < 12) return BlockType.IronOre;
        if (y is >= -16 and <= 96 && roll < 18) return BlockType.CopperOre;
        if (y <= 128 && roll < 30) return BlockType.CoalOre;
        return rock;
    }

    static bool IsFrozen(BiomeType biome) => biome is BiomeType.FrozenPeaks or BiomeType.SnowyTaiga or BiomeType.Tundra;

    static int SoilDepth(BiomeType biome, int height) =>
        biome is BiomeType.Desert ? 5 : height > 140 && TerrainProfile.IsMountainBiome(biome) ? 1 : 4;

    /// <summary>The top layers of a column: shores and sea beds, deserts, cold and volcanic ground, soil under grass.</summary>
    static BlockType SurfaceBlock(BiomeType biome, int height, int y)
    {
        bool top = y == height;
        if (height < WaterLevel) return biome == BiomeType.DeepOcean || height < WaterLevel - 12 ? BlockType.Gravel : BlockType.Sand;
        if (height <= WaterLevel + 1 && biome is not (BiomeType.Swamp or BiomeType.MangroveSwamp)) return BlockType.Sand;
        switch (biome)
        {
            case BiomeType.Desert: return y > height - 3 ? BlockType.Sand : BlockType.Sandstone;
            case BiomeType.Badlands: return BlockType.Terracotta;
            case BiomeType.VolcanicWastes: return BlockType.Basalt;
            case BiomeType.RockyCoast: return BlockType.Stone;
        }
        if (height > 140 && TerrainProfile.IsMountainBiome(biome)) return IsFrozen(biome) ? BlockType.Snow : BlockType.Stone;
        if (!top) return BlockType.Dirt;
        return IsFrozen(biome) ? BlockType.Snow : BlockType.Grass;
    }

    /// <summary>Lava pools, volcanoes and cave springs from NaturalLava.</summary>
    void AddNaturalLava(Chunk chunk, int lx, int lz, int height)
    {
        int x = chunk.ChunkX * 16 + lx, z = chunk.ChunkZ * 16 + lz;
        NaturalLava.Column column = NaturalLava.SurfaceAt(x, z, height, WaterLevel,
            (hx, hz) => fields.SampleAt(hx, hz, WaterLevel).SurfaceHeight);
        for (int y = column.Bottom; y <= column.Top; y++)
            if (column.TryBlock(y, out ushort packed))
                chunk.SetPackedLocal(lx, y, lz, packed);
        if (!NaturalLava.IsCaveSpring(x, z)) return;
        // The spring is a still source in the roof of the highest cave under the surface; it
        // pours once something next to it changes.
        for (int y = height - CaveSeal - 1; y > LavaLakeLevel; y--)
            if (chunk.GetLocal(lx, y, lz) == BlockType.Air && chunk.GetLocal(lx, y + 1, lz) != BlockType.Air)
            {
                chunk.SetLocal(lx, y + 1, lz, BlockType.Lava);
                return;
            }
    }

    /// <summary>Trees, flowers and mushrooms on dry grass; trees keep their canopy inside the chunk.</summary>
    void Decorate(Chunk chunk, int lx, int lz, int height, BiomeType biome)
    {
        if (height < WaterLevel || chunk.GetLocal(lx, height, lz) != BlockType.Grass
            || chunk.GetLocal(lx, height + 1, lz) != BlockType.Air) return;
        int x = chunk.ChunkX * 16 + lx, z = chunk.ChunkZ * 16 + lz;
        int treeSpacing = biome switch
        {
            BiomeType.Forest or BiomeType.DarkForest or BiomeType.BirchGrove or BiomeType.AutumnForest
                or BiomeType.Jungle or BiomeType.SnowyTaiga or BiomeType.MangroveSwamp => 40,
            BiomeType.Swamp or BiomeType.Savanna => 150,
            BiomeType.Plains or BiomeType.FlowerMeadow => 400,
            _ => 0,
        };
        if (treeSpacing > 0 && lx is >= 2 and <= 13 && lz is >= 2 and <= 13
            && terrain.StructureHash(x, z, 7) % treeSpacing == 0)
        {
            chunk.SetLocal(lx, height, lz, BlockType.Dirt);
            LandmarkGenerator.BuildSmallTree(chunk, lx, height + 1, lz);
            return;
        }
        int plant = terrain.StructureHash(x, z, 11) % (biome == BiomeType.FlowerMeadow ? 8 : 60);
        if (plant == 0) chunk.SetLocal(lx, height + 1, lz, BlockType.Dandelion);
        else if (plant == 1) chunk.SetLocal(lx, height + 1, lz, BlockType.Poppy);
        else if (plant == 2 && biome is BiomeType.MushroomFields or BiomeType.DarkForest)
            chunk.SetLocal(lx, height + 1, lz, BlockType.BrownMushroom);
    }

    /// <summary>
    /// The column of a chunk's underground cache, when the chunk has one: a chest on the floor
    /// of the deepest cave air in that column.
    /// </summary>
    internal bool TryGetUndergroundCacheColumn(int chunkX, int chunkZ, out int x, out int z)
    {
        int hash = terrain.StructureHash(chunkX, chunkZ, 97);
        x = chunkX * 16 + 2 + (hash >> 4) % 12;
        z = chunkZ * 16 + 2 + (hash >> 9) % 12;
        return hash % 11 == 0;
    }

    void AddUndergroundCache(Chunk chunk, int[,] heights)
    {
        if (!TryGetUndergroundCacheColumn(chunk.ChunkX, chunk.ChunkZ, out int x, out int z)) return;
        int lx = x - chunk.ChunkX * 16, lz = z - chunk.ChunkZ * 16;
        for (int y = LavaLakeLevel + 1; y < heights[lx, lz] - CaveSeal; y++)
            if (chunk.GetLocal(lx, y, lz) == BlockType.Air && Blocks.IsSolidCollision(chunk.GetLocal(lx, y - 1, lz)))
            {
                chunk.SetLocal(lx, y, lz, BlockType.Chest);
                return;
            }
    }
#endregion
}
