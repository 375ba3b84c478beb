/*
 * Plain values passed between the server and plugins: block and chunk positions, regions with their
 * block snapshots, locations with facing, players, NPCs and the game modes and NPC bodies.
 */
namespace Alritix.PluginApi;

public readonly record struct BlockPosition(int X, int Y, int Z);

/// <summary>
/// Two corners, each inclusive; Normalize puts the smaller coordinate of each axis in Min.
/// </summary>
public readonly record struct BlockRegion(BlockPosition Min, BlockPosition Max)
{
    public BlockRegion Normalize() => new(
        new(Math.Min(Min.X, Max.X), Math.Min(Min.Y, Max.Y), Math.Min(Min.Z, Max.Z)),
        new(Math.Max(Min.X, Max.X), Math.Max(Min.Y, Max.Y), Math.Max(Min.Z, Max.Z)));

    /// <summary>
    /// Number of blocks, counted in long; a region too large for long gives long.MaxValue, so it
    /// can never wrap below the server's region limit.
    /// </summary>
    public long Volume
    {
        get
        {
            try { return checked(Span(Min.X, Max.X) * Span(Min.Y, Max.Y) * Span(Min.Z, Max.Z)); }
            catch (OverflowException) { return long.MaxValue; }
        }
    }

    private static long Span(int a, int b) => Math.Abs((long)b - a) + 1;
}

/// <summary>
/// Blocks of a region, x outermost, then y, with z innermost.
/// </summary>
public sealed record RegionSnapshot(BlockRegion Region, ushort[] Blocks);

public readonly record struct PluginChunkPosition(int X, int Z);

public readonly record struct PluginLocation(float X, float Y, float Z, float Yaw = 0, float Pitch = 0);

/// <summary>
/// An online player as seen when the value was made; Id is the player's uid.
/// </summary>
public sealed record PluginPlayer(string Id, string Name, int OwnerId, float X, float Y, float Z, float Yaw, float Pitch);

public sealed record PluginNpc(int Id, string Name, PluginNpcType Type, PluginLocation Location, ushort HeldItemId);

/// <summary>
/// Same values as the server's GameMode, which it is cast to.
/// </summary>
public enum PluginGameMode
{
    Survival = 0,
    Creative = 1,
    Adventure = 2,
    Spectator = 3
}

public enum PluginNpcType
{
    Pig,
    Zombie,
    Skeleton,
    Creeper,
    Spider,
    Golem,
    Drowned,
    Slime,
    Phantom,
    Injector,
    Entity
}
