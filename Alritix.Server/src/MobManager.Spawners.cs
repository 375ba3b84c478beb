/*
 * Picks spawn positions and places creatures around a point, always within the natural, passive
 * and hostile population caps. Ambient wildlife is routed by habitat to a water, surface, cave,
 * air or shore finder. Herd, school and covey spawners place a first mob and scatter companions
 * near it, while hostile spawners try many random columns and keep only spots hidden from the
 * observer. Breaking a hive tops up the nearby DrayBeast colony and alarms it. Saddling, loading
 * and leading act on one HollowDraybeast by id and only change fields on that mob.
 */
using System.Numerics;
using Alritix.Plugins;

namespace Alritix;

public partial class MobManager
{
	/// <summary>
	/// Each case returns false with pos set to Vector3.Zero when no fitting spot is found, so
	/// callers can simply try another column.
	/// </summary>
	private bool TryAmbientSpawnPosition(World world, WildlifeProfile profile, int wx, int wz, out Vector3 pos)
	{
		switch (profile.Habitat)
		{
			case WildlifeHabitat.Water:
				return TryWaterSpawn(world, wx, wz, out pos, AquaticRenderHeight(profile.Species));
			case WildlifeHabitat.WaterSurface:
				return TryWaterSurfaceSpawn(world, wx, wz, out pos);
			case WildlifeHabitat.Cave:
			{
				// The underground finder works per chunk, so the cave spot can lie anywhere in the
				// chunk holding (wx, wz), not only in that column.
				var (cx, cz) = world.ChunkOf(wx, wz);
				if (TryFindUndergroundSpawn(world, cx, cz, out int cwx, out int fy, out int cwz, out _))
				{
					pos = new Vector3(cwx + 0.5f, fy, cwz + 0.5f);
					return true;
				}
				pos = Vector3.Zero;
				return false;
			}
			case WildlifeHabitat.CaveAir:
			{
				var (cx, cz) = world.ChunkOf(wx, wz);
				if (TryFindUndergroundSpawn(world, cx, cz, out int ax, out int floorY, out int az, out _))
				{
					// Flying cave creatures hover 0.65 above the cave floor and are kept only if
					// that cell is clear for a flyer.
					pos = new Vector3(ax + 0.5f, floorY + 0.65f, az + 0.5f);
					if (IsBirdCellClear(world, pos.X, pos.Y, pos.Z)) return true;
				}
				pos = Vector3.Zero;
				return false;
			}
			case WildlifeHabitat.Air:
				// DrayBeast never uses the open-air path; it spawns only beside a honeycomb block.
				if (profile.Species == MobSpecies.Bee) return TryHoneycombSpawn(world, wx, wz, out pos);
				if (!TryOpenAirSurfaceSpawn(world, wx, wz, out int surface)) { pos = Vector3.Zero; return false; }
				// Butterflies and dragonflies hover 2 to 4 blocks above the surface (rng.Next(3)
				// gives 0..2), other flyers 4 to 9; for example, surface 70 and roost 6 gives
				// flightY 76.
				int roost = profile.Species == MobSpecies.Ribbonwing || profile.Species == MobSpecies.GlassDragonfly
					? 2 + rng.Next(3) : 4 + rng.Next(6);
				// Capped at 317 so the flyer stays inside the column's height range.
				int flightY = Math.Min(317, surface + roost);
				if (!IsBirdCellClear(world, wx + 0.5f, flightY, wz + 0.5f)) { pos = Vector3.Zero; return false; }
				// Dragonflies need water within 6 blocks sideways and from 2 below to 1 above the
				// surface.
				if (profile.Species == MobSpecies.GlassDragonfly && !HasWaterNearby(world, wx, surface, wz, 6))
				{ pos = Vector3.Zero; return false; }
				pos = new Vector3(wx + 0.5f, flightY, wz + 0.5f); return true;
			case WildlifeHabitat.Shore:
				if (!TryOpenAirSurfaceSpawn(world, wx, wz, out int shoreY) || !HasWaterNearby(world, wx, shoreY, wz, 6))
				{ pos = Vector3.Zero; return false; }
				pos = new Vector3(wx + 0.5f, shoreY, wz + 0.5f); return true;
			default:
				if (!TryOpenAirSurfaceSpawn(world, wx, wz, out int y)) { pos = Vector3.Zero; return false; }
				// The block under the open-air cell is the ground the animal would stand on.
				var below = world.GetBlock(wx, y - 1, wz);
				bool grassGround = below == BlockType.Grass || below == BlockType.Dirt || below == BlockType.Snow || below == BlockType.MossyCobblestone;
				bool sandGround = below is BlockType.Sand or BlockType.Sandstone or BlockType.SmoothSandstone or BlockType.Sand
					or BlockType.Sandstone or BlockType.SmoothSandstone;
				// Camels and scorpions need sand-type ground, armadillos and roadrunners accept
				// grass-type ground, red sand or terracotta, rabbits accept grass or sand, and
				// every other species needs grass-type ground.
				bool suitable = profile.Species switch
				{
					MobSpecies.Camel or MobSpecies.EmberScorpion => sandGround,
					MobSpecies.Dustroller or MobSpecies.Roadrunner => grassGround || below == BlockType.Sand || IsTerracotta(below),
					MobSpecies.Rabbit => grassGround || sandGround,
					_ => grassGround,
				};
				if (!suitable) { pos = Vector3.Zero; return false; }
				pos = new Vector3(wx + 0.5f, y, wz + 0.5f); return true;
		}
	}

