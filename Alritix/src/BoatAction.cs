/*
 * Byte-sized codes for boat interactions, from probing and launching to steering and toggling the
 * seat.
 */
namespace Alritix;

public enum BoatAction : byte
{
    Probe = 0,
    Launch = 1,
    Board = 2,
    Leave = 3,
    Steer = 4,
    ToggleSeat = 5
}
