/*
 * Decides, from hashes of region coordinates and template names, where each loaded template
 * appears in the world, and writes the part of it that falls inside a given chunk. TryGetInstance
 * recomputes the same placement for every chunk of a footprint without stored state. Each chunk's
 * TryGenerate therefore writes only its own slice, and the slices line up. Reload replaces the
 * templates array as a whole, and each placement query reads it.
 */
namespace Alritix;

/// <summary>
/// A placed template: the chunk of its minimum corner and the median sampled surface height,
/// without GroundOffset applied.
/// </summary>
public readonly struct AuthoredStructureInstance
{
    public readonly AuthoredStructureTemplate Template;
    public readonly int AnchorChunkX;
    public readonly int AnchorChunkZ;
    public readonly int Ground;

    public AuthoredStructureInstance(AuthoredStructureTemplate template, int anchorChunkX, int anchorChunkZ, int ground)
    { Template = template; AnchorChunkX = anchorChunkX; AnchorChunkZ = anchorChunkZ; Ground = ground; }

    /// <summary>
    /// Uses the same footprint test as TryGetInstance.
    /// </summary>
    public bool ContainsChunk(int chunkX, int chunkZ)
        => chunkX >= AnchorChunkX && chunkX < AnchorChunkX + Template.WidthChunks
        && chunkZ >= AnchorChunkZ && chunkZ < AnchorChunkZ + Template.DepthChunks;
}

public sealed class AuthoredStructureGenerator
{
    private readonly TerrainProfile terrain;
    private readonly ITerrainFieldProvider surfaceFields;
    private AuthoredStructureTemplate[] templates = Array.Empty<AuthoredStructureTemplate>();

    public AuthoredStructureGenerator(TerrainProfile terrain, ITerrainFieldProvider surfaceFields = null)
    {
        this.terrain = terrain;
        // Surface samples come from the terrain profile unless another field provider is given.
        this.surfaceFields = surfaceFields ?? terrain;
        Reload(out _);
    }

    public IReadOnlyList<string> Names => templates.Select(t => t.Name).ToArray();

    public int Reload(out List<string> errors)
    {
        templates = AuthoredStructureStore.LoadAll(out errors).ToArray();
        return templates.Length;
    }

    /// <summary>
    /// Tries templates in load order and returns the first whose placement covers this chunk and
    /// passes every check. A true answer from isReserved for any footprint chunk rejects that
    /// placement.
    /// </summary>
    public bool TryGetInstance(int chunkX, int chunkZ, int waterLevel,
        Func<int, int, bool> isReserved, out AuthoredStructureInstance instance)
    {
        for (int t = 0; t < templates.Length; t++)
        {
            AuthoredStructureTemplate template = templates[t];
            int regionX = FloorDiv(chunkX, template.RegionSizeChunks);
            int regionZ = FloorDiv(chunkZ, template.RegionSizeChunks);
            int nameHash = StableNameHash(template.Name);
            // priority counts the templates sharing this region size, and ordinal is this
            // template's position among them, so the hash picks at most one of them per region.
            // With three such templates, the second is tried only where the hash modulo 3 is 1.
            int priority = 0, ordinal = 0;
            for (int i = 0; i < templates.Length; i++)
            {
                if (templates[i].RegionSizeChunks != template.RegionSizeChunks)
                    continue;
                if (i < t) ordinal++;
                priority++;
            }
            if (terrain.StructureHash(regionX, regionZ, 519) % priority != ordinal)
                continue;
            // The template is then kept only where a second hash taken modulo Rarity is 0; Rarity
            // 1 keeps every region it wins.
            if (terrain.StructureHash(regionX, regionZ, 521 ^ nameHash) % template.Rarity != 0)
                continue;
            // The anchor is offset within the region by at most the slack, so the footprint stays
            // inside the region; with region 16 and width 3, the offset is 0 to 13 chunks.
            int slackX = template.RegionSizeChunks - template.WidthChunks;
            int slackZ = template.RegionSizeChunks - template.DepthChunks;
            int anchorX = regionX * template.RegionSizeChunks + terrain.StructureHash(regionX, regionZ, 523 ^ nameHash) % (slackX + 1);
            int anchorZ = regionZ * template.RegionSizeChunks + terrain.StructureHash(regionX, regionZ, 527 ^ nameHash) % (slackZ + 1);
            if (chunkX < anchorX || chunkX >= anchorX + template.WidthChunks ||
                chunkZ < anchorZ || chunkZ >= anchorZ + template.DepthChunks)
                continue;
            // Distance from the world origin is measured in chunks from the footprint's centre and
            // compared squared, in long so the products cannot overflow int.
            long fromOrigin = (long)anchorX + template.WidthChunks / 2;
            long originZ = (long)anchorZ + template.DepthChunks / 2;
            if (fromOrigin * fromOrigin + originZ * originZ < (long)template.MinimumDistanceChunks * template.MinimumDistanceChunks)
                continue;

            bool overlaps = false;
            for (int x = anchorX; x < anchorX + template.WidthChunks && !overlaps; x++)
                for (int z = anchorZ; z < anchorZ + template.DepthChunks; z++)
                    if (isReserved(x, z)) { overlaps = true; break; }
            if (overlaps) continue;

            // overlaps is reused here to mean that a sample hit low ground or ocean.
            var isles = new List<int>();
            int minimum = 319, maximum = -64;
            int anchorWorldX = anchorX * 16, anchorWorldZ = anchorZ * 16;
            // Samples a grid of at most three by three points at the footprint's edges and middle,
            // in world blocks.
            foreach (int xSample in SampleOffsets(template.SizeX))
            {
                foreach (int zSample in SampleOffsets(template.SizeZ))
                {
                    TerrainFieldSample sample = surfaceFields.SampleAt(anchorWorldX + xSample, anchorWorldZ + zSample, waterLevel);
                    int isle = sample.SurfaceHeight;
                    if (isle <= waterLevel + 1 || sample.OceanDepth >= 0.5)
                    {
                        overlaps = true;
                        break;
                    }
                    isles.Add(isle);
                    minimum = Math.Min(minimum, isle);
                    maximum = Math.Max(maximum, isle);
                }
                if (overlaps) break;
            }
            // The placement fails if the surface varies by more than MaxTerrainSpread across the
            // samples.
            if (overlaps || isles.Count == 0 || maximum - minimum > template.MaxTerrainSpread)
                continue;

            // The median sample sets the ground; with nine samples it is the fifth lowest. The
            // raised ground must be at least -63, and the build's top at most 319.
            isles.Sort();
            int structureGround = isles[isles.Count / 2], ground = structureGround + template.GroundOffset;
            if (ground < -63 || ground + template.SizeY - 1 > 319)
                continue;

            instance = new AuthoredStructureInstance(template, anchorX, anchorZ, structureGround);
            return true;
        }
        instance = default;
        return false;
    }

