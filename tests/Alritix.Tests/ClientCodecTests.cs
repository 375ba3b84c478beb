/*
 * Each test writes a value with a codec's writer, or writes raw fields by hand, and reads it back
 * through the matching reader from an in-memory stream. Then it compares the fields. Hand-built
 * bytes check that readers accept the shorter welcome of an old server. They also check that
 * readers throw InvalidDataException on counts, trailing bytes, URLs and names they refuse.
 * WriteServerMob lays out mob records the way the server does, so MobSnapshotCodec is checked
 * against bytes that no client writer produced. The cinema test first derives screen and room
 * geometry from a block selection, then round-trips it.
 */
using Alritix;
using Xunit;

/// <summary>Each codec the client reads with reads back what its writer wrote.</summary>
public class ClientCodecTests
{
    /// <summary>
    /// Runs the write callback into a fresh MemoryStream and returns a reader over the same bytes;
    /// every test gets its input this way.
    /// </summary>
    static BinaryReader Written(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        write(new BinaryWriter(stream));
        // Rewinds to the first written byte; without this the reader starts at the end of the
        // stream and its first read fails.
        stream.Position = 0;
        return new BinaryReader(stream);
    }

    [Fact]
    public void HandshakeReadsTheWelcomeOfNewAndOldServers()
    {
        var hello = HandshakeCodec.ReadHello(Written(w => HandshakeCodec.WriteHello(w, new HelloData("uid-1", "Alice", 3, 1, 4, 2, 812))));
        Assert.Equal(("uid-1", "Alice", 3, 1, 4, 2, 812), (hello.Uid, hello.Name, (int)hello.ColorIndex, hello.VersionMajor, hello.VersionMinor, hello.VersionPatch, hello.BlockTypeCount));

        var welcome = HandshakeCodec.ReadWelcome(Written(w => HandshakeCodec.WriteWelcome(w,
            new WelcomeData(7, 12.5, 1f, 70f, -2f, true, false, false, "world-1", fishing: true))));
        Assert.Equal((7, 12.5, 70f, true, false, false, "world-1"), (welcome.OwnerId, welcome.GameDay, welcome.SpawnY, welcome.ClaimsActive, welcome.TerritoryUi, welcome.SolidFloor, welcome.WorldId));
        // Only fishing is passed by name; the other three feature flags are left at their
        // defaults, and the test expects them to read back false.
        Assert.Equal((false, false, true, false), (welcome.HomeCompass, welcome.PulleyLifts, welcome.Fishing, welcome.ArchitectsChisel));

        // An old server stops after the spawn and the claims byte.
        var old = HandshakeCodec.ReadWelcome(Written(w => { w.Write(2); w.Write(1.0); w.Write(0f); w.Write(64f); w.Write(0f); w.Write(true); }));
        // The stream ends after owner, day, three spawn floats and the claims bool. The test
        // expects ReadWelcome to stop there rather than throw, giving TerritoryUi and SolidFloor
        // true and an empty world id.
        Assert.Equal((true, true, true, ""), (old.ClaimsActive, old.TerritoryUi, old.SolidFloor, old.WorldId));
    }

    [Fact]
    public void PlayerMovementAndStateReadBack()
    {
        var move = PlayerNetworkCodec.ReadMovement(Written(w => PlayerNetworkCodec.WriteMovement(w,
            new PlayerMovementData(1f, 2f, 3f, 90f, -10f, ItemType.IronSword, 2, true, true))));
        // The tuple leaves out the second and fifth floats, so only X, Z and yaw of the position
        // and view are checked.
        Assert.Equal((1f, 3f, 90f, ItemType.IronSword, (byte)2, true, true), (move.X, move.Z, move.Yaw, move.Held, move.Vehicle, move.Sneaking, move.Seated));

        var sent = new PlayerStateData { OwnerId = 4, X = 5f, Mode = GameMode.Creative, Name = "Bob", Uid = "uid-2", Held = ItemType.IronAxe,
            SleepPose = new BedSleepPose(new Vector3i(1, 64, -2), BlockType.Bedrock) };
        // Armor is an array the state object already holds, so a single slot can be set after the
        // initializer.
        sent.Armor[3] = ItemType.IronHelmet;
        var state = PlayerNetworkCodec.ReadState(Written(w => PlayerNetworkCodec.WriteState(w, sent)));
        Assert.Equal((4, 5f, GameMode.Creative, "Bob", "uid-2", ItemType.IronAxe, ItemType.IronHelmet), (state.OwnerId, state.X, state.Mode, state.Name, state.Uid, state.Held, state.Armor[3]));
        // The pose follows a shield byte written without a shield.
        Assert.False(state.ShieldEquipped);
        // SleepPose reads back as a nullable value; .Value throws if the reader left it empty, so
        // this line also checks that the pose survived.
        Assert.Equal(new Vector3i(1, 64, -2), state.SleepPose.Value.Cell);
    }

