/*
 * Four game modes as int-backed values numbered zero to three.
 */
namespace Alritix;

public enum GameMode
{
    Survival = 0,
    Creative = 1,
    Adventure = 2,
    Spectator = 3,
    SpectatorDebug = 4
}
