/*
 * Collision helpers test a mob-sized box against block collision shapes, walk a voxel ray for
 * line-of-sight blocking, and find a floor for stepping down a ledge. Every other routine here
 * reads and writes the shared `mobs` table keyed by id, with new ids drawn from `nextId` and
 * settler bodies also counted in `npcCount`. Damage lowers health, advances fortress boss phases
 * from the health before and after the hit, and removes a mob the moment its health reaches zero,
 * so a caller must not keep using a Mob after a true result. Regional spawning checks caps first,
 * then picks a cave, crop or biome surface path depending on where the observer stands. Per-tick
 * species behaviour is dispatched through TickAddedSpecies, and attacks are appended to a shared
 * hits list for the caller to apply.
 */
using System.Numerics;
using System.Text.Json;
namespace Alritix;

public partial class MobManager
{
    /// <summary>A short walk down a single step or ledge. False = no drop, or too deep a drop: never walk off an edge.</summary>
    private static bool TryDropDown(World world, Vector3 from, Vector3 dir, float distance, out Vector3 moved, float halfWidth = 0.32f, float height = 1.8f)
    {
        // Set first so every false return leaves the caller's position as it was.
        moved = from;
        // Probes at least DropDownProbe ahead, so a tiny per-tick step still looks past the ledge
        // edge rather than at the cell the mob already stands in.
        Vector3 target = from + dir * Math.Max(distance, DropDownProbe);
        // The search starts one block above the feet, so a floor at foot level is found too; for
        // from.Y = 10.0 the column scan begins at y = 11.
        int floorY = FloorBelow(world, (int)Math.Floor(target.X), (int)Math.Floor(from.Y) + 1, (int)Math.Floor(target.Z));
        float drop = from.Y - floorY;
        // A drop of 0.15 or less counts as level ground, and a negative drop means the floor is
        // higher than the feet; for from.Y = 10 and a solid block at y = 9 the floor is 10 and the
        // drop is 0, so no step down.
        if (drop <= 0.15f || drop > MaxStepDown) return false;
        Vector3 candidate = new(target.X, floorY, target.Z);
        // The landing spot must also clear the whole body box, not just have a floor.
        if (!CanStandAt(world, candidate, halfWidth, height)) return false;
        moved = candidate;
        return true;
    }

    /// <summary>
    /// Scans every block cell the box touches and tests each of that block's collision boxes, so
    /// partial shapes such as stairs and roof slopes only block where they really fill space; any
    /// fire cell refuses the spot whatever its shape.
    /// </summary>
    private static bool CanStandAt(World world, Vector3 pos, float halfW = 0.32f, float height = 1.8f)
    {
        int minX = (int)MathF.Floor(pos.X - halfW), maxX = (int)MathF.Floor(pos.X + halfW);
        // The 0.05 lift keeps the floor cell out of the scan: standing at Y = 10.0 gives minY =
        // 10, so the block at y = 9 whose top is 10 is not tested.
        int minY = (int)MathF.Floor(pos.Y + 0.05f), maxY = (int)MathF.Floor(pos.Y + height);
        int minZ = (int)MathF.Floor(pos.Z - halfW), maxZ = (int)MathF.Floor(pos.Z + halfW);
        for (int x = minX; x <= maxX; x++)
            for (int y = minY; y <= maxY; y++)
                for (int z = minZ; z <= maxZ; z++)
                {
                    BlockType block = world.GetBlock(x, y, z);
                    if (block == BlockType.Fire) return false;
                    // Neighbour blocks decide the joined shape of stairs and roof slopes, so they
                    // are read for every cell even though only those two kinds use them.
                    BlockType west = world.GetBlock(x, y, z - 1), south = world.GetBlock(x + 1, y, z), east = world.GetBlock(x, y, z + 1), north = world.GetBlock(x - 1, y, z);
                    // Blocks that are neither stairs nor roof slopes get mask 0.
                    int mask = Blocks.IsStairs(block) ? Blocks.StairStepMask(block, west, south, east, north) : Blocks.IsRoofSlope(block) ? Blocks.RoofSurfaceMask(block, west, south, east, north) : 0;
                    for (int i = 0; i < Blocks.CollisionBoxCount(block, mask); i++)
                        if (Blocks.TryGetCollisionBounds(block, x, y, z, mask, i, out Aabb bounds) && AabbIntersects(pos, halfW, height, bounds)) return false;
                }
        return true;
    }

    /// <summary>
    /// Strict comparisons mean faces that only touch do not overlap; the body spans pos.Y to pos.Y
    /// + height, and halfW on each side in X and Z.
    /// </summary>
    private static bool AabbIntersects(Vector3 pos, float halfW, float height, Aabb box)
        => pos.X + halfW > box.Min.X && pos.X - halfW < box.Max.X &&
           pos.Y + height > box.Min.Y && pos.Y < box.Max.Y &&
           pos.Z + halfW > box.Min.Z && pos.Z - halfW < box.Max.Z;

