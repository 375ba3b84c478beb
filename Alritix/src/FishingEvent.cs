/*
 * Byte codes for fishing outcomes, with None at zero as the default value.
 */
namespace Alritix;

public enum FishingEvent : byte
{
    None = 0,
    Cast = 1,
    Bite = 2,
    Caught = 3,
    Empty = 4,
    Escaped = 5,
    Dry = 6,
    Cancelled = 7,
    Tired = 8,
    Reeled = 9
}