	/// <summary>Searches outward for a honeycomb block and returns a clear cell beside it.</summary>
	private bool TryHoneycombSpawn(World world, int wx, int wz, out Vector3 pos)
	{
		// Only a band from 14 below to 8 above the column's surface is scanned, clamped to
		// -63..317.
		int surface = world.GetSurfaceHeight(wx, wz);
		int minY = Math.Max(-63, surface - 14), maxY = Math.Min(317, surface + 8);
		// A random starting side spreads spawns around the comb instead of always using +X first.
		int start = rng.Next(4);
		Vector3[] offsets = [new(1, 0, 0), new(-1, 0, 0), new(0, 0, 1), new(0, 0, -1)];
		// Rings grow by Chebyshev distance up to 8, so the nearest combs are found first; each
		// ring after 0 keeps only its border cells.
		for (int ring = 0; ring <= 8; ring++)
		for (int dx = -ring; dx <= ring; dx++)
		for (int dz = -ring; dz <= ring; dz++)
		{
			if (ring > 0 && Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
			int x = wx + dx, z = wz + dz;
			// Scanning from the top down means the highest comb in a column is tried first.
			for (int y = maxY; y >= minY; y--)
			{
				if (world.GetBlock(x, y, z) != BlockType.Honeycomb) continue;
				for (int k = 0; k < offsets.Length; k++)
				{
					// The & 3 wraps the index into 0..3; with start 2 and k 3 it picks offsets[1],
					// the -X side.
					var side = offsets[(start + k) & 3];
					// The cell beside the comb is offset 0.15 up from the comb's base and must
					// pass the flyer clearance check.
					var candidate = new Vector3(x + 0.5f + side.X, y + 0.15f, z + 0.5f + side.Z);
					if (!IsBirdCellClear(world, candidate.X, candidate.Y, candidate.Z)) continue;
					pos = candidate; return true;
				}
			}
		}
		pos = Vector3.Zero; return false;
	}

	private static bool TryWaterSurfaceSpawn(World world, int wx, int wz, out Vector3 pos)
	{
		// This evaluates to 63, and the scan covers y 63 down to 53.
		int top = Math.Min(63, 319 - 1);
		for (int y = top; y >= Math.Max(-63, top - 10); y--)
		{
			if (world.GetBlock(wx, y, wz) != BlockType.Water) continue;
			var above = world.GetBlock(wx, y + 1, wz);
			// require a non-water, non-solid block above so the mob sits on the surface
			if (above != BlockType.Water && !Blocks.IsSolidCollision(above))
			{ pos = new Vector3(wx + 0.5f, y + 0.78f, wz + 0.5f); return true; }
		}
		pos = Vector3.Zero; return false;
	}

	/// <summary>
	/// Checks a box reaching radius blocks sideways and from 2 below to 1 above wy; with radius 6
	/// that is up to 13 × 13 × 4 = 676 block reads.
	/// </summary>
	private static bool HasWaterNearby(World world, int wx, int wy, int wz, int radius)
	{
		for (int dx = -radius; dx <= radius; dx++)
		for (int dz = -radius; dz <= radius; dz++)
		for (int dy = -2; dy <= 1; dy++)
			if (world.GetBlock(wx + dx, wy + dy, wz + dz) == BlockType.Water) return true;
		return false;
	}

	/// <summary>
	/// Linear scan over every mob; the distance test is strict, so a mob exactly at distance does
	/// not count.
	/// </summary>
	private bool HasPassiveAnimalWithin(Vector3 pos, float distance)
	{
		float distanceSq = distance * distance;
		foreach (var m in mobs.Values)
			if (IsPassive(m.Species) && Vector3.DistanceSquared(m.Pos, pos) < distanceSq) return true;
		return false;
	}

	/// <summary>Places a herder on grass, then spawns a handful of sheep around it that follow it as their herd leader.</summary>
	public bool SpawnSheepHerderNear(World world, Vector3 near, Vector3? preferredDirection = null)
	{
		// Only one SheepHerder may exist at a time.
		foreach (var m in mobs.Values) if (m.Species == MobSpecies.SheepHerder) return false;
		// Needs room for 8 natural mobs and 7 passive ones, enough for the herder plus at most 6
		// sheep.
		if (NaturalCount > MaxNaturalMobs - 8) return false;
		int passiveCap = MaxPassiveAnimals - 7;
		if (CountPassiveMobs() > passiveCap) return false;
		int animalCap = MaxLegacyPassiveAnimals - 7;
		if (CountNonAmbientPassiveMobs() > animalCap) return false;
		// Up to 96 columns 28 to 48 blocks from near; the herder must stand on grass.
		for (int a = 0; a < 96; a++)
		{
			float radius = 28f + (float)rng.NextDouble() * 20f;
			PickSpawnColumn(near, radius, out int wx, out int wz);
			if (!TryOpenAirSurfaceSpawn(world, wx, wz, out int wy) || world.GetBlock(wx, wy - 1, wz) != BlockType.Grass) continue;
			var pos = new Vector3(wx + 0.5f, wy, wz + 0.5f);
			if (!CanPlaceNaturalMob(pos)) continue;
			int leader = nextId++;
			// The herder is added to mobs directly, so the spacing check for sheep below already
			// sees it.
			mobs[leader] = new Mob { Id = leader, Pos = pos, Health = HealthFor(MobSpecies.SheepHerder),
				MaxHealth = HealthFor(MobSpecies.SheepHerder), Species = MobSpecies.SheepHerder, NightSpawn = false };
			// 4 to 6 sheep are wanted, tried within 48 attempts at 3 to 9 blocks from the herder.
			int companions = 4 + rng.Next(3), placed = 0;
			for (int attempt = 0; attempt < 48 && placed < companions; attempt++)
			{
				double angle = rng.NextDouble() * Math.PI * 2;
				float distance = 3f + (float)rng.NextDouble() * 6f;
				int sx = (int)Math.Floor(pos.X + Math.Cos(angle) * distance), sz = (int)Math.Floor(pos.Z + Math.Sin(angle) * distance);
				if (!TryOpenAirSurfaceSpawn(world, sx, sz, out int sy) || world.GetBlock(sx, sy - 1, sz) != BlockType.Grass) continue;
				var sheepPos = new Vector3(sx + 0.5f, sy, sz + 0.5f);
				// 2.25 is 1.5 squared: no sheep may start within 1.5 blocks of any mob, including
				// other sheep.
				if (!CanPlaceNaturalMob(sheepPos) || mobs.Values.Any(m => Vector3.DistanceSquared(m.Pos, sheepPos) < 2.25f)) continue;
				int id = nextId++;
				mobs[id] = new Mob { Id = id, Pos = sheepPos, Health = HealthFor(MobSpecies.Sheep), MaxHealth = HealthFor(MobSpecies.Sheep),
					Species = MobSpecies.Sheep, HerdLeaderId = leader };
				placed++;
			}
			// Success depends only on the herder; it may end up with fewer sheep than wanted, or
			// none.
			return true;
		}
		return false;
	}

	private static bool TryWaterSpawn(World world, int wx, int wz, out Vector3 pos, float clearanceHeight = 0f)
	{
		// Scans y 63 down to 56 for a water cell deep enough to swim in.
		int top = Math.Min(63, 319 - 1);
		for (int y = top; y >= Math.Max(-63, top - 7); y--)
		{
			if (world.GetBlock(wx, y, wz) != BlockType.Water) continue;
			// The read above is clamped to 319 so it stays inside the column.
			bool hasWaterAbove = world.GetBlock(wx, Math.Min(319, y + 1), wz) == BlockType.Water;
			if (!hasWaterAbove && y == top) continue; // topmost cell with no water above is the surface, not swim depth
			var candidate = new Vector3(wx + 0.5f, y + 0.5f, wz + 0.5f);
			// When a clearance height is given, the whole body volume must be under water, not
			// just the centre cell.
			if (clearanceHeight > 0f && !IsAquaticVolumeSubmerged(world, candidate, clearanceHeight)) continue;
			pos = candidate;
			return true;
		}
		pos = Vector3.Zero; return false;
	}

	public void SpawnSpidersNear(World world, Vector3 near, int count, Vector3? preferredDirection = null)
	{
		// The request is clamped to the remaining hostile room; zero or negative means nothing is
		// spawned.
		count = Math.Min(count, HostileRoom);
		if (count <= 0) return;
		int placed = 0;
		for (int tries = 0; tries < 40 && placed < count; tries++)
		{
			// With a preferred direction spawns are pushed farther out, 26 to 42 blocks instead of
			// 10 to 24.
			float radius = preferredDirection.HasValue
				? 26f + (float)rng.NextDouble() * 16f
				: 10f + (float)rng.NextDouble() * 14f;
			PickSpawnColumn(near, radius, out int wx, out int wz);
			var (cx, cz) = world.ChunkOf(wx, wz);
			Vector3 candidate;
			// Try either a major cavern or the open surface first, falling back to the other.
			if (rng.Next(2) == 0)
			{
				// The cavern search is per chunk, so the cave candidate need not lie in the picked
				// column.
				if (TryFindMajorCavernSpawn(world, cx, cz, out int caveX, out int caveY, out int caveZ, out _))
					candidate = new Vector3(caveX + 0.5f, caveY, caveZ + 0.5f);
				else if (TryOpenAirSurfaceSpawn(world, wx, wz, out int fallbackY))
					candidate = new Vector3(wx + 0.5f, fallbackY, wz + 0.5f);
				else continue;
			}
			else
			{
				if (TryOpenAirSurfaceSpawn(world, wx, wz, out int surfaceY))
					candidate = new Vector3(wx + 0.5f, surfaceY, wz + 0.5f);
				else if (TryFindMajorCavernSpawn(world, cx, cz, out int altX, out int altFy, out int altZ, out _))
					candidate = new Vector3(altX + 0.5f, altFy, altZ + 0.5f);
				else continue;
			}
			// Candidates visible from near are rejected, so the spawns stay hidden.
			if (!CanPlaceNaturalMob(candidate) || !IsHiddenFromObserver(world, candidate, near)) continue;
			// Keeps new Reavers at least the hostile spacing from every existing mob.
			if (mobs.Values.Any(m => Vector3.DistanceSquared(m.Pos, candidate) < HostileSpawnSpacingSq)) continue;
			Spawn(candidate, MobSpecies.Spider, HealthFor(MobSpecies.Spider), true);
			placed++;
		}
	}

	public void SpawnSporeProwlersNear(World world, Vector3 near, int count, Vector3? preferredDirection = null)
	{
		count = Math.Min(count, HostileRoom);
		if (count <= 0) return;
		int placed = 0;
		// Same coin-flip search as the Reaver spawner, but using the general underground finder
		// and without the spacing check.
		for (int tries = 0; tries < 48 && placed < count; tries++)
		{
			float radius = preferredDirection is not null ? 28f + (float)rng.NextDouble() * 16f : 12f + (float)rng.NextDouble() * 14f;
			PickSpawnColumn(near, radius, out int wx, out int wz);
			var (cx, cz) = world.ChunkOf(wx, wz);
			Vector3 candidate;
			if (rng.Next(2) == 0)
			{
				if (TryFindUndergroundSpawn(world, cx, cz, out int ux, out int fy, out int uz, out _))
					candidate = new Vector3(ux + 0.5f, fy, uz + 0.5f);
				else if (TryOpenAirSurfaceSpawn(world, wx, wz, out int s))
					candidate = new Vector3(wx + 0.5f, s, wz + 0.5f);
				else continue;
			}
			else
			{
				if (TryOpenAirSurfaceSpawn(world, wx, wz, out int s))
					candidate = new Vector3(wx + 0.5f, s, wz + 0.5f);
				else if (TryFindUndergroundSpawn(world, cx, cz, out int ax, out int sy2, out int az, out _))
					candidate = new Vector3(ax + 0.5f, sy2, az + 0.5f);
				else continue;
			}
			if (!CanPlaceNaturalMob(candidate) || !IsHiddenFromObserver(world, candidate, near)) continue;
			Spawn(candidate, MobSpecies.SporeProwler, HealthFor(MobSpecies.SporeProwler), false);
			placed++;
		}
	}

	/// <summary>
	/// Spawns with the held item through the item overload of Spawn.
	/// </summary>
	public void SpawnAt(Vector3 pos, ItemType held) => Spawn(pos, held, true);

	public void SpawnHollowAt(Vector3 pos) => Spawn(pos, MobSpecies.Hollow, 90, false);
	public void SpawnSpiderAt(Vector3 pos) => Spawn(pos, MobSpecies.Spider, HealthFor(MobSpecies.Spider), true);
	public void SpawnCatAt(Vector3 pos) => Spawn(pos, MobSpecies.Cat, HealthFor(MobSpecies.Cat), false);
	public void SpawnSporeProwlerAt(Vector3 pos) => Spawn(pos, MobSpecies.SporeProwler, HealthFor(MobSpecies.SporeProwler), true);
	public void SpawnShardbackAt(Vector3 pos) => Spawn(pos, MobSpecies.Shardback, HealthFor(MobSpecies.Shardback), true);
	public void SpawnSiegeGnawerAt(Vector3 pos) => Spawn(pos, MobSpecies.SiegeGnawer, HealthFor(MobSpecies.SiegeGnawer), true);
	public void SpawnWayfarerAt(Vector3 pos) => Spawn(pos, MobSpecies.Wayfarer, HealthFor(MobSpecies.Wayfarer), true);
	public void SpawnCinderHoundPackAt(Vector3 pos)
	{
		// The first hound's id becomes the pack leader, and the leader records itself as its own
		// HerdLeaderId.
		int leader = 0;
		for (int index = 0; index < CinderHoundPackSize; index++)
		{
			// Three hounds sit 120 degrees apart on a circle of radius SnufferEatRange around pos.
			double angle = Math.PI * 2 * index / CinderHoundPackSize;
			var offset = new Vector3((float)Math.Cos(angle) * SnufferEatRange, 0, (float)Math.Sin(angle) * SnufferEatRange);
			int id = SpawnTracked(pos + offset, MobSpecies.CinderHound, HealthFor(MobSpecies.CinderHound), true);
			if (index == 0) leader = id;
			mobs[id].HerdLeaderId = leader;
		}
	}
	public void SpawnLatchAt(Vector3 pos)
	{
		// The Latch starts dormant.
		int id = SpawnTracked(pos, MobSpecies.Latch, HealthFor(MobSpecies.Latch), false);
		mobs[id].Dormant = true;
	}
	public void SpawnSpeciesAt(Vector3 pos, MobSpecies species)
	{
		// Any species that IsPassive rejects is spawned with true as the last argument.
		Spawn(pos, species, HealthFor(species), !IsPassive(species));
	}

	public int NotifyHoneycombRemoved(World world, Vector3 hivePos, double time)
	{
		// 28 blocks squared; bees within this radius count toward the colony.
		const float removalRadiusSq = 28f * 28f;
		int nearby = 0; foreach (var existing in mobs.Values)
			if (existing.Species == MobSpecies.Bee && Vector3.DistanceSquared(existing.Pos, hivePos) <= removalRadiusSq) nearby++;
		// The first four docks sit on the four sides of the hive, the last two raised 1.1 blocks
		// on diagonals.
		Vector3[] dock = [new(HollowGrabReach, 0.15f, 0), new(-HollowGrabReach, 0.15f, 0), new(0, 0.15f, HollowGrabReach),
			new(0, 0.15f, -HollowGrabReach), new(DraybeastWalkSpeed, 1.1f, DraybeastWalkSpeed), new(-1.2f, 1.1f, -1.2f)];
		// Spawns more DrayBeasts only until 3 are near the hive, stopping early if the natural cap
		// or the per-species ambient cap is hit or the docks run out.
		for (int i = 0; nearby < 3 && i < dock.Length && NaturalCount < MaxNaturalMobs &&
			CountSpecies(MobSpecies.Bee) < MaxAmbientPerSpecies; i++)
		{
			var pos = hivePos + dock[i];
			if (!IsBirdCellClear(world, pos.X, pos.Y, pos.Z)) continue;
			Spawn(pos, MobSpecies.Bee, HealthFor(MobSpecies.Bee), false); nearby++;
		}
		// Returns how many DrayBeasts were alarmed.
		return AlarmBeeColony(hivePos, time);
	}

	/// <summary>A disturbed comb alarms the whole nearby colony at once, with staggered first attacks.</summary>
	private int AlarmBeeColony(Vector3 source, double time)
	{
		int alarmed = 0;
		const float radiusSq = 28f * 28f;
		foreach (var bee in mobs.Values)
		{
			// Every DrayBeast within 28 blocks of the source joins the alarm.
			if (bee.Species != MobSpecies.Bee || Vector3.DistanceSquared(bee.Pos, source) > radiusSq) continue;
			bee.Alarmed = true;
			// Max keeps a longer alarm that is already running rather than shortening it.
			bee.AlarmUntil = Math.Max(bee.AlarmUntil, time + BramblehartAngerSeconds);
			// Clearing these ends calmer behaviours so the alarm takes over at once.
			bee.UpsetUntil = 0; bee.Drawing = false; bee.WanderUntil = 0;
			// First stings are spread by Id % 6; Id 13 gives 1, so it waits 0.5 seconds plus one
			// BeeStingStagger.
			bee.NextAttack = Math.Max(bee.NextAttack, time + BeeFirstStingDelay + (bee.Id % 6) * BeeStingStagger);
			alarmed++;
		}
		return alarmed;
	}

	/// <summary>Spawns the given species in the highest water cell of the column, scattering extra mobs around it.
	/// Returns whether a water cell was found.</summary>
	public bool TrySpawnInWaterColumn(World world, int wx, int wz, MobSpecies species, int count = 1)
	{
		// Retired species never spawn here.
		if (IsRetiredSpecies(species)) return false;
		int top = Math.Min(63, 319 - 1);
		// The first water cell found from y 63 down is used, even if it is the surface cell.
		for (int y = top; y >= -63; y--)
		{
			if (world.GetBlock(wx, y, wz) != BlockType.Water) continue;
			var basePos = new Vector3(wx + 0.5f, y + 0.5f, wz + 0.5f);
			for (int a = 0; a < count; a++)
			{
				// A single mob goes at the cell centre; for a group each one gets a jitter of up
				// to ±2 sideways and ±1 vertically.
				var pos = count == 1 ? basePos
					: basePos + new Vector3(
						(float)(rng.NextDouble() - 0.5) * 4,
						(float)(rng.NextDouble() - 0.5) * 2,
						(float)(rng.NextDouble() - 0.5) * 4);
				// Jittered spots outside water are skipped, not retried, so fewer than count may
				// spawn.
				if (count > 1 && !IsWaterCell(world, pos)) continue;
				SpawnSpeciesAt(pos, species);
			}
			// True once water is found, even when count is zero or every jittered spot was
			// skipped.
			return true;
		}
		return false;
	}

	public void SpawnGlimmerAt(Vector3 pos) => Spawn(pos, MobSpecies.Glimmer, HealthFor(MobSpecies.Glimmer), false);

	public bool SpawnGlimmerSchoolNear(World world, Vector3 near, Vector3? preferredDirection = null)
	{
		if (NaturalCount >= MaxNaturalMobs) return false;
		int passiveCap = MaxPassiveAnimals - CountPassiveMobs();
		int animalCap = MaxLegacyPassiveAnimals - CountNonAmbientPassiveMobs();
		int capacity = MaxNaturalMobs - NaturalCount;
		// School size is capped at 6 and by every remaining cap; with room for only 4 more natural
		// mobs it is 4, and below 3 no school spawns.
		int size = Math.Min(GlimmerSchoolSize, Math.Min(animalCap, Math.Min(passiveCap, capacity)));
		if (size < 3) return false;
		int existing = 0; foreach (var m in mobs.Values) if (m.Species == MobSpecies.Glimmer) existing++;
		// Species cap of 18 Glimmers, checked before the school is placed.
		const int speciesCap = 18;
		if (existing >= speciesCap) return false;
		for (int tries = 0; tries < 40; tries++)
		{
			float radius = preferredDirection is not null ? 20f + (float)rng.NextDouble() * 24f : 10f + (float)rng.NextDouble() * 26f;
			PickSpawnColumn(near, radius, out int wx, out int wz);
			// The leader point only anchors the school; no mob is spawned at it.
			if (!TryGlimmerDepthSpawn(world, wx, wz, out var leader) || !CanPlaceNaturalMob(leader)) continue;
			for (int fish = 0; fish < size; fish++)
			{
				// Fish scatter up to ±2.5 sideways and ±1.5 vertically; spots outside water are
				// skipped.
				var offset = new Vector3((float)(rng.NextDouble() - 0.5) * 5, (float)(rng.NextDouble() - 0.5) * 3, (float)(rng.NextDouble() - 0.5) * 5);
				var pos = leader + offset;
				if (!IsWaterCell(world, pos) || !CanPlaceNaturalMob(pos)) continue;
				SpawnGlimmerAt(pos);
			}
			return true;
		}
		return false;
	}

	private static bool TryGlimmerDepthSpawn(World world, int wx, int wz, out Vector3 pos)
	{
		// Starts 9 below 63, at y 54, and scans down to -62 so the cell below stays at -63 or
		// higher.
		int top = Math.Min(63, 319 - 1) - GlimmerMinDepth;
		for (int y = top; y >= -62; y--)
		{
			// Needs water above and below too, so the school sits fully submerged.
			if (world.GetBlock(wx, y, wz) != BlockType.Water || world.GetBlock(wx, y + 1, wz) != BlockType.Water
				|| world.GetBlock(wx, y - 1, wz) != BlockType.Water) continue;
			pos = new Vector3(wx + 0.5f, y + 0.5f, wz + 0.5f);
			return true;
		}
		pos = Vector3.Zero; return false;
	}

	public void SpawnSnufferAt(Vector3 pos) => Spawn(pos, MobSpecies.Snuffer, HealthFor(MobSpecies.Snuffer), true);
	public void SpawnStormcallerAt(Vector3 pos) => Spawn(pos, MobSpecies.Stormcaller, HealthFor(MobSpecies.Stormcaller), true);
	public void SpawnQuillAt(Vector3 pos) => Spawn(pos, MobSpecies.Quill, HealthFor(MobSpecies.Quill), false);
	public void SpawnDraybeastAt(Vector3 pos) => Spawn(pos, MobSpecies.Draybeast, HealthFor(MobSpecies.Draybeast), false);

	public void SpawnSnuffersNear(World world, Vector3 near, int count, Vector3? preferredDirection = null)
	{
		count = Math.Min(count, HostileRoom);
		if (count <= 0) return;
		int placed = 0;
		for (int tries = 0; tries < 48 && placed < count; tries++)
		{
			// Snuffers spawn only on the open surface, 18 to 32 blocks out, or 28 to 44 with a
			// preferred direction.
			float radius = preferredDirection is not null ? 28f + (float)rng.NextDouble() * 16f : 18f + (float)rng.NextDouble() * 14f;
			PickSpawnColumn(near, radius, out int wx, out int wz);
			if (!TryOpenAirSurfaceSpawn(world, wx, wz, out int wy)) continue;
			var pos = new Vector3(wx + 0.5f, wy, wz + 0.5f);
			if (!CanPlaceNaturalMob(pos) || !IsHiddenFromObserver(world, pos, near)) continue;
			SpawnSnufferAt(pos); placed++;
		}
	}

	public bool SpawnStormcallerNear(World world, Vector3 near, Vector3? preferredDirection = null)
	{
		// Stormcallers appear only in rain or blizzard, and only one at a time.
		if (world.Weather.Kind != WeatherKind.Rain && world.Weather.Kind != WeatherKind.Snow) return false;
		if (HostileRoom <= 0) return false;
		foreach (var m in mobs.Values) if (m.Species == MobSpecies.Stormcaller) return false;
		for (int tries = 0; tries < 40; tries++)
		{
			float radius = preferredDirection is not null ? 28f + (float)rng.NextDouble() * 16f : 20f + (float)rng.NextDouble() * 12f;
			PickSpawnColumn(near, radius, out int wx, out int wz);
			// The cell above the standing spot must see open sky.
			if (!TryOpenAirSurfaceSpawn(world, wx, wz, out int wy) || !HasOpenSky(world, wx, wy + 1, wz)) continue;
			var pos = new Vector3(wx + 0.5f, wy, wz + 0.5f);
			if (!CanPlaceNaturalMob(pos)) continue;
			SpawnStormcallerAt(pos);
			return true;
		}
		return false;
	}

	public void SpawnQuillCoveyNear(World world, Vector3 near, Vector3? preferredDirection = null)
	{
		if (NaturalCount >= MaxNaturalMobs) return;
		int passiveCount = CountPassiveMobs();
		int animalCount = CountNonAmbientPassiveMobs();
		// Any full cap blocks the whole covey.
		if (passiveCount >= MaxPassiveAnimals || animalCount >= MaxLegacyPassiveAnimals) return;
		for (int tries = 0; tries < 40; tries++)
		{
			float radius = preferredDirection is not null ? 20f + (float)rng.NextDouble() * 20f : 12f + (float)rng.NextDouble() * 20f;
			PickSpawnColumn(near, radius, out int wx, out int wz);
			if (!TryOpenAirSurfaceSpawn(world, wx, wz, out int wy)) continue;
			if (world.GetBlock(wx, wy - 1, wz) != BlockType.Grass) continue;
			var pos = new Vector3(wx + 0.5f, wy, wz + 0.5f);
			// Rejects spots with a passive animal within 10 blocks, spreading groups apart.
			if (!CanPlaceNaturalMob(pos) || HasPassiveAnimalWithin(pos, 10f)) continue;
			// 3 to 5 birds, cut down to the remaining room under each cap.
			int coveyCount = Math.Min(3 + rng.Next(3), Math.Min(MaxLegacyPassiveAnimals - animalCount,
				Math.Min(MaxPassiveAnimals - passiveCount, MaxNaturalMobs - NaturalCount)));
			// A covey smaller than 3 ends the whole call instead of trying another column.
			if (coveyCount < 3) return;
			for (int i = 0; i < coveyCount; i++)
			{
				// Birds scatter within 3 blocks in each direction; failed spots are not retried.
				int bx = wx + rng.Next(-3, 4), bz = wz + rng.Next(-3, 4);
				if (!TryOpenAirSurfaceSpawn(world, bx, bz, out int by)) continue;
				var bird = new Vector3(bx + 0.5f, by, bz + 0.5f);
				if (!CanPlaceNaturalMob(bird)) continue;
				SpawnQuillAt(bird);
			}
			return;
		}
	}

	public bool SpawnDraybeastNear(World world, Vector3 near, Vector3? preferredDirection = null)
	{
		// Only one HollowDraybeast may exist, and it needs room under all three caps.
		if (NaturalCount >= MaxNaturalMobs || CountPassiveMobs() >= MaxPassiveAnimals || CountNonAmbientPassiveMobs() >= MaxLegacyPassiveAnimals) return false;
		foreach (var m in mobs.Values) if (m.Species == MobSpecies.Draybeast) return false;
		for (int tries = 0; tries < 40; tries++)
		{
			float radius = SnufferLightSenseRange + (float)rng.NextDouble() * 22f;
			PickSpawnColumn(near, radius, out int wx, out int wz);
			if (!TryOpenAirSurfaceSpawn(world, wx, wz, out int wy)) continue;
			if (world.GetBlock(wx, wy - 1, wz) != BlockType.Grass) continue;
			var pos = new Vector3(wx + 0.5f, wy, wz + 0.5f);
			if (!CanPlaceNaturalMob(pos)) continue;
			SpawnDraybeastAt(pos);
			return true;
		}
		return false;
	}

	public int FindDraybeastNear(Vector3 pos, float radius)
	{
		// bestSq starts at the radius squared and shrinks to each closer match, so the nearest
		// draybeast strictly within radius wins; -1 means none.
		int best = -1; float bestSq = radius * radius;
		foreach (var m in mobs.Values)
		{
			if (m.Species != MobSpecies.Draybeast) continue;
			float d = (m.Pos - pos).LengthSquared(); if (d >= bestSq) continue;
			bestSq = d; best = m.Id;
		}
		return best;
	}

	public Mob? GetMob(int id) => mobs.TryGetValue(id, out var mob) ? mob : null;

	/// <summary>Fits a saddle. Returns whether the saddle was newly fitted.</summary>
	public bool TrySaddleDraybeast(int id)
	{
		// Fails for unknown ids, other species, or a draybeast that is already saddled.
		if (!mobs.TryGetValue(id, out var mob) || mob.Species != MobSpecies.Draybeast) return false;
		if (mob.Saddled) return false;
		mob.Saddled = true; return true;
	}

	public bool ToggleDraybeastCargo(int id)
	{
		// Cargo can be toggled only on a saddled draybeast; each call flips Loaded.
		if (!mobs.TryGetValue(id, out var mob) || mob.Species != MobSpecies.Draybeast || !mob.Saddled)
			return false;
		mob.Loaded = !mob.Loaded; return true;
	}

	public void LeadDraybeast(int id, Vector3 target, double time)
	{
		if (!mobs.TryGetValue(id, out var mob) || mob.Species != MobSpecies.Draybeast) return;
		// Following lasts 3 seconds from time, so leading needs repeated calls to keep the animal
		// moving.
		mob.FollowTarget = target; mob.FollowUntil = time + DraybeastLeadSeconds;
	}
}
