/*
 * Defines the binary wire formats shared by server and client, plus game rules that both sides
 * evaluate with the same arithmetic. Each codec pairs a Write with a Read that takes the same
 * fields in the same order. Readers check counts, masks and lengths against fixed limits and throw
 * InvalidDataException before they allocate. Chunk columns travel as a bitmask of non-air sections
 * plus one Deflate stream, and manifest hashes let a client compare cached columns without the
 * blocks. The rule types run once per step: CargoRail walks rails through a block lookup callback,
 * ContactHazard feeds LavaBurn into damage per frame, and DoorPressurePlates expects BeginTick,
 * then Press calls, then EndTick on every tick.
 */
namespace Alritix;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>Packed block payload and the client log's split block/fluid fields.</summary>
public readonly struct BlockChange
{
    public readonly int X;
    public readonly int Y;
    public readonly int Z;
    public readonly BlockType Type;
    /// <summary>
    /// The value that goes on the wire; Type and Fluid are always unpacked from it by the
    /// constructor below, so the three fields cannot disagree.
    /// </summary>
    public readonly ushort Packed;
    public readonly FluidState Fluid;

    /// <summary>
    /// Uses a default FluidState, so callers that only know the block type still produce a valid
    /// packed value.
    /// </summary>
    public BlockChange(int x, int y, int z, BlockType type)
        : this(x, y, z, type, new FluidState()) {}
    public BlockChange(int x, int y, int z, BlockType type, FluidState fluid)
        : this(x, y, z, FluidState.Pack(type, fluid)) {}
    /// <summary>
    /// Every other constructor ends here, and Read builds changes straight from the wire value
    /// through this overload.
    /// </summary>
    public BlockChange(int x, int y, int z, ushort packed)
    {
        X = x; Y = y; Z = z; Packed = packed;
        Type = FluidState.BlockOf(packed); Fluid = FluidState.StateOf(packed);
    }
}

/// <summary>Encodes and deliberately validates the 14-byte block-change wire format.</summary>
public static class BlockChangeCodec
{
    /// <summary>
    /// Enforced on both write and read, so any batch that writes successfully is also accepted by
    /// ReadBatch.
    /// </summary>
    public const int MaxBatchSize = 4194304;

    /// <summary>
    /// Emits 14 bytes: three Int32 coordinates, then the UInt16 packed value, in BinaryWriter's
    /// little-endian order; type and fluid are not written separately.
    /// </summary>
    public static void Write(BinaryWriter writer, BlockChange change)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.Write(change.X); writer.Write(change.Y); writer.Write(change.Z);
        writer.Write(change.Packed);
    }

    /// <summary>
    /// Reads the fields in the same order as Write; a stream that ends early throws
    /// EndOfStreamException from BinaryReader.
    /// </summary>
    public static BlockChange Read(BinaryReader reader)
    {
        if (reader is null) throw new ArgumentNullException(nameof(reader));
        return new BlockChange(reader.ReadInt32(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadUInt16());
    }

    /// <summary>
    /// Each tuple goes through the type-only constructor, so every change in this overload carries
    /// the default fluid state.
    /// </summary>
    public static void WriteBatch(BinaryWriter writer,
        IReadOnlyList<(int X, int Y, int Z, BlockType Type)> changes)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        if (changes is null) throw new ArgumentNullException(nameof(changes));
        // The limit is checked before the count prefix is written, so an oversized batch leaves
        // nothing partial in the writer.
        if (changes.Count > MaxBatchSize)
            throw new InvalidDataException("Block-change batch exceeds the protocol limit.");
        writer.Write(changes.Count);
        foreach (var change in changes) Write(writer, new BlockChange(change.X, change.Y, change.Z, change.Type));
    }

    public static void WriteBatch(BinaryWriter writer, IReadOnlyList<BlockChange> changes)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        if (changes is null) throw new ArgumentNullException(nameof(changes));
        if (changes.Count > MaxBatchSize)
            throw new InvalidDataException("Block-change batch exceeds the protocol limit.");
        writer.Write(changes.Count);
        foreach (var change in changes) Write(writer, change);
    }

    /// <summary>
    /// Expects an Int32 count followed by that many 14-byte records.
    /// </summary>
    public static List<BlockChange> ReadBatch(BinaryReader reader)
    {
        if (reader is null) throw new ArgumentNullException(nameof(reader));
        int count = reader.ReadInt32();
        // The count is checked before it is used as the list capacity, so a negative or huge value
        // such as -1 is rejected and never allocated.
        if (count < 0 || count > MaxBatchSize)
            throw new InvalidDataException($"Invalid block-change count: {count}.");
        var changes = new List<BlockChange>(count);
        for (int i = 0; i < count; i++) changes.Add(Read(reader));
        return changes;
    }
}

