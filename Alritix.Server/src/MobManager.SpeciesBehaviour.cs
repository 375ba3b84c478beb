/*
 * Runs the per-tick behaviour of several mob species, plus deep-water spawning, blast damage,
 * block breaking and light eating. Each Tick method gets the world, the mob, the frame step dt,
 * the absolute time and the target positions. Results go into caller-supplied lists: hits refers
 * to targets by index, while strikes and dying refer to mob ids. Cooldowns and phases are kept on
 * the Mob as absolute deadlines (NextAttack, DrawUntil, WanderUntil and the like) and compared
 * with time. This lets a behaviour resume correctly on whichever tick it is next called. Shared
 * side effects go into explosions, brokenBlocks and explosionSalvage, and all randomness comes
 * from the shared rng.
 */
using System.Numerics;
using Alritix;

namespace Alritix;

public partial class MobManager
{
    /// <summary>
    /// The range patterns depend on the declaration order of BlockType, so every member declared
    /// between each pair of bounds also counts as gnawable.
    /// </summary>
    private static bool IsGnawable(BlockType block) => block is BlockType.FineWood or BlockType.CraftingTable or BlockType.Door or BlockType.TallGrass or BlockType.Leaves or BlockType.AutumnLeaves or BlockType.AutumnLeaves or >= BlockType.WoolWhite and <= BlockType.WoolBlack or BlockType.Glass or >= BlockType.OakFence and <= BlockType.DarkOakFence or >= BlockType.Lantern and <= BlockType.Lantern or >= BlockType.SignNorth and <= BlockType.Bed;

    /// <summary>
    /// A flying attacker with three phases: it approaches, then holds still while drawing, then
    /// lunges. The transition from drawing to lunging only happens on a tick after DrawUntil has
    /// passed.
    /// </summary>
    private void TickAshwing(World world, Mob m, float dt, double time,
        IReadOnlyList<Vector3> targets, List<(int Index, int Damage, bool Mining, Vector3 Knockback, bool FromLight)> hits)
    {
        // With no targets nothing moves, and all timers stay as they are.
        if (targets.Count == 0)
            return;
        int nearest = 0;
        float best = float.MaxValue;
        for (int i = 0; i < targets.Count; i++)
        {
            float d = (targets[i] - m.Pos).LengthSquared();
            if (d < best) { best = d; nearest = i; }
        }
        // Aims above the target's feet, and lower during a lunge so the dive passes through the
        // body height counted as a hit.
        Vector3 aim = targets[nearest] + new Vector3(0f, m.Lunging ? 0.8f : 1.25f, 0f);
        Vector3 to = aim - m.Pos;
        float toDist = to.Length();
        if (toDist > 0.01f)
        {
            m.Yaw = MathF.Atan2(to.X, to.Z);
            // While drawing, the mob only turns to face the target. Otherwise it flies 13 units
            // per second straight at the aim point, and the move is skipped entirely when the new
            // cell is not clear.
            if (!m.Drawing)
            {
                Vector3 moved = m.Pos + to / toDist * 13f * dt;
                if (IsBirdCellClear(world, moved.X, moved.Y, moved.Z))
                    m.Pos = moved;
            }
        }
        // The distance is measured after the move, to the target's feet rather than the raised aim
        // point.
        float dist = (targets[nearest] - m.Pos).Length();
        if (m.Lunging)
        {
            if (dist <= 1.25f)
            {
                // The knockback is horizontal only. When the mob is almost directly above the
                // target the vector stays near zero instead of being normalized, which avoids
                // dividing by zero.
                Vector3 knockback = targets[nearest] - m.Pos;
                knockback.Y = 0f;
                if (knockback.LengthSquared() > 0.001f)
                    knockback = Vector3.Normalize(knockback) * 10f;
                hits.Add((nearest, AshwingDamage, false, knockback, false));
                m.Lunging = false;
                m.NextAttack = time + 3.2;
                m.AttackUntil = time + 0.4;
            }
            else if (time > m.DrawUntil + 12.0)
                m.Lunging = false;
            return;
        }
        if (!m.Drawing && time >= m.NextAttack && dist < 9f)
        {
            m.Drawing = true;
            m.DrawUntil = time + 0.65;
        }
        else if (m.Drawing && time >= m.DrawUntil)
        {
            m.Drawing = false;
            m.Lunging = true;
        }
    }