    [Fact]
    public void ChunkManifestRequestAndOwnershipReadBack()
    {
        var blocks = new ushort[ChunkNetworkCodec.BlockCount];
        blocks[5] = (ushort)BlockType.Stone;
        // Only index 5 differs from an all-air array, and the test expects that single block to
        // change the hash.
        ulong hash = ChunkNetworkCodec.HashBlocks(blocks);
        Assert.NotEqual(ChunkNetworkCodec.HashBlocks(new ushort[ChunkNetworkCodec.BlockCount]), hash);

        var manifest = ChunkNetworkCodec.ReadManifest(Written(w => ChunkNetworkCodec.WriteManifest(w, [new ChunkManifestEntry(3, -4, hash, 9, true)])));
        Assert.Equal((3, -4, hash, 9, true), (manifest[0].ChunkX, manifest[0].ChunkZ, manifest[0].BlockHash, manifest[0].Owner, manifest[0].Home));
        // The reader must return the requested cells in the order they were written, negative
        // coordinates included.
        Assert.Equal([(3, -4), (0, 1)], ChunkNetworkCodec.ReadRequest(Written(w => ChunkNetworkCodec.WriteRequest(w, [(3, -4), (0, 1)]))));
        var owner = ChunkNetworkCodec.ReadOwnership(Written(w => ChunkNetworkCodec.WriteOwnership(w, new ChunkOwnershipData(-1, 2, -1, false))));
        Assert.Equal((-1, 2, -1, false), (owner.ChunkX, owner.ChunkZ, owner.Owner, owner.Home));
        // The stream holds only the count. An InvalidDataException, rather than an end-of-stream
        // error, shows that the reader rejects a count above MaxManifestEntries before it reads
        // any entry.
        Assert.Throws<InvalidDataException>(() => ChunkNetworkCodec.ReadManifest(Written(w => w.Write(ChunkNetworkCodec.MaxManifestEntries + 1))));
    }

    [Fact]
    public void BlockChangesAndDropPilesReadBack()
    {
        var water = new FluidState(3, FluidDirection.Down);
        var changes = BlockChangeCodec.ReadBatch(Written(w => BlockChangeCodec.WriteBatch(w,
            [new BlockChange(1, -64, 2, BlockType.Stone), new BlockChange(-5, 62, 7, BlockType.Water, water)])));
        Assert.Equal((1, -64, 2, BlockType.Stone), (changes[0].X, changes[0].Y, changes[0].Z, changes[0].Type));
        Assert.Equal((BlockType.Water, 3, FluidDirection.Down), (changes[1].Type, changes[1].Fluid.Level, changes[1].Fluid.Direction));
        // A negative batch count is rejected from the count alone, as with the manifest limit.
        Assert.Throws<InvalidDataException>(() => BlockChangeCodec.ReadBatch(Written(w => w.Write(-1))));

        var counts = new int[Items.Count];
        counts[(int)ItemType.IronIngot] = 5;
        var pile = DropPileCodec.Read(Written(w => DropPileCodec.Write(w, new DropPileSnapshot(11, 1f, 65f, -3f, counts))));
        Assert.Equal((11, 65f, 5), (pile.Id, pile.Y, pile.Counts[(int)ItemType.IronIngot]));
        // The reader may return fewer counts than Items.Count. The test accepts a shorter array as
        // long as it matches the start of what was sent, and the range would throw if the read
        // array were longer.
        Assert.Equal(counts[..pile.Counts.Length], pile.Counts);
    }

