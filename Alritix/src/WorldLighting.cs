/*
 * Recomputes sky light and emitted block light for a square of world columns, storing both as 0–15
 * levels in the ChunkData reached through the getChunk callback. RelightArea clears the square,
 * seeds each channel from open sky or emitting blocks plus lit cells just outside the square, then
 * runs a breadth-first flood that only ever raises levels. The region bounds and the queue are
 * instance fields shared by Pack, SeedBoundary, Flood and Spread, so one RelightArea call must
 * finish before another starts on the same instance. World x and z map to a chunk and local
 * coordinates by floor division by 16, and y spans -64 to 319.
 */
namespace Alritix;

public sealed class WorldLighting
{
    /// <summary>
    /// Maps a level 0–15 to a brightness factor falloff^(15 - level): with 0.8, level 15 gives 1.0,
    /// level 14 gives 0.8 and level 0 about 0.035; the block ramp with 0.9 ends near 0.206 at level
    /// 0.
    /// </summary>
    public static readonly float[] LightRamp = BuildRamp(0.8);
    public static readonly float[] BlockLightRamp = BuildRamp(0.9);

    /// <summary>
    /// getChunk takes chunk coordinates and returns null for an unloaded chunk; getBlock takes
    /// world coordinates.
    /// </summary>
    private readonly Func<int, int, ChunkData?> getChunk;
    private readonly Func<int, int, int, BlockType> getBlock;
    /// <summary>
    /// Inclusive bounds of the square being relit; Pack, SeedBoundary and Spread read them, so
    /// RelightArea sets them before anything else.
    /// </summary>
    private int regionX0;
    private int regionX1;
    private int regionZ0;
    private int regionZ1;
    private readonly Queue<int> lightQueue = new();

    public WorldLighting(Func<int, int, ChunkData?> getChunk, Func<int, int, int, BlockType> getBlock)
    {
        this.getChunk = getChunk;
        this.getBlock = getBlock;
    }

    private static float[] BuildRamp(double falloff)
    {
        var ramp = new float[16];
        for (var level = 0; level < ramp.Length; level++) ramp[level] = (float)Math.Pow(falloff, 15 - level);
        return ramp;
    }

    public byte GetSkyLight(int worldX, int y, int worldZ)
    {
        // Above the build height counts as open sky and below it as dark; an unloaded chunk also
        // reports full sky light, though SeedBoundary skips edge cells beside unloaded columns.
        if (y > 319) return 15;
        if (y < -64) return 0;
        // Example: worldX = -1 gives chunkX = -1 and local x = -1 - (-16) = 15, so negative
        // coordinates still land in 0..15.
        var chunkX = FloorDiv(worldX, 16);
        var chunkZ = FloorDiv(worldZ, 16);
        var chunk = getChunk(chunkX, chunkZ);
        return chunk is null
            ? (byte)15
            : chunk.GetSkyLocal(worldX - chunkX * 16, y, worldZ - chunkZ * 16);
    }

    public byte GetBlockLight(int worldX, int y, int worldZ)
    {
        // Unlike sky light, unloaded or out-of-range cells report no block light.
        if (y < -64 || y > 319) return 0;
        var chunkX = FloorDiv(worldX, 16);
        var chunkZ = FloorDiv(worldZ, 16);
        var chunk = getChunk(chunkX, chunkZ);
        return chunk is null
            ? (byte)0
            : chunk.GetBlockLightLocal(worldX - chunkX * 16, y, worldZ - chunkZ * 16);
    }

