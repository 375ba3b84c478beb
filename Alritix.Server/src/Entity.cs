/*
 * Holds plain mutable state records for the server: creatures, arrows in flight, items salvaged
 * from a creature's explosion, and numeric spawn limits. The classes expose public fields and have
 * almost no logic, so they enforce no rules about how their fields are set or cleared. Timing is
 * kept in double fields named with Until, At or Since, which hold time values rather than
 * durations.
 */
using System.Numerics;

namespace Alritix;

public class Mob
{
    public int Id;
    public Vector3 Pos;
    public float Yaw;
    public int Health;
    public int MaxHealth;
    public MobSpecies Species; // determines the model, size and drops
    public Vector3 WanderDir;
    public double WanderUntil;
    public double NextAttack;
    public ItemType Held; // item in hand
    /// <summary>
    /// Stays null until something assigns it, so null marks a mob with no recorded natural spawn
    /// time.
    /// </summary>
    internal double? NaturalSpawnTime = null;

    // NPC appearance index; only meaningful when IsNpc.
    public byte NpcFace;

    public bool NightSpawn;   // despawns at daybreak
    public bool RoamingSpawn; // a distance-based natural encounter; far extras may despawn
    public bool Burning;
    public LavaBurn LavaBurn;
    public double BurnUntil;
    // A short obstacle-avoidance detour: while active, locomotion uses this
    // horizontal direction instead of the blocked travel direction.
    public Vector3 DetourDir;
    public double DetourUntil;
    // Whether the previous tick found the requested direction blocked, and if so
    // by which direction and since when.
    public bool DirectionBlocked;
    public Vector3 BlockedDirection;
    public double DirectionBlockedSince;
    public Vector3 KnockVel;   // damage-knockback override
    public bool Drawing;       // skeleton currently drawing its bow at a target
    public double DrawUntil;
    public double AttackUntil; // wall-clock second until which the mob is in its strike
                               // swing
    public bool Lunging;       // a brute mid-charge lunge
    public Vector3 LungeVel;
    public bool Brute;
    public bool Warden;
    public bool Captain;
    public FortressBossKind FortressBoss;
    public byte FortressPhase;

    public bool Guard;
    public Vector3 GuardHome;

    public bool SpawnValidated;
    public int HerdLeaderId;    // 0 = solo; nonzero = pack-anchor mob id
    public bool Detonated;
    public double DespawnAt;
    public double UpsetUntil;
    public double TreatInterestUntil; // mob trails a tossed food item
    public Vector3 TreatTarget;
    public int SparringPartnerId;
    public double SparringUntil;
    public double NextSparAt;

    public bool Dormant;

    public double AlertUntil;
    public int LanternCharge;
    public bool HasLightTarget;
    public Vector3 LightTarget;
    public double NextLightScan;

    public bool Charging;
    public double StrikeAt;
    public Vector3 StrikeTarget;
    public double MeltTickAt;

    public bool Alarmed;
    public double AlarmUntil;

    public bool Saddled;   // rider-controlled mount
    /// <summary>
    /// Starts at -1, unlike HerdLeaderId, where 0 means solo, so the two leader fields use
    /// different values for "none".
    /// </summary>
    public int DraybeastLeader = -1;
    public bool Loaded;    // a pack animal currently hauling a packbag

    public double FollowUntil;
    public Vector3 FollowTarget;

    public bool IsNpc;
    public bool FaceNeedsNpcHealing;
    public bool FoliageCrop;
    public bool Rearing;
}

// A live arrow in flight.
public class Arrow
{
    public int Id;
    public Vector3 Pos;
    public Vector3 Vel;
    public double DieAt;
}

public sealed class MobExplosionSalvage
{
    public Vector3 Pos;
    /// <summary>
    /// The array has a fixed length of 398 and is readonly, so the reference never changes even
    /// though its entries can.
    /// </summary>
    public readonly int[] Counts = new int[Items.Count];
    /// <summary>
    /// Returns true when no entry is positive, so an all-zero or negative-only array counts as
    /// empty. The scan stops at the first positive count.
    /// </summary>
    public bool IsEmpty()
    {
        foreach (int count in Counts)
        {
            if (count > 0)
            {
                return false;
            }
        }
        return true;
    }
}

public sealed class MobCaps
{
    /// <summary>
    /// Each limit is a mutable field with a default, so a new MobCaps starts from these values and
    /// can be adjusted per instance.
    /// </summary>
    public int MaxPerChunk = 8;

    public int MaxNaturalMobs = 272;
    public int MaxPassiveAnimals = 176;
    public int MaxAmbientWildlife = 112;
    public int MaxLegacyPassiveAnimals = 64;
    public int MaxHostileMobs = 96;
    public int MaxAmbientPerSpecies = 18;
    public int SecondWaveMobCap = 14;

    public int RegionalMobCap = 22;
}
