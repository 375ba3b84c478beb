/*
 * Decides whether a chunk hosts a landmark and, if so, levels its ground and writes the
 * structure's blocks into it. Each Try method first rejects reserved chunks and chunks whose
 * StructureHash (with its own salt) fails a modulus test. It then samples biome from the field
 * provider and surface heights from the chunk's own columns, and takes the median height as
 * ground. Every false return happens before any block is written. Castles span a 3×3 block of
 * chunks: TryGetCastleAnchor and IsRuinedCastleChunk pick and validate the site, CastleGround
 * fixes one shared height, and each piece is prepared and then built.
 */
namespace Alritix;

/// <summary>
/// The captured seed is read only by the underwater ruin hashes. Terrain supplies StructureHash and
/// the biome predicates, and it also serves as the sample source when no field provider is passed.
/// </summary>
public sealed class LandmarkGenerator(
 int seed,
 TerrainProfile terrain,
 ITerrainFieldProvider? surfaceFields = null,
 int majorLandmarkRarityMultiplier = 1)
{
    private readonly ITerrainFieldProvider surfaceFields = surfaceFields ?? terrain;
    /// <summary>
    /// Clamped to at least 1 because TryGetCastleAnchor uses it as a modulus divisor. A value of 1
    /// lets every region pass that test, and larger values also scale watchtower rarity linearly.
    /// </summary>
    private readonly int majorLandmarkRarityMultiplier = Math.Max(1, majorLandmarkRarityMultiplier);
    /// <summary>
    /// The dungeon builder is created once and reused by every BuildCastleDungeon call.
    /// </summary>
    private readonly UndergroundFortressGenerator undergroundFortress = new(terrain);

#region Оазис
    /// <summary>
    /// Succeeds only for chunks whose salted hash is divisible by 17 and whose five sample points
    /// are all desert. A 5×5 grid of columns at even offsets 4..12 must also sit more than one
    /// block above waterLevel and vary by at most 3. On success it carves a radius-5 disc holding a
    /// pool, a grass ring, a sandy rim and two trees.
    /// </summary>
    public bool TryGenerateOasis(ChunkData chunk, int waterLevel, Func<int, int, bool> isReserved)
    {
        var chunkX = chunk.ChunkX;
        var chunkZ = chunk.ChunkZ;
        if (isReserved(chunkX, chunkZ)
         || terrain.StructureHash(chunkX, chunkZ, 67) % 17 != 0)
            return false;

        var originX = chunkX * 16;
        var originZ = chunkZ * 16;
        // The centre and four inner corners are sampled, and a single non-desert sample rejects
        // the chunk.
        foreach (var sample in new[] { (8, 8), (4, 4), (12, 4), (4, 12), (12, 12) })
        {
            if (BiomeAt(originX + sample.Item1, originZ + sample.Item2, waterLevel) != BiomeType.Desert)
                return false;
        }

        var heights = new List<int>();
        // Starting the minimum at 384 and the maximum at -1 guarantees the first real sample
        // replaces both.
        var minimum = 384;
        var maximum = -1;
        for (var x = 4; x <= 12; x += 2)
        {
            for (var z = 4; z <= 12; z += 2)
            {
                var height = TerrainSurface(chunk, x, z);
                if (height <= waterLevel + 1)
                    return false;
                heights.Add(height);
                minimum = Math.Min(minimum, height);
                maximum = Math.Max(maximum, height);
            }
        }

        // For example, heights spanning 70..73 pass with a spread of 3, while 70..74 is rejected.
        if (maximum - minimum > 3)
            return false;

        heights.Sort();
        // Index 12 of the 25 sorted samples is the exact median. It becomes the level that every
        // block of the site is written relative to.
        var ground = heights[heights.Count / 2];
        // The clearing writes air up to ground + 7, so that height must stay below 384.
        if (ground + 7 >= 384)
            return false;

        // Sand one below ground with water at ground keeps the pool surface flush with the
        // surrounding grass.
        var basinDepth = ground - 1;
        for (var x = 3; x <= 13; x++)
        {
            for (var z = 3; z <= 13; z++)
            {
                var dx = x - 8;
                var dz = z - 8;
                // This is the squared distance from column (8,8); the limit of 25 makes a disc of
                // radius 5 that fits inside the 3..13 loop bounds.
                var distance = dx * dx + dz * dz;
                if (distance > 25)
                    continue;

                // Only holes (air, water, lava) below ground are filled, so existing solid blocks
                // stay and caves under the site are plugged. The top three layers become sand and
                // the rest stone.
                for (var y = 1; y < ground; y++)
                {
                    if (chunk.GetLocal(x, y, z) is BlockType.Air
                     or BlockType.Water or BlockType.Lava)
                    {
                        chunk.SetLocal(x, y, z,
                         y >= ground - 3 ? BlockType.Sand : BlockType.Stone);
                    }
                }

                for (var y = ground + 1; y <= ground + 7; y++)
                    chunk.SetLocal(x, y, z, BlockType.Air);

                // Squared distance up to 6 is the pool: offset (2,1) gives 5 and is water, while
                // (2,2) gives 8 and is not. Distances 7..18 become grass, and 19..25 become sand,
                // with about one column in five turned to gravel by a per-column hash.
                if (distance <= 6)
                {
                    chunk.SetLocal(x, basinDepth, z, BlockType.Sand);
                    chunk.SetLocal(x, basinDepth + 1, z, BlockType.Water);
                }
                else
                {
                    chunk.SetLocal(x, ground, z, distance <= 18
                     ? BlockType.Grass
                     : terrain.StructureHash(originX + x, originZ + z, 71) % 5 == 0 ? BlockType.Gravel : BlockType.Sand);
                }
            }
        }

        // Trees at (4,8) and (11,10) have squared distances 16 and 13, so both stand on the grass
        // ring.
        BuildSmallTree(chunk, 4, ground + 1, 8);
        BuildSmallTree(chunk, 11, ground + 1, 10);
        return true;
    }
#endregion

#region Поляна посреди леса
    /// <summary>
    /// Uses the same gating as the oasis but with its own salt and a temperate forest biome test.
    /// It samples a 6×6 grid at odd offsets 3..13, tolerates a height spread of 4, and clears a
    /// radius-6 disc (squared distance ≤ 36).
    /// </summary>
    public bool TryGenerateForestClearing(ChunkData chunk, int waterLevel, Func<int, int, bool> isReserved)
    {
        var chunkX = chunk.ChunkX;
        var chunkZ = chunk.ChunkZ;
        if (isReserved(chunkX, chunkZ)
         || terrain.StructureHash(chunkX, chunkZ, 83) % 17 != 0)
            return false;

        var originX = chunkX * 16;
        var originZ = chunkZ * 16;
        foreach (var sample in new[] { (8, 8), (4, 4), (12, 4), (4, 12), (12, 12) })
        {
            if (!TerrainProfile.IsTemperateForestBiome(BiomeAt(originX + sample.Item1, originZ + sample.Item2, waterLevel)))
                return false;
        }

        var heights = new List<int>();
        var minimum = 384;
        var maximum = -1;
        for (var x = 3; x <= 13; x += 2)
        {
            for (var z = 3; z <= 13; z += 2)
            {
                var height = TerrainSurface(chunk, x, z);
                if (height <= waterLevel + 1)
                    return false;
                heights.Add(height);
                minimum = Math.Min(minimum, height);
                maximum = Math.Max(maximum, height);
            }
        }

        if (maximum - minimum > 4)
            return false;

        heights.Sort();
        // With 36 samples, index 18 is the upper of the two middle values.
        var ground = heights[heights.Count / 2];
        if (ground + 7 >= 384)
            return false;

        for (var x = 2; x <= 14; x++)
        {
            for (var z = 2; z <= 14; z++)
            {
                var dx = x - 8;
                var dz = z - 8;
                // Columns outside the disc are skipped, so the corners of the 2..14 square keep
                // their original terrain.
                if (dx * dx + dz * dz > 36)
                    continue;

                for (var y = 1; y < ground; y++)
                {
                    if (chunk.GetLocal(x, y, z) is BlockType.Air
                     or BlockType.Water or BlockType.Lava)
                    {
                        chunk.SetLocal(x, y, z, y >= ground - 3
                         ? BlockType.Dirt
                         : BlockType.Stone);
                    }
                }

                chunk.SetLocal(x, ground, z, BlockType.Grass);
                for (var y = ground + 1; y <= ground + 7; y++)
                    chunk.SetLocal(x, y, z, BlockType.Air);
            }
        }

        // The pond is centred on (6,7) with squared radius ≤ 5, which is the 5×5 square minus its
        // four corners (21 columns). Its water sits at ground level on dirt.
        for (var x = 4; x <= 8; x++)
        {
            for (var z = 5; z <= 9; z++)
            {
                var dx = x - 6;
                var dz = z - 7;
                if (dx * dx + dz * dz <= 5)
                {
                    chunk.SetLocal(x, ground - 1, z, BlockType.Dirt);
                    chunk.SetLocal(x, ground, z, BlockType.Water);
                }
            }
        }

        // The corner trees at offsets of ±4 have a squared distance of 32, which keeps them inside
        // the cleared disc.
        BuildSmallTree(chunk, 4, ground + 1, 4);
        BuildSmallTree(chunk, 12, ground + 1, 4);
        BuildSmallTree(chunk, 4, ground + 1, 12);
        BuildSmallTree(chunk, 12, ground + 1, 12);

        // Props are placed last so no later step overwrites them. The chest at x = 10 lies outside
        // the pond, which ends at x = 8.
        for (var x = 6; x <= 9; x++)
            chunk.SetLocal(x, ground + 1, 11, BlockType.Wood);
        chunk.SetLocal(10, ground + 1, 4, BlockType.Wood);
        chunk.SetLocal(10, ground + 2, 4, BlockType.Wood);
        chunk.SetLocal(10, ground + 1, 8, BlockType.Chest);
        chunk.SetLocal(11, ground + 1, 8, BlockType.Torch);
        chunk.SetLocal(10, ground + 1, 9, BlockType.Stone);
        chunk.SetLocal(11, ground + 1, 9, BlockType.Stone);
        return true;
    }
#endregion

#region Особенные структуры поверхности
    /// <summary>
    /// The hash modulus comes from WatchtowerRarity, so mountain chunks qualify twice as often. The
    /// 7×7 footprint 5..11 must be dry land, with a spread of at most 5 in mountains and 3
    /// elsewhere. A 9×9 stone-brick pad is laid before the tower is built.
    /// </summary>
    public bool TryGenerateWatchtower(ChunkData chunk, int waterLevel, Func<int, int, bool> isReserved)
    {
        if (isReserved(chunk.ChunkX, chunk.ChunkZ)
         || terrain.StructureHash(chunk.ChunkX, chunk.ChunkZ, 17) % WatchtowerRarity(chunk.ChunkX, chunk.ChunkZ) != 0)
            return false;

        var heights = new List<int>(49);
        var minimum = 384;
        var maximum = -1;
        for (var x = 5; x < 12; x++)
        {
            for (var z = 5; z < 12; z++)
            {
                var height = TerrainSurface(chunk, x, z);
                // The height < 1 test also rejects columns where TerrainSurface found no ground
                // and returned -1.
                if (height <= waterLevel || height < 1)
                    return false;
                heights.Add(height);
                minimum = Math.Min(minimum, height);
                maximum = Math.Max(maximum, height);
            }
        }

        var mountain = TerrainProfile.IsMountainBiome(
         BiomeAt(chunk.ChunkX * 16 + 8, chunk.ChunkZ * 16 + 8, waterLevel));
        if (maximum - minimum > (mountain ? 5 : 3))
            return false;

        heights.Sort();
        var ground = heights[heights.Count / 2];
        // The tower's top layer is ground + 11 and the clearing reaches ground + 12, so that
        // height must stay below 384.
        if (ground + 12 >= 384)
            return false;

        // The 9×9 pad spans 4..12, one block wider on every side than the 7×7 tower placed at
        // offset 5.
        for (var x = 4; x <= 12; x++)
        {
            for (var z = 4; z <= 12; z++)
            {
                for (var y = 1; y < ground; y++)
                {
                    if (chunk.GetLocal(x, y, z) is BlockType.Air
                     or BlockType.Water or BlockType.Lava)
                    {
                        chunk.SetLocal(x, y, z, y >= ground - 3
                         ? BlockType.Dirt
                         : BlockType.Stone);
                    }
                }

                chunk.SetLocal(x, ground, z, BlockType.StoneBricks);
                for (var y = ground + 1; y <= ground + 12; y++)
                    chunk.SetLocal(x, y, z, BlockType.Air);
            }
        }

        BuildWatchtower(chunk, 5, ground + 1, 5);
        return true;
    }

    /// <summary>
    /// Samples the biome at the chunk centre with a fixed water level of 63, so the result depends
    /// only on chunk coordinates. For example, a multiplier of 2 gives 32 for a mountain and 64
    /// otherwise.
    /// </summary>
    public int WatchtowerRarity(int chunkX, int chunkZ)
    {
        var anchorBiome = BiomeAt(
         chunkX * 16 + 8,
         chunkZ * 16 + 8,
         63);
        return majorLandmarkRarityMultiplier * (TerrainProfile.IsMountainBiome(anchorBiome) ? 16 : 32);
    }

    private BiomeType BiomeAt(int worldX, int worldZ, int waterLevel) =>
     surfaceFields.SampleAt(worldX, worldZ, waterLevel).Biome;

    /// <summary>
    /// Builds a hollow 7×7 shell for nine layers from startY to startY + 8, with interior floors, a
    /// ladder, a full roof deck at +9, and alternating parapet blocks at +10.
    /// </summary>
    private static void BuildWatchtower(ChunkData chunk, int startX, int startY, int startZ)
    {
        const int diameter = 7;
        var max = startX + diameter - 1;
        var maxZ = startZ + diameter - 1;

        for (var y = startY; y <= startY + 8; y++)
        {
            for (var x = startX; x < startX + diameter; x++)
            {
                for (var z = startZ; z < startZ + diameter; z++)
                {
                    var edge = x == startX || x == max || z == startZ || z == maxZ;
                    if (!edge)
                        continue;

                    // The doorway is a two-block-high gap at the middle of the maxZ wall. Windows
                    // open at layers 3 and 6 in the middle of each of the four walls.
                    var doorway = z == maxZ && x == startX + 3 && y <= startY + 1;
                    var window = (y == startY + 3 || y == startY + 6)
                     && ((x == startX || x == max) && z == startZ + 3
                      || (z == startZ || z == maxZ) && x == startX + 3);
                    if (!doorway && !window)
                        chunk.SetLocal(x, y, z, BlockType.StoneBricks);
                }
            }

            // Деревянные половицы: проходимые верхние поверхности этажей.
            if (y == startY + 3 || y == startY + 6)
            {
                // The floors go one layer below the window layers, at startY + 2 and startY + 5,
                // and cover only the interior.
                for (var x = startX + 1; x < max; x++)
                {
                    for (var z = startZ + 1; z < maxZ; z++)
                        chunk.SetLocal(x, y - 1, z, BlockType.FineWood);
                }
            }
        }

        // The ladder hugs the inside of the startZ wall at its middle. It is written after the
        // floors, so it replaces the floor blocks at +2 and +5 and leaves openings between
        // storeys.
        var ladderX = startX + diameter / 2;
        var ladderZ = startZ + 1;
        for (var y = startY; y <= startY + 8; y++)
            chunk.SetLocal(ladderX, y, ladderZ, BlockType.Ladder);

        chunk.SetLocal(ladderX, startY + 2, ladderZ, BlockType.Ladder);
        chunk.SetLocal(ladderX, startY + 5, ladderZ, BlockType.Ladder);

        for (var x = startX; x < startX + diameter; x++)
        {
            for (var z = startZ; z < startZ + diameter; z++)
                chunk.SetLocal(x, startY + 9, z, BlockType.FineWood);
        }

        // Replacing one roof block with ladder opens a hatch onto the deck.
        chunk.SetLocal(ladderX, startY + 9, ladderZ, BlockType.Ladder);

        // Only perimeter blocks with an even x + z get a parapet, which gives alternating crenels.
        for (var x = startX; x < startX + diameter; x++)
        {
            for (var z = startZ; z < startZ + diameter; z++)
            {
                if ((x == startX || x == max || z == startZ || z == maxZ)
                 && ((x + z) & 1) == 0)
                {
                    chunk.SetLocal(x, startY + 10, z, BlockType.StoneBricks);
                }
            }
        }

        chunk.SetLocal(startX + 1, startY, startZ + 1, BlockType.Chest);
        chunk.SetLocal(startX + 1, startY + 3, startZ + 1, BlockType.Torch);
        chunk.SetLocal(startX + diameter - 2, startY + 6, startZ + diameter - 2, BlockType.Torch);
        // Glowstone marks the roof centre, an interior column that is free of parapet blocks.
        chunk.SetLocal(startX + diameter / 2, startY + 10, startZ + diameter / 2, BlockType.Glowstone);
    }

    /// <summary>
    /// Scans each column from the top down and returns the first natural ground block. Any
    /// BlockType whose value lies between OakLog and JungleLeaves also counts, so a tree canopy
    /// reads as the surface. The method returns -1 when the column holds none of these.
    /// </summary>
    private static int TerrainSurface(ChunkData chunk, int x, int z)
    {
        for (var y = 319; y >= -64; y--)
        {
            switch (chunk.GetLocal(x, y, z))
            {
                case BlockType.Grass:
                case BlockType.Sand:
                case BlockType.Dirt:
                case BlockType.Stone:
                case BlockType.Gravel:
                case BlockType.Snow:
                case BlockType.Basalt:
                case BlockType.SmoothBasalt:
                case BlockType.Tuff:
                case >= BlockType.Wood and <= BlockType.Leaves:
                    return y;
            }
        }

        return -1;
    }
#endregion

#region Мост через реку
    /// <summary>
    /// About one chunk in five by hash is tried. The anchor is the inner cell (2..13) with the
    /// strongest RiverInfluence above 0.65 that is not ocean and has water at waterLevel. The
    /// method then picks a direction, measures the water span and checks both banks. Four of the
    /// six styles build a gravel ford, and the other two build a wooden bridge.
    /// </summary>
    public bool TryGenerateRiverCrossing(ChunkData chunk, int waterLevel, Func<int, int, bool> isReserved)
    {
        var chunkX = chunk.ChunkX;
        var chunkZ = chunk.ChunkZ;
        if (isReserved(chunkX, chunkZ)
         || terrain.StructureHash(chunkX, chunkZ, 101) % 5 != 0)
            return false;

        var originX = chunkX * 16;
        var originZ = chunkZ * 16;
        var anchorX = -1;
        var anchorZ = -1;
        var highestRiver = 0.65;
        for (var localX = 2; localX < 14; localX++)
        {
            for (var localZ = 2; localZ < 14; localZ++)
            {
                var field = surfaceFields.SampleAt(originX + localX, originZ + localZ, waterLevel);
                if (field.OceanDepth < 0.55 && field.RiverInfluence > highestRiver
                 && chunk.GetLocal(localX, waterLevel, localZ) == BlockType.Water)
                {
                    highestRiver = field.RiverInfluence;
                    anchorX = localX;
                    anchorZ = localZ;
                }
            }
        }

        if (anchorX < 0)
            return false;

        // River influence is summed three blocks either side along each axis. Stronger north–south
        // values mean the river runs along z, so the crossing runs along x. For example, westEast
        // 0.4 against northSouth 1.5 gives dx 1, dz 0 and perpendicular (0,1).
        var westEast = surfaceFields.SampleAt(originX + anchorX - 3, originZ + anchorZ, waterLevel).RiverInfluence
         + surfaceFields.SampleAt(originX + anchorX + 3, originZ + anchorZ, waterLevel).RiverInfluence;
        var northSouth = surfaceFields.SampleAt(originX + anchorX, originZ + anchorZ - 3, waterLevel).RiverInfluence
         + surfaceFields.SampleAt(originX + anchorX, originZ + anchorZ + 3, waterLevel).RiverInfluence;
        var dx = northSouth >= westEast ? 1 : 0;
        var dz = dx == 1 ? 0 : 1;
        // The crossing direction rotated a quarter turn widens the path into lanes -1..1.
        var perpendicularX = -dz;
        var perpendicularZ = dx;
        const int crossingHalfLength = 7;

        // The span is walked outward while the next cell is in-chunk water, at most seven steps
        // each way, so first ≤ 0 ≤ last.
        var first = 0;
        while (first > -crossingHalfLength
         && IsRiverWater(chunk, anchorX + (first - 1) * dx, anchorZ + (first - 1) * dz, waterLevel))
        {
            first--;
        }

        var last = 0;
        while (last < crossingHalfLength
         && IsRiverWater(chunk, anchorX + (last + 1) * dx, anchorZ + (last + 1) * dz, waterLevel))
        {
            last++;
        }

        // Length counts the water cells, anchor included. For example, first = -2 and last = 3
        // give 6, which lies inside the accepted range of 2..10.
        var length = last - first + 1;
        if (length is < 2 or > 10)
            return false;

        // Start and end are the cells just beyond each end of the span. Both must lie in the
        // chunk, with a surface no more than two blocks above waterLevel so the path meets the
        // bank.
        var startX = anchorX + (first - 1) * dx;
        var startZ = anchorZ + (first - 1) * dz;
        var endX = anchorX + (last + 1) * dx;
        var endZ = anchorZ + (last + 1) * dz;
        if (!InsideChunk(startX, startZ) || !InsideChunk(endX, endZ)
         || IsRiverWater(chunk, startX, startZ, waterLevel) || IsRiverWater(chunk, endX, endZ, waterLevel))
            return false;

        var startRise = TerrainSurface(chunk, startX, startZ) - waterLevel;
        var endRise = TerrainSurface(chunk, endX, endZ) - waterLevel;
        if (startRise > 2 || endRise > 2)
            return false;

        // Styles 2..5 make a ford, style 0 a plain bridge, and style 1 a bridge with a gap across
        // its middle.
        var style = terrain.StructureHash(chunkX, chunkZ, 103) % 6;
        if (style >= 2)
        {
            for (var index = first - 1; index <= last + 1; index++)
            {
                for (var lane = -1; lane <= 1; lane++)
                {
                    var x = anchorX + index * dx + lane * perpendicularX;
                    var z = anchorZ + index * dz + lane * perpendicularZ;
                    if (!InsideChunk(x, z))
                        continue;

                    // The water surface itself becomes gravel with air above, which turns the
                    // river cells into a walkable bed at waterLevel.
                    chunk.SetLocal(x, waterLevel, z, BlockType.Gravel);
                    chunk.SetLocal(x, waterLevel + 1, z, BlockType.Air);
                }
            }

            PlaceCrossingMarkers(chunk, anchorX, anchorZ, first, last, dx, dz,
             perpendicularX, perpendicularZ, waterLevel);
            return true;
        }

        // Деревянное полотно пересекает русло как полноценный проходимый мост.
        var pathY = waterLevel + 1;
        // The deck runs from bank to bank (first - 1 through last + 1) across three lanes, and
        // cells outside the chunk are dropped.
        for (var index = first - 1; index <= last + 1; index++)
        {
            for (var lane = -1; lane <= 1; lane++)
            {
                var x = anchorX + index * dx + lane * perpendicularX;
                var z = anchorZ + index * dz + lane * perpendicularZ;
                if (!InsideChunk(x, z))
                    continue;

                // The gap row uses integer division, which truncates toward zero. For example,
                // first = -3 and last = 0 give index -1.
                var hole = style == 1 && index == (first + last) / 2;
                chunk.SetLocal(x, pathY, z, hole ? BlockType.Air : BlockType.FineWood);
                chunk.SetLocal(x, pathY + 1, z, BlockType.Air);
            }
        }

        PlaceCrossingMarkers(chunk, anchorX, anchorZ, first, last, dx, dz,
         perpendicularX, perpendicularZ, pathY);
        return true;
    }

    /// <summary>
    /// Recognises a finished crossing from its blocks alone, behind the same hash gate. A torch on
    /// stone one or two blocks above waterLevel in a column with river influence above 0.20 matches
    /// the markers of both styles: ford markers sit at waterLevel / +1, bridge markers at +1 / +2.
    /// Failing that, at least three river columns with a gravel bed or wooden deck are enough.
    /// </summary>
    public bool IsGeneratedRiverCrossing(ChunkData chunk, int waterLevel)
    {
        if (terrain.StructureHash(chunk.ChunkX, chunk.ChunkZ, 101) % 5 != 0)
            return false;

        var originX = chunk.ChunkX * 16;
        var originZ = chunk.ChunkZ * 16;
        var crossingBlocks = 0;
        for (var x = 0; x < ChunkData.Width; x++)
        {
            for (var z = 0; z < ChunkData.Depth; z++)
            {
                if (surfaceFields.SampleAt(originX + x, originZ + z, waterLevel).RiverInfluence > 0.20)
                {
                    var riverbed = chunk.GetLocal(x, waterLevel, z);
                    var bridge = chunk.GetLocal(x, waterLevel + 1, z);
                    if (riverbed == BlockType.Gravel || bridge == BlockType.FineWood)
                        crossingBlocks++;
                }

                for (var y = waterLevel + 1; y <= waterLevel + 2; y++)
                {
                    if (chunk.GetLocal(x, y, z) == BlockType.Torch
                     && chunk.GetLocal(x, y - 1, z) == BlockType.Stone
                     && surfaceFields.SampleAt(originX + x, originZ + z, waterLevel).RiverInfluence > 0.20)
                    {
                        return true;
                    }
                }
            }
        }

        return crossingBlocks >= 3;
    }

    private static bool IsRiverWater(ChunkData chunk, int x, int z, int waterLevel) =>
     InsideChunk(x, z) && chunk.GetLocal(x, waterLevel, z) == BlockType.Water;

    private static bool InsideChunk(int x, int z) =>
     x is >= 0 and < ChunkData.Width && z is >= 0 and < ChunkData.Depth;

    /// <summary>
    /// At each bank end, two cells to one side (just past lane 1), a stone block at path height is
    /// topped with a torch.
    /// </summary>
    private static void PlaceCrossingMarkers(
     ChunkData chunk, int centerX, int centerZ, int first, int last,
     int dx, int dz, int perpendicularX, int perpendicularZ, int pathY)
    {
        foreach (var end in new[] { first - 1, last + 1 })
        {
            var x = centerX + end * dx + 2 * perpendicularX;
            var z = centerZ + end * dz + 2 * perpendicularZ;
            if (!InsideChunk(x, z))
                continue;

            chunk.SetLocal(x, pathY, z, BlockType.Stone);
            chunk.SetLocal(x, pathY + 1, z, BlockType.Torch);
        }
    }
#endregion

#region Забытый замок
    public void BuildCastleDungeon(ChunkData chunk, int ground, int anchorX, int anchorZ) =>
     undergroundFortress.BuildPiece(chunk, ground, anchorX, anchorZ);

    /// <summary>
    /// pieceX and pieceZ turn local columns into castle-space coordinates, where the layout's
    /// features lie within 2..45. Walls are drawn column by column. anchorX and anchorZ serve only
    /// to salt the weathering hash, so adjacent pieces agree.
    /// </summary>
    public void BuildCastlePiece(ChunkData chunk, int pieceX, int pieceZ,
     int startY, int anchorX, int anchorZ)
    {
        for (var localX = 0; localX < ChunkData.Width; localX++)
        {
            for (var localZ = 0; localZ < ChunkData.Depth; localZ++)
            {
                var x = pieceX * ChunkData.Width + localX;
                var z = pieceZ * ChunkData.Depth + localZ;
                var innerCurtain = z >= 44 && x is >= 22 and <= 25;
                var scaledCurtain = x is 2 or 45 || z is 2 or 45;
                if (scaledCurtain && !innerCurtain)
                {
                    for (var height = 0; height <= 5; height++)
                    {
                        // In courses 3..5 a per-column, per-height hash drops about one block in
                        // nine, which gives ragged wall tops.
                        var weathered = height >= 3
                         && terrain.StructureHash(anchorX + x, anchorZ + z, height + 80) % 9 == 0;
                        if (!weathered)
                            chunk.SetLocal(localX, startY + height, localZ, CastleStone(x, z, height));
                    }

                    // Battlements sit at +6 on columns with an even x + z.
                    if (((x + z) & 1) == 0)
                        chunk.SetLocal(localX, startY + 6, localZ, BlockType.StoneBricks);
                }

                // Both builders run for every column and return early outside their footprints.
                // Running after the curtain lets them overwrite it where they overlap.
                BuildCastleTowerColumn(chunk, localX, localZ, x, z, startY);
                BuildCastleKeepColumn(chunk, localX, localZ, x, z, startY);

                // A cobblestone enclosure spans x 19..28 and z 39..45 with a wooden cap at +6. Its
                // z = 45 side is open at x 22..25, in line with the curtain gap, and its interior
                // gets a wooden roof at +6.
                var innerWall = x is >= 19 and <= 28 && z is >= 39 and <= 45;
                if (innerWall && (x is 19 or 28 || z is 39 or 45))
                {
                    if (z == 45 && x is >= 22 and <= 25)
                        continue;
                    for (var height = 0; height <= 6; height++)
                    {
                        chunk.SetLocal(localX, startY + height, localZ,
                         height == 6 ? BlockType.FineWood : BlockType.Cobblestone);
                    }
                }
                else if (innerWall && z < 45)
                {
                    chunk.SetLocal(localX, startY + 6, localZ, BlockType.FineWood);
                }
            }
        }

        // Details are placed after all columns, so ladders and chests replace any floor or wall
        // block in their cells.
        PlaceCastleDetails(chunk, pieceX, pieceZ, startY);
    }

    /// <summary>
    /// The chunk grid is split into 16×16-chunk regions, each with one candidate anchor offset
    /// 2..13 per axis, which keeps the anchor's 3×3 neighbourhood inside the region. When the
    /// multiplier exceeds 1, a region is kept only if its salted hash divides evenly. The out
    /// values are set even when the method returns false.
    /// </summary>
    public bool TryGetCastleAnchor(int chunkX, int chunkZ, out int anchorX, out int anchorZ)
    {
        // Floor division keeps negative chunks in the right region. For example, chunkX -5 falls
        // in region -1, whose anchors span -14..-3.
        var regionX = FloorDiv(chunkX, 16);
        var regionZ = FloorDiv(chunkZ, 16);
        anchorX = regionX * 16 + 2 + terrain.StructureHash(regionX, regionZ, 41) % 12;
        anchorZ = regionZ * 16 + 2 + terrain.StructureHash(regionX, regionZ, 43) % 12;
        if (terrain.StructureHash(regionX, regionZ, 47) % majorLandmarkRarityMultiplier != 0)
            return false;
        return Math.Abs(chunkX - anchorX) <= 1 && Math.Abs(chunkZ - anchorZ) <= 1;
    }

    /// <summary>
    /// Reads SurfaceHeight from the field provider at the centre of each of the nine chunks rather
    /// than from chunk blocks, so every piece gets the same answer. The result is the median (index
    /// 4 of 9), and spread is the maximum minus the minimum.
    /// </summary>
    public int CastleGround(int anchorX, int anchorZ, int waterLevel, out int spread)
    {
        var heights = new List<int>(9);
        var minimum = 384;
        var maximum = 0;
        for (var chunkX = anchorX - 1; chunkX <= anchorX + 1; chunkX++)
        {
            for (var chunkZ = anchorZ - 1; chunkZ <= anchorZ + 1; chunkZ++)
            {
                var x = chunkX * ChunkData.Width + ChunkData.Width / 2;
                var z = chunkZ * ChunkData.Depth + ChunkData.Depth / 2;
                var height = surfaceFields.SampleAt(x, z, waterLevel).SurfaceHeight;
                heights.Add(height);
                minimum = Math.Min(minimum, height);
                maximum = Math.Max(maximum, height);
            }
        }

        heights.Sort();
        spread = maximum - minimum;
        return heights[heights.Count / 2];
    }

    /// <summary>
    /// Rejects the castle when any of its nine chunks is reserved, when its ground is not above
    /// water, or when the spread exceeds 10. It also requires ground + 14, the top of
    /// PrepareCastlePiece's clearing, to stay below 384.
    /// </summary>
    public bool IsRuinedCastleChunk(int chunkX, int chunkZ, int waterLevel,
     Func<int, int, bool> isReserved)
    {
        if (!TryGetCastleAnchor(chunkX, chunkZ, out var anchorX, out var anchorZ))
            return false;
        for (var x = anchorX - 1; x <= anchorX + 1; x++)
        {
            for (var z = anchorZ - 1; z <= anchorZ + 1; z++)
            {
                if (isReserved(x, z))
                    return false;
            }
        }
        var ground = CastleGround(anchorX, anchorZ, waterLevel, out var spread);
        return ground > waterLevel && spread <= 10
         && ground + 14 < 384;
    }

    /// <summary>
    /// Fills holes below ground, paves the ground layer with CastleFloor and clears 14 layers
    /// above. It must run before BuildCastlePiece on the same piece, or the air it writes would
    /// erase walls within that range.
    /// </summary>
    public void PrepareCastlePiece(ChunkData chunk, int pieceX, int pieceZ, int ground)
    {
        for (var localX = 0; localX < ChunkData.Width; localX++)
        {
            for (var localZ = 0; localZ < ChunkData.Depth; localZ++)
            {
                var x = pieceX * ChunkData.Width + localX;
                var z = pieceZ * ChunkData.Depth + localZ;
                for (var y = 1; y < ground; y++)
                {
                    if (chunk.GetLocal(localX, y, localZ) is BlockType.Air
                     or BlockType.Water or BlockType.Lava)
                    {
                        chunk.SetLocal(localX, y, localZ,
                         y >= ground - 3 ? BlockType.Dirt : BlockType.Stone);
                    }
                }

                chunk.SetLocal(localX, ground, localZ, CastleFloor(x, z));
                for (var y = ground + 1; y <= ground + 14; y++)
                    chunk.SetLocal(localX, y, localZ, BlockType.Air);
            }
        }
    }

    /// <summary>
    /// Paves a cross-shaped road through the centre (22..25 on either axis), the keep yard and a
    /// four-block ward band along the outer edges, and leaves grass elsewhere. For example, (10,10)
    /// is grass and (23,5) is road.
    /// </summary>
    public static BlockType CastleFloor(int x, int z)
    {
        var gateRoad = x is >= 22 and <= 25 || z is >= 22 and <= 25;
        var keepYard = x is >= 16 and <= 31 && z is >= 15 and <= 31;
        var ward = x is <= 3 or >= 44 || z is <= 3 || z >= 44;
        return gateRoad || keepYard || ward ? BlockType.StoneBricks : BlockType.Grass;
    }

    /// <summary>
    /// A column is in a corner tower only when both axes fall in a tower band, which gives four 8×8
    /// towers. Edge columns get a ten-high wall with mossy cobblestone at heights 3 and 7, and
    /// interior columns get a wooden floor at +9.
    /// </summary>
    private static void BuildCastleTowerColumn(ChunkData chunk, int localX, int localZ,
     int x, int z, int startY)
    {
        var westTower = x is >= 2 and <= 9;
        var eastTower = x is >= 38 and <= 45;
        var northTower = z is >= 2 and <= 9;
        var southTower = z is >= 38 and <= 45;
        if ((!westTower && !eastTower) || (!northTower && !southTower))
            return;

        var minX = westTower ? 2 : 38;
        var maxX = westTower ? 9 : 45;
        var minZ = northTower ? 2 : 38;
        var maxZ = northTower ? 9 : 45;
        var edge = x == minX || x == maxX || z == minZ || z == maxZ;
        if (edge)
        {
            for (var height = 0; height <= 9; height++)
            {
                chunk.SetLocal(localX, startY + height, localZ, height % 4 == 3
                 ? BlockType.MossyCobblestone : BlockType.StoneBricks);
            }
        }
        if (!edge)
            chunk.SetLocal(localX, startY + 9, localZ, BlockType.FineWood);
        if (edge && ((x + z) & 1) == 0)
            chunk.SetLocal(localX, startY + 10, localZ, BlockType.StoneBricks);
    }

    /// <summary>
    /// The keep spans x 16..31 and z 15..31. Its doorway at z = 31, x 22..25 skips the whole wall
    /// column, although parapet blocks at +10 still appear there. Windows leave out layers 3 and 6.
    /// </summary>
    private static void BuildCastleKeepColumn(ChunkData chunk, int localX,
     int localZ, int x, int z, int startY)
    {
        if (x is < 16 or > 31 || z is < 15 or > 31)
            return;

        var wall = x is 16 or 31 || z is 15 or 31;
        var doorway = z == 31 && x is >= 22 and <= 25;
        var window = ((x is 16 or 31) && z is 21 or 26)
         || (z == 15 && (x == 21 || x == 26));
        if (wall && !doorway)
        {
            for (var height = 0; height <= 9; height++)
            {
                if (height is 3 or 6 && window)
                    continue;
                chunk.SetLocal(localX, startY + height, localZ,
                 height == 4 ? BlockType.MossyCobblestone : BlockType.StoneBricks);
            }
        }

        // The interior floors at +4 and +8 leave out columns where (x + z) is divisible by 7. For
        // example, (17,18) sums to 35 and becomes a hole.
        if (!wall && (x + z) % 7 != 0)
        {
            // Сгнившие деревянные полы верхней залы.
            chunk.SetLocal(localX, startY + 4, localZ, BlockType.FineWood);
            chunk.SetLocal(localX, startY + 8, localZ, BlockType.FineWood);
        }

        if (wall && ((x + z) & 1) == 0)
            chunk.SetLocal(localX, startY + 10, localZ, BlockType.StoneBricks);
    }

    /// <summary>
    /// Props are given in castle coordinates. SetGlobal subtracts the piece offset and drops points
    /// outside this chunk, so each prop lands in exactly one piece. For example, (27,18) in piece 1
    /// becomes local x 11.
    /// </summary>
    private static void PlaceCastleDetails(ChunkData chunk, int pieceX, int pieceZ, int startY)
    {
        static void SetGlobal(ChunkData chunk, int x, int y, int z, BlockType type, int pieceX, int pieceZ)
        {
            var localX = x - pieceX * ChunkData.Width;
            var localZ = z - pieceZ * ChunkData.Depth;
            if (localX is >= 0 and < ChunkData.Width && localZ is >= 0 and < ChunkData.Depth)
                chunk.SetLocal(localX, y, localZ, type);
        }

        for (var height = 0; height <= 9; height++)
        {
            // The keep ladder at (18,18) runs through both floors, replacing the floor blocks
            // there.
            SetGlobal(chunk, 18, startY + height, 18, BlockType.Ladder, pieceX, pieceZ);
        }

        SetGlobal(chunk, 23, startY, 20, BlockType.Chest, pieceX, pieceZ);
        SetGlobal(chunk, 27, startY + 5, 18, BlockType.Chest, pieceX, pieceZ);
        SetGlobal(chunk, 20, startY + 1, 29, BlockType.Torch, pieceX, pieceZ);
        SetGlobal(chunk, 29, startY + 6, 18, BlockType.Torch, pieceX, pieceZ);
        SetGlobal(chunk, 12, startY, 24, BlockType.Fire, pieceX, pieceZ);
        SetGlobal(chunk, 35, startY, 24, BlockType.Fire, pieceX, pieceZ);

        // Each corner tower gets a ladder near its inner corner, a ground-floor chest and
        // glowstone at +8, all inside its interior 3..8 span.
        foreach (var tower in new[] { (4, 4), (40, 4), (4, 40), (40, 40) })
        {
            for (var height = 0; height <= 9; height++)
            {
                SetGlobal(chunk, tower.Item1, startY + height, tower.Item2, BlockType.Ladder, pieceX, pieceZ);
            }
            SetGlobal(chunk, tower.Item1 + 2, startY, tower.Item2 + 2, BlockType.Chest, pieceX, pieceZ);
            SetGlobal(chunk, tower.Item1 + 3, startY + 8, tower.Item2 + 3, BlockType.Glowstone, pieceX, pieceZ);
        }
    }

    /// <summary>
    /// Picks the wall material from a fixed linear mix modulo 11: 0 gives mossy cobblestone, 1–2
    /// give cobblestone, and the rest give bricks. For example, (2,5,0) gives 61 % 11 = 6, which is
    /// bricks.
    /// </summary>
    private static BlockType CastleStone(int x, int z, int height)
    {
        var variant = (x * 13 + z * 7 + height * 3) % 11;
        return variant == 0 ? BlockType.MossyCobblestone
             : variant is 1 or 2 ? BlockType.Cobblestone : BlockType.StoneBricks;
    }

    /// <summary>
    /// Rounds toward negative infinity, unlike C# division, which truncates. With divisor 16, -1
    /// gives -1, -16 gives -1 and -17 gives -2.
    /// </summary>
    private static int FloorDiv(int value, int divisor)
    {
        if (value >= 0)
            return value / divisor;
        return -((-value + divisor - 1) / divisor);
    }
#endregion

#region Затопленные руины
    /// <summary>
    /// Uses its own seeded spatial hash instead of StructureHash. Masking with int.MaxValue clears
    /// the sign bit so the modulus is never negative, and one chunk in 23 passes. The floor is the
    /// first solid block below waterLevel in column (8,8) and must lie at least six blocks down.
    /// </summary>
    public bool TryGenerateUnderwaterRuin(ChunkData chunk, int waterLevel)
    {
        var hash = (chunk.ChunkX * 73856093 ^ chunk.ChunkZ * 19349663 ^ seed)
                 & int.MaxValue;
        if (hash % 23 != 0)
            return false;

        int floor = -1;
        for (var y = waterLevel; y >= 1; y--)
        {
            var block = chunk.GetLocal(8, y, 8);
            if (block != BlockType.Water && block != BlockType.Air)
            {
                floor = y;
                break;
            }
        }

        if (floor < 1 || waterLevel - floor < 6)
            return false;

        for (var x = 5; x <= 11; x++)
        {
            for (var z = 5; z <= 11; z++)
            {
                var edge = x == 5 || x == 11 || z == 5 || z == 11;
                // A 7×7 platform is laid at the floor height measured at the centre. Columns where
                // (x + z + hash) is divisible by 5 are skipped, about one in five, and edge
                // columns use mossy cobblestone.
                if ((x + z + hash) % 5 != 0)
                    chunk.SetLocal(x, floor, z,
                     edge ? BlockType.MossyCobblestone : BlockType.StoneBricks);
            }
        }

        // Each corner pillar is three blocks high and loses a block where (x + z + height + hash)
        // is divisible by 4. For example, with hash 0 the pillar at (5,5) loses height 2, since 12
        // % 4 = 0.
        foreach (var (x, z) in new[] { (5, 5), (11, 5), (5, 11), (11, 11) })
        {
            for (var height = 1; height <= 3; height++)
            {
                if ((x + z + height + hash) % 4 != 0)
                    chunk.SetLocal(x, floor + height, z,
                     height == 3 ? BlockType.MossyCobblestone : BlockType.StoneBricks);
            }
        }

        chunk.SetLocal(8, floor + 1, 8, BlockType.Chest);
        chunk.SetLocal(8, floor + 2, 8, BlockType.Glowstone);
        return true;
    }

    /// <summary>
    /// Mixes world coordinates and the seed the same way as the ruin hash, with an added y term.
    /// The result is always non-negative.
    /// </summary>
    public int UnderwaterLootHash(int worldX, int y, int worldZ) =>
        (worldX * 73856093 ^ y * 83492791 ^ worldZ * 19349663 ^ seed) & int.MaxValue;
#endregion

#region Малое дерево
    /// <summary>
    /// Writes a four-block trunk from y to y + 3, then a 5×5 canopy without corners on three layers
    /// around the trunk top. Leaves replace only air, so the trunk and any existing blocks remain.
    /// Callers in this class use x and z between 4 and 12, so the canopy spans 2..14.
    /// </summary>
    public static void BuildSmallTree(ChunkData chunk, int x, int y, int z)
    {
        for (var h = 0; h < 4; h++)
            chunk.SetLocal(x, y + h, z, BlockType.Wood);

        var top = y + 3;
        for (var ly = top - 1; ly <= top + 1; ly++)
        {
            for (var dx = -2; dx <= 2; dx++)
            {
                for (var dz = -2; dz <= 2; dz++)
                {
                    if (Math.Abs(dx) == 2 && Math.Abs(dz) == 2)
                        continue;
                    if (chunk.GetLocal(x + dx, ly, z + dz) == BlockType.Air)
                        chunk.SetLocal(x + dx, ly, z + dz, BlockType.Leaves);
                }
            }
        }

        chunk.SetLocal(x, top + 1, z, BlockType.Leaves);
    }
#endregion
}
