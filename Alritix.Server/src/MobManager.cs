/*
 * Keeps every live creature in one id-keyed dictionary and spawns them under per-chunk, per-class
 * and spacing limits. Cavern spawns pick a major cavern column inside one chunk. Night spawns pick
 * a random column around a player and prefer an open surface no more than 12 blocks above them,
 * falling back to a cavern in that chunk. Both paths reject a spot that is lit or that the player
 * can see. Castle wardens, fortress bosses with one paired guard each, and alarm reserves stand at
 * positions the World computes. Every spawn path takes its id from the single nextId counter, so
 * right after a spawn the newest mob is mobs[nextId - 1].
 */
namespace Alritix;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

public partial class MobManager {
    /// <summary>
    /// Base health of a plain armed mob; Spawn adds BruteHealthBonus on top, so a brute starts at
    /// 30 + 20 = 50.
    /// </summary>
    public const int MobHealth = 30;

    public const int MobDamage = 5;

    private const float Speed = 2.6f;

    private const float Aggro = 25.0f;

    private const float Reach = 1.0f;

    private const float ReachY = 1.0f;

    private const float BowRange = 10.0f;

    private const float BowReachY = 3.0f;

    private const double BurnSeconds = 10.0;

    private const float StepHeight = 2.15f;

    private const float LedgeHopProbe = 0.52f;

    private const float DropDownProbe = 0.58f;

    private const float MaxStepDown = 5.25f;

    private const double BlockedDirectionRetrySeconds = 2.0;

    private const float CanopyDetourPenalty = 100.0f;

    private const float KnockbackSpeed = 10.0f;

    private const float KnockbackDecay = 10.0f;

    private const float KnockbackStopSq = 0.25f;

    private const double AnimalFleeSeconds = 1.6;

    private const float AnimalFleeSpeed = 4.2f;

    private const float BeeOrbitMinRadius = 3.0f;

    private const float BeeOrbitRadiusSpan = 1.0f;

    private const float BeeOrbitSpeed = 3.2f;

    private const float BeeMaxSpeed = 5.2f;

    private const int BeeStingDamage = 1;

    private const double BeeStingCooldown = 2.4;

    private const double BeeFirstStingDelay = 0.5;

    private const double BeeStingStagger = 0.35;

    private const float CreaturePersonalSpace = 0.14f;

    private const int CreatureSeparationPasses = 6;

    private const float RockGoatSparRange = 7.0f;

    private const float RockGoatSparHerdRadius = 12.0f;

    private const float RockGoatSparContact = 1.18f;

    private const float RockGoatSparSpeed = 1.3f;

    private const double RockGoatSparApproachLimit = 6.0;

    private const double RockGoatSparContactSeconds = 0.7;

    private const double RockGoatSparCooldown = 18.0;

    private const float ArrowSpeed = 17.0f;

    private const int ArrowDamage = 4;

    private const double DrawTime = 0.55;

    private const double ArrowMaxLife = 3.0;

    private const double ArrowCooldown = 1.8;

    private const float SpiderLungeRange = 3.2f;

    private const double SpiderLungeTelegraph = 0.30;

    private const float SpiderLungeSpeed = 9.0f;

    private const float SpiderLungeDecay = 6.0f;

    private const double SpiderLungeCooldown = 1.6;

    private const int SpiderLungeBonus = 2;

    /// <summary>
    /// Compared against one NextDouble roll per plain spawn, so about one in eight plain mobs is a
    /// brute.
    /// </summary>
    private const double BruteSpawnChance = 0.125;

    private const int BruteHealthBonus = 20;

    private const double BruteWindup = 0.80;

    private const int BruteDamageBonus = 6;

    private const float BruteKnockbackMul = 2.2f;

    private const double HollowGrabWindup = 0.55;

    private const double HollowGrabCooldown = 2.4;

    private const float HollowGrabReach = 1.40f;

    private const float HollowThrowSpeed = 26.0f;

    private const float HollowThrowLift = 40.0f;

