/*
 * Runs the per-tick movement of several creature kinds and the arrows they shoot. Treat calls give
 * cats a target and a ten-second interest window. Sheep steer by their horizontal distance to a
 * herd leader. Birds blend fleeing, random wandering, flocking and a terrain-following lift, while
 * swimmers flee or wander and are held inside deep water. Walking movement goes through ordered
 * lists of candidate headings and TryStep, which picks a flat step, a ledge hop or a drop. A
 * blocked-direction record on each mob limits replanning when the same heading keeps failing, and
 * arrows are swept in short substeps against blocks and target boxes.
 */
using System.Numerics;
using Alritix;
using Alritix.PluginApi;

namespace Alritix;

public partial class MobManager
{
    // Draws every cat within radius toward a treat. Returns how many cats
    // were within radius.
    public int AttractCatsTo(Vector3 source, double time, float radius = 12f)
    {
        int attracted = 0;
        // Comparing squared distances avoids a square root per cat; with the default radius of 12,
        // any cat whose squared distance is at most 144 is counted.
        float radiusSquared = radius * radius;
        foreach (Mob m in mobs.Values)
        {
            if (m.Species != MobSpecies.Cat) continue;
            // Only a strictly greater distance is skipped, so a cat exactly on the radius is
            // attracted.
            if (Vector3.DistanceSquared(m.Pos, source) > radiusSquared) continue;
            attracted++;
            // A later call overwrites the target, so the most recent treat wins; unlike
            // OfferCatTreat, this path leaves UpsetUntil alone.
            m.TreatTarget = source;
            m.TreatInterestUntil = time + 10.0;
        }
        return attracted;
    }
    // Individual treat offer sent by the client when a cat is directly clicked.
    public bool OfferCatTreat(int id, Vector3 source, double time)
    {
        // An unknown id or a non-cat returns false and leaves every mob unchanged.
        if (!this.mobs.TryGetValue(id, out Mob? m) || m.Species != MobSpecies.Cat) return false;
        m.UpsetUntil = 0; // head-pets and treat calls cancel being shaken off
        m.TreatTarget = source;
        m.TreatInterestUntil = time + 10.0;
        return true;
    }
    /// <summary>
    /// Chooses a sheep's behaviour by horizontal distance to its leader: beyond 6 blocks it chases,
    /// closer than BruteKnockbackMul it backs away, and in between it wanders normally.
    /// </summary>
    private void WanderWithHerd(World world, Mob sheep, float dt, double time)
    {
        // Runs before any branch, so every outcome, including the leaderless one, gets the
        // trapped-animal recovery first.
        RecoverTrappedLandAnimal(world, sheep, time);

        // When no mob has that id, or that mob isn't a sheep, the link is reset to 0 and the sheep
        // wanders alone until something assigns a new leader.
        if (!mobs.TryGetValue(sheep.HerdLeaderId, out Mob? leader) || leader.Species != MobSpecies.Sheep)
        {
            sheep.HerdLeaderId = 0;
            Wander(world, sheep, dt, time);
            return;
        }

        Vector3 toLeader = leader.Pos - sheep.Pos;
        // Height is dropped, so a leader on a ledge 5 blocks up but 4 blocks across counts as 4
        // away.
        toLeader.Y = 0;
        float distance = toLeader.Length();
        if (distance > 6f)
        {
            sheep.WanderDir = distance > 0.001f ? toLeader / distance : Vector3.Zero;
            sheep.WanderUntil = time + 1.0;
            sheep.Yaw = (float)Math.Atan2(sheep.WanderDir.X, sheep.WanderDir.Z);
            // The speed tiers are 0.78 × Speed beyond 14 blocks and 0.58 × Speed otherwise; at 10
            // blocks the slower tier applies. The leader's position is the goal used to score
            // detours.
            TryMoveToward(world, sheep, sheep.WanderDir, leader.Pos, dt, time, distance > 14f ? Speed * 0.78f : Speed * 0.58f);
            SettleOnFloor(world, sheep);
            return;
        }

        if (distance < BruteKnockbackMul && distance > 0.001f)
        {
            // The sheep heads straight away from the leader and aims at a point 3 blocks along
            // that heading, at 0.38 × Speed, for half a second.
            sheep.WanderDir = -toLeader / distance;
            sheep.WanderUntil = time + 0.5;
            sheep.Yaw = (float)Math.Atan2(sheep.WanderDir.X, sheep.WanderDir.Z);
            TryMoveToward(world, sheep, sheep.WanderDir, sheep.Pos + sheep.WanderDir * 3f, dt, time, Speed * 0.38f);
            SettleOnFloor(world, sheep);
            return;
        }

        Wander(world, sheep, dt, time);
    }