/// <summary>Land transport's shared route and destination validation rules.</summary>
public static class CargoRail
{
    /// <summary>
    /// The loop below runs lengths 0 through 256 inclusive, so at most 257 cart positions are
    /// examined before the route is declared too long.
    /// </summary>
    public const int MaxRouteLength = 256;
    /// <summary>
    /// Horizontal steps only, so the whole route stays at the source's Y level.
    /// </summary>
    static readonly (int X, int Z)[] Directions =
        { (1, 0), (-1, 0), (0, 1), (0, -1) };

    /// <summary>Finds the unambiguous one-way rail line from the server-owned cart position. Rail-to-rail
    /// turns are allowed; terminals are endpoints and junctions are rejected, so a directed route has no branching.</summary>
    public static string FindDestination(Func<int, int, int, BlockType> blockAt, Vector3i source,
        out Vector3i destination)
    {
        // Returns null on success and an error message otherwise; destination starts at the
        // source, so it is left at the cart on every failure. Rail blocks are always read one
        // level below the cart position.
        destination = source;
        if (blockAt(source.X, source.Y - 1, source.Z) != BlockType.RailTerminal)
            return "The cargo cart needs a rail terminal underneath it.";

        // The previous position, which is excluded from the neighbour scan so the walk never turns
        // back. At the start it equals the source, so all four neighbours of the cart count.
        var incoming = source;
        var current = source;
        for (int length = 0; length <= MaxRouteLength; length++)
        {
            // Keeps the last matching neighbour; it is only followed when exactly one option was
            // found.
            var next = current;
            int options = 0;
            foreach (var direction in Directions)
            {
                var candidate = new Vector3i(current.X + direction.X, current.Y, current.Z + direction.Z);
                if (candidate != incoming &&
                    Blocks.IsRail(blockAt(candidate.X, candidate.Y - 1, candidate.Z)))
                { next = candidate; options++; }
            }

            // The start terminal is ignored at length 0. For example, with rail, rail and terminal
            // east of the cart, the walk steps at lengths 0, 1 and 2 and stops at length 3,
            // provided Blocks.IsRail accepts the terminal so the walk can reach it.
            bool terminal = blockAt(current.X, current.Y - 1, current.Z)
                == BlockType.RailTerminal;
            if (length > 0 && terminal)
            {
                // A terminal with any onward rail sits in the middle of a line, so it is rejected
                // rather than treated as an endpoint.
                if (options != 0)
                    return "Put terminals at the ends of a single rail line without junctions.";
                destination = current;
                return null;
            }
            // Two or more onward rails mark a junction, and junctions are rejected even at the
            // starting terminal.
            if (options > 1 || (length > 0 && terminal))
                return "Put terminals at the ends of a single rail line without junctions.";
            // A dead end that is not a terminal means the line was never finished.
            if (options == 0) return "The rail line needs a terminal at the far end.";

            // The cart moves through the cell above the next rail, so that cell must be air.
            if (blockAt(next.X, next.Y, next.Z) != BlockType.Air)
                return "The cargo route is blocked above the rails.";

            incoming = current;
            current = next;
        }
        // Reached only when 257 positions have been walked without finding an end terminal.
        return $"Cargo routes can run up to {MaxRouteLength} blocks.";
    }
}

/// <summary>Pure per-type space arithmetic for shared inventories, so clients can predict. A
/// 27-slot container holds 27×64 items.</summary>
public static class ChestStorage
{
    public const int SlotsPerChest = 27;
    /// <summary>
    /// A null counts array stands for an empty chest, which gives 27 × 64 = 1728. Otherwise the
    /// work is passed to LootPickup.AmountThatFits, with int.MaxValue as the amount and this
    /// chest's slot count.
    /// </summary>
    public static int SpaceFor(int[] counts, int item)
    {
        return counts is null ? SlotsPerChest * 64 :
            LootPickup.AmountThatFits(counts, item, int.MaxValue, SlotsPerChest);
    }
    /// <summary>Free capacity left in the item's open stack.</summary>
    public static int MergeSpace(int count) => (64 - count % 64) % 64;
}

