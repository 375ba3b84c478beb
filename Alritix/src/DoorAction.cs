/*
 * Byte codes for placing, toggling or breaking a door.
 */
namespace Alritix;

public enum DoorAction : byte
{
    Place = 0,
    Toggle = 1,
    Break = 2
}
