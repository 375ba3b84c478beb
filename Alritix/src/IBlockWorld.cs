/*
 * Contract for reading and writing block types and fluid states at integer world coordinates, and
 * for relighting a region bounded in x and z.
 */
namespace Alritix;

public interface IBlockWorld
{
    BlockType GetBlock(int x, int y, int z);
    FluidState GetFluidState(int x, int y, int z);

    bool SetBlockRaw(int x, int y, int z, BlockType type);

    bool SetFluidStateRaw(int x, int y, int z, FluidState state);

    void RelightRegion(int x0, int x1, int z0, int z1);
}