/// <summary>A complete chunk column together with its ownership.</summary>
public readonly struct ChunkNetworkData
{
    public readonly int ChunkX;
    public readonly int ChunkZ;
    public readonly int Owner;
    public readonly bool Home;
    /// <summary>
    /// Section s fills indices s × 4096 through s × 4096 + 4095. The constructor refuses null, but
    /// the length is only checked by WriteChunk.
    /// </summary>
    public readonly ushort[] Blocks;

    public ChunkNetworkData(int chunkX, int chunkZ, int owner, bool home, ushort[] blocks)
    {
        ChunkX = chunkX; ChunkZ = chunkZ; Owner = owner; Home = home;
        Blocks = blocks ?? throw new ArgumentNullException(nameof(blocks));
    }
}

/// <summary>Ownership of a chunk column without its blocks.</summary>
public readonly struct ChunkOwnershipData
{
    public readonly int ChunkX;
    public readonly int ChunkZ;
    public readonly int Owner;
    public readonly bool Home;

    public ChunkOwnershipData(int chunkX, int chunkZ, int owner, bool home)
    { ChunkX = chunkX; ChunkZ = chunkZ; Owner = owner; Home = home; }
}

/// <summary>One compact chunk claim carried by the login manifest.</summary>
public readonly struct ChunkManifestEntry
{
    public readonly int ChunkX;
    public readonly int ChunkZ;
    public readonly ulong BlockHash;
    public readonly int Owner;
    public readonly bool Home;

    public ChunkManifestEntry(int chunkX, int chunkZ, ulong blockHash, int owner, bool home)
    {
        ChunkX = chunkX; ChunkZ = chunkZ; BlockHash = blockHash;
        Owner = owner; Home = home;
    }
}

/// <summary>Wire form for one complete 16×384×16 chunk column.</summary>
public static class ChunkNetworkCodec
{
    /// <summary>
    /// Equals SectionCount × 4096 blocks per section, which is 24 × 4096.
    /// </summary>
    public const int BlockCount = 98304;
    public const int SectionHeight = 16;
    public const int SectionCount = 24;
    /// <summary>
    /// 16 × 16 × 16 = 4096 blocks in each section.
    /// </summary>
    const int SectionBlockCount = 16 * SectionHeight * 16;
    /// <summary>
    /// The low 24 bits set, one per section; ReadChunk rejects any mask with a bit outside this
    /// range.
    /// </summary>
    const int SectionMaskAll = (1 << SectionCount) - 1;
    /// <summary>
    /// The upper bound ReadChunk accepts for the compressed payload length.
    /// </summary>
    const int MaxCompressedLength = 200704;
    // FNV-1a is deterministic, dependency-free, and fast enough for login-time manifest
    // hashes. It is an update fingerprint, not a security boundary.
    public const ulong HashSeed = 14695981039346656037UL;
    const ulong HashPrime = 1099511628211UL;
    /// <summary>
    /// Caps both manifest reads and chunk request reads.
    /// </summary>
    public const int MaxManifestEntries = 2048;

    /// <summary>
    /// Layout: the ownership header, then an Int32 section mask, an Int32 compressed length, and
    /// the compressed bytes.
    /// </summary>
    public static void WriteChunk(BinaryWriter writer, ChunkNetworkData chunk)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        if (chunk.Blocks.Length != BlockCount)
            throw new InvalidDataException(
                $"Chunk payload must contain exactly {BlockCount} blocks.");

        WriteOwnership(writer, new ChunkOwnershipData(chunk.ChunkX, chunk.ChunkZ, chunk.Owner, chunk.Home));
        // Bit s is set when section s holds any non-air block; the scan of a section stops at its
        // first non-air block.
        int mask = 0;
        for (int sectionIndex = 0; sectionIndex < SectionCount; sectionIndex++)
        {
            int start = sectionIndex * SectionBlockCount;
            for (int i = start, end = start + SectionBlockCount; i < end; i++)
                if (chunk.Blocks[i] != (ushort)BlockType.Air) { mask |= 1 << sectionIndex; break; }
        }
        writer.Write(mask);
        // An all-air column is sent as mask 0 and length 0 with no payload, which is the only
        // pairing ReadChunk accepts for either zero.
        if (mask == 0) { writer.Write(0); return; }
        using var payload = new MemoryStream();
        // Each present section is written in planar form, all 4096 low bytes first, then all high
        // bytes. For example, block 0x0102 at offset 5 puts 0x02 at index 5 and 0x01 at index
        // 4101.
        var sectionBytes = new byte[SectionBlockCount * sizeof(ushort)];
        // A single Deflate stream covers every present section in ascending order. leaveOpen keeps
        // payload usable after disposal has flushed the final compressed block.
        using (var deflate = new System.IO.Compression.DeflateStream(payload,
            System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            for (int sectionIndex = 0; sectionIndex < SectionCount; sectionIndex++)
            {
                if ((mask & (1 << sectionIndex)) == 0) continue;
                int start = sectionIndex * SectionBlockCount;
                for (int i = 0; i < SectionBlockCount; i++)
                {
                    var block = chunk.Blocks[start + i];
                    sectionBytes[i] = (byte)block;
                    sectionBytes[SectionBlockCount + i] = (byte)(block >> 8);
                }
                deflate.Write(sectionBytes, 0, sectionBytes.Length);
            }
        }
        // Runs only after the using block has closed, because the compressed length is final only
        // once the Deflate stream has flushed.
        writer.Write((int)payload.Length);
        // GetBuffer avoids a copy, but only the first Length bytes of that buffer are valid data.
        writer.Write(payload.GetBuffer(), 0, (int)payload.Length);
    }

