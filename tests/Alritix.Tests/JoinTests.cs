/*
 * Joins real server and account-service processes through JoinClient. JoinedServer starts the
 * account service, then a server that redeems join tickets with it, reads the certificate hash the
 * server prints and waits for its listening line. JoinTests share one such server, so their
 * clients may meet players from other tests; the persistence and combat tests start their own
 * where being first or restarting in one folder matters.
 */
using Alritix;
using Xunit;

/// <summary>One server and one account-service stand-in for the join tests (each start costs seconds).</summary>
public sealed class JoinedServer : IDisposable
{
    internal readonly ServerProcess AccountService, Server;
    internal readonly string CertificateHash;

    public JoinedServer()
    {
        AccountService = JoinClient.StartAccountService();
        Server = ServerProcess.StartServer(environment: JoinClient.ServerEnvironment(AccountService));
        // WaitFor returns the matching line; the text after ': ' is the hash every client pins the
        // certificate to.
        CertificateHash = Server.WaitFor("Server certificate SHA-256: ").Split(": ")[1].Trim();
        Server.WaitFor(@"server v1\.15\.0 on port " + Server.Port);
    }

    /// <summary>
    /// Each call opens a new connection with a fresh random product user id, so every client is a
    /// new player.
    /// </summary>
    internal JoinClient Join(Func<string, string> bindingForTicket = null) => new(Server, AccountService, CertificateHash, bindingForTicket);

    /// <summary>Joins a client and waits for its Welcome.</summary>
    internal JoinClient Joined()
    {
        var client = Join();
        // Null here means the server closed the connection before sending Welcome.
        Assert.NotNull(client.WaitForFrame(Net.Welcome));
        return client;
    }

    public void Dispose()
    {
        Server.Dispose();
        AccountService.Dispose();
    }
}

/// <summary>
/// xUnit builds one JoinedServer for this class and hands it to every test in it.
/// </summary>
public class JoinTests : IClassFixture<JoinedServer>
{
    readonly JoinedServer fixture;
    public JoinTests(JoinedServer fixture) => this.fixture = fixture;

    [Fact]
    public void AClientJoinsThroughTlsWithATicketAndGetsItsWelcomeInventoryAndAChunk()
    {
        using var client = fixture.Join();
        var welcome = HandshakeCodec.ReadWelcome(client.WaitForFrame(Net.Welcome));
        Assert.True(welcome.OwnerId >= 0);
        Assert.True(PlayerResourceCodec.ReadInventory(client.WaitForFrame(Net.SetInventory)).Length >= 361);
        var chunk = ChunkNetworkCodec.ReadChunk(client.WaitForFrame(Net.AddChunk));
        // The first chunk sent holds the spawn: a spawn X of 20.5 floors 20.5 / 16 to chunk 1, and
        // -0.5 floors to -1.
        Assert.Equal(((int)MathF.Floor(welcome.SpawnX / 16), (int)MathF.Floor(welcome.SpawnZ / 16)), (chunk.ChunkX, chunk.ChunkZ));
        // The mob list a joined client receives reads with the library's codec.
        Assert.NotNull(MobSnapshotCodec.ReadList(client.WaitForFrame(Net.MobList)));
    }

    [Fact]
    public void ABlockPlacedByOneClientIsBroadcastToASecondJoinedClient()
    {
        using var placer = fixture.Joined();
        using var watcher = fixture.Joined();
        placer.Edit(3, 120, 3, BlockType.Stone);
        // The match skips SetBlock frames from other edits on the shared server; those stay
        // queued.
        var change = BlockChangeCodec.Read(watcher.WaitForFrame(Net.SetBlock, r => BlockChangeCodec.Read(r).Y == 120));
        Assert.Equal((3, 120, 3, BlockType.Stone), (change.X, change.Y, change.Z, change.Type));
    }

    [Fact]
    public void APlayerWithoutTheNodeIsRefusedAnAdminCommand()
    {
        // Whoever joined first is admin; the second of two is a plain player.
        using var first = fixture.Joined();
        // Joining second in this test keeps this client from being the first even on a fresh
        // server.
        using var player = fixture.Joined();
        player.Send(Net.Command, w => w.Write("/gamemode creative"));
        Assert.Equal("You don't have permission to use /gamemode.", player.WaitForMessage("permission"));
    }

    [Fact]
    public void ATicketIssuedForAnotherBindingIsRefused()
    {
        // The binding is the 64 hex digits of the certificate's SHA-256 hash followed by the hex
        // nonce; zeroing the nonce part yields a ticket for another binding, so the server closes
        // without a Welcome.
        using var client = fixture.Join(binding => binding[..64] + new string('0', 64));
        Assert.Null(client.WaitForFrame(Net.Welcome));
    }
}

