/*
 * Decides, for each frame, how many chunk installs and mesh builds may run next, and caps uploads.
 * The caller passes NextBudgets the current caps, whether each kind of work ran and how long it
 * took, then feeds the returned pair back in on the next frame. The class keeps no state of its
 * own.
 */
using System;

namespace Alritix;

/// <summary>
/// Pure logic for the per-frame streaming budget: pacing how many generated chunks
/// are installed and how many meshes are built each frame.
///
/// <para>Each cap starts at a fixed baseline and grows by one step per frame while
/// its work finishes inside its fill budget, up to its maximum. A pass that did no
/// work, or that ran past its collapse time, snaps the cap straight back to the
/// baseline, so a stall cannot compound.</para>
/// </summary>
public static class ChunkStreamingBudget
{
    public const int BaselineInstall = 1;
    public const int BaselineMesh = 1;

    /// <summary>Completing inside this window is the boost's only evidence
    /// of headroom, and sitting under it is the boost's permission to keep
    /// climbing.</summary>
    public const long MeshFillBudgetMs = 8;

    /// <summary>Past this the cap snaps to baseline in a single step, rather
    /// than shedding one mesh a frame while the frame is already long.</summary>
    public const long MeshCollapseMs = 16;

    /// <summary>
    /// Install work gets looser limits than meshing: its cap keeps growing under 18 ms and
    /// collapses only past 30 ms.
    /// </summary>
    public const long InstallFillBudgetMs = 18;
    public const long InstallCollapseMs = 30;

    /// <summary>Aliases retained for existing checks and tests.</summary>
    public const long FillBudgetMs = MeshFillBudgetMs;

    /// <summary>Aliases retained for existing checks and tests.</summary>
    public const long CollapseMs = MeshCollapseMs;

    public const int MaxInstall = 8;

    public const int MaxMesh = 16;

    public const int MaxUpload = 4;

    /// <summary>
    /// The cap on GPU uploads per frame: its configured value, limited to
    /// <see cref="MaxUpload"/>, or an unlimited sentinel when that value is
    /// non-positive.
    /// </summary>
    public static int UploadBudget(int maxMeshesPerFrame)
    {
        // Zero or negative means no limit, returned as int.MaxValue; otherwise 10 gives 4 and 2
        // gives 2.
        if (maxMeshesPerFrame <= 0)
            return int.MaxValue;
        return Math.Min(maxMeshesPerFrame, MaxUpload);
    }

    /// <summary>
    /// The next frame's boosted caps.
    ///
    /// <para>While <paramref name="boosting"/> is set, both caps are returned unchanged.</para>
    ///
    /// <para>Otherwise each cap is decided from its own work and its own elapsed time:
    /// no work or a pass past its collapse time drops it to the baseline, a pass inside
    /// its fill budget raises it by one up to its maximum, and anything else keeps it.</para>
    /// </summary>
    public static (int Install, int Mesh) NextBudgets(
        int install, int mesh,
        bool boosting,
        bool installWorked, bool meshWorked,
        long installMs, long meshMs)
    {
        // Boosting freezes both caps, even after a collapse-length pass, so no climb or reset
        // happens while it is set.
        if (boosting)
            return (install, mesh);
        return (
            NextBudget(install, BaselineInstall, MaxInstall, installWorked, installMs,
                InstallFillBudgetMs, InstallCollapseMs),
            NextBudget(mesh, BaselineMesh, MaxMesh, meshWorked, meshMs,
                MeshFillBudgetMs, MeshCollapseMs));
    }

    /// <summary>
    /// The checks run in this order. For meshing at cap 5: no work gives 1, 20 ms gives 1, exactly
    /// 8 ms holds at 5 because the fill test is strict, and 5 ms gives 6. At the maximum of 16, a
    /// fast pass holds at 16. A cap already above its maximum is kept until work stops or a pass
    /// collapses.
    /// </summary>
    private static int NextBudget(int current, int baseline, int max, bool worked,
        long elapsedMs, long fillBudgetMs, long collapseMs)
    {
        if (!worked)
            return baseline;
        if (elapsedMs > collapseMs)
            return baseline;
        if (elapsedMs < fillBudgetMs && current < max)
            return current + 1;
        return current;
    }
}
