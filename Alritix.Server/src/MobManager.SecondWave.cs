/*
 * Adds behaviour for ten extra creature species to the mob manager: cave spawning, a per-tick
 * dispatch to species routines, reactions to damage, extra drops, cargo release on despawn, and
 * item hand-offs from players. Each tick routine changes the mob's own timer and flag fields
 * (Charging, Drawing, StrikeAt, NextAttack, LanternCharge and others) and records player hits in a
 * shared list instead of applying damage itself. Airloom breaths and deferred spiders wait in
 * queues until the caller drains them through the two public flush methods. Kilnback cargo, a Held
 * raw ore plus LanternCharge 1 for raw or 2 for smelted, is read the same way by the tick, drop,
 * despawn and interaction code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Alritix.PluginApi;

namespace Alritix;

public partial class MobManager
{
    /// <summary>
    /// Empties the breath queue in first-in, first-out order. Each entry is exactly what
    /// TickAirloom enqueued: the value returned by SecondWaveNearestSubmergedTarget and a fixed
    /// amount of 6. A second call with no ticks in between returns an empty list.
    /// </summary>
    public List<(int Eid, float Amount)> DrainAirloomBreaths()
    {
        // The list is presized to the queue count, so draining never has to grow it.
        var r = new List<(int, float)>(airloomBreaths.Count);
        while (airloomBreaths.Count > 0) r.Add(airloomBreaths.Dequeue());
        return r;
    }
    /// <summary>Spawn the deferred hostile spiders while hostile room remains.</summary>
    public void FlushSecondWaveDeferredSpawns()
    {
        // The queue is always emptied completely. Positions dequeued while HostileRoom is at or
        // below zero are dropped, not kept for a later flush.
        while (secondWaveDeferredSpiders.Count > 0)
        {
            var at = secondWaveDeferredSpiders.Dequeue();
            // HostileRoom is tested again before every single spawn, not once for the whole batch.
            if (HostileRoom <= 0) continue;
            int eid = SpawnTracked(at, MobSpecies.Spider, HealthFor(MobSpecies.Spider), true);
            // Despawn is scheduled 45 seconds after lastTickTime, the stored tick time, not after
            // a fresh clock reading.
            mobs[eid].DespawnAt = lastTickTime + 45;
        }
    }

    private bool TrySpawnSecondWaveCaveMob(World world, Vector3 near, Vector3? preferredDirection)
    {
        // Only whether preferredDirection is null matters here. Without it the spawn ring is 14 to
        // 30 blocks; with it the ring is 30 to PlayerRegionalSpawnMaxDistance.
        float minDistance = preferredDirection is null ? SecondWaveSpawnMinDistance : PlayerRegionalSpawnMinDistance;
        float maxDistance = preferredDirection is null ? SecondWaveSpawnMaxDistance : PlayerRegionalSpawnMaxDistance;
        // Uniform pick inside the ring. For example, with no direction and NextDouble returning
        // 0.5, the distance is 14 + 0.5 * 16 = 22.
        float distance = minDistance + (float)rng.NextDouble() * (maxDistance - minDistance);
        PickSpawnColumn(near, distance, out int wx, out int wz);
        var (cx, cz) = world.ChunkOf(wx, wz);
        // Up to four tries, all in the same chunk (cx, cz). A failed underground search, a blocked
        // position, or a position the observer can see moves on to the next try.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            if (!TryFindUndergroundSpawn(world, cx, cz, out int gx, out int gy, out int gz, out _)) continue;
            var pos = new Vector3(gx + 0.5f, gy, gz + 0.5f);
            if (!CanPlaceNaturalMob(pos) || !IsHiddenFromObserver(world, pos, near)) continue;
            // Lava within 5 blocks turns the spot into a Kilnback spawn, as long as the
            // passive-animal cap is not reached. This path never consults HostileRoom.
            if (SecondWaveHasNearbyBlock(world, pos, BlockType.Lava, 5) && CountPassiveMobs() < MaxPassiveAnimals)
            {
                SpawnKilnbackAt(pos);
                return true;
            }
            // With no hostile room left the method gives up at once, without using the remaining
            // tries.
            if (HostileRoom <= 0) return false;
            // The Echojaw is placed 0.8 above the floor point, and both the bird cell check and
            // the natural placement check must pass there.
            var bird = pos + new Vector3(0f, 0.8f, 0f);
            if (IsBirdCellClear(world, bird.X, bird.Y, bird.Z) && CanPlaceNaturalMob(bird))
            {
                SpawnEchojawAt(bird);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true when the species is one handled here and false otherwise, so the caller can use
    /// its normal behaviour. Each hits entry is (target index, damage, knock flag, impulse, ignite
    /// flag); no species in this method ever sets ignite.
    /// </summary>
    private bool TickSecondWaveSpecies(World world, Mob mob, float dt, double time, IReadOnlyList<Vector3> targets, IList<DropPile> looseDrops, List<(int Index, int Damage, bool Knock, Vector3 Impulse, bool Ignite)> hits)
    {
        switch (mob.Species)
        {
            case MobSpecies.Sunscale:
                TickSunscale(world, mob, dt, time, targets, hits);
                return true;
            case MobSpecies.Kilnback:
                TickKilnback(world, mob, dt, time);
                return true;
            case MobSpecies.Echojaw:
                TickEchojaw(world, mob, dt, time, targets, hits);
                return true;
            case MobSpecies.Cairnhand:
                TickCairnhand(world, mob, dt, time, targets, hits);
                return true;
            case MobSpecies.Miregraft:
                TickMiregraft(world, mob, dt, time);
                return true;
            case MobSpecies.Airloom:
                TickAirloom(world, mob, dt, time, targets);
                return true;
            case MobSpecies.Frostlace:
                TickFrostlace(world, mob, dt, time);
                return true;
            case MobSpecies.Tillermoth:
                TickTillermoth(world, mob, dt, time, targets);
                return true;
            case MobSpecies.Hushowl:
                TickHushowl(world, mob, dt, time, targets, hits);
                return true;
            case MobSpecies.Broodbloom:
                TickBroodbloom(world, mob, dt, time, targets, hits);
                return true;
            default:
                return false;
        }
    }

    private void TickSunscale(World world, Mob sunscale, float dt, double time, IReadOnlyList<Vector3> targets, List<(int, int, bool, Vector3, bool)> hits)
    {
        // The charged burst starts only from AdjustSecondWaveOnDamage, which sets Charging and a
        // 0.8 s StrikeAt when the Sunscale is hit while holding charge.
        if (sunscale.Charging)
        {
            sunscale.Drawing = true;
            if (time < sunscale.StrikeAt) return;
            // The clamp keeps the level between 1 and 5. For example, LanternCharge 3 gives level
            // 3 and a range of DuneSifterPrimeRange + 3 * DeepmawCircleTighten.
            int level = Math.Clamp((int)sunscale.LanternCharge, 1, SunscaleMaxCharge);
            float range = DuneSifterPrimeRange + level * DeepmawCircleTighten;
            // The burst hits every target in range with a clear attack path, not just one, and
            // deals 2 damage to each.
            for (int i = 0; i < targets.Count; i++)
            {
                Vector3 away = targets[i] - sunscale.Pos;
                if (away.Length() > range || !HasClearAttackPath(world, sunscale.Pos, targets[i])) continue;
                // The push is built from the flat direction: horizontal speed 9 + level *
                // QuillWalkSpeed, then a vertical part of BruteKnockbackMul + 0.35 * level. A
                // target straight overhead gets only the vertical part.
                away.Y = 0;
                if (away.LengthSquared() > 0.001f) away = Vector3.Normalize(away) * (9f + level * QuillWalkSpeed);
                away.Y = BruteKnockbackMul + level * 0.35f;
                hits.Add((i, SunscaleFlashDamage, false, away, false));
            }
            // The burst spends all stored charge, so the Sunscale must collect sunlight again
            // before another hit can set off a burst.
            sunscale.LanternCharge = 0;
            sunscale.Charging = false;
            sunscale.Drawing = false;
            sunscale.Alarmed = false;
            sunscale.AttackUntil = time + 0.45;
            sunscale.NextAttack = time + 2.0;
            return;
        }
        // Charge grows by at most one per 4-second scan, up to 5. Full charge therefore needs at
        // least 20 seconds of clear daylight (0.65 or more) with sky light of 13 or more at the
        // cell just above its head.
        if (sunscale.LanternCharge < SunscaleMaxCharge && time >= sunscale.NextLightScan)
        {
            sunscale.NextLightScan = time + SunscaleChargeInterval;
            int sx = (int)MathF.Floor(sunscale.Pos.X), sy = (int)MathF.Floor(sunscale.Pos.Y + 1.1f), sz = (int)MathF.Floor(sunscale.Pos.Z);
            if (world.Daylight >= 0.65f && world.Weather.Kind == WeatherKind.Clear && world.GetSkyLight(sx, sy, sz) >= 13)
                sunscale.LanternCharge++;
        }
        if (time < sunscale.UpsetUntil) FleeAfterHit(world, sunscale, dt, time); else Wander(world, sunscale, dt, time);
    }

    private void TickKilnback(World world, Mob kilnback, float dt, double time)
    {
        // Cargo states: LanternCharge 0 means empty, 1 means raw ore loaded, 2 means smelted.
        // Anything held that is not raw ore, or a zero charge, resets everything to empty and
        // normal wandering.
        if (!SecondWaveIsRawOre(kilnback.Held) || kilnback.LanternCharge <= 0)
        {
            kilnback.Held = ItemType.None;
            kilnback.LanternCharge = 0;
            kilnback.Charging = false;
            kilnback.Drawing = false;
            if (time < kilnback.UpsetUntil) FleeAfterHit(world, kilnback, dt, time); else Wander(world, kilnback, dt, time);
            return;
        }
        // Once smelted, the Kilnback just wanders and keeps its cargo until a player collects it.
        if (kilnback.LanternCharge >= 2) { kilnback.Charging = false; kilnback.Drawing = false; Wander(world, kilnback, dt, time); return; }
        // Lava presence is sampled every 0.55 s and cached in HasLightTarget between samples.
        if (time >= kilnback.NextLightScan)
        {
            kilnback.NextLightScan = time + 0.55;
            kilnback.HasLightTarget = SecondWaveHasNearbyBlock(world, kilnback.Pos, BlockType.Lava, 5);
        }
        // Losing lava clears StrikeAt, so the 6-second smelt restarts from zero. Smelting needs
        // lava to be found at every sample for the whole period.
        if (!kilnback.HasLightTarget) { kilnback.Charging = false; kilnback.Drawing = false; kilnback.StrikeAt = 0; Wander(world, kilnback, dt, time); return; }
        // The timer starts only on the first tick with lava, so later ticks do not push StrikeAt
        // further out.
        if (!kilnback.Charging) { kilnback.Charging = true; kilnback.Drawing = true; kilnback.StrikeAt = time + KilnbackSmeltSeconds; }
        if (time >= kilnback.StrikeAt) { kilnback.LanternCharge = 2; kilnback.Charging = false; kilnback.Drawing = false; kilnback.AttackUntil = time + 0.6; }
        // While smelting the Kilnback does not wander; it only stays settled on the floor.
        SettleOnFloor(world, kilnback);
    }

    /// <summary>
    /// Three phases run in order: lunging, then a telegraphed draw, then tracking. Several fields
    /// are reused here: WanderUntil marks the lunge end, HerdLeaderId holds the target index plus
    /// one, TreatTarget holds the last sampled position, NextLightScan holds the next sample time,
    /// and LightTarget holds the sensed position.
    /// </summary>
    private void TickEchojaw(World world, Mob echojaw, float dt, double time, IReadOnlyList<Vector3> targets, List<(int, int, bool, Vector3, bool)> hits)
    {
        if (echojaw.Lunging)
        {
            var dir = echojaw.LungeVel;
            // The lunge ends on a near-zero velocity or after its 1.25 s window, with
            // DeepmawChargeTimeout passed in; a hit ends it with CinderHoundChargeCooldown
            // instead.
            if (dir.LengthSquared() < 0.001f || time >= echojaw.WanderUntil) { SecondWaveStopLunge(echojaw, time, DeepmawChargeTimeout); return; }
            dir = Vector3.Normalize(dir);
            SecondWaveTryAirMove(world, echojaw, dir, EchojawLungeSpeed, dt, time);
            // Contact means any target within 1.15 of the Echojaw while it is lunging. The first
            // contact deals 7 damage and ends the lunge.
            int hit = NearestTarget(echojaw.Pos, targets, 1.15f, out _);
            if (hit >= 0)
            {
                var impulse = dir * 7f; impulse.Y = SnufferEatRange;
                hits.Add((hit, EchojawDamage, false, impulse, false));
                echojaw.AttackUntil = time + 0.4;
                SecondWaveStopLunge(echojaw, time, CinderHoundChargeCooldown);
            }
            return;
        }
        if (echojaw.Drawing)
        {
            FaceTarget(echojaw, echojaw.StrikeTarget);
            if (time < echojaw.DrawUntil) return;
            // Aims 0.8 above the position stored when the telegraph began, not the target's
            // current position. If that point coincides with the Echojaw, the direction from its
            // yaw is used instead.
            var toward = echojaw.StrikeTarget + new Vector3(0, 0.8f, 0) - echojaw.Pos;
            if (toward.LengthSquared() < 0.001f) toward = new Vector3(MathF.Sin(echojaw.Yaw), 0, MathF.Cos(echojaw.Yaw));
            echojaw.LungeVel = Vector3.Normalize(toward) * EchojawLungeSpeed;
            echojaw.Lunging = true; echojaw.Drawing = false; echojaw.WanderUntil = time + 1.25;
            return;
        }
        // The Echojaw senses only movement. It alerts on the nearest target within 22 only when
        // that target moved at least the square root of EchojawMotionThresholdSq between two
        // samples.
        int leaderIndex = NearestTarget(echojaw.Pos, targets, EchojawSense, out _);
        if (leaderIndex >= 0)
        {
            // A different nearest index restarts sampling from the new position without raising an
            // alert. Zero is kept to mean that no target is tracked.
            if (echojaw.HerdLeaderId != leaderIndex + 1)
            {
                echojaw.HerdLeaderId = leaderIndex + 1;
                echojaw.TreatTarget = targets[leaderIndex];
                echojaw.NextLightScan = time + EchojawSampleInterval;
            }
            else if (time >= echojaw.NextLightScan)
            {
                var movement = targets[leaderIndex] - echojaw.TreatTarget;
                echojaw.TreatTarget = targets[leaderIndex]; echojaw.NextLightScan = time + EchojawSampleInterval;
                // An alert lasts 1.25 s and fixes LightTarget at the position seen at that sample;
                // a still target lets the alert run out.
                if (movement.LengthSquared() >= EchojawMotionThresholdSq) { echojaw.LightTarget = targets[leaderIndex]; echojaw.HasLightTarget = true; echojaw.AlertUntil = time + EchojawMotionMemory; }
            }
        }
        else echojaw.HerdLeaderId = 0;
        if (!echojaw.HasLightTarget || time >= echojaw.AlertUntil) { echojaw.HasLightTarget = false; SecondWaveAirWander(world, echojaw, dt, time, 2.5f, true); return; }
        var sight = echojaw.LightTarget + new Vector3(0, 0.9f, 0) - echojaw.Pos;
        // Within 10 of the sensed point and off cooldown, it starts the telegraph, and the
        // cooldown is set at the telegraph, not at the hit. Otherwise it flies toward the point at
        // speed 3.4.
        if (sight.Length() <= 10f && time >= echojaw.NextAttack)
        {
            echojaw.Drawing = true; echojaw.DrawUntil = time + EchojawTelegraph; echojaw.StrikeTarget = echojaw.LightTarget; echojaw.NextAttack = time + CinderHoundChargeCooldown;
            FaceTarget(echojaw, echojaw.StrikeTarget);
        }
        else if (sight.LengthSquared() > 0.001f) SecondWaveTryAirMove(world, echojaw, Vector3.Normalize(sight), 3.4f, dt, time);
    }

    private void TickCairnhand(World world, Mob cairnhand, float dt, double time, IReadOnlyList<Vector3> targets, List<(int, int, bool, Vector3, bool)> hits)
    {
        // Resolves a thrown rock. Only a target within CatWalkSpeed of the point aimed at when the
        // throw began can be hit, so a target that moved away avoids it.
        if (cairnhand.Drawing)
        {
            FaceTarget(cairnhand, cairnhand.StrikeTarget);
            if (time < cairnhand.DrawUntil) return;
            int index = SecondWaveTargetNearPoint(targets, cairnhand.StrikeTarget, CatWalkSpeed);
            if (index >= 0 && !Blocked(world, cairnhand.Pos + new Vector3(0, RockGoatSparSpeed, 0), targets[index] + new Vector3(0, 0.9f, 0)))
            {
                // A hit deals 6 damage with the knock flag set, a horizontal push of 10 away from
                // the Cairnhand, and a vertical part of BruteKnockbackMul.
                var impulse = targets[index] - cairnhand.Pos; impulse.Y = 0; if (impulse.LengthSquared() > 0.001f) impulse = Vector3.Normalize(impulse) * 10f; impulse.Y = BruteKnockbackMul;
                hits.Add((index, CairnhandRockDamage, true, impulse, false));
            }
            // The held rock is cleared and the 2.8 s cooldown starts whether the throw hit or
            // missed.
            cairnhand.Drawing = false; cairnhand.Held = ItemType.None; cairnhand.AttackUntil = time + 0.45; cairnhand.NextAttack = time + 2.8;
            return;
        }
        int target = NearestTarget(cairnhand.Pos, targets, CairnhandSense, out float distance);
        if (target < 0)
        {
            cairnhand.Held = ItemType.None; Wander(world, cairnhand, dt, time); return;
        }
        FaceTarget(cairnhand, targets[target]);
        bool lineClear = HasClearAttackPath(world, cairnhand.Pos, targets[target]);
        // Throwing needs a distance from 4.5 up to SnufferLightSenseRange, a clear line, a ready
        // cooldown, and rock ammo found nearby by SecondWaveFindRockAmmo.
        if (distance >= 4.5f && distance <= SnufferLightSenseRange && lineClear && time >= cairnhand.NextAttack && SecondWaveFindRockAmmo(world, cairnhand.Pos, out BlockType rockType))
        {
            // The shown held item is chosen between two values depending on whether the ammo block
            // is Magneteer.
            cairnhand.Held = rockType == BlockType.Cobblestone ? (ItemType)70 : (ItemType)3;
            cairnhand.Drawing = true; cairnhand.DrawUntil = time + CairnhandWindup; cairnhand.StrikeTarget = targets[target];
            return;
        }
        var toward = targets[target] - cairnhand.Pos; toward.Y = 0;
        if (toward.LengthSquared() > 0.001f)
        {
            var dir = Vector3.Normalize(toward);
            // Keeps a distance band: it closes in beyond 12, backs off toward a point 4 behind
            // itself when nearer than 4, and holds still from 4 to 12.
            if (distance > 12f) TryMoveToward(world, cairnhand, dir, targets[target], dt, time, 2.0f);
            else if (distance < 4f) TryMoveToward(world, cairnhand, -dir, cairnhand.Pos - dir * 4f, dt, time, DeepmawReach);
        }
        SettleOnFloor(world, cairnhand);
        // Melee deals 5 damage at 1.25 or closer. It shares NextAttack with the throw, so either
        // attack delays the other.
        if (distance <= 1.25f && lineClear && time >= cairnhand.NextAttack)
        {
            cairnhand.NextAttack = time + 1.35; cairnhand.AttackUntil = time + 0.4;
            hits.Add((target, 5, false, Vector3.Zero, false));
        }
    }

    private void TickMiregraft(World world, Mob graft, float dt, double time)
    {
        // Here HerdLeaderId holds the host mob's Id, not a target index. Zero means the Miregraft
        // is free.
        if (graft.HerdLeaderId != 0)
        {
            // Detaches when the host no longer exists or stops counting as farm livestock.
            if (!mobs.TryGetValue(graft.HerdLeaderId, out var host) || !SecondWaveIsFarmLivestock(host)) { SecondWaveDetachMiregraft(graft, time); return; }
            graft.Charging = true;
            // While attached it rides 0.95 above the host and copies its yaw every tick, so it
            // never walks.
            graft.Pos = host.Pos + new Vector3(0f, 0.95f, 0f);
            graft.Yaw = host.Yaw;
            if (time >= graft.NextAttack)
            {
                graft.NextAttack = time + MiregraftDrainInterval;
                // Drains 2 health every 2 s but never brings the host below 1. For example, a host
                // at 2 goes to 1, the drain is 1 and the graft heals 1; a host at 1 gives a drain
                // of 0, with no heal and no attack animation.
                int before = host.Health; host.Health = Math.Max(1, host.Health - MiregraftDrain);
                int drained = before - host.Health;
                if (drained > 0)
                {
                    graft.Health = Math.Min(graft.MaxHealth, graft.Health + drained);
                    graft.AttackUntil = time + 0.45;
                    host.UpsetUntil = Math.Max(host.UpsetUntil, time + 0.7);
                }
            }
            return;
        }
        graft.Charging = false;
        if (time < graft.UpsetUntil) { FleeAfterHit(world, graft, dt, time); return; }
        // Within the window set by a mushroom hand-off, it runs around fast instead of looking for
        // a new host.
        if (time < graft.TreatInterestUntil) { WanderFast(world, graft, dt, time, RimehornApproachSpeed); return; }
        var host2 = SecondWaveNearestLivestock(graft.Pos, MiregraftLivestockSense);
        if (host2 == null) { Wander(world, graft, dt, time); return; }
        var toward = host2.Pos - graft.Pos; toward.Y = 0;
        // It latches when the horizontal distance is 1.05 or less, snapping straight onto the host
        // and starting the 2-second drain timer.
        if (toward.Length() <= 1.05f) { graft.HerdLeaderId = host2.Id; graft.Charging = true; graft.NextAttack = time + MiregraftDrainInterval; graft.Pos = host2.Pos + new Vector3(0, 0.95f, 0); return; }
        else if (toward.LengthSquared() > 0.001f) { FaceTarget(graft, host2.Pos); TryMoveToward(world, graft, Vector3.Normalize(toward), host2.Pos, dt, time, 2.75f); }
        SettleOnFloor(world, graft);
    }

    private void TickAirloom(World world, Mob airloom, float dt, double time, IReadOnlyList<Vector3> targets)
    {
        // Charge is gained only at the water surface: one per AirloomSurfaceChargeInterval, up to
        // 5. Below the surface it swims straight up at 1.9.
        bool atSurface = SecondWaveAtWaterSurface(world, airloom.Pos);
        if (airloom.LanternCharge < AirloomMaxCharge)
        {
            if (atSurface)
            {
                airloom.Drawing = true;
                KeepAtWaterSurface(world, airloom);
                if (time >= airloom.NextLightScan) { airloom.NextLightScan = time + AirloomSurfaceChargeInterval; airloom.LanternCharge++; airloom.AttackUntil = time + BeeStingStagger; }
            }
            else
            {
                airloom.Drawing = false;
                SecondWaveTryWaterMove(world, airloom, Vector3.UnitY, 1.9f, dt, time);
            }
        }
        else airloom.Drawing = false;
        // Any stored charge lets it hunt submerged targets within 9. A target already inside 3.1
        // gets one queued breath of 6, costing one charge, with a 4-second cooldown.
        if (airloom.LanternCharge > 0)
        {
            int target = SecondWaveNearestSubmergedTarget(world, airloom.Pos, targets, 9f, out float distance);
            if (target >= 0)
            {
                if (distance <= 3.1f && time >= airloom.NextAttack)
                {
                    airloomBreaths.Enqueue((target, AirloomBreathAmount)); airloom.LanternCharge--; airloom.NextAttack = time + AirloomTransferCooldown; airloom.AttackUntil = time + 0.55; airloom.Drawing = false;
                }
                else
                {
                    var toward = targets[target] + new Vector3(0, 0.8f, 0) - airloom.Pos;
                    if (toward.LengthSquared() > 0.001f) SecondWaveTryWaterMove(world, airloom, Vector3.Normalize(toward), 2.35f, dt, time);
                }
                // Any submerged target in range takes over the whole tick, so no free swimming
                // happens that tick.
                return;
            }
        }
        // A partly charged Airloom resting at the surface stays there through KeepAtWaterSurface
        // and does not swim.
        if (!atSurface || airloom.LanternCharge >= AirloomMaxCharge) Swim(world, airloom, dt, time, targets);
    }

    private void TickFrostlace(World world, Mob frostlace, float dt, double time)
    {
        // The window set by a string hand-off keeps it still and in its drawing pose. When the
        // window ends, the count of frozen cells stored in LanternCharge is cleared.
        if (time < frostlace.TreatInterestUntil) { frostlace.Drawing = true; SettleOnFloor(world, frostlace); return; }
        frostlace.Drawing = false;
        frostlace.LanternCharge = 0;
        if (time < frostlace.UpsetUntil) FleeAfterHit(world, frostlace, dt, time); else Wander(world, frostlace, dt, time);
    }

    private void TickTillermoth(World world, Mob moth, float dt, double time, IReadOnlyList<Vector3> targets)
    {
        // The pollination flags set by a flower hand-off are cleared once their window ends. Being
        // upset raises its wander speed from 3 to 4.8.
        if (time >= moth.TreatInterestUntil) { moth.Charging = false; moth.LanternCharge = 0; }
        SecondWaveSurfaceAirWander(world, moth, dt, time, time < moth.UpsetUntil ? 4.8f : 3f);
    }

    private void TickHushowl(World world, Mob owl, float dt, double time, IReadOnlyList<Vector3> targets, List<(int, int, bool, Vector3, bool)> hits)
    {
        if (owl.Charging)
        {
            // The windup is cancelled as soon as SecondWaveHasWindupTarget no longer finds a
            // target for the aimed point.
            if (!SecondWaveHasWindupTarget(world, owl.Pos, owl.StrikeTarget, targets, BellwetherSense, 4.5f)) { SecondWaveCancelWindup(owl, time, LatchAmbushWindow); return; }
            owl.Drawing = true; FaceTarget(owl, owl.StrikeTarget);
            if (time < owl.StrikeAt) return;
            // The cone is aimed at the flat direction toward the stored strike point. If that
            // point lies directly above or below, the direction from the owl's yaw is used.
            var forward = owl.StrikeTarget - owl.Pos; forward.Y = 0;
            if (forward.LengthSquared() < 0.001f) forward = new Vector3(MathF.Sin(owl.Yaw), 0, MathF.Cos(owl.Yaw)); else forward = Vector3.Normalize(forward);
            for (int i = 0; i < targets.Count; i++)
            {
                var away = targets[i] - owl.Pos; float d = away.Length();
                if (d > SnufferLightSenseRange || d < 0.001f) continue;
                // Targets are hit only if they lie within the cone, where the dot product with
                // forward is 0.8 or more (about 37 degrees either side), and the line of sight is
                // not blocked.
                away.Y = 0; if (away.LengthSquared() < 0.001f || Vector3.Dot(Vector3.Normalize(away), forward) < 0.8f || Blocked(world, owl.Pos + new Vector3(0, 0.8f, 0), targets[i] + new Vector3(0, 0.9f, 0))) continue;
                // Each hit deals 1 damage. The push has a horizontal length of
                // SnufferLightSenseRange plus 3 upward.
                away = Vector3.Normalize(away) * SnufferLightSenseRange; away.Y = 3f;
                hits.Add((i, HushowlDamage, false, away, false));
            }
            owl.Charging = false; owl.Drawing = false; owl.AttackUntil = time + 0.5; owl.NextAttack = time + HushowlCooldown;
            return;
        }
        int target = NearestTarget(owl.Pos, targets, HushowlSense, out float dist);
        if (target < 0) { SecondWaveSurfaceAirWander(world, owl, dt, time, 3.8f); return; }
        var toward = targets[target];
        // It starts a 0.9 s windup when the nearest target within 23 is also within 17, off
        // cooldown, and not blocked.
        if (dist <= 17f && time >= owl.NextAttack && !Blocked(world, owl.Pos + new Vector3(0, 0.8f, 0), toward + new Vector3(0, 0.9f, 0)))
        {
            owl.Charging = true; owl.Drawing = true; owl.StrikeAt = time + HushowlWindup; owl.StrikeTarget = toward; FaceTarget(owl, toward);
            return;
        }
        // Flight aims at a point 4 above the target. Nearer than 7 it reverses with a small lift;
        // from 7 to 12 the direction is turned 90 degrees about the vertical axis so the owl
        // circles; beyond 12 it approaches.
        var desired = toward + new Vector3(0, 4f, 0) - owl.Pos;
        if (desired.LengthSquared() < 0.001f) return;
        var dir = Vector3.Normalize(desired);
        if (dist < 7f) dir = -dir + Vector3.UnitY * 0.25f;
        else if (dist <= 12f) dir = new Vector3(-dir.Z, dir.Y * 0.25f, dir.X);
        SecondWaveTryAirMove(world, owl, dir, 4.4f, dt, time);
    }

    private void TickBroodbloom(World world, Mob brood, float dt, double time, IReadOnlyList<Vector3> targets, List<(int, int, bool, Vector3, bool)> hits)
    {
        if (brood.Charging)
        {
            // A lost target cancels the windup with 1.6 passed as the cooldown argument.
            if (!SecondWaveHasWindupTarget(world, brood.Pos, brood.StrikeTarget, targets, 10f, 3.5f)) { SecondWaveCancelWindup(brood, time, 1.6); return; }
            brood.Drawing = true;
            if (time < brood.StrikeAt) return;
            // A finished windup queues two hatchlings, one on each side, and sets a 10-second
            // cooldown.
            brood.Charging = false; brood.Drawing = false; brood.AttackUntil = time + 0.75; brood.NextAttack = time + BroodbloomCooldown;
            SecondWaveQueueHatchling(world, brood, -1f);
            SecondWaveQueueHatchling(world, brood, 1f);
            return;
        }
        int target = NearestTarget(brood.Pos, targets, BroodbloomSense, out float distance);
        if (target < 0) { Wander(world, brood, dt, time); return; }
        var creature = targets[target]; FaceTarget(brood, creature);
        bool clear = HasClearAttackPath(world, brood.Pos, creature);
        // The windup starts only between 2 and 9 blocks away with a clear path. It stores the
        // target position at that moment.
        if (distance >= 2.0f && distance <= 9f && clear && time >= brood.NextAttack)
        {
            brood.Charging = true; brood.Drawing = true; brood.StrikeAt = time + BroodbloomWindup; brood.StrikeTarget = creature;
            return;
        }
        var toward = creature - brood.Pos; toward.Y = 0;
        if (distance > 1.1f && toward.LengthSquared() > 0.001f) TryMoveToward(world, brood, Vector3.Normalize(toward), creature, dt, time, CatWalkSpeed);
        SettleOnFloor(world, brood);
        // Melee at DraybeastWalkSpeed or closer deals 4 damage. It shares NextAttack with the
        // hatchling windup.
        if (distance <= DraybeastWalkSpeed && clear && time >= brood.NextAttack)
        {
            brood.NextAttack = time + 1.3; brood.AttackUntil = time + 0.4;
            hits.Add((target, BroodbloomMeleeDamage, false, Vector3.Zero, false));
        }
    }

    /// <summary>
    /// The damage amount is passed by reference, but none of these cases changes it; only the mob's
    /// state reacts.
    /// </summary>
    private void AdjustSecondWaveOnDamage(Mob mob, ref int amount, Vector3 knockDir)
    {
        switch (mob.Species)
        {
            case MobSpecies.Sunscale:
                // A hit on a charged Sunscale sets off its burst 0.8 s later, centred on itself. A
                // mob with no charge, or one already charging, is unaffected.
                if (mob.LanternCharge > 0 && !mob.Charging) { mob.Charging = true; mob.Drawing = true; mob.Alarmed = true; mob.StrikeAt = lastTickTime + SunscaleFlashWindup; mob.StrikeTarget = mob.Pos; }
                break;
            case MobSpecies.Miregraft:
                SecondWaveDetachMiregraft(mob, lastTickTime);
                break;
            // Damage interrupts a Broodbloom windup, passing 3.0 as the cooldown argument.
            case MobSpecies.Broodbloom: if (mob.Charging) SecondWaveCancelWindup(mob, lastTickTime, 3.0); break;
        }
    }

    /// <summary>
    /// Appends the Kilnback's cargo as one extra drop, smelted at charge 2 and raw at charge 1. For
    /// example, two base drops become a new array of three, and the base array is left as it was.
    /// </summary>
    private static (ItemType, int)[] AddSecondWaveStateDrops(Mob mob, (ItemType Item, int Count)[] baseDrops)
    {
        if (mob.Species != MobSpecies.Kilnback || !SecondWaveIsRawOre(mob.Held) || mob.LanternCharge <= 0) return baseDrops;
        var stored = (mob.LanternCharge >= 2 ? SecondWaveSmeltResult(mob.Held) : mob.Held);
        if (stored == ItemType.None) return baseDrops;
        var drops = new (ItemType Item, int Count)[baseDrops.Length + 1];
        Array.Copy(baseDrops, drops, baseDrops.Length);
        drops[baseDrops.Length] = (stored, 1);
        return drops;
    }

    private bool ReleaseSecondWaveCargoOnDespawn(Mob mob)
    {
        // Returns false when there is no cargo to release. Held and the charge are cleared
        // afterwards, so a repeated call for the same mob also returns false.
        if (mob.Species != MobSpecies.Kilnback || !SecondWaveIsRawOre(mob.Held) || mob.LanternCharge <= 0) return false;
        var stored = mob.LanternCharge >= 2 ? SecondWaveSmeltResult(mob.Held) : mob.Held;
        // Cargo bonds the creature to its carried material; removing the creature
        // must not remove that material from the player's numeric accounting.
        if (stored != ItemType.None) releasedMobLoot.Enqueue((mob.Pos + new Vector3(0, 0.45f, 0), stored, 1));
        mob.Held = ItemType.None; mob.LanternCharge = 0; mob.Charging = false; mob.Drawing = false;
        return true;
    }

    public bool TryInteractSecondWave(int id, World world, Vector3 playerPos, ItemType offered, double time, out bool consume, out ItemType reward, out string message, out List<(int X, int Y, int Z, BlockType Type)> changes)
    {
        // Every out value is set first, so even a false return leaves the caller with valid, empty
        // results.
        consume = false; reward = ItemType.None; message = string.Empty; changes = new List<(int, int, int, BlockType)>();
        // Returns false for an unknown id, an NPC, a species not handled here, or a player too far
        // away; Aggro is compared with the squared distance. Any other case returns true, even
        // when only a hint message is given.
        if (!mobs.TryGetValue(id, out var mob) || mob.IsNpc || !IsSecondWaveSpecies(mob.Species) || (playerPos - mob.Pos).LengthSquared() > Aggro) return false;
        switch (mob.Species)
        {
            case MobSpecies.Kilnback:
                // Collecting smelted cargo gives the smelt result and resets the Kilnback to
                // empty. Here consume stays false, so the offered item is kept.
                if (SecondWaveIsRawOre(mob.Held) && mob.LanternCharge >= 2) { reward = SecondWaveSmeltResult(mob.Held); mob.Held = ItemType.None; mob.LanternCharge = 0; mob.Charging = false; mob.Drawing = false; mob.HasLightTarget = false; mob.StrikeAt = 0; mob.TreatInterestUntil = time + 2.0; message = "The Kilnback returns a warm ingot."; return true; }
                // A charge of 1 means the ore is still raw, so the offer is refused while loaded.
                // The message depends on whether the lava timer is currently running.
                if (SecondWaveIsRawOre(mob.Held) && mob.LanternCharge == 1) { message = mob.Charging ? "The Kilnback is still smelting its cargo." : "The Kilnback needs to stay close to lava."; return true; }
                if (!SecondWaveIsRawOre(offered)) { message = "The Kilnback accepts raw copper, iron, or gold."; return true; }
                // Loading sets the charge to 1 and NextLightScan to 0, so the next tick checks for
                // lava at once.
                consume = true; mob.Held = offered; mob.LanternCharge = 1; mob.Charging = false; mob.Drawing = false; mob.HasLightTarget = false; mob.StrikeAt = 0; mob.NextLightScan = 0; mob.TreatInterestUntil = time + 2.0;
                message = "The Kilnback visibly tucks the raw ore into its kiln.";
                return true;
            case MobSpecies.Miregraft:
                // The item is checked before attachment, so a wrong item gets the mushroom hint
                // even when the Miregraft is free.
                if (offered != ItemType.BrownMushroom && offered != ItemType.RedMushroom) { message = "A mushroom can coax the Miregraft loose."; return true; }
                if (mob.HerdLeaderId == 0) { message = "The Miregraft is not attached to an animal."; return true; }
                consume = true; SecondWaveDetachMiregraft(mob, time); mob.TreatInterestUntil = time + 10;
                message = "The Miregraft releases its host and follows the scent.";
                return true;
            case MobSpecies.Frostlace:
                if (offered != ItemType.String) { message = "The Frostlace is interested in string."; return true; }
                // The block changes are handed back to the caller through the out list. With no
                // water found, nothing is consumed.
                changes = SecondWaveFreezeSurfaceWater(world, mob.Pos, true);
                if (changes.Count == 0) { message = "There is no exposed water nearby to lace with ice."; return true; }
                // LanternCharge records how many cells were frozen; TickFrostlace clears it once
                // the interest window ends.
                consume = true; mob.Drawing = true; mob.LanternCharge = changes.Count; mob.TreatInterestUntil = time + DeepmawChargeTimeout; mob.AttackUntil = time + 0.8;
                message = "The Frostlace spins a skin of ice over the water.";
                return true;
            case MobSpecies.Tillermoth:
                if (offered != ItemType.Dandelion && offered != ItemType.Poppy) { message = "The Tillermoth responds to a fresh flower."; return true; }
                changes = SecondWaveAdvanceCrops(world, mob.Pos, true);
                if (changes.Count == 0) { message = "No growing crops are close enough to pollinate."; return true; }
                // The pollination count and Charging flag stay set until TickTillermoth clears
                // them after AirloomSurfaceChargeInterval.
                consume = true; mob.Charging = true; mob.LanternCharge = changes.Count; mob.TreatInterestUntil = time + AirloomSurfaceChargeInterval; mob.AttackUntil = time + 0.8;
                message = "The Tillermoth carries the flower's pollen across the crops.";
                return true;
            default:
                return false;
        }
    }
}