    private void Fly(World world, Mob m, float dt, double time, IReadOnlyList<Vector3> targets)
    {
        WildlifeProfile? profile = AmbientWildlife.Get(m.Species);
        // Cave-air birds never draw, and later hold their current height instead of rising toward
        // the terrain.
        bool flyUpExempt = profile != null && profile.Habitat == WildlifeHabitat.CaveAir;
        // A bird inside a blocked cell is moved to the escape cell, drawing and any detour are
        // cancelled, and it heads straight up for 0.8 s. If no escape is found, it carries on from
        // where it is.
        if (!IsBirdCellClear(world, m.Pos.X, m.Pos.Y, m.Pos.Z) && TryFindBirdEscape(world, m.Pos, out Vector3 escape))
        {
            m.Pos = escape;
            m.Drawing = false;
            m.WanderDir = Vector3.UnitY;
            m.WanderUntil = time + 0.8;
            m.DetourUntil = 0;
        }
        int bx = (int)Math.Floor(m.Pos.X), bz = (int)Math.Floor(m.Pos.Z);
        int surfTop = world.GetSurfaceHeight(bx, bz);
        // Drawing needs a surface above -63, a solid-collision block directly under it, and the
        // surface cell and the cell above it free of water, grass and solids.
        bool canDraw = !flyUpExempt && surfTop > -63 && Blocks.IsSolidCollision(world.GetBlock(bx, surfTop - 1, bz))
                       && IsBirdCellClear(world, bx + 0.5f, surfTop, bz + 0.5f);
        if (m.Drawing)
        {
            // Drawing ends when its timer runs out or the spot stops qualifying. The new heading
            // follows the current yaw with a 0.8 upward part, and it is normalized later.
            if (time >= m.WanderUntil || !canDraw)
            {
                m.Drawing = false;
                m.WanderUntil = time + 0.8;
                m.WanderDir = new Vector3(
                    (float)Math.Sin(m.Yaw), 0.8f, (float)Math.Cos(m.Yaw));
            }
            else
            {
                // Glide toward the surface at a limited rate while drawing.
                float nudge = Math.Min(BruteKnockbackMul * dt,
                    Math.Abs(m.Pos.Y - surfTop));
                // The nudge is the smaller of the rate step and the remaining gap, so it never
                // overshoots. From Y 70 over a surface at 64 it moves down by BruteKnockbackMul ×
                // dt or 6, whichever is less. The return skips all horizontal movement while
                // drawing.
                m.Pos.Y += Math.Sign(surfTop - m.Pos.Y) * nudge;
                return;
            }
        }

        var seek = Vector3.Zero;
        // Only targets closer than 6 blocks matter, and each closer one replaces the last, so the
        // nearest target decides.
        float nearest = 6f;
        // The check is true when the profile is missing or Skittish is true, so only species
        // explicitly marked non-skittish ignore targets.
        if (AmbientWildlife.Get(m.Species)?.Skittish != false)
        {
            foreach (Vector3 t in targets)
            {
                // Distance is taken from one block above the target's feet. The flee heading is
                // the unit direction away plus 0.45 upward.
                Vector3 away = m.Pos - (t + new Vector3(0, 1f, 0));
                float dist = away.Length();
                if (dist >= nearest || dist < 0.001f) continue;
                nearest = dist;
                seek = away / dist + new Vector3(0, 0.45f, 0);
            }
        }

        if (seek.LengthSquared() < 0.001f)
        {
            // A new heading is picked when the timer has expired and no direction is blocked, or
            // when there is no heading at all. While blocked, an expired timer keeps the old
            // heading.
            if ((!m.DirectionBlocked && time >= m.WanderUntil) || m.WanderDir.LengthSquared() < 0.001f)
            {
                // On each pick a phoenix starts drawing 4% of the time and other birds 18%, but
                // only within 9 blocks above the surface.
                double drawChance = m.Species == MobSpecies.Phoenix ? 0.04 : 0.18;
                if (canDraw && m.Pos.Y - surfTop < 9f && rng.NextDouble() < drawChance)
                {
                    m.Drawing = true;
                    // A draw lasts 3 to 7 seconds, and returning here skips movement for this
                    // tick.
                    m.WanderUntil = time + 3 + rng.NextDouble() * 4;
                    return;
                }
                double yaw = rng.NextDouble() * Math.PI * 2;
                // The vertical part is (r − 0.45) × 0.35, from about −0.16 to 0.19, so new wander
                // headings tilt slightly upward on average.
                m.WanderDir = new Vector3(
                    (float)Math.Cos(yaw),
                    (float)(rng.NextDouble() - 0.45) * 0.35f,
                    (float)Math.Sin(yaw));
                // Each wander heading lasts 1.8 to 5 seconds.
                m.WanderUntil = time + 1.8 + rng.NextDouble() * 3.2;
            }
            seek = m.WanderDir;
        }

        // Cohesion, alignment and separation toward birds of the same species
        // within eight blocks, so a flock keeps together without stacking up.
        Vector3 flock = Vector3.Zero, heading = Vector3.Zero, spacing = Vector3.Zero;
        int sources = 0;
        foreach (Mob peer in mobs.Values)
        {
            if (peer == m || peer.Species != m.Species) continue;
            Vector3 toward = peer.Pos - m.Pos;
            float dd = toward.LengthSquared();
            // Peers beyond HostileSpawnSpacingSq in squared distance, and peers at the same point,
            // are skipped; the latter also avoids dividing by zero below.
            if (dd > HostileSpawnSpacingSq || dd < 0.0001f) continue;
            flock += peer.Pos;
            heading += peer.WanderDir;
            // toward / dd has length 1 / distance, so the push grows as birds close in: 2 at half
            // a block apart, about 0.67 at 1.5 blocks.
            if (dd < 2.25f) spacing -= toward / dd; // personal space
            sources++;
        }
        if (sources > 0)
        {
            // This is the offset from the bird to its peers' mean position. Cohesion, alignment
            // and separation are weighted 0.22, 0.18 and 0.35.
            Vector3 centroid = flock / sources - m.Pos;
            if (centroid.LengthSquared() > 0.001f)
                seek += Vector3.Normalize(centroid) * 0.22f;
            if (heading.LengthSquared() > 0.001f)
                seek += Vector3.Normalize(heading) * 0.18f;
            seek += spacing * 0.35f;
        }

        // Gentle rise toward a few blocks above the terrain ahead, capped at 316.
        int ax = (int)Math.Floor(m.Pos.X + seek.X * 2f), az = (int)Math.Floor(m.Pos.Z + seek.Z * 2f);
        float surface = flyUpExempt
            ? m.Pos.Y
            : Math.Min(316f, world.GetSurfaceHeight(ax, az) + 6f);
        // The lift is proportional to the gap but clamped to ±0.5, so a deep valley or a high
        // cliff can't swamp the other steering.
        seek.Y += Math.Clamp((surface - m.Pos.Y) * CreaturePersonalSpace, -0.5f, 0.5f);

        // Phoenix specific routines.

        if (m.Species == MobSpecies.Phoenix)
        {
            // Slow corkscrew turn with a gentle vertical bob.
            float roll = ((m.Id & 1) == 0 ? 1f : -1f) * 0.42f * dt;
            float cr = (float)Math.Cos(roll), sr = (float)Math.Sin(roll);
            seek = new Vector3(
                seek.X * cr - seek.Z * sr,
                seek.Y + (float)Math.Sin(time * 0.75 + m.Id) * 0.08f,
                seek.X * sr + seek.Z * cr);
            // Storing the rotated heading as the wander heading lets the turn build up over ticks
            // instead of resetting each time.
            m.WanderDir = seek;
        }

        // Falls back to straight up, so Normalize never receives a zero vector.
        if (seek.LengthSquared() < 0.001f) seek = Vector3.UnitY;
        seek = Vector3.Normalize(seek);
        // The profile speed, or 3.1 blocks per second without a profile, is scaled by dt into this
        // tick's step length.
        float speed = (AmbientWildlife.Get(m.Species)?.Speed ?? 3.1f) * dt;
        // An active detour overrides all steering, fleeing included.
        if (time < m.DetourUntil) seek = m.DetourDir;
        Vector3 next = m.Pos + seek * speed;
        // When the step is blocked and no detour is clear, the bird stays put for this tick, and
        // neither its blocked state nor its yaw changes.
        if (!IsBirdCellClear(world, next.X, next.Y, next.Z))
        {
            // Wing around the obstruction (slide along it / over it) instead of
            // freezing in place.

            if (!TryFlightDetour(world, m.Pos, seek, speed, out seek, out next))
                return;
            m.DetourDir = seek;
            // The detour is held for 0.6 s and also becomes the wander heading for 0.8 s, so the
            // bird doesn't turn straight back into the obstacle.
            m.DetourUntil = time + 0.6;
            m.WanderDir = seek;
            m.WanderUntil = time + 0.8;
        }
        m.Pos = next;
        // Any successful flight step clears the blocked-direction record.
        ClearBlockedDirection(m);
        // Face its heading horizontally.
        if (seek.X * seek.X + seek.Z * seek.Z > 0.001f)
            m.Yaw = (float)Math.Atan2(seek.X, seek.Z);
    }