    // Recomputes both light channels independently for every loaded column in the requested square.
    // Light already present in loaded columns just outside the square seeds the flood, so it reaches the region.
    public void RelightArea(int x0, int x1, int z0, int z1)
    {
        regionX0 = x0;
        regionX1 = x1;
        regionZ0 = z0;
        regionZ1 = z1;

        for (var x = x0; x <= x1; x++)
        for (var z = z0; z <= z1; z++)
        {
            var chunkX = FloorDiv(x, 16);
            var chunkZ = FloorDiv(z, 16);
            var chunk = getChunk(chunkX, chunkZ);
            if (chunk is null) continue;
            var localX = x - chunkX * 16;
            var localZ = z - chunkZ * 16;
            // Both channels are zeroed over the full height first because Spread only ever raises
            // a level; without this, stale light from removed blocks or emitters would survive the
            // flood.
            for (var y = -64; y <= 319; y++)
            {
                chunk.SetSkyLocal(localX, y, localZ, 0);
                chunk.SetBlockLightLocal(localX, y, localZ, 0);
            }
        }

        var queue = lightQueue;
        queue.Clear();
        // The lowest open cell of each loaded column, and -65 for a column that is not loaded.
        var depth = z1 - z0 + 1;
        var openFloor = new int[(x1 - x0 + 1) * depth];
        Array.Fill(openFloor, -65);
        int OpenFloorAt(int x, int z) => x < x0 || x > x1 || z < z0 || z > z1 ? -65 : openFloor[(x - x0) * depth + z - z0];
        // Sky light enters from open sky: 15 in every column from the sky down to the first opaque block.
        for (var x = x0; x <= x1; x++)
        for (var z = z0; z <= z1; z++)
        {
            var chunkX = FloorDiv(x, 16);
            var chunkZ = FloorDiv(z, 16);
            var chunk = getChunk(chunkX, chunkZ);
            if (chunk is null) continue;
            var localX = x - chunkX * 16;
            var localZ = z - chunkZ * 16;
            // If the top cell at 319 is opaque the loop lights nothing and the queued 319 cell
            // reads level 0, so Flood drops it.
            var lowestOpen = 319;
            for (var y = 319; y >= -64 && Blocks.LightTransparent(chunk.GetLocal(localX, y, localZ)); y--)
            {
                chunk.SetSkyLocal(localX, y, localZ, 15);
                lowestOpen = y;
            }
            // Only the lowest open cell of the run is queued as the column's seed.
            queue.Enqueue(Pack(x, lowestOpen, z));
            openFloor[(x - x0) * depth + z - z0] = lowestOpen;
        }
        // Open cells beside a neighbour column whose open run ends higher face an overhang, so
        // they are queued too and light spreads in under it.
        for (var x = x0; x <= x1; x++)
        for (var z = z0; z <= z1; z++)
        {
            var lowestOpen = OpenFloorAt(x, z);
            if (lowestOpen < -64) continue;
            var overhang = Math.Max(Math.Max(OpenFloorAt(x - 1, z), OpenFloorAt(x + 1, z)),
                Math.Max(OpenFloorAt(x, z - 1), OpenFloorAt(x, z + 1)));
            for (var y = lowestOpen + 1; y < overhang; y++) queue.Enqueue(Pack(x, y, z));
        }
        // Boundary seeds join the column seeds in one flood, so the brighter source wins at each
        // cell.
        SeedBoundary(queue, sky: true);
        Flood(queue, sky: true);

        // Block light starts at every emitter within the column's occupied bounds.
        for (var x = x0; x <= x1; x++)
        for (var z = z0; z <= z1; z++)
        {
            var chunkX = FloorDiv(x, 16);
            var chunkZ = FloorDiv(z, 16);
            var chunk = getChunk(chunkX, chunkZ);
            // TryGetOccupiedBounds limits the scan to y from first to last; a chunk that reports
            // no bounds contributes no emitters.
            if (chunk is null || !chunk.TryGetOccupiedBounds(out var first, out var last)) continue;
            var localX = x - chunkX * 16;
            var localZ = z - chunkZ * 16;
            for (var y = first; y <= last; y++)
            {
                var emission = Blocks.LightEmission(chunk.GetLocal(localX, y, localZ));
                if (emission <= 0) continue;
                chunk.SetBlockLightLocal(localX, y, localZ, (byte)emission);
                queue.Enqueue(Pack(x, y, z));
            }
        }
        SeedBoundary(queue, sky: false);
        // The block channel reuses the queue, which Flood has already emptied after the sky pass.
        Flood(queue, sky: false);
        queue.Clear();
    }

    // Writes to a chunk that is not loaded are dropped.
    private void SetSkyLight(int x, int y, int z, byte value)
    {
        var chunkX = FloorDiv(x, 16);
        var chunkZ = FloorDiv(z, 16);
        getChunk(chunkX, chunkZ)?.SetSkyLocal(x - chunkX * 16, y, z - chunkZ * 16, value);
    }

    private void SetBlockLight(int x, int y, int z, byte value)
    {
        var chunkX = FloorDiv(x, 16);
        var chunkZ = FloorDiv(z, 16);
        getChunk(chunkX, chunkZ)?.SetBlockLightLocal(x - chunkX * 16, y, z - chunkZ * 16, value);
    }

