/*
 * The species table and the population rules every spawner checks: spawn health, body size,
 * which species count as passive, the hostile, passive and per-species counts behind the caps,
 * the ambient and farm-animal refill, castle guards with their respawn, and what a dead mob or a
 * fortress boss leaves behind.
 */
using System.Numerics;

namespace Alritix;

public partial class MobManager
{
    private const double GuardRespawnSeconds = 60.0;

    /// <summary>Fortress-local posts of a captured castle's dungeon guards, by the ladder down.</summary>
    private static readonly (int x, int z)[] DungeonGuardPosts = [(5, 5), (10, 9)];

    /// <summary>Anchor chunk of every castle that has guards, and whether they stand in its dungeon.</summary>
    private readonly HashSet<(int anchorX, int anchorZ, bool dungeonLevel)> guardedCastles = new();

    /// <summary>
    /// Ambient species take their profile's health, SporeProwler its constant, the Hollow the 90
    /// that SpawnHollowAt gives it; plain armed kinds have MobHealth.
    /// </summary>
    private static int HealthFor(MobSpecies species) => AmbientWildlife.Get(species)?.Health ?? species switch
    {
        MobSpecies.SporeProwler => SporeProwlerHealth,
        MobSpecies.Hollow => 90,
        MobSpecies.MountainEagle => 100,
        MobSpecies.MountainEagleNest => 36,
        MobSpecies.Shardback or MobSpecies.Bramblehart or MobSpecies.Cairnhand => 60,
        MobSpecies.Draybeast or MobSpecies.Deepmaw or MobSpecies.Wayfarer or MobSpecies.Latch
            or MobSpecies.Stormcaller or MobSpecies.Bellwether or MobSpecies.Rimehorn or MobSpecies.Broodbloom => 40,
        MobSpecies.Spider or MobSpecies.SiegeGnawer or MobSpecies.Ashwing or MobSpecies.Snuffer or MobSpecies.SheepHerder
            or MobSpecies.CinderHound or MobSpecies.Seamnose or MobSpecies.Sunscale or MobSpecies.Echojaw
            or MobSpecies.Miregraft or MobSpecies.Kilnback or MobSpecies.Hushowl or MobSpecies.Elio => 20,
        MobSpecies.Pig or MobSpecies.Cow or MobSpecies.Cat or MobSpecies.Rook or MobSpecies.Airloom
            or MobSpecies.Frostlace or MobSpecies.Tillermoth => 10,
        MobSpecies.Sheep or MobSpecies.Quill or MobSpecies.Threshhare => 8,
        MobSpecies.Bird or MobSpecies.Fish or MobSpecies.Glimmer => 4,
        _ => MobHealth,
    };

    /// <summary>Ambient species use their body table; every other mob is 0.32 half-width and 1.8 tall.</summary>
    public static void TargetDimensions(MobSpecies species, out float radius, out float height)
    {
        bool ambient = AmbientWildlife.IsAmbient(species);
        radius = ambient ? AmbientWildlife.BodyWidth(species) * 0.5f : 0.32f;
        height = ambient ? AmbientWildlife.BodyHeight(species) : 1.8f;
    }

    /// <summary>
    /// Passive kinds never pick targets and count against MaxPassiveAnimals: livestock, every ambient
    /// species, the tame helpers and the second-wave kinds that never attack a player.
    /// </summary>
    private static bool IsPassive(MobSpecies species) => AmbientWildlife.IsAmbient(species) || species is
        MobSpecies.Pig or MobSpecies.Sheep or MobSpecies.Cow or MobSpecies.Bird or MobSpecies.Fish or MobSpecies.Cat
        or MobSpecies.SheepHerder or MobSpecies.Draybeast or MobSpecies.Quill or MobSpecies.Glimmer or MobSpecies.Threshhare
        or MobSpecies.Seamnose or MobSpecies.Rook or MobSpecies.Kilnback or MobSpecies.Miregraft or MobSpecies.Airloom
        or MobSpecies.Frostlace or MobSpecies.Tillermoth or MobSpecies.Sapling or MobSpecies.MobKeg or MobSpecies.RayWyck;

