/*
 * Decodes a list of fixed 47-byte mob records from a binary stream into immutable snapshots.
 * Boolean traits are packed into a 16-bit flags field. ReadList checks the count against the exact
 * number of bytes left, then builds each record with the reader constructor. That constructor must
 * read fields in the stream's order: id, position, yaw, held item, burning, species, health, max
 * health, 13 flag bytes, a generation byte and an NPC byte.
 */
using System.Numerics;
using System.IO;

namespace Alritix;

/// <summary>Replicated, display-independent view of one autonomous mob.</summary>
public readonly struct MobSnapshot
{
    /// <summary>
    /// Bits 0–12 come straight from the flag bytes, bit 14 marks an NPC and bit 15 marks a recent
    /// natural spawn.
    /// </summary>
    readonly ushort flags;
    public readonly int Id;
    public readonly float X, Y, Z, Yaw;
    public readonly ItemType Held;
    public readonly bool Burning;
    public readonly MobSpecies Species;
    public readonly int Health;
    public readonly int MaxHealth;
    public bool Warden => (flags & 1) != 0;
    public bool Captain => (flags & 2) != 0;
    public bool Guard => (flags & 4) != 0;
    public bool Drawing => (flags & 8) != 0;
    public bool Attacking => (flags & 16) != 0;
    public bool Charging => (flags & 512) != 0;
    public bool Saddled => (flags & 2048) != 0;
    public bool Loaded => (flags & 4096) != 0;
    public bool Dormant => (flags & 128) != 0;
    public bool RecentNaturalSpawn => (flags & 32768) != 0;
    public bool IsNpc => (flags & 16384) != 0;

    public MobSnapshot(int id, MobSpecies species, float x, float y, float z, float yaw,
        int health, int maxHealth, bool attacking = false, bool drawing = false,
        bool saddled = false, bool loaded = false, ItemType held = ItemType.None,
        bool burning = false)
    {
        Id = id; Species = species; X = x; Y = y; Z = z; Yaw = yaw;
        Health = health; MaxHealth = maxHealth; Held = held;
        Burning = burning;
        // Only the attacking, drawing, saddled and loaded bits can be set here; every other flag
        // reads false.
        flags = (ushort)((attacking ? 16 : 0) | (drawing ? 8 : 0) |
            (saddled ? 2048 : 0) | (loaded ? 4096 : 0));
    }

    internal MobSnapshot(BinaryReader reader)
    {
        Id = reader.ReadInt32(); X = reader.ReadSingle(); Y = reader.ReadSingle();
        Z = reader.ReadSingle(); Yaw = reader.ReadSingle();
        Held = (ItemType)reader.ReadUInt16(); Burning = reader.ReadByte() != 0;
        Species = (MobSpecies)reader.ReadByte();
        Health = reader.ReadInt32(); MaxHealth = reader.ReadInt32();
        flags = 0;
        // Each flag takes one whole byte, and any nonzero byte sets the bit matching its position.
        for (var bit = 0; bit < 13; bit++) if (reader.ReadByte() != 0)
            flags |= (ushort)(1 << bit);
        var generation = reader.ReadByte();
        // The NPC byte wins. A natural spawn is marked only when the mob is not an NPC and the
        // generation byte equals the marker exactly.
        if (reader.ReadByte() != 0) flags |= 16384;
        else if (generation is MobSnapshotCodec.NaturalSpawnMarker)
            flags |= 32768;
    }
}

/// <summary>Reads a list of fixed-size mob snapshots.</summary>
public static class MobSnapshotCodec
{
    public const float NaturalSpawnVisibilityDistance = 56;
    public const byte NaturalSpawnMarker = 0x80;
    public const int SnapshotSize = 47;

    public static MobSnapshot[] ReadList(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        // The remaining bytes must match exactly, so a count of 3 needs 141 bytes. The product is
        // computed as a long, and the stream must support Length and Position.
        if (count < 0 || count > 4096 || count * (long)SnapshotSize != reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid mob snapshot list.");
        var snapshots = new MobSnapshot[count];
        for (var i = 0; i < count; i++) snapshots[i] = new MobSnapshot(reader);
        return snapshots;
    }
}