    private const float SporeProwlerSpeed = 1.85f;
    private const float SporePrimeRange = 2.35f;
    private const float SporeBlastRadius = 6.5f;
    private const float SporeBlockBlastRadius = 4.25f;
    private const double SporeFuseSeconds = 1.25;
    private const double SporeBlastVisualSeconds = 0.45;
    private const int SporeBlastMaxDamage = 22;
    private const int SporeProwlerHealth = 24;
    private const float SporeBlastKnockback = 20.0f;
    private const float ShardbackSpeed = 1.75f;
    private const float SiegeGnawerSpeed = 3.15f;
    private const float WayfarerSpeed = 3.8f;
    private const float AshwingSpeed = 5.6f;
    private const int ShardbackDamage = 12;
    private const int AshwingDamage = 8;
    private const int SiegeGnawerDamage = 6;
    private const int WayfarerDamage = 10;
    // A hound runs with a small pack.
    private const int CinderHoundPackSize = 3;
    private const float CinderHoundSpeed = 4.2f;
    private const int CinderHoundDamage = 4;
    // Range at which a hound commits to a charge.
    private const float CinderHoundChargeRange = 5.5f;
    private const float CinderHoundFlankRange = 6.5f;
    private const float CinderHoundFlankAngle = 0.85f;
    // How long the charge telegraphs before committing.
    private const double CinderHoundTelegraph = 0.45;
    private const float CinderHoundChargeSpeed = 12f;
    private const float CinderHoundChargeDecay = 5.2f;
    private const double CinderHoundChargeCooldown = 2.6;
    private const int CinderHoundChargeBonus = 3;

    private const float LatchSpeed = 2.15f;
    private const float LatchWakeRange = 3.6f;
    private const double LatchRevealSeconds = 0.55;
    private const double LatchAmbushWindow = 1.2;
    private const int LatchAmbushDamage = 11;
    private const int LatchDamage = 6;
    private const float LatchSleepRange = 13f;
    private const double LatchAlertSeconds = 6.0;

    private const float SnufferSpeed = 2.35f;
    private const int SnufferDamage = 4;
    private const float SnufferLightSenseRange = 16f;
    private const float SnufferEatRange = 1.6f;
    private const double SnufferEatCooldown = 1.1;
    private const double SnufferScanInterval = 0.8;
    private const int SnufferMaxCharge = 12;

    private const float StormcallerSpeed = 2f;
    private const float StormcallerStandoff = 9f;
    private const float StormcallerStrikeRange = 17f;
    private const double StormcallerWindup = 1.35;
    private const double StormcallerStrikeCooldown = 4.2;
    private const float StormcallerStrikeRadius = 2.6f;
    private const int StormcallerStrikeDamage = 9;
    private const double StormcallerMeltInterval = 0.50;
    private const int StormcallerMeltDamage = 6;

    private const float QuillWalkSpeed = 1.5f;
    private const float QuillFleeSpeed = 4.6f;
    private const float QuillSenseRange = 26f;
    private const double QuillAlarmSeconds = 5.0;
    private const float GlimmerLightFleeRange = 11f;
    private const double GlimmerLightScanInterval = 1.1;
    private const int GlimmerSchoolSize = 6;
    private const int GlimmerMinDepth = 9;
    private const int GlimmerMaxSchools = 3;

    private const float DraybeastWalkSpeed = 1.2f;
    private const float DraybeastFollowSpeed = 3.4f;
    private const float DraybeastFollowStop = 3f;
    public const double DraybeastLeadSeconds = 3.0;

    // Deepmaw: circles its target and commits to a charge after a windup.
    public const int DeepmawSpawnDepth = 6;
    private const float DeepmawAggro = 26f;
    private const float DeepmawCruise = 3.4f;
    private const float DeepmawPatrol = 1.8f;
    private const float DeepmawChargeSpeed = 14f;
    private const float DeepmawCircleRadius = 7.5f;
    private const float DeepmawCircleTighten = 0.55f;
    private const float DeepmawStrikeRange = 12f;
    private const double DeepmawWindup = 0.70;
    private const double DeepmawChargeCooldown = 3.2;
    private const double DeepmawChargeTimeout = 2.2;
    private const float DeepmawReach = 1.7f;
    private const int DeepmawDamage = 9;
    private const float DeepmawShove = 12f;

    public const double CatUpsetSeconds = 4.5;
    private const float CatNoticeRange = 8f;
    private const float CatBegDistance = 1.8f;
    private const float CatWalkSpeed = 1.35f;
    private const float CatFleeSpeed = 2.1f;
    private double nextWildlifeRestore;

    /// <summary>
    /// Shared by every spawn roll, so the order of spawn calls decides every later angle, distance,
    /// species and brute roll for a given seed.
    /// </summary>
    private readonly Random rng;

    // Whether mobs may break blocks to advance.
    private bool allowMobBlockBreak;

    private double nextGuardRespawn;

    private double lastTickTime;

    private int npcCount;

