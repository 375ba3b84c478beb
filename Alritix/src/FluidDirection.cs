/*
 * Byte codes for flow direction: none, the four horizontal axis directions, or down, with no
 * upward value.
 */
namespace Alritix;

public enum FluidDirection : byte
{
    None = 0,
    PositiveX = 1,
    NegativeX = 2,
    PositiveZ = 3,
    NegativeZ = 4,
    Down = 5
}
