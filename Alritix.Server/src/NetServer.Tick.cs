/*
 * Runs the server's per-step update and decodes incoming client messages. Tick drives each step:
 * it drains the inbox through Handle, advances time, weather and world simulation, and services
 * each joined connection. It then broadcasts positions, the day value and weather, each on its own
 * cadence, and autosaves. Handle reads one frame by its leading type byte and sends it to the
 * matching handler, reading optional trailing fields only when bytes remain. Distant terrain
 * requests run on a background task that walks outward tile rings, and ReportPerformance prints
 * and resets the counters gathered since the previous report.
 */
namespace Alritix;

using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// NetServer partial class — NetCore.cs.
/// </summary>
public partial class NetServer : IPluginNpcHost {
    /// <summary>
    /// Builds one log line from the counters gathered since the last report, then resets them so
    /// the next window starts from zero. Tick durations are kept in Stopwatch ticks and converted
    /// to milliseconds only here, through 1000 divided by Stopwatch.Frequency.
    /// </summary>
    private void ReportPerformance(double reportTime) {
        long ticks = perfTickCount;
        double millisecondsPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        // The 95th percentile comes from the bucket histogram: walk the buckets in order until the
        // running count reaches 95% of the ticks, rounded up and at least 1. With 200 ticks the
        // target is 190, so if the buckets hold 150, 30, 15, the third bucket is reached and p95
        // prints as <=4ms. With no ticks the target is never reached and p95 stays 0.
        long percentileTarget = Math.Max(1, (long)Math.Ceiling(ticks * 0.95));
        long cumulative = 0;
        // These are the upper limits of the buckets in milliseconds. The last limit is unbounded
        // and prints as >100.
        double[] upperBounds = [1, 2, 4, 8, 16, 33, 50, 100, double.PositiveInfinity];
        double p95 = 0;
        for (int i = 0; i < perfTickBuckets.Length; i++) {
            cumulative += perfTickBuckets[i];
            if (cumulative >= percentileTarget) {
                p95 = upperBounds[i];
                break;
            }
        }

        // Interlocked.Exchange reads and zeroes each counter in one step. An increment made on
        // another thread between the read and the reset is therefore not lost; it is counted in
        // the next window.
        long inboundFrames = Interlocked.Exchange(ref perfInboundFrames, 0);
        long inboundBytes = Interlocked.Exchange(ref perfInboundBytes, 0);
        long outboundFrames = Interlocked.Exchange(ref perfOutboundFrames, 0);
        long outboundBytes = Interlocked.Exchange(ref perfOutboundBytes, 0);
        long chunksSent = Interlocked.Exchange(ref perfChunksSent, 0);
        long chunkBytes = Interlocked.Exchange(ref perfChunkBytes, 0);
        long chunksGenerated = Interlocked.Exchange(ref perfChunksGenerated, 0);
        long generationTicks = Interlocked.Exchange(ref perfChunkGenerationTicks, 0);
        long saves = Interlocked.Exchange(ref perfSaves, 0);
        long saveTicks = Interlocked.Exchange(ref perfSaveTicks, 0);
        long saveBytes = Interlocked.Exchange(ref perfSaveBytes, 0);
        // Collection counts are cumulative for the whole process, so the report prints the
        // difference from the counts saved at the previous report.
        int generation0 = GC.CollectionCount(0);
        int generation1 = GC.CollectionCount(1);
        int generation2 = GC.CollectionCount(2);
        int retainedChunks = world.AllChunks().Count();

        // Each average is guarded against a zero count, and byte totals are divided by 1048576 to
        // print MiB.
        string summary = $"[perf] window={reportTime - lastPerfReport:0.00}s players={CountJoined()} chunks={retainedChunks} mobs={mobs.Count} " +
            $"tick.count={ticks} avg={(ticks == 0 ? 0 : perfTickTicks * millisecondsPerTick / ticks):0.00}ms " +
            $"p95{(double.IsPositiveInfinity(p95) ? ">100" : $"<={p95:0.##}")}ms max={perfTickMaxTicks * millisecondsPerTick:0.00}ms slow33={perfSlowTicks} " +
            $"alloc={perfAllocatedBytes / 1048576.0:0.00}MiB heap={GC.GetTotalMemory(false) / 1048576.0:0.00}MiB " +
            $"gc={generation0 - perfGen0}/{generation1 - perfGen1}/{generation2 - perfGen2} " +
            $"net.in={inboundFrames}/{inboundBytes / 1048576.0:0.00}MiB net.out={outboundFrames}/{outboundBytes / 1048576.0:0.00}MiB " +
            $"chunk.out={chunksSent}/{chunkBytes / 1048576.0:0.00}MiB " +
            $"chunk.gen={chunksGenerated}/{(chunksGenerated == 0 ? 0 : generationTicks * millisecondsPerTick / chunksGenerated):0.00}ms " +
            $"save={saves}/{(saves == 0 ? 0 : saveTicks * millisecondsPerTick / saves):0.00}ms/{saveBytes / 1048576.0:0.00}MiB";
        QueuePerformanceLog(summary);
        Console.WriteLine(summary);

        // These counters are reset together with the histogram, so the count, average, max and
        // percentile all describe the same window.
        perfTickCount = perfTickTicks = perfTickMaxTicks = perfSlowTicks = perfAllocatedBytes = 0;
        Array.Clear(perfTickBuckets, 0, perfTickBuckets.Length);
        // The current GC counts become the baseline for the next window's differences.
        perfGen0 = generation0;
        perfGen1 = generation1;
        perfGen2 = generation2;
        lastPerfReport = reportTime;
        nextPerfReport = reportTime + perfIntervalSeconds;
    }

    /// <summary>
    /// Advances the whole server by dt seconds. Queued client messages are handled first, so moves
    /// and edits from this step are seen by the simulation that follows. Dead connections are
    /// removed before the per-player loop, so that loop reaches only live connections.
    /// </summary>
    void Tick(float dt) {
        plugins.Tick(dt);

        totalSeconds += dt;
        // The public status text is rebuilt at most once per second of server time, keeping at
        // most 12 hover lines from the plugins.
        if (publicStatusEnabled && totalSeconds >= nextStatusRefresh) {
            nextStatusRefresh = totalSeconds + 1.0;
            var pluginStatus = plugins.BuildServerStatus(CountJoined(), config.MaxPlayers);
            statusCustomization = new StatusCustomization(pluginStatus.Description, pluginStatus.HoverLines is { Count: > 0 } hover ? hover.Take(12).ToArray() : null, 0);
        }
        while (inbox.TryDequeue(out var m)) if (conns.TryGetValue(m.Item1, out var c)) Handle(c, m.Item2);

        bool daylightCycleEnabled = config.GameRules.DoDaylightCycle;
        // The integer part of gameDay counts whole days. When the daylight rule is off the clock
        // stops, but daylight is still recomputed from the frozen value below.
        if (daylightCycleEnabled) gameDay += dt / config.DayLengthSeconds;

        TickFishing();
        TickBoat(dt);
        TickBedSleep();
        TickPulleyLifts();
        TickDoorPressurePlates();
        UpdateDaylight();

        // A strike is detected by the weather's lightning sequence changing across its Tick, so at
        // most one lightning broadcast goes out per step.
        int lightningSequence = world.Weather.LightningSequence;
        bool weatherChanged = world.Weather.Tick(totalSeconds, dt, rng, config.Weather, true);
        if (world.Weather.LightningSequence != lightningSequence) BroadcastNaturalLightning();

        // Each simulation pass returns only the blocks it changed, and each change is broadcast as
        // a single block frame.
        foreach (var (x, y, z, cropState) in world.TickCrops(dt, gameDay)) Broadcast(BlockFrame(x, y, z, cropState));
        foreach (var (x, y, z, sapling) in world.TickSaplings(dt, rng)) Broadcast(BlockFrame(x, y, z, sapling));
        foreach (var (x, y, z, burned) in world.TickFire(dt, rng, config.GameRules.DoFireSpread)) Broadcast(BlockFrame(x, y, z, burned));
        BroadcastEdits(world.TickFluids(dt));
        // Jobs are queued before dispatch, so a job queued in this step can be leased in the same
        // step.
        QueueContinuousWorldweaverJobs();
        DispatchWorldweaverJobs();
        AdvanceWorldweaverPreload();
        ResumeTerrainWaiters();
        foreach (var c in conns.Values) if (!c.Alive) RemovePlayer(c);
        // Claim expansion and sieges are skipped on persistent plugin worlds even when claims are
        // configured.
        bool claimsActive = config.ClaimsActive && !IsPersistentPluginWorld;
        foreach (var c in conns.Values) {
            if (c.Alive && c.Joined) {
                if (claimsActive) { Expansion(c); Siege(c); }
                // Void rescue runs only when the world has no solid floor.
                if (!world.SolidFloor) VoidRescue(c);
                StreamChunks(c);
                TickEnvironment(c, dt);
                TickFurnace(c, dt);
                Regen(c, dt);
                if (config.Portals.Count > 0) CheckPortals(c);
            }
        }
        mobs.AllowMobBlockBreak = config.GameRules.MobGriefing;
        // Mobs keep being updated after spawning is turned off, as long as any still exist.
        if (config.GameRules.DoMobSpawning || mobs.HasEntities) TickMobs(dt);
        if (config.LeafDecay) { SweepFloatingTrees(dt); treeDecay.Tick(dt, OnDecayLeafRemoved, OnDecayLogFelled); }
        PickupDrops();
        positionBeat += dt;
        // Positions go out about every 0.1 seconds. The modulo keeps the overshoot instead of
        // zeroing it, and only one broadcast is sent per step: with dt 0.25 the beat becomes 0.05
        // after a single broadcast.
        if (positionBeat >= 0.1) {
            positionBeat %= 0.1;
            BroadcastPositions();
        }
        // This cadence is counted in steps, not seconds. The day value, and the faction border
        // update when factions are on, go out on every 30th call.
        if (++dayBeat >= 30) {
            dayBeat = 0;
            if (config.Factions) UpdateFactionBorderContracts();
            Broadcast(Net.Frame(w => {
                w.Write(Net.Day);
                w.Write(gameDay);
            }));
        }
        // Weather is sent at once when it changes and otherwise every 10 seconds, so clients are
        // resynced even when nothing changes.
        if (weatherChanged || totalSeconds >= nextWeatherSync) {
            nextWeatherSync = totalSeconds + 10.0;
            BroadcastWeather();
        }
        // Autosave runs every 30 seconds of server time, and only for persistent worlds.
        if (config.Persistent && totalSeconds >= nextAutosave) {
            nextAutosave = totalSeconds + 30.0;
            SaveWorld();
        }
        // Far-chunk eviction runs last, after streaming and mobs have used the loaded chunks in
        // this step.
        EvictFarChunks();
    }

    /// <summary>
    /// Maps the fraction of the current day to four light levels: full light below 0.45, then 0.45
    /// until 0.55, 0.12 until 0.95, and 0.45 again until the day wraps. For gameDay 3.6 the
    /// fraction is 0.6, which gives 0.12.
    /// </summary>
    void UpdateDaylight() {
        double d = gameDay - Math.Floor(gameDay);
        world.Daylight = d < 0.45 ? 1f : d < 0.55 ? 0.45f : d < 0.95 ? 0.12f : 0.45f;
    }

    /// <summary>
    /// Decodes one client frame whose first byte is the message type; the rest is read in the order
    /// each case expects. Types with no case fall through the switch and are ignored. Frames for a
    /// connection already marked dead are dropped.
    /// </summary>
    void Handle(Conn c, byte[] data) {
        if (!c.Alive) return;
        using var ms = new MemoryStream(data);
        using var r = new BinaryReader(ms);
        byte type = r.ReadByte();
        // An agent connection may send only results. Any other type, including a second challenge,
        // kicks it and marks it dead.
        if (c.IsWorldweaverAgent && type != Net.WorldweaverResult) {
            SendKick(c, "Worldweaver agents may submit only assigned terrain results.");
            c.Alive = false;
            return;
        }
        switch (type) {
        case Net.StatusQuery: OnStatusQuery(c); break;
        case Net.Hello: {
            LogJoin(c, "hello_processing");
            var h = HandshakeCodec.ReadHello(r);
            // The display name takes 16 characters starting at index 4 of the verified uid, so
            // that uid must be at least 20 characters long here.
            OnHello(c, h.Uid, "Player-" + c.VerifiedUid.Substring(4, 16), h.ColorIndex, h.VersionMajor, h.VersionMinor, h.VersionPatch, h.BlockTypeCount);
            break;
        }
        case Net.WorldweaverAgentChallengeRequest:
            OnWorldweaverAgentChallengeRequest(c);
            break;
        case Net.WorldweaverAgentHello:
            OnWorldweaverAgentHello(c, WorldweaverCodec.ReadAgentHello(r));
            break;
        case Net.BoatAction:
            OnBoatAction(c, r);
            break;
        case Net.Move: {
            // While a lift ride is waiting for its arrival acknowledgement, position frames are
            // ignored entirely.
            if (c.AwaitingLiftRide) break;
            var movement = PlayerNetworkCodec.ReadMovement(r);
            // The trailing data is optional. It holds 24 bytes for the spawn camera position and
            // forward vector (six floats), then an optional 4-byte respawn sequence.
            bool hasSpawnCamera = ms.Length - ms.Position >= 24;
            Vector3 spawnCameraPosition = hasSpawnCamera ? new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) : Vector3.Zero;
            Vector3 spawnCameraForward = hasSpawnCamera ? new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) : Vector3.Zero;
            // A frame whose respawn sequence differs from the current one was sent before the
            // latest respawn, so the whole frame is dropped.
            if (hasSpawnCamera && ms.Length - ms.Position >= 4 && r.ReadUInt32() != c.RespawnSequence) break;
            if (boatPilot == c || movement.Vehicle == Vehicle.Boat) {
                // The rider never authors boat world location; only the
                // pilot's rotation and held item are taken.
                if (boatPilot == c && float.IsFinite(movement.Yaw) && float.IsFinite(movement.Pitch)) {
                    c.Yaw = movement.Yaw;
                    c.Pitch = movement.Pitch;
                    c.Held = (ItemType)movement.Held;
                }
                break;
            }
            // While an eagle carries the player, the client's location is ignored; only
            // orientation and held item are taken.
            bool draggingEagle = c.EagleCarrier != 0;
            if (draggingEagle) {
                if (float.IsFinite(movement.Yaw)) c.Yaw = movement.Yaw;
                if (float.IsFinite(movement.Pitch)) c.Pitch = movement.Pitch;
                c.Held = (ItemType)movement.Held;
                break;
            }
            // Non-finite coordinates are rejected, and the client is teleported back to its last
            // accepted position.
            if (float.IsFinite(movement.X) && float.IsFinite(movement.Y) && float.IsFinite(movement.Z)) {
                var requested = new Vector3(movement.X, movement.Y, movement.Z);
                Vector3 bounded = new(
                    WorldBorder.Clamp(requested.X),
                    requested.Y,
                    WorldBorder.Clamp(requested.Z));
                c.Pos = bounded;
                // If the border clamp moved the player, the client is teleported so its view
                // matches the stored position.
                if (c.Pos.X != requested.X || c.Pos.Z != requested.Z) SendTeleport(c, c.Pos);
                c.Yaw = movement.Yaw;
                c.Pitch = movement.Pitch;
                // The spawn camera is cleared on every accepted move and set again only when this
                // frame supplies a valid one.
                c.SpawnCameraForward = Vector3.Zero;
                if (hasSpawnCamera) {
                    float directionLength = spawnCameraForward.LengthSquared();
                    // The camera is accepted only within 16 blocks of the player and with a nearly
                    // unit forward vector, meaning a squared length from 0.99 to 1.01. It is then
                    // renormalized.
                    if (Vector3.DistanceSquared(spawnCameraPosition, c.Pos) <= 16f * 16f &&
                        directionLength >= 0.99f && directionLength <= 1.01f) {
                        c.SpawnCameraPosition = spawnCameraPosition;
                        c.SpawnCameraForward = Vector3.Normalize(spawnCameraForward);
                    }
                }
                c.Held = (ItemType)movement.Held;
                RefreshDraybeastLead(c);
                // Only vehicle value 3 is kept from the client; any other value is stored as none.
                c.Vehicle = movement.Vehicle == 3 ? (byte)3 : Vehicle.None;
                c.Sneaking = movement.Sneaking;
                // Seated counts only when no vehicle is set.
                c.Seated = movement.Seated && c.Vehicle == Vehicle.None;
                if (c.Idn != null) {
                    c.Idn.HasPos = true;
                    c.Idn.PosX = c.Pos.X; c.Idn.PosY = c.Pos.Y; c.Idn.PosZ = c.Pos.Z;
                }
                DiscoverMapChunk(c);
            } else {
                SendTeleport(c, c.Pos);
            }
            break;
        }
        case Net.Edit: {
            int ex = r.ReadInt32(), ey = r.ReadInt32(), ez = r.ReadInt32();
            var bt = (BlockType)r.ReadUInt16();
            // The crop-below flag is optional; a frame that ends after the block type reads it as
            // false.
            bool cropBelow = ms.Position < ms.Length && r.ReadBoolean();
            OnEdit(c, ex, ey, ez, bt, cropBelow);
            break;
        }
        case Net.RotateBuildingPiece:
            OnRotateBuildingPiece(c, r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), (BlockType)r.ReadUInt16());
            break;
        case Net.BucketAction: {
            var action = (BucketAction)r.ReadByte();
            // Action values outside the listed ones are ignored. Only the watering, picking and
            // placing actions carry target coordinates.
            switch (action) {
            case BucketAction.Probe:
            case BucketAction.ProbeLava:
            case BucketAction.ProbeWateringCan:
                if (c.Joined) SendBucketReply(c, action);
                break;
            case BucketAction.Sprinkle:
            case BucketAction.FillWateringCan:
                OnWateringAction(c, action, r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                break;
            case BucketAction.Fill:
            case BucketAction.FillLava:
            case BucketAction.Pour:
            case BucketAction.PourLava:
                OnBucketAction(c, action, r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                break;
            }
            break;
        }
        case Net.FurnaceJob:
            OnFurnaceAction(c, r);
            break;
        case Net.BreathSync:
            // The breath state is created once per connection, on the first request after joining.
            if (c.Joined && c.Breath == null) {
                c.Breath = new SurvivalBreath();
                SendBreath(c);
            }
            break;
        case Net.BedSleep:
            // The coordinates follow only when entering a bed.
            if (r.ReadBoolean()) StartBedSleep(c, r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            else WakeFromBed(c, "You left the bed.");
            break;
        case Net.DoorAction:
            OnDoorAction(c, (DoorAction)r.ReadByte(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            break;
        case Net.ChunkRequest: {
            // Re-queue only chunks this connection was already sent.
            foreach (var (cx, cz) in ChunkNetworkCodec.ReadRequest(r)) {
                // Add returns false for a chunk that is already pending, so repeated requests
                // queue each chunk only once.
                if (c.Sent.Contains((cx, cz)) && c.PendingChunkSendSet.Add((cx, cz))) c.PendingChunkSends.Enqueue((cx, cz));
            }
            break;
        }
        case Net.DistantTerrainRequest:
            OnDistantTerrainRequest(c, r.ReadInt32());
            break;
        case Net.ViewDistance:
            // An out-of-range radius is clamped to 2..MaxViewRadius rather than rejected.
            c.ViewRadius = Math.Clamp(r.ReadInt32(), 2, MaxViewRadius);
            break;
        case Net.WorldweaverCapability:
            OnWorldweaverCapability(c, WorldweaverCodec.ReadCapability(r));
            break;
        case Net.WorldweaverResult:
            OnWorldweaverResult(c, WorldweaverCodec.ReadResult(r));
            break;
        case Net.SetMode:
            OnSetMode(c, r.ReadByte());
            break;
        case Net.Chat:
            OnChat(c, r.ReadString());
            break;
        case Net.Attack:
            OnAttack(c, r.ReadInt32(), (ItemType)r.ReadUInt16(), (CombatMove)r.ReadByte());
            break;
        case Net.Hurt:
            Hurt(c, r.ReadInt32(), "the world");
            break;
        case Net.Command:
            OnCommand(c, r.ReadString());
            break;
        case Net.AdminRequest:
            OnAdminRequest(c, r.ReadString(), r.ReadString(), r.ReadString());
            break;
        case Net.AttackMob:
            OnAttackMob(c, r.ReadInt32(), (ItemType)r.ReadUInt16(), (CombatMove)r.ReadByte());
            break;
        case Net.MobInteract:
            OnMobInteract(c, r.ReadInt32(), (ItemType)r.ReadUInt16());
            break;
        case Net.AttackSweep: {
            ItemType weapon = (ItemType)r.ReadUInt16();
            CombatMove move = (CombatMove)r.ReadByte();
            int n = r.ReadInt32();
            // The count is checked against the bytes left before the array is allocated. With 12
            // bytes remaining at most 3 ids are allowed; a negative or larger count drops the
            // frame.
            if (n < 0 || n > (ms.Length - ms.Position) / sizeof(int)) break;
            var ids = new int[n];
            for (int i = 0; i < n; i++) ids[i] = r.ReadInt32();
            OnAttackSweep(c, weapon, move, ids);
            break;
        }
        case Net.SetBlocking:
            SetBlocking(c, r.ReadByte() != 0);
            break;
        case Net.CombatDodge:
            OnCombatDodge(c);
            break;
        case Net.CombatCharge:
            c.CombatChargeItem = (ItemType)r.ReadUInt16();
            c.CombatChargeStartedAt = totalSeconds;
            break;
        case Net.ThrowItem:
            OnThrowItem(c, r.ReadInt32(), (ItemType)r.ReadUInt16(), r.ReadInt32());
            break;
        case Net.InvSync:
            OnInvSync(c, r);
            break;
        case Net.ArmorSync:
            OnArmorSync(c, r);
            break;
        case Net.OpenChest:
            // C# evaluates arguments left to right, so the reads follow wire order. The two
            // trailing flags are optional and read as false when the frame ends early.
            OnOpenChest(c, r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.BaseStream.Position < r.BaseStream.Length && r.ReadBoolean(), r.BaseStream.Position < r.BaseStream.Length && r.ReadBoolean());
            break;
        case Net.ShopPurchase:
            OnShopPurchase(
                c,
                new Vector3i(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()),
                r.ReadInt32(),
                (ItemType)r.ReadUInt16(),
                r.ReadInt32(),
                r.ReadInt32());
            break;
        case Net.SignEdit: {
            int sx = r.ReadInt32(), sy = r.ReadInt32(), sz = r.ReadInt32();
            // The line count is a single byte, so one sign edit carries at most 255 lines.
            int lineCount = r.ReadByte();
            string[] lines = new string[lineCount];
            for (int i = 0; i < lineCount; i++) lines[i] = r.ReadString();
            OnSignEdit(c, sx, sy, sz, lines);
            break;
        }
        case Net.CallPulleyLift:
            OnCallPulleyLift(c, new Vector3i(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
            break;
        case Net.PulleyLiftRide:
            // Close the rider-pose gate only for the send the server
            // recorded; a stale ack from a previous send cannot reopen it.
            if (r.ReadInt32() == c.LiftSequence) c.AwaitingLiftRide = false;
            break;
        case Net.DispatchCargoCart:
            OnDispatchCargoCart(c, new Vector3i(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
            break;
        case Net.ChestMove:
            // The final flag is optional and reads as false when absent.
            OnChestMove(c, r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadByte() != 0, (ItemType)r.ReadUInt16(), r.ReadInt32(), ms.Position < ms.Length && r.ReadBoolean());
            break;
        case Net.ShootGliderArrow:
            OnShootGliderArrow(c);
            break;
        case Net.ShootArrow:
            OnShootArrow(c, new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), r.ReadSingle());
            break;
        case Net.FishingAction:
            OnFishingAction(c, r.ReadBoolean());
            break;
        case Net.EatFood:
            OnEatFood(c, (ItemType)r.ReadUInt16());
            break;
        case Net.CraftPoints:
            OnCraftPoints(c, (ItemType)r.ReadUInt16(), r.ReadInt32());
            break;
        case Net.HerderPurchase:
            OnHerderPurchase(c, r.ReadInt32(), (ItemType)r.ReadUInt16(), r.ReadInt32());
            break;
        }
    }

    /// <summary>
    /// Streams distant terrain tiles around the requester on a background task. The position and
    /// center tile are captured before the task starts, so the whole wave is centered where the
    /// player stood when asking.
    /// </summary>
    void OnDistantTerrainRequest(Conn requester, int requestedRadiusChunks) {
        if (!requester.Joined) return;
        // The radius is clamped to 16..500 chunks of 16 blocks each.
        int radiusChunks = Math.Clamp(requestedRadiusChunks, DistantTerrainCodec.MinRadiusChunks, DistantTerrainCodec.MaxRadiusChunks);
        float playerX = requester.Pos.X;
        float playerZ = requester.Pos.Z;
        int centerTileX = DistantTerrainCodec.FloorDiv((int)Math.Floor(playerX), DistantTerrainCodec.TileSize);
        int centerTileZ = DistantTerrainCodec.FloorDiv((int)Math.Floor(playerZ), DistantTerrainCodec.TileSize);
        // Each request increments the connection's version, and the task compares against it so
        // that it stops once a newer request arrives.
        int requestVersion = Interlocked.Increment(ref requester.DistantTerrainRequestVersion);
        Task.Run(() => {
            try {
                int radiusBlocks = radiusChunks * 16;
                // This is the number of tile rings needed to cover the radius: a ceiling division
                // of blocks by the tile size, plus one ring of margin.
                int radiusTiles = (radiusBlocks + DistantTerrainCodec.TileSize - 1) / DistantTerrainCodec.TileSize + 1;
                // Rings grow outward by Chebyshev distance, so nearer tiles are built and sent
                // first.
                for (int ring = 0; ring <= radiusTiles; ring++) {
                    for (int x = -ring; x <= ring; x++)
                        for (int z = -ring; z <= ring; z++) {
                            // A newer request from this connection abandons the old wave.
                            if (requestVersion != Volatile.Read(ref requester.DistantTerrainRequestVersion) || !requester.Alive) return;
                            // The loops cover the full square for each ring, but cells inside it
                            // belong to earlier rings and are skipped, so every tile is sent once.
                            if (Math.Max(Math.Abs(x), Math.Abs(z)) != ring) continue;
                            int tileX = centerTileX + x, tileZ = centerTileZ + z;
                            // Tiles in the square that lie wholly outside the radius are skipped.
                            if (!DistantTileIntersectsRadius(tileX, tileZ, playerX, playerZ, radiusBlocks)) continue;
                            var response = world.BuildDistantTerrainTile(tileX, tileZ);
                            Send(requester, Net.Frame(w => {
                                w.Write(Net.DistantTerrainTile);
                                DistantTerrainCodec.Write(w, response);
                            }));
                        }
                }
            } catch (Exception x) {
                // An exception ends only this request's wave; tiles already sent remain with the
                // client.
                Console.WriteLine("Distant terrain request failed for " + requester.Name + ": " + x.Message);
            }
        });
    }

    /// <summary>
    /// Measures the distance on each axis from the player to the tile's square, zero where the
    /// player lies within the tile's span on that axis. The larger distance is compared with the
    /// radius, so the covered area is a square, not a circle. For example, a player at X 10 and a
    /// tile starting at X 64 give dx 54.
    /// </summary>
    static bool DistantTileIntersectsRadius(int tileX, int tileZ, float playerX, float playerZ, int radiusBlocks) {
        float minX = tileX * DistantTerrainCodec.TileSize, minZ = tileZ * DistantTerrainCodec.TileSize;
        float maxX = minX + DistantTerrainCodec.TileSize, maxZ = minZ + DistantTerrainCodec.TileSize;
        float dx = playerX < minX ? minX - playerX : playerX > maxX ? playerX - maxX : 0;
        float dz = playerZ < minZ ? minZ - playerZ : playerZ > maxZ ? playerZ - maxZ : 0;
        return Math.Max(dx, dz) <= radiusBlocks;
    }
}