    private const float MinAmbientAnimalSpacing = 10f;

    /// <summary>
    /// A squared distance: a new hostile must stand at least 8 blocks from every existing mob of
    /// any species, in both the cavern and night paths.
    /// </summary>
    private const float HostileSpawnSpacingSq = 64f;

    private const float WildlifeSimulationRange = 192f;

    /// <summary>
    /// SpawnNightNear rejects spots nearer than 14 blocks, and IsHiddenFromObserver treats anything
    /// within 14 as visible, whatever lies between.
    /// </summary>
    private const float RegionalSpawnMinDistance = 14f;
    private const float RegionalSpawnMaxDistance = 30f;
    private const float PlayerRegionalSpawnMinDistance = 30f;
    private const float PlayerRegionalSpawnMaxDistance = 48f;

    private const float DuneSifterSpeed = 3.7f;
    private const float DuneSifterSense = 23f;
    private const float DuneSifterPrimeRange = 2.8f;
    private const double DuneSifterTelegraph = 0.68;
    private const double DuneSifterExposedSeconds = 2.4;
    private const int DuneSifterDamage = 8;
    private const float BellwetherSpeed = 1.65f;
    private const float BellwetherSense = 18f;
    private const float BellwetherPulseRadius = 11f;
    private const double BellwetherWindup = 1.35;
    private const double BellwetherCooldown = 6.5;
    private const int BellwetherHealing = 9;
    private const float ThreshhareSpeed = 3.8f;
    private const float ThreshhareCropSense = 11f;
    private const float ThreshhareCatSense = 9f;
    private const double ThreshhareScanInterval = 1.0;
    private const double ThreshhareCarrySeconds = 18.0;
    private const float BramblehartSpeed = 2.7f;
    private const float BramblehartSense = 21f;
    private const float BramblehartSlamRange = 2.6f;
    private const double BramblehartSlamWindup = 0.9;
    private const int BramblehartDamage = 8;
    private const double BramblehartAngerSeconds = 20.0;
    private const double BramblehartBlessingCooldown = 60.0;

    private const float RimehornApproachSpeed = 2.4f;
    private const float RimehornChargeSpeed = 12.5f;
    private const float RimehornDownhillChargeSpeed = 15.5f;
    private const double RimehornTelegraph = 0.82;
    private const double RimehornChargeDuration = 1.7;
    private const double RimehornStunSeconds = 1.35;
    private const int RimehornDamage = 7;
    private const double SeamnoseProspectSeconds = 15.0;
    private const float SeamnoseOreSense = 12f;
    private const float RookFlightSpeed = 4.3f;
    private const float RookLootSense = 14f;
    private const double RookScanInterval = 1.1;
    private const double RookCarrySeconds = 12.0;

    private const float SecondWaveSpawnMinDistance = 14f;
    private const float SecondWaveSpawnMaxDistance = 30f;
    private const float ForwardSecondWaveSpawnMinDistance = 22f;
    private const float ForwardSecondWaveSpawnMaxDistance = 40f;
    private const float SecondWaveInteractRange = 5f;
    private const int SunscaleMaxCharge = 5;
    private const double SunscaleChargeInterval = 4.0;
    private const double SunscaleFlashWindup = 0.80;
    private const int SunscaleFlashDamage = 2;
    private const double KilnbackSmeltSeconds = 6.0;
    private const float KilnbackLavaSense = 5f;
    private const float EchojawSense = 22f;
    // Per-tick motion has to exceed physics jitter before Echojaw feels a
    // player move.
    private const float EchojawMotionThresholdSq = 0.025f;
    private const double EchojawMotionMemory = 1.25;
    private const double EchojawSampleInterval = 0.16;
    private const double EchojawTelegraph = 0.62;
    private const float EchojawLungeSpeed = 11.5f;
    private const int EchojawDamage = 7;
    private const float CairnhandSense = 24f;
    private const float CairnhandAmmoSense = 5f;
    private const double CairnhandWindup = 1.10;
    private const int CairnhandRockDamage = 6;
    private const float MiregraftLivestockSense = 14f;
    private const double MiregraftDrainInterval = 2.0;
    private const int MiregraftDrain = 2;
    private const int AirloomMaxCharge = 5;
    private const float AirloomBreathAmount = 6f;
    private const double AirloomTransferCooldown = 4.0;
    private const double AirloomSurfaceChargeInterval = 2.5;
    private const int FrostlaceFreezeLimit = 6;
    private const int TillermothGrowthLimit = 8;
    private const float HushowlSense = 23f;
    private const double HushowlWindup = 0.90;
    private const double HushowlCooldown = 4.2;
    private const int HushowlDamage = 1;
    private const float BroodbloomSense = 22f;
    private const double BroodbloomWindup = 1.50;
    private const double BroodbloomCooldown = 10.0;
    private const int BroodbloomMeleeDamage = 4;