    [Fact]
    public void SettlementsAndModOffersReadBack()
    {
        var village = new Settlement { Id = 2, Kind = (SettlementKind)1, ChunkX = 4, ChunkZ = -6, Name = "Greenrow", DiscoveryHint = "east" };
        village.Npcs.Add(new SettlementNpc { Name = "Ada", Role = "smith", Pos = new SettlementPosition(1f, 70f, 2f) });
        var settlements = SettlementCodec.Read(Written(w => SettlementCodec.Write(w, [village])));
        Assert.Equal((2, (SettlementKind)1, "Greenrow", 4, -6, "east"), (settlements[0].Id, settlements[0].Kind, settlements[0].Name, settlements[0].ChunkX, settlements[0].ChunkZ, settlements[0].DiscoveryHint));
        Assert.Equal(("Ada", "smith", 70f), (settlements[0].Npcs[0].Name, settlements[0].Npcs[0].Role, settlements[0].Npcs[0].Pos.Y));

        var offer = new ClientModOffer("Carity", "carity-hud", "Carity HUD", "1.2.0", "https://mods.example/carity.zip", new string('a', 64), "linux-x64");
        // The offer read back must equal the one sent, field by field, since it is a new object.
        Assert.Equal([offer], ClientModCodec.ReadOffers(Written(w => ClientModCodec.WriteOffers(w, [offer]))));
        // These fields repeat the valid offer one by one, except that the URL starts with http
        // instead of https. The reader must refuse that URL even though every other field is the
        // same.
        Assert.Throws<InvalidDataException>(() => ClientModCodec.ReadOffers(Written(w => { w.Write(1); w.Write("Carity"); w.Write("carity-hud"); w.Write("Carity HUD"); w.Write("1.2.0"); w.Write("http://mods.example/carity.zip"); w.Write(new string('a', 64)); w.Write("linux-x64"); })));
        var (channel, payload) = ClientModCodec.ReadMessage(Written(w => ClientModCodec.WriteMessage(w, "carity.chat", [1, 2, 3])));
        Assert.Equal("carity.chat", channel);
        Assert.Equal([1, 2, 3], payload);
    }

    /// <summary>
    /// One record as NetServer.WriteMobSnapshot writes it: 13 flag bytes, then the generation
    /// byte (an NPC's face) and the NPC byte, 47 bytes for every mob.
    /// </summary>
    static void WriteServerMob(BinaryWriter w, int id, MobSpecies species, bool attacking, bool saddled, bool npc, byte generation)
    {
        // Id, three position floats and yaw, 20 bytes; the test reads the second float back as Y.
        w.Write(id); w.Write(1f); w.Write(65f); w.Write(-2f); w.Write(180f);
        w.Write((ushort)ItemType.IronSword);
        w.Write((byte)1);
        w.Write((byte)species);
        // Health and max health, read back as 15 and 20.
        w.Write(15); w.Write(20);
        // Flag 4 and flag 11 are the ones the test reads back as Attacking and Saddled; every
        // other flag byte is 0.
        for (int flag = 0; flag < 13; flag++)
            w.Write((byte)((flag == 4 && attacking) || (flag == 11 && saddled) ? 1 : 0));
        w.Write(generation);
        w.Write((byte)(npc ? 1 : 0));
    }

    [Fact]
    public void MobSnapshotReadsTheServersRecords()
    {
        var mobs = MobSnapshotCodec.ReadList(Written(w =>
        {
            // Record count first; two records follow, the second an NPC with a nonzero generation
            // byte.
            w.Write(2);
            WriteServerMob(w, 8, MobSpecies.Pig, attacking: true, saddled: true, npc: false, generation: 0);
            WriteServerMob(w, 9, MobSpecies.Wayfarer, attacking: false, saddled: false, npc: true, generation: 7);
        }));
        Assert.Equal((8, MobSpecies.Pig, 65f, ItemType.IronSword, true, 15, 20), (mobs[0].Id, mobs[0].Species, mobs[0].Y, mobs[0].Held, mobs[0].Burning, mobs[0].Health, mobs[0].MaxHealth));
        Assert.Equal((true, true, false, false), (mobs[0].Attacking, mobs[0].Saddled, mobs[0].Drawing, mobs[0].IsNpc));
        Assert.Equal((9, true, false), (mobs[1].Id, mobs[1].IsNpc, mobs[1].Attacking));
        // One valid record followed by a single extra byte must be refused, so the reader checks
        // that nothing is left after the counted records.
        Assert.Throws<InvalidDataException>(() => MobSnapshotCodec.ReadList(Written(w => { w.Write(1); WriteServerMob(w, 1, MobSpecies.Cow, false, false, false, 0); w.Write((byte)0); })));
    }