    public static ChunkNetworkData ReadChunk(BinaryReader reader)
    {
        if (reader is null) throw new ArgumentNullException(nameof(reader));
        // Fields are read in the order WriteChunk wrote them.
        var ownership = ReadOwnership(reader);
        int mask = reader.ReadInt32();
        if ((mask & ~SectionMaskAll) != 0)
            throw new InvalidDataException($"Invalid chunk section mask: {mask:x}.");
        int length = reader.ReadInt32();
        if (length < 0 || length > MaxCompressedLength)
            throw new InvalidDataException($"Invalid chunk data length: {length}.");
        if ((mask == 0) != (length == 0))
            throw new InvalidDataException("Chunk section mask and data length disagree.");
        // Sections missing from the mask stay 0 in the returned array.
        ushort[] blocks = new ushort[BlockCount];
        if (length > 0)
        {
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so the length is
            // compared explicitly.
            byte[] compressed = reader.ReadBytes(length);
            if (compressed.Length != length) throw new InvalidDataException("Truncated chunk payload.");
            // Deflate errors and EndOfStreamException from ReadSection are wrapped as
            // InvalidDataException. The when filter stops an existing InvalidDataException from
            // being wrapped a second time.
            try
            {
                const int SectionBytes = SectionBlockCount * sizeof(ushort);
                var sectionBytes = new byte[SectionBytes];
                using var source = new MemoryStream(compressed);
                using var decompressed = new System.IO.Compression.DeflateStream(source,
                    System.IO.Compression.CompressionMode.Decompress);
                for (int sectionIndex = 0; sectionIndex < SectionCount; sectionIndex++)
                {
                    if ((mask & (1 << sectionIndex)) == 0) continue;
                    ReadSection(decompressed, sectionBytes);
                    int start = sectionIndex * SectionBlockCount;
                    // Reverses the planar split: the low byte comes from the first half of the
                    // buffer and the high byte from the second half.
                    for (int i = 0; i < SectionBlockCount; i++)
                        blocks[start + i] = (ushort)(sectionBytes[i] |
                            (sectionBytes[SectionBlockCount + i] << 8));
                }
            }
            catch (Exception ex) when (ex is not InvalidDataException)
            {
                throw new InvalidDataException("Corrupt chunk payload.", ex);
            }
        }
        return new ChunkNetworkData(ownership.ChunkX, ownership.ChunkZ,
            ownership.Owner, ownership.Home, blocks);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so the loop keeps reading. A zero return
    /// means the data ended partway through a section.
    /// </summary>
    static void ReadSection(Stream stream, byte[] buffer)
    {
        const int SectionBytes = SectionBlockCount * sizeof(ushort);
        int offset = 0;
        while (offset < SectionBytes)
        {
            int read = stream.Read(buffer, offset, SectionBytes - offset);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
    }

    /// <summary>
    /// FNV-1a over each block's low byte and then its high byte, with ulong multiplication that
    /// wraps. An empty array returns HashSeed unchanged, and no length check is made.
    /// </summary>
    public static ulong HashBlocks(ushort[] blocks)
    {
        if (blocks is null) throw new ArgumentNullException(nameof(blocks));
        ulong hash = HashSeed;
        for (int i = 0; i < blocks.Length; i++)
        {
            hash = (hash ^ (byte)blocks[i]) * HashPrime;
            hash = (hash ^ (byte)(blocks[i] >> 8)) * HashPrime;
        }
        return hash;
    }

    /// <summary>
    /// Writes an Int32 count, then 21 bytes per entry: X, Z, the 8-byte hash, the owner, and a
    /// one-byte Home flag.
    /// </summary>
    public static void WriteManifest(BinaryWriter writer,
        IReadOnlyList<ChunkManifestEntry> entries)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        if (entries is null) throw new ArgumentNullException(nameof(entries));
        writer.Write(entries.Count);
        foreach (var entry in entries)
        {
            writer.Write(entry.ChunkX);
            writer.Write(entry.ChunkZ);
            writer.Write(entry.BlockHash);
            writer.Write(entry.Owner);
            writer.Write(entry.Home ? (byte)1 : (byte)0);
        }
    }

    public static ChunkManifestEntry[] ReadManifest(BinaryReader reader)
    {
        if (reader is null) throw new ArgumentNullException(nameof(reader));
        int count = reader.ReadInt32();
        // At most MaxManifestEntries entries are accepted, and the count is checked before the
        // array is allocated.
        if (count < 0 || count > MaxManifestEntries)
            throw new InvalidDataException($"Invalid chunk manifest size: {count}.");
        var entries = new ChunkManifestEntry[count];
        for (int i = 0; i < count; i++)
            entries[i] = new ChunkManifestEntry(reader.ReadInt32(), reader.ReadInt32(),
                reader.ReadUInt64(), reader.ReadInt32(), reader.ReadByte() != 0);
        return entries;
    }

    /// <summary>
    /// Writes an Int32 count followed by 8 bytes for each coordinate pair.
    /// </summary>
    public static void WriteRequest(BinaryWriter writer,
        IReadOnlyList<(int ChunkX, int ChunkZ)> chunks)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        if (chunks is null) throw new ArgumentNullException(nameof(chunks));
        writer.Write(chunks.Count);
        foreach (var (x, z) in chunks)
        {
            writer.Write(x);
            writer.Write(z);
        }
    }

