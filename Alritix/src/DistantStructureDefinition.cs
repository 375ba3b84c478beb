/*
 * Describes a structure drawn only from far away, placed by an anchor chunk and a ground height.
 */
namespace Alritix;

/// <summary>
/// Far-only description of a structure at a chunk anchor.
/// </summary>
public readonly struct DistantStructureDefinition
{
	public readonly DistantStructureKind Kind;
	/// <summary>Anchor chunk; the footprint may extend into neighbouring chunks.</summary>
	public readonly int AnchorX;
	public readonly int AnchorZ;
	/// <summary>Ground height around the structure.</summary>
	public readonly int Ground;

	public DistantStructureDefinition(DistantStructureKind kind, int anchorX, int anchorZ, int ground)
	{
		Kind = kind;
		AnchorX = anchorX;
		AnchorZ = anchorZ;
		Ground = ground;
	}

	/// <summary>Whether this structure covers the given chunk.</summary>
	public bool ContainsChunk(int chunkX, int chunkZ)
	{
		// Covers a 2 by 2 block of chunks from the anchor toward +X and +Z. An anchor of (4, -2)
		// covers chunks X 4 to 5 and Z -2 to -1.
		return chunkX >= AnchorX && chunkX <= AnchorX + 1 && chunkZ >= AnchorZ && chunkZ <= AnchorZ + 1;
	}
}
