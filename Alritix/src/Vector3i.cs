/*
 * Value type for block coordinates with field-wise equality and a multiply-and-XOR hash, so
 * positions work as keys in hash sets and dictionaries. The fields are mutable, so a key must not
 * change after it has been inserted.
 */
namespace Alritix;

// Integer block position, used as a key in the tree-decay queues.
public struct Vector3i : IEquatable<Vector3i>
{
    public int X;
    public int Y;
    public int Z;

    public Vector3i(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public bool Equals(Vector3i o) => X == o.X && Y == o.Y && Z == o.Z;
    public override bool Equals(object? o) => o is Vector3i v && Equals(v);

    public override int GetHashCode() => X * 73856093 ^ Y * 19349663 ^ Z * 83492791;

    public static bool operator ==(Vector3i a, Vector3i b) => a.Equals(b);
    public static bool operator !=(Vector3i a, Vector3i b) => !a.Equals(b);
}