    public static (int ChunkX, int ChunkZ)[] ReadRequest(BinaryReader reader)
    {
        if (reader is null) throw new ArgumentNullException(nameof(reader));
        int count = reader.ReadInt32();
        // Uses the same cap as the manifest, so a request can name no more chunks than a manifest
        // can list.
        if (count < 0 || count > MaxManifestEntries)
            throw new InvalidDataException($"Invalid chunk request size: {count}.");
        var chunks = new (int ChunkX, int ChunkZ)[count];
        for (int i = 0; i < count; i++)
            chunks[i] = (reader.ReadInt32(), reader.ReadInt32());
        return chunks;
    }

    /// <summary>
    /// A 13-byte header shared by full chunks and ownership-only updates.
    /// </summary>
    public static void WriteOwnership(BinaryWriter writer, ChunkOwnershipData ownership)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.Write(ownership.ChunkX);
        writer.Write(ownership.ChunkZ);
        writer.Write(ownership.Owner);
        writer.Write(ownership.Home ? (byte)1 : (byte)0);
    }

    public static ChunkOwnershipData ReadOwnership(BinaryReader reader)
    {
        if (reader is null) throw new ArgumentNullException(nameof(reader));
        // Any non-zero byte reads back as Home = true.
        return new ChunkOwnershipData(reader.ReadInt32(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadByte() != 0);
    }
}

/// <summary>Server status reported before a world connection begins.</summary>
public readonly struct ServerStatusData
{
    public readonly int Players;
    public readonly int MaxPlayers;
    public readonly string Version;

    /// <summary>
    /// A null version becomes an empty string, so Version is never null.
    /// </summary>
    public ServerStatusData(int players, int maxPlayers, string version)
    { Players = players; MaxPlayers = maxPlayers; Version = version ?? ""; }
}

/// <summary>The observable account position and load estimate broadcast while queued.</summary>
public readonly struct QueueStatusData
{
    public readonly int Position;
    public readonly int Total;
    public readonly int EtaSeconds;
    public QueueStatusData(int position, int total, int etaSeconds)
    { Position = position; Total = total; EtaSeconds = etaSeconds; }
}

/// <summary>Small pre-login messages and their one validated wire encoding.</summary>
public static class ConnectionControlCodec
{
    public static void WriteStatus(BinaryWriter writer, ServerStatusData status)
    {
        Require(writer);
        writer.Write(status.Players);
        writer.Write(status.MaxPlayers);
        // BinaryWriter prefixes the string with its encoded length, and ReadStatus consumes it
        // with ReadString.
        writer.Write(status.Version);
    }

    public static ServerStatusData ReadStatus(BinaryReader reader)
    {
        Require(reader);
        int players = reader.ReadInt32(); int max = reader.ReadInt32();
        // The version is optional: if the stream cannot seek or has no bytes left after the two
        // counts, it reads as an empty string instead of throwing.
        string version = HasRemaining(reader) ? reader.ReadString() : "";
        return new ServerStatusData(players, max, version);
    }