    // Deflect bird flight around a blocked heading: back and up, straight
    // back, the two horizontal flanks, straight up/down, then along the Z axis.
    // The first clear step wins.
    private static bool TryFlightDetour(World world, Vector3 position, Vector3 blocked,
        float stepLength, out Vector3 direction, out Vector3 candidate)
    {
        // This is the horizontal perpendicular of the heading. A purely vertical heading has none,
        // so +X is used instead.
        Vector3 side = new(-blocked.Z, 0, blocked.X);
        if (side.LengthSquared() < 0.001f) side = Vector3.UnitX;
        ReadOnlySpan<Vector3> options =
        [
            new Vector3(-blocked.X, 0.75f, -blocked.Z),
            -blocked,
            side,
            -side,
            Vector3.UnitY,
            -Vector3.UnitY,
            Vector3.UnitZ,
            -Vector3.UnitZ,
        ];
        foreach (Vector3 option in options)
        {
            // Each option is normalized, so every candidate moves exactly stepLength. On total
            // failure the outputs are a zero direction and the unchanged position.
            direction = Vector3.Normalize(option);
            candidate = position + direction * stepLength;
            if (IsBirdCellClear(world, candidate.X, candidate.Y, candidate.Z))
                return true;
        }
        direction = Vector3.Zero;
        candidate = position;
        return false;
    }

