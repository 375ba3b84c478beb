/*
 * Provides selection-based editing. A session holds two corner positions and a clipboard. Fill
 * checks the selection, walks its inclusive box, writes through SetBlockRaw, reports each
 * successful write to the sink, then relights the touched columns plus a 16-block halo. Copy
 * stores non-air blocks as offsets from an anchor, Paste replays them at a new anchor, and Cut is
 * Copy followed by a fill with air.
 */
namespace Alritix;

public sealed class WorldEditSession
{
    public Vector3i? Pos1, Pos2;
    public List<(int, int, int, BlockType)>? Clipboard;
    /// <summary>
    /// Size of the copied selection, which includes air that the clipboard leaves out.
    /// </summary>
    public int ClipW, ClipH, ClipD;

    public bool HasSelection => Pos1.HasValue && Pos2.HasValue;

    /// <summary>
    /// Requires both corners to be set; the box is inclusive on every axis.
    /// </summary>
    public void Bounds(out Vector3i min, out Vector3i max)
    {
        var a = Pos1!.Value; var b = Pos2!.Value;
        min = new Vector3i(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        max = new Vector3i(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
    }

    public long Volume
    {
        get
        {
            if (!HasSelection) return 0;
            Bounds(out var min, out var max);
            // Inclusive box size, computed in long so that large selections don't overflow int;
            // corners (0,0,0) and (9,4,9) give 10*5*10 = 500.
            return (long)(max.X - min.X + 1) * (max.Y - min.Y + 1) * (max.Z - min.Z + 1);
        }
    }
}

/// <summary>
/// World-edit operations on a selection and a clipboard.
/// They mutate the world silently and report each changed block through the optional sink;
/// affected regions are relit afterwards.
/// Selections are capped at <see cref="MaxVolume"/> so a typo can't lag the server.
/// </summary>
public static class WorldEdit
{
    public const long MaxVolume = 250_000;
    private const int LightHalo = 16; // relight a column halo around the edited region

    public delegate void ChangeSink(int x, int y, int z, BlockType t);

    public static bool Fill(IBlockWorld world, WorldEditSession s, BlockType type, ChangeSink? onChange, out int count, out string? error)
    {
        count = 0; error = null;
        if (!s.HasSelection) { error = "Set //pos1 and //pos2 first."; return false; }
        if (s.Volume > MaxVolume) { error = $"Selection too large ({s.Volume} blocks, max {MaxVolume})."; return false; }
        s.Bounds(out var min, out var max);
        for (int x = min.X; x <= max.X; x++)
            for (int y = min.Y; y <= max.Y; y++)
                for (int z = min.Z; z <= max.Z; z++)
                {
                    // Blocks already of the target type are skipped and not counted.
                    if (world.GetBlock(x, y, z) == type) continue;
                    if (world.SetBlockRaw(x, y, z, type)) { onChange?.Invoke(x, y, z, type); count++; }
                }
        // Relights the x and z columns 16 blocks beyond the box, even when nothing changed.
        world.RelightRegion(min.X - LightHalo, max.X + LightHalo, min.Z - LightHalo, max.Z + LightHalo);
        return true;
    }

    public static bool Copy(IBlockWorld world, WorldEditSession s, Vector3i anchor, out int count, out string? error)
    {
        count = 0; error = null;
        if (!s.HasSelection) { error = "Set //pos1 and //pos2 first."; return false; }
        if (s.Volume > MaxVolume) { error = $"Selection too large ({s.Volume} blocks, max {MaxVolume})."; return false; }
        s.Bounds(out var min, out var max);
        var clip = new List<(int, int, int, BlockType)>();
        for (int x = min.X; x <= max.X; x++)
            for (int y = min.Y; y <= max.Y; y++)
                for (int z = min.Z; z <= max.Z; z++)
                {
                    var t = world.GetBlock(x, y, z);
                    // Air is dropped, so a paste doesn't clear blocks in the target area.
                    if (t != BlockType.Air) clip.Add((x - anchor.X, y - anchor.Y, z - anchor.Z, t));
                }
        s.Clipboard = clip;
        s.ClipW = max.X - min.X + 1; s.ClipH = max.Y - min.Y + 1; s.ClipD = max.Z - min.Z + 1;
        count = clip.Count;
        return true;
    }

    public static bool Cut(IBlockWorld world, WorldEditSession s, Vector3i anchor, ChangeSink? onChange, out int count, out string? error)
    {
        if (!Copy(world, s, anchor, out count, out error)) return false;
        // count ends up as the number of blocks cleared, replacing the copy count.
        return Fill(world, s, BlockType.Air, onChange, out count, out error);
    }

    public static bool Paste(IBlockWorld world, WorldEditSession s, Vector3i anchor, ChangeSink? onChange, out int count, out string? error)
    {
        count = 0; error = null;
        // The clipboard holds only non-air entries, so an all-air copy leaves nothing to paste.
        if (s.Clipboard == null || s.Clipboard.Count == 0) { error = "Clipboard is empty — //copy or //cut first."; return false; }
        int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
        foreach (var (dx, dy, dz, t) in s.Clipboard)
        {
            int x = anchor.X + dx, y = anchor.Y + dy, z = anchor.Z + dz;
            if (world.SetBlockRaw(x, y, z, t))
            {
                onChange?.Invoke(x, y, z, t);
                count++;
                // The bounds cover only blocks that were written, so relighting is skipped
                // entirely when none were.
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
            }
        }
        if (count > 0)
            world.RelightRegion(minX - LightHalo, maxX + LightHalo, minZ - LightHalo, maxZ + LightHalo);
        return true;
    }
}