    [Fact]
    public void WorldweaverAgentMessagesReadBack()
    {
        var job = WorldweaverCodec.ReadJob(Written(w => WorldweaverCodec.WriteJob(w, new WorldweaverJob(42, -7, 3, -1, 256, 1, WorldweaverCodec.CurrentModelRevision))));
        // JobId and Seed are compared as 42UL and -7L, so both travel as 64-bit values; TileZ -1
        // checks a negative tile index.
        Assert.Equal((42UL, -7L, 3, -1, 256, 1, WorldweaverCodec.CurrentModelRevision), (job.JobId, job.Seed, job.TileX, job.TileZ, job.TileSize, job.TileSchema, job.ModelRevision));
        var result = WorldweaverCodec.ReadResult(Written(w => WorldweaverCodec.WriteResult(w, new WorldweaverResult(42, [9, 8, 7]))));
        Assert.Equal(42UL, result.JobId);
        Assert.Equal([9, 8, 7], result.TileEnvelope);
        var hello = WorldweaverCodec.ReadAgentHello(Written(w => WorldweaverCodec.WriteAgentHello(w, new WorldweaverAgentHello("ticket", "nonce", "agent-1", 2, "rev", 256))));
        Assert.Equal(("ticket", "nonce", "agent-1", 2, "rev", 256), (hello.Ticket, hello.Nonce, hello.InstanceId, hello.ProtocolVersion, hello.ModelRevision, hello.MaxTileSize));
        var challenge = WorldweaverCodec.ReadAgentChallenge(Written(w => WorldweaverCodec.WriteAgentChallenge(w, new WorldweaverAgentChallenge("server", "nonce", 8))));
        Assert.Equal(("server", "nonce", 8), (challenge.ServerId, challenge.Nonce, challenge.WorldScale));
        var welcome = WorldweaverCodec.ReadAgentWelcome(Written(w => WorldweaverCodec.WriteAgentWelcome(w, new WorldweaverAgentWelcome("tag:alice", "Alice", 10, 2))));
        Assert.Equal(("tag:alice", "Alice", 10, 2), (welcome.Uid, welcome.Name, welcome.Points, welcome.RewardPerTile));
        var reward = WorldweaverCodec.ReadReward(Written(w => WorldweaverCodec.WriteReward(w, new WorldweaverReward(42, 3, -1, 2, 12, "thanks"))));
        Assert.Equal((42UL, 3, -1, 2, 12, "thanks"), (reward.JobId, reward.TileX, reward.TileZ, reward.AwardedPoints, reward.TotalPoints, reward.Message));
        var capability = WorldweaverCodec.ReadCapability(Written(w => WorldweaverCodec.WriteCapability(w, new WorldweaverCapability(true, 2, "rev", 256))));
        Assert.Equal((true, 2, "rev", 256), (capability.Enabled, capability.ProtocolVersion, capability.ModelRevision, capability.MaxTileSize));
    }

    [Fact]
    public void CinemaScreensFromASelectionReadBack()
    {
        var selection = new WorldEditSession { Pos1 = new Vector3i(10, 64, 20), Pos2 = new Vector3i(10, 67, 25) };
        var screen = new CinemaStateData { Name = "Main", FileName = "film.mp4", Volume = 80, Playing = true, PositionMilliseconds = 1234 };
        // The selection is one block thick in x and spans y 64 to 67 and z 20 to 25; the two float
        // arguments are 12 and 0.
        Assert.True(CinemaCodec.SetScreen(screen, selection, 12f, 0f, out string error), error);
        // Width 6 and Height 4 count blocks inclusively (20 to 25, 64 to 67). CenterZ 23 is 20 +
        // 6/2 and CenterY 66 is 64 + 4/2. CenterX 11.01 sits 0.01 past x = 11, the far face of the
        // block column at x = 10.
        Assert.Equal((11.01f, 66f, 23f, 6f, 4f, 90f), (screen.CenterX, screen.CenterY, screen.CenterZ, screen.Width, screen.Height, screen.YawDegrees));
        // A selection one block high and 4 by 4 across, lying flat, is refused as a screen.
        Assert.False(CinemaCodec.SetScreen(screen, new WorldEditSession { Pos1 = new Vector3i(0, 64, 0), Pos2 = new Vector3i(3, 64, 3) }, 0f, 0f, out _));
        Assert.True(CinemaCodec.SetRoom(screen, new WorldEditSession { Pos1 = new Vector3i(0, 60, 0), Pos2 = new Vector3i(9, 70, 9) }));

        var screens = CinemaCodec.ReadScreens(Written(w => CinemaCodec.WriteScreens(w, [screen])));
        var read = screens[0];
        Assert.Equal(("Main", "film.mp4", 80, true, 1234L, 11.01f, 90f), (read.Name, read.FileName, read.Volume, read.Playing, read.PositionMilliseconds, read.CenterX, read.YawDegrees));
        // Room maxima are one past the selected blocks: x 9 gives 10 and y 70 gives 71, while the
        // minima stay 0 and 60.
        Assert.Equal((true, 0f, 60f, 10f, 71f), (read.HasRoom, read.RoomMinX, read.RoomMinY, read.RoomMaxX, read.RoomMaxY));
        screen.Name = "bad name";
        // Both WriteScreens and ReadScreens run inside the lambda, so the test only shows that a
        // name with a space fails the round trip with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => CinemaCodec.ReadScreens(Written(w => CinemaCodec.WriteScreens(w, [screen]))));
    }
}
