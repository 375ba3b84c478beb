/*
 * Tracks a player's air: it drains one unit per second underwater, refills seven per second above
 * water, and reports each full second spent without air.
 */
namespace Alritix;

/// <summary>Per-player breath state.</summary>
public sealed class SurvivalBreath
{
    public const int Capacity = 20, DrowningDamage = 2;

    public float Air { get; private set; } = Capacity;
    public byte DisplayAir => (byte)Math.Ceiling(Air);
    private float drownTime;

    /// <returns>True each time a full second of drowning has accumulated.</returns>
    public bool Advance(bool submerged, float dt)
    {
        if (!submerged) { Restore(7 * dt); return false; }
        // Only time past the remaining air counts, so Air 0.3 with dt 0.5 adds 0.2.
        float drain = Math.Max(0, dt - Air);
        Air = Math.Max(0, Air - dt);
        drownTime += drain;
        if (drownTime < 1) return false;
        drownTime--;
        return true;
    }

    public void Restore(float amount)
    {
        Air = Math.Min(Capacity, Air + amount);
        drownTime = 0;
    }
}