    public static void WritePing(BinaryWriter writer, long stamp)
    {
        Require(writer); writer.Write(stamp);
    }
    public static long ReadPing(BinaryReader reader)
    {
        Require(reader); return reader.ReadInt64();
    }

    public static void WriteText(BinaryWriter writer, string value)
    {
        // Null is written as an empty string, so ReadText never returns null for data this method
        // wrote.
        Require(writer); writer.Write(value ?? "");
    }
    public static string ReadText(BinaryReader reader)
    {
        Require(reader); return reader.ReadString();
    }

    public static void WriteQueueStatus(BinaryWriter writer, QueueStatusData status)
    {
        Require(writer);
        writer.Write(status.Position);
        writer.Write(status.Total);
        writer.Write(status.EtaSeconds);
    }

    public static QueueStatusData ReadQueueStatus(BinaryReader reader)
    {
        Require(reader);
        return new QueueStatusData(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
    }

    /// <summary>Preserves forward-compatible optional fields without making absence an exception.</summary>
    static bool HasRemaining(BinaryReader reader) => reader.BaseStream.CanSeek &&
        reader.BaseStream.Position < reader.BaseStream.Length;
    /// <summary>
    /// The shared null guard for every reader and writer in this codec.
    /// </summary>
    static void Require(object value)
    { if (value is null) throw new ArgumentNullException(nameof(value)); }
}

/// <summary>How long lava keeps hurting after you leave it, and its damage ticks.</summary>
public struct LavaBurn
{
    /// <summary>
    /// How long the burn lasts after exposure ends, in the same units as dt.
    /// </summary>
    public const double Duration = 3.0;
    /// <summary>
    /// Time left on the burn; while the entity touches lava it is held at Duration.
    /// </summary>
    double remaining;
    /// <summary>
    /// Accumulated exposure time, where each whole unit is one damage tick.
    /// </summary>
    double tickCredit;

    public bool Active => remaining > 0;

    /// <param name="touchingLava">Whether the entity is in lava this frame.</param>
    /// <returns>Whole damage points owed for this frame's exposure.</returns>
    public int Advance(bool touchingLava, float dt, int maxHealth)
    {
        // Touching lava refills the burn and skips the countdown, so the Duration-long countdown
        // starts on the first frame away from lava.
        if (touchingLava) remaining = Duration;
        // Capped by what remains, so credit never builds up past the end of the burn.
        double spent = Math.Min(remaining, dt);
        if (!touchingLava) remaining -= spent;
        tickCredit += spent;
        // The small epsilon stops float rounding from dropping a tick when the frame times add up
        // to almost exactly a whole number.
        int whole = (int)(tickCredit + 1e-6);
        // When the burn has ended, the fractional leftover is thrown away so it cannot carry into
        // a later exposure.
        tickCredit = Active ? Math.Max(0, tickCredit - whole) : 0;
        // Each tick costs ceil(maxHealth / 10). For maxHealth 25, credit 0.6 plus dt 0.5 gives
        // 1.1, so one tick deals 3 damage and 0.1 carries forward.
        return whole * (int)Math.Ceiling(maxHealth / 10.0);
    }
}

/// <summary>Whole damage from standing in the blocks at an entity's feet and head.
/// <see cref="LavaBurn"/> owns stacking and its post exposure; ordinary contact
/// damage is paid as continuous whole-point credit.</summary>
public struct ContactHazard
{
    /// <summary>
    /// Fractional contact damage carried between frames.
    /// </summary>
    float damageCredit;
    LavaBurn lavaBurn;

    public int Advance(BlockType feet, BlockType upperBody, bool touchingLava,
        float dt, int maxHealth, out BlockType hazard)
    {
        // Worked out before LavaBurn advances, so the frame on which the burn runs out still
        // counts as lava.
        bool emitting = lavaBurn.Active || touchingLava;
        // The burn is advanced every frame, so it keeps counting down after the entity leaves
        // lava.
        int lava = lavaBurn.Advance(touchingLava, dt, maxHealth);
        if (emitting)
        {
            // Emission owns the tick cadence. Cactus credit cannot hide in a
            // body part that left lava, nor turn into an unthrottled burst.
            damageCredit = 0;
            hazard = BlockType.Lava;
            return lava;
        }
        int a = Blocks.ContactDamage(feet), b = Blocks.ContactDamage(upperBody);
        // The stronger hazard wins, and a tie reports the feet block.
        hazard = a >= b ? feet : upperBody;
        int raw = a >= b ? a : b;
        // Clearing all state means leaving a damaging block forfeits partial credit. LavaBurn is
        // already inactive whenever this line is reached.
        if (raw == 0) { Reset(); return 0; }
        // The rate is in damage per unit of dt. For example, raw 2 and dt 0.3 build 0.6 (no
        // damage), then 1.2, which deals 1 and keeps 0.2.
        damageCredit += raw * dt;
        int whole = (int)damageCredit;
        damageCredit -= whole;
        return whole;
    }