    private void Swim(World world, Mob m, float dt, double time, IReadOnlyList<Vector3> targets)
    {
        // Sinking back into the water happens before steering, so the flee and wander checks start
        // from a submerged position.
        KeepAquaticModelSubmerged(world, m);
        var flee = Vector3.Zero;
        // Swimmers react only to targets within 5 blocks, measured from 0.7 above the target's
        // feet.
        float nearest = 5f;

        // Skittish swimmers flee the nearest target.
        if (AmbientWildlife.Get(m.Species)?.Skittish != false)
        {
            foreach (Vector3 t in targets)
            {
                Vector3 away = m.Pos - (t + new Vector3(0, 0.7f, 0));
                float dist = away.Length();
                if (dist >= nearest || dist < 0.001f) continue;
                nearest = dist;
                flee = away / dist;
            }
        }
        // A new heading is picked when the old one expires or is missing. With an old heading, the
        // new yaw turns by up to ±90°, so swimmers drift rather than snapping around. The vertical
        // part is ±0.225 before normalizing.
        if (time >= m.WanderUntil || m.WanderDir.LengthSquared() < 0.001f)
        {
            double yaw = m.WanderDir.LengthSquared() < 0.001f
                ? rng.NextDouble() * Math.PI * 2
                : Math.Atan2(m.WanderDir.X, m.WanderDir.Z) + (rng.NextDouble() - 0.5) * Math.PI;
            m.WanderDir = Vector3.Normalize(new Vector3(
                (float)Math.Sin(yaw), (float)(rng.NextDouble() - 0.5) * 0.45f, (float)Math.Cos(yaw)));
            m.WanderUntil = time + AirloomSurfaceChargeInterval + rng.NextDouble() * 3.5;
        }
        // Fleeing takes priority, and wandering is used only when no target is close.
        if (flee.LengthSquared() < 0.001f) flee = m.WanderDir;
        // Each species gets its own vertical sway with an id-based phase: Deepmaw adds
        // DeepmawCircleTighten plus a ±0.18 sine, Airloom ±0.42 and Pale ±0.22.
        if (m.Species == MobSpecies.Deepmaw) flee.Y += DeepmawCircleTighten + (float)Math.Sin(time * 1.15 + m.Id) * 0.18f;
        else if (m.Species == MobSpecies.Airloom) flee.Y += (float)Math.Sin(time * 1.45 + m.Id * 0.73) * 0.42f;
        else if (m.Species == MobSpecies.MoonJelly) flee.Y += (float)Math.Sin(time * 0.8 + m.Id * 0.9) * 0.22f;
        // An active detour replaces the heading after the sway, so detours ignore the bobbing.
        if (time < m.DetourUntil) flee = m.DetourDir;
        flee = Vector3.Normalize(flee);

        float speed = (AmbientWildlife.Get(m.Species)?.Speed ?? 1.9f) * dt;
        float aquaticClearanceHeight = AquaticRenderHeight(m.Species);
        Vector3 next = m.Pos + flee * speed;
        // Both the anchor and the top of the model must stay in deep water at the next position,
        // otherwise a detour is sought.
        if (!IsAquaticVolumeSubmerged(world, next, aquaticClearanceHeight))
        {
            // Blocked underwater: dodge in the nearest clear direction and hold
            // it for a moment, rather than freezing on the spot.

            if (!TrySwimDetour(world, m.Pos, flee, aquaticClearanceHeight, speed, out flee, out next))
                return;
            m.DetourDir = flee;
            m.DetourUntil = time + 0.8;
            m.WanderDir = flee;
            // The wander timer restarts, so the swimmer keeps the dodge heading for a few seconds
            // after the detour window ends.
            m.WanderUntil = time + AirloomSurfaceChargeInterval + rng.NextDouble() * 3.5;
        }
        m.Pos = next;
        FaceAlong(m, flee);
    }

    // Rotate the blocked heading outward in 45° steps and pick the heading
    // that keeps the render volume submerged for the most steps ahead.

    private bool TrySwimDetour(World world, Vector3 position, Vector3 blockedDirection,
        float clearanceHeight, float stepLength, out Vector3 direction, out Vector3 candidate)
    {
        direction = Vector3.Zero;
        candidate = position;
        // The yaw uses Atan2(X, Z), matching the Sin/Cos construction below, so a turn of 0
        // reproduces the blocked heading.
        double blocked = Math.Atan2(blockedDirection.X, blockedDirection.Z);
        // A random side decides which way the first turn goes, so swimmers don't all dodge the
        // same way.
        int side = rng.Next(2) == 0 ? -1 : 1;
        int bestClearance = 0;
        for (int ring = 0; ring < 8; ring++)
        {
            // The turns in 45° steps run 0, +1, −1, +2, −2, +3, −3, +4 times side, so nearer
            // headings are tried first and the reverse heading comes last.
            int turn = ((ring + 1) / 2) * ((ring % 2) == 0 ? -side : side);
            double yaw = blocked + turn * Math.PI / 4;
            for (int pitchIndex = 0; pitchIndex < 3; pitchIndex++)
            {
                // Each yaw is tried level, then tilted down by 0.65, then up by 0.65, before
                // normalizing.
                float pitch = pitchIndex == 0 ? 0f : pitchIndex == 1 ? -0.65f : 0.65f;
                Vector3 direct = Vector3.Normalize(new Vector3(
                    (float)Math.Sin(yaw), pitch, (float)Math.Cos(yaw)));
                Vector3 test = position + direct * stepLength;
                if (!IsAquaticVolumeSubmerged(world, test, clearanceHeight)) continue;

                // Clearance is 1 for the step itself plus one for each further probe at 0.5, 1.0
                // and 1.5 blocks past it that stays submerged, up to 4.
                int testClearance = 1;
                while (testClearance < 4)
                {
                    Vector3 further = test + direct * (0.5f * testClearance);
                    if (!IsAquaticVolumeSubmerged(world, further, clearanceHeight)) break;
                    testClearance++;
                }
                // The strict comparison means that on a tie the earlier, smaller and level turn
                // wins.
                if (testClearance <= bestClearance) continue;
                bestClearance = testClearance;
                direction = direct;
                candidate = test;
                if (testClearance == 4) return true;
            }
        }
        // When no heading reaches full clearance, the best partial one is still used; false comes
        // only when no step stays submerged.
        return bestClearance > 0;
    }

