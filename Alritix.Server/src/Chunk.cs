/*
 * Server-side chunk whose mesh calls only set the Dirty flag, marking the chunk for remeshing
 * whatever height or range is passed.
 */
namespace Alritix;

public class Chunk : ChunkData
{
    /// <summary>
    /// True when the most recent disk read restored this chunk's blocks and edit
    /// history.
    /// </summary>
    internal bool RestoredFromStorage;

    public Chunk(int chunkX, int chunkZ)
        : base(chunkX, chunkZ)
    {
        // A new chunk starts out dirty.
        InvalidateMesh();
    }

    /// <summary>
    /// Kept for existing callers; the server holds no mesh, so there is nothing to release.
    /// </summary>
    public void DisposeMesh()
    {
    }

    public void InvalidateMesh()
    {
        Dirty = true;
    }

    /// <summary>
    /// The y argument is ignored; any section change dirties the whole chunk.
    /// </summary>
    public void InvalidateMeshSectionForBlock(int y)
    {
        Dirty = true;
    }

    public void InvalidateMeshSectionsForRange(int minY, int maxY)
    {
        Dirty = true;
    }
}
