/*
 * Keeps loaded chunks, chunk owners and home markers in three independent tables keyed by packed
 * chunk coordinates, so a chunk can carry an owner or a home mark whether or not it is loaded.
 */
namespace Alritix;

// The world as data: the chunk table, the chunk owners and the set of home chunks.
public sealed class WorldChunkStore<TChunk> where TChunk : ChunkData
{
    private readonly Dictionary<long, TChunk> chunks = new();
    private readonly Dictionary<long, int> owners = new();
    private readonly HashSet<long> homeChunks = new();

    public IEnumerable<TChunk> Chunks => chunks.Values;

    public IEnumerable<(int ChunkX, int ChunkZ, int OwnerPlayerId, bool ValidHome)> OwnershipEntries
    {
        get
        {
            // Every owner entry first, then home chunks without an owner (reported as -1).
            HashSet<long> emitted = [];
            foreach (KeyValuePair<long, int> entry in owners)
            {
                emitted.Add(entry.Key);
                // Unpacks the key: the high half is chunkX and the low half is chunkZ.
                yield return ((int)(entry.Key >> 32), (int)entry.Key, entry.Value, homeChunks.Contains(entry.Key));
            }
            // Home chunks without an owner are reported with owner -1; the emitted set stops owned
            // home chunks from appearing twice.
            foreach (long key in homeChunks)
                if (!emitted.Contains(key))
                    yield return ((int)(key >> 32), (int)key, -1, true);
        }
    }

    /// <summary>
    /// Packs chunkX into the upper 32 bits and chunkZ as an unsigned low half, so a negative z
    /// doesn't sign-extend over x; for example, (-1, 2) round-trips intact.
    /// </summary>
    public static long Key(int chunkX, int chunkZ) => ((long)chunkX << 32) ^ (uint)chunkZ;

    /// <summary>
    /// Returns null when no chunk is stored at that position.
    /// </summary>
    public TChunk Get(int chunkX, int chunkZ) => chunks.GetValueOrDefault(Key(chunkX, chunkZ));

    public void Put(int chunkX, int chunkZ, TChunk chunk) => chunks[Key(chunkX, chunkZ)] = chunk;

    public bool Remove(int chunkX, int chunkZ, out TChunk chunk) => chunks.Remove(Key(chunkX, chunkZ), out chunk!);

    public void SetOwner(int chunkX, int chunkZ, int playerId) => owners[Key(chunkX, chunkZ)] = playerId;

    public bool ClearOwner(int chunkX, int chunkZ) => owners.Remove(Key(chunkX, chunkZ));

    public bool TryGetOwner(int chunkX, int chunkZ, out int playerId) => owners.TryGetValue(Key(chunkX, chunkZ), out playerId);

    public void MarkHome(int chunkX, int chunkZ) => homeChunks.Add(Key(chunkX, chunkZ));

    public bool UnmarkHome(int chunkX, int chunkZ) => homeChunks.Remove(Key(chunkX, chunkZ));

    public bool IsHome(int chunkX, int chunkZ) => homeChunks.Contains(Key(chunkX, chunkZ));

    public void Clear()
    {
        chunks.Clear();
        owners.Clear();
        homeChunks.Clear();
    }
}