    /// <summary>
    /// Packs x and z as offsets from one cell before the region into 7 bits each, and y + 64 into 9
    /// bits from bit 14; x and z fit only while the square plus its one-cell border is at most 128
    /// wide, so width up to 126. Example with regionX0 = 100, regionZ0 = 200: (100, 70, 201) packs
    /// to 1 | 2 &lt;&lt; 7 | 134 &lt;&lt; 14 = 2195713.
    /// </summary>
    private int Pack(int x, int y, int z) => x - regionX0 + 1 | (z - regionZ0 + 1) << 7 | (y + 64) << 14;

    // Queues lit cells just outside the region in one channel, so light crossing
    // in from their side is carried in and no seam darkens.
    private void SeedBoundary(Queue<int> queue, bool sky)
    {
        // Only edge cells are read, not the four diagonal corner cells outside the square; the
        // cost is 384 layers times the perimeter.
        for (var y = -64; y <= 319; y++)
        {
            for (var z = regionZ0; z <= regionZ1; z++)
            {
                if (BoundaryLight(regionX0 - 1, y, z, sky) > 0) queue.Enqueue(Pack(regionX0 - 1, y, z));
                if (BoundaryLight(regionX1 + 1, y, z, sky) > 0) queue.Enqueue(Pack(regionX1 + 1, y, z));
            }

            for (var x = regionX0; x <= regionX1; x++)
            {
                if (BoundaryLight(x, y, regionZ0 - 1, sky) > 0) queue.Enqueue(Pack(x, y, regionZ0 - 1));
                if (BoundaryLight(x, y, regionZ1 + 1, sky) > 0) queue.Enqueue(Pack(x, y, regionZ1 + 1));
            }
        }
    }

    private byte BoundaryLight(int x, int y, int z, bool sky) => getChunk(FloorDiv(x, 16), FloorDiv(z, 16)) is null
        ? (byte)0
        : sky ? GetSkyLight(x, y, z) : GetBlockLight(x, y, z);

    private void Flood(Queue<int> queue, bool sky)
    {
        while (queue.Count > 0)
        {
            var packed = queue.Dequeue();
            // Reverses Pack: the low 7 bits give the x offset from regionX0 - 1, the next 7 the z
            // offset, and the 9 bits from bit 14 give y + 64.
            var x = regionX0 - 1 + (packed & 0x7F);
            var z = regionZ0 - 1 + ((packed >> 7) & 0x7F);
            var y = ((packed >> 14) & 0x1FF) + -64;
            // The level is read at dequeue time, so a cell raised again after being queued spreads
            // its newest value.
            var level = sky ? GetSkyLight(x, y, z) : GetBlockLight(x, y, z);
            // This cell could only raise a neighbour to level - 1 - opacity(neighbour); if that is
            // nothing, spreading it is pure overhead.
            if (level <= 1) continue;
            Spread(x + 1, y, z, level, queue, sky);
            Spread(x - 1, y, z, level, queue, sky);
            Spread(x, y + 1, z, level, queue, sky);
            Spread(x, y - 1, z, level, queue, sky);
            Spread(x, y, z + 1, level, queue, sky);
            Spread(x, y, z - 1, level, queue, sky);
        }
    }

    private void Spread(int x, int y, int z, int level, Queue<int> queue, bool sky)
    {
        // Only cells inside the region are ever written; boundary cells outside it act purely as
        // sources.
        if (y < -64 || y > 319 || x < regionX0 || x > regionX1 || z < regionZ0 || z > regionZ1) return;
        var chunkX = FloorDiv(x, 16);
        var chunkZ = FloorDiv(z, 16);
        if (getChunk(chunkX, chunkZ) is null) return;
        // Example: a level 15 cell next to a block of opacity 0 gives it 14, and next to opacity 2
        // gives it 12. A neighbour is written and requeued only when this beats its current level,
        // so each cell rises at most 15 times and the flood ends.
        var newLevel = level - 1 - Blocks.LightOpacity(getBlock(x, y, z));
        if (newLevel <= 0) return;
        if ((sky ? GetSkyLight(x, y, z) : GetBlockLight(x, y, z)) >= newLevel) return;
        if (sky) SetSkyLight(x, y, z, (byte)newLevel);
        else SetBlockLight(x, y, z, (byte)newLevel);
        queue.Enqueue(Pack(x, y, z));
    }

    /// <summary>
    /// Rounds toward negative infinity for a positive divisor: FloorDiv(-1, 16) = -1 and
    /// FloorDiv(-17, 16) = -2, where C# division truncates toward zero to 0 and -1.
    /// </summary>
    private static int FloorDiv(int value, int divisor)
        => value < 0 ? -((-value + divisor - 1) / divisor) : value / divisor;
}