    // Bird cells: neither the cell nor the one above holds water, grass or
    // anything solid.

    private static bool IsBirdCellClear(World world, float x, float y, float z)
    {
        // Heights outside −63 to 317 are treated as blocked, which keeps birds within that band.
        if (y < -63f || y > 317) return false;
        int bx = (int)Math.Floor(x), by = (int)Math.Floor(y), bz = (int)Math.Floor(z);
        // Two stacked cells are checked, so a bird needs a clear column two blocks tall.
        switch (world.GetBlock(bx, by, bz))
        {
            case BlockType.Grass: case BlockType.Water:
            case var g when Blocks.IsSolidCollision(g):
                return false;
        }
        switch (world.GetBlock(bx, by + 1, bz))
        {
            case BlockType.Grass: case BlockType.Water:
            case var g when Blocks.IsSolidCollision(g):
                return false;
        }
        return true;
    }

    // Nearest clear cell for a bird embedded in terrain: straight up first,
    // then rings around the pocket. Returns false while still enclosed
    // beyond the search.

    private static bool TryFindBirdEscape(World world, Vector3 from, out Vector3 escape)
    {
        int bx = (int)Math.Floor(from.X), by = (int)Math.Floor(from.Y), bz = (int)Math.Floor(from.Z);
        // The bird is first tried 1 to 4 blocks straight up, centred in the cell and 0.05 above
        // its floor.
        for (int dy = 1; dy <= 4; dy++)
        {
            float ey = by + dy + 0.05f;
            if (IsBirdCellClear(world, bx + 0.5f, ey, bz + 0.5f))
            {
                escape = new Vector3(bx + 0.5f, ey, bz + 0.5f);
                return true;
            }
        }
        for (int ring = 1; ring <= 3; ring++)
            for (int dy = 0; dy >= -2; dy--) // keep close to the pocket's mouth
                for (int dx = -ring; dx <= ring; dx++)
                    for (int dz = -ring; dz <= ring; dz++)
                    {
                        // Only the outer square of each ring is tested, which is 8 cells for ring
                        // 1 and 16 for ring 2.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                        float ex = bx + dx + 0.5f, ey = by + dy + 0.05f, ez = bz + dz + 0.5f;
                        if (IsBirdCellClear(world, ex, ey, ez))
                        {
                            escape = new Vector3(ex, ey, ez);
                            return true;
                        }
                    }
        escape = from;
        return false;
    }

    private static bool IsWaterCell(World world, Vector3 pos)
    {
        int bx = (int)Math.Floor(pos.X), by = (int)Math.Floor(pos.Y), bz = (int)Math.Floor(pos.Z);
        // The height range is checked before GetBlock, so cells outside −64 to 319 count as dry.
        return by >= -64 && by <= 319 && world.GetBlock(bx, by, bz) == BlockType.Water;
    }

    /// <summary>
    /// Species not listed get 0.05, so their volume check barely reaches beyond the anchor's own
    /// cell.
    /// </summary>
    private static float AquaticRenderHeight(MobSpecies species) => species switch
    {
        MobSpecies.Airloom => 0.8125f,
        MobSpecies.MoonJelly => 1.5f,
        MobSpecies.KelpDancer => 0.46875f,
        MobSpecies.Deepmaw => 1.1875f,
        MobSpecies.RiverDolphin => 1.075f,
        _ => 0.05f
    };

    // Both the anchor and the top of the render volume must be in deep water.

    private static bool IsAquaticVolumeSubmerged(World world, Vector3 anchor, float renderHeight)
    {
        if (!IsWaterCell(world, anchor)) return false;
        // The top probe is 0.02 below the model's height, so a model of exactly one block doesn't
        // test the cell above. Pale probes 1.48 above its anchor.
        float top = Math.Max(0, renderHeight - 0.02f);
        return IsWaterCell(world, anchor + new Vector3(0, top, 0));
    }
    // Sink a swimmer up to three blocks until its model is submerged again,
    // turning an upward heading downward.

    private static void KeepAquaticModelSubmerged(World world, Mob mob)
    {
        float renderHeight = AquaticRenderHeight(mob.Species);
        if (IsAquaticVolumeSubmerged(world, mob.Pos, renderHeight)) return;
        var rescue = mob.Pos;
        // The swimmer is lowered in steps of KnockbackStopSq, up to 12 times, and takes the first
        // submerged position. If none works it is left where it is.
        for (int descent = 0; descent < 12; descent++)
        {
            rescue.Y -= KnockbackStopSq;
            if (!IsAquaticVolumeSubmerged(world, rescue, renderHeight)) continue;
            mob.Pos = rescue;
            // An upward heading is mirrored downward, so the swimmer doesn't climb straight back
            // out of the water.
            if (mob.WanderDir.Y > 0) mob.WanderDir.Y = -mob.WanderDir.Y;
            return;
        }
    }