    /// <summary>
    /// Steps cell by cell along the segment from `from` to `to` and reports true at the first
    /// solid-collision cell crossed; the start cell is never tested, and reaching the goal cell
    /// ends the walk as clear.
    /// </summary>
    private static bool Blocked(World world, Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        float distance = delta.Length();
        // A zero-length segment has no direction to step along and counts as unblocked.
        if (distance < 0.0001f) return false;
        Vector3 dir = delta / distance;
        int x = (int)Math.Floor(from.X), y = (int)Math.Floor(from.Y), z = (int)Math.Floor(from.Z);
        int gx = (int)Math.Floor(to.X), gy = (int)Math.Floor(to.Y), gz = (int)Math.Floor(to.Z);
        int stepX = dir.X > 0f ? 1 : dir.X < 0f ? -1 : 0, stepY = dir.Y > 0f ? 1 : dir.Y < 0f ? -1 : 0, stepZ = dir.Z > 0f ? 1 : dir.Z < 0f ? -1 : 0;
        // Each t is the distance along the unit direction to the next cell face on that axis, so
        // all three share one scale in blocks.
        float txMax = AxisBoundary(from.X, dir.X), tyMax = AxisBoundary(from.Y, dir.Y), tzMax = AxisBoundary(from.Z, dir.Z);
        float txDelta = stepX == 0 ? float.PositiveInfinity : 1f / Math.Abs(dir.X);
        float tyDelta = stepY == 0 ? float.PositiveInfinity : 1f / Math.Abs(dir.Y);
        float tzDelta = stepZ == 0 ? float.PositiveInfinity : 1f / Math.Abs(dir.Z);
        // The Manhattan cell distance plus one bounds the walk, so float drift cannot make it loop
        // past the goal.
        int steps = Math.Abs(gx - x) + Math.Abs(gy - y) + Math.Abs(gz - z) + 1;
        if (x == gx && y == gy && z == gz) return false;
        for (int i = 0; i < steps; i++)
        {
            // Advances the axis whose face is nearest; on ties X is stepped before Y, and Y before
            // Z.
            if (txMax <= tyMax && txMax <= tzMax) { x += stepX; txMax += txDelta; }
            else if (tyMax <= tzMax) { y += stepY; tyMax += tyDelta; }
            else { z += stepZ; tzMax += tzDelta; }
            // Arriving in the goal cell means clear, even if that cell itself is solid.
            if (x == gx && y == gy && z == gz) return false;
            BlockType block = world.GetBlock(x, y, z);
            if (Blocks.IsSolidCollision(block)) return true;
        }
        return false;
    }
    /// <summary>
    /// Example: origin 2.3 with d = 0.5 gives (3 - 2.3) / 0.5 = 1.4; with d = -0.5 it gives (2 -
    /// 2.3) / -0.5 = 0.6. An origin exactly on a face moving negative returns 0, so the first step
    /// happens at once.
    /// </summary>
    private static float AxisBoundary(float origin, float d)
    {
        if (d == 0f) return float.PositiveInfinity;
        float face = MathF.Floor(origin);
        return ((d > 0f ? face + 1f : face) - origin) / d;
    }

    /// <summary>In strong daylight the undead under open sky catch fire and die ten seconds later.
    /// Shade puts the fire out again, and dimmer light puts out every fire.</summary>
    public void BurnDaylightZombies(World world, double time)
    {
        // At or below this daylight every mob's Burning flag is cleared, not only the undead.
        if (world.Daylight <= 0.65f)
        {
            foreach (Mob m in mobs.Values) m.Burning = false;
            return;
        }
        // Ids are gathered first and removed after the loop, so the table is not changed while it
        // is being enumerated.
        List<int> dead = new();
        foreach (Mob mob in mobs.Values)
        {
            MobSpecies species = mob.Species;
            if (species is not (MobSpecies.Zombie or MobSpecies.Skeleton)) continue; // only the dead
            if (mob.Warden || mob.Guard || mob.IsNpc) continue;                         // wardens, guards and townsfolk never burn
            // Sky is checked from one block above the feet upward, so the block the mob stands on
            // does not shade it.
            int x = (int)Math.Floor(mob.Pos.X), y = (int)Math.Floor(mob.Pos.Y + 1f), z = (int)Math.Floor(mob.Pos.Z);
            if (!HasOpenSky(world, x, y, z)) { mob.Burning = false; continue; }
            // The ten-second timer starts on the first exposed call; shade clears Burning, so
            // stepping back into the sun restarts the full ten seconds.
            if (!mob.Burning) { mob.Burning = true; mob.BurnUntil = time + BurnSeconds; }
            // Example: first exposed at time 100 gives BurnUntil 110, and the mob is removed on
            // the first call at or after 110 while still exposed.
            if (time >= mob.BurnUntil) dead.Add(mob.Id);
        }
        // Removal goes straight to the table rather than through Damage.
        foreach (int id in dead) mobs.Remove(id);
    }

