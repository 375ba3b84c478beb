/*
 * Runs the per-tick work of the server: streaming terrain chunks to each connection, keeping
 * background chunk generation fed in free roam, and advancing creatures and player arrows.
 * StreamChunks offers chunks nearest ring first and records them in each connection's Sent set.
 * DrainPendingChunkSends reads that set before it sends full chunk data. TickMobs gathers this
 * tick's player targets, applies the mob manager's hits, breath restores, blasts and loot, and
 * runs the spawn timers. Every tenth of a second it calls BroadcastMobs and BroadcastArrows, which
 * send each player only what lies in its interest. The claim helpers at the end decide whether a
 * player may use land, or treat it as friendly, through ownership and factions.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Alritix;

namespace Alritix;

public partial class NetServer : IPluginNpcHost
{
    /// <summary>
    /// Called once per connection. It rescans only when the player's chunk column, view radius or
    /// rescan deadline differs from what the last scan saved. A rescan offers manifest entries for
    /// at most ChunkOfferBudgetPerScan unsent chunks, nearest ring first. It then unloads chunks
    /// beyond view radius plus one. Every path ends by sending a few queued full chunks.
    /// </summary>
    private void StreamChunks(Conn c)
    {
        var (ccx, ccz) = world.ChunkOf(c.Pos.X, c.Pos.Z);
        int centerZ = ccz;
        // In free roam the spiral's queued generations lag a fast flier: fill the view area
        // (ring order = nearest first) each sweep until this tick's generation budget is used,
        // so the chunk under the player is the next to arrive.
        if (config.FreeRoam) EnsureChunksAround(ccx, ccz, c.ViewRadius);
        // Rescan only when the player has moved to another chunk column, the view radius
        // changed, or the periodic safety rescan is due.
        bool refresh = ccx != c.StreamCenterX || centerZ != c.StreamCenterZ
            || c.ViewRadius != c.StreamRadius || totalSeconds >= c.NextChunkScan;
        // Between rescans, only the queue of pending full-chunk sends moves forward.
        if (!refresh)
        {
            DrainPendingChunkSends(c, ccx, centerZ);
            return;
        }
        // The centre and radius are saved before scanning, so a scan cut short by the time budget
        // is not repeated next call. Chunks it never reached are picked up when NextChunkScan
        // comes due or the player moves.
        c.StreamCenterX = ccx;
        c.StreamCenterZ = centerZ;
        c.StreamRadius = c.ViewRadius;
        c.NextChunkScan = totalSeconds + ChunkScanIntervalSeconds;

        // The budget is measured in Stopwatch ticks, so it bounds wall-clock time however many
        // chunks are found.
        long timeBudget = System.Diagnostics.Stopwatch.GetTimestamp() + ChunkStreamBudgetTicks;
        List<ChunkManifestEntry>? offers = null;
        bool outOfTime = false;
        // Scan outward from the centre (ring r: 8·r chunks).
        for (int r = 0; r <= c.ViewRadius && !outOfTime; r++)
        {
            // A null offers list counts as zero. The budget is checked at every loop level so the
            // scan stops as soon as it is reached.
            if ((offers?.Count ?? 0) >= ChunkOfferBudgetPerScan) break;
            for (int dx = -r; dx <= r && !outOfTime; dx++)
            {
                if ((offers?.Count ?? 0) >= ChunkOfferBudgetPerScan) break;
                // The step visits only the ring's border. On the two edge columns (|dx| == r)
                // every dz is visited; elsewhere dz jumps from -r straight to r. For r = 2 and dx
                // = 0 that gives dz = -2, then 2. For r = 0 the step is 1, so the centre is
                // visited once.
                for (int dz = -r; dz <= r; dz += Math.Abs(dx) == r ? 1 : Math.Max(2 * r, 1))
                {
                    if ((offers?.Count ?? 0) >= ChunkOfferBudgetPerScan) break;
                    int cx = ccx + dx, cz = centerZ + dz;
                    var key = (cx, cz);
                    if (!c.Sent.Contains(key))
                    {
                        // A chunk not in memory is loaded only when regionChunks lists it.
                        // Otherwise it is skipped and not marked sent, so a later scan can offer
                        // it once it exists.
                        Chunk? ch = world.GetChunk(cx, cz) ?? ((regionChunks?.Contains(cx, cz) ?? false) ? LoadResidentChunk(cx, cz) : null);
                        if (ch != null)
                        {
                            (offers ??= new()).Add(ManifestEntryFor(ch));
                            // Marking the key on offer keeps it out of later scans.
                            // DrainPendingChunkSends drops any queued key that is no longer in
                            // Sent.
                            c.Sent.Add(key);
                            // Time is checked only after an offer, so a scan that finds any chunk
                            // offers at least one. Setting outOfTime stops the outer loops as
                            // well.
                            if (System.Diagnostics.Stopwatch.GetTimestamp() >= timeBudget) { outOfTime = true; break; }
                        }
                    }
                }
            }
        }
        // All offers from one scan go out in a single manifest frame.
        if (offers != null)
            Send(c, Net.Frame(w => { w.Write(Net.ChunkManifest); ChunkNetworkCodec.WriteManifest(w, offers); }));
        // Unload what drifted out of the *outer* ring (view+1), not the view ring itself — a
        // crossing then doesn't immediately discard the chunk at the trailing edge; it stays until
        // the player is genuinely past it.
        List<(int, int)>? stale = null;
        foreach (var key in c.Sent)
        {
            // Chebyshev distance, matching the square rings of the scan. With view radius 8, a
            // chunk 9 columns away stays and one 10 away is unloaded.
            if (Math.Max(Math.Abs(key.Item1 - ccx), Math.Abs(key.Item2 - centerZ)) > c.ViewRadius + 1)
                (stale ??= new()).Add(key);
        }
        // Removal happens in a second pass because the loop above was enumerating c.Sent.
        if (stale != null)
            foreach (var key in stale)
            {
                c.Sent.Remove(key);
                Send(c, Net.Frame(w => { w.Write(Net.Unload); w.Write(key.Item1); w.Write(key.Item2); }));
            }
        DrainPendingChunkSends(c, ccx, centerZ);
    }

    /// <summary>
    /// Sends at most four queued chunks per call, also cut off by the stream time budget. Each key
    /// leaves the queue and its companion set together. A key is dropped unsent when it has been
    /// unloaded from Sent, or lies more than view radius plus two columns from the given centre. It
    /// is also dropped when the chunk is not in memory. Dropped keys do not count toward the four.
    /// </summary>
    private void DrainPendingChunkSends(Conn c, int centerChunkX, int centerChunkZ)
    {
        long timeBudget = System.Diagnostics.Stopwatch.GetTimestamp() + ChunkStreamBudgetTicks;
        // sent is incremented only after a chunk actually goes out, so the loop header has no
        // increment.
        for (int sent = 0; sent < ChunkSendBudgetPerTick && c.PendingChunkSends.Count > 0; )
        {
            var key = c.PendingChunkSends.Dequeue();
            c.PendingChunkSendSet.Remove(key);
            if (!c.Sent.Contains(key)
                || Math.Max(Math.Abs(key.Item1 - centerChunkX), Math.Abs(key.Item2 - centerChunkZ)) > c.ViewRadius + 2)
                continue;
            if (world.GetChunk(key.Item1, key.Item2) is not { } chunk)
                continue;
            SendChunk(c, chunk);
            sent++;
            if (System.Diagnostics.Stopwatch.GetTimestamp() >= timeBudget)
                break;
        }
    }

    // Background generation must not compete with the game loop for CPU time.
    private Task<Chunk> GenerateChunkAtLowPriority(int cx, int cz)
    {
        // Runs on a thread-pool thread whose priority is lowered only around the generation call.
        // The finally block restores it, because the pool reuses that thread for other work.
        return Task.Run(() =>
        {
            var thread = Thread.CurrentThread;
            var priority = thread.Priority;
            try
            {
                thread.Priority = ThreadPriority.BelowNormal;
                return world.GenerateChunkData(cx, cz);
            }
            finally
            {
                thread.Priority = priority;
            }
        });
    }

    private void EnsureChunksAround(int ccx, int ccz, int viewRadius)
    {
        int done = 0;
        // Walking backwards lets RemoveAt run without skipping entries. done counts every finished
        // task handled, failures included, and the second phase reuses it as a cap on resident
        // loads.
        for (int i = freeRoamGenerations.Count - 1; i >= 0 && done < FreeRoamInstallPerTick; i--)
        {
            var (task, cx, cz) = freeRoamGenerations[i];
            // Unfinished tasks stay in the list and still count toward the eight in flight.
            if (!task.IsCompleted) continue;
            freeRoamGenerations.RemoveAt(i);
            try
            {
                // GetResult rethrows a generation failure. The catch below logs it, so one bad
                // chunk does not stop the tick; the entry has already been removed.
                world.InstallGeneratedChunk(task.GetAwaiter().GetResult());
                // A freshly generated, uncaptured ruined castle gets its garrison and warden.
                if (world.IsRuinedCastleChunk(cx, cz) && !world.IsCastleCaptured(cx, cz))
                {
                    mobs.SpawnInChunk(world, cx, cz, 4);
                    mobs.SpawnCastleWarden(world, cx, cz);
                }
            }
            catch (Exception e) { Console.WriteLine("Background chunk generation failed: " + e.Message); }
            done++;
        }
        // Queue the nearest missing column, one at a time, while fewer than 8 generations are in flight.
        while (freeRoamGenerations.Count < FreeRoamParallelism)
        {
            int bestX = 0, bestZ = 0, bestDistance = int.MaxValue;
            // Searching stops once r squared reaches the best distance found, because every column
            // on ring r or beyond is at least r squared away. A missing column at (1,1) has
            // distance 2, so rings 2 and up are skipped.
            for (int r = 0; r <= viewRadius && r * r < bestDistance; r++)
            {
              for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz += Math.Abs(dx) == r ? 1 : Math.Max(2 * r, 1))
                {
                    // A column qualifies only if it is not in memory and not already queued for
                    // generation.
                    if (world.GetChunk(ccx + dx, ccz + dz) == null)
                    {
                        bool queued = false;
                        foreach (var (_, queuedX, queuedZ) in freeRoamGenerations)
                        {
                            if (queuedX == ccx + dx && queuedZ == ccz + dz) { queued = true; break; }
                        }
                        if (!queued)
                        {
                            // Squared Euclidean distance, so within one square ring the edge
                            // centres rank ahead of the corners.
                            int distance = dx * dx + dz * dz;
                            if (distance < bestDistance)
                            {
                                bestDistance = distance;
                                bestX = ccx + dx;
                                bestZ = ccz + dz;
                            }
                        }
                    }
                }
            }
            // If no column within the view radius is missing or unqueued, queuing ends.
            if (bestDistance == int.MaxValue) break;
            // Stored columns are loaded right away instead of generated. They share the limit of
            // eight with this call's installs, and that limit also ends the loop.
            if (regionChunks?.Contains(bestX, bestZ) ?? false)
            {
                if (done >= FreeRoamInstallPerTick) break;
                LoadResidentChunk(bestX, bestZ);
                done++;
            }
            else
            {
                // When EnsureAuthoritativeTerrainForChunk returns false, the method stops queuing
                // for this call.
                if (!EnsureAuthoritativeTerrainForChunk(bestX, bestZ)) return;
                freeRoamGenerations.Add((GenerateChunkAtLowPriority(bestX, bestZ), bestX, bestZ));
            }
        }
    }

    /// <summary>
    /// One roll in five passes the first check, and with mobs enabled one in two of those passes
    /// the second. Mobs therefore comes up 10% of the time.
    /// </summary>
    private HazardType RollHazard()
    {
        if (rng.Next(5) != 0) return HazardType.None;     // 80% no hazard
        if (!config.Mobs || rng.Next(2) != 0) return HazardType.None;
        return HazardType.Mobs;
    }

    /// <summary>
    /// With fire damage off, every mob's burn state is reset so no burn carries over. Damage is
    /// collected first and applied after the loop over mobs.Mobs, so DamageMob runs outside that
    /// enumeration.
    /// </summary>
    private void TickMobLavaBurns(float dt)
    {
        if (!config.GameRules.FireDamage)
        {
            foreach (var mob in mobs.Mobs.Values) mob.LavaBurn = default;
            return;
        }
        List<(int Id, int Amount)>? damage = null;
        foreach (var mob in mobs.Mobs.Values)
        {
            // Dead or detonated mobs are skipped and their burn state does not advance.
            if (mob.Health <= 0 || mob.Detonated) continue;
            MobManager.TargetDimensions(mob.Species, out var radius, out var height);
            bool contact = LavaSurface.TouchesBody(mob.Pos.X, mob.Pos.Y, mob.Pos.Z, radius, height, world.GetPackedBlock);
            // Advance returns the damage due this tick from contact, elapsed time and max health;
            // zero means no hit.
            int amount = mob.LavaBurn.Advance(contact, dt, mob.MaxHealth);
            if (amount > 0) (damage ??= new()).Add((mob.Id, amount));
        }
        if (damage != null)
            foreach (var d in damage) DamageMob(null, d.Id, d.Amount, "burned");
    }

    /// <summary>
    /// dt is capped at 0.1 s so a long stall does not advance mobs and burns in one large step. The
    /// order matters: burns, then the mob tick and its results, then arrows, loot, spawns, and
    /// finally the snapshot beat.
    /// </summary>
    private void TickMobs(float dt)
    {
        dt = Math.Min(dt, 0.1f);
        mobs.MaintainCastleGuards(world, totalSeconds);
        TickMobLavaBurns(dt);
        // Mobs chase and hit the player positions gathered here for this tick.
        tickTargets.Clear();
        tickPositions.Clear();
        tickWildlifeObservers.Clear();
        tickWildlifeConnections.Clear();
        var targets = tickTargets;
        var positions = tickPositions;
        var wildlifeObservers = tickWildlifeObservers;
        var wildlifeConnections = tickWildlifeConnections;
        // Joined, live players outside mode 3 become wildlife observers. Those outside mode 1 are
        // also attack targets.
        foreach (var c in conns.Values)
            if (c.Alive && c.Joined && c.Mode != 3)
            {
                wildlifeObservers.Add(c.Pos);
                wildlifeConnections.Add(c);
                if (c.Mode != 1) { targets.Add(c); positions.Add(c.Pos); }   // creative players are ignored by mobs
            }
        // Each hit names its target by index into positions, which lines up with targets. The
        // shield block applies only when the id flag is set, the player is blocking and armor slot
        // 4 holds a wooden shield.
        foreach (var (targetIndex, amount, id, impulse, blast) in mobs.Tick(world, dt, totalSeconds, positions, drops, wildlifeObservers))
        {
            var t = targets[targetIndex];
            // A raised wooden shield blocks a mob's hit entirely: no damage and no push.
            if (id && t.Blocking && t.Armor is { Length: > 4 } && t.Armor[4] == ItemType.Shield)
                continue;   // blocked, no damage
            // Impulses shorter than about 0.03 (squared length 0.001) are not sent.
            if (impulse.LengthSquared() > 0.001f)
                Send(t, Net.Frame(w => { w.Write((byte)(blast ? Net.MobBlast : Net.MobThrow)); w.Write(impulse.X); w.Write(impulse.Y); w.Write(impulse.Z); }));
            if (amount > 0)
                Hurt(t, amount, blast ? "a Spore Prowler blast" : "a mob", mobAttack: true);
        }
        TickMountainEagles(dt, targets);
        // Breath restores use the same target indexes. An index outside this tick's list is
        // ignored.
        foreach (var (targetIndex, restored) in mobs.DrainAirloomBreaths())
        {
            if (targetIndex < 0 || targetIndex >= targets.Count) continue;
            var target = targets[targetIndex];
            float amount = restored;
            if (target.Breath != null)
            {
                float before = target.Breath.Air;
                target.Breath.Restore(amount);
                if (target.SentAir != target.Breath.DisplayAir) SendBreath(target);
                // amount becomes the air actually gained. If 3 is restored but only 1 was missing,
                // the client is told 1.
                amount = target.Breath.Air - before;   // a full tank means no effect and no consumed bloom
                if (amount <= 0f) continue;
            }
            Send(target, Net.Frame(w => { w.Write(Net.AirloomBreath); w.Write(amount); }));
        }
        // Explosions go to every connection, not only those with the blast in their interest.
        foreach (var center in mobs.Explosions)     // blasts → everyone shakes
            Broadcast(Net.Frame(w => { w.Write(Net.MobExplosion); w.Write(center.X); w.Write(center.Y); w.Write(center.Z); }));
        // Each block a blast destroyed is broadcast as an Air edit, the same delta path as a
        // player's break.
        if (mobs.BrokenBlocks.Count > 0)
        {
            // The fourth element of each broken block is ignored; every one becomes Air.
            var edits = new List<(int, int, int, BlockType)>(mobs.BrokenBlocks.Count);
            foreach (var (bx, by, bz, _) in mobs.BrokenBlocks) edits.Add((bx, by, bz, BlockType.Air));
            BroadcastEdits(edits);
        }
        foreach (var salvage in mobs.ExplosionSalvage) SpawnMobExplosionSalvage(salvage);
        TickPlayerArrows(dt);
        // A corpse's released material drops as ordinary server-owned loot.
        foreach (var (position, item, count) in mobs.DrainReleasedMobLoot())
            SpawnReleasedMobLoot(position, item, count);
        SyncChangedDropPiles();
        // Mobs spawned below get ids from NextMobId onward, which MarkNaturalSpawns uses to find
        // them.
        int naturalSpawnStart = mobs.NextMobId;
        // Night spawns: trickle hostiles toward a random player while it's dark.
        if (config.GameRules.DoMobSpawning && world.Daylight < 0.2f && totalSeconds >= nextNightSpawn && wildlifeConnections.Count > 0)
        {
            // Night spawns repeat every 0.8 to 1.4 seconds while daylight stays under 0.2.
            nextNightSpawn = totalSeconds + 0.8 + rng.NextDouble() * 0.6;
            var t = wildlifeConnections[rng.Next(wildlifeConnections.Count)];
            // The choice is among all wildlife observers, mode-1 players included.
            mobs.SpawnNightNear(world, t.Pos, 6, SpawnDirection(t));
        }
        // Every 1–15 minutes: Spore Prowlers or a rare enemy near a random attackable player.
        if (config.GameRules.DoMobSpawning && totalSeconds >= nextSporeProwlerSpawn
            && targets.Count > 0)
        {
            // Next roll in 60 to 900 seconds. 55% of rolls spawn a Spore Prowler, the rest a rare
            // enemy.
            nextSporeProwlerSpawn = totalSeconds + 60 + rng.NextDouble() * 840;
            var t = targets[rng.Next(targets.Count)];
            var direction = SpawnDirection(t);
            if (rng.NextDouble() < 0.55) mobs.SpawnSporeProwlersNear(world, t.Pos, 1, direction);
            else mobs.SpawnRareEnemyNear(world, t.Pos, direction);
        }
        // Regional mobs add territorial variety.
        if (config.GameRules.DoMobSpawning && totalSeconds >= nextRegionalMobSpawn && wildlifeConnections.Count > 0)
        {
            // Regional spawns repeat every 45 to 90 seconds.
            nextRegionalMobSpawn = totalSeconds + 45 + rng.NextDouble() * 45;
            var t = wildlifeConnections[rng.Next(wildlifeConnections.Count)];
            mobs.SpawnRegionalMobNear(world, t.Pos, SpawnDirection(t));
        }
        // Wildlife refills as deaths free slots.
        if (config.GameRules.DoMobSpawning && totalSeconds >= nextAnimalSpawn && wildlifeConnections.Count > 0)
        {
            // Animal spawns repeat every 0.8 to 1.4 seconds.
            nextAnimalSpawn = totalSeconds + 0.8 + rng.NextDouble() * 0.6;
            var t = wildlifeConnections[rng.Next(wildlifeConnections.Count)];
            mobs.SpawnAnimalsNear(world, t.Pos, 6, SpawnDirection(t));
        }
        // In daylight a sheep herder may appear near a random attackable player at most once a minute.
        if (config.GameRules.DoMobSpawning && world.Daylight >= 0.55f && totalSeconds >= nextHerderSpawn
            && targets.Count > 0)
        {
            // The next herder attempt is set 60 seconds ahead whether or not this one places a
            // herder.
            nextHerderSpawn = totalSeconds + 60;
            var t = targets[rng.Next(targets.Count)];
            mobs.SpawnSheepHerderNear(world, t.Pos, SpawnDirection(t));
        }
        // Mobs created since naturalSpawnStart are this tick's natural spawns.
        mobs.MarkNaturalSpawns(naturalSpawnStart, totalSeconds);
        // The beat resets to zero rather than subtracting 0.1, so snapshots are at least 0.1 s
        // apart and drift by the overshoot.
        mobBeat += dt;
        if (mobBeat >= 0.1) { mobBeat = 0; BroadcastMobs(); BroadcastArrows(); }
    }

    /// <summary>
    /// True when any live, joined connection has the position within its interest.
    /// </summary>
    private bool IsWildlifeInPlayerRange(Vector3 position)
    {
        foreach (var connection in conns.Values)
            if (connection.Alive && connection.Joined && InInterest(connection, position))
                return true;
        return false;
    }

    /// <summary>
    /// Returns false as soon as one live, joined player with the point in interest could see it,
    /// and true only when none could. A player whose yaw or pitch is not finite counts as seeing
    /// it.
    /// </summary>
    private bool IsOutsidePlayerViews(Vector3 pos)
    {
        foreach (var c in conns.Values)
        {
            if (!c.Alive || !c.Joined || !InInterest(c, pos)) continue;
            // Prefer the reported spawn camera; fall back to the player's eye and look direction
            // when it is missing or too far from the player.
            var cameraPosition = c.SpawnCameraPosition;
            var cameraForward = c.SpawnCameraForward;
            // The reported spawn camera is replaced when its forward vector is zero or it sits
            // more than 16 blocks from the player.
            if (cameraForward == Vector3.Zero || Vector3.DistanceSquared(cameraPosition, c.Pos) > 16 * 16)
            {
                // The fallback eye sits 1.62 above the player's position.
                cameraPosition = c.Pos + Vector3.UnitY * 1.62f;
                float yaw = c.Yaw, pitch = c.Pitch;
                if (!float.IsFinite(yaw) || !float.IsFinite(pitch)) return false;
                float elevationScale = MathF.Cos(pitch);
                // Yaw 0 with pitch 0 gives forward +Z, and cos(pitch) shrinks the horizontal part
                // as the player looks up or down.
                cameraForward = new Vector3(
                    MathF.Sin(yaw) * elevationScale,
                    MathF.Sin(pitch),
                    MathF.Cos(yaw) * elevationScale);
            }
            // A point within 56 blocks counts as seen unless it lies more than 5 units behind the
            // camera along the forward vector. With a unit forward, a point 3 blocks straight
            // behind gives a dot of -3 and still counts as seen.
            const float closeRadius = MobSnapshotCodec.NaturalSpawnVisibilityDistance, closeRadiusSquared = closeRadius * closeRadius, seenDot = -5f;
            if (Vector3.DistanceSquared(pos, cameraPosition) < closeRadiusSquared
                && Vector3.Dot(pos - cameraPosition, cameraForward) >= seenDot) return false;
        }
        return true;
    }

    /// <summary>
    /// Horizontal unit vector for the player's yaw, using the same sin/cos convention as the
    /// fallback camera.
    /// </summary>
    private static Vector3 SpawnDirection(Conn c)
        => new((float)Math.Sin(c.Yaw), 0f, (float)Math.Cos(c.Yaw));

    /// <summary>
    /// Arrows move in sub-steps of at most 0.35 blocks, so a fast arrow cannot skip over a thin
    /// block or hit box. For example, speed 30 with dt 0.05 covers 1.5 blocks, which takes 5 steps
    /// of 0.3.
    /// </summary>
    private void TickPlayerArrows(float dt)
    {
        if (playerArrows.Count == 0) return;
        List<int>? expired = null;
        foreach (var arrow in playerArrows.Values)
        {
            bool consumed = false;
            // An arrow whose owner left or died is removed with no sound and no drop.
            if (arrow.Owner == null || !arrow.Owner.Alive || !arrow.Owner.Joined)
            {
                (expired ??= new()).Add(arrow.Id);
                continue;
            }
            float distance = arrow.Vel.Length() * dt;
            int steps = Math.Max(1, (int)Math.Ceiling(distance / 0.35f));
            Vector3 step = arrow.Vel * (dt / steps);
            for (int i = 0; i < steps && !consumed; i++)
            {
                var next = arrow.Pos + step;
                // The block is tested before moving, so a blocked arrow keeps its last free
                // position for the sound and loot.
                if (Blocks.IsSolidCollision(world.GetBlock((int)MathF.Floor(next.X), (int)MathF.Floor(next.Y), (int)MathF.Floor(next.Z))))
                {
                    consumed = true;
                    break;
                }
                arrow.Pos = next;
                int mobId = PickMobAtPoint(arrow.Pos);
                if (mobId >= 0)
                {
                    DamageMob(arrow.Owner, mobId, arrow.Damage, "shot", arrow.GliderShot);
                    consumed = true;
                    break;
                }
                // PvP off leaves this player intact — the arrow flies
                // through; with PvP on it deals its shot damage and is consumed.
                var occupant = PickPlayerAtPoint(arrow.Owner, arrow.Pos);
                // With PvP off, a player in the way is passed through and the next sub-step
                // continues.
                if (occupant != null && config.GameRules.Pvp)
                {
                    Hurt(occupant, arrow.Damage, arrow.Owner.Name, arrow.Owner.Pos, arrow.Owner, false, false, arrow.Vel);
                    consumed = true;
                    break;
                }
            }
            if (consumed)
            {
                if (arrow.Audible) BroadcastArrowSound(arrow.Pos, true);
                if (config.GameRules.DoEntityDrops)
                {
                    // One stone arrow is dropped on the ground beneath the stopping point.
                    var pile = new DropPile { Id = nextDropId++, Pos = ArrowLootPosition(arrow.Pos), SpawnDay = gameDay };
                    pile.Counts[(int)ItemType.Arrow] = 1;
                    drops.Add(pile);
                    Broadcast(PileFrame(pile));
                }
            }
            // Expired arrows are removed after the loop, because playerArrows is being enumerated.
            if (consumed || totalSeconds >= arrow.DieAt) (expired ??= new()).Add(arrow.Id);
        }
        if (expired != null) foreach (var id in expired) playerArrows.Remove(id);
    }

    /// <summary>
    /// Scans down from the point's block, capped at 319, to -64. It returns the point on top of the
    /// first solid block, or the point unchanged if none is found.
    /// </summary>
    private Vector3 ArrowLootPosition(Vector3 position)
    {
        int bx = (int)MathF.Floor(position.X), bz = (int)MathF.Floor(position.Z);
        for (int y = Math.Min(319, (int)MathF.Floor(position.Y)); y >= -64; y--)
            if (Blocks.IsSolidCollision(world.GetBlock(bx, y, bz)))
                return new Vector3(position.X, y + 1, position.Z);
        return position;
    }

    /// <summary>The id of the first mob whose hit box contains the point, or -1.</summary>
    private int PickMobAtPoint(Vector3 p)
    {
        // The box reaches r either side of the mob horizontally and h upward from its feet. The
        // first match in enumeration order wins.
        foreach (var m in mobs.Mobs.Values)
        {
            MobManager.TargetDimensions(m.Species, out float r, out float h);
            if (p.X >= m.Pos.X - r && p.X <= m.Pos.X + r
                && p.Y >= m.Pos.Y && p.Y <= m.Pos.Y + h
                && p.Z >= m.Pos.Z - r && p.Z <= m.Pos.Z + r)
                return m.Id;
        }
        return -1;
    }

    /// <summary>Dismounts a glider pilot and sends them to the top of the highest solid block
    /// under the glider's footprint.</summary>
    private void CrashScoutGlider(Conn pilot)
    {
        pilot.Vehicle = Vehicle.None;
        var center = pilot.Pos;
        // landing stays -64 when nothing solid is found, and the player is then placed at -63.99.
        // A real landing is always at least -63.
        int startY = (int)Math.Clamp(MathF.Floor(center.Y), -64f, 319f), landing = -64;
        for (int y = startY; y >= -64 && landing == -64; y--)
            for (int z = (int)MathF.Floor(center.Z - 1.45f); z <= (int)MathF.Floor(center.Z + 1.45f); z++)
                for (int x = (int)MathF.Floor(center.X - 1.45f); x <= (int)MathF.Floor(center.X + 1.45f); x++)
                    if (Blocks.IsSolidCollision(world.GetBlock(x, y, z))) landing = y + 1;
        Send(pilot, Net.Frame(w => { w.Write(Net.GliderCrash); w.Write(center.X); w.Write(landing + 0.01f); w.Write(center.Z); }));
    }

    /// <summary>Tests a point against the glider's body and wing boxes in the pilot's frame.</summary>
    private static bool HitsGlider(Conn pilot, Vector3 point)
    {
        if (!float.IsFinite(pilot.Yaw) || !float.IsFinite(pilot.Pitch)) return false;
        // The point is moved into the glider's frame: offset from the pilot, the yaw rotation
        // undone about Y, then the pitch applied about X.
        var local = System.Numerics.Vector3.Transform(point - pilot.Pos,
            System.Numerics.Matrix4x4.CreateRotationY(-pilot.Yaw) * System.Numerics.Matrix4x4.CreateRotationX(pilot.Pitch));
        // The first box is the narrow, long body. The second is the wide wing span of ±3.5, lying
        // above it.
        return (MathF.Abs(local.X) <= 0.56f && local.Y >= -0.8f && local.Y <= 0.55f && local.Z >= -2.6f && local.Z <= 1.95f)
            || (MathF.Abs(local.X) <= 3.5f && local.Y >= 1.23f && local.Y <= 1.8f && local.Z >= -0.9f && local.Z <= 1.2f);
    }

    /// <summary>Any other joined attackable player in the arrow's path; a mounted player also
    /// exposes their glider. The shooter is excluded so an arrow never hits its own shooter.</summary>
    private Conn? PickPlayerAtPoint(Conn shooter, Vector3 p)
    {
        foreach (var c in conns.Values)
        {
            // The shooter, mode-1 players and mode-3 players are never hit.
            if (!c.Alive || !c.Joined || c == shooter || c.Mode == 1 || c.Mode == 3) continue;
            // The glider is tested first, so a hit on a wing counts even outside the player's own
            // box.
            if (c.Vehicle == Vehicle.Glider && HitsGlider(c, p)) return c;
            // The player box is 0.7 wide and 1.9 tall from the feet.
            if (p.X >= c.Pos.X - 0.35f && p.X <= c.Pos.X + 0.35f
                && p.Y >= c.Pos.Y && p.Y <= c.Pos.Y + 1.9f
                && p.Z >= c.Pos.Z - 0.35f && p.Z <= c.Pos.Z + 0.35f)
                return c;
        }
        return null;
    }

    // ------------------------------------------------------------------
    // Mobs
    // ------------------------------------------------------------------
    private void WriteMobSnapshot(BinaryWriter w, Mob m)
    {
        // A face equal to MaxPluginNpcs is reset to 0: always for non-NPC mobs, and for NPCs only
        // when FaceNeedsNpcHealing is set. The flag is cleared after every snapshot.
        if ((!m.IsNpc && m.NpcFace == MaxPluginNpcs) || (m.IsNpc && m.NpcFace == MaxPluginNpcs && m.FaceNeedsNpcHealing))
            m.NpcFace = 0;
        m.FaceNeedsNpcHealing = false;
        // The write order below is the wire layout of one mob record.
        w.Write(m.Id); w.Write(m.Pos.X); w.Write(m.Pos.Y); w.Write(m.Pos.Z); w.Write(m.Yaw);
        w.Write((ushort)m.Held);
        w.Write((byte)((m.Burning || m.LavaBurn.Active) ? 1 : 0));     // 0/1 = hasn't/has caught fire
        w.Write((byte)m.Species);  // the body the client selects
        w.Write(m.Health); w.Write(m.MaxHealth);
        w.Write((byte)(m.Warden ? 1 : 0));
        w.Write((byte)(m.Captain ? 1 : 0));
        w.Write((byte)(m.Guard ? 1 : 0));
        w.Write((byte)(m.Drawing ? 1 : 0));
        w.Write((byte)(m.AttackUntil > totalSeconds ? 1 : 0));
        w.Write((byte)(m.UpsetUntil > totalSeconds ? 1 : 0));
        w.Write((byte)(m.TreatInterestUntil > totalSeconds ? 1 : 0));
        w.Write((byte)(m.Dormant ? 1 : 0));
        // Lantern charge is clamped into a single byte.
        w.Write((byte)Math.Clamp(m.LanternCharge, 0, 255));
        w.Write((byte)((m.Charging || (m.Species == MobSpecies.Rimehorn && m.Lunging)) ? 1 : 0));
        w.Write((byte)(m.Alarmed ? 1 : 0));
        w.Write((byte)(m.Saddled ? 1 : 0));
        w.Write((byte)(m.Loaded ? 1 : 0));
        // The first match wins: FoliageCrop gives 2, Rearing 3, and a natural spawn under one
        // second old gives the codec's natural-spawn marker. Otherwise the value is 0.
        byte moveSpeed = m.FoliageCrop ? (byte)2
            : m.Rearing ? (byte)3
            : (m.NaturalSpawnTime.HasValue && totalSeconds - m.NaturalSpawnTime.Value < 1) ? MobSnapshotCodec.NaturalSpawnMarker
            : (byte)0;
        if (m.IsNpc) moveSpeed = 0;
        // NPCs send their face in this slot instead of the movement code; the last byte marks an
        // NPC, so every record has the codec's fixed size.
        w.Write(m.IsNpc ? m.NpcFace : moveSpeed);
        w.Write((byte)(m.IsNpc ? 1 : 0));
    }

    /// <summary>
    /// Each connection gets its own frame with only the mobs in its interest. The count is written
    /// before the records, so the mobs are walked twice with the same filter.
    /// </summary>
    private void BroadcastMobs()
    {
        foreach (var dest in conns.Values)
        {
            if (!dest.Alive || !dest.Joined) continue;
            var payload = Net.Frame(w =>
            {
                w.Write(Net.MobList);
                int nearby = 0;
                // Both passes must select the same mobs, or the count will not match the number of
                // records that follow.
                foreach (var m in mobs.Mobs.Values) if (InInterest(dest, m.Pos)) nearby++;
                w.Write(nearby);
                foreach (var m in mobs.Mobs.Values) if (InInterest(dest, m.Pos)) WriteMobSnapshot(w, m);
            });
            Send(dest, payload);
        }
    }

    /// <summary>
    /// Like BroadcastMobs, with one count covering mob arrows and player arrows together. Mob arrow
    /// records come first, then player arrows, each with id, position and velocity.
    /// </summary>
    private void BroadcastArrows()
    {
        foreach (var dest in conns.Values)
        {
            if (!dest.Alive || !dest.Joined) continue;
            var payload = Net.Frame(w =>
            {
                w.Write(Net.ArrowList);
                int nearby = 0;
                foreach (var a in mobs.Arrows.Values) if (InInterest(dest, a.Pos)) nearby++;
                foreach (var a in playerArrows.Values) if (InInterest(dest, a.Pos)) nearby++;
                w.Write(nearby);
                foreach (var a in mobs.Arrows.Values)
                    if (InInterest(dest, a.Pos))
                    {
                        w.Write(a.Id); w.Write(a.Pos.X); w.Write(a.Pos.Y); w.Write(a.Pos.Z);
                        w.Write(a.Vel.X); w.Write(a.Vel.Y); w.Write(a.Vel.Z);
                    }
                foreach (var a in playerArrows.Values)
                    if (InInterest(dest, a.Pos))
                    {
                        w.Write(a.Id); w.Write(a.Pos.X); w.Write(a.Pos.Y); w.Write(a.Pos.Z);
                        w.Write(a.Vel.X); w.Write(a.Vel.Y); w.Write(a.Vel.Z);
                    }
            });
            Send(dest, payload);
        }
    }

    /// <summary>
    /// The first home goes at chunk (0,0). After that the search walks square rings outward from
    /// the origin. It returns the first column at least MinChunkSpacing, by Chebyshev distance,
    /// from every home. It must also be that far from every in-memory chunk with an owner other
    /// than -100. The loop has no exit except the return.
    /// </summary>
    private (int x, int z) AllocateChunk()
    {
        if (homes.Count == 0) return (0, 0);
        for (int ring = 1; ; ring++)
            for (int x = -ring; x <= ring; x++)
                for (int z = -ring; z <= ring; z++)
                {
                    // Only the ring's border columns are considered.
                    if (Math.Max(Math.Abs(x), Math.Abs(z)) != ring) continue;
                    bool near = false;
                    foreach (var h in homes)
                        if (Math.Max(Math.Abs(x - h.cx), Math.Abs(z - h.cz)) < MinChunkSpacing) { near = true; break; }
                    // Regions may also contain ordinary player builds and fixtures without a
                    // server Home. Keep new anchors from landing inside those occupied footprints too.
                    if (!near) foreach (var ch in world.AllChunks())
                            if (world.TryGetOwner(ch.ChunkX, ch.ChunkZ, out int owner) && owner != -100
                                && Math.Max(Math.Abs(x - ch.ChunkX), Math.Abs(z - ch.ChunkZ)) < MinChunkSpacing)
                            {
                                near = true;
                                break;
                            }
                    if (!near) return (x, z);
                }
    }

    private Identity? IdentityForOwner(int ownerId)
    {
        // A linear search that returns the first identity with a matching OwnerId.
        foreach (var id in identities.Values) if (id.OwnerId == ownerId) return id;
        return null;
    }

    // A claim is usable on your own land; with factions on, also on land owned by a member
    // of your faction.
    private bool CanUseClaim(Conn c, int ownerId)
    {
        // A claim owner with no identity is refused when factions are on.
        if (ownerId == c.OwnerId) return true;
        if (!config.Factions) return false;
        var owner = IdentityForOwner(ownerId);
        return owner != null && factions.SameFaction(c.Uid, owner.Uid);
    }

    /// <summary>
    /// The same checks as CanUseClaim, except that with factions on any allied faction also counts.
    /// </summary>
    private bool IsFriendlyClaim(Conn c, int ownerId)
    {
        if (ownerId == c.OwnerId) return true;
        if (!config.Factions) return false;
        var owner = IdentityForOwner(ownerId);
        return owner != null && factions.Allied(c.Uid, owner.Uid);
    }
}