    /// <summary>
    /// An underwater hunter. It only pursues targets whose body point 0.9 above the feet is in
    /// water, and only within 26 units. Targets on land or out of range send it back to patrolling.
    /// </summary>
    private void TickDeepmaw(World world, Mob m, float dt, double time,
        IReadOnlyList<Vector3> targets, List<(int Index, int Damage, bool Mining, Vector3 Knockback, bool FromLight)> hits)
    {
        int nearest = -1;
        float nearestDist = DeepmawAggro;
        for (int i = 0; i < targets.Count; i++)
        {
            if (!IsWaterCell(world, targets[i] + new Vector3(0f, 0.9f, 0f)))
                continue;
            float d = (targets[i] - m.Pos).Length();
            if (d < nearestDist)
            {
                nearestDist = d;
                nearest = i;
            }
        }
        if (nearest < 0)
        {
            // Dropping both flags here means a hunt interrupted by the target leaving the water
            // restarts from circling rather than resuming a lunge.
            m.Drawing = false;
            m.Lunging = false;
            WanderDeepmaw(world, m, dt, time);
            return;
        }
        Vector3 aim = targets[nearest] + new Vector3(0f, 0.9f, 0f);
        if (m.Lunging)
        {
            // nearestDist was measured to the target's feet, while the knockback below points at
            // the raised aim point. The push therefore keeps its vertical part and reaches 12
            // units in full 3D.
            if (nearestDist <= 1.2f)
            {
                Vector3 knockback = aim - m.Pos;
                if (knockback.LengthSquared() > 0.001f)
                    knockback = Vector3.Normalize(knockback) * DeepmawShove;
                hits.Add((nearest, DeepmawDamage, false, knockback, false));
                m.Lunging = false;
                m.AttackUntil = time + 0.45;
                m.NextAttack = time + 4.6;
            }
            else if (time >= m.DrawUntil + DeepmawChargeTimeout || !SwimStep(world, m, m.LungeVel, DeepmawChargeSpeed, dt, time, false))
            {
                m.Lunging = false;
                m.NextAttack = time + 4.6;
            }
            FaceAlong(m, m.LungeVel);
            return;
        }
        if (m.Drawing)
        {
            FaceAlong(m, aim - m.Pos);
            if (time >= m.DrawUntil)
            {
                Vector3 lunge = aim - m.Pos;
                // If the mob already sits on the aim point, it lunges along +Z instead of
                // normalizing a zero vector.
                m.LungeVel = lunge.LengthSquared() > 1e-6f ? Vector3.Normalize(lunge) : Vector3.UnitZ;
                m.Drawing = false;
                m.Lunging = true;
                // DrawUntil is reused to mark when the lunge began, so the charge timeout is
                // counted from this moment.
                m.DrawUntil = time;
            }
            return;
        }
        Vector3 d2 = aim - m.Pos;
        d2.Y = 0f;
        float dist = d2.Length();
        Vector3 dir = dist > 0.001f ? d2 / dist : Vector3.UnitZ;
        // The id's parity fixes the circling direction, so different deepmaws orbit in opposite
        // senses.
        float side = (m.Id & 1) == 0 ? 1f : -1f;
        // The perpendicular term orbits the target, and the radial term pulls toward a ring of
        // radius 9. At 13 units the radial weight is +4×DeepmawCircleTighten, pulling inward. At 5
        // units it is −4×DeepmawCircleTighten, pushing outward.
        Vector3 circleDir = new Vector3(-dir.Z * side, 0f, dir.X * side) + dir * ((dist - 9f) * DeepmawCircleTighten);
        // The vertical part follows the height difference, scaled by 0.8 and clamped to ±1. A
        // target 3 units above gives +1.
        circleDir.Y = Math.Clamp((aim.Y - m.Pos.Y) * 0.8f, -1f, 1f);
        SwimStep(world, m, circleDir, DeepmawCruise, dt, time);
        FaceAlong(m, circleDir);
        if (time >= m.NextAttack && nearestDist <= DeepmawStrikeRange)
        {
            m.Drawing = true;
            m.DrawUntil = time + DeepmawWindup;
        }
    }

    /// <summary>
    /// Open-water wandering. A new heading is chosen when its timer runs out or when the stored
    /// direction is effectively zero. A zero direction would make SwimStep fail on every tick.
    /// </summary>
    private void WanderDeepmaw(World world, Mob m, float dt, double time)
    {
        if (time >= m.WanderUntil || m.WanderDir.LengthSquared() < 0.001f)
        {
            double a = rng.NextDouble() * Math.PI * 2.0;
            // The vertical part is a random value within ±0.15, so patrols drift mostly
            // horizontally. The heading lasts 2.8 to 5.8 seconds.
            m.WanderDir = new Vector3((float)Math.Cos(a), ((float)rng.NextDouble() - 0.5f) * 0.3f, (float)Math.Sin(a));
            m.WanderUntil = time + 2.8 + rng.NextDouble() * 3.0;
        }
        // When a step fails, the mob turns around for one second. It does so at once if no blocked
        // state was recorded, or after the direction has stayed blocked for 2 seconds.
        if (!SwimStep(world, m, m.WanderDir, DeepmawPatrol, dt, time) && (!m.DirectionBlocked || time - m.DirectionBlockedSince >= BlockedDirectionRetrySeconds))
        {
            m.WanderDir = -m.WanderDir;
            m.WanderUntil = time + 1.0;
        }
        FaceAlong(m, m.WanderDir);
    }

