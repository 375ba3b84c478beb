/*
 * Admits connections through a TLS handshake that ties a redeemed join ticket to this server's
 * certificate and a fresh random nonce. It also simulates mountain eagle territories and a single
 * shared river skiff. AuthenticateEpic wraps the connection stream and reads one length-prefixed
 * hello; it sets VerifiedUid only when the redeemed user ID matches the hello's uid.
 * TickMountainEagles works over the shared eagleTerritories list: it founds territories near
 * players, rebuilds nests, respawns adults, and turns each MountainEagleEncounter event into
 * damage, messages and carry frames. The skiff is one riverBoat with at most one boatPilot:
 * OnBoatAction takes client requests, TickBoat applies steering, and SendBoat and BroadcastBoat
 * push snapshots to connections that sent a Request.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Buffers;
using System.Buffers.Binary;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;
using System.Threading;

namespace Alritix;

public partial class NetServer : IPluginNpcHost
{
    /// <summary>
    /// Shared client for join-service calls, pinned to exactly HTTP/1.1, so an endpoint that cannot
    /// speak that version fails the request instead of negotiating another one.
    /// </summary>
    private static readonly HttpClient JoinService = new()
    {
        DefaultRequestVersion = HttpVersion.Version11,
        DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact
    };

    /// <summary>
    /// Lazy, so the certificate is loaded or created once on the first handshake and then reused,
    /// which keeps the certificate hash folded into every binding subject constant for the process
    /// lifetime.
    /// </summary>
    private static readonly Lazy<X509Certificate2> ServerCertificate = new(LoadCertificate);
    /// <summary>
    /// Allows at most eight handshakes at once; AuthenticateEpic tries it without waiting and
    /// rejects the connection when every slot is taken.
    /// </summary>
    private static readonly SemaphoreSlim Handshakes = new(8);

    /// <summary>
    /// A PFX path in the environment takes priority; otherwise a self-signed RSA-3072 certificate
    /// is created once in the working directory and reloaded on later starts, so its hash stays the
    /// same across restarts.
    /// </summary>
    private static X509Certificate2 LoadCertificate()
    {
        string pfx = Environment.GetEnvironmentVariable("EOS_TLS_PFX");
        if (!string.IsNullOrWhiteSpace(pfx))
            return X509CertificateLoader.LoadPkcs12FromFile(pfx, Environment.GetEnvironmentVariable("EOS_TLS_PASSWORD"));
        const string path = "server-identity.pfx";
        if (!File.Exists(path))
        {
            using RSA key = RSA.Create(3072);
            // Basic constraints mark the certificate as a non-CA leaf; the validity starts ten
            // minutes in the past so a client whose clock runs slightly behind still sees it as
            // valid.
            var request = new CertificateRequest(
                "CN=Alritix",
                key,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1)
            {
                CertificateExtensions = { new X509BasicConstraintsExtension(false, false, 0, true) }
            };
            using X509Certificate2 certificate = request.CreateSelfSigned(
                DateTimeOffset.UtcNow.AddMinutes(-10), DateTimeOffset.UtcNow.AddYears(5));
            // CreateNew throws rather than overwrite a file that appeared after the existence
            // check; on Unix the file holding the private key is created readable and writable by
            // its owner only.
            using var file = File.Open(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = OperatingSystem.IsWindows()
                    ? null
                    : UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            // Exported without a password, which matches the null password used when loading it
            // below.
            file.Write(certificate.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, null);
    }

    /// <summary>
    /// Posts the ticket as UTF-8 plain text with the binding in a header and blocks until the reply
    /// arrives; returns the response body on a success status, or null on any other status.
    /// </summary>
    private static string Redeem(string binding, string ticket)
    {
        // JOIN_SERVICE_URL points the redeem at another join service (trailing slashes stripped).
        string joinServiceUrl = Environment.GetEnvironmentVariable("JOIN_SERVICE_URL");
        string baseUrl = string.IsNullOrWhiteSpace(joinServiceUrl) ? "https://join.example" : joinServiceUrl.Trim().TrimEnd('/');
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/join/redeem");
        request.Headers.Add("X-Join-Binding", binding);
        request.Content = new StringContent(ticket, System.Text.Encoding.UTF8, "text/plain");
        using HttpResponseMessage response = JoinService.Send(request);
        return response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().GetAwaiter().GetResult() : null;
    }

    /// <summary>
    /// Returns the hello reply to send back with its four-byte length prefix removed, or null to
    /// reject the connection; null is also returned at once when all handshake slots are busy.
    /// </summary>
    private byte[] AuthenticateEpic(Conn c)
    {
        if (!Handshakes.Wait(0))
            return null;
        try
        {
            // A 20-second limit covers the whole exchange; when it fires, the TCP client is
            // disposed, so the blocking TLS, read and write calls below throw instead of hanging.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            CancellationTokenRegistration timeoutCancellation = timeout.Token.Register(c.Tcp.Dispose);
            try
            {
                var tls = new SslStream(c.Stream);
                X509Certificate2 certificate = ServerCertificate.Value;
                tls.AuthenticateAsServer(certificate);
                // From here on, all traffic on the connection goes through TLS.
                c.Stream = tls;
                // The client receives 32 fresh random bytes right after TLS. The subject is the
                // 64-character SHA-256 hex of the server certificate followed by the 64 hex
                // characters of those bytes, 128 characters in all, so a ticket redeemed for it
                // matches only this certificate and this one connection.
                byte[] binding = RandomNumberGenerator.GetBytes(32);
                tls.Write(binding);
                string subject = certificate.GetCertHashString(HashAlgorithmName.SHA256) +
                    Convert.ToHexString(binding);
                using var reader = new BinaryReader(tls, System.Text.Encoding.UTF8, true);
                // BinaryReader reads the prefix as a little-endian int32. Anything outside 2 to
                // 4096 is rejected before any allocation, so a hostile length cannot force a huge
                // buffer.
                int length = reader.ReadInt32();
                if (length < 2 || length > 4096)
                    return null;
                // ReadBytes returns fewer bytes when the stream ends early, so the length
                // comparison catches a truncated payload; the first byte must be the version 1.
                using var payload = new BinaryReader(new MemoryStream(reader.ReadBytes(length)));
                if (payload.BaseStream.Length != length || payload.ReadByte() != 1)
                    return null;
                HelloData hello = HandshakeCodec.ReadHello(payload);
                string ticket = payload.ReadString();
                // The hello and ticket must fill the payload exactly, with no trailing bytes, and
                // the ticket must be 32 to 2048 characters.
                if (payload.BaseStream.Position != length || ticket.Length < 32 || ticket.Length > 2048)
                    return null;
                string epicProductUserID = RedeemJoinTicket(subject, ticket);
                // The redeemed ID must be exactly 32 hex digits, and the hello's uid must equal
                // "eos:" followed by that ID character for character, so a difference in letter
                // case also rejects.
                if (epicProductUserID == null || epicProductUserID.Length != 32 ||
                    !epicProductUserID.All(Uri.IsHexDigit) || hello.Uid != $"eos:{epicProductUserID}")
                    return null;
                c.VerifiedUid = hello.Uid;
                // Frames a version byte 1 plus the echoed hello, then slices off the first
                // sizeof(int) bytes so the caller gets the body without its prefix.
                return Net.Frame(w => { w.Write((byte)1); HandshakeCodec.WriteHello(w, hello); })[sizeof(int)..];
            }
            finally
            {
                // Unregistered before the token source is disposed, so a handshake that finishes
                // within 20 seconds leaves the TCP connection open.
                timeoutCancellation.Dispose();
            }
        }
        finally
        {
            // Runs on every exit after a successful Wait(0), including rejections and exceptions,
            // so a slot is never held after the handshake ends.
            Handshakes.Release();
        }
    }

    private const int MinChunkSpacing = 12;
    private const int DefaultViewRadius = 8;
    private const int MaxViewDistance = 1000;
    private const int MaxViewRadius = 63;
    private const int WildlifeRestoreRadius = 32;
    private const int ChunkOfferBudgetPerScan = 256;
    private const int ChunkSendBudgetPerTick = 4;
    /// <summary>
    /// Stopwatch ticks in 4 ms: with a Frequency of 10,000,000 this is 10,000,000 × 4 / 1000 =
    /// 40,000 ticks.
    /// </summary>
    private static readonly long ChunkStreamBudgetTicks = System.Diagnostics.Stopwatch.Frequency * 4 / 1000;
    private const double ChunkScanIntervalSeconds = 0.15;
    private const string SavePath = "world.sav";
    private const int WorldweaverPointsPerTile = 25;

    private readonly World world;
    private readonly ServerChunkStore regionChunks;
    private readonly WorldweaverBroker worldweaver;
    private readonly string worldweaverCacheDirectory;
    private readonly string worldweaverModelRevision;
    private readonly AuthoritativeTerrainTileCache authoritativeTerrainCache;
    private Task<Chunk> worldweaverPreloadGeneration;
    private (int X, int Z) worldweaverPreloadGenerating;
    private int worldweaverPreloadIndex;
    private int worldweaverPreloadCompletedChunks;
    private int worldweaverPreloadTotalChunks;
    private long worldweaverContinuousCursor;
    private bool worldweaverContinuousComplete;
    private readonly Config config;
    private readonly string configPath;
    private readonly TcpListener listener;
    private volatile StatusCustomization statusCustomization;
    private double nextStatusRefresh;
    private bool publicStatusEnabled;

    private readonly MobManager mobs;
    private readonly PluginManager plugins;
    private readonly TreeDecay treeDecay;
    private int treeSweepRot;
    private double mobBeat, positionBeat, nextNightSpawn, nextAnimalSpawn, nextHerderSpawn,
        nextSporeProwlerSpawn, nextRegionalMobSpawn;
    private ServerAuthorization serverAuthorization;
    private double nextEagleSearch;
    private RiverBoat riverBoat;
    /// <summary>
    /// The one connection controlling the skiff, or null when nobody is aboard; a non-null value
    /// implies riverBoat is set.
    /// </summary>
    private Conn boatPilot;
    /// <summary>
    /// Last accepted steering vector, each axis within -1 to 1; TickBoat honours it only while
    /// totalSeconds is at or before boatInputUntil.
    /// </summary>
    private Vector2 boatInput;
    private double boatInputUntil;
    private double nextBoatSnapshot;
    private int nextDropId = 1, nextConnId = 0, nextOwnerId = 1;
    private double gameDay, totalSeconds, nextWeatherSync;
    private int dayBeat;

    // === Server performance diagnostics ===
    private const string PerformanceLogPath = "server-performance.log";
    private readonly bool perfEnabled;
    private readonly double perfIntervalSeconds;
    private double nextPerfReport;
    private double lastPerfReport;
    private long perfTickCount, perfTickTicks, perfTickMaxTicks, perfSlowTicks;
    private long perfAllocatedBytes;
    private long perfInboundFrames, perfInboundBytes;
    private long perfOutboundFrames, perfOutboundBytes;
    private long perfChunksSent, perfChunkBytes;
    private long perfChunksGenerated, perfChunkGenerationTicks;
    private long perfSaves, perfSaveTicks, perfSaveBytes;
    private int perfGen0, perfGen1, perfGen2;
    private bool restartCommitted;
    private double? restartAt;
    private int announcedRestartSeconds;
    private const float SweepConeCos = 0.6f;

    private double nextWaterCollection;

    private static readonly (int X, int Z)[] BedExitOffsets =
        [(1, 1), (-1, 1), (1, -1), (-1, -1), (2, 0), (-2, 0), (0, 2), (0, -2),
         (1, 0), (-1, 0), (0, 1), (0, -1)];

    private const float VoidFallY = -70f;

    private const int FreeRoamParallelism = 8;
    private const int FreeRoamInstallPerTick = 8;
    private readonly string worldId;
    private const int MaxPluginNpcs = 128;
    private const int MaxPluginNpcNameLength = 48;
    private double nextChunkEviction;
    private const int MarketPageSize = 5;

    /// <summary>
    /// The nest search runs at most every five seconds, while each territory's nest, eaglet bites,
    /// adult respawn, target choice and flight step run every tick. "Near" means within 145 blocks
    /// on both the X and Z axes, a square rather than a circle.
    /// </summary>
    private void TickMountainEagles(float dt, List<Conn> players)
    {
        // Only eyrie peaks scan for people. Their few shared flight volumes remain active while aerial.
        if (config.GameRules.DoMobSpawning && totalSeconds >= nextEagleSearch)
        {
            nextEagleSearch = totalSeconds + 5;
            foreach (var player in players)
            {
                Vector3 nest = default;
                // A territory is founded only if the player is not already the target of an eagle
                // within the square, TryFindNest finds a spot, and no existing nest is within 145
                // blocks in true distance. For example, a nest 100 east and 100 north is √20000 ≈
                // 141 away, so it blocks a new one.
                if (!eagleTerritories.Exists(territory => territory.Flight.Target == player.ConnId &&
                        Math.Abs(territory.Flight.Position.X - player.Pos.X) <= 145 &&
                        Math.Abs(territory.Flight.Position.Z - player.Pos.Z) <= 145) &&
                    MountainEagleEncounter.TryFindNest(player.Pos, MountainNestSurface, out nest) &&
                    !eagleTerritories.Exists(territory => (territory.Flight.Nest - nest).Length() < 145))
                {
                    EagleTerritory territory = new() { Flight = new MountainEagleEncounter(nest) };
                    BuildEagleNest(territory);
                    eagleTerritories.Add(territory);
                }
            }
        }

        foreach (var territory in eagleTerritories)
        {
            MountainEagleEncounter flight = territory.Flight;
            // While a territory has no nest, it is skipped completely until the game day reaches
            // RebuildDay and a living player is nearby, so no adult is active without a nest.
            if (territory.Nest == null)
            {
                if (!config.GameRules.DoMobSpawning || gameDay < territory.RebuildDay ||
                    !players.Exists(player => player.Health > 0 &&
                        Math.Abs(flight.Nest.X - player.Pos.X) <= 145 &&
                        Math.Abs(flight.Nest.Z - player.Pos.Z) <= 145))
                    continue;
                BuildEagleNest(territory);
            }

            foreach (var player in players)
            {
                // Eaglets bite any living, uncarried player near them for 3 damage, at most once a
                // second per player.
                if (player.Health <= 0 || player.EagleCarrier != 0 ||
                    totalSeconds < player.NextEagletBite || !flight.NearEaglets(player.Pos)) continue;
                player.NextEagletBite = totalSeconds + 1;
                Hurt(player, 3, "mountain eaglets");
            }

            // The mob manager removed the adult outside MountainEagleHit: its passenger is freed
            // and a respawn is scheduled 180 seconds later.
            if (territory.Adult != null && !mobs.Mobs.ContainsKey(territory.Adult.Id))
            {
                if (conns.TryGetValue(flight.Target, out var carried) && carried.EagleCarrier == territory.Adult.Id)
                    ReleaseEaglePassenger(carried);
                territory.Adult = null;
                territory.RespawnAt = totalSeconds + 180;
            }
            if (territory.Adult == null)
            {
                if (!config.GameRules.DoMobSpawning || totalSeconds < territory.RespawnAt ||
                    !players.Exists(player => player.Health > 0 &&
                        Math.Abs(flight.Nest.X - player.Pos.X) <= 145 &&
                        Math.Abs(flight.Nest.Z - player.Pos.Z) <= 145))
                    continue;
                // A fresh encounter at the same nest resets the flight state before the adult mob
                // is spawned at its starting position.
                flight = territory.Flight = new MountainEagleEncounter(flight.Nest);
                territory.Adult = mobs.AddMountainEagleEntity(MobSpecies.MountainEagle, flight.Position, 100);
            }

            // While the flight has a target, only that player is considered, and during a carry
            // only while this adult still holds them. Otherwise the nearest spotted player wins,
            // with 24000 added to a grounded player's squared distance: a glider 150 away scores
            // 22500, a walker 10 away scores 100 + 24000 = 24100, so the glider is chosen.
            Conn target = null;
            bool rider = false;
            float nearest = float.MaxValue;
            foreach (Conn player in players)
            {
                if (player.Health <= 0 || player == boatPilot || player.AwaitingLiftRide || player.SleepPose.HasValue) continue;
                // Counts as high only on a glider with no solid block in the two cells below the
                // floor of its height.
                bool highRider = player.Vehicle == Vehicle.Glider &&
                    !EagleFloorNear(player.Pos, 2);
                if (flight.Target != 0)
                {
                    if (player.ConnId != flight.Target || (flight.State == MountainEagleEncounter.Flight.Carry &&
                        player.EagleCarrier != territory.Adult.Id)) continue;
                    target = player;
                    rider = highRider;
                    break;
                }
                // Carried players, and players in any vehicle other than a high glider, never
                // become new targets.
                if (player.EagleCarrier != 0 || (player.Vehicle != Vehicle.None && !highRider)) continue;
                if (!flight.CanSpot(player.Pos, highRider)) continue;
                float grounded = Vector3.DistanceSquared(player.Pos, flight.Position) + (highRider ? 0 : 24000);
                if (grounded >= nearest) continue;
                nearest = grounded;
                rider = highRider;
                target = player;
            }

            // With no candidate, no held target and nobody near the nest, the flight is not
            // stepped and stays frozen.
            if (target == null && flight.Target == 0 && !players.Exists(player => player.Health > 0 &&
                    Math.Abs(flight.Nest.X - player.Pos.X) <= 145 &&
                    Math.Abs(flight.Nest.Z - player.Pos.Z) <= 145))
                continue;

            // Captured before Tick because Tick can change both the state and the target, and a
            // carry that ended this tick must still be found below.
            bool wasCarrying = flight.State == MountainEagleEncounter.Flight.Carry;
            int previousTarget = flight.Target;
            MountainEagleEncounter.Event ev = flight.Tick(dt, totalSeconds,
                target?.ConnId ?? 0, target?.Pos ?? default, rider, EagleFlightClear);
            // The flight is copied onto the mob each tick: Drawing only while hovering, and
            // AttackUntil kept 0.2 s ahead only while diving, otherwise cleared.
            Mob mount = territory.Adult;
            mount.Pos = flight.Position;
            mount.Yaw = flight.Yaw;
            mount.Drawing = flight.State == MountainEagleEncounter.Flight.Windup;
            mount.AttackUntil = flight.State == MountainEagleEncounter.Flight.Dive ? totalSeconds + .2 : 0;

            if (ev == MountainEagleEncounter.Event.Warning && target != null)
            {
                Send(target, Net.Frame(w => w.Write(Net.EagleWarning)));
                SendServerMsg(target, rider
                    ? "A mountain eagle screeches and banks toward your glider!"
                    : "A mountain eagle screeches overhead!");
            }
            if (ev == MountainEagleEncounter.Event.GliderStrike && target != null)
            {
                // The bare one-byte frame and the message follow only if the player is still on a
                // glider after taking the 8 damage.
                Hurt(target, 8, "a mountain eagle");
                if (target.Vehicle == Vehicle.Glider)
                {
                    Send(target, Net.Frame(w => w.Write(Net.EagleGliderStrike)));
                    SendServerMsg(target, "The mountain eagle struck your glider!");
                }
            }
            if (ev == MountainEagleEncounter.Event.Grab && target != null)
            {
                target.EagleCarrier = mount.Id;
                target.Seated = false;
                SendServerMsg(target, "The eagle grabbed you! Look up and land four hits to break free.");
            }
            // The passenger's position is pinned every tick, but carry frames go out at once on a
            // grab and then at most every 75 ms, about 13 per second.
            if (target != null && flight.State == MountainEagleEncounter.Flight.Carry)
            {
                SetEaglePassengerPosition(target, flight.Passenger);
                if (ev == MountainEagleEncounter.Event.Grab ||
                    totalSeconds >= target.NextEagleCarryUpdate)
                {
                    target.NextEagleCarryUpdate = totalSeconds + 0.075;
                    DiscoverMapChunk(target);
                    SendEagleCarry(target, true);
                }
            }
            else if (wasCarrying && conns.TryGetValue(previousTarget, out Conn released) &&
                     released.EagleCarrier == mount.Id)
            {
                // The nest position is set before the release because SendEagleCarry reports
                // player.Pos, so the release frame places the player in the nest.
                if (ev == MountainEagleEncounter.Event.NestDrop)
                    SetEaglePassengerPosition(released, flight.Nest + Vector3.UnitY * 1.05f);
                ReleaseEaglePassenger(released);
                if (ev == MountainEagleEncounter.Event.NestDrop)
                {
                    // Gives the dropped player one second before the eaglets start biting.
                    released.NextEagletBite = totalSeconds + MountainEagleEncounter.NestLandingGrace;
                    SendServerMsg(released, "The eagle dropped you in its nest!");
                    Hurt(released, MountainEagleEncounter.NestImpactDamage(released.Health),
                        "impact with a mountain eagle nest", null, null, true, false);
                }
            }
        }
    }

    /// <summary>
    /// Column probe for TryFindNest: returns the surface height only for mountain-biome columns
    /// inside the border whose surface is at least 81 and whose block at that height is air;
    /// otherwise null.
    /// </summary>
    private int? MountainNestSurface(int x, int z)
    {
        if (!WorldBorder.ContainsBlock(x, z) || !TerrainProfile.IsMountainBiome(world.GetBiomeAt(x, z)) ||
            !world.TryGetSurfaceHeight(x, z, out int y) || y < 81 || world.GetBlock(x, y, z) != BlockType.Air)
            return null;
        return y;
    }

    private bool EagleFloorNear(Vector3 position, int depth)
    {
        // Checks the cells 1 to depth blocks below the floor of Y; with depth 2 and Y 70.4, cells
        // 69 and 68 are tested.
        int x = (int)MathF.Floor(position.X), z = (int)MathF.Floor(position.Z), head = (int)MathF.Floor(position.Y);
        for (int depthStep = 1; depthStep <= depth; depthStep++)
            if (Blocks.IsSolidCollision(world.GetBlock(x, head - depthStep, z)))
                return true;
        return false;
    }

    /// <summary>
    /// Tests the eagle's box, 2.66 in radius and 5.88 tall; while carrying, it also tests a
    /// player-sized box 0.32 in radius and 1.8 tall starting 1.65 below the point.
    /// </summary>
    private bool EagleFlightClear(Vector3 point, bool carrying) =>
        !EagleBodyBlocked(point, MountainEagleEncounter.FlightBodyRadius, 5.88f) &&
        (!carrying || !EagleBodyBlocked(point - Vector3.UnitY * 1.65f, .32f, 1.8f));

    private bool EagleBodyBlocked(Vector3 point, float radius, float height)
    {
        // Covers every cell the square of half-width radius touches; the 0.02 lift means a point
        // resting exactly on a block top, such as Y 64.0, starts at cell 64, so the supporting
        // block 63 is not counted.
        for (int x = (int)MathF.Floor(point.X - radius); x <= (int)MathF.Floor(point.X + radius); x++)
            for (int z = (int)MathF.Floor(point.Z - radius); z <= (int)MathF.Floor(point.Z + radius); z++)
                for (int y = (int)MathF.Floor(point.Y + .02f); y <= (int)MathF.Floor(point.Y + height); y++)
                    if (Blocks.IsSolidCollision(world.GetBlock(x, y, z))) return true;
        return false;
    }

    private void MountainEagleHit(Conn attacker, Mob adult, bool died, bool gliderShot)
    {
        var territory = eagleTerritories.Find(candidate => candidate.Adult == adult);
        if (territory == null) return;
        // Read before Hit because Hit can clear the target, and the released passenger must still
        // be found.
        int previousTarget = territory.Flight.Target;
        if (territory.Flight.Hit(attacker.ConnId, gliderShot, died, totalSeconds) ==
                MountainEagleEncounter.Event.Drop &&
            conns.TryGetValue(previousTarget, out Conn carried))
            ReleaseEaglePassenger(carried);
        if (died)
        {
            territory.Adult = null;
            territory.RespawnAt = totalSeconds + 180;
        }
    }

    private void BuildEagleNest(EagleTerritory territory)
    {
        // The nest mob is placed at the encounter's nest point, turned half a turn.
        territory.Nest = mobs.AddMountainEagleEntity(MobSpecies.MountainEagleNest, territory.Flight.Nest, 36);
        territory.Nest.Yaw = MathF.PI;
    }

    /// <summary>
    /// The rebuild waits 20 game days, and RespawnAt is cleared so an adult can return as soon as
    /// the nest is back; any current adult is removed after its passenger is freed. attacker may be
    /// null, in which case no message is sent.
    /// </summary>
    private void DestroyMountainEagleNest(Conn attacker, Mob nest)
    {
        var territory = eagleTerritories.Find(candidate => candidate.Nest == nest);
        if (territory == null) return;
        territory.Nest = null;
        territory.RebuildDay = gameDay + 20;
        territory.RespawnAt = 0;
        if (territory.Adult != null)
        {
            if (conns.TryGetValue(territory.Flight.Target, out Conn carried) &&
                carried.EagleCarrier == territory.Adult.Id)
                ReleaseEaglePassenger(carried);
            mobs.RemoveMountainEagleAdult(territory.Adult.Id);
            territory.Adult = null;
        }
        if (attacker != null)
            SendServerMsg(attacker, "The nest is destroyed. The mountain eagle will return in 20 days.");
    }

    /// <summary>
    /// Only destroyed nests are saved; territories with a standing nest are rediscovered by the
    /// search after a load.
    /// </summary>
    private void SaveEagleNestRebuilds(BinaryWriter writer)
    {
        List<(Vector3 Position, double RebuildDay)> pending = [];
        foreach (var territory in eagleTerritories)
            if (territory.Nest == null) pending.Add((territory.Flight.Nest, territory.RebuildDay));
        MountainEagleEncounter.WriteNestRebuilds(writer, pending);
    }

    private void LoadEagleNestRebuilds(BinaryReader reader)
    {
        // Loaded territories start with no nest and no adult, so they stay idle until their
        // RebuildDay passes and a player comes near.
        foreach (var pending in MountainEagleEncounter.ReadNestRebuilds(reader))
            eagleTerritories.Add(new EagleTerritory
            {
                Flight = new MountainEagleEncounter(pending.Origin),
                RebuildDay = pending.RebuildAt
            });
    }

    /// <summary>
    /// Also writes the saved identity position so a disconnect during a carry keeps where the
    /// player was last placed.
    /// </summary>
    private static void SetEaglePassengerPosition(Conn player, Vector3 position)
    {
        player.Pos = position;
        if (player.Idn == null) return;
        player.Idn.HasPos = true;
        player.Idn.PosX = position.X; player.Idn.PosY = position.Y; player.Idn.PosZ = position.Z;
    }

    /// <summary>
    /// Does nothing for an uncarried player, so repeated releases send no extra frames.
    /// </summary>
    private void ReleaseEaglePassenger(Conn player)
    {
        if (player.EagleCarrier == 0) return;
        player.EagleCarrier = 0;
        SendEagleCarry(player, false);
    }

    private void SendEagleCarry(Conn player, bool active)
    {
        Send(player, Net.Frame(w =>
        {
            w.Write(Net.EagleCarry); w.Write(active);
            w.Write(player.Pos.X); w.Write(player.Pos.Y); w.Write(player.Pos.Z);
        }));
    }

    /// <summary>
    /// Columns outside the border or in unloaded chunks read as Stone rather than air or water, so
    /// the skiff never sees water there.
    /// </summary>
    private BlockType BoatBlock(int x, int y, int z)
    {
        if (!WorldBorder.ContainsBlock(x, z))
            return BlockType.Stone;
        var (cx, cz) = world.ChunkOf(x, z);
        return world.GetChunk(cx, cz) is null ? BlockType.Stone : world.GetBlock(x, y, z);
    }

    /// <summary>
    /// Any non-water block reports a water fraction of 0.
    /// </summary>
    private float BoatWater(int x, int y, int z) =>
        BoatBlock(x, y, z) != BlockType.Water ? 0 : world.GetFluidState(x, y, z).WaterSurfaceFraction;

    private void OnBoatAction(Conn c, BinaryReader reader)
    {
        // Layout: one action byte, then an action-specific payload; Request only opts the
        // connection into snapshots.
        if (!c.Joined || !c.Alive || reader.BaseStream.Position == reader.BaseStream.Length) return;
        var action = (BoatAction)reader.ReadByte();
        if (action == BoatAction.Probe) { c.BoatReady = true; SendBoat(c); return; }
        if (!c.BoatReady || c.AwaitingLiftRide || c.EagleCarrier != 0 || c.Health <= 0 || c.SleepPose.HasValue || c.Mode == (int)GameMode.Spectator) return;
        if (action == BoatAction.Steer)
        {
            // Steering comes only from the pilot and must be exactly two finite floats, each
            // within -1 to 1; it stays valid for 0.25 s, so the client has to keep resending it.
            if (boatPilot != c || reader.BaseStream.Length - reader.BaseStream.Position != 8) return;
            float x = reader.ReadSingle(), z = reader.ReadSingle();
            if (!float.IsFinite(x) || !float.IsFinite(z) || Math.Abs(x) > 1 || Math.Abs(z) > 1) return;
            boatInput = new Vector2(x, z);
            boatInputUntil = totalSeconds + .25;
            return;
        }
        if (action == BoatAction.Leave)
        {
            if (boatPilot != c) return;
            Vector3 exit = default;
            // On success the exit position is saved and passed on, so only this pilot's snapshot
            // carries it.
            if (!riverBoat.TryLeave(c.Pos, out exit))
            { SendServerMsg(c, "No clear place to dismount. Move the skiff into open water or beside a dock."); return; }
            c.Pos = exit;
            SaveBoatPilotPosition(c);
            ReleaseBoat(c, exit);
            return;
        }
        if (action == BoatAction.ToggleSeat)
        {
            if (boatPilot != c) return;
            // Passes the wanted seated state; steering is cleared so input from one mode does not
            // carry into the other.
            if (!riverBoat.TryToggleSeat(!c.Seated))
            { SendServerMsg(c, c.Seated ? "There is no room to stand." : "Move closer to the rowing bench."); return; }
            boatInput = Vector2.Zero;
            c.Seated = !c.Seated;
            c.Pos = c.Seated ? riverBoat.Seat : riverBoat.DeckFeet;
            SaveBoatPilotPosition(c);
            SendBoat(c);
            return;
        }
        if (action != BoatAction.Launch && action != BoatAction.Board) return;
        if (boatPilot == c || c.Vehicle == Vehicle.Glider) return;
        if (boatPilot != null) { SendServerMsg(c, "The skiff is occupied."); return; }
        // Launch creates a skiff only when none exists; otherwise it falls through to boarding the
        // existing one. The aim vector must be exactly 12 bytes, and creative mode skips the
        // inventory check.
        if (riverBoat == null && action == BoatAction.Launch)
        {
            if (reader.BaseStream.Length - reader.BaseStream.Position != 12) return;
            if (c.Mode != (int)GameMode.Creative && c.Inventory[(int)ItemType.Boat] <= 0)
            { SendServerMsg(c, "Craft a river skiff at a crafting table first."); return; }
            Vector3 aim = BoatSnapshot.ReadVector(reader);
            var candidate = new RiverBoat(BoatBlock, BoatWater);
            // The candidate becomes riverBoat only after it launches, so a failed launch leaves no
            // skiff; the aim must be within 5 blocks, and a non-finite distance is rejected.
            if (!float.IsFinite(Vector3.DistanceSquared(c.Pos, aim)) || Vector3.DistanceSquared(c.Pos, aim) > 5 * 5 ||
                !candidate.Launch(c.Pos, aim, float.IsFinite(c.Yaw) ? c.Yaw : 0))
            { SendServerMsg(c, "Aim at clear, reachable water to launch the skiff."); return; }
            riverBoat = candidate;
        }
        if (riverBoat == null || !riverBoat.CanBoard(c.Pos))
        { SendServerMsg(c, "Move closer to the skiff to board."); return; }
        boatPilot = c;
        c.Vehicle = Vehicle.Boat;
        c.Seated = true;
        c.Sneaking = false;
        c.Pos = riverBoat.Seat;
        SetBlocking(c, false);
        SaveBoatPilotPosition(c);
        BroadcastBoat();
    }

    private void TickBoat(float dt)
    {
        var pilot = boatPilot;
        if (pilot == null) return;
        // The ride ends when the pilot becomes ineligible or their position no longer equals the
        // seat or deck point, so anything else that moves the pilot also dismounts them.
        if (!pilot.Alive || !pilot.Joined || pilot.Health <= 0 || pilot.SleepPose.HasValue ||
            pilot.Mode == (int)GameMode.Spectator || pilot.Pos != (pilot.Seated ? riverBoat.Seat : riverBoat.DeckFeet))
        { ReleaseBoat(pilot); return; }
        // The skiff moves only with fresh, non-zero input; when seated the boat is rowed,
        // otherwise the pilot walks the deck.
        if (totalSeconds <= boatInputUntil && boatInput != Vector2.Zero)
        {
            if (pilot.Seated) riverBoat.Step(boatInput, dt);
            else riverBoat.WalkDeck(boatInput, dt);
            pilot.Pos = pilot.Seated ? riverBoat.Seat : riverBoat.DeckFeet;
            SaveBoatPilotPosition(pilot); // Snapshots are transient; checkpoint the accepted transform.
            DiscoverMapChunk(pilot);
            if (totalSeconds >= nextBoatSnapshot)
            {
                // Snapshots go out at most 20 times a second: rowing is broadcast to everyone,
                // while deck walking is sent only to the pilot.
                nextBoatSnapshot = totalSeconds + 1.0 / 20;
                if (pilot.Seated) BroadcastBoat();
                else SendBoat(pilot);
            }
        }
    }

    /// <summary>
    /// Does nothing unless c is the pilot; the skiff stays in the world, unoccupied.
    /// </summary>
    private void ReleaseBoat(Conn c, Vector3? exit = null)
    {
        if (boatPilot != c) return;
        boatPilot = null;
        boatInput = Vector2.Zero;
        c.Vehicle = Vehicle.None;
        c.Seated = false;
        BroadcastBoat(c, exit);
    }

    private static void SaveBoatPilotPosition(Conn c)
    {
        if (c.Idn == null) return;
        c.Idn.HasPos = true;
        c.Idn.PosX = c.Pos.X;
        c.Idn.PosY = c.Pos.Y;
        c.Idn.PosZ = c.Pos.Z;
    }

    /// <summary>
    /// Only joined, live peers that sent a Request get snapshots, and only the exiting connection
    /// receives the exit position.
    /// </summary>
    private void BroadcastBoat(Conn exiting = null, Vector3? exit = null)
    {
        foreach (Conn peer in conns.Values)
            if (peer.Alive && peer.Joined && peer.BoatReady) SendBoat(peer, peer == exiting ? exit : null);
    }

    /// <summary>
    /// Built per recipient: Riding and Standing are true only for the pilot, and with no skiff the
    /// position, yaw and deck offset take their default values.
    /// </summary>
    private void SendBoat(Conn c, Vector3? exit = null)
    {
        var state = new BoatSnapshot { Present = riverBoat != null, Occupied = boatPilot != null,
            Riding = c == boatPilot, Position = riverBoat?.Position ?? default,
            Yaw = riverBoat?.Yaw ?? 0, Exit = exit, Standing = c == boatPilot && !c.Seated, DeckOffset = riverBoat?.DeckOffset ?? default };
        Send(c, Net.Frame(w => { w.Write(Net.BoatState); state.Write(w); }));
    }
}