    /// <summary>
    /// Ids only grow, so a value read before a batch of spawns marks the lowest id that batch can
    /// create.
    /// </summary>
    internal int NextMobId => nextId;

    /// <summary>
    /// Stamps the time on every mob whose id lies between firstId and the current counter; ids no
    /// longer in the dictionary are skipped by TryGetValue.
    /// </summary>
    internal void MarkNaturalSpawns(int firstId, double time) {
        for (int id = firstId; id < nextId; id++) {
            if(mobs.TryGetValue(id, out Mob mob))
                mob.NaturalSpawnTime = time;
        }
    }

    /// <summary>
    /// Each Mob's Id always equals its key, because every spawn path writes mobs[nextId] with Id =
    /// nextId and then increments.
    /// </summary>
    private readonly Dictionary<int, Mob> mobs = new();
    private readonly Dictionary<int, Arrow> arrows = new();
    /// <summary>
    /// Highest alarm level already acted on for each castle, keyed by the packed anchor coordinates
    /// built in EscalateFortressAlarm.
    /// </summary>
    private readonly Dictionary<long, int> fortressAlarmLevels = new();
    private readonly List<Vector3> explosions = new();
    private readonly List<(int x, int y, int z, BlockType was)> brokenBlocks = new();

    // Mob blasts keep the blocks they actually removed.
    private readonly List<MobExplosionSalvage> explosionSalvage = new();

    // Mobs parked outside the simulated area, bucketed by region.
    private readonly Dictionary<(int x, int z), List<Mob>> parkedMobs = new();

    // Monotonic — never reset across LoadState, or a fresh spawn could reuse
    // an id that is already parked and collide on restore.
    private int nextId = 1;

    private int nextArrowId = 1;

    /// <summary>
    /// SpawnInChunk checks this against every live mob standing in the chunk, passive or hostile.
    /// </summary>
    public int MaxPerChunk = 8;

    // Natural spawn budget, split by class.
    public int MaxNaturalMobs = 272;

    public int MaxPassiveAnimals = 176;

    public int MaxAmbientWildlife = 112;

    public int MaxLegacyPassiveAnimals = 64;

    public int MaxHostileMobs = 96;

    public int MaxAmbientPerSpecies = 18;

    // Wildlife farther than this from every player is parked and restored
    // when someone comes back.
    internal float WildlifeRestoreRange { private get; set; } = WildlifeSimulationRange;

    private int RegionalMobCap = 22;

    private readonly Queue<(Vector3 position, ItemType item, int amount)> releasedMobLoot = new();
    private readonly HashSet<int> changedDropPileIds = new();

    private int SecondWaveMobCap = 14;

    private readonly Queue<(int id, float amount)> airloomBreaths = new();
    private readonly Queue<Vector3> secondWaveDeferredSpiders = new();

    /// <summary>
    /// With a given seed and the same call order, every spawn roll repeats. Caps, when given,
    /// overwrite all default limits at once.
    /// </summary>
    public MobManager(int seed, bool allowMobBlockBreak = true, MobCaps? caps = null) {
        rng = new Random(seed);
        this.allowMobBlockBreak = allowMobBlockBreak;
        if (caps is not null) ApplyCaps(caps);
    }

    /// <summary>
    /// Copies every limit from the caps object, including the private regional and second-wave
    /// caps.
    /// </summary>
    private void ApplyCaps(MobCaps caps) {
        MaxPerChunk = caps.MaxPerChunk;
        MaxNaturalMobs = caps.MaxNaturalMobs;
        MaxPassiveAnimals = caps.MaxPassiveAnimals;
        MaxAmbientWildlife = caps.MaxAmbientWildlife;
        MaxLegacyPassiveAnimals = caps.MaxLegacyPassiveAnimals;
        MaxHostileMobs = caps.MaxHostileMobs;
        MaxAmbientPerSpecies = caps.MaxAmbientPerSpecies;
        SecondWaveMobCap = caps.SecondWaveMobCap;
        RegionalMobCap = caps.RegionalMobCap;
    }

    public IReadOnlyDictionary<int, Mob> Mobs => mobs;