    /// <summary>
    /// Writes only into the given chunk. It raises columns under the footprint, clears the volume
    /// if ClearVolume is set, then places the blocks whose columns fall in this chunk.
    /// </summary>
    public bool TryGenerate(ChunkData chunk, int waterLevel, Func<int, int, bool> isReserved,
        out AuthoredStructureInstance instance)
    {
        if (!TryGetInstance(chunk.ChunkX, chunk.ChunkZ, waterLevel, isReserved, out instance))
            return false;

        var template = instance.Template;
        int anchorWorldX = instance.AnchorChunkX * 16, anchorWorldZ = instance.AnchorChunkZ * 16;
        int originWorldX = chunk.ChunkX * 16, originWorldZ = chunk.ChunkZ * 16;
        int ground = instance.Ground + template.GroundOffset;
        // Construct a plateau in every column touching the footprint.
        int localStartX = Math.Max(0, anchorWorldX - originWorldX);
        int localEndX = Math.Min(15, anchorWorldX + template.SizeX - 1 - originWorldX);
        int localStartZ = Math.Max(0, anchorWorldZ - originWorldZ);
        int localEndZ = Math.Min(15, anchorWorldZ + template.SizeZ - 1 - originWorldZ);
        for (int x = localStartX; x <= localEndX; x++)
            for (int z = localStartZ; z <= localEndZ; z++)
            {
                // Only air, water and lava are filled, with stone below Ground - 2 and dirt above;
                // with Ground 70 and GroundOffset 1, y up to 67 becomes stone and 68 to 70 dirt.
                for (int y = -63; y < ground; y++)
                {
                    BlockType existing = chunk.GetLocal(x, y, z);
                    if (existing is BlockType.Air or BlockType.Water or BlockType.Lava)
                        chunk.SetLocal(x, y, z, y < instance.Ground - 2 ? BlockType.Stone : BlockType.Dirt);
                }
                if (!template.ClearVolume) continue;
                for (int y = ground; y < ground + template.SizeY; y++)
                    chunk.SetLocal(x, y, z, BlockType.Air);
            }
        foreach (AuthoredStructureBlock block in template.Blocks)
        {
            int localX = anchorWorldX + block.X - originWorldX, localZ = anchorWorldZ + block.Z - originWorldZ;
            if (localX < 0 || localX >= 16 || localZ < 0 || localZ >= 16) continue;
            chunk.SetLocal(localX, ground + block.Y, localZ, block.Type);
        }
        return true;
    }

    /// <summary>
    /// Yields offsets 0, middle and end without repeats: size 1 gives 0, size 2 gives 0 and 1, size
    /// 5 gives 0, 2 and 4.
    /// </summary>
    private static IEnumerable<int> SampleOffsets(int size)
    {
        yield return 0;
        if (size > 2) yield return (size - 1) / 2;
        if (size > 1) yield return size - 1;
    }

    /// <summary>
    /// Case-insensitive hash built from the name's characters, so it matches across process runs,
    /// unlike string.GetHashCode; the arithmetic may wrap.
    /// </summary>
    private static int StableNameHash(string value)
    {
        int hash = 17;
        foreach (char c in value) hash = hash * 31 + char.ToLowerInvariant(c);
        return hash;
    }

    /// <summary>
    /// Division rounding toward negative infinity, so chunk -1 falls in region -1 rather than 0.
    /// </summary>
    private static int FloorDiv(int value, int divisor) => value < 0 ? -(((-value) + divisor - 1) / divisor) : value / divisor;
}
