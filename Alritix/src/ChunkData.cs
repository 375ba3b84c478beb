/*
 * The block storage of one 16 x 384 x 16 column: packed block ids (fluid level and direction in the
 * bits above the id, as FluidState packs them), a sky and a block light nibble per cell, per-section
 * occupancy counters and a fire counter. Local x and z are 0..15; y is the world height -64..319.
 */
using System;

namespace Alritix;

public class ChunkData
{
    public const int Width = 16;
    public const int Depth = 16;
    public const int Height = VoxelDimensions.Height;
    public const int BlockCount = Width * Depth * Height;
    const int SectionCount = Height / 16;

    readonly ushort[] blocks = new ushort[BlockCount];
    /// <summary>Sky light in the low nibble, block light in the high nibble.</summary>
    readonly byte[] light = new byte[BlockCount];
    readonly int[] sectionBlocks = new int[SectionCount];
    int fireCount;

    public ChunkData(int chunkX, int chunkZ)
    {
        ChunkX = chunkX;
        ChunkZ = chunkZ;
    }

    public int ChunkX { get; }
    public int ChunkZ { get; }
    public bool Dirty { get; set; }
    /// <summary>Counts every block change (not light changes).</summary>
    public long BlockRevision { get; private set; }
    public bool HasFire => fireCount > 0;

    public static bool InRange(int x, int y, int z) =>
        (uint)x < Width && (uint)z < Depth && y >= VoxelDimensions.MinY && y <= VoxelDimensions.MaxY;

    static int Index(int x, int y, int z) => ((y - VoxelDimensions.MinY) * Depth + z) * Width + x;

    /// <summary>The bare block id; cells outside the column read as Air.</summary>
    public BlockType GetLocal(int x, int y, int z) =>
        InRange(x, y, z) ? FluidState.BlockOf(blocks[Index(x, y, z)]) : BlockType.Air;

    public ushort GetPackedLocal(int x, int y, int z) =>
        InRange(x, y, z) ? blocks[Index(x, y, z)] : (ushort)0;

    /// <summary>Writes the bare id, so a fluid becomes a source.</summary>
    public void SetLocal(int x, int y, int z, BlockType type) => SetPackedLocal(x, y, z, (ushort)type);

    /// <summary>Writes a packed value; returns whether the cell changed.</summary>
    public bool SetPackedLocal(int x, int y, int z, ushort packed)
    {
        if (!InRange(x, y, z)) return false;
        int index = Index(x, y, z);
        ushort old = blocks[index];
        if (old == packed) return false;
        Track(old, -1, y);
        blocks[index] = packed;
        Track(packed, 1, y);
        BlockRevision++;
        Dirty = true;
        return true;
    }

    void Track(ushort packed, int delta, int y)
    {
        BlockType type = FluidState.BlockOf(packed);
        if (type == BlockType.Air) return;
        sectionBlocks[(y - VoxelDimensions.MinY) >> 4] += delta;
        if (type == BlockType.Fire) fireCount += delta;
    }

    public byte GetSkyLocal(int x, int y, int z) =>
        InRange(x, y, z) ? (byte)(light[Index(x, y, z)] & 0x0F) : (byte)(y > VoxelDimensions.MaxY ? 15 : 0);

    public void SetSkyLocal(int x, int y, int z, byte level)
    {
        if (!InRange(x, y, z)) return;
        int index = Index(x, y, z);
        light[index] = (byte)(light[index] & 0xF0 | level & 0x0F);
    }

    public byte GetBlockLightLocal(int x, int y, int z) =>
        InRange(x, y, z) ? (byte)(light[Index(x, y, z)] >> 4) : (byte)0;

    public void SetBlockLightLocal(int x, int y, int z, byte level)
    {
        if (!InRange(x, y, z)) return;
        int index = Index(x, y, z);
        light[index] = (byte)(light[index] & 0x0F | (level & 0x0F) << 4);
    }

    /// <summary>Lowest and highest world y of the sections that hold a non-air block.</summary>
    public bool TryGetOccupiedBounds(out int minY, out int maxY)
    {
        int first = -1, last = -1;
        for (int s = 0; s < SectionCount; s++)
        {
            if (sectionBlocks[s] <= 0) continue;
            if (first < 0) first = s;
            last = s;
        }
        minY = first < 0 ? 0 : VoxelDimensions.MinY + first * 16;
        maxY = last < 0 ? -1 : VoxelDimensions.MinY + last * 16 + 15;
        return first >= 0;
    }

    public ushort[] CopyBlocks() => (ushort[])blocks.Clone();

    /// <summary>Fills the first <see cref="BlockCount"/> entries; the destination may be longer.</summary>
    public void CopyBlocksTo(ushort[] destination) => Array.Copy(blocks, destination, BlockCount);

    public void LoadBlocks(ushort[] packed)
    {
        Array.Clear(blocks);
        Array.Copy(packed, blocks, Math.Min(packed.Length, BlockCount));
        Recount();
    }

    /// <summary>Old saves held one byte per block, from the bottom up; the rest is air.</summary>
    public void LoadBlocks(byte[] legacyBlocks)
    {
        Array.Clear(blocks);
        int count = Math.Min(legacyBlocks.Length, BlockCount);
        for (int i = 0; i < count; i++) blocks[i] = legacyBlocks[i];
        Recount();
    }

    void Recount()
    {
        Array.Clear(sectionBlocks);
        fireCount = 0;
        for (int i = 0; i < BlockCount; i++)
            if (blocks[i] != 0) Track(blocks[i], 1, i / (Width * Depth) + VoxelDimensions.MinY);
        BlockRevision++;
        Dirty = true;
    }

    public ulong ComputeBlockHash() => ChunkNetworkCodec.HashBlocks(blocks);
}