    private void FireArrow(Mob m, Vector3 targetFeet, double time)
    {
        // The arrow starts 1.35 above the archer's feet, the same eye height HasClearAttackPath
        // uses, and aims 0.9 above the target's feet.
        Vector3 origin = m.Pos + new Vector3(0, 1.35f, 0);
        Vector3 aim = targetFeet + new Vector3(0, 0.9f, 0) - origin;
        // If the origin and aim point coincide there is no direction, so no arrow is fired.
        if (aim.LengthSquared() < 0.0001f) return;
        aim = Vector3.Normalize(aim);
        // The speed is 17 blocks per second and the lifetime 3 s. TickArrows never changes the
        // velocity, so an arrow flies straight for at most about 51 blocks.
        arrows[nextArrowId] = new Arrow
        {
            Id = nextArrowId,
            Pos = origin,
            Vel = aim * 17f,
            DieAt = time + ArrowMaxLife,
        };
        nextArrowId++;
    }

    private void TickArrows(World world, float dt, double time, IReadOnlyList<Vector3> targets,
        List<(int Target, int Amount, bool Arrow, Vector3 Origin, bool Touch)> hits)
    {
        if (arrows.Count == 0) return;
        List<int>? spent = null;
        foreach (Arrow arrow in arrows.Values)
        {
            // The substep count keeps each substep at or under 0.4 blocks, so arrows don't pass
            // through blocks or targets. At 17 blocks per second and dt 0.05 the tick covers 0.85
            // blocks, giving 3 substeps of about 0.28.
            float who = arrow.Vel.Length() * dt;
            int sweep = Math.Max(1, (int)Math.Ceiling(who / 0.4f));
            Vector3 step = arrow.Vel * (dt / sweep);
            bool done = false;
            for (int i = 0; i < sweep && !done; i++)
            {
                arrow.Pos += step;
                if (Blocks.IsSolid(world.GetBlock((int)Math.Floor(arrow.Pos.X), (int)Math.Floor(arrow.Pos.Y), (int)Math.Floor(arrow.Pos.Z))))
                {
                    done = true;
                    break;
                }
                for (int t = 0; t < targets.Count; t++)
                {
                    Vector3 target = targets[t];
                    // The hit box runs ±0.4 blocks horizontally around the target's feet and from
                    // 0.1 below to 1.9 above them.
                    if (arrow.Pos.X < target.X - 0.4f || arrow.Pos.X > target.X + 0.4f ||
                        arrow.Pos.Y < target.Y - 0.1f || arrow.Pos.Y > target.Y + 1.9f ||
                        arrow.Pos.Z < target.Z - 0.4f || arrow.Pos.Z > target.Z + 0.4f) continue;
                    // The hit records the target's index in the list, 4 damage and the arrow flag.
                    // Only the first target in list order is hit, and the arrow stops there.
                    hits.Add((t, 4, true, Vector3.Zero, false));
                    done = true;
                    break;
                }
            }
            // An expired arrow still moves once in its final tick before it is removed.
            if (done || time >= arrow.DieAt)
                (spent ??= []).Add(arrow.Id);
        }
        // Removal waits until after the loop, because the dictionary can't change while it is
        // being enumerated.
        if (spent != null) foreach (int id in spent) arrows.Remove(id);
    }

    private static bool HasClearAttackPath(World world, Vector3 mobFeet, Vector3 targetFeet)
    {
        // Both rays, eye to torso and eye to head, must be unblocked, so partial cover over either
        // one blocks the attack.
        Vector3 eye = mobFeet + new Vector3(0, 1.35f, 0);
        Vector3 torso = targetFeet + new Vector3(0, 0.75f, 0);
        Vector3 head = targetFeet + new Vector3(0, 1.25f, 0);
        return !Blocked(world, eye, torso) && !Blocked(world, eye, head);
    }

    // Steps a roaming mob along its wander heading; when blocked, detours
    // toward the candidate that lands closest to a point eight blocks ahead.

