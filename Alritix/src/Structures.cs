/*
 * Two byte-backed enums give explicit numbers, starting at zero, to the kinds of distant structure
 * and to the districts of a fortress.
 */
using System.Text.Json.Serialization;

namespace Alritix;

public enum DistantStructureKind : byte
{
    SunTemple = 0,
    WoodlandManor = 1,
    HighlandMonastery = 2,
    StoneArena = 3,
    Skyspire = 4
}

public enum FortressDistrict : byte
{
    CollapsedMine = 0,
    OuterGate = 1,
    Barracks = 2,
    PrisonPits = 3,
    GreatHall = 4,
    Armory = 5,
    Forgeworks = 6,
    RitualVaults = 7,
    ThroneCrypt = 8
}
