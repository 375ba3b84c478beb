/*
 * Serializes a boat's network state with BinaryWriter and reads it back in the same field order. A
 * leading Present flag means an absent boat takes a single byte. The fields then follow as
 * Occupied, Riding, position, yaw, an optional exit vector behind its own flag, and the deck
 * offset.
 */
using System.IO;
using System.Numerics;

namespace Alritix;

/// <summary>Serialized state of a boat: its pose, occupancy, optional exit point and standing deck offset.</summary>
public struct BoatSnapshot
{
    public bool Present, Occupied, Riding;
    public Vector3 Position;
    public float Yaw;
    public Vector3? Exit;
    public bool Standing;
    public Vector2 DeckOffset;

    public void Write(BinaryWriter writer)
    {
        writer.Write(Present);
        // Nothing else is written for an absent boat, and Read returns default for it.
        if (!Present) return;
        writer.Write(Occupied);
        writer.Write(Riding);
        WriteVector(writer, Position);
        writer.Write(Yaw);
        writer.Write(Exit.HasValue);
        if (Exit.HasValue) WriteVector(writer, Exit.Value);
        // Standing itself is never written; the eight trailing bytes are what mark it.
        if (Riding && Standing)
        {
            writer.Write(DeckOffset.X);
            writer.Write(DeckOffset.Y);
        }
    }

    public static BoatSnapshot Read(BinaryReader reader)
    {
        if (!reader.ReadBoolean()) return default;
        BoatSnapshot snapshot = new()
        {
            Present = true, Occupied = reader.ReadBoolean(), Riding = reader.ReadBoolean(),
            Position = ReadVector(reader), Yaw = reader.ReadSingle()
        };
        if (reader.ReadBoolean()) snapshot.Exit = ReadVector(reader);
        // A standing rider's deck offset follows only when enough bytes remain.
        if (snapshot.Riding && reader.BaseStream.Length - reader.BaseStream.Position >= 8)
        {
            snapshot.Standing = true;
            snapshot.DeckOffset = new(reader.ReadSingle(), reader.ReadSingle());
        }
        return snapshot;
    }

    /// <summary>
    /// Writes three floats, 12 bytes, in X, Y, Z order, matching ReadVector.
    /// </summary>
    public static void WriteVector(BinaryWriter writer, Vector3 value)
    {
        writer.Write(value.X); writer.Write(value.Y); writer.Write(value.Z);
    }

    public static Vector3 ReadVector(BinaryReader reader) =>
        new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