    public bool AllowMobBlockBreak {
        get => allowMobBlockBreak;
        set => allowMobBlockBreak = value;
    }
    public IReadOnlyDictionary<int, Arrow> Arrows => arrows;

    public IReadOnlyList<Vector3> Explosions => explosions;

    public IReadOnlyList<(int x, int y, int z, BlockType was)> BrokenBlocks => brokenBlocks;

    public IReadOnlyList<MobExplosionSalvage> ExplosionSalvage => explosionSalvage;

    public int Count => mobs.Count;

    /// <summary>
    /// Counts parked mobs too, so a manager holding only parked wildlife still reports entities.
    /// </summary>
    internal bool HasEntities => mobs.Count > 0 || parkedMobs.Count > 0;

    public int NpcCount => npcCount;

    private int NaturalCount => mobs.Count - npcCount;

    internal System.Func<Vector3, bool>? WildlifeObserved { private get; set; }

    // Lets the host veto natural spawns at a position.
    internal System.Func<Vector3, bool>? NaturalSpawnAllowed { private get; set; }

    /// <summary>
    /// With no host callback set, every position is allowed.
    /// </summary>
    bool CanPlaceNaturalMob(Vector3 pos) => NaturalSpawnAllowed?.Invoke(pos) ?? true;

    /// <summary>
    /// Uses a uniform angle at a fixed radius and floors the result to a block column. For example,
    /// near at x 10.3, z 4.7 with distance 20 and angle 0 gives x = floor(30.3) = 30 and z =
    /// floor(4.7) = 4. The height is left to the caller.
    /// </summary>
    private void PickSpawnColumn(Vector3 near, float distance, out int x, out int z) {
        double angle = rng.NextDouble() * System.Math.PI * 2.0;
        x = (int)System.Math.Floor(near.X + System.Math.Cos(angle) * distance);
        z = (int)System.Math.Floor(near.Z + System.Math.Sin(angle) * distance);
    }
    /// <summary>
    /// Makes at most 32 attempts per requested mob, so count 2 allows 64 tries. It stops early once
    /// the chunk holds MaxPerChunk mobs, and rechecks that cap on every attempt because each
    /// success raises the count. When hiddenFrom is given, a spot the observer could see is
    /// skipped.
    /// </summary>
    public void SpawnInChunk(World world, int cx, int cz, int count, Vector3? hiddenFrom = null) {
        for (int attempts = 0, spawned = 0; attempts < count * 32 && spawned < count; attempts++) {
            if (CountInChunk(world, cx, cz) >= MaxPerChunk)
                break;
            if (!TryFindMajorCavernSpawn(world, cx, cz, out int x, out int yFloor, out int z, out int yStand)) continue;
            // The mob stands at the centre of the column at the floor height from the cavern
            // search. The gap between the stand and floor heights is what RollWeapon receives.
            Vector3 p = new(x + 0.5f, yFloor, z + 0.5f);
            if (!CanPlaceNaturalMob(p)) continue;
            if (hiddenFrom is { } o && !IsHiddenFromObserver(world, p, o)) continue;
            bool overlapping = mobs.Values.Any(m =>
                Vector3.DistanceSquared(m.Pos, p) < HostileSpawnSpacingSq);
            if (overlapping) continue;
            Spawn(p, RollWeapon(yStand - yFloor), false);
            spawned++;
        }
    }

    // Half the rolls land in the near band, the rest 56 to 128 blocks out.
    private float RollWildlifeSpawnDistance(float nearStart, float nearEnd) =>
        rng.Next(2) == 0
            ? nearStart + (float)rng.NextDouble() * (nearEnd - nearStart)
            : 56f + (float)rng.NextDouble() * 72f;