    /// <summary>
    /// Moves the mob one step only if both the feet cell and the cell 0.9 above are water. It
    /// returns whether the mob moved.
    /// </summary>
    private static bool SwimStep(World world, Mob m, Vector3 dir, float speed, float dt, double time,
        bool delayedReplan = true)
    {
        if (dir.LengthSquared() < 1e-8f)
            return false;
        Vector3 step = Vector3.Normalize(dir) * (speed * dt);
        // The fallbacks, in order: the step without its Y part, then without Z, then without X,
        // then X alone, then Z alone. Index 0 is the full step, which is tested separately first.
        Vector3[] tried =
        [
            step,
            new(step.X, 0f, step.Z),
            new(step.X, step.Y, 0f),
            new(0f, step.Y, step.Z),
            new(step.X, 0f, 0f),
            new(0f, 0f, step.Z),
        ];
        if (IsWaterCell(world, m.Pos + step) && IsWaterCell(world, m.Pos + step + new Vector3(0f, 0.9f, 0f)))
        {
            m.Pos += step;
            ClearBlockedDirection(m);
            return true;
        }
        // With delayed replanning on, a blocked full step only tries the fallbacks once
        // BlockedDirectionReadyToReplan allows it for this direction.
        if (delayedReplan && !BlockedDirectionReadyToReplan(m, dir, time))
            return false;
        for (int k = 1; k < tried.Length; k++)
        {
            Vector3 candidate = tried[k];
            // Candidates that reduce to zero are skipped; for example, X alone is zero when
            // swimming straight along Z.
            if (candidate.LengthSquared() < 1e-10f)
                continue;
            Vector3 cand = m.Pos + candidate;
            if (IsWaterCell(world, cand) && IsWaterCell(world, cand + new Vector3(0f, 0.9f, 0f)))
            {
                m.Pos = cand;
                ClearBlockedDirection(m);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Ignores directions that are nearly vertical, so a mob rising or sinking in place keeps its
    /// last yaw.
    /// </summary>
    private static void FaceAlong(Mob m, Vector3 dir)
    {
        if (dir.X * dir.X + dir.Z * dir.Z > 1e-6f)
            m.Yaw = MathF.Atan2(dir.X, dir.Z);
    }

    /// <summary>
    /// Accepts a column only if y 63 is water. It then counts the water straight down to find the
    /// floor, stopping at y −64, and requires at least 6 water blocks.
    /// </summary>
    private static bool TryDeepWaterSpawn(World world, int wx, int wz, out Vector3 pos)
    {
        pos = Vector3.Zero;
        int top = 63;
        if (world.GetBlock(wx, top, wz) is not BlockType.Water)
            return false;
        int floor = top;
        int depth = 0;
        while (floor > -64 && world.GetBlock(wx, floor, wz) is BlockType.Water)
        {
            floor--;
            depth++;
        }
        if (depth < DeepmawSpawnDepth)
            return false;
        // The feet are placed a quarter of the depth above the floor. Water from 63 down to 50
        // ends with floor 49 and depth 14, giving feetY 49+1+3 = 53 and a spawn height of 53.5.
        int feetY = floor + 1 + depth / 4;
        pos = new Vector3(wx + 0.5f, feetY + 0.5f, wz + 0.5f);
        return true;
    }

    public void SpawnDeepmawAt(Vector3 pos) => Spawn(pos, MobSpecies.Deepmaw, HealthFor(MobSpecies.Deepmaw), false);

    public bool TrySpawnDeepmawAtColumn(World world, int wx, int wz)
    {
        if (!TryDeepWaterSpawn(world, wx, wz, out Vector3 pos))
            return false;
        SpawnDeepmawAt(pos);
        return true;
    }

    /// <summary>
    /// Refuses when HostileRoom is used up, or when another deepmaw is already within
    /// PlayerRegionalSpawnMaxDistance of the point. It then tries up to 40 random columns.
    /// </summary>
    public bool TrySpawnDeepmawNear(World world, Vector3 near, Vector3? preferredDirection = null)
    {
        if (HostileRoom <= 0)
            return false;
        foreach (Mob existing in mobs.Values)
        {
            if (existing.Species == MobSpecies.Deepmaw &&
                Vector3.Distance(existing.Pos, near) < PlayerRegionalSpawnMaxDistance)
                return false;
        }
        for (int attempt = 0; attempt < 40; attempt++)
        {
            // Passing a preferredDirection raises the minimum distance from 14 to 26. Only whether
            // the argument is null affects the radius here.
            float radius = preferredDirection == null
                ? 14f + (float)rng.NextDouble() * BellwetherSense
                : 26f + (float)rng.NextDouble() * BellwetherSense;
            PickSpawnColumn(near, radius, out int wx, out int wz);
            if (TryDeepWaterSpawn(world, wx, wz, out Vector3 pos) && CanPlaceNaturalMob(pos))
            {
                SpawnDeepmawAt(pos);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Sets off the mob's blast once. Marking it Detonated and despawning it when the 0.45 second
    /// attack animation ends keeps it from being treated as a live mob afterwards.
    /// </summary>
    private void DetonateSporeProwler(World world, Mob m, IReadOnlyList<Vector3> targets,
        List<(int Index, int Damage, bool Mining, Vector3 Knockback, bool FromLight)> hits,
        HashSet<int> blastVictims, double time)
    {
        m.Drawing = false;
        m.Detonated = true;
        m.AttackUntil = time + SporeBlastVisualSeconds;
        m.DespawnAt = m.AttackUntil;
        Vector3 center = m.Pos + new Vector3(0f, 0.75f, 0f);
        explosions.Add(center);
        for (int i = 0; i < targets.Count; i++)
        {
            Vector3 aim = targets[i] + new Vector3(0f, 0.9f, 0f);
            Vector3 delta = aim - center;
            float d = delta.Length();
            // A target is hit only if its body point is within 6.5 units of the blast centre,
            // which sits 0.75 above the mob, and nothing blocks the line between them.
            if (d > SporeBlastRadius || Blocked(world, center, aim))
                continue;
            float falloff = 1f - d / SporeBlastRadius;
            // Damage falls off linearly, with a minimum of 4. At 3.25 units the falloff is 0.5,
            // giving round(11) = 11. At 6 units the computed 2 is raised to 4.
            int damage = Math.Max(4, (int)Math.Round(SporeBlastMaxDamage * falloff));
            Vector3 away = delta;
            away.Y = 0f;
            if (away.LengthSquared() > 1e-6f)
                away = Vector3.Normalize(away);
            else
                away = new Vector3(MathF.Sin(m.Yaw), 0f, MathF.Cos(m.Yaw));
            // The horizontal push grows with falloff. A constant 3.5 to 6 upward lift is added so
            // the target leaves the ground.
            away = away * (SporeBlastKnockback * (0.45f + falloff * DeepmawCircleTighten)) +
                   new Vector3(0f, 3.5f + falloff * 2.5f, 0f);
            hits.Add((i, damage, false, away, true));
        }
        foreach (Mob other in mobs.Values)
        {
            // Already-detonated mobs are excluded so one blast cannot catch another finished
            // blast. The HashSet keeps each victim id once even if several blasts reach it in the
            // same tick.
            if (other.Id == m.Id || other.IsNpc || other.Detonated ||
                other.Species is MobSpecies.Wispling or MobSpecies.SporeProwler)
                continue;
            Vector3 aim = other.Pos + new Vector3(0f, 0.75f, 0f);
            if (Vector3.Distance(aim, center) <= SporeBlastRadius && !Blocked(world, center, aim))
                blastVictims.Add(other.Id);
        }
        if (allowMobBlockBreak)
            BreakSporeBlastBlocks(world, center);
    }

    /// <summary>
    /// Clears a rough sphere of blocks around the blast, records every change in brokenBlocks and
    /// relights the touched area. It gathers drops into one salvage record and keeps three quarters
    /// of them.
    /// </summary>
    private void BreakSporeBlastBlocks(World world, Vector3 center)
    {
        var salvage = new MobExplosionSalvage { Pos = center };
        var drops = new List<ItemType>();
        const float radius = SporeBlockBlastRadius;
        // ceil(4.25) = 5, so a cube of ±5 blocks is scanned. The distance test below trims it to
        // the sphere, measured from block centres. Y is limited to the world's −64..319 range.
        int minRadius = (int)MathF.Ceiling(radius);
        int cx = (int)MathF.Floor(center.X);
        int cy = (int)MathF.Floor(center.Y);
        int cz = (int)MathF.Floor(center.Z);
        int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
        for (int x = cx - minRadius; x <= cx + minRadius; x++)
        for (int y = Math.Max(-64, cy - minRadius); y <= Math.Min(319, cy + minRadius); y++)
        for (int z = cz - minRadius; z <= cz + minRadius; z++)
        {
            float ox = x + 0.5f - center.X;
            float oy = y + 0.5f - center.Y;
            float oz = z + 0.5f - center.Z;
            float dist = ox * ox + oy * oy + oz * oz;
            if (dist > radius * radius)
                continue;
            BlockType block = world.GetBlock(x, y, z);
            if (!CanSporeBlastBreak(block))
                continue;
            // In the outer shell, beyond about 3.35 units (the square root of 0.62 times 4.25), a
            // coordinate hash skips the cells whose lowest two bits are zero. This leaves a fixed
            // ragged edge of roughly one cell in four that does not change between runs.
            if (dist > radius * radius * 0.62f && ((x * 73856093 ^ y * 19349663 ^ z * 83492791) & 3) == 0)
                continue;
            // A block that SetBlockRaw refuses is left out of brokenBlocks, the drops and the
            // relight bounds.
            if (!world.SetBlockRaw(x, y, z, BlockType.Air))
                continue;
            brokenBlocks.Add((x, y, z, block));
            ItemType drop = Mining.Drop(block);
            if (drop != ItemType.None) drops.Add(drop);
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (z < minZ) minZ = z;
            if (z > maxZ) maxZ = z;
        }
        // The bounds are only valid once at least one block was broken; they start inverted so
        // nothing is relit otherwise. A 16-block margin is added on each side.
        if (maxX >= minX)
            world.RelightRegion(minX - 16, maxX + 16, minZ - 16, maxZ + 16);
        // A Fisher–Yates shuffle, so the discarded quarter is a random choice of drops rather than
        // always the last ones found.
        for (int i = drops.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (drops[i], drops[j]) = (drops[j], drops[i]);
        }
        // Integer division rounds down: 10 drops keep 7, and a single drop keeps none.
        int kept = drops.Count * 3 / 4;
        for (int i = 0; i < kept; i++)
            salvage.Counts[(int)drops[i]]++;
        if (!salvage.IsEmpty())
            explosionSalvage.Add(salvage);
    }

    private static bool CanSporeBlastBreak(BlockType block) =>
        block is not BlockType.Air and not BlockType.Bedrock and not BlockType.Water and
        not BlockType.Bell and not BlockType.Chest and
        not BlockType.Furnace and not BlockType.FurnaceLit &&
        !Blocks.IsSign(block);

    /// <summary>
    /// Returns a push toward the nearest edge of the 16-block grid cell holding the target, plus a
    /// large upward part. With X 35 and Z 20, the west distance of 3 is the smallest, giving (−26,
    /// 40, 0). Ties are settled in the order west, east, north, south.
    /// </summary>
    private static Vector3 HollowThrowImpulse(Vector3 target, Vector3 hollow)
    {
        const int chunk = 16;
        int cx = (int)Math.Floor(target.X / chunk);
        int cz = (int)Math.Floor(target.Z / chunk);
        float lx = target.X - cx * chunk;
        float lz = target.Z - cz * chunk;
        float west = lx, east = chunk - lx, north = lz, south = chunk - lz;
        float min = MathF.Min(MathF.Min(west, east), MathF.Min(north, south));
        Vector3 outward = min == west ? new Vector3(-1f, 0f, 0f) : min == east ? new Vector3(1f, 0f, 0f) : min == north ? new Vector3(0f, 0f, -1f) : new Vector3(0f, 0f, 1f);
        return outward * HollowThrowSpeed + new Vector3(0f, HollowThrowLift, 0f);
    }

    /// <summary>
    /// Picks the nearest hostile, non-NPC mob within 14 units, ignoring other guards, wardens and
    /// captains. It strikes once in contact; otherwise it patrols a small circle around GuardHome.
    /// </summary>
    private void TickGuard(World world, Mob guard, float dt, double time,
        List<int> strikes)
    {
        Mob threat = null;
        float threatDist = 14f;
        foreach (Mob other in mobs.Values)
        {
            if (other == guard || other.IsNpc || other.Guard || other.Warden || other.Captain)
                continue;
            if (IsPassive(other.Species))
                continue;
            float d = Vector3.Distance(guard.Pos, other.Pos);
            if (d < threatDist) { threatDist = d; threat = other; }
        }
        Vector3 goal;
        if (threat != null)
        {
            goal = threat.Pos;
            // A strike is only recorded here, as a mob id for the caller, and the guard stays
            // still that tick. When in range but still on cooldown, it keeps walking toward the
            // threat.
            if (threatDist <= 1.25f && time >= guard.NextAttack)
            {
                guard.NextAttack = time + 0.8;
                strikes.Add(threat.Id);
                return;
            }
        }
        else
        {
            // The patrol point moves around a 3-unit circle at 0.28 radians per second. The
            // id-based phase spreads several guards sharing one home around the circle.
            float walk = (float)(time * 0.28 + guard.Id * 1.7);
            goal = guard.GuardHome + new Vector3(MathF.Cos(walk) * 3f, 0f, MathF.Sin(walk) * 3f);
            // Within about 0.71 units of the patrol point the guard stands still.
            if (Vector3.DistanceSquared(guard.Pos, goal) < 0.5f)
                return;
        }
        Vector3 to = goal - guard.Pos;
        to.Y = 0f;
        if (to.LengthSquared() < 0.01f)
            return;
        to = Vector3.Normalize(to);
        guard.Yaw = MathF.Atan2(to.X, to.Z);
        TryMoveToward(world, guard, to, goal, dt, time, 2.6f);
        SettleOnFloor(world, guard);
    }
    /// <summary>
    /// A swimmer that shies away from light. Every 1.1 seconds it looks for edible light within 11
    /// units and, while one is known, overrides its wander heading before the shared Swim runs.
    /// </summary>
    private void TickGlimmer(World world, Mob m, float dt, double time,
        IReadOnlyList<Vector3> targets)
    {
        if (time >= m.NextLightScan)
        {
            m.NextLightScan = time + GlimmerLightScanInterval;
            m.HasLightTarget = TryFindNearestLight(world, m.Pos, GlimmerLightFleeRange, out m.LightTarget);
        }
        if (m.HasLightTarget)
        {
            Vector3 away = m.Pos - m.LightTarget;
            if (away.LengthSquared() > 1e-4f)
            {
                away = Vector3.Normalize(away);
                // The flee direction always points at least slightly downward, so the glimmer
                // dives as well as backing away. It is renormalized after the clamp.
                away.Y = Math.Min(away.Y, -0.15f);
                m.WanderDir = Vector3.Normalize(away);
                m.WanderUntil = time + 0.9;
            }
        }
        Swim(world, m, dt, time, targets);
    }

    /// <summary>
    /// A ground mob that seeks out and eats light, biting any target it touches along the way.
    /// Light pursuit takes priority over chasing targets; the mob only chases or wanders when no
    /// light is known.
    /// </summary>
    private void TickSnuffer(World world, Mob m, float dt, double time,
        IReadOnlyList<Vector3> targets, List<(int Index, int Damage, bool Mining, Vector3 Knockback, bool FromLight)> hits)
    {
        if (time >= m.NextLightScan)
        {
            m.NextLightScan = time + SnufferScanInterval;
            m.HasLightTarget = TryFindNearestLight(world, m.Pos, out m.LightTarget);
        }
        float nearestDist = float.MaxValue;
        int nearest = -1;
        for (int i = 0; i < targets.Count; i++)
        {
            float d = (targets[i] - m.Pos).Length();
            if (d < nearestDist) { nearestDist = d; nearest = i; }
        }
        // A bite needs the nearest target within 1 unit in 3D, no more than 1 unit apart in
        // height, and NextAttack reached. It deals 4 damage with no knockback.
        if (nearest >= 0 && nearestDist <= 1f && Math.Abs(targets[nearest].Y - m.Pos.Y) <= ReachY && time >= m.NextAttack)
        {
            hits.Add((nearest, SnufferDamage, false, Vector3.Zero, false));
            m.NextAttack = time + LatchAmbushWindow;
            m.AttackUntil = time + 0.3;
        }
        if (m.HasLightTarget)
        {
            Vector3 to = m.LightTarget - m.Pos;
            // The full 3D distance is kept before flattening, so a light on a ledge above is not
            // eaten until the mob is actually close to it.
            float light = to.Length();
            to.Y = 0f;
            if (to.LengthSquared() > 0.0001f)
                m.Yaw = MathF.Atan2(to.X, to.Z);
            if (light <= 0.7f)
            {
                // The bite and swallowing share NextAttack, so a recent bite also delays eating.
                // On success, a rescan is forced 0.2 seconds later to find the next light.
                if (time >= m.NextAttack && TrySwallowLight(world, m))
                {
                    m.NextAttack = time + SnufferEatCooldown;
                    m.AttackUntil = time + 0.3;
                    m.HasLightTarget = false;
                    m.NextLightScan = time + 0.2;
                }
            }
            else if (to.LengthSquared() > 0.0001f)
                TryMoveToward(world, m, Vector3.Normalize(to), m.LightTarget, dt, time, SnufferSpeed);
            SettleOnFloor(world, m);
            return;
        }
        if (nearest >= 0 && nearestDist < Aggro)
        {
            Vector3 chase = targets[nearest] - m.Pos;
            chase.Y = 0f;
            float hd = chase.Length();
            if (hd > 0.01f)
                m.Yaw = MathF.Atan2(chase.X, chase.Z);
            // The chase stops at 1 horizontal unit, which matches the bite range above.
            if (hd > 1f)
                TryMoveToward(world, m, chase / Math.Max(hd, 0.0001f), targets[nearest], dt, time, SnufferSpeed);
            SettleOnFloor(world, m);
        }
        else
            Wander(world, m, dt, time);
    }

    private static bool TryFindNearestLight(World world, Vector3 from, out Vector3 found) =>
        TryFindNearestLight(world, from, SnufferLightSenseRange, out found);

    /// <summary>
    /// Scans a square of ±r blocks horizontally and only ±4 vertically. Only lights strictly inside
    /// senseRange count, because best starts at the squared range and the test is strict.
    /// </summary>
    private static bool TryFindNearestLight(World world, Vector3 from, float senseRange, out Vector3 found)
    {
        found = Vector3.Zero;
        int r = (int)senseRange;
        int bx = (int)Math.Floor(from.X), by = (int)Math.Floor(from.Y), bz = (int)Math.Floor(from.Z);
        float best = senseRange * senseRange;
        bool any = false;
        for (int y = Math.Max(-64, by - 4); y <= Math.Min(319, by + 4); y++)
            for (int x = bx - r; x <= bx + r; x++)
                for (int z = bz - r; z <= bz + r; z++)
                {
                    if (!IsEdibleLight(world.GetBlock(x, y, z)))
                        continue;
                    // The found point is the block's horizontal centre at the block's bottom y,
                    // not its vertical centre.
                    Vector3 center = new(x + 0.5f, y, z + 0.5f);
                    float d = (center - from).LengthSquared();
                    if (d >= best)
                        continue;
                    best = d;
                    found = center;
                    any = true;
                }
        return any;
    }

    private static bool IsEdibleLight(BlockType block) => block is BlockType.Torch or BlockType.Glowstone;

    /// <summary>
    /// Looks in the 3×3×3 block around LightTarget and eats the first edible light that can be set
    /// to air. The search covers the case where the target block is no longer exactly at the stored
    /// point.
    /// </summary>
    private bool TrySwallowLight(World world, Mob m)
    {
        if (!allowMobBlockBreak)
            return false;
        int bx = (int)Math.Floor(m.LightTarget.X), by = (int)Math.Floor(m.LightTarget.Y), bz = (int)Math.Floor(m.LightTarget.Z);
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    int x = bx + dx, y = by + dy, z = bz + dz;
                    BlockType block = world.GetBlock(x, y, z);
                    if (!IsEdibleLight(block) || !world.SetBlockRaw(x, y, z, BlockType.Air))
                        continue;
                    brokenBlocks.Add((x, y, z, block));
                    // A glowbud adds 4 charge and a torch adds 1, capped at 12. For example, a
                    // charge of 10 plus a glowbud gives 12.
                    m.LanternCharge = Math.Min(SnufferMaxCharge, m.LanternCharge + (block == BlockType.Glowstone ? 4 : 1));
                    return true;
                }
        return false;
    }

    /// <summary>
    /// A ranged caster that only fights in rain or snow. In any other weather it loses 6 health
    /// every 0.5 seconds and is reported in dying once its health reaches zero.
    /// </summary>
    private void TickStormcaller(World world, Mob m, float dt, double time,
        IReadOnlyList<Vector3> targets, List<(int Index, int Damage, bool Mining, Vector3 Knockback, bool FromLight)> hits,
        List<int> dying)
    {
        bool stormy = world.Weather.Kind is WeatherKind.Rain or WeatherKind.Snow;
        if (!stormy)
        {
            m.Charging = false;
            if (time >= m.MeltTickAt)
            {
                m.MeltTickAt = time + StormcallerMeltInterval;
                m.Health -= StormcallerMeltDamage;
                if (m.Health <= 0)
                    dying.Add(m.Id);
            }
            Wander(world, m, dt, time);
            return;
        }
        if (targets.Count == 0)
        {
            Wander(world, m, dt, time);
            return;
        }
        int nearest = -1;
        float nearestDist = float.MaxValue;
        for (int i = 0; i < targets.Count; i++)
        {
            float d = (targets[i] - m.Pos).Length();
            if (d < nearestDist) { nearestDist = d; nearest = i; }
        }
        if (nearest < 0 || nearestDist > Aggro)
        {
            Wander(world, m, dt, time);
            return;
        }
        Vector3 to = targets[nearest] - m.Pos;
        to.Y = 0f;
        float flat = to.Length();
        if (flat > 0.01f) m.Yaw = MathF.Atan2(to.X, to.Z);
        // It keeps a band of 9 to 10.5 horizontal units: it approaches when farther, backs away
        // when closer, and holds in between. It does not move at all while charging.
        if (!m.Charging && flat > 0.01f)
        {
            Vector3 dir = to / flat;
            if (flat > 10.5f)
                TryMoveToward(world, m, dir, targets[nearest], dt, time, StormcallerSpeed);
            else if (flat < StormcallerStandoff)
                TryMoveToward(world, m, -dir, m.Pos - dir * 4f, dt, time, StormcallerSpeed);
        }
        SettleOnFloor(world, m);
        if (m.Charging)
        {
            // The strike resolves at the position locked when the charge began, 1.35 seconds
            // earlier, so targets that moved away escape it.
            if (time < m.StrikeAt) return;
            m.Charging = false;
            m.NextAttack = time + StormcallerStrikeCooldown;
            m.AttackUntil = time + 0.3;
            explosions.Add(m.StrikeTarget);
            for (int i = 0; i < targets.Count; i++)
            {
                Vector3 d = targets[i] - m.StrikeTarget;
                // Targets within 2.6 units of the strike point take 9 damage, with Mining set, and
                // a horizontal push of 6.
                if (d.Length() > StormcallerStrikeRadius) continue;
                Vector3 flatKb = d;
                flatKb.Y = 0f;
                if (flatKb.LengthSquared() > 1e-3f) flatKb = Vector3.Normalize(flatKb) * 6f;
                hits.Add((i, StormcallerStrikeDamage, true, flatKb, true));
            }
            return;
        }
        // A charge needs the cooldown finished, the nearest target within 17 units and
        // HasClearAttackPath to succeed.
        if (time >= m.NextAttack && nearestDist <= StormcallerStrikeRange && HasClearAttackPath(world, m.Pos, targets[nearest]))
        {
            m.Charging = true;
            m.StrikeAt = time + StormcallerWindup;
            m.StrikeTarget = targets[nearest];
        }
    }

    /// <summary>
    /// Shy wildlife. It flees the nearest non-passive, non-NPC mob within 26 units (676 is 26
    /// squared), ignoring dormant quills, and otherwise wanders slowly with frequent pauses.
    /// </summary>
    private void TickQuill(World world, Mob m, float dt, double time)
    {
        Vector3 threatAt = Vector3.Zero;
        float best = 676f;
        bool alarmed = false;
        foreach (Mob other in mobs.Values)
        {
            if (other.Id == m.Id || other.IsNpc || IsPassive(other.Species))
                continue;
            if (other.Species == MobSpecies.Quill && other.Dormant)
                continue;
            float d = (other.Pos - m.Pos).LengthSquared();
            if (d >= best)
                continue;
            best = d;
            threatAt = other.Pos;
            alarmed = true;
        }
        if (alarmed)
        {
            m.Alarmed = true;
            // The alarm is renewed on every tick a threat is seen and lapses 5 seconds after the
            // last sighting. Fleeing itself only happens while a threat is present.
            m.AlarmUntil = time + QuillAlarmSeconds;
            Vector3 away = m.Pos - threatAt;
            away.Y = 0f;
            if (away.LengthSquared() > 1e-4f)
            {
                away = Vector3.Normalize(away);
                m.Yaw = MathF.Atan2(away.X, away.Z);
                if (TryRoamStep(world, m, 4.8f * dt, time, out Vector3 fled))
                    m.Pos = fled;
            }
            SettleOnFloor(world, m);
            return;
        }
        if (m.Alarmed && time >= m.AlarmUntil)
            m.Alarmed = false;
        // A new plan is only chosen when the timer ends and no blocked state is pending. One time
        // in three the plan is to stand still.
        if (time >= m.WanderUntil && !m.DirectionBlocked)
        {
            m.WanderUntil = time + LatchAmbushWindow + rng.NextDouble() * DeepmawChargeTimeout;
            if (rng.Next(3) == 0)
                m.WanderDir = Vector3.Zero;
            else
            {
                double heading = rng.NextDouble() * Math.PI * 2.0;
                Vector3 dir = new((float)Math.Cos(heading), 0f, (float)Math.Sin(heading));
                if (IsUnderLowTreeCanopy(world, m.Pos))
                    dir = SteerAwayFromCanopy(world, m.Pos, dir);
                m.WanderDir = dir;
            }
        }
        if (m.WanderDir.LengthSquared() > 1e-3f)
        {
            m.Yaw = MathF.Atan2(m.WanderDir.X, m.WanderDir.Z);
            if (TryRoamStep(world, m, 1.2f * dt, time, out Vector3 walked))
                m.Pos = walked;
            else if (!m.DirectionBlocked && time >= m.DetourUntil)
                m.WanderUntil = 0;
        }
        SettleOnFloor(world, m);
    }

    /// <summary>
    /// A pack animal. While FollowUntil is in the future it walks toward FollowTarget at 3.4 units
    /// per second, stopping within 3 horizontal units; otherwise it wanders.
    /// </summary>
    private void TickDraybeast(World world, Mob m, float dt, double time)
    {
        if (time < m.FollowUntil)
        {
            Vector3 to = m.FollowTarget - m.Pos;
            to.Y = 0f;
            float d = to.Length();
            if (d > DraybeastFollowStop)
            {
                m.Yaw = MathF.Atan2(to.X, to.Z);
                TryMoveToward(world, m, to / d, m.FollowTarget, dt, time, DraybeastFollowSpeed);
            }
            SettleOnFloor(world, m);
            return;
        }
        if (time >= m.WanderUntil && !m.DirectionBlocked)
        {
            // Plans last 3 to 7 seconds, and half of them are pauses. The movement and replanning
            // work as in the quill's wandering.
            m.WanderUntil = time + 3.0 + rng.NextDouble() * 4.0;
            if (rng.Next(2) == 0)
                m.WanderDir = Vector3.Zero;
            else
            {
                double heading = rng.NextDouble() * Math.PI * 2.0;
                Vector3 dir = new((float)Math.Cos(heading), 0f, (float)Math.Sin(heading));
                if (IsUnderLowTreeCanopy(world, m.Pos))
                    dir = SteerAwayFromCanopy(world, m.Pos, dir);
                m.WanderDir = dir;
            }
        }
        if (m.WanderDir.LengthSquared() > 1e-3f)
        {
            m.Yaw = MathF.Atan2(m.WanderDir.X, m.WanderDir.Z);
            if (TryRoamStep(world, m, 2.2f * dt, time, out Vector3 walked))
                m.Pos = walked;
            else if (!m.DirectionBlocked && time >= m.DetourUntil)
                m.WanderUntil = 0;
        }
        SettleOnFloor(world, m);
    }

    /// <summary>
    /// The WildlifeObserved callback is asked first, and when it is unset the null-conditional
    /// falls through. Otherwise any observer within 192 units counts, compared as squared distances
    /// to avoid a square root.
    /// </summary>
    private bool IsWildlifeObserved(Vector3 position, IReadOnlyList<Vector3> observers)
    {
        if (WildlifeObserved?.Invoke(position) == true)
            return true;
        foreach (Vector3 observer in observers)
            if (Vector3.DistanceSquared(position, observer) <= 192f * 192f)
                return true;
        return false;
    }
}
