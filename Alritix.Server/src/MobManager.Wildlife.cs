/*
 * Runs the server's per-tick behaviour for creatures. The wildlife tick tries a fixed priority
 * chain: react to being upset, rest when inactive, fly, swim, show a defensive display, spar as a
 * goat, idle, flee from players, then flock and wander. Nearly every ground path ends by snapping
 * the creature onto the floor below it. Angry bees circle and sting the nearest target, and cats
 * approach or run from the nearest target. Parked creatures return to the live `mobs` dictionary
 * once observed and their chunk is loaded. All state lives in `mobs`, in `parkedMobs` (keyed by
 * chunk), and in per-mob timers compared against the same `time` value; sparring goats point at
 * each other by id, so both sides must be cleared together.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Alritix;

public partial class MobManager
{
    /// <summary>
    /// Scans a square of chunks around each observer. Each side is twice the larger of the two
    /// ranges. A parked mob goes back into `mobs` only when `IsWildlifeObserved` accepts its own
    /// position against all observers, so mobs inside the square but not observed stay parked.
    /// </summary>
    private void RestoreNearbyMobs(World world, IReadOnlyList<Vector3> observers)
    {
        if (parkedMobs.Count == 0) return;
        // Taking the larger range keeps the chunk box at least as wide as either range.
        float radius = Math.Max(WildlifeSimulationRange, WildlifeRestoreRange);
        foreach (Vector3 observer in observers)
        {
            (int minCx, int minCz) = world.ChunkOf(observer.X - radius, observer.Z - radius);
            (int maxCx, int maxCz) = world.ChunkOf(observer.X + radius, observer.Z + radius);
            for (int cx = minCx; cx <= maxCx; cx++)
                for (int cz = minCz; cz <= maxCz; cz++)
                {
                    // Skips chunks with no parked list and chunks for which `GetChunk` gives null,
                    // so no mob is restored into an absent chunk.
                    if (!parkedMobs.TryGetValue((cx, cz), out var parked) || world.GetChunk(cx, cz) == null) continue;
                    // Iterates backwards so `RemoveAt` does not shift entries that are still
                    // unvisited.
                    for (int i = parked.Count - 1; i >= 0; i--)
                    {
                        Mob mob = parked[i];
                        if (!IsWildlifeObserved(mob.Pos, observers)) continue;
                        // `Dictionary.Add` throws on a duplicate key, so a parked mob's id must
                        // not also be live.
                        mobs.Add(mob.Id, mob);
                        parked.RemoveAt(i);
                    }
                    // Removes emptied lists, so the early `Count` check works and overlapping
                    // observer squares find nothing on a second visit.
                    if (parked.Count == 0) parkedMobs.Remove((cx, cz));
                }
        }
    }

    /// <summary>
    /// Returns false, doing nothing, when the bee is not alarmed or its alarm has just expired
    /// (which also clears `Alarmed`); otherwise returns true. It aims at a point 0.9 above the
    /// nearest target, circles it horizontally at a per-id standoff, bobs around that height, and
    /// queues a one-damage hit when inside the strike ring and off cooldown. Hit entries carry the
    /// index into `targets`, not an id.
    /// </summary>
    private static bool TickAngryBee(World world, Mob bee, float dt, double time, IReadOnlyList<Vector3> targets, List<(int victim, int dmg, bool crit, Vector3 impulse, bool fromPlayer)> hits)
    {
        if (!bee.Alarmed) return false;
        if (time >= bee.AlarmUntil)
        {
            bee.Alarmed = false;
            return false;
        }
        int targetIndex = -1;
        // This is a squared distance, so only targets closer than 28 count: one 27 away gives 729,
        // which is under 784.
        float nearest = 28f * 28f;
        Vector3 target = Vector3.Zero;
        for (int i = 0; i < targets.Count; i++)
        {
            Vector3 candidate = targets[i] + new Vector3(0f, 0.9f, 0f);
            float distance = Vector3.DistanceSquared(bee.Pos, candidate);
            if (distance >= nearest) continue;
            nearest = distance;
            targetIndex = i;
            target = candidate;
        }
        // With no target in range the bee stays alarmed but hovers with a zero heading.
        if (targetIndex < 0)
        {
            bee.WanderDir = Vector3.Zero;
            return true;
        }
        Vector3 toTarget = target - bee.Pos;
        float targetDistance = toTarget.Length();
        Vector3 outward = bee.Pos - target;
        outward.Y = 0f;
        float radial = outward.Length();
        // The flattened outward direction is undefined when the bee is directly above or below the
        // target. In that case, a fixed per-id angle is used so bees still spread out.
        if (radial > 0.001f) outward /= radial;
        else
        {
            double shuffle = bee.Id * 2.399963229728653;
            outward = new Vector3((float)Math.Cos(shuffle), 0f, (float)Math.Sin(shuffle));
        }
        // Standoff is 3 plus a per-id fraction in hundredths, computed left to right in integers.
        // Id 5 gives 185 % 100 = 85, so 3.85.
        float standoff = BeeOrbitMinRadius + bee.Id * 37 % 100 / 100f;
        // Positive values push the bee out when it is too close, negative values pull it in. At
        // radial 2 with standoff 3.85, (1.85 × 2.2) = 4.07, which clamps to 3.2.
        float radialCorrection = Math.Clamp((standoff - radial) * 2.2f, -3.2f, 3.2f);
        // Even ids circle one way and odd ids the other, so a swarm does not move in lockstep.
        float orbitSign = (bee.Id & 1) == 0 ? 1f : -1f;
        Vector3 tangent = new Vector3(-outward.Z, 0f, outward.X) * orbitSign;
        // The target height follows a sine of amplitude 0.55 with a per-id phase, which makes each
        // bee bob independently.
        float desiredHeight = target.Y + (float)Math.Sin(time * 2.1 + bee.Id) * 0.55f;
        float climb = Math.Clamp((desiredHeight - bee.Pos.Y) * 2.4f, -2.2f, 2.2f);
        Vector3 velocity = tangent * BeeOrbitSpeed + outward * radialCorrection + Vector3.UnitY * climb;
        float length = velocity.Length();
        if (length > BeeMaxSpeed) velocity *= BeeMaxSpeed / length;
        if (velocity.LengthSquared() > 0.001f)
        {
            Vector3 direction = Vector3.Normalize(velocity);
            bee.WanderDir = direction;
            bee.Drawing = false;
            // Faces the target rather than the velocity, so the bee looks at its victim while
            // circling.
            FaceAlong(bee, toTarget);
            Vector3 at = bee.Pos + velocity * dt;
            // If the full step is blocked, a second try drops the radial correction and keeps only
            // orbit and climb. If that is blocked too, the bee holds still this tick.
            if (IsBirdCellClear(world, at.X, at.Y, at.Z))
            {
                bee.Pos = at;
                ClearBlockedDirection(bee);
            }
            else
            {
                at = bee.Pos + tangent * (BeeOrbitSpeed * dt) + Vector3.UnitY * (climb * dt);
                if (IsBirdCellClear(world, at.X, at.Y, at.Z)) bee.Pos = at;
            }
        }
        // A sting needs the horizontal distance within 2.6 to 4.4, the full distance to the raised
        // aim point within `MaxStepDown`, and an elapsed cooldown. It then sets a 2.4 s cooldown
        // and a 0.22 s attack window.
        if (radial >= 2.6f && radial <= 4.4f && targetDistance <= MaxStepDown && time >= bee.NextAttack)
        {
            bee.NextAttack = time + BeeStingCooldown;
            bee.AttackUntil = time + 0.22;
            // The knockback uses the target's own position, flattened and scaled to
            // `QuillWalkSpeed`. It stays zero when the bee is directly overhead. The tuple means 1
            // damage, no crit, and not from a player.
            Vector3 chargeDirection = targets[targetIndex] - bee.Pos;
            chargeDirection.Y = 0f;
            if (chargeDirection.LengthSquared() > 0.001f) chargeDirection = Vector3.Normalize(chargeDirection) * QuillWalkSpeed;
            hits.Add((targetIndex, BeeStingDamage, false, chargeDirection, false));
        }
        return true;
    }

    /// <summary>
    /// Returns at the first branch that claims the mob, so earlier checks override later ones.
    /// Species without a profile do nothing.
    /// </summary>
    private void TickAmbientWildlife(World world, Mob mob, float dt, double time, IReadOnlyList<Vector3> targets)
    {
        WildlifeProfile? profile = AmbientWildlife.Get(mob.Species);
        if (profile == null) return;
        // Any spar ends first so the partner is not left pointing at a goat that has stopped
        // sparring.
        if (time < mob.UpsetUntil)
        {
            if (mob.Species == MobSpecies.RockGoat && mob.SparringPartnerId != 0) EndRockGoatSpar(mob, time);
            mob.Drawing = false;
            if (AmbientWildlife.IsFlying(mob.Species)) Fly(world, mob, dt, time, targets);
            else if (profile.Habitat is WildlifeHabitat.Water or WildlifeHabitat.WaterSurface) { Swim(world, mob, dt, time, targets); if (profile.Habitat == WildlifeHabitat.WaterSurface) KeepAtWaterSurface(world, mob); }
            else FleeAfterHit(world, mob, dt, time);
            return;
        }
        // `&&` binds tighter than `||`: a mob is inactive when outside its daylight window, or
        // when it needs precipitation and none is falling.
        if (!profile.IsActive(world.Daylight) || profile.NeedsPrecipitation && !world.Weather.HasPrecipitation)
        {
            if (mob.Species == MobSpecies.RockGoat && mob.SparringPartnerId != 0) EndRockGoatSpar(mob, time);
            mob.Drawing = true;
            mob.WanderDir = Vector3.Zero;
            // `CaveAir` mobs freeze in place without any floor settling. Other habitats rest by
            // descending, floating, sinking or settling.
            if (profile.Habitat != WildlifeHabitat.CaveAir)
            {
                if (AmbientWildlife.IsFlying(mob.Species)) RestFlyingWildlife(world, mob, dt);
                else if (profile.Habitat == WildlifeHabitat.WaterSurface) KeepAtWaterSurface(world, mob);
                else if (profile.Habitat == WildlifeHabitat.Water && IsWaterCell(world, mob.Pos))
                {
                    // Sinks at 0.18 per second, but only while the lower point is still water, so
                    // it stops at the bottom of the water.
                    Vector3 sinking = mob.Pos + new Vector3(0f, -1f, 0f) * (0.18f * dt);
                    if (IsWaterCell(world, sinking)) mob.Pos = sinking;
                }
                else SettleOnFloor(world, mob);
            }
            return;
        }
        // Flying species hand off entirely to `Fly` before `Drawing` is cleared.
        if (AmbientWildlife.IsFlying(mob.Species)) { Fly(world, mob, dt, time, targets); return; }
        mob.Drawing = false;
        if (profile.Habitat is WildlifeHabitat.Water or WildlifeHabitat.WaterSurface)
        {
            Swim(world, mob, dt, time, targets);
            if (profile.Habitat == WildlifeHabitat.WaterSurface) KeepAtWaterSurface(world, mob);
            return;
        }
        if (TryAmbientDefensiveDisplay(world, mob, targets)) return;
        if (mob.Species == MobSpecies.RockGoat && TickRockGoatSpar(world, mob, dt, time)) return;
        if (IsAmbientIdleWindow(mob, time))
        {
            mob.Drawing = true;
            mob.WanderDir = Vector3.Zero;
            SettleOnFloor(world, mob);
            return;
        }
        if (profile.Skittish && TryFleeFromPlayers(world, mob, dt, time, targets)) return;
        // Steering changes `WanderDir` before `Wander` runs. When the wander timer has expired,
        // `Wander` replaces that heading, so the blend only lasts while the timer runs.
        ApplySocialSteering(mob);
        Wander(world, mob, dt, time);
    }

    /// <summary>
    /// Returns true while it controls the goat. An unpaired goat looks for the nearest eligible
    /// goat within 7 horizontally and links both for 6 s. Each tick the pair is validated, the goat
    /// faces and walks toward its partner, and on contact both enter a 0.7 s draw. The spar ends
    /// when the draw expires, when the 6 s run out, or when the link breaks.
    /// </summary>
    private bool TickRockGoatSpar(World world, Mob goat, float dt, double time)
    {
        if (goat.SparringPartnerId == 0)
        {
            // A non-positive `NextSparAt` counts as unset and is replaced by 4 to 10 s from now.
            // For example, id 3 gives 51 % 7 = 2, so time + 6.
            if (goat.NextSparAt <= 0) { goat.NextSparAt = time + 4 + Math.Abs(goat.Id * 17 % 7); return false; }
            // Only one spar is allowed per 12-unit area.
            if (time < goat.NextSparAt || HasNearbyRockGoatSpar(goat)) return false;
            Mob? partner = null;
            float partnerDist = RockGoatSparRange * RockGoatSparRange;
            foreach (Mob candidate in mobs.Values)
            {
                // A partner must be a free, living, non-NPC rock goat that is off cooldown and not
                // upset.
                if (candidate == goat || candidate.Species != MobSpecies.RockGoat || candidate.IsNpc || candidate.Health <= 0 || candidate.SparringPartnerId != 0 || candidate.NextSparAt > time || candidate.UpsetUntil > time) continue;
                Vector3 delta = candidate.Pos - goat.Pos;
                delta.Y = 0f;
                float distance = delta.LengthSquared();
                // Goats nearly on top of each other (under 0.1 apart) are skipped.
                if (distance < 0.01f || distance >= partnerDist) continue;
                partner = candidate;
                partnerDist = distance;
            }
            if (partner == null) return false;
            goat.SparringPartnerId = partner.Id;
            partner.SparringPartnerId = goat.Id;
            goat.SparringUntil = partner.SparringUntil = time + RockGoatSparApproachLimit;
            goat.DrawUntil = partner.DrawUntil = 0;
            goat.Drawing = partner.Drawing = false;
        }
        // The partner must still exist, be a living rock goat and point back at this goat.
        // Otherwise, or after the 6 s, the spar ends and the area cooldown is applied.
        if (!mobs.TryGetValue(goat.SparringPartnerId, out Mob? partnerMob) || partnerMob.Species != MobSpecies.RockGoat || partnerMob.Health <= 0 || partnerMob.SparringPartnerId != goat.Id || time >= goat.SparringUntil)
        {
            EndRockGoatSpar(goat, time);
            return false;
        }
        Vector3 offset = partnerMob.Pos - goat.Pos;
        offset.Y = 0;
        float length = offset.Length();
        if (length > 0.001f) { offset /= length; goat.Yaw = (float)Math.Atan2(offset.X, offset.Z); }
        // A non-zero `DrawUntil` marks the contact pause. When it expires, `EndRockGoatSpar`
        // clears both goats.
        if (goat.DrawUntil > 0)
        {
            if (time >= goat.DrawUntil) { EndRockGoatSpar(goat, time); return false; }
            goat.Drawing = true;
            goat.WanderDir = Vector3.Zero;
            SettleOnFloor(world, goat);
            return true;
        }
        // On contact both goats are set at once, so the partner's own tick also lands in the draw
        // branch. The partner is turned to face back.
        if (length <= RockGoatSparContact)
        {
            double drawUntil = time + RockGoatSparContactSeconds;
            goat.DrawUntil = partnerMob.DrawUntil = drawUntil;
            goat.AttackUntil = partnerMob.AttackUntil = drawUntil;
            goat.Drawing = partnerMob.Drawing = true;
            goat.WanderDir = partnerMob.WanderDir = Vector3.Zero;
            partnerMob.Yaw = (float)Math.Atan2(-offset.X, -offset.Z);
            SettleOnFloor(world, goat);
            return true;
        }
        goat.Drawing = false;
        goat.WanderDir = offset;
        goat.WanderUntil = goat.SparringUntil;
        // When the goats overlap, `offset` was never normalised and is tiny, so no step is taken.
        if (offset.LengthSquared() > 0.001f && TryRoamStep(world, goat, RockGoatSparSpeed * dt, time, out Vector3 p)) goat.Pos = p;
        SettleOnFloor(world, goat);
        return true;
    }

    /// <summary>
    /// Reports whether any sparring rock goat stands within 12 of this goat, measured horizontally.
    /// </summary>
    private bool HasNearbyRockGoatSpar(Mob goat)
    {
        const float range = RockGoatSparHerdRadius * RockGoatSparHerdRadius;
        foreach (Mob candidate in mobs.Values)
        {
            if (candidate.Species != MobSpecies.RockGoat || candidate.SparringPartnerId == 0) continue;
            Vector3 delta = candidate.Pos - goat.Pos; delta.Y = 0;
            if (delta.LengthSquared() <= range) return true;
        }
        return false;
    }

    /// <summary>
    /// Every rock goat within 12 of the pair's midpoint (or of the lone goat) has `NextSparAt`
    /// raised to at least 18 to 26 s from now. `Math.Max` keeps any longer cooldown. For example,
    /// ids 4 and 7 give 4 ^ 7 = 3, then 39 % 9 = 3, so time + 21.
    /// </summary>
    private void EndRockGoatSpar(Mob goat, double time)
    {
        void Clear(Mob participant)
        {
            participant.SparringPartnerId = 0;
            participant.SparringUntil = participant.DrawUntil = participant.AttackUntil = 0;
            participant.Drawing = false;
            participant.WanderUntil = 0;
        }
        // When no partner is found, the cooldown centre falls back to the goat alone.
        mobs.TryGetValue(goat.SparringPartnerId, out Mob? partner);
        Vector3 groupCentre = partner == null ? goat.Pos : (goat.Pos + partner.Pos) * 0.5f;
        int deterministicOffset = partner == null ? goat.Id : goat.Id ^ partner.Id;
        double nextChance = time + RockGoatSparCooldown + Math.Abs(deterministicOffset * 13 % 9);
        const float cooldownRange = RockGoatSparHerdRadius * RockGoatSparHerdRadius;
        foreach (Mob candidate in mobs.Values)
        {
            if (candidate.Species != MobSpecies.RockGoat) continue;
            Vector3 delta = candidate.Pos - groupCentre; delta.Y = 0;
            if (delta.LengthSquared() <= cooldownRange) candidate.NextSparAt = Math.Max(candidate.NextSparAt, nextChance);
        }
        Clear(goat);
        // The partner is cleared only if it still points back, so a goat already in another
        // pairing keeps it.
        if (partner != null && partner.SparringPartnerId == goat.Id) Clear(partner);
    }

    /// <summary>
    /// Each species has a cycle length and an idle span at the start of each cycle. Phases are
    /// offset by id times a constant so herd members do not idle together. For example, Shimmerfox
    /// (17, 4) at time 100: id 0 gives phase 15 and keeps moving, while id 2 gives 103.236 % 17 =
    /// 1.236 and idles.
    /// </summary>
    private static bool IsAmbientIdleWindow(Mob mob, double time)
    {
        (double cycle, double idle) = mob.Species switch
        {
            MobSpecies.Crowsbeak => (CatUpsetSeconds * 2.0, 1.1),
            MobSpecies.Shimmerfox => (17, 4),
            MobSpecies.Inklet => (7, 3.8),
            MobSpecies.Oxprize => (21, 7),
            MobSpecies.Lanternchick => (27, 4.5),
            MobSpecies.Voleling => (18, 8),
            MobSpecies.SpringjawToad => (10, 1.8),
            MobSpecies.Webgill => (14, 4.5),
            MobSpecies.Brineflit => (8, 1.4),
            MobSpecies.Rookghost => (RookCarrySeconds, 2.2),
            MobSpecies.Pallidfin => (11, 2.2),
            MobSpecies.Sablespear => (13, 2.8),
            MobSpecies.Staghart => (16, 4),
            MobSpecies.Gloamnip => (12, 3),
            MobSpecies.Rimehorn => (9, 2.2),
            MobSpecies.Longtusk => (7, 0.8),
            MobSpecies.Crestram => (18, 5),
            _ => (0, 0)
        };
        // Species not listed have a zero cycle and never idle.
        if (cycle <= 0) return false;
        double phase = (time + mob.Id * 1.61803398875) % cycle;
        // C# `%` keeps the sign of the dividend, so a negative sum is shifted back into the 0 to
        // cycle range.
        if (phase < 0) phase += cycle;
        return phase < idle;
    }

    /// <summary>
    /// For listed species, the nearest target horizontally inside the radius makes the mob stop,
    /// face it (Tuskgrouse face away) and settle; the method then returns true. Other species
    /// return false at once.
    /// </summary>
    private static bool TryAmbientDefensiveDisplay(World world, Mob mob, IReadOnlyList<Vector3> targets)
    {
        float radius = mob.Species switch
        {
            MobSpecies.Inklet => 7f,
            MobSpecies.Oxprize => 3.5f,
            MobSpecies.Tuskgrouse => 3f,
            MobSpecies.Snuffer => 4f,
            MobSpecies.Webgill => 3.5f,
            MobSpecies.Rookghost => 4f,
            MobSpecies.Staghart => 2.5f,
            MobSpecies.Crestram => 5f,
            _ => 0
        };
        if (radius <= 0) return false;
        Vector3 nearest = Vector3.Zero;
        float nearestDistance = radius * radius;
        foreach (Vector3 target in targets)
        {
            Vector3 away = target - mob.Pos;
            away.Y = 0;
            float distance = away.LengthSquared();
            if (distance >= nearestDistance) continue;
            nearestDistance = distance;
            nearest = away;
        }
        // `nearestDistance` only drops below the squared radius when a target was found.
        if (nearestDistance >= radius * radius) return false;
        mob.Drawing = true;
        mob.WanderDir = Vector3.Zero;
        // A target exactly at the mob's position leaves its yaw unchanged.
        if (nearest.LengthSquared() > 0.001f)
        {
            // Tuskgrouse turn away from the intruder; other animals face it.
            if (mob.Species == MobSpecies.Tuskgrouse) nearest = -nearest;
            mob.Yaw = (float)Math.Atan2(nearest.X, nearest.Z);
        }
        SettleOnFloor(world, mob);
        return true;
    }

    /// <summary>
    /// Moves a resting flyer vertically toward the column's surface height at most 2.2 per second.
    /// It aborts when the surface is at or below -63, the block under it is not solid, or the
    /// surface cell is not clear. The `Math.Min` prevents overshoot: with dt 0.05 the cap is 0.11,
    /// so a 0.03 gap closes exactly.
    /// </summary>
    private static void RestFlyingWildlife(World world, Mob mob, float dt)
    {
        int x = (int)Math.Floor(mob.Pos.X), z = (int)Math.Floor(mob.Pos.Z);
        int surface = world.GetSurfaceHeight(x, z);
        if (surface <= -63 || !Blocks.IsSolidCollision(world.GetBlock(x, surface - 1, z))
            || !IsBirdCellClear(world, x + 0.5f, surface, z + 0.5f)) return;
        float difference = surface - mob.Pos.Y;
        float descent = Math.Min(2.2f * dt, Math.Abs(difference));
        if (descent > 0) mob.Pos.Y += Math.Sign(difference) * descent;
    }

    private bool TryFleeFromPlayers(World world, Mob mob, float dt, double time, IReadOnlyList<Vector3> targets)
    {
        Vector3 away = Vector3.Zero;
        // `nearest` starts at `Aggro` and is compared against squared distances.
        float nearest = Aggro;
        foreach (Vector3 target in targets)
        {
            Vector3 fromTarget = mob.Pos - target;
            fromTarget.Y = 0;
            float distance = fromTarget.LengthSquared();
            // A target exactly on the mob is ignored because it gives no direction to flee.
            if (distance <= 0.0001f || distance >= nearest) continue;
            nearest = distance;
            away = fromTarget;
        }
        // With nothing in range this returns false, so the caller falls through to steering and
        // wandering.
        if (away.LengthSquared() <= 0.0001f) return false;
        away = Vector3.Normalize(away);
        mob.WanderDir = away;
        // A half-second wander timer means `Wander` keeps this heading briefly after the flee
        // stops.
        mob.WanderUntil = time + 0.5;
        mob.Yaw = (float)Math.Atan2(away.X, away.Z);
        WildlifeProfile? profile = AmbientWildlife.Get(mob.Species);
        // Flee speed is at least 2.4, otherwise 1.55 times the profile speed; a speed of 2 gives
        // 3.1.
        float fleeSpeed = Math.Max(2.4f, (profile?.Speed ?? 1f) * 1.55f);
        if (TryRoamStep(world, mob, fleeSpeed * dt, time, out Vector3 at)) mob.Pos = at;
        SettleOnFloor(world, mob);
        return true;
    }

    /// <summary>
    /// Considers same-species mobs within 10 horizontally. Rock goats that are too close push this
    /// one away, and that separation overrides cohesion. Otherwise the heading is blended toward
    /// the group centre with weight 0.32.
    /// </summary>
    private void ApplySocialSteering(Mob mob)
    {
        if (!AmbientWildlife.IsSocial(mob.Species)) return;
        Vector3 center = Vector3.Zero, separation = Vector3.Zero;
        int nearby = 0;
        foreach (Mob other in mobs.Values)
        {
            if (other == mob || other.Species != mob.Species) continue;
            Vector3 delta = other.Pos - mob.Pos;
            delta.Y = 0;
            float distanceSq = delta.LengthSquared();
            if (distanceSq > 10f * 10f) continue;
            if (mob.Species == MobSpecies.RockGoat && distanceSq > 0.001f)
            {
                // A goat keeps more room from a sparring goat (3.2) than from an idle one (2.4).
                float personalSpace = other.SparringPartnerId != 0 ? 3.2f * 3.2f : 2.4f * 2.4f;
                // Dividing by the squared distance gives each push a magnitude of 1 / distance, so
                // closer goats push harder. Goats inside personal space are left out of the
                // centre.
                if (distanceSq < personalSpace) { separation -= delta / distanceSq; continue; }
            }
            center += other.Pos; nearby++;
        }
        if (separation.LengthSquared() > 0.001f)
        {
            separation = Vector3.Normalize(separation);
            Vector3 desired = mob.WanderDir.LengthSquared() > 0.001f
                ? Vector3.Normalize(mob.WanderDir) + separation * 1.4f : separation;
            if (desired.LengthSquared() > 0.001f) mob.WanderDir = Vector3.Normalize(desired);
            return;
        }
        if (nearby == 0) return;
        Vector3 cohesion = center / nearby - mob.Pos;
        cohesion.Y = 0;
        if (cohesion.LengthSquared() <= 0.01f) return;
        cohesion = Vector3.Normalize(cohesion);
        // A mob with no heading adopts the cohesion direction outright.
        if (mob.WanderDir.LengthSquared() <= 0.001f) { mob.WanderDir = cohesion; return; }
        Vector3 blended = Vector3.Normalize(mob.WanderDir) + cohesion * 0.32f;
        if (blended.LengthSquared() > 0.001f) mob.WanderDir = Vector3.Normalize(blended);
    }

    /// <summary>
    /// Scans one column downward from y 63 to 51 for a water block with open, non-solid, non-water
    /// space above it. The mob is placed 0.78 above that block's base and its vertical heading is
    /// zeroed. If no such block is found, nothing changes.
    /// </summary>
    private static void KeepAtWaterSurface(World world, Mob mob)
    {
        int x = (int)Math.Floor(mob.Pos.X), z = (int)Math.Floor(mob.Pos.Z);
        int from = 63;
        for (int y = from; y >= Math.Max(-63, from - 12); y--)
        {
            BlockType above = world.GetBlock(x, y + 1, z);
            if (world.GetBlock(x, y, z) != BlockType.Water || above == BlockType.Water
                || Blocks.IsSolidCollision(above)) continue;
            mob.Pos.Y = y + 0.78f; mob.WanderDir.Y = 0; return;
        }
    }

    /// <summary>
    /// Trap recovery runs first. When the timer has expired and the way is not blocked, a new
    /// heading is chosen for 2 to 5 s; one time in three it is a stand-still, and under canopy it
    /// is steered toward open sky.
    /// </summary>
    private void Wander(World world, Mob m, float dt, double time)
    {
        RecoverTrappedLandAnimal(world, m, time);
        if (time >= m.WanderUntil && !m.DirectionBlocked)
        {
            m.WanderUntil = time + 2 + rng.NextDouble() * 3;
            if (rng.Next(3) == 0) m.WanderDir = Vector3.Zero;
            else
            {
                double a = rng.NextDouble() * Math.PI * 2;
                Vector3 candidate = new((float)Math.Cos(a), 0, (float)Math.Sin(a));
                if (IsUnderLowTreeCanopy(world, m.Pos)) candidate = SteerAwayFromCanopy(world, m.Pos, candidate);
                m.WanderDir = candidate;
            }
        }
        if (m.WanderDir.LengthSquared() > 0.001f)
        {
            m.Yaw = (float)Math.Atan2(m.WanderDir.X, m.WanderDir.Z);
            // Species without a profile move at 1.04.
            float speed = AmbientWildlife.Get(m.Species)?.Speed ?? 1.04f;
            if (TryRoamStep(world, m, speed * dt, time, out Vector3 p)) m.Pos = p;
            else if (!m.DirectionBlocked && time >= m.DetourUntil) m.WanderUntil = 0;
        }
        SettleOnFloor(world, m);
    }

    /// <summary>
    /// Keeps the current heading or, if there is none, heads opposite the facing (forward is sin
    /// yaw, cos yaw). It then runs at a fixed 4.2.
    /// </summary>
    private void FleeAfterHit(World world, Mob m, float dt, double time)
    {
        RecoverTrappedLandAnimal(world, m, time);
        if (m.WanderDir.LengthSquared() <= 0.001f)
            m.WanderDir = new Vector3(-(float)Math.Sin(m.Yaw), 0, -(float)Math.Cos(m.Yaw));
        m.WanderDir = Vector3.Normalize(m.WanderDir);
        m.Yaw = (float)Math.Atan2(m.WanderDir.X, m.WanderDir.Z);
        if (TryRoamStep(world, m, AnimalFleeSpeed * dt, time, out Vector3 p)) m.Pos = p;
        SettleOnFloor(world, m);
    }

    /// <summary>
    /// Body size comes from the ambient table, or 0.32 half-width and 1.8 height otherwise. Trapped
    /// feet teleport the mob at once. Canopy alone does so only after the direction has been
    /// blocked for at least 2 s. Afterwards, detour and blocking are reset and the mob heads
    /// opposite its facing for 0.8 s.
    /// </summary>
    private static void RecoverTrappedLandAnimal(World world, Mob mob, double time)
    {
        bool ambient = AmbientWildlife.IsAmbient(mob.Species);
        float halfWidth = ambient ? AmbientWildlife.BodyWidth(mob.Species) * 0.5f : 0.32f;
        float height = ambient ? AmbientWildlife.BodyHeight(mob.Species) : 1.8f;
        bool feetTrapped = !CanStandAt(world, mob.Pos, halfWidth, height);
        bool canopyTrapped = IsUnderLowTreeCanopy(world, mob.Pos);
        if (!feetTrapped && !canopyTrapped) return;
        bool canopyOnly = !feetTrapped && canopyTrapped;
        if (canopyOnly && (!mob.DirectionBlocked || time - mob.DirectionBlockedSince < 2)) return;
        if (!TryFindLandEscape(world, mob.Pos, halfWidth, height, canopyOnly, out Vector3 escape)) return;
        mob.Pos = escape;
        mob.DetourDir = Vector3.Zero;
        mob.DetourUntil = 0;
        ClearBlockedDirection(mob);
        mob.WanderDir = new Vector3(-(float)Math.Sin(mob.Yaw), 0, -(float)Math.Cos(mob.Yaw));
        mob.WanderUntil = time + 0.8;
    }

    /// <summary>
    /// Searches square rings of radius 1 to 4 around the block column and returns the first valid
    /// cell in scan order (dx ascending, then dz). The first hit is not necessarily the closest in
    /// straight-line distance.
    /// </summary>
    private static bool TryFindLandEscape(World world, Vector3 from, float halfWidth, float height,
        bool requireOpenCanopy, out Vector3 escape)
    {
        int fx = (int)Math.Floor(from.X), fy = (int)Math.Floor(from.Y), fz = (int)Math.Floor(from.Z);
        for (int radius = 1; radius <= 4; radius++)
            for (int dx = -radius; dx <= radius; dx++)
                for (int dz = -radius; dz <= radius; dz++)
                {
                    // This keeps only the ring's edge; radius 2 visits 25 cells but tests 16.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != radius) continue;
                    int x = fx + dx, z = fz + dz;
                    int floor = FloorBelow(world, x, fy + 1, z);
                    // Rejects floors that differ from the current height by more than
                    // `MaxStepDown`, whether up or down.
                    if (Math.Abs(floor - from.Y) > MaxStepDown) continue;
                    BlockType standingSurface = world.GetBlock(x, floor - 1, z);
                    if (Blocks.IsLeaves(standingSurface) || standingSurface is BlockType.Cactus or BlockType.Waxweed) continue;
                    Vector3 candidate = new(x + 0.5f, floor, z + 0.5f);
                    if (!CanStandAt(world, candidate, halfWidth, height)) continue;
                    if (requireOpenCanopy && IsUnderLowTreeCanopy(world, candidate)) continue;
                    escape = candidate;
                    return true;
                }
        // On failure `escape` is set to the start position.
        escape = from;
        return false;
    }

    /// <summary>
    /// Checks the three blocks 2 to 4 above the foot block, capped at 319. At y 70 that means 72,
    /// 73 and 74. Leaves, cactus or waxweed there count as low canopy.
    /// </summary>
    private static bool IsUnderLowTreeCanopy(World world, Vector3 pos)
    {
        int x = (int)Math.Floor(pos.X), y = (int)Math.Floor(pos.Y), z = (int)Math.Floor(pos.Z);
        for (int overhead = y + 2; overhead <= Math.Min(319, y + 4); overhead++)
        {
            BlockType block = world.GetBlock(x, overhead, z);
            if (Blocks.IsLeaves(block) || block is BlockType.Cactus or BlockType.Waxweed) return true;
        }
        return false;
    }

    /// <summary>
    /// Tries the proposed heading, then left, right and back. Each is probed 3 units ahead, and the
    /// first whose probe is not under canopy is returned. If every probe is covered, the normalised
    /// proposal comes back.
    /// </summary>
    private static Vector3 SteerAwayFromCanopy(World world, Vector3 pos, Vector3 proposed)
    {
        if (proposed.LengthSquared() < 0.001f) return proposed;
        proposed = Vector3.Normalize(proposed);
        Vector3 left = new(-proposed.Z, 0, proposed.X), right = -left;
        foreach (Vector3 candidate in new[] { proposed, left, right, -proposed })
        {
            if (candidate.LengthSquared() < 0.001f) continue;
            Vector3 probe = pos + Vector3.Normalize(candidate) * 3f;
            if (!IsUnderLowTreeCanopy(world, probe)) return candidate;
        }
        return proposed;
    }

    /// <summary>
    /// The cat targets the nearest target horizontally. While upset, it runs from that target at
    /// 2.1 if within 8, or else wanders. Otherwise each eligible tick has a 1 in 3 chance to lock
    /// interest for 4.5 to 7.5 s.
    /// </summary>
    private void TickCat(World world, Mob cat, float dt, double time, IReadOnlyList<Vector3> targets)
    {
        Vector3 nearest = Vector3.Zero;
        float nearestDistance = float.PositiveInfinity;
        foreach (Vector3 target in targets)
        {
            Vector3 away = target - cat.Pos; away.Y = 0;
            float distance = away.Length();
            if (distance >= nearestDistance) continue;
            nearestDistance = distance; nearest = target;
        }
        if (time < cat.UpsetUntil)
        {
            cat.TreatInterestUntil = 0;
            if (nearestDistance < CatNoticeRange && nearestDistance > 0.01f)
            {
                Vector3 away = cat.Pos - nearest; away.Y = 0; away = Vector3.Normalize(away);
                cat.WanderDir = away; cat.WanderUntil = time + 0.35; cat.Yaw = (float)Math.Atan2(away.X, away.Z);
                if (TryRoamStep(world, cat, CatFleeSpeed * dt, time, out Vector3 fled)) cat.Pos = fled;
            }
            else WanderCat(world, cat, dt, time);
            SettleOnFloor(world, cat);
            return;
        }
        // Interest needs the previous interest expired, a target within 8, the wander timer
        // expired, and no blocked direction.
        if (time >= cat.TreatInterestUntil && nearestDistance <= CatNoticeRange && time >= cat.WanderUntil
            && !cat.DirectionBlocked && rng.Next(3) == 0)
        { cat.TreatTarget = nearest; cat.TreatInterestUntil = time + 4.5 + rng.NextDouble() * 3; }
        if (time < cat.TreatInterestUntil)
        {
            Vector3 toward = cat.TreatTarget - cat.Pos; toward.Y = 0; float distance = toward.Length();
            // The cat approaches at 1.35 until within 1.8, then stops and keeps facing the spot.
            if (distance > CatBegDistance)
            {
                toward /= distance; cat.WanderDir = toward; cat.Yaw = (float)Math.Atan2(toward.X, toward.Z);
                TryMoveToward(world, cat, toward, cat.TreatTarget, dt, time, 1.35f);
            }
            else
            {
                cat.WanderDir = Vector3.Zero;
                if (distance > 0.01f) cat.Yaw = (float)Math.Atan2(toward.X, toward.Z);
            }
        }
        else WanderCat(world, cat, dt, time);
        SettleOnFloor(world, cat);
    }

    /// <summary>
    /// Works like `Wander`, except there is no trap recovery or settling (callers settle). The
    /// timer is `BroodbloomWindup` plus up to 2.5 s, the stand-still chance is 1 in 4, and the
    /// speed is 1.35.
    /// </summary>
    private void WanderCat(World world, Mob cat, float dt, double time)
    {
        if (time >= cat.WanderUntil && !cat.DirectionBlocked)
        {
            cat.WanderUntil = time + BroodbloomWindup + rng.NextDouble() * 2.5;
            if (rng.Next(4) == 0) cat.WanderDir = Vector3.Zero;
            else
            {
                double a = rng.NextDouble() * Math.PI * 2; Vector3 d = new((float)Math.Cos(a), 0, (float)Math.Sin(a));
                if (IsUnderLowTreeCanopy(world, cat.Pos)) d = SteerAwayFromCanopy(world, cat.Pos, d);
                cat.WanderDir = d;
            }
        }
        if (cat.WanderDir.LengthSquared() <= 0.001f) return;
        cat.Yaw = (float)Math.Atan2(cat.WanderDir.X, cat.WanderDir.Z);
        if (TryRoamStep(world, cat, 1.35f * dt, time, out Vector3 p)) cat.Pos = p;
        else if (!cat.DirectionBlocked) cat.WanderUntil = 0;
    }

    private static void SettleOnFloor(World world, Mob mob)
    {
        // Subtracting 0.01 makes a mob standing exactly on y 64 search from block 63 rather than
        // 64. The result replaces Y outright, so the mob snaps up or down in one tick.
        int floorY = (int)Math.Floor(mob.Pos.Y - 0.01f);
        int fy = FloorBelow(world, (int)Math.Floor(mob.Pos.X), floorY, (int)Math.Floor(mob.Pos.Z));
        mob.Pos.Y = fy;
    }
}
