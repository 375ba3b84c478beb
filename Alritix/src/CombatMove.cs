/*
 * Byte code that tells a light combat move from a heavy one.
 */
namespace Alritix;

public enum CombatMove : byte
{
    Light = 0,
    Heavy = 1
}
