/*
 * Runs one server frame of creature simulation, then pushes overlapping bodies apart. Tick visits
 * every mob once. Unobserved wildlife is parked, and guards, flyers, swimmers and added species go
 * to their own routines. Every other mob runs a state machine on Drawing, DrawUntil, NextAttack,
 * AttackUntil, Lunging and KnockVel against the shared clock, and landed attacks are collected as
 * tuples and returned. Removals, parking and deferred spawns wait until the loop ends, because the
 * mobs dictionary is still being enumerated. Afterwards ResolveCreatureSeparation nudges bodies
 * apart through TrySeparateCreature, and TickArrows appends projectile hits last.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Alritix;

// Spawns and drives the creatures. Each one wanders on its own, and when a player comes within
// aggro range it closes in and attacks in its own way: spiders and cinder hounds lunge, archers
// keep their distance and loose arrows, spore prowlers burst. It rides the same terrain physics the
// player does, and when it is hit it's KNOCKED BACK, driven by an impulse the driver here turns
// into motion that decays back to a walk.
public partial class MobManager {
    // One frame of creature logic. `time` is the seconds clock the state machine runs on; `targets`
    // are the entities worth chasing; `looseDrops` are the dropped-item piles some species go after.
    // Returns, as (target index, damage, projectile, impulse, bee) per hit, the attacks that landed;
    // the caller applies them.
    public List<(int targetIndex, int damage, bool projectile, Vector3 impulse, bool bee)> Tick(World world, float dt, double time,
        IReadOnlyList<Vector3> targets, IList<DropPile> looseDrops = null,
        IReadOnlyList<Vector3> wildlifeObservers = null) {
        lastTickTime = time;
        // With no separate observer list, the chase targets also decide which wildlife stays
        // loaded, both for the parking check below and for restoring parked mobs.
        wildlifeObservers ??= targets;
        // Restoring is throttled to four times a second: each run schedules the next one 0.25 s
        // ahead, so a run at time 10.1 means nothing is restored again until 10.35, however many
        // frames fall between.
        if (time >= nextWildlifeRestore) {
            nextWildlifeRestore = time + 0.25;
            RestoreNearbyMobs(world, wildlifeObservers);
        }
        // Each hit is (index into this call's targets, damage, projectile flag, impulse, bee
        // flag), so the caller must resolve indices against the same list it passed in.
        var hits = new List<(int, int, bool, Vector3, bool)>();
        // The mobs dictionary is enumerated below, and removing from it inside the foreach would
        // throw, so deaths, detonations, vanishings and parking are only collected here and
        // applied after the loop.
        var dead = new List<int>();
        // Ids in done are skipped if the loop reaches them, and are removed after it with their
        // cargo or loot released; DetonateSporeProwler is the writer shown here.
        var done = new HashSet<int>();
        // These lists are created only when the first entry arrives, so a quiet frame allocates
        // nothing for them.
        List<int> detonated = null;
        List<Mob> unloadedWildlife = null;
        List<int> vanished = null;   // filled by the stormcaller pass, removed after the loop
        // Emptied at the start of every frame, so after Tick these collections describe only what
        // happened in this frame; TryGnawStructure fills brokenBlocks.
        explosions.Clear();
        brokenBlocks.Clear();
        explosionSalvage.Clear();

        BurnDaylightZombies(world, time);

        foreach (var m in mobs.Values) {
            if (done.Contains(m.Id) || m.IsNpc) continue;   // NPCs are driven elsewhere

            if (m.Species is MobSpecies.MountainEagle or MobSpecies.MountainEagleNest) continue;   // their rules drive them elsewhere
            // A detonated creature doesn't walk, drift or find targets any more; it waits for its
            // despawn time.
            if (m.Detonated) {
                // The creature is queued for removal only once its despawn time arrives; until
                // then it stays in mobs, frozen where it is.
                if (time >= m.DespawnAt) (detonated ??= new List<int>()).Add(m.Id);
                continue;
            }

            // Ambient, roaming and regional creatures, and natural spawns that aren't wardens, guards
            // or captains, are parked with their chunk when no observer is near.
            bool ambientWildlife = AmbientWildlife.IsAmbient(m.Species);
            // && binds tighter than ||, so the warden, guard and captain exclusions apply only to
            // natural spawns; ambient, roaming or regional creatures are parked whenever no
            // observer is near.
            if ((ambientWildlife || m.RoamingSpawn || IsRegionalSpecies(m.Species) || m.NaturalSpawnTime != null && !m.Warden && !m.Guard && !m.Captain)
                && !IsWildlifeObserved(m.Pos, wildlifeObservers)) {
                (unloadedWildlife ??= new List<Mob>()).Add(m);
                continue;
            }

            // A warden that loaded well above its castle post is brought back down to it, once.
            if (m.Warden && !m.SpawnValidated) {
                // ChunkOf yields the chunk pair fed to CastleWardenPosition, and a zero vector
                // there counts as no post.
                var owning = world.ChunkOf(m.Pos.X, m.Pos.Z);
                var expected = world.CastleWardenPosition(owning.Item1, owning.Item2);
                // Only a warden more than 3 above its post is moved: with the post at Y 40, a
                // warden at 43.5 is pulled down and one at 42.9 stays. SpawnValidated is set
                // either way, so the check runs once.
                if (expected != System.Numerics.Vector3.Zero && m.Pos.Y > expected.Y + 3f) m.Pos = expected;
                m.SpawnValidated = true;
            }

            // Guards are their own loop; no other creature logic runs on them this tick.
            if (m.Guard) { TickGuard(world, m, dt, time, dead); continue; }

            // A latch lies buried until someone comes within wake range, then breaks out with a wind-up.
            if (m.Species == MobSpecies.Latch) {
                // The wind-up flag is cleared on time here as well, because a woken latch can skip
                // the attack code that would otherwise drop it.
                if (m.Drawing && time >= m.DrawUntil) m.Drawing = false;   // the wind-up has passed
                if (m.Dormant) {
                    SettleOnFloor(world, m);
                    m.KnockVel = Vector3.Zero;   // a hit doesn't shift it while buried
                    // The wake test uses the nearest target's full 3D distance; with no targets,
                    // nearest stays at MaxValue and the latch stays buried.
                    float nearest = float.MaxValue;
                    for (int i = 0; i < targets.Count; i++) {
                        var away = targets[i] - m.Pos;
                        float r = away.Length(); if (r < nearest) nearest = r;
                    }
                    if (nearest > LatchWakeRange) continue;
                    // Waking only arms the wind-up, and the continue means the latch neither moves
                    // nor bites until the next frame.
                    WakeLatch(m, time);
                    continue;
                }
            }

            // A knocked-back creature rides the push out before it steers or attacks again.
            if (m.KnockVel.LengthSquared() > KnockbackStopSq) {
                // Velocity is split into a unit direction and a speed, so the body moves speed
                // times dt along it this frame.
                var dir = m.KnockVel; float spd = dir.Length(); dir /= spd;
                if (IsFlyingCreature(m.Species) || IsAquaticCreature(m.Species)) {
                    // flyers and swimmers are borne on the air or the water, so a hit doesn't pile
                    // them into the wall they were standing against
                    var step = m.Pos + dir * (spd * dt);
                    // Flyers need a clear air cell, and the rest of this branch (swimmers) need a
                    // water cell. A blocked step leaves the position unchanged.
                    if (IsFlyingCreature(m.Species) ? IsBirdCellClear(world, step.X, step.Y, step.Z) : IsWaterCell(world, step))
                        m.Pos = step;
                } else {
                    // If TryStep fails the body stays put, but the velocity below still decays, so
                    // a creature shoved into a wall simply stops there.
                    if (TryStep(world, m.Pos, dir, spd * dt, out var nextPos, 0.32f, 1.8f))
                        m.Pos = nextPos;
                    SettleOnFloor(world, m);            // a bump doesn't push anyone off the floor
                }
                // e^(-10 dt) per frame: after 0.5 s the push is down to e^-5, about 0.7% of its
                // starting speed.
                m.KnockVel *= MathF.Exp(-KnockbackDecay * dt);   // fades over about half a second
                // Snapping to zero stops this branch from firing on a vanishing remainder, letting
                // steering resume next frame.
                if (m.KnockVel.LengthSquared() <= KnockbackStopSq) m.KnockVel = Vector3.Zero;
                continue;                                // mid-flinch: no steering, no attacking
            }

            if (m.Lunging) {   // spider lunge / cinder hound charge
                if (m.Species == MobSpecies.Spider || m.Species == MobSpecies.CinderHound) {
                    // Cinder hounds carry their charge a little further than a spider's lunge.
                    float friction = m.Species == MobSpecies.CinderHound ? CinderHoundChargeDecay : SpiderLungeDecay;
                    int lungeDamage = 7;
                    // A bite lands the first time the dash brings a target within reach, and ends it.
                    bool gnaw = false;
                    // Only horizontal distance counts. The first target in list order within 1
                    // unit takes 7 damage, and the break limits each lunge to one bite.
                    for (int i = 0; i < targets.Count; i++) {
                        var d = targets[i] - m.Pos; d.Y = 0f;
                        if (d.Length() > 1f) continue;
                        hits.Add((i, lungeDamage, false, Vector3.Zero, false));
                        gnaw = true; break;
                    }
                    // The dash ends either on a bite or when friction has bled its speed below the
                    // knockback stop threshold; only a bite sets the attack animation window.
                    if (gnaw || m.LungeVel.LengthSquared() <= KnockbackStopSq) {
                        m.Lunging = false; m.LungeVel = Vector3.Zero;
                        if (gnaw) m.AttackUntil = time + 0.32;
                        continue;
                    }
                    var ldir = m.LungeVel; float lspd = ldir.Length(); ldir /= lspd;
                    if (TryStep(world, m.Pos, ldir, lspd * dt, out var lnext, 0.32f, 1.8f))
                        m.Pos = lnext;
                    SettleOnFloor(world, m);
                    // A spider leaves at 9 and keeps e^(-6 dt) each frame, so after 0.5 s it moves
                    // at about 9 × e^-3 ≈ 0.45. A hound starts at 12 and loses less per frame.
                    m.LungeVel *= MathF.Exp(-friction * dt);
                    continue;
                }
            }

            // Ambient wildlife keeps its own habits; an angered bee gives chase instead.
            if (ambientWildlife) {
                // TickAngryBee reports whether it drove the bee. When it did not, or the species
                // is anything else, the ordinary ambient habits run.
                if (m.Species != MobSpecies.Bee || !TickAngryBee(world, m, dt, time, targets, hits)) {
                    TickAmbientWildlife(world, m, dt, time, wildlifeObservers);
                }
                continue;
            }
            // Order matters: these species are claimed before TickAddedSpecies and
            // TickSecondWaveSpecies see a mob, and anything none of them claims reaches the shared
            // hunter logic below.
            if (m.Species == MobSpecies.Bird) { Fly(world, m, dt, time, targets); continue; }
            if (m.Species == MobSpecies.Ashwing) { TickAshwing(world, m, dt, time, targets, hits); continue; }
            if (m.Species == MobSpecies.Fish) { Swim(world, m, dt, time, targets); continue; }
            if (m.Species == MobSpecies.Deepmaw) { TickDeepmaw(world, m, dt, time, targets, hits); continue; }
            if (m.Species == MobSpecies.Cat) { TickCat(world, m, dt, time, targets); continue; }
            if (m.Species == MobSpecies.Glimmer) { TickGlimmer(world, m, dt, time, targets); continue; }
            if (m.Species == MobSpecies.Snuffer) { TickSnuffer(world, m, dt, time, targets, hits); continue; }
            if (m.Species == MobSpecies.Stormcaller) { TickStormcaller(world, m, dt, time, targets, hits, vanished ??= new List<int>()); continue; }
            // Added and second-wave species have their own brains; each takes the mob when it knows
            // the species and falls through to the ordinary loop when it doesn't.
            if (TickAddedSpecies(world, m, dt, time, targets, looseDrops, hits)) continue;
            if (TickSecondWaveSpecies(world, m, dt, time, targets, looseDrops, hits)) continue;
            // Passive species never pick targets, and a recent hit (time before UpsetUntil)
            // outranks every other passive habit.
            if (IsPassive(m.Species)) {
                if (time < m.UpsetUntil) FleeAfterHit(world, m, dt, time);
                else if (m.Species == MobSpecies.Quill) TickQuill(world, m, dt, time);
                else if (m.Species == MobSpecies.Draybeast) TickDraybeast(world, m, dt, time);
                else if (m.Species == MobSpecies.Pig && m.HerdLeaderId != 0) WanderWithHerd(world, m, dt, time);
                else Wander(world, m, dt, time);
                continue;
            }
            // Picks the nearest target strictly inside Aggro, with ties going to the lower index;
            // when none qualifies, target stays -1 and dist stays at Aggro.
            int target = -1; float dist = Aggro;
            for (int i = 0; i < targets.Count; i++) {
                var off = targets[i] - m.Pos;
                float d = off.Length();
                if (d < dist) { dist = d; target = i; }
            }

            // The latch is held by its ground: past the sleep radius nothing is there to bite, so
            // it goes back under once its alert runs out.
            if (m.Species == MobSpecies.Latch) {
                // LatchSleepRange further limits latch targets. Every frame with a target pushes
                // AlertUntil six seconds ahead, so the latch buries itself only after six
                // target-free seconds, cancelling any wind-up or lunge.
                if (dist > LatchSleepRange) target = -1;
                if (target >= 0) m.AlertUntil = time + LatchAlertSeconds;   // somebody's here — keep it up until they've gone
                else if (time >= m.AlertUntil) { m.Dormant = true; m.Drawing = false; m.Lunging = false; continue; }
            }

            if (target < 0) {
                // With no target in range, a hostile creature wanders like a passive one and skips
                // the attack logic entirely.
                Wander(world, m, dt, time);
                continue;
            }

            // Steering and reach checks work on the horizontal offset; height difference is judged
            // separately as dy below.
            var to = targets[target] - m.Pos;
            to.Y = 0f;
            float d2 = to.Length();
            // Yaw = atan2(x, z), so facing is (sin Yaw, 0, cos Yaw), the same convention the lunge
            // fallback and TryGnawStructure read back. Within 0.01 the old yaw is kept.
            if (d2 > 0.01f)
                m.Yaw = MathF.Atan2(to.X, to.Z);

            bool bow = m.Held == ItemType.Bow;
            // A bow-holder stops approaching at DeepmawCircleRadius; every other creature keeps
            // closing until it is within 1.
            float keepAt = bow ? DeepmawCircleRadius : 1f;   // a marksman holds off and looses; others close
            // A kin that senses its target with a clear path stands its ground instead of closing
            // in.
            bool smells = m.Species == MobSpecies.Wayfarer && d2 < BellwetherSense && HasClearAttackPath(world, m.Pos, targets[target]);
            // close in unless already in reach, winding up, or a kin with a clear line to its target
            if (d2 > keepAt && !m.Drawing && !smells) {
                // to becomes a unit vector here, and d2 is kept as the distance used for the flank
                // point.
                to /= d2;
                Vector3 chase = targets[target];
                // Cinder hounds try to circle in from an angle instead of a straight line
                if (m.Species == MobSpecies.CinderHound && d2 > CinderHoundFlankRange) {
                    // Id % 3 - 1 spreads hounds over -1, 0 and +1: id 4 gives slot 0 and comes
                    // straight in, while id 5 gives slot +1 and veers by CinderHoundFlankAngle.
                    int slot = (m.Id % 3) - 1;
                    if (slot != 0) {
                        float theta = slot * CinderHoundFlankAngle;
                        float cos = MathF.Cos(theta);
                        float sin = MathF.Sin(theta);
                        // A standard 2D rotation of (X, Z) by theta; the vector stays unit length.
                        to = new Vector3(to.X * cos - to.Z * sin, 0f, to.X * sin + to.Z * cos);
                        // The chase point sits at the target's distance along the rotated heading,
                        // so the hound aims off to one side until it is within 6.5.
                        chase = m.Pos + to * d2;
                    }
                }
                // Each hunter closes at its own pace; the rest at the common one.
                float speed = m.Species == MobSpecies.SporeProwler ? SporeProwlerSpeed
                    : m.Species == MobSpecies.Shardback ? ShardbackSpeed
                    : m.Species == MobSpecies.SiegeGnawer ? SiegeGnawerSpeed
                    : m.Species == MobSpecies.Wayfarer ? WayfarerSpeed
                    : m.Species == MobSpecies.CinderHound ? CinderHoundSpeed
                    : m.Species == MobSpecies.Latch ? LatchSpeed
                    : 2.6f;
                TryMoveToward(world, m, to, chase, dt, time, speed);
            }

            SettleOnFloor(world, m);                 // keep feet on the top face under it

            // --- attack ---
            float dy = targets[target].Y - m.Pos.Y;
            // A target up on a ledge it can't reach, or behind a wall, can't be struck.
            bool clearShot = HasClearAttackPath(world, m.Pos, targets[target]);
            // When a gnaw succeeds it replaces the bite this frame. When the gnawer is on cooldown
            // or finds nothing to gnaw, control drops into the else chain and reaches the gnawer
            // bite below.
            if (m.Species == MobSpecies.SiegeGnawer && time >= m.NextAttack && TryGnawStructure(world, m)) {
                m.NextAttack = time + 1.15;
                m.AttackUntil = time + 0.55;
            } else if (m.Species == MobSpecies.SporeProwler) {
                // it swells for a moment while in reach, then bursts
                if (!(d2 <= SporePrimeRange && MathF.Abs(dy) <= 1.5f && clearShot)) {
                    m.Drawing = false;
                } else if (!m.Drawing) {
                    m.Drawing = true;
                    m.DrawUntil = time + SporeFuseSeconds;
                } else if (time >= m.DrawUntil) {
                    // DetonateSporeProwler is given done, so the ids it puts there are skipped and
                    // removed after the loop.
                    DetonateSporeProwler(world, m, targets, hits, done, time);
                }
            } else if (bow) {
                // draws, holds the aim a moment, then looses
                if (!(d2 <= BowRange && MathF.Abs(dy) <= BowReachY && clearShot)) {
                    m.Drawing = false;
                } else if (!m.Drawing && time >= m.NextAttack) {
                    // The wind-up starts only once the cooldown has passed, and leaving range
                    // cancels it so the draw has to restart.
                    m.Drawing = true; m.DrawUntil = time + DrawTime;
                } else if (m.Drawing && time >= m.DrawUntil) {
                    // The arrow is a projectile that TickArrows moves after the loop; its hits are
                    // appended there, not here.
                    FireArrow(m, targets[target], time);
                    m.Drawing = false;
                    m.AttackUntil = time + 0.28;
                    m.NextAttack = time + ArrowCooldown;
                }
            } else {
                // Spider: out of biting reach but within a lunge, it winds up and leaps.
                if (m.Species == MobSpecies.Spider && !(d2 <= 1f && MathF.Abs(dy) <= ReachY && clearShot)) {
                    // Each continue in this block ends the frame for the spider, so while it is
                    // out of bite range no melee code below runs.
                    if (!(d2 <= SpiderLungeRange && MathF.Abs(dy) <= 1f && clearShot)) { m.Drawing = false; continue; }
                    if (!m.Drawing && time >= m.NextAttack) { m.Drawing = true; m.DrawUntil = time + SpiderLungeTelegraph; continue; }
                    if (!m.Drawing || time < m.DrawUntil) continue;
                    var lunge = targets[target] - m.Pos;
                    lunge.Y = 0f;
                    // If the target is straight overhead, the flattened offset is zero, so the
                    // lunge follows the current facing instead of normalizing a zero vector.
                    lunge = lunge.LengthSquared() > 1e-6f ? Vector3.Normalize(lunge) : new Vector3(MathF.Sin(m.Yaw), 0f, MathF.Cos(m.Yaw));
                    m.LungeVel = lunge * SpiderLungeSpeed;
                    m.Lunging = true;
                    m.Drawing = false;
                    // The cooldown counts from launch, so 1.6 s after leaping the spider may wind
                    // up again; within bite reach it falls through to the standard 5-damage bite.
                    m.NextAttack = time + SpiderLungeCooldown;
                    continue;
                }
                // Cinder hound: out of biting reach but within charge range, it winds up and charges.
                if (m.Species == MobSpecies.CinderHound && !(d2 <= 1f && MathF.Abs(dy) <= ReachY && clearShot)) {
                    if (!(d2 <= CinderHoundChargeRange && MathF.Abs(dy) <= 1f && clearShot)) { m.Drawing = false; continue; }
                    if (!m.Drawing && time >= m.NextAttack) { m.Drawing = true; m.DrawUntil = time + CinderHoundTelegraph; continue; }
                    if (!m.Drawing || time < m.DrawUntil) continue;
                    var charge = targets[target] - m.Pos;
                    charge.Y = 0f;
                    charge = charge.LengthSquared() > 1e-6f ? Vector3.Normalize(charge) : new Vector3(MathF.Sin(m.Yaw), 0f, MathF.Cos(m.Yaw));
                    // Same wind-up and launch as the spider, but shorter telegraph, faster start
                    // (12) and its own cooldown.
                    m.LungeVel = charge * CinderHoundChargeSpeed;
                    m.Lunging = true;
                    m.Drawing = false;
                    m.NextAttack = time + CinderHoundChargeCooldown;
                    continue;
                }
                // A hound in bite reach nips for 4 every 0.9 s instead of taking the standard
                // bite.
                if (m.Species == MobSpecies.CinderHound && d2 <= 1f && MathF.Abs(dy) <= ReachY && clearShot && time >= m.NextAttack) {
                    m.NextAttack = time + 0.9;
                    m.AttackUntil = time + SpiderLungeTelegraph;
                    hits.Add((target, CinderHoundDamage, false, Vector3.Zero, false));
                } else if (m.Species == MobSpecies.Latch && d2 <= 1f && MathF.Abs(dy) <= ReachY && clearShot && time >= m.NextAttack) {
                    // Bites soon after waking deal LatchAmbushDamage: a latch woken at 10 has
                    // DrawUntil 10.55, and WakeLatch holds its first bite until then, so every
                    // bite up to 10.55 + LatchAmbushWindow counts.
                    bool ambush = time <= m.DrawUntil + LatchAmbushWindow;
                    m.NextAttack = time + 1.35;
                    m.AttackUntil = time + 0.45;
                    hits.Add((target, ambush ? LatchAmbushDamage : LatchDamage, false, Vector3.Zero, false));
                } else {
                    // Hollow: grabs and throws.
                    if (m.Species == MobSpecies.Hollow) {
                        // The grab begins only once the cooldown is over, but a grab already under
                        // way is carried through. A hollow on cooldown falls to the standard bite,
                        // which its own cooldown also blocks.
                        if (time >= m.NextAttack || m.Drawing) {
                            bool gripping = d2 <= HollowGrabReach && MathF.Abs(dy) <= 1f && clearShot;
                            if (!gripping) { m.Drawing = false; continue; }
                            if (!m.Drawing) { m.Drawing = true; m.DrawUntil = time + HollowGrabWindup; continue; }
                            if (time < m.DrawUntil) continue; else m.Drawing = false;
                            m.AttackUntil = time + 0.55;
                            m.NextAttack = time + HollowGrabCooldown;
                            // The throw deals no damage; all of its effect is the impulse the
                            // caller applies.
                            hits.Add((target, 0, false, HollowThrowImpulse(targets[target], m.Pos), false));
                            continue;
                        }
                    }
                    // Shardback: a wound-up blow that shoves the target away.
                    if (m.Species == MobSpecies.Shardback) {
                        if (time >= m.NextAttack || m.Drawing) {
                            // Same wind-up pattern as the hollow, with a longer 0.9 s telegraph
                            // and ArrowCooldown as its cooldown.
                            bool shootRange = d2 <= 1.35f && MathF.Abs(dy) <= 1f && clearShot;
                            if (!shootRange) { m.Drawing = false; continue; }
                            if (!m.Drawing) { m.Drawing = true; m.DrawUntil = time + 0.9; continue; }
                            if (time < m.DrawUntil) continue; else m.Drawing = false;
                            m.AttackUntil = time + 0.5;
                            m.NextAttack = time + ArrowCooldown;
                            var shardDir = targets[target] - m.Pos;
                            shardDir.Y = 0f;
                            // The shove is 15 along the flattened direction; with the target
                            // directly overhead it stays near zero and the blow lands without a
                            // push.
                            if (shardDir.LengthSquared() > 0.001f) shardDir = Vector3.Normalize(shardDir) * 15f;
                            hits.Add((target, ShardbackDamage, false, shardDir, false));
                            continue;
                        }
                    }
                    // Siege gnawer bite, kin strike, the brute slam and standard melee.
                    if (m.Species == MobSpecies.SiegeGnawer && d2 <= 1.2f && MathF.Abs(dy) <= 1f && clearShot && time >= m.NextAttack) {
                        m.NextAttack = time + 0.85;
                        m.AttackUntil = time + 0.42;
                        hits.Add((target, SiegeGnawerDamage, false, Vector3.Zero, false));
                    } else if (m.Species == MobSpecies.Wayfarer && d2 <= 1f && MathF.Abs(dy) <= ReachY && clearShot && time >= m.NextAttack) {
                        m.NextAttack = time + 1.6;
                        m.AttackUntil = time + 0.5;
                        hits.Add((target, WayfarerDamage, false, Vector3.Zero, false));
                    } else {
                        // Brutes wind up 0.8 s before slamming; a warden brute hits for 16 instead
                        // of 11.
                        if (m.Brute) {
                            if (time >= m.NextAttack || m.Drawing) {
                                bool cocked = d2 <= 1f && MathF.Abs(dy) <= ReachY && clearShot;
                                if (!cocked) { m.Drawing = false; continue; }
                                if (!m.Drawing) { m.Drawing = true; m.DrawUntil = time + BruteWindup; continue; }
                                if (time < m.DrawUntil) continue; else m.Drawing = false;
                                m.AttackUntil = time + 0.38;
                                m.NextAttack = time + 1d;
                                hits.Add((target, 11 + (m.Warden ? 5 : 0), false, Vector3.Zero, false));
                                // the slam throws the brute itself back from the blow
                                var d = targets[target] - m.Pos;
                                d.Y = 0f;
                                // Straight overhead there is no horizontal direction, so the slam
                                // lands without any recoil.
                                if (!(d.LengthSquared() > 1e-6f)) continue;
                                d = Vector3.Normalize(d);
                                // The recoil goes into KnockVel, so from the next frame the
                                // knockback branch carries the brute back before it steers again.
                                m.KnockVel = d * -KnockbackSpeed * BruteKnockbackMul;
                                continue;
                            }
                        }
                        // Any creature not handled above, including a spider in bite reach, bites
                        // for 5 once per second.
                        if (d2 <= 1f && MathF.Abs(dy) <= ReachY && clearShot && time >= m.NextAttack) {
                            m.NextAttack = time + 1d;
                            m.AttackUntil = time + 0.32;
                            hits.Add((target, MobDamage, false, Vector3.Zero, false));
                        }
                    }
                }
            }
        }

        // TickGuard lists ids here; each entry takes 8 damage, and an id listed twice is damaged
        // twice.
        foreach (int id in dead) Damage(id, 8);

        foreach (int id in done) {
            // Second-wave cargo release is tried first, and carried loot is released only when
            // that returns false.
            if (mobs.TryGetValue(id, out var dying) && !ReleaseSecondWaveCargoOnDespawn(dying)) ReleaseCarriedLoot(dying);
            mobs.Remove(id);
        }
        if (detonated != null) foreach (int g in detonated) mobs.Remove(g);
        if (vanished != null) foreach (int g in vanished) mobs.Remove(g);
        if (unloadedWildlife != null) {
            // A creature is parked only if Remove succeeds, so one already taken out above is not
            // parked as well. It is filed under the chunk of its current position, with burning
            // cleared.
            foreach (var m in unloadedWildlife) if (mobs.Remove(m.Id)) {
                var owner = world.ChunkOf(m.Pos.X, m.Pos.Z);
                if (!parkedMobs.TryGetValue(owner, out var parked)) parkedMobs[owner] = parked = new List<Mob>();
                m.Burning = false;
                parked.Add(m);
            }
        }
        // Deferred spawns land only now, once the loop and removals are finished with the
        // dictionary.
        FlushSecondWaveDeferredSpawns();

        // Separation runs after every creature has moved, so it resolves this frame's final
        // positions; arrow hits are appended last.
        ResolveCreatureSeparation(world);
        TickArrows(world, dt, time, targets, hits);
        return hits;
    }

    // Two simulated bodies have no reason to occupy one space; this presses overlapping bodies
    // apart a little, only onto ground each of them could stand on.
    void ResolveCreatureSeparation(World world) {
        // With fewer than two creatures there are no pairs to test.
        if (mobs.Count < 2) return;
        // The snapshot gives indexed access, so each unordered pair is visited once as (a, b) with
        // b > a.
        var creatures = new List<Mob>(mobs.Values);
        // Up to six relaxation passes, since one push can create a new overlap; a pass in which
        // nothing moves ends early.
        for (int pass = 0; pass < CreatureSeparationPasses; pass++) {
            bool moved = false;
            for (int a = 0; a < creatures.Count - 1; a++) {
                var first = creatures[a];
                // Creatures with no health are neither pushed nor used as obstacles.
                if (first.Health <= 0) continue;
                TargetDimensions(first.Species, out var firstRadius, out var firstHeight);
                for (int b = a + 1; b < creatures.Count; b++) {
                    var second = creatures[b];
                    if (second.Health <= 0) continue;
                    TargetDimensions(second.Species, out var secondRadius, out var secondHeight);
                    // Bodies whose height spans miss by more than 0.02 are stacked rather than
                    // overlapping and are left alone.
                    if (first.Pos.Y + firstHeight <= second.Pos.Y + 0.02f || second.Pos.Y + secondHeight <= first.Pos.Y + 0.02f) continue;
                    var delta = second.Pos - first.Pos;
                    float distanceSq = delta.X * delta.X + delta.Z * delta.Z;
                    float firstHalf = SeparationHalfLength(first.Species, firstRadius);
                    float secondHalf = SeparationHalfLength(second.Species, secondRadius);
                    // A cheap test on each body's longest reach; only pairs closer than that go on
                    // to the heading-aware check.
                    float minimum = firstHalf + secondHalf + CreaturePersonalSpace;
                    if (distanceSq >= minimum * minimum) continue;
                    float distance;
                    Vector3 axis;
                    if (distanceSq > 1e-8f) {
                        distance = MathF.Sqrt(distanceSq);
                        axis = new Vector3(delta.X / distance, 0f, delta.Z / distance);
                    } else {
                        // Bodies on the same spot have no axis between them, so one is made from
                        // both ids, masked to 16 bits and scaled to a full turn. A masked value of
                        // 16384 gives Tau/4, an axis of (0, 0, 1).
                        float yaw = (((first.Id * 73856093) ^ (second.Id * 19349663)) & 65535) * (MathF.Tau / 65536f);
                        axis = new Vector3(MathF.Cos(yaw), 0f, MathF.Sin(yaw));
                        distance = 0f;
                    }
                    // Each body's extent is measured along the separation axis, so long bodies
                    // side by side may stand closer than nose to tail.
                    float minimumCenter = ProjectSeparationRadius(first.Yaw, axis, firstRadius, firstHalf)
                        + ProjectSeparationRadius(second.Yaw, axis, secondRadius, secondHalf)
                        + CreaturePersonalSpace;
                    if (distance >= minimumCenter) continue;
                    // Two round bodies of radius 0.4 standing 0.5 apart need 0.8 plus
                    // CreaturePersonalSpace; the shortfall plus 0.001 is the push.
                    float push = minimumCenter - distance + 0.001f;
                    bool firstAnchored = IsSeparationAnchor(first), secondAnchored = IsSeparationAnchor(second);
                    if (firstAnchored && secondAnchored) continue;
                    var firstBefore = first.Pos;
                    var secondBefore = second.Pos;
                    // The push is split evenly, and an anchored body passes its whole share to the
                    // other; two anchors are never separated.
                    float firstPush = firstAnchored ? 0f : secondAnchored ? push : push * 0.5f;
                    float secondPush = secondAnchored ? 0f : firstAnchored ? push : push * 0.5f;
                    bool firstMoved = firstPush > 0f && TrySeparateCreature(world, first, -axis * firstPush);
                    bool secondMoved = secondPush > 0f && TrySeparateCreature(world, second, axis * secondPush);
                    // The first body is blocked while the second moved by half. A retry of the
                    // whole push is made from the original spot, and the half move is restored if
                    // that fails.
                    if (!firstAnchored && !firstMoved && secondMoved && !secondAnchored) {
                        // The first body is blocked: try giving the second body the whole push,
                        // and keep its half move if that doesn't fit.
                        var preservedSecond = second.Pos;
                        second.Pos = secondBefore;
                        if (!TrySeparateCreature(world, second, axis * push)) second.Pos = preservedSecond;
                    } else if (!secondAnchored && !secondMoved && firstMoved && !firstAnchored) {
                        var preservedFirst = first.Pos;
                        first.Pos = firstBefore;
                        if (!TrySeparateCreature(world, first, -axis * push)) first.Pos = preservedFirst;
                    }
                    // Only the initial half-push results count, so a pass where both bodies are
                    // blocked ends the loop even if overlap remains.
                    moved |= firstMoved || secondMoved;
                }
            }
            if (!moved) break;
        }
    }

    // Long-bodied creatures reach further along their heading than their radius; everything else
    // is a round column.
    static float SeparationHalfLength(MobSpecies species, float radius) => species switch {
        MobSpecies.Sheep => 0.82f,
        MobSpecies.Pig => 0.77f,
        MobSpecies.Cow => 0.88f,
        MobSpecies.Draybeast => 1.82f,
        MobSpecies.Tusker => 2f,
        MobSpecies.Strider => 1.32f,
        MobSpecies.Sandworm => 2.13f,
        _ => radius,
    };

    /// <summary>
    /// Distance from the body's centre to its edge along axis, treating the body as long along its
    /// heading and radius wide across it.
    /// </summary>
    static float ProjectSeparationRadius(float yaw, Vector3 axis, float radius, float halfLength) {
        // Round columns have halfLength equal to their radius, so every direction gives the
        // radius.
        if (halfLength == radius) return radius;   // every round column
        // The cosine between the axis and the heading (sin yaw, cos yaw): 1 nose-on, 0 side-on.
        float progress = axis.X * MathF.Sin(yaw) + axis.Z * MathF.Cos(yaw);
        // With radius 0.4 and half length 0.88, a nose-on axis gives 0.88 and a side-on axis gives
        // 0.4, and angles between blend smoothly.
        return MathF.Sqrt(radius * radius + progress * progress * (halfLength * halfLength - radius * radius));
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: NPCs and detonated creatures are always anchors, and
    /// latches only while buried.
    /// </summary>
    static bool IsSeparationAnchor(Mob creature) =>
        creature.IsNpc || creature.Detonated || creature.Species == MobSpecies.Latch && creature.Dormant;

    static bool TrySeparateCreature(World world, Mob creature, Vector3 offset) {
        // A near-zero offset counts as no move, so the caller does not treat it as a successful
        // separation.
        if (offset.LengthSquared() < 1e-8f) return false;
        var target = creature.Pos + offset;
        // Flyers are checked before swimmers, so a species in both groups is moved only into clear
        // air.
        if (IsFlyingCreature(creature.Species)) {
            if (!IsBirdCellClear(world, target.X, target.Y, target.Z)) return false;
        } else if (IsAquaticCreature(creature.Species)) {
            if (!IsWaterCell(world, target)) return false;
        } else {
            // The floor is searched at the target column starting two blocks above the creature's
            // feet, so the search can find a step up.
            int floor = FloorBelow(world, (int)MathF.Floor(target.X),
                (int)MathF.Floor(creature.Pos.Y) + 2, (int)MathF.Floor(target.Z));
            float rise = floor - creature.Pos.Y;
            float drop = creature.Pos.Y - floor;
            // no shove up a tall step or over a drop
            if (rise > 2.15f || drop > 1.15f) return false;
            // The creature is placed on the floor it found, so a shove also follows small steps up
            // or down.
            target.Y = floor;
            TargetDimensions(creature.Species, out var radius, out var height);
            // The whole body, not just the foot cell, must fit at the new spot.
            if (!CanStandAt(world, target, radius, height)) return false;
        }
        creature.Pos = target;
        return true;
    }

    static bool IsFlyingCreature(MobSpecies species) =>
        species == MobSpecies.Bird
        || species == MobSpecies.Ashwing
        || species == MobSpecies.Rook
        || AmbientWildlife.IsFlying(species)
        || IsSecondWaveFlying(species);

    static bool IsAquaticCreature(MobSpecies species) =>
        species == MobSpecies.Fish || species == MobSpecies.Deepmaw
        || species == MobSpecies.Glimmer || AmbientWildlife.IsAquatic(species)
        || IsSecondWaveAquatic(species);

    // 0 while buried, rising to 1 across the wake-up wind-up, 1 once it's out
    public static float LatchReveal(Mob m, double time) {
        if (m.Species != MobSpecies.Latch) return 1f;
        if (m.Dormant) return 0f;
        if (!m.Drawing) return 1f;
        // left is the time since waking: woken at 10 with DrawUntil 10.55, at 10.275 left is 0.275
        // and the reveal is 0.5.
        double left = LatchRevealSeconds - (m.DrawUntil - time);
        if (left <= 0) return 0f;
        if (left >= LatchRevealSeconds) return 1f;
        return (float)(left / LatchRevealSeconds);
    }

    void WakeLatch(Mob m, double time) {
        m.Dormant = false;
        m.Drawing = true;
        m.DrawUntil = time + LatchRevealSeconds;
        m.AlertUntil = time + LatchAlertSeconds;
        // no bite before the wind-up has played out
        m.NextAttack = Math.Max(m.NextAttack, time + LatchRevealSeconds);
    }

    bool TryGnawStructure(World world, Mob m) {
        // Facing uses the same (sin Yaw, cos Yaw) convention that Tick sets while chasing.
        float fx = MathF.Sin(m.Yaw);
        float fz = MathF.Cos(m.Yaw);
        // The search centres on the cell 0.9 ahead of the gnawer.
        int bx = (int)MathF.Floor(m.Pos.X + fx * 0.9f);
        int bz = (int)MathF.Floor(m.Pos.Z + fz * 0.9f);
        int by = (int)MathF.Floor(m.Pos.Y);
        // Three layers from the feet upward across a 3×3 patch, lowest layer first; the first
        // gnawable block found is the one taken, so at most one block goes per call.
        for (int yy = by; yy <= by + 2; yy++)
            for (int ox = -1; ox <= 1; ox++)
                for (int oz = -1; oz <= 1; oz++) {
                    int x = bx + ox, z = bz + oz;
                    var block = world.GetBlock(x, yy, z);
                    if (!IsGnawable(block)) continue;
                    // A block the world refuses to replace is skipped and the scan goes on.
                    if (!world.SetBlockRaw(x, yy, z, BlockType.Air)) continue;
                    // The original block type is recorded with its position; brokenBlocks is
                    // emptied at the start of each Tick.
                    brokenBlocks.Add((x, yy, z, block));
                    return true;
                }
        return false;
    }
}