    private static bool IsTerracotta(BlockType block) => block is >= BlockType.Terracotta and <= BlockType.TerracottaBlack;

    private int CountPassiveMobs() => mobs.Values.Count(m => !m.IsNpc && IsPassive(m.Species));

    private int CountNonAmbientPassiveMobs() =>
        mobs.Values.Count(m => !m.IsNpc && IsPassive(m.Species) && !AmbientWildlife.IsAmbient(m.Species));

    private int CountSpecies(MobSpecies species) => mobs.Values.Count(m => !m.IsNpc && m.Species == species);

    /// <summary>How many more hostiles may spawn: MaxHostileMobs less the live ones, never beyond the natural budget.</summary>
    private int HostileRoom => Math.Max(0, Math.Min(
        MaxHostileMobs - mobs.Values.Count(m => !m.IsNpc && !IsPassive(m.Species)), MaxNaturalMobs - NaturalCount));

    /// <summary>
    /// Refills wildlife around a player until count animals are placed or the natural or passive cap
    /// is reached. Half the picks are an ambient species that fits the column's biome, time and
    /// weather, spawned as a group; the others, and all of them once MaxAmbientWildlife is full,
    /// are a pig, sheep or cow on grass while MaxLegacyPassiveAnimals allows.
    /// </summary>
    public void SpawnAnimalsNear(World world, Vector3 near, int count, Vector3? preferredDirection = null)
    {
        for (int attempts = 0, spawned = 0; attempts < count * 8 && spawned < count; attempts++)
        {
            int passive = CountPassiveMobs(), legacy = CountNonAmbientPassiveMobs();
            if (NaturalCount >= MaxNaturalMobs || passive >= MaxPassiveAnimals) return;
            float distance = RollWildlifeSpawnDistance(preferredDirection.HasValue ? 26f : MinAmbientAnimalSpacing * 2f, 54f);
            PickSpawnColumn(near, distance, out int x, out int z);
            var (cx, cz) = world.ChunkOf(x, z);
            if (world.GetChunk(cx, cz) is null) continue;
            BiomeType biome = world.GetBiomeAt(x, z);
            var fitting = AmbientWildlife.Profiles.Where(p => p.Fits(biome) && p.IsActive(world.Daylight)
                && (!p.NeedsPrecipitation || world.Weather.HasPrecipitation)).ToList();
            bool ambient = fitting.Count > 0 && passive - legacy < MaxAmbientWildlife
                && (rng.Next(2) == 0 || legacy >= MaxLegacyPassiveAnimals);
            if (ambient)
            {
                var profile = fitting[rng.Next(fitting.Count)];
                if (!TryAmbientSpawnPosition(world, profile, x, z, out var first) || !CanPlaceNaturalMob(first)
                    || HasPassiveAnimalWithin(first, MinAmbientAnimalSpacing)) continue;
                int group = profile.GroupMin + rng.Next(profile.GroupMax - profile.GroupMin + 1);
                // Companions try neighbouring columns; the group stops at any full cap.
                for (int i = 0; i < group && spawned < count; i++)
                {
                    if (NaturalCount >= MaxNaturalMobs || CountPassiveMobs() >= MaxPassiveAnimals
                        || CountSpecies(profile.Species) >= MaxAmbientPerSpecies) break;
                    var pos = first;
                    if (i > 0 && (!TryAmbientSpawnPosition(world, profile, x + rng.Next(-2, 3), z + rng.Next(-2, 3), out pos)
                        || !CanPlaceNaturalMob(pos))) continue;
                    Spawn(pos, profile.Species, HealthFor(profile.Species), false);
                    spawned++;
                }
                continue;
            }
            if (legacy >= MaxLegacyPassiveAnimals) continue;
            if (!TryOpenAirSurfaceSpawn(world, x, z, out int y) || world.GetBlock(x, y - 1, z) != BlockType.Grass) continue;
            var grass = new Vector3(x + 0.5f, y, z + 0.5f);
            if (!CanPlaceNaturalMob(grass) || HasPassiveAnimalWithin(grass, MinAmbientAnimalSpacing)) continue;
            var livestock = rng.Next(3) switch { 0 => MobSpecies.Pig, 1 => MobSpecies.Sheep, _ => MobSpecies.Cow };
            Spawn(grass, livestock, HealthFor(livestock), false);
            spawned++;
        }
    }

