/*
 * Three end-to-end tests against the server process and the account service. The first pings the
 * Minecraft Java status port and checks a reply themed by status.json. The second checks that an
 * unknown server is refused, and the third needs two matching Worldweaver tiles before one is
 * cached and the waiting player joins. The Minecraft side is written by hand with VarInt helpers
 * and a PNG builder. Agent authenticates over the game protocol and then reads frames by type.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Alritix;
using Xunit;

public class MinecraftStatusTests
{
    [Fact]
    public void AServerListPingAnswersWithTheOnlineCountThemedByStatusJson()
    {
        using var accounts = JoinClient.StartAccountService();
        string directory = Directory.CreateTempSubdirectory("alritix-server-").FullName;
        int statusPort = ServerProcess.FreePort();
        // status.json fills {online}, {max} and {version} and names icon.png as the source of the
        // favicon.
        File.WriteAllText(Path.Combine(directory, "server.cfg"), $"minecraftStatusPort={statusPort}\n");
        File.WriteAllText(Path.Combine(directory, "status.json"),
            """{"icon": "icon.png", "messages": [[{"text": "{online} of {max} online", "color": "gold"}]], "hover": ["Alritix {version}"]}""");
        File.WriteAllBytes(Path.Combine(directory, "icon.png"), Png64());
        using var server = ServerProcess.StartServer(directory, JoinClient.ServerEnvironment(accounts));
        string certificate = server.WaitFor("Server certificate SHA-256: ").Split(": ")[1].Trim();
        server.WaitFor("Minecraft Java status endpoint on TCP port " + statusPort);
        server.WaitFor(@"server v1\.15\.0 on port " + server.Port);
        using var player = new JoinClient(server, accounts, certificate);
        // Awaiting Welcome ensures the player counts as online before the ping, so online must
        // read 1.
        player.WaitForFrame(Net.Welcome);

        using var status = JsonDocument.Parse(Ping(statusPort));
        var players = status.RootElement.GetProperty("players");
        Assert.Equal((1, 20), (players.GetProperty("online").GetInt32(), players.GetProperty("max").GetInt32()));
        Assert.Equal("Alritix 1.15.0", players.GetProperty("sample")[0].GetProperty("name").GetString());
        Assert.Equal("1 of 20 online", status.RootElement.GetProperty("description").GetProperty("extra")[0].GetProperty("text").GetString());
        Assert.StartsWith("data:image/png;base64,", status.RootElement.GetProperty("favicon").GetString());
    }

    /// <summary>Minecraft Java handshake (next state 1) and status request; returns the JSON of the reply.</summary>
    static string Ping(int port)
    {
        using var tcp = new TcpClient("127.0.0.1", port);
        var stream = tcp.GetStream();
        var handshake = new MemoryStream();
        // The handshake body is packet id 0, VarInt 770, the host name preceded by its length 9,
        // the port as two big-endian bytes, and next state 1.
        handshake.WriteByte(0); WriteVarInt(handshake, 770); WriteVarInt(handshake, 9); handshake.Write("localhost"u8);
        handshake.WriteByte((byte)(port >> 8)); handshake.WriteByte((byte)port); handshake.WriteByte(1);
        // Each packet is sent as a VarInt length and then its bytes. The second packet is the
        // one-byte status request, id 0.
        foreach (byte[] packet in new[] { handshake.ToArray(), new byte[] { 0 } })
        {
            WriteVarInt(stream, packet.Length);
            stream.Write(packet);
        }
        // The reply is a VarInt length, packet id 0, a VarInt string length, and that many UTF-8
        // bytes of JSON.
        var reply = new byte[ReadVarInt(stream)];
        stream.ReadExactly(reply);
        var body = new MemoryStream(reply);
        Assert.Equal(0, body.ReadByte());
        int length = ReadVarInt(body);
        return Encoding.UTF8.GetString(reply, (int)body.Position, length);
    }

    static void WriteVarInt(Stream stream, int value)
    {
        // Writes seven bits per byte, low bits first, with the high bit set while more bytes
        // follow: 300 becomes 0xAC, 0x02.
        for (; value >= 0x80; value >>= 7) stream.WriteByte((byte)(value | 0x80));
        stream.WriteByte((byte)value);
    }

    static int ReadVarInt(Stream stream)
    {
        int value = 0;
        // data starts at 0x80, so the first byte is always read. Each byte adds its low seven bits
        // at the next shift, so 0xAC, 0x02 gives 44 + (2 << 7) = 300.
        for (int shift = 0, data = 0x80; (data & 0x80) != 0; shift += 7)
            value |= ((data = stream.ReadByte()) & 0x7f) << shift;
        return value;
    }

    /// <summary>A plain 64 x 64 RGB PNG, as a status icon must be.</summary>
    static byte[] Png64()
    {
        var png = new MemoryStream();
        // The eight-byte PNG signature comes first. Each chunk is then a big-endian length, its
        // type and data, and a CRC over type and data.
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
            png.Write(BigEndian((uint)data.Length));
            png.Write(typed);
            uint crc = 0xffffffff;
            // Bitwise CRC-32 with the reflected polynomial 0xedb88320, started from all ones and
            // inverted at the end, as PNG requires.
            foreach (byte b in typed) { crc ^= b; for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0u : 0xedb88320u); }
            png.Write(BigEndian(~crc));
        }
        // IHDR sets width and height to 64, bit depth 8 and colour type 2 (RGB), with compression,
        // filter and interlace all 0.
        Chunk("IHDR", [.. BigEndian(64), .. BigEndian(64), 8, 2, 0, 0, 0]);
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
            for (int row = 0; row < 64; row++) { zlib.WriteByte(0); zlib.Write(new byte[64 * 3]); }
        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}

public class ServerAuthorizationTests
{
    [Fact]
    public void AnUnknownServerIsRefusedAtStartAndExitsWithOne()
    {
        using var accounts = JoinClient.StartAccountService();
        // The account service does not know this server id, so the server must print the failure
        // and exit with 1.
        using var server = ServerProcess.StartServer(environment: new()
        {
            ["REQUIRE_AUTHORIZATION"] = "on", ["AUTHORIZATION_URL"] = JoinClient.Url(accounts),
            ["SERVER_ID"] = "unknown-server", ["SERVER_KEY"] = "local-server-key",
        });
        server.WaitFor("Server authorization failed: Unknown server id or key.");
        Assert.Equal(1, server.WaitForExit());
    }
}

public class WorldweaverQuorumTests
{
    [Fact]
    public void TwoAgentsWithMatchingTilesGetItAcceptedCachedAndRewardedAndTheWaitingPlayerJoins()
    {
        using var accounts = JoinClient.StartAccountService("""
            {"servers": {"local-server": "local-server-key"},
             "accounts": [{"username": "alice"}, {"username": "bob"}, {"username": "carol"}]}
            """);
        string directory = Directory.CreateTempSubdirectory("alritix-server-").FullName;
        // worldweaverQuorum=2 is what makes alice's tile wait for a second, independent
        // contributor below.
        File.WriteAllText(Path.Combine(directory, "server.cfg"), "generator=diffusion\nworldweaverPreloadChunksAcross=1\nworldweaverQuorum=2\n");
        string cache = Path.Combine(directory, "tiles");
        var environment = JoinClient.ServerEnvironment(accounts);
        foreach (var (key, value) in new Dictionary<string, string> { ["REQUIRE_AUTHORIZATION"] = "on", ["AUTHORIZATION_URL"] = JoinClient.Url(accounts),
            ["SERVER_ID"] = "local-server", ["SERVER_KEY"] = "local-server-key", ["WORLDWEAVER_CACHE"] = cache })
            environment[key] = value;
        using var server = ServerProcess.StartServer(directory, environment);
        string certificate = server.WaitFor("Server certificate SHA-256: ").Split(": ")[1].Trim();
        server.WaitFor("Server authorization approved: local-server");
        server.WaitFor(@"server v1\.15\.0 on port " + server.Port);
        using var player = new JoinClient(server, accounts, certificate);
        // The player is held with this message, and its Welcome frame is awaited only after the
        // tile is accepted.
        player.WaitForMessage("Waiting for Worldweaver contributors");

        using var alice = new Agent(server, accounts, "alice");
        using var carol = new Agent(server, accounts, "carol");
        var job = alice.Job();
        Assert.Equal((0, 0), (job.TileX, job.TileZ));
        Assert.Equal(job.JobId, carol.Job().JobId);
        // Alice and carol receive the same job. Carol's different elevation conflicts with alice's
        // tile, so no .edt file may be cached yet.
        byte[] tile = Tile(job, elevation: 90);
        alice.Submit(job, tile);
        alice.WaitForMessage("waiting for an independent contributor");
        carol.Submit(job, Tile(job, elevation: 40));
        carol.WaitForMessage("conflicts with another contributor");
        Assert.False(Directory.Exists(cache) && Directory.EnumerateFiles(cache, "*.edt", SearchOption.AllDirectories).Any());

        using var bob = new Agent(server, accounts, "bob");
        // Bob's tile is built from the same job and elevation as alice's, which completes the
        // quorum. The cached file must equal that tile.
        bob.Submit(bob.Job(), Tile(job, elevation: 90));
        server.WaitFor(@"Worldweaver accepted tile \(0,0\)");
        Assert.Equal(tile, File.ReadAllBytes(new AuthoritativeTerrainTileCache(cache).PathFor(job.Seed, 0, 0, job.ModelRevision)));
        // Alice and bob, the two agreeing contributors, must each get 25 points for this job.
        foreach (var contributor in new[] { alice, bob })
        {
            var reward = WorldweaverCodec.ReadReward(contributor.Next(Net.WorldweaverReward));
            Assert.Equal((job.JobId, 25, 25), (reward.JobId, reward.AwardedPoints, reward.TotalPoints));
        }
        Assert.NotNull(player.WaitForFrame(Net.Welcome, seconds: 60));
    }

    /// <summary>A tile envelope as a contributor returns it: header, SHA-256 of the zlib body, five channels of one value each.</summary>
    static byte[] Tile(WorldweaverJob job, short elevation)
    {
        // Writes five channels in order, the elevation and then four fixed values, each TileSize²
        // times as little-endian shorts in one zlib stream. The stream is closed before body is
        // read.
        var body = new MemoryStream();
        using (var zlib = new BinaryWriter(new ZLibStream(body, CompressionLevel.Fastest, leaveOpen: true)))
            foreach (short value in new short[] { elevation, 150, 30, 800, 1000 })
                for (int cell = 0; cell < job.TileSize * job.TileSize; cell++) zlib.Write(value);
        byte[] compressed = body.ToArray();
        var envelope = new MemoryStream();
        using var writer = new BinaryWriter(envelope);
        // The envelope is an eight-byte tag, then schema, seed, tile x and z, the size twice,
        // model revision, compressed length, SHA-256 of the compressed bytes, and those bytes.
        writer.Write("ELIODIF1"u8);
        writer.Write(job.TileSchema); writer.Write(job.Seed); writer.Write(job.TileX); writer.Write(job.TileZ);
        writer.Write(job.TileSize); writer.Write(job.TileSize); writer.Write(job.ModelRevision);
        writer.Write(compressed.Length); writer.Write(SHA256.HashData(compressed)); writer.Write(compressed);
        writer.Flush();
        return envelope.ToArray();
    }

    /// <summary>A standalone Worldweaver agent: challenge (79 -> 80), agent ticket from the stand-in, hello (81 -> 82).</summary>
    sealed class Agent : IDisposable
    {
        readonly TcpClient tcp;
        readonly Stream stream;

        public Agent(ServerProcess server, ServerProcess accounts, string username)
        {
            // A 30 s receive timeout stops a frame that never arrives from hanging the test.
            tcp = new TcpClient("127.0.0.1", server.Port) { ReceiveTimeout = 30000 };
            stream = tcp.GetStream();
            Send(Net.WorldweaverAgentChallengeRequest, _ => { });
            var challenge = WorldweaverCodec.ReadAgentChallenge(Next(Net.WorldweaverAgentChallenge));
            using var http = new HttpClient();
            // The account service turns username, server id and challenge nonce into a ticket,
            // which the hello returns along with the same nonce.
            var reply = http.PostAsync(JoinClient.Url(accounts) + "/stub/agent-tickets", new StringContent(JsonSerializer.Serialize(
                new { username, serverId = challenge.ServerId, nonce = challenge.Nonce }), Encoding.UTF8, "application/json")).Result;
            string ticket = reply.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
            Send(Net.WorldweaverAgentHello, w => WorldweaverCodec.WriteAgentHello(w, new WorldweaverAgentHello(ticket, challenge.Nonce,
                username + "-agent", WorldweaverCodec.ProtocolVersion, WorldweaverCodec.ModelRevisionForWorldScale(challenge.WorldScale), 256)));
            Assert.Equal("tag:" + username, WorldweaverCodec.ReadAgentWelcome(Next(Net.WorldweaverAgentWelcome)).Uid);
        }

        public WorldweaverJob Job() => WorldweaverCodec.ReadJob(Next(Net.WorldweaverJob));

        public void Submit(WorldweaverJob job, byte[] tile) =>
            Send(Net.WorldweaverResult, w => WorldweaverCodec.WriteResult(w, new WorldweaverResult(job.JobId, tile)));

        public void WaitForMessage(string text)
        {
            // Every server message read before the matching one is consumed and lost, as are
            // frames of other types that Next skips.
            while (!Next(Net.ServerMsg).ReadString().Contains(text)) { }
        }

        void Send(byte type, Action<BinaryWriter> write) => stream.Write(Net.Frame(w => { w.Write(type); write(w); }));

        /// <summary>Skips frames of other types (server messages, kicks end the read) and returns a reader past the type byte.</summary>
        public BinaryReader Next(byte type)
        {
            // Accepts frames up to 16 MiB; a null frame means the connection has closed.
            for (byte[] frame; (frame = Net.ReadFrame(stream, 16 * 1024 * 1024)) != null;)
                if (frame[0] == type) return new BinaryReader(new MemoryStream(frame, 1, frame.Length - 1));
                else if (frame[0] == Net.Kick) throw new InvalidOperationException("Kicked: " + ConnectionControlCodec.ReadText(new BinaryReader(new MemoryStream(frame, 1, frame.Length - 1))));
            throw new EndOfStreamException($"Closed before a frame of type {type}.");
        }

        public void Dispose() => tcp.Dispose();
    }
}
