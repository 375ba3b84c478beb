/*
 * Holds the game version constants, builds the displayed "1.15.0" string, and pulls the minor
 * number back out of such a string.
 */
namespace Alritix;

// Single source of truth for the displayed game version.
// Scheme: 1.minor.patch -> displayed "1.<Minor>.<Patch>" (e.g. 1.11.0).
// minor increments for new features/additions; patch for fixes & optimizations.
public static class GameVersion
{
    public const int Major = 1;
    public const int Minor = 15;
    public const int Patch = 0;

    public static string Display => $"{Major}.{Minor}.{Patch}";
    public static int BlockTypeCount => Enum.GetValues<BlockType>().Length;
    /// <summary>
    /// "1.15.0" gives 15; a null or empty string, fewer than two parts, or a non-numeric minor
    /// gives -1.
    /// </summary>
    public static int MinorOf(string? display)
    {
        if (string.IsNullOrEmpty(display)) return -1;
        var parts = display.Split('.');
        return parts.Length >= 2 && int.TryParse(parts[1], out var minor) ? minor : -1;
    }
}