    /// <summary>
    /// First caps the request by HostileRoom, so with a full hostile budget it returns without
    /// drawing from the RNG. Each of at most 48 attempts rolls a distance. The near band starts at
    /// 26 when a direction is given and at SnufferLightSenseRange, 16, otherwise, and always ends
    /// at 54; the other half of the rolls land 56 to 128 blocks out.
    /// </summary>
    public void SpawnNightNear(World world, Vector3 near, int count,
        Vector3? preferredDirection = null) {
        count = Math.Min(count, HostileRoom);
        if (count <= 0) return;
        for (int attempts = 0, spawned = 0; attempts < 48 && spawned < count; attempts++) {
            float distance = RollWildlifeSpawnDistance(
                preferredDirection.HasValue ? 26f : SnufferLightSenseRange,
                54f);
            PickSpawnColumn(near, distance, out int x, out int z);
            var (cx, cz) = world.ChunkOf(x, z);
            // Columns in chunks the World does not return are skipped and use up an attempt.
            if (world.GetChunk(cx, cz) is null) continue;
            // A surface spot counts only when the open-air search succeeds and its top is at most
            // 12 blocks above the player's feet. For a player at y 64, a top of 77 sends the
            // attempt to the cavern search.
            bool surface = TryOpenAirSurfaceSpawn(world, x, z, out int surfaceTop) &&
                           surfaceTop <= near.Y + 12f;
            // On the cavern fallback, x, z and surfaceTop are overwritten with a cavern column
            // anywhere in the same chunk, so the final spot can differ from the rolled column.
            int stand = surfaceTop;
            if (!surface && !TryFindMajorCavernSpawn(world, cx, cz, out x, out surfaceTop, out z, out stand))
                continue;
            Vector3 p = new(x + 0.5f, surfaceTop, z + 0.5f);
            // The 14-block minimum is checked after the fallback because the cavern column can
            // land nearer the player than the rolled distance.
            if (!CanPlaceNaturalMob(p) ||
                Vector3.DistanceSquared(p, near) < RegionalSpawnMinDistance * RegionalSpawnMinDistance)
                continue;

            // Surface spots need block light below 8. Cavern spots instead need the player's line
            // of sight to be blocked.
            if (surface ? world.GetBlockLight(x, surfaceTop, z) >= 8 :
                    !IsHiddenFromObserver(world, p, near)) continue;
            bool overlapping = mobs.Values.Any(m =>
                Vector3.DistanceSquared(m.Pos, p) < HostileSpawnSpacingSq);
            if (overlapping) continue;
            // One roll of five. A 0 gives a Hollow, but only on the surface. A 1 gives a Spider.
            // Anything else, including a 0 underground, gives a plain armed mob, so underground
            // spawns are 1 in 5 Spider and 4 in 5 armed.
            int roll = rng.Next(5);
            if (roll == 0 && surface)
                Spawn(p, MobSpecies.Hollow, HealthFor(MobSpecies.Hollow), nightSpawn: true);
            else if (roll == 1)
                Spawn(p, MobSpecies.Spider, HealthFor(MobSpecies.Spider), nightSpawn: true);
            else Spawn(p, RollWeapon(stand - surfaceTop), nightSpawn: true);
            // Both Spawn overloads used here store at nextId and then increment, so nextId - 1 is
            // the mob just added.
            mobs[nextId - 1].RoamingSpawn = true;
            spawned++;
        }
    }

    /// <summary>
    /// Anything within 14 blocks counts as visible. Otherwise it casts from the observer's eye,
    /// 1.55 above the feet, to two points on the spawn, 1.05 and 1.65 up. Blocked must hold for
    /// both rays, so cover that hides only the lower point still fails the check.
    /// </summary>
    private static bool IsHiddenFromObserver(World world, Vector3 spawnFeet, Vector3 observerFeet) {
        if (Vector3.Distance(spawnFeet, observerFeet) < RegionalSpawnMinDistance) return false;
        Vector3 eye = observerFeet + new Vector3(0, 1.55f, 0);
        Vector3 head = spawnFeet + new Vector3(0, 1.05f, 0);
        Vector3 body = spawnFeet + new Vector3(0, 1.65f, 0);
        return Blocked(world, eye, head) && Blocked(world, eye, body);
    }

    /// <summary>
    /// Scans every live mob in the dictionary, so each SpawnInChunk attempt costs time in
    /// proportion to the mob count. Parked mobs are not counted.
    /// </summary>
    private int CountInChunk(World world, int cx, int cz) {
        int n = 0;
        foreach (var m in mobs.Values) {
            var (mcx, mcz) = world.ChunkOf(m.Pos.X, m.Pos.Z);
            if (mcx == cx && mcz == cz) n++;
        }
        return n;
    }

    /// <summary>
    /// A single brute roll per call sets both the Brute flag and the health, which is therefore 30
    /// or 50. Species is left at its default.
    /// </summary>
    private void Spawn(Vector3 pos, ItemType held, bool nightSpawn) {
        bool brute = rng.NextDouble() < BruteSpawnChance;
        int hp = MobHealth + (brute ? BruteHealthBonus : 0);
        mobs[nextId] = new Mob {
            Id = nextId,
            Pos = pos,
            Health = hp,
            MaxHealth = hp,
            Held = held,
            NightSpawn = nightSpawn,
            Brute = brute,
        };
        nextId++;
    }

