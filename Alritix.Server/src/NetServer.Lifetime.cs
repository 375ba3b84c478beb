/*
 * Runs the server's lifetime: construction from environment variables and the config file,
 * startup, console commands, accepting connections, reading frames and the fixed-rate game tick.
 * AcceptLoop gives each client a Conn in conns and its own ReadLoop thread. ReadLoop answers pings
 * directly and queues every other frame in inbox, which the tick thread consumes. TickLoop calls
 * Tick at 30 Hz and then UpdateRestart, which drains the console queue filled by RunDedicated's
 * reader thread. Clearing the volatile running flag stops every loop; Run then calls Stop, and its
 * return value tells RunDedicated whether to build a fresh server.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Alritix;
using Alritix.PluginApi;
namespace Alritix {
public partial class NetServer : IPluginNpcHost {
    List<EagleTerritory> eagleTerritories = new(); Dictionary<long,long> persistedChunkRevisions = new();
    HashSet<(int, int)> verifiedAuthoritativeTiles = new();
    HashSet<string> worldweaverRewardLedger = new(StringComparer.Ordinal);
    Dictionary<string, int> pendingWorldweaverPoints = new(StringComparer.Ordinal);
    List<(int X, int Z)> worldweaverPreloadChunks = new();
    bool worldweaverPreloadComplete = true;
    /// <summary>
    /// Concurrent because the accept thread adds entries while the tick, reader and shutdown code
    /// read them; keys are the ids handed out by AcceptLoop.
    /// </summary>
    ConcurrentDictionary<int, Conn> conns = new();
    /// <summary>
    /// Frames from all reader threads, each tagged with its sender's ConnId; during shutdown Stop
    /// empties it repeatedly while waiting for the tick thread.
    /// </summary>
    ConcurrentQueue<(int, byte[])> inbox = new();
    Dictionary<string, Identity> identities = new();
    FactionManager factions = new();
    List<(int cx, int cz)> homes = new();
    Permissions perms = new();
    Moderation mod = new();
    readonly Dictionary<int, ServerPlayerArrow> playerArrows = new();
    int nextPlayerArrowId = -1;
    /// <summary>
    /// True only for a survival server with a minigame set; such worlds get no region store and no
    /// generated settlements.
    /// </summary>
    bool IsPersistentPluginWorld => config.Role == ServerRole.Survival && !string.IsNullOrWhiteSpace(config.Minigame);
    /// <summary>
    /// Internal and mutable, so other code in the assembly can replace the redeem function; it
    /// starts as Redeem.
    /// </summary>
    internal Func<string, string, string?> RedeemJoinTicket = Redeem;
    List<Settlement> settlements = new();
    Dictionary<Vector3i, int> treeLogRewardOwners = new();
    int treeLogQueueOwner = -1;
    Random rng = new();
    List<DropPile> drops = new();
    List<Conn> tickTargets = new();
    List<Vector3> tickPositions = new();
    List<Vector3> tickWildlifeObservers = new();
    List<Conn> tickWildlifeConnections = new();
    Queue<ReportChatLine> reportChat = new();
    readonly object reportChatLock = new();
    Dictionary<Vector3i, int[]> chests = new();
    Dictionary<Vector3i, (int Owner, string[] Lines)> signs = new();
    Dictionary<Vector3i, string> holograms = new();
    Dictionary<int, string> npcNames = new();
    Dictionary<int, Vector3i> npcNameTags = new();
    double everyoneAsleepSince = -1;
    double nextAutosave = 10;
    DoorPressurePlates doorPressurePlates = new();
    // `volatile` so the worker thread's shutdown write is visible to the loops reading it on
    // their own threads (otherwise the JIT may hoist the read out of the loop and never exit).
    volatile bool running = true;
    /// <summary>
    /// Bounded to 1024 lines; QueuePerformanceLog uses TryAdd without a timeout, so lines are
    /// dropped when the queue is full and the caller never blocks.
    /// </summary>
    BlockingCollection<string> performanceLog = new(1024);
    /// <summary>
    /// Nine buckets: one for each of RecordTick's eight bounds plus a last bucket for ticks over
    /// 100 ms.
    /// </summary>
    long[] perfTickBuckets = new long[9];
    List<(Task<Chunk> task, int x, int z)> freeRoamGenerations = new();
    Dictionary<(int,int),(Chunk ch, long rev, ulong hash)> chunkHashes = new();
    Dictionary<(int,int),(Chunk ch, long rev, int owner, bool home, byte[] frame)> chunkFrames = new();
    Dictionary<Vector3i, ShopListing> shops = new();
    List<(Conn conn, PulleyLift.Trip trip)> pulleyLiftTrips=new();

    /// <summary>
    /// Builds the whole server but starts nothing; the listener, plugins and threads start in Run.
    /// The config path comes from SERVER_CONFIG, falling back to server.cfg. The world is created
    /// before LoadWorld, and the chest and bed handlers are attached only after loading. Castle
    /// mobs are spawned last, from the chunks that are then present.
    /// </summary>
    public NetServer(int port) {
        string cOv = Environment.GetEnvironmentVariable("SERVER_CONFIG");
        if (string.IsNullOrEmpty(cOv)) cOv = "server.cfg";
        configPath = cOv;
        config = Config.Load(cOv);
        // An unset variable gives null, which differs from "0", so performance logging is on
        // unless SERVER_PERF is exactly "0".
        perfEnabled = Environment.GetEnvironmentVariable("SERVER_PERF") != "0";
        // Unparsable or missing values give 30 s; parsed values are clamped, so "2" becomes 5 and
        // "7200" becomes 3600.
        perfIntervalSeconds = double.TryParse(Environment.GetEnvironmentVariable("SERVER_PERF_INTERVAL"),
            out double interval) ? Math.Clamp(interval, 5, 3600) : 30;
        nextPerfReport = perfIntervalSeconds;
        // The collection counts at construction, taken as the starting point for the performance
        // figures.
        perfGen0 = GC.CollectionCount(0); perfGen1 = GC.CollectionCount(1); perfGen2 = GC.CollectionCount(2);
        worldweaverModelRevision = WorldweaverCodec.ModelRevisionForWorldScale(config.WorldScale);
        worldweaver = new WorldweaverBroker(config.WorldweaverQuorum);
        worldweaverCacheDirectory = Environment.GetEnvironmentVariable("WORLDWEAVER_CACHE");
        // Relative or default cache paths are resolved against the current directory once, at
        // startup.
        if (string.IsNullOrWhiteSpace(worldweaverCacheDirectory))
            worldweaverCacheDirectory = System.IO.Path.GetFullPath("worldweaver-tiles");
        else worldweaverCacheDirectory = System.IO.Path.GetFullPath(worldweaverCacheDirectory);
        authoritativeTerrainCache = new AuthoritativeTerrainTileCache(worldweaverCacheDirectory);
        // Only the Diffusion generator gets a terrain field provider; every other generator passes
        // null to World.
        ITerrainFieldProvider terrainFields = config.Generator == TerrainGeneratorKind.Diffusion
            ? new CachedAuthoritativeTerrainProvider(authoritativeTerrainCache, config.Seed,
                worldweaverModelRevision, WorldweaverCodec.CurrentTileSize)
            : null;
        // Free-roam servers use a chunk radius of 16, all others 1.
        world = new World(config.Seed, terrainGeneration: terrainFields, chunkRadius:config.FreeRoam ? 16:1);
        if (config.Persistent && !IsPersistentPluginWorld) regionChunks = new ServerChunkStore(Path.GetFullPath("world.regions"));
        world.SolidFloor = config.Role != ServerRole.Hub;
        // The counters are updated with Interlocked, so concurrent generation reports do not lose
        // increments.
        if (perfEnabled) world.ChunkGeneratedTicks = ticks => { Interlocked.Increment(ref perfChunksGenerated);
            Interlocked.Add(ref perfChunkGenerationTicks, ticks); };
        if (config.HasStartTime) gameDay = config.StartTimeOfDay;
        if (!config.Weather) world.Weather.Set(WeatherKind.Clear, 0, 0);
        mobs = new MobManager(config.Seed, config.MobBlockBreak, config.MobCaps);
        // The mob manager asks the server, through these delegates, whether a spawn point is
        // outside player views and whether wildlife is near a player.
        mobs.NaturalSpawnAllowed = IsOutsidePlayerViews;
        mobs.WildlifeObserved = IsWildlifeInPlayerRange;
        mobs.WildlifeRestoreRange = 512;
        treeDecay = new TreeDecay(world, rng); treeDecay.LogQueued += OnTreeLogQueued;
        // Bound to every interface on the given port but not started until Run.
        listener = new TcpListener(IPAddress.Any, port);
        string pluginOverride = Environment.GetEnvironmentVariable("PLUGINS_PATH");
        if (string.IsNullOrWhiteSpace(pluginOverride)) pluginOverride = "Plugins";
        string dataOverride = Environment.GetEnvironmentVariable("PLUGIN_DATA_PATH");
        if (string.IsNullOrWhiteSpace(dataOverride)) dataOverride = pluginOverride;
        // Hands the plugin manager callbacks into this server; the plugins themselves load only in
        // Run.
        plugins = new PluginManager(pluginOverride, dataOverride,
            config.Role.ToString().ToLowerInvariant(), config.Minigame,
            PluginPlayers, PluginBroadcast, PluginSendMessage,
            PluginHasPermission, PluginGetSelection, PluginGetHomeChunk,
            PluginGetClaimedChunks, PluginSetHomeChunk, PluginIsChunkClaimed,
            PluginClaimChunk, PluginReleaseChunk, PluginEnsureChunk, SaveWorld,
            PluginGetPlayer,PluginTeleportPlayer,
            PluginSetGameMode,PluginSetDisguise,
            PluginGetHealth,PluginSetHealth,
            PluginGetItemCount,PluginSetItemCount,
            PluginClearInventory,PluginClearArmor,
            PluginGetContainerItemCount,PluginSetContainerItemCount,
            PluginClearContainer,
            (x,y,z) => (ushort)world.GetBlock(x,y,z),
            (x,y,z,block) => PluginSetBlock(x,y,z,block),
            PluginTryParseBlock,PluginCaptureRegion,PluginRestoreRegion,
            PluginSetTimeOfDay,PluginCreatureNames,PluginSpawnCreature,
            PluginTryPlayCreatureSound,this,port,PluginSendModMessage,PluginSendModOffers);
        LoadWorld();
        world.ChestRemoved += OnShopChestRemoved; world.BedRemoved += OnRespawnBedRemoved;
        ConfigureWorldweaverPreload(); worldId = LoadOrCreateWorldId();
        // Settlements are generated only for classic survival worlds that are not plugin worlds.
        if (config.Role == ServerRole.Survival && !IsPersistentPluginWorld
            && config.Generator == TerrainGeneratorKind.Classic)
            settlements.AddRange(world.EnsureSettlements());
        // The castle keep has a warden until it is captured; after that its opened dungeon
        // holds the captain and the guards.
        foreach (var c in world.AllChunks())
            if (world.IsCastleKeepChunk(c.ChunkX, c.ChunkZ)) {
                if (!world.IsCastleCaptured(c.ChunkX, c.ChunkZ))
                    mobs.SpawnCastleWarden(world, c.ChunkX, c.ChunkZ);
                else {
                    world.EnsureCastleDungeon(c.ChunkX, c.ChunkZ);
                    mobs.SpawnDungeonCaptain(world, c.ChunkX, c.ChunkZ);
                    mobs.SpawnCastleGuards(world, c.ChunkX, c.ChunkZ, dungeonLevel: true);
                }
            }
        if (config.Role == ServerRole.Survival && config.Generator == TerrainGeneratorKind.Diffusion) {
            Console.WriteLine("Diffusion terrain enabled. Accepted Worldweaver tiles: "
                + worldweaverCacheDirectory);
            if (config.WorldweaverContinuous)
                Console.WriteLine($"Continuous Worldweaver enabled: radius={(config.WorldweaverMaximumRadiusBlocks == 0 ? "unlimited" : config.WorldweaverMaximumRadiusBlocks + " blocks")}, " +
                    $"queued jobs={config.WorldweaverQueuedTiles}.");
        }
    }

    /// <summary>
    /// A background thread reads console lines into a queue until input ends, when ReadLine returns
    /// null. Each pass builds a new NetServer and runs it; the loop repeats only while Run reports
    /// a committed restart, so quit or any other stop ends the process. The one queue outlives each
    /// server, so lines typed during a restart reach the next instance.
    /// </summary>
    public static void RunDedicated(int port) {
        ConcurrentQueue<string> commands = new();
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) commands.Enqueue(line); })
            { IsBackground = true, Name = "Server console" }.Start();
        while (new NetServer(port).Run(commands)) Console.WriteLine("Starting server again.");
    }

    /// <summary>
    /// Fails before anything starts if the initial authorization check fails, which it makes with a
    /// player count of zero. After that the order is: plugins, game listener, status listener,
    /// background threads, and then this thread polls running. Stop runs on every exit path, and
    /// the method returns true only when UpdateRestart committed a restart.
    /// </summary>
    bool Run(ConcurrentQueue<string> commands) {
        X509Certificate2 certificate = ServerCertificate.Value;
        Console.WriteLine("Server certificate SHA-256: " +
            certificate.GetCertHashString(HashAlgorithmName.SHA256));
        if (config.RequireAuthorization) {
            serverAuthorization = new ServerAuthorization(config);
            if (!serverAuthorization.Check(0, out string authMessage, out _))
                throw new InvalidOperationException("Server authorization failed: " + authMessage);
            Console.WriteLine("Server authorization approved: " + config.ServerId);
        } else Console.WriteLine("Community hosting: no registration or heartbeat. Type players, op <player name>, or quit.");
        if (config.AllowlistOnly)
            Console.WriteLine("Private server: only IDs in allowlist.txt may join.");
        // Both plugin flags can be true only on survival servers.
        plugins.LoadAll(config.CarityEnabled && config.Role == ServerRole.Survival,config.EvilCarityEnabled && config.Role == ServerRole.Survival);
        listener.Start();
        // Port 0 disables the status listener; a presentation file path is resolved against the
        // config file's directory, not the current directory.
        MinecraftStatusListener minecraftStatus = config.MinecraftStatusPort == 0 ? null :
            new MinecraftStatusListener(config.MinecraftStatusPort, PublicStatusSnapshot,
                PublicStatusFavicon,
                string.IsNullOrWhiteSpace(config.StatusPresentationFile) ? null :
                    Path.GetFullPath(config.StatusPresentationFile,
                        Path.GetDirectoryName(Path.GetFullPath(configPath))!),
                PublicStatusCustomization);
        try {
            if (minecraftStatus != null) {
                // If the status listener cannot start, the game listener already started is
                // stopped before the error propagates; the outer finally disposes the status
                // listener.
                try { minecraftStatus.Start(); }
                catch {
                    listener.Stop();
                    throw;
                }
                Console.WriteLine($"Minecraft Java status endpoint on TCP port {minecraftStatus.Port}.");
                publicStatusEnabled = true;
            }
            string role = config.Role == ServerRole.Survival ?
                (config.ChunkClaims ? "Alritix" : "Survival") : config.Role.ToString();
            Console.WriteLine($"Config: {Path.GetFullPath(configPath)} | role={config.Role.ToString().ToLowerInvariant()} "
                + $"| chunkclaims={(config.ChunkClaims ? "on" : "off")} | generator={config.Generator.ToString().ToLowerInvariant()} "
                + $"| worldScale={config.WorldScale} | Worldweaver quorum={worldweaver.Quorum}, "
                + $"preload={config.WorldweaverPreloadChunksAcross}x{config.WorldweaverPreloadChunksAcross}");
            if (worldweaver.Quorum == 1)
                Console.WriteLine("WARNING: Worldweaver quorum=1 trusts one contributor and is for isolated testing only.");
            Console.WriteLine(
                $"{role} server v{GameVersion.Display} on port {((IPEndPoint)listener.LocalEndpoint).Port}. Type 'restart <seconds>' to schedule a restart or 'quit' to stop.");
        if (perfEnabled) {
            Console.WriteLine($"Performance summaries enabled every {perfIntervalSeconds:0}s. Log: {Path.GetFullPath(PerformanceLogPath)} (SERVER_PERF=0 disables).");
            Thread performanceLogThread = new(WritePerformanceLog) { IsBackground = true }; performanceLogThread.Start();
        }
        Thread acceptThread = new Thread(AcceptLoop) { IsBackground = true }; acceptThread.Start();
        Thread tickThread = new Thread(() => TickLoop(commands)) { IsBackground = true }; tickThread.Start();
        if (serverAuthorization != null) new Thread(() => AuthorizationLoop(serverAuthorization))
            { IsBackground = true }.Start();
        // The lock and flag make Stop run its shutdown once, whether it is reached from Ctrl+C,
        // process exit or the finally block below.
        object shutdownLock = new();
        bool stopped = false;
        // The handler does not cancel the key press, so after Stop returns Ctrl+C still ends the
        // process.
        ConsoleCancelEventHandler cancelHandler = (_, _) => Stop();
        EventHandler exitHandler = (_, _) => Stop();
        Console.CancelKeyPress += cancelHandler; AppDomain.CurrentDomain.ProcessExit += exitHandler;
        // running is cleared by quit, a committed restart, a fatal authorization heartbeat or Stop
        // itself.
        try { while (running) Thread.Sleep(100); }
        finally {
            Stop();
            Console.CancelKeyPress -= cancelHandler; AppDomain.CurrentDomain.ProcessExit -= exitHandler;
        }
        return restartCommitted;

        void Stop() {
            lock (shutdownLock) {
                if (stopped) return;
                running = false;
                try {
                    // Stopping the listener makes the blocked AcceptTcpClient throw, which ends
                    // AcceptLoop.
                    listener.Stop();
                    // Joins in 100 ms slices and empties inbox between tries, so frames still
                    // arriving from reader threads are dropped rather than piling up; the tick
                    // thread leaves after its current tick.
                    while (!tickThread.Join(100))
                        while (inbox.TryDequeue(out _)) { }
                    // No gameplay packet is processed after this point; any queued save is durable.
                    if (config.Persistent && !restartCommitted) SaveWorld(DefaultSavePath);
                    acceptThread.Join(5000);
                } finally {
                    // The rest runs even if saving or joining throws, so connections are closed
                    // and plugins unloaded on any failure.
                    performanceLog.CompleteAdding();
                    foreach (Conn connection in conns.Values) {
                        // Closing the stream and socket ends any read that a ReadLoop is blocked
                        // in.
                        connection.Stream?.Close(); connection.Tcp?.Close();
                    }
                    plugins.Dispose();
                    // Set inside finally, so a shutdown that threw is not attempted again.
                    stopped = true;
                }
            }
        }
        } finally { minecraftStatus?.Dispose(); }
    }

    /// <summary>
    /// Runs on the tick thread after each Tick and drains every pending console line; unknown
    /// commands are ignored silently. A scheduled restart counts down against the stopwatch time,
    /// sends a notice each time the whole number of seconds left changes, then saves and commits.
    /// Example: "restart 10" at now = 100 sets restartAt = 110; at 100.2 the ceiling gives 10 and a
    /// notice for 10 goes out, at 101.1 a notice for 9.
    /// </summary>
    void UpdateRestart(double now, ConcurrentQueue<string> commands) {
        while (commands.TryDequeue(out string line)) {
            // A null separator array splits on any whitespace, and empty entries are dropped, so a
            // blank line gives no parts.
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // Returns at once; any lines still queued are left for the next server only if a
            // restart follows.
            if (parts[0].Equals("quit", StringComparison.OrdinalIgnoreCase)) { running = false; return; }
            if (parts[0].Equals("players", StringComparison.OrdinalIgnoreCase)) {
                foreach (var player in conns.Values.Where(p => p.Joined && p.Alive))
                    Console.WriteLine(player.Name + " " + player.Uid);
                continue;
            }
            if (parts[0].Equals("op", StringComparison.OrdinalIgnoreCase)) {
                // Needs exactly two tokens; the name matches a joined, living player regardless of
                // case.
                Conn target = parts.Length == 2
                    ? conns.Values.FirstOrDefault(p => p.Joined && p.Alive
                        && string.Equals(p.Name, parts[1], StringComparison.OrdinalIgnoreCase))
                    : null;
                if (target == null) Console.WriteLine("Usage: op <online player name>");
                else if (perms.SetUserGroup(target.Name, "admin")) Console.WriteLine("Granted admin to " + target.Name + ".");
                continue;
            }
            if (parts[0].Equals("restart", StringComparison.OrdinalIgnoreCase)) {
                if (parts.Length != 2 || !int.TryParse(parts[1], out int seconds) || seconds < 1) {
                    Console.WriteLine("Usage: restart <positive number of seconds>"); continue;
                }
                // A new restart command replaces any pending one; resetting the last announced
                // value makes the next tick send a fresh notice.
                restartAt = now + seconds; announcedRestartSeconds = 0;
                Console.WriteLine($"Restart scheduled in {seconds} seconds.");
            }
        }
        if (!running || restartAt == null) return;
        // The ceiling makes 0.3 s left count as 1, so a notice for 0 is sent only when the restart
        // happens.
        int remaining = (int)Math.Ceiling(restartAt.Value - now);
        if (remaining > 0) {
            if (remaining != announcedRestartSeconds) { SendRestartNotice(remaining); announcedRestartSeconds = remaining; }
            return;
        }
        // Cleared before saving, so a failed save leaves no restart pending and needs a new
        // command.
        restartAt = null;
        if (config.Persistent && !SaveWorld(DefaultSavePath)) {
            // Keep playing rather than stopping on a save failure, which guarantees loss of
            // progress since the previous save.
            SendRestartNotice(-1); Console.WriteLine("Restart canceled because the world save failed."); return;
        }
        // Another thread may have cleared running while the world was saving; in that case the
        // restart is not committed.
        if (!running) return;
        // restartCommitted is set before running is cleared, so Run returns true and Stop skips
        // its own save.
        SendRestartNotice(0); restartCommitted = running; running = false;
    }

    /// <summary>
    /// Sends message type 110 carrying the seconds left: a positive countdown, 0 when restarting
    /// now, or -1 when the restart was canceled. Players still waiting for terrain receive it as
    /// well.
    /// </summary>
    void SendRestartNotice(int seconds) {
        byte[] frame = Net.Frame(w => { w.Write(Net.ServerRestart); w.Write(seconds); });
        foreach (Conn player in conns.Values) if (player.Joined || player.WaitingForTerrain) Send(player, frame);
    }

    /// <summary>
    /// Sleeps in one-second steps for up to a minute, so a shutdown is noticed within a second.
    /// Each heartbeat reports the joined-player count. A failure is logged and retried a minute
    /// later, except a fatal one, which stops the server and its listener.
    /// </summary>
    void AuthorizationLoop(ServerAuthorization authorization) {
        while (running) {
            for (int i = 0; i < 60 && running; i++) Thread.Sleep(1000);
            if (!running) break;
            if (!authorization.Check(CountJoined(), out string message, out bool fatal)) {
                Console.WriteLine("Server authorization heartbeat failed: " + message);
                if (fatal) { Console.WriteLine("Authorization was revoked; stopping the server."); running = false;
                    try { listener.Stop(); } catch { } }
            }
        }
    }

    /// <summary>
    /// One thread per accepted client. Ids come from an interlocked increment minus one, so
    /// concurrent accepts never share an id and the first id equals the counter's starting value.
    /// Any exception from AcceptTcpClient, such as the one raised when Stop stops the listener,
    /// ends the loop.
    /// </summary>
    void AcceptLoop() {
        while (running) {
            TcpClient tc;
            try { tc = listener.AcceptTcpClient(); } catch { break; }
            // Turns off Nagle's algorithm, so small frames are sent without delay.
            tc.NoDelay = true;
            int cid = Interlocked.Increment(ref nextConnId);
            Conn c = new Conn { ConnId = cid, Tcp = tc, Stream = tc.GetStream() };
            conns[cid] = c;
            new Thread(() => ReadLoop(c)) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Reads frames until the stream ends, a frame breaks the rules or the server stops, then marks
    /// the connection not alive. Peers that are neither verified nor Worldweaver agents may send
    /// frames of only 4096 bytes, and only hello (type 1) or types 40, 42, 79 and 81. Pings are
    /// answered here, off the tick thread; every other accepted frame goes to inbox. After an
    /// agent hello (81) the next read already takes large frames, since the tick thread marks the
    /// agent only after this read has started.
    /// </summary>
    void ReadLoop(Conn c) {
        bool agentHelloSent = false;
        while (running && c.Alive) {
            // Unknown peers use a small first-frame limit; gameplay frames may be larger.
            byte[] pkt = c.VerifiedUid == null && !c.IsWorldweaverAgent && !agentHelloSent ? Net.ReadFrame(c.Stream, 4096) : Net.ReadFrame(c.Stream, 16 * 1024 * 1024);
            if (pkt == null) break;
            if (pkt[0] == 1) {
                // Hello must be a single byte and is refused once the connection is verified; the
                // handshake's result replaces the packet.
                if (pkt.Length != 1 || c.VerifiedUid != null) break;
                try { pkt = AuthenticateEpic(c); }
                catch (Exception ex) {
                    Console.Error.WriteLine("Epic handshake failed: " + ex.GetType().Name);
                    break;
                }
                if (pkt == null) break;
            }
            else if (c.VerifiedUid == null && !c.IsWorldweaverAgent
                && pkt[0] != 40 && pkt[0] != 42
                && pkt[0] != 79 && pkt[0] != 81)
                break;
            agentHelloSent |= pkt[0] == 81;
            // Counts four bytes per frame on top of the payload length.
            if (perfEnabled) { Interlocked.Increment(ref perfInboundFrames); Interlocked.Add(ref perfInboundBytes, pkt.Length + 4); }
            // Logged only when the packet returned by the handshake still starts with type 1.
            if (pkt[0] == 1) LogJoin(c, "hello_received");
            // A ping needs at least a type byte and an eight-byte stamp; it is echoed as type 43
            // with the same stamp and never queued. Shorter type-42 frames fall through to inbox.
            if (pkt.Length >= 1 + sizeof(long) && pkt[0] == 42) {
                long stamp;
                using (MemoryStream ms = new(pkt, 1, pkt.Length - 1))
                using (BinaryReader br = new(ms)) stamp = ConnectionControlCodec.ReadPing(br);
                Send(c, Net.Frame(w => {
                    w.Write((byte)43); ConnectionControlCodec.WritePing(w, stamp);
                }));
                continue;
            }
            inbox.Enqueue((c.ConnId, pkt));
        }
        c.Alive = false;
    }

    /// <summary>
    /// Runs at 30 Hz. dt is the real time since the last tick, capped at 0.1 s so a stall does not
    /// produce one huge step. An exception in Tick is logged and ticking continues. When a tick
    /// overruns, the schedule resets to now instead of running catch-up ticks: if next is 0.0333
    /// but a tick ends at 0.05, the sleep is negative and next becomes 0.05.
    /// </summary>
    void TickLoop(ConcurrentQueue<string> commands) {
        const double T = 1.0 / 30.0;
        Stopwatch sw = Stopwatch.StartNew();
        double last = 0, next = 0;
        while (running) {
            double now = sw.Elapsed.TotalSeconds;
            float dt = Math.Min((float)(now - last), 0.1f);
            last = now;
            long allocationBefore = perfEnabled ? GC.GetAllocatedBytesForCurrentThread() : 0;
            long tickStart = perfEnabled ? Stopwatch.GetTimestamp() : 0;
            try { Tick(dt); } catch (Exception ex) { Console.WriteLine("Tick error: " + ex); }
            UpdateRestart(sw.Elapsed.TotalSeconds, commands);
            if (perfEnabled) {
                RecordTick(Stopwatch.GetTimestamp() - tickStart, GC.GetAllocatedBytesForCurrentThread() - allocationBefore);
                double reportTime = sw.Elapsed.TotalSeconds;
                if (reportTime >= nextPerfReport) ReportPerformance(reportTime);
            }
            next += T;
            double sleep = next - sw.Elapsed.TotalSeconds;
            if (sleep > 0) Thread.Sleep(Math.Max(0, (int)(sleep * 1000)));
            else next = sw.Elapsed.TotalSeconds;
        }
    }

    /// <summary>
    /// Adds one tick to the running totals; ticks over 33 ms (one 30 Hz period) also count as slow.
    /// The bucket is the first bound the time does not exceed: 3 ms passes 1 and 2 and stops at 4,
    /// giving bucket 2; exactly 4 ms also lands in bucket 2; 120 ms passes every bound and lands in
    /// bucket 8.
    /// </summary>
    void RecordTick(long elapsedTicks, long allocatedBytes) {
        perfTickCount++; perfTickTicks += elapsedTicks;
        if (elapsedTicks > perfTickMaxTicks) perfTickMaxTicks = elapsedTicks;
        double elapsedMilliseconds = elapsedTicks * 1000.0 / Stopwatch.Frequency;
        if (elapsedMilliseconds > 33) perfSlowTicks++;
        perfAllocatedBytes += allocatedBytes;
        double[] bounds = {1,2,4,8,16,33,50,100};
        int bucket = 0;
        while (bucket < bounds.Length && elapsedMilliseconds > bounds[bucket]) bucket++;
        perfTickBuckets[bucket]++;
    }
    void LogJoin(Conn connection, string stage) {
        if (perfEnabled) QueuePerformanceLog($"[join] conn={connection.ConnId} stage={stage}");
    }
    /// <summary>
    /// Stamps each line with the UTC time in round-trip ISO 8601 form.
    /// </summary>
    void QueuePerformanceLog(string message) {
        try { performanceLog.TryAdd($"{DateTimeOffset.UtcNow:O} {message}"); }
        catch (InvalidOperationException) { }
    }
    /// <summary>
    /// Keeps writing after running clears until the queue is empty. The 200 ms take timeout lets it
    /// recheck running while idle. Each line opens and appends to the log file on its own. A write
    /// error prints one warning, and another only after a later write succeeds and then fails
    /// again.
    /// </summary>
    void WritePerformanceLog() {
        bool warned = false;
        while (running || performanceLog.Count > 0) if (performanceLog.TryTake(out string line, 200)) {
            try { File.AppendAllText(PerformanceLogPath, line + Environment.NewLine); warned = false; }
            catch (Exception ex) { if (!warned) Console.Error.WriteLine("Cannot write server-performance.log: " + ex.Message); warned = true; }
        }
    }
}
}
