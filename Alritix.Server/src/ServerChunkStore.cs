/*
 * Saves each chunk's block array to its own file, grouped into directories of 32 by 32 chunks, and
 * reads it back. Each file holds an uncompressed header with the magic, version, coordinates,
 * owner, home flag and count, followed by Brotli-compressed blocks. An in-memory key set is filled
 * by scanning file names at construction and updated after each write, and it decides which chunks
 * TryRead looks for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Alritix;

/// <summary>
/// Durable, region-sharded storage for complete generated chunks.
/// </summary>
public sealed class ServerChunkStore
{
    private const int Magic = 0x48434345; // "ECCH" on little-endian systems.
    private const int Version = 1;
    private const int RegionSize = 32;
    private readonly string root;
    /// <summary>
    /// TryRead returns false for any key not in this set, so files added by other means after
    /// construction are never read.
    /// </summary>
    private readonly HashSet<long> known = new HashSet<long>();

    public string Root => root;
    public int KnownChunkCount => known.Count;

    public ServerChunkStore(string root)
    {
        this.root = Path.GetFullPath(root);
        if (!Directory.Exists(this.root)) return;
        // A missing root leaves the set empty. Names must be "x.z" with integer parts, e.g.
        // "-3.7.ecchunk" gives (-3, 7); other files, including leftover .tmp files, are skipped.
        foreach (string file in Directory.EnumerateFiles(this.root, "*.ecchunk", SearchOption.AllDirectories))
        {
            string[] parts = Path.GetFileNameWithoutExtension(file).Split('.', 2);
            if (parts.Length == 2 && int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int z))
                known.Add(WorldChunkStore<ChunkData>.Key(x, z));
        }
    }

    public bool Contains(int chunkX, int chunkZ) => known.Contains(WorldChunkStore<ChunkData>.Key(chunkX, chunkZ));

    public void Write(ChunkData chunk, int owner, bool home)
    {
        if (chunk == null) throw new ArgumentNullException(nameof(chunk));
        ushort[] blocks = chunk.CopyBlocks();
        Write(chunk.ChunkX, chunk.ChunkZ, blocks, owner, home);
    }

    public void Write(int chunkX, int chunkZ, ushort[] blocks, int owner, bool home)
    {
        // Every chunk must carry exactly 98304 blocks, stored as 196608 bytes.
        if (blocks == null || blocks.Length != 98304) throw new InvalidDataException("Persisted chunk block count is invalid.");
        string path = ChunkPath(chunkX, chunkZ, true);
        // Data goes to a .tmp sibling first and replaces the real file only after the streams
        // close, so an interrupted write leaves the previous file intact.
        string temporary = path + ".tmp";
        // Write-through keeps the record durable before it replaces the previous file;
        // compression is intentionally cheap.
        using (FileStream output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.WriteThrough))
        using (BinaryWriter header = new BinaryWriter(output, Encoding.UTF8, true))
        {
            header.Write(Magic);
            header.Write(Version);
            header.Write(chunkX);
            header.Write(chunkZ);
            header.Write(owner);
            header.Write(home);
            header.Write(blocks.Length);
            // The BinaryWriter buffers, so the header is flushed before the compressor writes to
            // the same stream; leaveOpen lets the outer using close the file.
            header.Flush();
            using (BrotliStream compressed = new BrotliStream(output, CompressionLevel.Fastest, true))
            {
                byte[] raw = new byte[blocks.Length * 2];
                // Blocks are copied as raw memory in the host's byte order, and TryRead copies
                // them back the same way.
                Buffer.BlockCopy(blocks, 0, raw, 0, raw.Length);
                compressed.Write(raw, 0, raw.Length);
            }
        }
        File.Move(temporary, path, true);
        // The key is recorded only after the move succeeds.
        known.Add(WorldChunkStore<ChunkData>.Key(chunkX, chunkZ));
    }

    public bool TryRead(int chunkX, int chunkZ, out ushort[] blocks, out int owner, out bool home)
    {
        blocks = null; owner = -1; home = false;
        if (!Contains(chunkX, chunkZ)) return false;
        string path = ChunkPath(chunkX, chunkZ, false);
        try
        {
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan))
            using (BinaryReader header = new BinaryReader(input, Encoding.UTF8, true))
            {
                // Fields are checked in write order; a wrong magic, version or coordinate rejects
                // the file.
                if (header.ReadInt32() != Magic || header.ReadInt32() != Version || header.ReadInt32() != chunkX || header.ReadInt32() != chunkZ)
                    throw new InvalidDataException("Chunk file header is invalid.");
                owner = header.ReadInt32();
                home = header.ReadBoolean();
                int count = header.ReadInt32();
                if (count != 98304) throw new InvalidDataException("Chunk file block count is invalid.");
                byte[] raw = new byte[count * 2];
                using (BrotliStream compressed = new BrotliStream(input, CompressionMode.Decompress, true))
                {
                    compressed.ReadExactly(raw);
                    // Decompressed data must end exactly at the block array; any extra byte
                    // rejects the file.
                    if (compressed.ReadByte() != -1) throw new InvalidDataException("Chunk file has trailing block data.");
                    blocks = new ushort[count]; Buffer.BlockCopy(raw, 0, blocks, 0, raw.Length);
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            // Any I/O, format or decompression error is logged and reported as false; owner and
            // home may already hold header values.
            Console.WriteLine($"Chunk store read failed for ({chunkX},{chunkZ}): {e.Message}");
            return false;
        }
    }

    private string ChunkPath(int chunkX, int chunkZ, bool createDirectory)
    {
        // Floor division keeps negative chunks in the right region: chunk -1 maps to region -1 and
        // -33 to -2, while 31 maps to 0 and 32 to 1.
        int regionX = FloorDiv(chunkX, RegionSize), regionZ = FloorDiv(chunkZ, RegionSize);
        string regionDirectory = Path.Combine(root, $"r.{regionX}.{regionZ}");
        if (createDirectory) Directory.CreateDirectory(regionDirectory);
        return Path.Combine(regionDirectory, $"{chunkX}.{chunkZ}.ecchunk");
    }

    private static int FloorDiv(int value, int divisor)
        => value < 0 ? -((-value + divisor - 1) / divisor) : value / divisor;
}