    public void Reset() => this = default;
}

/// <summary>Transient held state for door pressure plates. A door closes again once
/// its plate has been free for one whole tick.</summary>
public sealed class DoorPressurePlates
{
    /// <summary>
    /// Plate thickness and the margin kept from each block edge, both as fractions of a block.
    /// </summary>
    public const float Height = 1f / 16f, Inset = 1f / 16f;
    static readonly (int X, int Z)[] Neighbors = { (1, 0), (-1, 0), (0, 1), (0, -1) };
    /// <summary>
    /// held holds door bottoms pressed during the current tick; released is scratch space used by
    /// EndTick.
    /// </summary>
    readonly HashSet<Vector3i> held = new(), released = new();
    /// <summary>
    /// Maps each door's bottom position to the exact closed blocks this object replaced, so EndTick
    /// can restore them.
    /// </summary>
    readonly Dictionary<Vector3i, (BlockType Bottom, BlockType Top)> opened = new();

    /// <summary>
    /// Must run before the tick's Press calls; otherwise doors pressed in an earlier tick would
    /// still count as held.
    /// </summary>
    public void BeginTick() => held.Clear();
    /// <summary>
    /// Forgets every opened door without writing anything back to the world.
    /// </summary>
    public void Clear() => opened.Clear();

    /// <summary>
    /// Doors are keyed by their bottom half, so a top-half query looks one block down.
    /// </summary>
    public bool IsHolding(int x, int y, int z, BlockType door) =>
        opened.ContainsKey(new Vector3i(x, Blocks.IsDoorTop(door) ? y - 1 : y, z));

    public static bool CanSupport(BlockType block) =>
        Blocks.IsSolidCollision(block) && (Blocks.Occludes(block)
            || Blocks.IsTranslucent(block));

    public static bool TryGetPlate(float x, float y, float z,
        out Vector3i plate)
    {
        plate = default;
        // The negated comparisons also reject NaN, because every comparison with NaN is false.
        if (!(y >= -64f) || !(y < 319f)) return false;
        // Slack for snap rounding lets feet resting on the plate read as standing on it.
        plate = new Vector3i((int)Math.Floor(x), (int)Math.Floor(y + .025f),
            (int)Math.Floor(z));
        // Feet must be within 0.025 of the plate's top surface and inside the inset horizontally.
        // For example, y 10.06 floors to plate Y 10 and passes the height check, but x 3.02 fails
        // because 0.02 is less than the 0.0625 inset.
        return Math.Abs(y - plate.Y - Height) <= .025f &&
            x - plate.X >= Inset && x - plate.X <= 1 - Inset &&
            z - plate.Z >= Inset && z - plate.Z <= 1 - Inset;
    }

    public void Press(Vector3i plate, Func<int, int, int, BlockType> read,
        Func<Vector3i, BlockType, BlockType, bool> authorize,
        Action<Vector3i, BlockType, BlockType> write)
    {
        // Does nothing unless the block is a plate resting on a block that CanSupport accepts.
        if (read(plate.X, plate.Y, plate.Z) != BlockType.PressurePlate ||
            !CanSupport(read(plate.X, plate.Y - 1, plate.Z))) return;
        foreach (var (dx, dz) in Neighbors)
        {
            var bottom = new Vector3i(plate.X + dx, plate.Y, plate.Z + dz);
            // A door already held this tick is skipped, so a second plate or repeated press
            // neither writes again nor asks for authorisation twice.
            if (held.Contains(bottom)) continue;
            var current = read(bottom.X, bottom.Y, bottom.Z);
            var above = read(bottom.X, bottom.Y + 1, bottom.Z);
            // Needs a bottom door half with its top half directly above, and both halves must
            // agree on mirror and side.
            if (!Blocks.IsDoor(current) || Blocks.IsDoorTop(current) || !Blocks.IsDoorTop(above) ||
                Blocks.IsDoorMirror(current) != Blocks.IsDoorMirror(above) ||
                Blocks.IsDoorSide(current) != Blocks.IsDoorSide(above)) continue;
            // If both halves still exactly match the opened forms of the recorded pair, the plate
            // just keeps holding them and no write happens.
            if (opened.TryGetValue(bottom, out var ownedPair))
            {
                if (current == Blocks.DoorWithOpen(ownedPair.Bottom, true) &&
                    above == Blocks.DoorWithOpen(ownedPair.Top, true))
                {
                    if (!authorize(bottom, ownedPair.Bottom, ownedPair.Top)) continue;
                    held.Add(bottom);
                    continue;
                }
                // A block change may have replaced the pair whose exact contents this plate owns.
                opened.Remove(bottom);
            }
            // A door that is already fully open is never taken over, so this object only ever
            // closes doors it opened itself.
            if (Blocks.IsDoorOpen(current) && Blocks.IsDoorOpen(above)) continue;
            if (!authorize(bottom, current, above)) continue;
            // The original pair is recorded before the write so EndTick can restore it; any stale
            // entry was removed above, so Add finds no existing key.
            held.Add(bottom); opened.Add(bottom, (current, above));
            write(bottom, Blocks.DoorWithOpen(current, true),
                Blocks.DoorWithOpen(above, true));
        }
    }

