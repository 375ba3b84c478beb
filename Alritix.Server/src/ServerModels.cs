/*
 * Holds shared server enums for server role, wildlife habitat, activity time and biome, and
 * fortress boss kind.
 */
using System;
using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alritix;

public enum ServerRole
{
	Survival,
	Hub,
	Minigame
}

/// <summary>Vehicle codes carried in movement and kept in Conn.Vehicle: only the glider code comes from the client.</summary>
public static class Vehicle
{
	public const byte None = 0, Glider = 3, Boat = RiverBoat.Vehicle;
}

public enum WildlifeHabitat : byte
{
	Ground,
	Air,
	Water,
	WaterSurface,
	Shore,
	Cave,
	CaveAir,
}

public enum WildlifeActivity : byte
{
	Any,
	Day,
	Night,
	Twilight
}

/// <summary>
/// Each biome is its own bit, so one byte can combine several; All is 1|2|4|8, which is 15.
/// </summary>
[Flags]
public enum WildlifeBiome : byte
{
	None = 0,
	Plains = 1,
	Forest = 2,
	Desert = 4,
	Highlands = 8,
	All = Plains | Forest | Desert | Highlands
}

public enum FortressBossKind : byte
{
	None = 0,
	BuriedForeman = 1,
	GateWarden = 2,
	Drillmaster = 3,
	Jailer = 4,
	FallenStandardBearer = 5,
	LivingArsenal = 6,
	Forgemaster = 7,
	AshenSeer = 8,
	KingVarrik = 9,
}
