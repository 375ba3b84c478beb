/*
 * Persists worlds in two on-disk layouts under a per-tag saves folder: a single .world file
 * holding spawn, every chunk with its owner and home flag, chests and explored keys, and a .chunks
 * folder holding one file per chunk plus a world.meta file. Capture copies world state into a
 * SaveSnapshot, which Save writes as the single file and SaveIncremental writes as the folder,
 * while SaveChunkIncremental rewrites one chunk file at a time. Load reads the single file when
 * present and then always layers the folder on top, so chunk files and metadata there replace what
 * the single file set. Every writer builds a .tmp file and moves it over the target only after
 * writing finishes. ImportServerSave and ExportServerSave translate between the single-file layout
 * and the older map.sav layout.
 */
using System;
using System.Buffers;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Alritix;

/// <summary>
/// Stateless apart from the lock below, so every method can be called from anywhere. The .world and
/// .chunks layouts each carry their own leading format number: Version for the single file and 1
/// for chunk and metadata files.
/// </summary>
public static class WorldStore
{
    // v3 adds chests keyed by world block, v4 adds explored-chunk keys.
    // v5 stores chunk blocks as 16-bit ids; older saves store one byte per block.
    private const int Version = 5;
    /// <summary>
    /// Number of 16-bit block ids in every chunk record this class writes. TryLoadChunkIncremental
    /// rejects files with any other count, and ReadBlockLength uses it as the upper bound when
    /// importing.
    /// </summary>
    private const int CurrentBlockCount = 98304;
    /// <summary>
    /// Within this class it serves only as the buffer size of the metadata stream in
    /// SaveIncremental.
    /// </summary>
    private const int LegacyBlockCount = 16384;

    /// <summary>
    /// Both the tag and the world id go through Sanitize, so a tag "t" and id "alpha" give
    /// saves/t/alpha.world and saves/t/alpha.chunks/.
    /// </summary>
    private static string Dir(string tag) => Path.Combine(GameData.Path("saves"), Sanitize(tag));
    private static string PathFor(string tag, string worldId) => Path.Combine(Dir(tag), Sanitize(worldId) + ".world");
    private static string IncrementalDir(string tag, string worldId) => Path.Combine(Dir(tag), Sanitize(worldId) + ".chunks");
    private static string MetadataPath(string tag, string worldId) => Path.Combine(IncrementalDir(tag, worldId), "world.meta");
    /// <summary>
    /// Chunk coordinates are not sanitized; they are plain ints, so a chunk at (3,-2) lands in
    /// "c.3.-2.bin", which LoadIncremental's "c.*.*.bin" pattern still matches.
    /// </summary>
    private static string ChunkPath(string tag, string worldId, int cx, int cz) => Path.Combine(IncrementalDir(tag, worldId), $"c.{cx}.{cz}.bin");
    /// <summary>
    /// Serializes chunk-file writes, metadata writes and single-chunk reads within this process, so
    /// TryLoadChunkIncremental never sees a half-moved file written by SaveChunkIncremental or
    /// SaveIncremental.
    /// </summary>
    private static readonly object IncrementalIoLock = new();

    /// <summary>
    /// Writes one chunk's file without touching world.meta, so ownership and chests stay as the
    /// last SaveIncremental left them. Silently does nothing for an empty tag or id or a null
    /// chunk.
    /// </summary>
    public static void SaveChunkIncremental(string tag, string worldId, Chunk chunk)
    {
        if (string.IsNullOrEmpty(tag) || string.IsNullOrEmpty(worldId) || chunk is null) return;
        lock (IncrementalIoLock)
        {
            Directory.CreateDirectory(IncrementalDir(tag, worldId));
            int count = CurrentBlockCount;
            // The pool may hand back a larger array; only the first count entries are filled and
            // written.
            ushort[] snapshot = ArrayPool<ushort>.Shared.Rent(count);
            try
            {
                chunk.CopyBlocksTo(snapshot);
                string path = ChunkPath(tag, worldId, chunk.ChunkX, chunk.ChunkZ);
                string tmp = path + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                using (var writer = new BinaryWriter(fs))
                {
                    // Header is format 1, chunk X, chunk Z, then the block count;
                    // TryLoadChunkIncremental checks all four before reading blocks.
                    writer.Write(1); writer.Write(chunk.ChunkX); writer.Write(chunk.ChunkZ);
                    writer.Write(count);
                    for (int i = 0; i < count; i++) writer.Write(snapshot[i]);
                }
                // Writing to .tmp and then moving means a crash mid-write leaves the previous
                // chunk file intact.
                File.Move(tmp, path, overwrite: true);
            }
            finally { ArrayPool<ushort>.Shared.Return(snapshot); }
        }
    }