    /// <summary>Call once after the whole simulation step. A plate must be free
    /// for one complete tick before the pair is restored while it remains intact.</summary>
    public void EndTick(Func<int, int, int, BlockType> read,
        Action<Vector3i, BlockType, BlockType> write)
    {
        // Every tracked door that was not held this tick is released. It is restored only if both
        // halves are still exactly what the plate wrote; otherwise it is simply forgotten.
        released.Clear();
        foreach (var (bottom, pair) in opened)
        {
            if (held.Contains(bottom)) continue;
            released.Add(bottom);
            if (read(bottom.X, bottom.Y, bottom.Z) == Blocks.DoorWithOpen(pair.Bottom, true) &&
                read(bottom.X, bottom.Y + 1, bottom.Z) == Blocks.DoorWithOpen(pair.Top, true))
                write(bottom, pair.Bottom, pair.Top);
        }
        // Entries are removed after the loop, because changing a Dictionary while enumerating it
        // throws.
        foreach (var bottom in released) opened.Remove(bottom);
    }

    /// <summary>
    /// Exposes the live dictionary rather than a snapshot.
    /// </summary>
    public IEnumerable<KeyValuePair<Vector3i, (BlockType Bottom, BlockType Top)>>
        OpenedDoors => opened;

    /// <summary>Prevent a door opened by this runtime-only plate from being saved as its
    /// opposite state if the world change journal is flushed or trimmed before release.</summary>
    public static BlockType PersistentBlock(BlockType current, BlockType previous) =>
        current == Blocks.DoorWithOpen(previous, true) ? previous : current;
}

/// <summary>Frozen view of a loot pile: its id, position and item counts.</summary>
public readonly struct DropPileSnapshot
{
    public readonly int Id;
    public readonly float X, Y, Z;
    public readonly int[] Counts;
    public DropPileSnapshot(int id, float x, float y, float z, int[] counts)
    { Id = id; X = x; Y = y; Z = z; Counts = counts; }
}

/// <summary>Binary record of one loot pile, with a 361-slot inventory.</summary>
public static class DropPileCodec
{
    /// <summary>
    /// Writes the id and three Single coordinates, then the counts through PlayerResourceCodec with
    /// 361 as the slot count.
    /// </summary>
    public static void Write(BinaryWriter writer, DropPileSnapshot pile)
    {
        writer.Write(pile.Id);
        writer.Write(pile.X);
        writer.Write(pile.Y);
        writer.Write(pile.Z);
        PlayerResourceCodec.WriteInventory(writer, pile.Counts, 361);
    }

    /// <summary>
    /// The record must fill the rest of the stream exactly, and the Position and Length checks need
    /// a seekable stream.
    /// </summary>
    public static DropPileSnapshot Read(BinaryReader reader)
    {
        var pile = ReadRecord(reader);
        if (reader.BaseStream.Position != reader.BaseStream.Length)
            throw new InvalidDataException("Unexpected bytes in loot pile.");
        return pile;
    }

    /// <summary>
    /// Does no trailing-byte check, so it can read one record from a stream that holds more data
    /// after it.
    /// </summary>
    public static DropPileSnapshot ReadRecord(BinaryReader reader)
    {
        int id = reader.ReadInt32();
        float x = reader.ReadSingle(), y = reader.ReadSingle(), z = reader.ReadSingle();
        return new DropPileSnapshot(id, x, y, z, PlayerResourceCodec.ReadInventory(reader));
    }
}
