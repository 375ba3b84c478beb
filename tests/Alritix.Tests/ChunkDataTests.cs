/*
 * Sets blocks, packed water and fire in a chunk, checks its reads, fire flag and height bounds,
 * then sends its blocks through ChunkNetworkCodec and expects the rebuilt chunk to hash the same.
 */
using Alritix;
using Xunit;

public class ChunkDataTests
{
    [Fact]
    public void BlocksSentOverTheWireLoadBackWithTheSameHash()
    {
        var chunk = new ChunkData(3, -2);
        chunk.SetLocal(0, -64, 0, BlockType.Bedrock);
        chunk.SetLocal(15, 100, 7, BlockType.Fire);
        chunk.SetPackedLocal(4, 62, 9, FluidState.Pack(BlockType.Water, new FluidState(3, FluidDirection.Down)));

        Assert.Equal(BlockType.Water, chunk.GetLocal(4, 62, 9));
        Assert.Equal(3, FluidState.StateOf(chunk.GetPackedLocal(4, 62, 9)).Level);
        Assert.Equal(BlockType.Air, chunk.GetLocal(16, 62, 9));
        Assert.True(chunk.HasFire);
        Assert.True(chunk.TryGetOccupiedBounds(out int minY, out int maxY));
        // The top is 111, not the fire's 100: 111 is the last y of the 16-high band 96 to 111,
        // counting up from -64, which holds y 100.
        Assert.Equal((-64, 111), (minY, maxY));

        var stream = new MemoryStream();
        ChunkNetworkCodec.WriteChunk(new BinaryWriter(stream), new ChunkNetworkData(3, -2, 7, true, chunk.CopyBlocks()));
        stream.Position = 0;
        var received = ChunkNetworkCodec.ReadChunk(new BinaryReader(stream));
        var copy = new ChunkData(received.ChunkX, received.ChunkZ);
        copy.LoadBlocks(received.Blocks);

        Assert.Equal(chunk.ComputeBlockHash(), copy.ComputeBlockHash());
        Assert.Equal(BlockType.Fire, copy.GetLocal(15, 100, 7));
        // Clearing the only fire block must clear HasFire on a chunk filled by LoadBlocks.
        copy.SetLocal(15, 100, 7, BlockType.Air);
        Assert.False(copy.HasFire);
    }
}