    /// <summary>
    /// Returns false with blocks null when the file is missing, its header names another chunk or
    /// format, its count differs from CurrentBlockCount, or reading throws. True only with a full
    /// array of exactly CurrentBlockCount ids.
    /// </summary>
    public static bool TryLoadChunkIncremental(string tag, string worldId, int cx, int cz, out ushort[] blocks)
    {
        blocks = null;
        if (string.IsNullOrEmpty(tag) || string.IsNullOrEmpty(worldId)) return false;
        string path = ChunkPath(tag, worldId, cx, cz);
        lock (IncrementalIoLock)
        {
            if (!File.Exists(path)) return false;
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(fs);
                // A file renamed or copied to another chunk's name is rejected here because the
                // stored coordinates must match the requested ones.
                if (reader.ReadInt32() != 1 || reader.ReadInt32() != cx || reader.ReadInt32() != cz) return false;
                int count = reader.ReadInt32();
                if (count != CurrentBlockCount) return false;
                blocks = new ushort[count];
                for (int i = 0; i < count; i++) blocks[i] = reader.ReadUInt16();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Chunk overlay load failed at ({cx},{cz}): {ex.Message}");
                blocks = null;
                return false;
            }
        }
    }

    /// <summary>
    /// True when either layout exists. An empty worldId is not rejected because Sanitize maps it to
    /// "player".
    /// </summary>
    public static bool Exists(string tag, string worldId) =>
        !string.IsNullOrEmpty(tag) && (File.Exists(PathFor(tag, worldId)) || Directory.Exists(IncrementalDir(tag, worldId)));

    /// <summary>
    /// Removes both layouts independently, each in its own try, so a failure deleting the .world
    /// file still lets the chunk folder be removed and vice versa. Errors are only logged.
    /// </summary>
    public static void Delete(string tag, string worldId)
    {
        try { File.Delete(PathFor(tag, worldId)); }
        catch (Exception ex) { Console.WriteLine("World delete failed: " + ex.Message); }
        try
        {
            string dir = IncrementalDir(tag, worldId);
            // Recursive delete takes every chunk file, world.meta and any leftover .tmp files with
            // it.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception ex) { Console.WriteLine("Incremental world delete failed: " + ex.Message); }
    }

    /// <summary>
    /// Writes every chunk in the snapshot as its own file, then world.meta with spawn, ownership,
    /// chests and explored keys. Chunk files are moved into place before the metadata, so a failure
    /// partway leaves older metadata next to some newer chunks. Any exception is logged and
    /// swallowed.
    /// </summary>
    public static void SaveIncremental(
        string tag,
        string worldId,
        SaveSnapshot snapshot)
    {
        if (string.IsNullOrEmpty(tag) || snapshot is null) return;
        lock (IncrementalIoLock)
        {
            try
            {
                Directory.CreateDirectory(IncrementalDir(tag, worldId));

                int count = CurrentBlockCount;
                // One rented buffer is reused for every chunk and returned once, after the loop.
                ushort[] blocks = ArrayPool<ushort>.Shared.Rent(count);
                try
                {
                    foreach (var initialized in snapshot.Chunks)
                    {
                        Chunk chunk = initialized.Chunk;
                        chunk.CopyBlocksTo(blocks);
                        string path = ChunkPath(tag, worldId, chunk.ChunkX, chunk.ChunkZ);
                        string tmp = path + ".tmp";
                        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                            FileShare.None, 1 << 16))
                        using (var writer = new BinaryWriter(fs))
                        {
                            writer.Write(1); writer.Write(chunk.ChunkX); writer.Write(chunk.ChunkZ);
                            writer.Write(count);
                            // On little-endian hosts the in-memory ushort layout already matches
                            // BinaryWriter's little-endian output, so the whole span is written as
                            // raw bytes; the result is byte-identical to the per-element loop used
                            // otherwise.
                            if (BitConverter.IsLittleEndian)
                            {
                                // Flushing first puts the four header ints into the stream ahead
                                // of the raw block bytes written directly to fs.
                                writer.Flush();
                                fs.Write(MemoryMarshal.AsBytes(blocks.AsSpan(0, count)));
                            }
                            else
                            {
                                for (int i = 0; i < count; i++) writer.Write(blocks[i]);
                            }
                        }
                        File.Move(tmp, path, overwrite: true);
                    }
                }
                finally
                {
                    ArrayPool<ushort>.Shared.Return(blocks);
                }

                string metaPath = MetadataPath(tag, worldId);
                string metaTmp = metaPath + ".tmp";
                using (var fs = new FileStream(metaTmp, FileMode.Create, FileAccess.Write,
                    FileShare.None, LegacyBlockCount))
                using (var writer = new BinaryWriter(fs))
                {
                    // Metadata format 1. Ownership comes from snapshot.Ownership, not from the
                    // owner values carried with each chunk, so owned chunks that are not loaded
                    // are still recorded.
                    writer.Write(1);
                    writer.Write(snapshot.HasWorldSpawn);
                    writer.Write(snapshot.WorldSpawn.X);
                    writer.Write(snapshot.WorldSpawn.Y);
                    writer.Write(snapshot.WorldSpawn.Z);
                    writer.Write(snapshot.Ownership.Count);
                    foreach (var entry in snapshot.Ownership)
                    {
                        writer.Write(entry.Cx);
                        writer.Write(entry.Cz);
                        writer.Write(entry.Faction);
                        writer.Write(entry.Home);
                    }
                    writer.Write(snapshot.Chests.Count);
                    foreach (var chest in snapshot.Chests)
                    {
                        writer.Write(chest.Block.X);
                        writer.Write(chest.Block.Y);
                        writer.Write(chest.Block.Z);
                        // A null item array is stored as length 0, so it loads back as an all-zero
                        // array rather than null.
                        writer.Write(chest.Items?.Length ?? 0);
                        if (chest.Items is not null)
                            foreach (int item in chest.Items) writer.Write(item);
                    }
                    // Explored keys are written as raw longs; their meaning is left to the caller.
                    writer.Write(snapshot.Explored.Length);
                    foreach (long key in snapshot.Explored) writer.Write(key);
                }
                File.Move(metaTmp, metaPath, overwrite: true);
            }
            catch (Exception ex) { Console.WriteLine("Incremental world save failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Convenience overload: captures the live world and writes the single-file layout immediately.
    /// Does nothing for an empty tag or a null world.
    /// </summary>
    public static void Save(string tag, string worldId, World world, IReadOnlyDictionary<Vector3i, int[]> chests = null,
        IReadOnlyCollection<long> explored = null)
    {
        if (string.IsNullOrEmpty(tag) || world is null) return;
        Save(tag, worldId, Capture(world, chests, explored));
    }

    /// <summary>
    /// Copies the world's spawn, chunk list, ownership table, chests and explored keys into a new
    /// snapshot. includeChunk, when given, filters which chunks are kept; ownership rows are copied
    /// in full regardless of the filter.
    /// </summary>
    public static SaveSnapshot Capture(
        World world,
        IReadOnlyDictionary<Vector3i, int[]> chests = null,
        IReadOnlyCollection<long> explored = null,
        Func<Chunk, bool> includeChunk = null)
    {
        SaveSnapshot snapshot = new()
        {
            HasWorldSpawn = world.HasWorldSpawn,
            WorldSpawn = world.WorldSpawn,
            Explored = explored is null ? [] : [.. explored],
        };

        foreach (Chunk chunk in world.AllChunks())
        {
            if (includeChunk is not null && !includeChunk(chunk))
                continue;
            // A chunk with no owner gets -1, the same "unowned" value the loaders pass when no
            // owner is known.
            int owner = world.TryGetOwner(chunk.ChunkX, chunk.ChunkZ, out int faction)
                ? faction : -1;
            // The Chunk itself is kept; its blocks are only copied out when Save or
            // SaveIncremental calls CopyBlocksTo.
            snapshot.Chunks.Add((chunk, owner, world.IsHomeChunk(chunk.ChunkX, chunk.ChunkZ)));
        }

        foreach (var (cx, cz, faction, home) in world.AllOwnership())
            snapshot.Ownership.Add((cx, cz, faction, home));

        if (chests is not null)
            foreach (var pair in chests)
                snapshot.Chests.Add((pair.Key, pair.Value is null ? null : (int[])pair.Value.Clone()));

        return snapshot;
    }

    /// <summary>
    /// Writes the single-file layout: Version, spawn, chunk records (x, z, owner, home byte, count,
    /// 16-bit ids), chests, explored keys. Failures are logged and the previous .world file is left
    /// untouched.
    /// </summary>
    public static void Save(string tag, string worldId, SaveSnapshot snapshot)
    {
        if (string.IsNullOrEmpty(tag) || snapshot is null) return;
        try
        {
            Directory.CreateDirectory(Dir(tag));
            string path = PathFor(tag, worldId), tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            using (var w = new BinaryWriter(fs))
            {
                w.Write(Version);
                w.Write(snapshot.HasWorldSpawn); w.Write(snapshot.WorldSpawn.X); w.Write(snapshot.WorldSpawn.Y); w.Write(snapshot.WorldSpawn.Z);
                // Chunk count is written up front from the list, so the loop below must write
                // exactly one record per list entry.
                w.Write(snapshot.Chunks.Count);
                int count = CurrentBlockCount;
                ushort[] blocks = ArrayPool<ushort>.Shared.Rent(count);
                try
                {
                    foreach (var (chunk, owner, home) in snapshot.Chunks)
                    {
                        chunk.CopyBlocksTo(blocks);
                        w.Write(chunk.ChunkX); w.Write(chunk.ChunkZ);
                        w.Write(owner);
                        // Home is stored as a byte, which Load reads back with "!= 0".
                        w.Write((byte)(home ? 1 : 0));
                        w.Write(count);
                        for (int i = 0; i < count; i++) w.Write(blocks[i]);
                    }
                }
                finally
                {
                    ArrayPool<ushort>.Shared.Return(blocks);
                }
                w.Write(snapshot.Chests.Count);
                foreach (var (block, items) in snapshot.Chests)
                {
                    w.Write(block.X); w.Write(block.Y); w.Write(block.Z);
                    w.Write(items?.Length ?? 0);
                    if (items is not null) foreach (int it in items) w.Write(it);
                }
                w.Write(snapshot.Explored.Length);
                foreach (var key in snapshot.Explored) w.Write(key);
                // Flush(true) pushes data to the disk before the move, so the renamed file is
                // never shorter than what was written.
                w.Flush(); fs.Flush(true);
            }
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) { Console.WriteLine("World save failed: " + ex.Message); }
    }

    /// <summary>
    /// Converts a map.sav file into this world's save file.
    /// The source save is never modified.
    /// </summary>
    public static void ImportServerSave(string sourcePath, string tag, string worldId)
    {
        // Unlike the save methods, input problems throw here so the caller can report them to the
        // user.
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new ArgumentException("Choose a map.sav file.");
        if (string.IsNullOrEmpty(tag) || string.IsNullOrEmpty(worldId))
            throw new ArgumentException("World id is required.");
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Map save file was not found.", sourcePath);
        Directory.CreateDirectory(Dir(tag));
        string destination = PathFor(tag, worldId);
        // A separate ".import.tmp" name keeps an import from colliding with a Save running for the
        // same world.
        string tmp = destination + ".import.tmp";
        try
        {
            using var input = new FileStream(sourcePath, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            using var r = new BinaryReader(input);
            using var output = new FileStream(tmp, FileMode.Create,
                FileAccess.Write, FileShare.None, 1 << 20);
            using var writer = new BinaryWriter(output);
            // Accepted versions are 1 to 17. Each later field is read only from the version that
            // introduced it, so the reader stays aligned on every accepted version.
            int version = r.ReadInt32();
            if (version is < 1 or > 18)
                throw new InvalidDataException($"Unsupported map.sav version {version}.");
            if (version >= 18)
                throw new InvalidDataException(
                    "This map.sav stores chunks in region files. Import a version 17 or older monolithic save.");
            // Versions 16 and 17 store 16-bit block ids; older versions store one byte per block.
            bool fullDepth = version >= 16;

            // The output claims format 5 for 16-bit data and 4 for byte data, which routes Load to
            // InstallChunk or InstallLegacyChunk respectively. Both formats include spawn, chests
            // and explored keys, so every field written below is read back.
            writer.Write(fullDepth ? 5 : 4);
            // Skipped values are read only to advance the stream; nothing from them is carried
            // over.
            _ = r.ReadDouble();
            _ = r.ReadInt32();
            bool hasWorldSpawn = false;
            Vector3 worldSpawn = default;
            // Before version 8 there is no spawn, so the output records no spawn at the origin.
            if (version >= 8)
            {
                hasWorldSpawn = r.ReadBoolean();
                worldSpawn = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }
            writer.Write(hasWorldSpawn);
            writer.Write(worldSpawn.X);
            writer.Write(worldSpawn.Y);
            writer.Write(worldSpawn.Z);

            // Identity rows are skipped entirely except for explored keys; the upper bounds passed
            // to ReadCount stop a corrupt count from driving a huge loop or allocation.
            int identityCount = ReadCount(r, "identity count", 4096);
            long[] exploredSample = [];
            int exploredSampleCount = 0;
            for (int i = 0; i < identityCount; i++)
            {
                _ = r.ReadString();
                _ = r.ReadString();
                _ = r.ReadInt32(); _ = r.ReadInt32(); _ = r.ReadInt32(); _ = r.ReadInt32();
                if (version >= 2) SkipIntArray(r, "inventory");
                if (version >= 5) _ = r.ReadInt32();
                if (version >= 6) _ = r.ReadInt32();
                if (version >= 7) { _ = r.ReadByte(); _ = r.ReadSingle(); _ = r.ReadSingle(); _ = r.ReadSingle(); }
                if (version >= 11)
                {
                    int keyCount = ReadCount(r, "explored chunk count", 1_000_000);
                    // Only the first row with any keys is kept. For rows with 0, 5 and 7 keys, the
                    // second row's 5 keys are copied and the third row's 7 are read and dropped.
                    if (exploredSampleCount == 0 && keyCount > 0)
                    {
                        exploredSample = new long[keyCount];
                        for (int key = 0; key < keyCount; key++) exploredSample[key] = r.ReadInt64();
                        exploredSampleCount = keyCount;
                    }
                    else for (int key = 0; key < keyCount; key++) _ = r.ReadInt64();
                }
                if (version >= 12)
                {
                    int armor = ReadCount(r, "armor count", 16);
                    for (int slot = 0; slot < armor; slot++) _ = r.ReadUInt16();
                }
                if (version >= 15)
                {
                    int plots = ReadCount(r, "plot count", 100_000);
                    for (int plot = 0; plot < plots; plot++) { _ = r.ReadInt32(); _ = r.ReadInt32(); }
                }
            }

            // Up to 200,000 chunks; each is copied record by record to the output without being
            // buffered whole.
            int chunkCount = ReadCount(r, "chunk count", 200_000);
            writer.Write(chunkCount);
            for (int i = 0; i < chunkCount; i++)
            {
                int cx = r.ReadInt32();
                int cz = r.ReadInt32();
                // The source owner and home flag are discarded; every imported chunk is written as
                // unowned (-1) and not home.
                _ = r.ReadInt32();
                _ = r.ReadByte();
                // Block length must be from 1 to CurrentBlockCount, and it is written unchanged,
                // so Load receives exactly the length stored in the source.
                int length = ReadBlockLength(r);
                writer.Write(cx);
                writer.Write(cz);
                writer.Write(-1);
                writer.Write((byte)0);
                writer.Write(length);
                if (fullDepth)
                {
                    for (int block = 0; block < length; block++)
                        writer.Write(r.ReadUInt16());
                }
                else
                {
                    // ReadBytes returns fewer bytes at end of stream instead of throwing, hence
                    // the explicit length check.
                    byte[] blocks = r.ReadBytes(length);
                    if (blocks.Length != length)
                        throw new EndOfStreamException("Map save ended inside chunk data.");
                    writer.Write(blocks);
                }
            }

            // Drop piles exist from version 3 and gain a trailing double from version 13; all of
            // it is skipped.
            if (version >= 3)
            {
                int pileCount = ReadCount(r, "drop pile count", 100_000);
                for (int i = 0; i < pileCount; i++)
                {
                    _ = r.ReadInt32(); _ = r.ReadSingle(); _ = r.ReadSingle(); _ = r.ReadSingle();
                    SkipIntArray(r, "drop pile inventory");
                    if (version >= 13) _ = r.ReadDouble();
                }
            }
            int chestCount = 0;
            // Chests are copied field for field. Versions before 4 have none, so a zero count
            // keeps the output's chest section present.
            if (version >= 4)
            {
                chestCount = ReadCount(r, "chest count", 100_000);
                writer.Write(chestCount);
                for (int i = 0; i < chestCount; i++)
                {
                    writer.Write(r.ReadInt32());
                    writer.Write(r.ReadInt32());
                    writer.Write(r.ReadInt32());
                    int items = ReadCount(r, "chest inventory length", 4096);
                    writer.Write(items);
                    for (int item = 0; item < items; item++) writer.Write(r.ReadInt32());
                }
            }
            else writer.Write(0);
            // Faction data is skipped, with per-faction contracts present only from version 10.
            if (version >= 9) SkipFactions(r, version >= 10);
            if (version >= 14)
            {
                int holograms = ReadCount(r, "hologram count", 100_000);
                for (int i = 0; i < holograms; i++)
                {
                    _ = r.ReadInt32(); _ = r.ReadInt32(); _ = r.ReadInt32(); _ = r.ReadString();
                }
            }
            if (version >= 17)
            {
                int ledger = ReadCount(r, "reward ledger count", 100_000);
                for (int i = 0; i < ledger; i++) _ = r.ReadString();
                int pending = ReadCount(r, "pending reward count", 100_000);
                for (int i = 0; i < pending; i++) { _ = r.ReadString(); _ = r.ReadInt32(); }
            }

            // Explored keys go last, matching where Load reads them in formats 4 and 5.
            writer.Write(exploredSampleCount);
            foreach (long key in exploredSample) writer.Write(key);
            writer.Flush(); output.Flush(true);
            // Disposing the writer also closes output, releasing the file handle before it is
            // moved.
            writer.Dispose();
            File.Move(tmp, destination, overwrite: true);
            // The imported file replaces the whole world, so an older chunk folder for this id
            // is removed and cannot be layered over it on load.
            lock (IncrementalIoLock)
            {
                string chunksDir = IncrementalDir(tag, worldId);
                if (Directory.Exists(chunksDir)) Directory.Delete(chunksDir, true);
            }
        }
        catch
        {
            // By the time this runs the using declarations have closed both streams, so the
            // partial temp file can be deleted. Delete errors are ignored so the original
            // exception is the one rethrown.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>Converts a saved server world back to map.sav version 16.</summary>
    public static void ExportServerSave(string tag, string worldId, string destinationPath)
    {
        if (string.IsNullOrEmpty(tag) || string.IsNullOrEmpty(worldId))
            throw new ArgumentException("World id is required.");
        if (string.IsNullOrWhiteSpace(destinationPath))
            throw new ArgumentException("Choose where to save map.sav.");
        // Surrounding whitespace and quotes are stripped, so a pasted path like "C:\maps\map.sav"
        // with quotes still resolves.
        string destination = Path.GetFullPath(destinationPath.Trim().Trim('"'));
        string directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        World world = new(0, persistent: true, templatePath: null, seed: 1);
        Dictionary<Vector3i, int[]> chests = [];
        // Load fills this world and the chests dictionary; explored keys are not requested, so
        // none are exported.
        if (!Load(tag, worldId, world, chests))
            throw new InvalidDataException("This world has no saved chunks to export.");

        string tmp = destination + ".tmp";
        try
        {
            using var output = new FileStream(tmp, FileMode.Create,
                FileAccess.ReadWrite, FileShare.None, 1 << 20);
            using var w = new BinaryWriter(output);
            w.Write(16);
            // These two values fill the fields ImportServerSave reads and discards after the
            // version.
            w.Write(0.0);
            w.Write(1);
            w.Write(world.HasWorldSpawn);
            w.Write(world.WorldSpawn.X);
            w.Write(world.WorldSpawn.Y);
            w.Write(world.WorldSpawn.Z);
            w.Write(0); // No identity rows.
            // The chunk count is not known until the loop ends, so a zero is written here and
            // patched later by seeking back to this position; that is why the stream is opened
            // ReadWrite.
            long chunkCountPosition = output.Position;
            w.Write(0);
            int chunkCount = 0;
            ushort[] blocks = ArrayPool<ushort>.Shared.Rent(CurrentBlockCount);
            try
            {
                foreach (Chunk chunk in world.AllChunks())
                {
                    chunk.CopyBlocksTo(blocks);
                    w.Write(chunk.ChunkX);
                    w.Write(chunk.ChunkZ);
                    // Owner -1 and home 0 are written for every chunk; ownership is not exported.
                    w.Write(-1);
                    w.Write((byte)0);
                    w.Write(CurrentBlockCount);
                    for (int i = 0; i < CurrentBlockCount; i++)
                        w.Write(blocks[i]);
                    chunkCount++;
                }
            }
            finally
            {
                ArrayPool<ushort>.Shared.Return(blocks);
            }
            // Load can succeed with only metadata and no chunks; that case is rejected here rather
            // than producing an empty map.
            if (chunkCount == 0)
                throw new InvalidDataException("This world has no saved chunks to export.");

            w.Write(0); // Drop piles.
            w.Write(chests.Count);
            foreach (var chest in chests)
            {
                // A null chest entry is written as an empty inventory.
                int[] items = chest.Value ?? [];
                w.Write(chest.Key.X);
                w.Write(chest.Key.Y);
                w.Write(chest.Key.Z);
                w.Write(items.Length);
                foreach (int item in items) w.Write(item);
            }
            // Matches SkipFactions: one leading int, then a faction count. With zero factions the
            // contract flag for version 16 has nothing to skip.
            w.Write(1); // Faction header.
            w.Write(0); // No factions.
            w.Write(0); // No holograms.
            w.Flush();
            // The writer is flushed before the seek so all buffered bytes land at their own
            // positions before the count is overwritten.
            output.Seek(chunkCountPosition, SeekOrigin.Begin);
            w.Write(chunkCount);
            w.Flush(); output.Flush(true);
            w.Dispose();
            File.Move(tmp, destination, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Reads a signed count and rejects anything negative or above max; with max 4096 a stored -1
    /// or 5000 throws InvalidDataException naming the label.
    /// </summary>
    private static int ReadCount(BinaryReader r, string label, int max)
    {
        int count = r.ReadInt32();
        if (count < 0 || count > max)
            throw new InvalidDataException($"Invalid {label}: {count}.");
        return count;
    }

    /// <summary>
    /// Valid lengths run from 1 to CurrentBlockCount; zero is rejected separately because ReadCount
    /// would accept it.
    /// </summary>
    private static int ReadBlockLength(BinaryReader r)
    {
        int length = ReadCount(r, "chunk block count", CurrentBlockCount);
        if (length == 0)
            throw new InvalidDataException("Chunk block count cannot be zero.");
        return length;
    }

    /// <summary>
    /// Skips a length-prefixed int array of at most 4096 entries.
    /// </summary>
    private static void SkipIntArray(BinaryReader r, string label)
    {
        int length = ReadCount(r, label + " length", 4096);
        for (int i = 0; i < length; i++) _ = r.ReadInt32();
    }

    /// <summary>
    /// Consumes one leading int, then each faction's id, two strings, members (string plus byte),
    /// allies and, when hasContracts, up to 64 fixed-size contract records. Only the byte count
    /// read matters; the values are discarded.
    /// </summary>
    private static void SkipFactions(BinaryReader r, bool hasContracts)
    {
        _ = r.ReadInt32();
        int factionCount = ReadCount(r, "faction count", 4096);
        for (int i = 0; i < factionCount; i++)
        {
            _ = r.ReadInt32(); _ = r.ReadString(); _ = r.ReadString();
            int members = ReadCount(r, "faction member count", 4096);
            for (int j = 0; j < members; j++) { _ = r.ReadString(); _ = r.ReadByte(); }
            int allies = ReadCount(r, "faction ally count", 4096);
            for (int j = 0; j < allies; j++) _ = r.ReadInt32();
            if (hasContracts)
            {
                int contracts = ReadCount(r, "faction contract count", 64);
                for (int j = 0; j < contracts; j++)
                {
                    _ = r.ReadByte();
                    _ = r.ReadInt32();
                    _ = r.ReadInt32();
                    _ = r.ReadBoolean();
                    _ = r.ReadInt32();
                    _ = r.ReadInt32();
                    _ = r.ReadDouble();
                }
            }
        }
    }

    /// <summary>Returns true if a save was found and loaded into world.</summary>
    public static bool Load(string tag, string worldId, World world, IDictionary<Vector3i, int[]> chests = null,
        ISet<long> explored = null)
    {
        // A missing .world file falls straight through to the chunk folder, so a world saved only
        // incrementally still loads.
        if (string.IsNullOrEmpty(tag) || world is null) return false;
        string path = PathFor(tag, worldId);
        if (!File.Exists(path)) return LoadIncremental(tag, worldId, world, chests, explored);
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            using var r = new BinaryReader(fs);
            int v = r.ReadInt32();
            // Version 1 files have no spawn field; the chunk count follows the version directly.
            if (v >= 2)
            {
                bool hasSpawn = r.ReadBoolean();
                Vector3 spawn = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                if (hasSpawn) world.SetWorldSpawn(spawn);
            }
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int cx = r.ReadInt32(), cz = r.ReadInt32(), owner = r.ReadInt32();
                bool home = r.ReadByte() != 0;
                int len = r.ReadInt32();
                // Format 5 stores 16-bit ids, passed to InstallChunk; formats 1 to 4 store bytes,
                // passed to InstallLegacyChunk. Both receive the stored length unchanged.
                if (v >= 5)
                {
                    ushort[] blocks = new ushort[len];
                    for (int j = 0; j < len; j++) blocks[j] = r.ReadUInt16();
                    world.InstallChunk(
                        cx,
                        cz,
                        blocks,
                        owner,
                        home,
                        generateMissing: true);
                }
                else
                {
                    byte[] blocks = r.ReadBytes(len);
                    world.InstallLegacyChunk(
                        cx,
                        cz,
                        blocks,
                        owner,
                        home,
                        generateMissing: true);
                }
            }
            if (v >= 3)
            {
                int ch = r.ReadInt32();
                for (int i = 0; i < ch; i++)
                {
                    var key = new Vector3i(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                    int ni = r.ReadInt32();
                    // Every chest loads as a fixed-length array: shorter lists are zero-padded and
                    // extra values are read and dropped so the stream stays aligned.
                    var items = new int[Items.Count];
                    for (int k = 0; k < ni; k++)
                    {
                        int val = r.ReadInt32();
                        if (k < items.Length) items[k] = val;
                    }
                    if (chests is not null) chests[key] = items;
                }
            }
            // Explored keys are added to the caller's set, so keys already present are kept and
            // duplicates collapse.
            if (v >= 4)
            {
                int en = r.ReadInt32();
                for (int i = 0; i < en; i++)
                {
                    long key = r.ReadInt64();
                    if (explored is not null) explored.Add(key);
                }
            }
            // The chunk folder is applied after the single file, so its chunks and ownership
            // replace what was just installed. True when either source supplied data.
            return LoadIncremental(tag, worldId, world, chests, explored) || n > 0;
        }
        catch (Exception ex) { Console.WriteLine("World load failed: " + ex.Message); return false; }
    }

    /// <summary>
    /// Applies world.meta first, then every chunk file in the folder. Returns false when the folder
    /// is missing or any read fails; a failure partway may leave some chunks already installed.
    /// </summary>
    private static bool LoadIncremental(string tag, string worldId, World world,
        IDictionary<Vector3i, int[]> chests, ISet<long> explored)
    {
        string dir = IncrementalDir(tag, worldId);
        if (!Directory.Exists(dir)) return false;
        try
        {
            var ownership = new Dictionary<long, (int Faction, bool Home)>();
            string metaPath = MetadataPath(tag, worldId);
            if (File.Exists(metaPath))
            {
                using var fs = new FileStream(metaPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var r = new BinaryReader(fs);
                if (r.ReadInt32() != 1)
                    throw new InvalidDataException("Unsupported incremental metadata version.");
                bool hasSpawn = r.ReadBoolean();
                Vector3 spawn = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                if (hasSpawn) world.SetWorldSpawn(spawn);
                // Metadata fully replaces ownership: every existing owner and home mark is cleared
                // first. The rows are copied into a list so clearing does not alter the sequence
                // being enumerated.
                foreach (var (cx, cz, faction, home) in new List<(int Cx, int Cz, int Faction, bool Home)>(world.AllOwnership()))
                {
                    world.ClearOwner(cx, cz);
                    world.UnmarkHome(cx, cz);
                }
                int owners = r.ReadInt32();
                for (int i = 0; i < owners; i++)
                {
                    int cx = r.ReadInt32(), cz = r.ReadInt32(), faction = r.ReadInt32();
                    bool home = r.ReadBoolean();
                    // Packs the chunk coordinates into one long: X in the high 32 bits, Z in the
                    // low 32. The uint cast stops a negative Z from sign-extending over X; cx=1,
                    // cz=-1 gives 0x00000001FFFFFFFF.
                    ownership[((long)cx << 32) ^ (uint)cz] = (faction, home);
                    // A faction below zero means unowned and is not set; the row still reaches the
                    // dictionary so its chunk file gets the same values.
                    if (faction >= 0) world.SetOwner(cx, cz, faction);
                    if (home) world.MarkHome(cx, cz);
                }
                int ch = r.ReadInt32();
                for (int i = 0; i < ch; i++)
                {
                    var key = new Vector3i(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                    int n = r.ReadInt32();
                    var items = new int[Items.Count];
                    for (int j = 0; j < n; j++)
                    {
                        int value = r.ReadInt32();
                        if (j < items.Length) items[j] = value;
                    }
                    if (chests is not null) chests[key] = items;
                }
                int exploredCount = r.ReadInt32();
                for (int i = 0; i < exploredCount; i++)
                {
                    long key = r.ReadInt64();
                    if (explored is not null) explored.Add(key);
                }
            }

            int chunks = 0;
            // The pattern ends in ".bin", so leftover ".bin.tmp" files from an interrupted save
            // are not loaded.
            foreach (string file in Directory.EnumerateFiles(dir, "c.*.*.bin"))
            {
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var r = new BinaryReader(fs);
                // Files of another format are skipped rather than failing the whole load.
                if (r.ReadInt32() != 1) continue;
                int cx = r.ReadInt32(), cz = r.ReadInt32();
                int count = r.ReadInt32();
                ushort[] blocks = new ushort[count];
                for (int k = 0; k < count; k++) blocks[k] = r.ReadUInt16();
                // Chunks with no metadata row are installed as unowned and not home.
                if (!ownership.TryGetValue(((long)cx << 32) ^ (uint)cz, out var meta))
                    meta = (-1, false);
                world.InstallChunk(cx, cz, blocks, meta.Faction, meta.Home,
                    generateMissing: true);
                chunks++;
            }
            // A folder holding only world.meta still counts as a save, since spawn, ownership and
            // chests were applied.
            return chunks > 0 || File.Exists(metaPath);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Incremental world load failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Replaces every character that is not a letter, digit or underscore with '_', and maps a null
    /// or empty name to "player". "my world!" becomes "my_world_", so names differing only in such
    /// characters share one path.
    /// </summary>
    private static string Sanitize(string tag)
    {
        char[] c = (string.IsNullOrEmpty(tag) ? "player" : tag).ToCharArray();
        for (int i = 0; i < c.Length; i++) if (!char.IsLetterOrDigit(c[i]) && c[i] != '_') c[i] = '_';
        return new string(c);
    }

    /// <summary>
    /// Point-in-time copy of world state built by Capture and consumed by both save layouts. Its
    /// fields are internal, so only this assembly can fill one.
    /// </summary>
    public sealed class SaveSnapshot
    {
        internal bool HasWorldSpawn;
        internal Vector3 WorldSpawn;
        /// <summary>
        /// Per-chunk owner and home flag as seen at capture; only the single-file layout stores
        /// these.
        /// </summary>
        internal readonly List<(Chunk Chunk, int Owner, bool Home)> Chunks = [];
        /// <summary>
        /// Full ownership table, which may include chunks not in Chunks; only the incremental
        /// metadata stores this.
        /// </summary>
        internal readonly List<(int Cx, int Cz, int Faction, bool Home)> Ownership = [];
        internal readonly List<(Vector3i Block, int[] Items)> Chests = [];
        /// <summary>
        /// Never null after Capture: an absent explored set becomes an empty array.
        /// </summary>
        internal long[] Explored = [];
    }
}
