/*
 * Holds an axis-aligned box and decodes a counted list of arrow snapshots from a binary stream.
 */
using System.Numerics;
using System.IO;

namespace Alritix;

/// <summary>Axis-aligned bounding box.</summary>
public readonly struct Aabb
{
    public readonly Vector3 Min, Max;
    public Aabb(Vector3 min, Vector3 max) { Min = min; Max = max; }
}
public readonly struct ArrowSnapshot
{
    public readonly int Id; public readonly float X, Y, Z, Vx, Vy, Vz;
    /// <summary>
    /// Reads in wire order: id, position x, y, z, then velocity x, y, z.
    /// </summary>
    internal ArrowSnapshot(BinaryReader reader) { Id = reader.ReadInt32(); (X, Y, Z) = (reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); (Vx, Vy, Vz) = (reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
}
public static class ArrowSnapshotCodec
{
    public static ArrowSnapshot[] ReadList(BinaryReader reader)
    {
        // Each snapshot takes 28 bytes, one int and six floats. The count must lie in 0 to 4096
        // and fill exactly the rest of the stream, so n = 2 needs 56 bytes left.
        int n = reader.ReadInt32(); if (n is < 0 or > 4096 || n * 28L != reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Invalid arrow snapshot list.");
        var items = new ArrowSnapshot[n]; for (int i = 0; i < n; i++) items[i] = new ArrowSnapshot(reader); return items;
    }
}