    /// <summary>
    /// Scans from y up to the world top at 319, with y clamped to the bottom at -64; any solid or
    /// light-blocking block ends the search as shaded.
    /// </summary>
    private static bool HasOpenSky(World world, int x, int y, int z)
    {
        // anything solid or opaque overhead casts shade.
        for (int yy = Math.Max(-64, y); yy <= 319; yy++)
        {
            BlockType b = world.GetBlock(x, yy, z);
            if (Blocks.IsSolidCollision(b) || !Blocks.LightTransparent(b)) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the top face of the first solid-collision block at or below fromY, so a solid block
    /// at y = 9 gives 10; a column with no solid block down to -64 gives 0.
    /// </summary>
    private static int FloorBelow(World world, int x, int fromY, int z)
    {
        for (int y = Math.Min(fromY, 319); y >= -64; y--)
            if (Blocks.IsSolidCollision(world.GetBlock(x, y, z))) return y + 1;
        return 0;
    }

    /// <summary>Adds a scripted settler body; its brain drives it from here on.</summary>
    public int SpawnNpc(Vector3 pos, MobSpecies species, float yaw, ItemType held)
    {
        // Settler ids come from the same counter as every other mob, so they never collide with
        // creature ids.
        int id = nextId++;
        int hp = HealthFor(species);
        mobs[id] = new Mob { Id = id, Pos = pos, Yaw = yaw, Species = species, Held = held, Health = hp, MaxHealth = hp, IsNpc = true };
        // npcCount rises here and falls in RemoveNpc or when a settler dies of damage, keeping it
        // equal to the number of IsNpc entries added this way.
        npcCount++;
        return id;
    }

    /// <summary>Takes a brain-owned settler body off the spawn list; true if it was one.</summary>
    public bool RemoveNpc(int id)
    {
        // The settler check keeps an ordinary mob with this id from being removed and keeps
        // npcCount from going wrong.
        if (!TryGetNpc(id, out _)) return false;
        mobs.Remove(id);
        npcCount--;
        return true;
    }

    /// <summary>Moves a brain-owned settler to its next pose.</summary>
    public bool MoveNpc(int id, Vector3 pos, float yaw)
    {
        // The pose is taken as given, with no collision or floor check.
        if (!TryGetNpc(id, out var npc)) return false;
        npc.Pos = pos;
        npc.Yaw = yaw;
        return true;
    }

    /// <summary>Turns a settler to the given yaw.</summary>
    public bool SetNpcLook(int id, float yaw)
    {
        if (!TryGetNpc(id, out var npc)) return false;
        npc.Yaw = yaw;
        return true;
    }

    /// <summary>Swaps the item a settler carries.</summary>
    public bool SetNpcHeld(int id, ItemType held)
    {
        if (!TryGetNpc(id, out var npc)) return false;
        npc.Held = held;
        return true;
    }

    /// <summary>Sets the face a settler shows.</summary>
    public bool SetNpcFace(int id, byte face)
    {
        if (!TryGetNpc(id, out var npc)) return false;
        npc.NpcFace = face;
        return true;
    }

    /// <summary>False (and null) unless id is a scripted settler body (a live `mobs` entry with IsNpc set).</summary>
    public bool TryGetNpc(int id, out Mob npc)
    {
        // Yields null both when the id is absent and when it belongs to an ordinary mob.
        npc = mobs.TryGetValue(id, out var m) && m.IsNpc ? m : null;
        return npc != null;
    }

    /// <summary>The NPC half of `mobs` - the brain walks these to find its townsfolk.</summary>
    public IEnumerable<Mob> Npcs()
    {
        // Yields lazily from mobs.Values, so the sequence reflects the table at the time it is
        // enumerated.
        foreach (Mob m in mobs.Values)
            if (m.IsNpc) yield return m;
    }

    /// <summary>Hurt it without a direction. Returns true if it died of it (it is removed at once).</summary>
    public bool Damage(int id, int amount) => Damage(id, amount, Vector3.Zero);

    /// <summary>Hurt it, knocking it along knockDir. A spent mob takes nothing; unless the harm is
    /// environmental, townsfolk and sentries take nothing either. A shield bearer takes a quarter
    /// from a hit to its front. Returns true if it died of it (it is removed at once).</summary>
    public bool Damage(int id, int amount, Vector3 knockDir, bool environmental = false)
    {
        // An unknown id does nothing and reports no death.
        if (mobs.TryGetValue(id, out Mob m))
        {
            // A detonated mob ignores all further damage.
            if (m.Detonated)
                return false;
            if (!environmental)
            {
                // townsfolk and sentries only take environmental harm.
                if (m.IsNpc || m.Species == MobSpecies.Sentry)
                    return false;
            }
            // knockDir points the way the blow pushes, so a hit to the front pushes opposite to
            // the facing (sin Yaw, cos Yaw) and gives a dot below -0.25. Example: 10 damage
            // becomes 2, and 3 damage becomes 1 because of the floor of one.
            if (m.Species == MobSpecies.Shieldbearer && knockDir.LengthSquared() > 1e-6f)
            {
                Vector3 hit = knockDir; hit.Y = 0f;
                if (hit.LengthSquared() > 1e-6f)
                {
                    hit = Vector3.Normalize(hit);
                    Vector3 toward = new((float)Math.Sin(m.Yaw), 0f, (float)Math.Cos(m.Yaw));
                    if (Vector3.Dot(hit, toward) < -0.25f) amount = Math.Max(1, amount / 4);
                }
            }
            // A struck dormant trapdoor is woken before its health drops, so it wakes even from a
            // killing blow.
            if (m.Species == MobSpecies.Latch && m.Dormant) WakeLatch(m, lastTickTime);
            // a struck hive rouses its colony.
            if (m.Species == MobSpecies.Bee) AlarmBeeColony(m.Pos, lastTickTime);
            // Species adjustments may change amount by reference, and they apply only to
            // non-environmental harm.
            if (!environmental)
            {
                AdjustAddedSpeciesOnDamage(m, ref amount, knockDir);
                AdjustSecondWaveOnDamage(m, ref amount, knockDir);
            }
            // The health before the hit lets the boss phase trigger only on the hit that crosses a
            // threshold.
            var hpBeforeHit = m.Health;
            m.Health -= amount;
            // The phase step runs before the death check, but it ignores bosses at zero health or
            // below, so a killing blow spawns no minions.
            AdvanceFortressBossPhase(m, hpBeforeHit);
            if (m.Health <= 0)
            {
                // A dead mob leaves at once, skipping the flee, upset and knockback reactions
                // below.
                mobs.Remove(id);
                if (m.IsNpc) npcCount--;
                return true;
            }
            if (m.Species == MobSpecies.Cat)
            {
                // a struck cat stays upset for a while and loses interest in treats.
                m.UpsetUntil = lastTickTime + CatUpsetSeconds;
                m.TreatInterestUntil = 0D;
                m.WanderUntil = 0D;
            }
            else if (IsPassive(m.Species) && m.Species != MobSpecies.Sapling && m.Species != MobSpecies.MobKeg
                     && m.Species != MobSpecies.RayWyck && m.Species != MobSpecies.Rook)
            {
                Vector3 flee = knockDir;
                // Ground animals flee level, while flying and swimming kinds keep the vertical
                // part of the knock.
                if (!AmbientWildlife.IsFlying(m.Species) && !AmbientWildlife.IsAquatic(m.Species)
                    && !IsSecondWaveFlying(m.Species) && !IsSecondWaveAquatic(m.Species))
                    flee.Y = 0f;
                if (flee.LengthSquared() > 1e-6f)
                    m.WanderDir = Vector3.Normalize(flee);
                else
                    m.WanderDir = new Vector3(-(float)Math.Sin(m.Yaw), 0f, -(float)Math.Cos(m.Yaw));
                // Fleeing and wandering both last 1.6 seconds, and any detour is dropped so the
                // flee direction takes over.
                m.UpsetUntil = lastTickTime + AnimalFleeSeconds;
                m.WanderUntil = m.UpsetUntil;
                m.DetourUntil = 0D;
            }
            // Any surviving hit cancels a Pyropith's draw.
            if (m.Species == MobSpecies.Pyropith) { m.Drawing = false; m.DrawUntil = 0D; }
            // Knockback is flattened to horizontal at speed 10; a blow with no horizontal
            // direction leaves KnockVel unchanged.
            knockDir.Y = 0f;
            if (knockDir.LengthSquared() > 1e-6f) { knockDir = Vector3.Normalize(knockDir); m.KnockVel = knockDir * KnockbackSpeed; }
        }
        // False also covers unknown ids, detonated mobs and blows a settler or sentry ignores.
        return false;
    }

    /// <summary>
    /// KingVarrik has two fixed thresholds at 160 and 80 health; every other fortress boss has one
    /// phase at half its MaxHealth.
    /// </summary>
    private void AdvanceFortressBossPhase(Mob boss, int previousHealth)
    {
        if (boss.FortressBoss == FortressBossKind.None || boss.Health <= 0) return;
        if (boss.FortressBoss == FortressBossKind.KingVarrik)
        {
            // Requires the hit to cross 160: 170 falling to 140 enters phase 1, while a boss
            // already at or below 160 before the hit does not trigger it.
            if (boss.FortressPhase == 0 && previousHealth > 160 && boss.Health <= 160)
            {
                boss.FortressPhase = 1;
                boss.Held = ItemType.IronSword;
                SpawnBossMinion(boss.Pos + new Vector3(-3f, 0f, 0f), MobSpecies.Zombie, ItemType.Ironpot, brute: true);
                SpawnBossMinion(boss.Pos + new Vector3(3f, 0f, 0f), MobSpecies.Zombie, ItemType.IronSword, brute: false);
                return;
            }
            // Only reachable from phase 1, so phase 2 needs an earlier hit to have set phase 1.
            if (boss.FortressPhase == 1 && previousHealth > 80 && boss.Health <= 80)
            {
                boss.FortressPhase = 2;
                boss.Held = ItemType.WoodShaft;
                boss.Brute = true;
                SpawnBossMinion(boss.Pos + new Vector3(0f, 0f, -3f), MobSpecies.Zombie, ItemType.BloodscaleSpear, brute: true);
                SpawnBossMinion(boss.Pos + new Vector3(0f, 0f, 3f), MobSpecies.Guardian, ItemType.None, brute: false);
            }
            return;
        }
        // && binds tighter than ||: returns if a phase is already set, or if health stays above
        // half both before and after. With MaxHealth 100, 60 falling to 45 triggers; integer
        // division makes the half of 101 equal to 50.
        if (boss.FortressPhase != 0 || previousHealth > boss.MaxHealth / 2 && boss.Health > boss.MaxHealth / 2) return;
        boss.FortressPhase = 1;
        boss.Brute = true;
        switch (boss.FortressBoss)
        {
            case FortressBossKind.BuriedForeman:
                boss.Held = ItemType.WoodPickaxe;
                SpawnBossMinion(boss.Pos + new Vector3(-2f, 0f, 2f), MobSpecies.Zombie, ItemType.ClayJug, brute: true);
                break;
            case FortressBossKind.GateWarden:
                boss.Held = ItemType.Ironpot;
                SpawnBossMinion(boss.Pos + new Vector3(2f, 0f, 2f), MobSpecies.Zombie, ItemType.IronSword, brute: false);
                break;
            case FortressBossKind.Drillmaster:
                SpawnBossMinion(boss.Pos + new Vector3(-2f, 0f, 0f), MobSpecies.Zombie, ItemType.Ironpot, brute: true);
                break;
            case FortressBossKind.Jailer:
                SpawnBossMinion(boss.Pos + new Vector3(2f, 0f, 0f), MobSpecies.Bobber, ItemType.None, brute: false);
                break;
            case FortressBossKind.FallenStandardBearer:
                SpawnBossMinion(boss.Pos + new Vector3(0f, 0f, 2f), MobSpecies.Zombie, ItemType.IronSword, brute: false);
                break;
            case FortressBossKind.LivingArsenal:
                SpawnBossMinion(boss.Pos + new Vector3(0f, 0f, -2f), MobSpecies.Latch, ItemType.None, brute: false);
                break;
            case FortressBossKind.Forgemaster:
                SpawnBossMinion(boss.Pos + new Vector3(-2f, 0f, 0f), MobSpecies.Potato, ItemType.None, brute: false);
                break;
            case FortressBossKind.AshenSeer:
                SpawnBossMinion(boss.Pos + new Vector3(2f, 0f, 0f), MobSpecies.Pyropith, ItemType.None, brute: false);
                break;
        }
    }

    /// <summary>
    /// Minions take ids from the shared counter; a Regular minion gets MobHealth plus
    /// BruteHealthBonus when brute, others their species health, and a Trapdoor starts dormant.
    /// </summary>
    private void SpawnBossMinion(Vector3 pos, MobSpecies species, ItemType held, bool brute)
    {
        int hp = species == MobSpecies.Zombie ? MobHealth + (brute ? BruteHealthBonus : 0) : HealthFor(species);
        mobs[nextId] = new Mob { Id = nextId, Pos = pos, Health = hp, MaxHealth = hp, Species = species, Held = held, Brute = brute, Dormant = species == MobSpecies.Latch };
        nextId++;
    }

    /// <summary>Takes and clears the loot released by mobs since the last call.</summary>
    public List<(Vector3 Pos, ItemType Item, int Count)> DrainReleasedMobLoot()
    {
        // Entries come out in the order they were queued, and each is returned once.
        List<(Vector3 Pos, ItemType Item, int Count)> result = new(releasedMobLoot.Count);
        while (releasedMobLoot.Count > 0) result.Add(releasedMobLoot.Dequeue());
        return result;
    }

    /// <summary>Takes and clears the ids of dropped piles changed by mobs since the last call.</summary>
    public List<int> DrainChangedDropPileIds()
    {
        // Copies first, then clears, so the returned list is not emptied along with the set.
        List<int> result = new(changedDropPileIds);
        changedDropPileIds.Clear();
        return result;
    }

    /// <summary>
    /// Uses SpawnTracked for its id so the new entry can be set dormant straight after.
    /// </summary>
    public void SpawnDuneSifterAt(Vector3 pos)
    {
        // it starts buried and cannot strike for the first second.
        int id = SpawnTracked(pos, MobSpecies.DuneSifter, HealthFor(MobSpecies.DuneSifter), false);
        mobs[id].Dormant = true;
        // Timed from lastTickTime, so the one-second guard counts from the last tick.
        mobs[id].NextAttack = lastTickTime + 1D;
    }

    public void SpawnBellwetherAt(Vector3 pos) => Spawn(pos, MobSpecies.Bellwether, HealthFor(MobSpecies.Bellwether), false);
    public void SpawnThreshhareAt(Vector3 pos) => Spawn(pos, MobSpecies.Threshhare, HealthFor(MobSpecies.Threshhare), false);
    public void SpawnBramblehartAt(Vector3 pos) => Spawn(pos, MobSpecies.Bramblehart, HealthFor(MobSpecies.Bramblehart), false);
    public void SpawnRimehornAt(Vector3 pos) => Spawn(pos, MobSpecies.Rimehorn, HealthFor(MobSpecies.Rimehorn), false);
    public void SpawnSeamnoseAt(Vector3 pos) => Spawn(pos, MobSpecies.Seamnose, HealthFor(MobSpecies.Seamnose), false);
    public void SpawnRookAt(Vector3 pos) => Spawn(pos, MobSpecies.Rook, HealthFor(MobSpecies.Rook), false);

    /// <summary>
    /// Returns false at the natural or regional cap before anything else. With a 58% chance the
    /// second-wave spawner is tried first, and its failure falls through to this method's own
    /// species. Without a preferred direction the ring is 14 to 30 blocks, so a roll of 0.5 gives
    /// 22; with one it runs from 30 to PlayerRegionalSpawnMaxDistance.
    /// </summary>
    public bool SpawnRegionalMobNear(World world, Vector3 near, Vector3? preferredDirection = null)
    {
        if (NaturalCount >= MaxNaturalMobs || CountRegionalMobs() >= RegionalMobCap) return false;
        if (rng.NextDouble() < 0.58 && TrySpawnSecondWaveMobNear(world, near, preferredDirection)) return true;
        int referenceX = (int)Math.Floor(near.X), referenceZ = (int)Math.Floor(near.Z);
        int referenceSurface = world.GetSurfaceHeight(referenceX, referenceZ);
        // An observer at least six blocks below the column's surface counts as underground and
        // gets the cave path only.
        if (near.Y <= referenceSurface - 6f)
        {
            float minDistance = preferredDirection.HasValue ? PlayerRegionalSpawnMinDistance : RegionalSpawnMinDistance;
            float maxDistance = preferredDirection.HasValue ? PlayerRegionalSpawnMaxDistance : RegionalSpawnMaxDistance;
            float distance = minDistance + (float)rng.NextDouble() * (maxDistance - minDistance);
            PickSpawnColumn(near, distance, out int x, out int z);
            // All three attempts search the single chunk chosen here; the out arguments overwrite
            // x and z on each attempt.
            var (chunkX, chunkZ) = world.ChunkOf(x, z);
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (!TryFindUndergroundSpawn(world, chunkX, chunkZ, out x, out int y, out z, out _)) continue;
                Vector3 cavePos = new(x + 0.5f, y, z + 0.5f);
                // A cave spawn must also be hidden from the observer, not just placeable.
                if (!CanPlaceNaturalMob(cavePos) || !IsHiddenFromObserver(world, cavePos, near)) continue;
                if (rng.NextDouble() < 0.58) SpawnBellwetherAt(cavePos);
                else SpawnSeamnoseAt(cavePos);
                return true;
            }
            // When all three cave attempts fail there is no surface fallback.
            return false;
        }

        // A mature crop can carry a Threshhare. This remains rare and
        // player-relative, so farms do not become remote spawners when nobody is near.
        if (rng.NextDouble() < 0.28 && TryFindNearestMatureCrop(world, near, 15, out Vector3 cropPoint) &&
            TryFindSurfaceNearPoint(world, cropPoint, out Vector3 cropSpawn) && CanPlaceNaturalMob(cropSpawn))
        {
            SpawnThreshhareAt(cropSpawn); return true;
        }

        // The biome is read at the observer's column, and TryFindRegionalSurface then only accepts
        // spawn columns of that same biome.
        BiomeType referenceBiome = world.GetBiomeAt(referenceX, referenceZ);
        if (!TryFindRegionalSurface(world, near, referenceBiome, preferredDirection, out Vector3 surface))
            return false;

        switch (referenceBiome)
        {
            // Desert always yields a Dune Sifter.
            case BiomeType.Desert: SpawnDuneSifterAt(surface); return true;
            case BiomeType.Savanna:
                return TrySpawnNaturalRook(world, surface);
            // In these biomes a 58% roll spawns a Bramblehart, otherwise a Rook is tried.
            case BiomeType.Plains or BiomeType.FlowerMeadow or BiomeType.Vineyard or BiomeType.MushroomFields or
                 BiomeType.Sakura or BiomeType.Swamp or BiomeType.LatticeForest or BiomeType.SparkFields:
                if (rng.NextDouble() < 0.58) SpawnBramblehartAt(surface);
                else return TrySpawnNaturalRook(world, surface);
                return true;
            case BiomeType.SnowyTaiga or BiomeType.OakTaiga or BiomeType.MountainSpruce or BiomeType.MountainBeech or BiomeType.AlpineMeadow:
                // In this group a Rimehorn comes only in a cold biome or while it is snowing;
                // otherwise a Rook is tried.
                if (TerrainProfile.IsColdBiome(referenceBiome) || world.Weather.Kind == WeatherKind.Snow) SpawnRimehornAt(surface);
                else return TrySpawnNaturalRook(world, surface);
                return true;
            default:
                return TrySpawnNaturalRook(world, surface);
        }
    }

    /// <summary>
    /// Rooks start in the air above the chosen surface rather than on it.
    /// </summary>
    private bool TrySpawnNaturalRook(World world, Vector3 surface)
    {
        Vector3 pos = ToAirSpawn(world, surface);
        if (!CanPlaceNaturalMob(pos)) return false;
        SpawnRookAt(pos);
        return true;
    }

    private static Vector3 ToAirSpawn(World world, Vector3 surface)
    {
        // Example: a surface at Y 70 tries Y 75, clamped to 317; if that cell is not clear for a
        // bird, it falls back to two blocks above the surface.
        float y = Math.Min(317f, surface.Y + 5f);
        Vector3 pos = new(surface.X, y, surface.Z);
        return IsBirdCellClear(world, pos.X, pos.Y, pos.Z) ? pos : surface + new Vector3(0f, 2f, 0f);
    }

    /// <summary>
    /// A linear scan over all mobs that skips settler bodies, so townsfolk never count toward the
    /// regional cap.
    /// </summary>
    private int CountRegionalMobs()
    {
        int n = 0;
        foreach (Mob m in mobs.Values)
            if (!m.IsNpc && IsRegionalSpecies(m.Species)) n++;
        return n;
    }

    private static bool IsRegionalSpecies(MobSpecies species)
        => species is MobSpecies.DuneSifter or MobSpecies.Bellwether or MobSpecies.Threshhare or
           MobSpecies.Bramblehart or MobSpecies.Rimehorn or MobSpecies.Seamnose or MobSpecies.Rook or
           MobSpecies.Sunscale or MobSpecies.Kilnback or MobSpecies.Echojaw or MobSpecies.Cairnhand or
           MobSpecies.Miregraft or MobSpecies.Airloom or MobSpecies.Frostlace or MobSpecies.Tillermoth or
           MobSpecies.Hushowl or MobSpecies.Broodbloom;

    /// <summary>
    /// Tries up to 72 random columns on the same distance ring. Each must match the biome, have an
    /// open-air surface, have ground suited to that biome, pass the placement check, and have no
    /// passive animal within 10 blocks.
    /// </summary>
    private bool TryFindRegionalSurface(World world, Vector3 near, BiomeType biome,
        Vector3? preferredDirection, out Vector3 pos)
    {
        for (int attempt = 0; attempt < 72; attempt++)
        {
            // with a preferred direction the spawn ring lies farther out.
            float minDistance = preferredDirection.HasValue ? PlayerRegionalSpawnMinDistance : RegionalSpawnMinDistance;
            float maxDistance = preferredDirection.HasValue ? PlayerRegionalSpawnMaxDistance : RegionalSpawnMaxDistance;
            float distance = minDistance + (float)rng.NextDouble() * (maxDistance - minDistance);
            PickSpawnColumn(near, distance, out int x, out int z);
            // y is the spawn height, so the ground block is the one at y - 1.
            if (world.GetBiomeAt(x, z) != biome || !TryOpenAirSurfaceSpawn(world, x, z, out int y)) continue;
            BlockType surface = world.GetBlock(x, y - 1, z);
            // The Acacia branch relies on the enum order, treating every value from AcaciaLog to
            // AcaciaBrick as acacia ground.
            if (biome is BiomeType.Desert or BiomeType.Savanna &&
                surface is not (BlockType.Sand or >= BlockType.AcaciaLog and <= BlockType.AcaciaPlanks)) continue;
            if (biome is BiomeType.Plains or BiomeType.FlowerMeadow or BiomeType.Vineyard or BiomeType.MushroomFields or
                BiomeType.Sakura or BiomeType.Swamp or BiomeType.LatticeForest or BiomeType.SparkFields)
            {
                if (surface != BlockType.Grass && surface != BlockType.Dirt && surface != BlockType.Watercress) continue;
            }
            // The cold-biome rule runs after the others, so a column must pass every rule that
            // applies to its biome.
            if (TerrainProfile.IsColdBiome(biome) && surface is not (BlockType.Ice or BlockType.Grass or BlockType.Snow)) continue;
            pos = new(x + 0.5f, y, z + 0.5f);
            // Keeps regional spawns at least 10 blocks from any passive animal.
            if (!CanPlaceNaturalMob(pos) || HasPassiveAnimalWithin(pos, 10f)) continue;
            return true;
        }
        pos = default;
        return false;
    }

    /// <summary>
    /// Up to 32 tries on a ring 5 to 10 blocks around the point; only the open-air check runs here,
    /// and the caller does the placement check.
    /// </summary>
    private bool TryFindSurfaceNearPoint(World world, Vector3 point, out Vector3 pos)
    {
        for (int attempt = 0; attempt < 32; attempt++)
        {
            double angle = rng.NextDouble() * Math.PI * 2D;
            float distance = 5f + (float)rng.NextDouble() * 5f;
            int x = (int)Math.Floor(point.X + Math.Cos(angle) * distance);
            int z = (int)Math.Floor(point.Z + Math.Sin(angle) * distance);
            if (TryOpenAirSurfaceSpawn(world, x, z, out int y))
            {
                pos = new(x + 0.5f, y, z + 0.5f);
                return true;
            }
        }
        pos = default;
        return false;
    }

    /// <summary>
    /// Returns true when the species is handled here, so the caller can skip its generic handling;
    /// false for any other species.
    /// </summary>
    private bool TickAddedSpecies(World world, Mob m, float dt, double time, IReadOnlyList<Vector3> targets,
                                  IList<DropPile> looseDrops, List<(int mobId, int dmg, bool knock, Vector3 dir, bool blast)> hits)
    {
        switch (m.Species)
        {
            case MobSpecies.DuneSifter: TickDuneSifter(world, m, dt, time, targets, hits); return true;
            case MobSpecies.Bellwether: TickBellwether(world, m, dt, time, targets); return true;
            case MobSpecies.Threshhare: TickThreshhare(world, m, dt, time, targets); return true;
            case MobSpecies.Bramblehart: TickBramblehart(world, m, dt, time, targets, hits); return true;
            case MobSpecies.Rimehorn: TickRimehorn(world, m, dt, time, targets, hits); return true;
            case MobSpecies.Seamnose: TickSeamnose(world, m, dt, time); return true;
            case MobSpecies.Rook: TickRook(world, m, dt, time, targets, looseDrops); return true;
            default: return false;
        }
    }

    /// <summary>
    /// A buried sifter stalks targets on sand, draws for DuneSifterTelegraph, then erupts; once
    /// surfaced it wanders until its alert ends and it can rebury on sand.
    /// </summary>
    private void TickDuneSifter(World world, Mob m, float dt, double time, IReadOnlyList<Vector3> targets,
                                List<(int mobId, int dmg, bool knock, Vector3 dir, bool blast)> hits)
    {
        // Only targets within 23 blocks are sensed.
        int ti = NearestTarget(m.Pos, targets, DuneSifterSense, out float dist);
        if (ti < 0)
        {
            // Losing every target cancels a draw and pushes the next attack at least half a second
            // away.
            if (m.Drawing) { m.Drawing = false; m.DrawUntil = 0D; m.NextAttack = Math.Max(m.NextAttack, time + 0.5D); }
            if (!m.Dormant && time >= m.AlertUntil &&
                IsStandingOn(world, m, BlockType.Sand)) m.Dormant = true;
            Wander(world, m, dt, time); return;
        }
        Vector3 target = targets[ti];
        // A target counts as grounded only when the block just under its feet is sand.
        bool grounded = world.GetBlock((int)Math.Floor(target.X), (int)Math.Floor(target.Y - 0.05f), (int)Math.Floor(target.Z)) == BlockType.Sand;
        if (m.Dormant)
        {
            if (m.Drawing)
            {
                FaceTarget(m, target);
                // The sifter keeps facing the target through the telegraph before erupting.
                if (time < m.DrawUntil) return;
                // Erupting surfaces it, starts 2.4 s of alert, 0.55 s of attack pose and a 4 s
                // cooldown.
                m.Drawing = false; m.Dormant = false; m.AlertUntil = time + DuneSifterExposedSeconds;
                m.AttackUntil = time + 0.55; m.NextAttack = time + 4.0;
                // The distance is measured again because the target may have moved during the
                // draw.
                dist = (target - m.Pos).Length();
                if (dist <= 3.1f)
                {
                    // The launch is 8 horizontally toward the target plus 8.5 upward; a target
                    // right on top of it gets only the upward part, and the first field holds the
                    // target index.
                    Vector3 impulse = target - m.Pos; impulse.Y = 0f;
                    if (impulse.LengthSquared() > 0.001f) impulse = Vector3.Normalize(impulse) * 8f;
                    impulse.Y = 8.5f;
                    hits.Add((ti, DuneSifterDamage, false, impulse, false));
                }
                return;
            }
            // Priming needs a grounded target within DuneSifterPrimeRange and an expired cooldown.
            if (grounded && dist <= DuneSifterPrimeRange && time >= m.NextAttack)
            {
                m.Drawing = true;
                m.DrawUntil = time + DuneSifterTelegraph;
                FaceTarget(m, target);
                return;
            }
            Vector3 toTarget = target - m.Pos; toTarget.Y = 0f;
            if (grounded && toTarget.LengthSquared() > 0.001f)
            {
                FaceTarget(m, target);
                TryMoveToward(world, m, Vector3.Normalize(toTarget), target, dt, time, DuneSifterSpeed);
                SettleOnFloor(world, m);
            }
            else Wander(world, m, dt, time);
            return;
        }

        // A surfaced sifter never chases; it reburies once its alert has ended on sand and
        // otherwise wanders.
        if (time >= m.AlertUntil && IsStandingOn(world, m, BlockType.Sand))
        {
            m.Dormant = true; m.Drawing = false; m.NextAttack = Math.Max(m.NextAttack, time + 1.0); return;
        }
        Wander(world, m, dt, time);
    }

    /// <summary>
    /// A Bellwether keeps its distance from the nearest target and, when ready, charges for 1.35 s
    /// before healing its allies.
    /// </summary>
    private void TickBellwether(World world, Mob bell, float dt, double time, IReadOnlyList<Vector3> targets)
    {
        int ti = NearestTarget(bell.Pos, targets, BellwetherSense, out float dist);
        if (bell.Charging)
        {
            // A started charge completes even if every target has left.
            if (time < bell.StrikeAt) return;
            bell.Charging = false; bell.Drawing = false; bell.AttackUntil = time + 0.6; bell.NextAttack = time + BellwetherCooldown;
            // Allies within 11 blocks are affected, compared as squared distances.
            float radiusSq = BellwetherPulseRadius * BellwetherPulseRadius;
            foreach (Mob ally in mobs.Values)
            {
                // Settlers, passive kinds and the Bellwether itself are skipped; every other mob
                // in range gains 9 health up to its maximum and stays alert at least 5 s.
                if (ally == bell || ally.IsNpc || IsPassive(ally.Species)) continue;
                if ((ally.Pos - bell.Pos).LengthSquared() > radiusSq) continue;
                ally.Health = Math.Min(ally.MaxHealth, ally.Health + BellwetherHealing);
                ally.AlertUntil = Math.Max(ally.AlertUntil, time + 5.0);
                if (ally.Species == MobSpecies.Latch && ally.Dormant) WakeLatch(ally, time);
            }
            return;
        }
        if (ti < 0) { Wander(world, bell, dt, time); return; }
        FaceTarget(bell, targets[ti]);
        if (time >= bell.NextAttack && dist <= BellwetherSense)
        {
            bell.Charging = true; bell.Drawing = true; bell.StrikeAt = time + BellwetherWindup; bell.DrawUntil = bell.StrikeAt;
            return;
        }
        Vector3 delta = targets[ti] - bell.Pos; delta.Y = 0f;
        if (delta.LengthSquared() < 0.001f) return;
        Vector3 move = Vector3.Normalize(delta);
        // Closer than CinderHoundChargeRange it backs away; otherwise it holds position within 10
        // blocks and approaches from beyond that.
        if (dist < CinderHoundChargeRange) move = -move;
        else if (dist <= 10f) return;
        // The goal point lies five blocks along the chosen direction, so TryMoveToward always has
        // a point ahead to steer to.
        TryMoveToward(world, bell, move, bell.Pos + move * 5f, dt, time, BellwetherSpeed);
        SettleOnFloor(world, bell);
    }
}