    /// <summary>
    /// Posts guards at the castle holding chunk (cx, cz): in its dungeon when dungeonLevel, else
    /// beside the keep's warden post. A castle that still has a guard gets none unless respawn,
    /// which fills every post whose guard is gone. The castle is remembered for MaintainCastleGuards.
    /// </summary>
    public void SpawnCastleGuards(World world, int cx, int cz, bool dungeonLevel = false, bool respawn = false)
    {
        if (!world.TryGetCastleAnchorCoordinates(cx, cz, out int ax, out int az)) return;
        guardedCastles.Add((ax, az, dungeonLevel));
        var homes = dungeonLevel
            ? DungeonGuardPosts.Select(p => world.FortressPosition(ax, az, p.x, p.z)).ToArray()
            : [world.CastleWardenPosition(ax, az) + new Vector3(-3f, 0f, 0f), world.CastleWardenPosition(ax, az) + new Vector3(3f, 0f, 0f)];
        var manned = mobs.Values.Where(m => m.Guard).Select(m => m.GuardHome).ToHashSet();
        if (!respawn && homes.Any(manned.Contains)) return;
        foreach (var home in homes)
        {
            if (manned.Contains(home)) continue;
            mobs[nextId] = new Mob
            {
                Id = nextId, Pos = home, Health = 50, MaxHealth = 50, Held = ItemType.IronSword,
                Guard = true, GuardHome = home,
            };
            nextId++;
        }
    }

    /// <summary>Every GuardRespawnSeconds, refills the posts of each guarded castle whose guards died.</summary>
    public void MaintainCastleGuards(World world, double time)
    {
        if (time < nextGuardRespawn) return;
        nextGuardRespawn = time + GuardRespawnSeconds;
        foreach (var castle in guardedCastles.ToArray())
            SpawnCastleGuards(world, castle.anchorX, castle.anchorZ, castle.dungeonLevel, respawn: true);
    }

    /// <summary>The species' drops plus whatever the mob carried: a Threshhare's or Rook's loot, a Kilnback's ore.</summary>
    public static (ItemType Item, int Count)[] DeathDrops(Mob mob)
    {
        (ItemType, int)[] drops = mob.Species switch
        {
            MobSpecies.Pig => [(ItemType.RawPorkchop, 2)],
            MobSpecies.Sheep => [(ItemType.RawMutton, 1), (ItemType.WoolWhite, 1)],
            MobSpecies.Cow => [(ItemType.RawBeef, 2), (ItemType.Leather, 1)],
            MobSpecies.Spider => [(ItemType.String, 2), (ItemType.SpiderEye, 1)],
            MobSpecies.Skeleton => [(ItemType.Bone, 2), (ItemType.Arrow, 2)],
            MobSpecies.Zombie => [(ItemType.Bone, 1)],
            MobSpecies.Fish => [(ItemType.RawRiverFish, 1)],
            MobSpecies.Bee => [(ItemType.Honeycomb, 1)],
            _ => [],
        };
        return AddSecondWaveStateDrops(mob, AddCarriedLootToDrops(mob, drops));
    }

    /// <summary>Every warden leaves ingots; King Varrik also leaves the key to the dungeon vault.</summary>
    public static (ItemType Item, int Count)[] FortressBossDrops(FortressBossKind kind) => kind == FortressBossKind.KingVarrik
        ? [(ItemType.DungeonKey, 1), (ItemType.Diamond, 3), (ItemType.GoldIngot, 6)]
        : [(ItemType.IronIngot, 4), (ItemType.GoldIngot, 2)];
}
