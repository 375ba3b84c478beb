/*
 * Byte enums for furnace requests and for the fuel selection policy.
 */
namespace Alritix;

public enum FurnaceAction : byte
{
    Probe = 0,
    Start = 1,
    Advance = 2,
    Cancel = 3
}

public enum FurnaceFuel : byte
{
    CoalFirst = 0,
    CoalOnly = 1,
    LavaOnly = 2,
    CharcoalOnly = 3
}