    /// <summary>
    /// Retired species return without storing anything or using up an id.
    /// </summary>
    private void Spawn(Vector3 pos, MobSpecies species, int health, bool nightSpawn) {
        if (IsRetiredSpecies(species)) return;
        SpawnTracked(pos, species, health, nightSpawn);
    }

    private static bool IsRetiredSpecies(MobSpecies species) =>
        species == MobSpecies.Quill || species == MobSpecies.Glimmer;

    /// <summary>
    /// Returns the new id to the caller. Spiders are given a Club as their held item; every other
    /// species holds nothing.
    /// </summary>
    private int SpawnTracked(Vector3 pos, MobSpecies species, int health, bool nightSpawn) {
        int t = nextId;
        mobs[t] = new Mob {
            Id = t,
            Pos = pos,
            Health = health,
            MaxHealth = health,
            Species = species,
            NightSpawn = nightSpawn,
            Held = species == MobSpecies.Spider ? ItemType.WoodSword : ItemType.None,
        };
        nextId++;
        return t;
    }

    /// <summary>
    /// Only a keep chunk gets a warden, and only one per castle: any live warden in the dictionary
    /// standing in the same castle stops a second. The warden always has 180 health, a Mace and the
    /// brute flag.
    /// </summary>
    public void SpawnCastleWarden(World world, int cx, int cz) {
        if (!world.IsCastleKeepChunk(cx, cz)) return;
        foreach (var m in mobs.Values)
            if (m.Warden && world.IsSameCastle(m.Pos, cx, cz)) return;
        var pos = world.CastleWardenPosition(cx, cz);
        mobs[nextId] = new Mob {
            Id = nextId,
            Pos = pos,
            Health = 180,
            MaxHealth = 180,
            Held = ItemType.IronSword,
            Brute = true,
            Warden = true,
        };
        nextId++;
    }

    /// <summary>
    /// Runs only for the keep chunk of a captured castle. Every boss from World.FortressWardens is
    /// attempted, and KingVarrik is added once the World reports the wardens defeated. Repeat calls
    /// add nothing already present, because SpawnFortressBoss skips bosses that are defeated or
    /// still alive in the same castle.
    /// </summary>
    public void SpawnDungeonCaptain(World world, int cx, int cz) {
        if (!world.IsCastleKeepChunk(cx, cz) || !world.IsCastleCaptured(cx, cz)) return;
        foreach (var boss in World.FortressWardens()) SpawnFortressBoss(world, cx, cz, boss);
        if (world.AreFortressWardensDefeated(cx, cz)) SpawnFortressBoss(world, cx, cz,
            FortressBossKind.KingVarrik);
    }

