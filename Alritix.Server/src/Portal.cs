namespace Alritix;

/// <summary>A world portal occupying a box of block coordinates and leading
/// to the destination given by <see cref="Target"/>.</summary>
public sealed class Portal
{
    /// <summary>The portal's destination.</summary>
    public string Target;

    /// <summary>The portal's bounds in block coordinates.</summary>
    public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

    /// <summary>True if the point lies inside the portal's bounds.</summary>
    public bool Contains(float x, float y, float z) =>
        x >= MinX && x <= MaxX && y >= MinY && y <= MaxY && z >= MinZ && z <= MaxZ;
}