    private bool TryRoamStep(World world, Mob mob, float distance, double time, out Vector3 moved)
    {
        moved = mob.Pos;
        if (mob.WanderDir.LengthSquared() < 0.001f) return false;
        // Detours are scored against a point 8 blocks ahead on the wander heading, so they keep
        // the mob's general course.
        Vector3 intent = mob.Pos + Vector3.Normalize(mob.WanderDir) * 8f;
        List<Vector3> directions = BuildMoveCandidates(mob, mob.WanderDir, time);
        if (directions.Count == 0) return false;

        bool ambientSurface = AmbientWildlife.IsAmbient(mob.Species);
        // Ambient species use half their body width and their full body height for clearance;
        // other mobs use 0.32 and 1.8.
        float stepWidth = ambientSurface ? AmbientWildlife.BodyWidth(mob.Species) * 0.5f : 0.32f, stepHeight = ambientSurface ? AmbientWildlife.BodyHeight(mob.Species) : 1.8f;
        // The first candidate is the active detour if there is one, otherwise the direct heading.
        if (TryStep(world, mob.Pos, directions[0], distance, out Vector3 stepped, stepWidth, stepHeight))
        {
            moved = stepped;
            ClearBlockedDirection(mob);
            // The detour heading is dropped only once its window has passed, so it stays first in
            // the list until then.
            if (time >= mob.DetourUntil) mob.DetourDir = Vector3.Zero;
            return true;
        }
        // The first failure against a new heading only records it and returns false. Alternatives
        // are searched only after the same heading has stayed blocked for two seconds.
        if (!BlockedDirectionReadyToReplan(mob, directions[0], time)) return false;

        int best = -1;
        float bestScore = float.PositiveInfinity;
        for (int d = 1; d < directions.Count; d++)
        {
            stepWidth = ambientSurface ? AmbientWildlife.BodyWidth(mob.Species) * 0.5f : 0.32f;
            stepHeight = ambientSurface ? AmbientWildlife.BodyHeight(mob.Species) : 1.8f;
            if (!TryStep(world, mob.Pos, directions[d], distance, out Vector3 candidate, stepWidth, stepHeight)) continue;
            float score = Vector3.DistanceSquared(
                new Vector3(candidate.X, 0, candidate.Z), new Vector3(intent.X, 0, intent.Z));
            // Landing under a low canopy costs CanopyDetourPenalty, so open ground wins unless the
            // canopy spot is much closer to the goal.
            if (IsUnderLowTreeCanopy(world, candidate)) score += CanopyDetourPenalty;
            if (score >= bestScore) continue;
            best = d;
            bestScore = score;
            // Only moved is updated; the caller must apply it to the mob.
            moved = candidate;
        }

        if (best >= 0)
        {
            mob.DetourDir = directions[best];
            mob.DetourUntil = time + 0.9 + rng.NextDouble() * 0.6;
            ClearBlockedDirection(mob);
            return true;
        }

        // When nothing is walkable, a random perpendicular side becomes the detour for 2.65 s and
        // the new blocked direction. moved stays at the current position.
        Vector3 direct = Vector3.Normalize(mob.WanderDir);
        Vector3 side = new(-direct.Z, 0, direct.X);
        if (rng.Next(2) == 0) side = -side;
        mob.DetourDir = side;
        mob.DetourUntil = time + 2.0 + 0.65;
        StartBlockedDirection(mob, side, time);
        return false;
    }

    private void TryMoveToward(World world, Mob mob, Vector3 direct, Vector3 target,
        float dt, double time, float moveSpeed = Speed)
    {
        Vector3 start = mob.Pos;
        // Works like TryRoamStep, but it moves the mob itself, scores candidates against the given
        // target, adds a flat 100 for low canopy, and holds a found detour for 0.75 to 1.2 s.
        List<Vector3> directions = BuildMoveCandidates(mob, direct, time);
        if (directions.Count == 0) return;
        if (TryStep(world, start, directions[0], moveSpeed * dt, out Vector3 moved))
        {
            mob.Pos = moved;
            ClearBlockedDirection(mob);
            if (time >= mob.DetourUntil) mob.DetourDir = Vector3.Zero;
            return;
        }
        if (!BlockedDirectionReadyToReplan(mob, directions[0], time)) return;

        int best = -1;
        var bestPos = start;
        float bestScore = float.PositiveInfinity;
        for (int d = 1; d < directions.Count; d++)
        {
            if (!TryStep(world, start, directions[d], moveSpeed * dt, out moved)) continue;
            float score = Vector3.DistanceSquared(
                new Vector3(moved.X, 0, moved.Z), new Vector3(target.X, 0, target.Z));
            if (IsUnderLowTreeCanopy(world, moved)) score += 100f;
            if (score < bestScore - 0.0001f || (d == 0 && Math.Abs(score - bestScore) <= 0.0001f))
            {
                best = d;
                bestScore = score;
                bestPos = moved;
            }
        }
        if (best >= 0)
        {
            mob.Pos = bestPos;
            mob.DetourDir = directions[best];
            mob.DetourUntil = time + 0.75 + rng.NextDouble() * 0.45;
            ClearBlockedDirection(mob);
            return;
        }
        Vector3 side = new(-direct.Z, 0, direct.X);
        if (rng.Next(2) == 0) side = -side;
        mob.DetourDir = side;
        // The fallback side detour lasts 2.5 s, slightly less than in TryRoamStep.
        mob.DetourUntil = time + 2.0 + 0.5;
        StartBlockedDirection(mob, side, time);
    }

    private static bool BlockedDirectionReadyToReplan(Mob mob, Vector3 direction, double time)
    {
        // A zero heading is replaced by +Z, so the record and the dot product always have a unit
        // vector.
        direction = direction.LengthSquared() < 0.001f ? Vector3.UnitZ : Vector3.Normalize(direction);
        // A new record is started, with false returned, when nothing is recorded or the heading
        // differs from the recorded one by enough that their dot product falls below
        // CinderHoundFlankAngle.
        if (!mob.DirectionBlocked || mob.BlockedDirection.LengthSquared() < 0.001f
            || Vector3.Dot(Vector3.Normalize(mob.BlockedDirection), direction) < CinderHoundFlankAngle)
        {
            StartBlockedDirection(mob, direction, time);
            return false;
        }
        // For the same heading, replanning is allowed once two seconds have passed since the
        // record began.
        return time - mob.DirectionBlockedSince >= BlockedDirectionRetrySeconds;
    }