public class JoinPersistenceTests
{
    [Fact]
    public void TheFirstPlayerIsAdminAndAPlacedBlockOutlastsAQuitAndANewStartInTheSameFolder()
    {
        using var accountService = JoinClient.StartAccountService();
        string directory, productUserId;
        using (var server = ServerProcess.StartServer(environment: JoinClient.ServerEnvironment(accountService)))
        {
            directory = server.Directory;
            string hash = server.WaitFor("Server certificate SHA-256: ").Split(": ")[1].Trim();
            server.WaitFor(@"server v1\.15\.0 on port ");
            using var first = new JoinClient(server, accountService, hash);
            productUserId = first.ProductUserId;
            // Frames are taken by type, so AdminAccess can be read before Welcome whatever order
            // they arrived in.
            Assert.True(first.WaitForFrame(Net.AdminAccess).ReadBoolean());
            first.WaitForFrame(Net.Welcome);
            first.Edit(9, 100, 9, BlockType.Stone);
            // Waiting for the SetBlock means the edit was applied before the quit.
            first.WaitForFrame(Net.SetBlock);
            server.Type("quit");
            Assert.Equal(0, server.WaitForExit());
        }
        using (var server = ServerProcess.StartServer(directory, JoinClient.ServerEnvironment(accountService)))
        {
            string hash = server.WaitFor("Server certificate SHA-256: ").Split(": ")[1].Trim();
            server.WaitFor(@"server v1\.15\.0 on port ");
            // Rejoins with the first client's product user id.
            using var again = new JoinClient(server, accountService, hash, productUserId: productUserId);
            var chunk = ChunkNetworkCodec.ReadChunk(again.WaitForFrame(Net.AddChunk, r => ChunkNetworkCodec.ReadChunk(r) is { ChunkX: 0, ChunkZ: 0 }));
            // The chunk array is indexed ((y - MinY) * 16 + z) * 16 + x, here with x = z = 9 and y
            // = 100; BlockOf takes the block type out of the stored value.
            Assert.Equal(BlockType.Stone, FluidState.BlockOf(chunk.Blocks[((100 - VoxelDimensions.MinY) * 16 + 9) * 16 + 9]));
            using var second = new JoinClient(server, accountService, hash);
            Assert.False(second.WaitForFrame(Net.AdminAccess).ReadBoolean());
            server.Type("quit");
            Assert.Equal(0, server.WaitForExit());
        }
        // A save cut off partway is kept aside before the next save replaces it.
        string save = Path.Combine(directory, "world.sav");
        // The save is cut to its first half.
        byte[] whole = File.ReadAllBytes(save), cut = whole[..(whole.Length / 2)];
        File.WriteAllBytes(save, cut);
        using (var server = ServerProcess.StartServer(directory, JoinClient.ServerEnvironment(accountService)))
        {
            server.WaitFor("Load failed");
            server.Type("quit");
            Assert.Equal(0, server.WaitForExit());
        }
        Assert.Equal(cut, File.ReadAllBytes(save + ".failed.bak"));
    }
}

public class CombatTests
{
    [Fact]
    public void AMobHitOnTheFirstPlayersArmourWearsIt()
    {
        // A server of its own, so this player is the first to connect.
        using var server = new JoinedServer();
        using var player = server.Joined();
        player.Send(Net.ArmorSync, w => PlayerResourceCodec.WriteArmor(w, [ItemType.IronHelmet, ItemType.IronChestplate, ItemType.IronLeggings, ItemType.IronBoots]));
        player.Send(Net.Command, w => w.Write("/spawn zombie"));
        player.WaitForMessage("Spawned");
        // The join sends unworn armour; a hit sends wear.
        Assert.NotNull(player.WaitForFrame(Net.ArmorWear, r => PlayerResourceCodec.ReadInventory(r).Any(wear => wear > 0)));
    }

    [Fact]
    public void AMountainEagleWarnsTheFirstPlayerToConnect()
    {
        // The search scans an 8-block grid, x from -256 to 248 and z from -256 to 240, for a
        // mountain-biome column with surface at least 90, keeping the one nearest the origin.
        var profile = new TerrainProfile(1337);
        (int x, int z) mountain = Enumerable.Range(0, 4000).Select(i => (x: i % 64 * 8 - 256, z: i / 64 * 8 - 256))
            .Where(c => profile.SampleAt(c.x, c.z, World.WaterLevel) is var s && TerrainProfile.IsMountainBiome(s.Biome) && s.SurfaceHeight >= 90)
            .MinBy(c => c.x * c.x + c.z * c.z);
        // A server of its own, so this player is the first to connect.
        using var server = new JoinedServer();
        using var player = server.Joined();
        player.Send(Net.Command, w => w.Write($"/tp {mountain.x} {profile.SampleAt(mountain.x, mountain.z, World.WaterLevel).SurfaceHeight + 1} {mountain.z}"));
        // The eagle patrols from a nest near the mountain; meeting it under its path is what a player does.
        MobSnapshot eagle = default;
        // The match records the eagle while checking each MobList; lists without one stay queued,
        // so eagle holds the matched list's eagle.
        player.WaitForFrame(Net.MobList, r => (eagle = MobSnapshotCodec.ReadList(r).FirstOrDefault(m => m.Species == MobSpecies.MountainEagle)).Species == MobSpecies.MountainEagle);
        // Then 20 blocks under it, coordinates rounded to whole numbers.
        player.Send(Net.Command, w => w.Write($"/tp {eagle.X:0} {eagle.Y - 20:0} {eagle.Z:0}"));
        Assert.NotNull(player.WaitForFrame(Net.EagleWarning));
    }
}
