/*
 * Compile-time tuning constants for glider arrows, so code that uses them must be recompiled when
 * they change.
 */
namespace Alritix;

public static class GliderWeapons
{
    public const double FireInterval = 0.2;
    public const float ArrowSpeed = 64f;
    public const int ArrowDamage = 3;
}