    /// <summary>
    /// Each profile tuple holds, in order: boss species, boss held item, brute flag, boss health,
    /// the x and z passed to FortressPosition for the guard, guard species and guard held item.
    /// </summary>
    private void SpawnFortressBoss(World world, int cx, int cz, FortressBossKind boss) {
        if (world.IsFortressBossDefeated(cx, cz, boss)) return;
        foreach (var candidate in mobs.Values)
            if (candidate.FortressBoss == boss && world.IsSameCastle(candidate.Pos, cx, cz))
                return;
        var profile = boss switch {
            FortressBossKind.BuriedForeman => (MobSpecies.Zombie, ItemType.IronPickaxe, true, 120, 5, 9, MobSpecies.Hollow, ItemType.None),
            FortressBossKind.GateWarden => (MobSpecies.Zombie, ItemType.IronAxe, true, 130, BruteHealthBonus, 5,
                MobSpecies.Zombie, ItemType.WoodSword),
            FortressBossKind.Drillmaster => (MobSpecies.Zombie, ItemType.IronSword, true, 115, 35, LatchAmbushDamage,
                MobSpecies.Zombie, ItemType.IronSword),
            FortressBossKind.Jailer => (MobSpecies.Marksman, ItemType.None, false, 125, LatchAmbushDamage, 27,
                MobSpecies.Hollow, ItemType.None),
            FortressBossKind.FallenStandardBearer => (MobSpecies.Zombie, ItemType.WoodSword, true, 110,
                BruteHealthBonus, 25, MobSpecies.Zombie, ItemType.StoneAxe),
            FortressBossKind.LivingArsenal => (MobSpecies.Arsenal, ItemType.None, false, 145,
                35, 26, MobSpecies.Latch, ItemType.None),
            FortressBossKind.Forgemaster => (MobSpecies.Forger, ItemType.None, false, 155,
                5, 41, MobSpecies.GlowRig, ItemType.None),
            FortressBossKind.AshenSeer => (MobSpecies.Umbra, ItemType.None, false, 135,
                35, 41, MobSpecies.GaslampStalker, ItemType.None),
            FortressBossKind.KingVarrik => (MobSpecies.Zombie, ItemType.IronAxe, true, 240,
                BruteHealthBonus, 39, MobSpecies.Zombie, ItemType.IronAxe),
            _ => (MobSpecies.Zombie, ItemType.StoneAxe, true, 100,
                BruteHealthBonus, BruteHealthBonus, MobSpecies.Zombie, ItemType.None),
        };
        var pos = world.FortressBossPosition(cx, cz, boss);
        // Only KingVarrik is marked Captain, and every boss records its kind in FortressBoss,
        // which the duplicate check above matches on.
        mobs[nextId] = new Mob {
            Id = nextId, Pos = pos, Health = profile.Item4, MaxHealth = profile.Item4,
            Species = profile.Item1, Held = profile.Item2, Brute = profile.Item3,
            Captain = boss == FortressBossKind.KingVarrik, FortressBoss = boss
        };
        nextId++;
        // Exactly one guard comes with each boss. A Warrior guard gets a fixed 50 health; other
        // species take HealthFor.
        var guard = world.FortressPosition(cx, cz, profile.Item5, profile.Item6);
        int guardHp = profile.Item7 == MobSpecies.Zombie ? 50 : HealthFor(profile.Item7);
        // A GateAuger guard starts Dormant, and only KingVarrik's guard is a brute.
        mobs[nextId] = new Mob {
            Id = nextId, Pos = guard, Health = guardHp, MaxHealth = guardHp, Species = profile.Item7, Held = profile.Rest.Item1,
            Brute = boss == FortressBossKind.KingVarrik,
            Dormant = profile.Item7 == MobSpecies.Latch
        };
        nextId++;
    }

    /// <summary>
    /// The level follows defeated wardens: 0 for none, 1 from one, 2 from three, 3 from six or
    /// more. It only rises. A castle with no anchor returns 0, and a level at or below the recorded
    /// one returns the recorded level without spawning. Jumping from 0 to 2 in one call spawns only
    /// the level 2 reserves, not the level 1 pair.
    /// </summary>
    public int EscalateFortressAlarm(World world, int cx, int cz) {
        if (!world.TryGetCastleAnchorCoordinates(cx, cz, out int ax, out int az)) return 0;
        int wardens = world.FortressWardensDefeatedCount(ax, az);
        int level = wardens >= 6 ? 3 : wardens >= 3 ? 2 : wardens >= 1 ? 1 : 0;
        // Puts the anchor x in the high 32 bits and z, read as unsigned, in the low bits, so a
        // negative z cannot spread sign bits over x. For example, ax 1 and az -1 give 0x1FFFFFFFF.
        long key = ((long)ax << 32) ^ (uint)az;
        fortressAlarmLevels.TryGetValue(key, out int recorded);
        if (level <= recorded) return recorded;
        fortressAlarmLevels[key] = level;
        // Each level adds two reserves at fixed castle positions. Level 0 never reaches this
        // switch, because the recorded level is at least 0 and the check above returns first.
        var reserves = level switch {
            1 => new (int x, int z, ItemType held)[] { (12, 8, ItemType.StoneAxe), (6, LatchAmbushDamage, ItemType.WoodSword) },
            2 => new (int x, int z, ItemType held)[] { (BruteHealthBonus, BruteHealthBonus, ItemType.WoodSword), (28, 26, ItemType.IronSword) },
            _ => new (int x, int z, ItemType held)[] { (12, 39, ItemType.StoneAxe), (36, 39, ItemType.WoodSword) }
        };
        foreach (var std in reserves) {
            var pos = world.FortressPosition(ax, az, std.x, std.z);
            // Reserves have 55 health, and any reserve not holding a Club is a brute, so level 1
            // brings one brute with an Axe and one plain mob with a Club.
            mobs[nextId] = new Mob {
                Id = nextId, Pos = pos, Held = std.held,
                Health = 55, MaxHealth = 55, Brute = std.held != ItemType.WoodSword
            };
            nextId++;
        }
        // Returns the level that was just reached, which is always higher than the level recorded
        // before this call.
        return level;
    }
}