    private static void StartBlockedDirection(Mob mob, Vector3 direction, double time)
    {
        if (direction.LengthSquared() < 0.001f) direction = Vector3.UnitZ;
        mob.DirectionBlocked = true;
        mob.BlockedDirection = Vector3.Normalize(direction);
        mob.DirectionBlockedSince = time;
        // Spend this no-path cool-down on the temporary detour instead of
        // letting surface roaming pick up a fresh goal immediately.
        mob.WanderUntil = Math.Max(mob.WanderUntil, time + 2.0 + 0.1);
    }

    private static void ClearBlockedDirection(Mob mob)
    {
        mob.DirectionBlocked = false;
        mob.BlockedDirection = Vector3.Zero;
        mob.DirectionBlockedSince = 0;
    }

    private static List<Vector3> BuildMoveCandidates(Mob mob, Vector3 direct, double time)
    {
        // side is the heading's horizontal perpendicular, used to build the flank blends.
        Vector3 side = new(-direct.Z, 0, direct.X);
        var candidates = new List<Vector3>(7);
        // An active detour goes first, so it is tried before the direct heading and becomes index
        // 0.
        if (time < mob.DetourUntil && mob.DetourDir.LengthSquared() > 0.001f)
            AddNormalized(candidates, mob.DetourDir);
        AddNormalized(candidates, direct);
        AddNormalized(candidates, direct + side * CinderHoundFlankAngle);
        AddNormalized(candidates, direct - side * CinderHoundFlankAngle);
        AddNormalized(candidates, side);
        AddNormalized(candidates, -side);
        // The last two entries are mostly sideways with a slight forward lean, tried after the
        // pure sides.
        AddNormalized(candidates, direct * 0.35f + side);
        AddNormalized(candidates, direct * 0.35f - side);
        return candidates;
    }

    private static void AddNormalized(List<Vector3> dirs, Vector3 dir)
    {
        if (dir.LengthSquared() < 0.001f) return;
        dir = Vector3.Normalize(dir);
        foreach (Vector3 existing in dirs)
            if (Vector3.Dot(existing, dir) > 0.985f) return;
        dirs.Add(dir);
    }

    private static bool TryStep(World world, Vector3 from, Vector3 dir,
        float distance, out Vector3 moved, float halfWidth = 0.32f, float height = 1.8f)
    {
        moved = from;
        // A zero distance or a zero heading never moves the mob.
        if (distance <= 0 || dir.LengthSquared() < 0.001f) return false;

        Vector3 want = from + dir * distance;
        // The floor is looked up in the destination column, starting two blocks above the current
        // feet block.
        int floorY = FloorBelow(world,
            (int)Math.Floor(want.X), (int)Math.Floor(from.Y) + 2,
            (int)Math.Floor(want.Z));

        // Real drops stay drops: refuse a cliff rather than walking off it.
        if (from.Y - floorY > MaxStepDown)
            return TryDropDown(world, from, dir, distance, out moved, halfWidth, height);

        // Too high to step up: try a ledge hop instead.
        if (floorY - from.Y > 2.15f)
            return TryHopLedge(world, from, dir, distance, out moved, halfWidth, height);

        // Feet snap to the floor height, so small rises and dips are taken as part of a normal
        // step.
        var target = new Vector3(want.X, floorY, want.Z);
        // When the mob can't stand at the destination, a ledge hop is tried first and a drop
        // second.
        if (!CanStandAt(world, target, halfWidth, height))
            return TryHopLedge(world, from, dir, distance, out moved, halfWidth, height)
                || TryDropDown(world, from, dir, distance, out moved, halfWidth, height);

        // Even when the flat step works, a successful drop result replaces it.
        if (TryDropDown(world, from, dir, distance, out Vector3 dropped, halfWidth, height))
        { moved = dropped; return true; }

        moved = target;
        return true;
    }

    // Hop up onto a ledge roughly half a block to two blocks above the feet.
    private static bool TryHopLedge(World world, Vector3 from, Vector3 dir,
        float distance, out Vector3 moved, float halfWidth = 0.32f, float height = 1.8f)
    {
        moved = from;
        // The probe reaches at least LedgeHopProbe ahead, so a short step in one tick still
        // reaches the ledge's column.
        Vector3 want = from + dir * Math.Max(distance, LedgeHopProbe);
        int floorY = FloorBelow(world,
            (int)Math.Floor(want.X), (int)Math.Floor(from.Y) + 2,
            (int)Math.Floor(want.Z));
        float rise = floorY - from.Y;
        // Rises from 0.55 to 2.15 are accepted. With feet at 64.0, a floor at 66 (rise 2) passes
        // and a floor at 64 (rise 0) fails.
        if (rise < 0.55f || rise > 2.15f) return false;
        var target = new Vector3(want.X, floorY, want.Z);
        if (!CanStandAt(world, target, halfWidth, height)) return false;
        // The mob lands at the probe point, which can be farther than the requested distance.
        moved = target;
        return true;
    }
}
