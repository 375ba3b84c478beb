/*
 * Defines the one-byte message codes that both ends use to tag payloads, plus the length framing
 * around them. Frame runs a caller's write delegate into a memory buffer and prepends the body
 * length. ReadFrame does the reverse on a blocking stream: it reads the 4-byte prefix, validates
 * it, then reads exactly that many bytes. ReadFully loops because one Stream.Read may return fewer
 * bytes than asked for. Any end of stream, read exception or out-of-range length makes ReadFrame
 * return null, so callers get one signal for a broken or finished connection.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Alritix;

/// <summary>Wire protocol: LE-framed messages, writers shared by server and clients.</summary>
public static class Net {
    /// <summary>
    /// This is an int, unlike the byte codes, so -1 can never equal any one-byte message code.
    /// </summary>
    public const int ChestSnapshot = -1;

    /// <summary>Default TCP port when the server address contains no explicit port.</summary>
    public const int DefaultPort = 25599;

    // client -> server
    public const byte Hello = 1, Move = 2, Edit = 3, SetMode = 4, Chat = 5,
        Attack = 6, Hurt = 7, Command = 8, AttackMob = 9, InvSync = 24,
        OpenChest = 28, ChestMove = 29, ShootArrow = 30, EatFood = 34;
    // server -> client
    public const byte Welcome = 10, AddChunk = 11, SetBlock = 12,
        PlayerState = 13, PlayerLeft = 14, Owner = 15, Day = 16,
        Unload = 17, ChatMsg = 18, Health = 19, Death = 20,
        ServerMsg = 21, ForceMode = 22, MobList = 23, SetInventory = 25,
        DropPile = 26, RemovePile = 27,
        ChestData = 31, Points = 32, Weather = 33, Hunger = 35,
        Settlements = 36, FormCooldown = 37;
    /// <summary>
    /// Codes are grouped by topic rather than by value; for example, 48 is declared further down
    /// and 96 to 111 come after 134. A new code therefore has to be checked against every existing
    /// value, not just the nearest ones.
    /// </summary>
    public const byte StatusQuery = 40, StatusReply = 41,
        PingReq = 42, PingAck = 43, Kick = 44, ArrowList = 45;
    /// <summary>Live mob damage.</summary>
    public const byte MobHurt = 46;
    /// <summary>Server -> client: server redirect.</summary>
    public const byte Transfer = 47;
    public const byte QueueUpdate = 49;      // server -> client: 0 playing, 1+ queued behind
    public const byte SetBlocks = 50;        // server -> client: a batched edit
    public const byte AttackSweep = 51;      // client -> server: melee arc
    public const byte SetBlocking = 52;      // client -> server: shield raised/lowered
    /// <summary>Server -> client faction state.</summary>
    public const byte FactionState = 53;

    // Player administration.
    public const byte AdminRequest = 54;     // client -> server
    public const byte AdminState = 55;       // server -> client
    public const byte AdminAccess = 56;      // server -> client

    // World map.
    public const byte MapState = 57;         // server -> client
    public const byte MapDiscovery = 58;     // client <-> server: own position report
    public const byte SignEdit = 59;
    public const byte SignText = 60;
    /// <summary>
    /// Its value, 48, sits numerically between Transfer and QueueUpdate even though it is declared
    /// here.
    /// </summary>
    public const byte SwitchServer = 48;     // client -> server: request redirect

    // Player uid ownership.
    public const byte OwnerUids = 61;
    public const byte Teleport = 62;

    // Worn armour.
    public const byte ArmorSync = 63;
    public const byte SetArmor = 64;

    public const byte HologramText = 65;
    public const byte MobThrow = 66;
    public const byte MobExplosion = 67;
    public const byte MobBlast = 68;
    public const byte CraftPoints = 69;
    public const byte HerderPurchase = 70;
    public const byte ChunkManifest = 71;
    public const byte ChunkRequest = 72;
    public const byte MobInteract = 73;
    public const byte AirloomBreath = 74;
    public const byte LightningStrike = 75;
    public const byte WorldweaverCapability = 76;
    public const byte WorldweaverJob = 77;
    public const byte WorldweaverResult = 78;
    public const byte WorldweaverAgentChallengeRequest = 79;
    public const byte WorldweaverAgentChallenge = 80;
    public const byte WorldweaverAgentHello = 81;
    public const byte WorldweaverAgentWelcome = 82;
    public const byte WorldweaverReward = 83;
    public const byte DistantTerrainTile = 84;
    public const byte DistantTerrainRequest = 85;
    public const byte ViewDistance = 86;
    public const byte CinemaState = 87;
    public const byte CombatState = 88;
    public const byte CombatDodge = 89;
    public const byte CombatCharge = 90;
    public const byte CinemaScreens = 91;
    public const byte GameRules = 92;
    public const byte MobSoundCue = 93;
    public const byte ClientModOffers = 94;
    public const byte ModMessage = 95;
    public const byte BoatAction = 124;
    public const byte BoatState = 125;
    public const byte ServerRestart = 110;
    public const byte CallPulleyLift = 134;
    public const byte PulleyLiftRide = 135;
    public const byte DispatchCargoCart = 111;
    public const byte DoorAction = 96;
    public const byte BreathSync = 97;
    public const byte BucketAction = 98;
    public const byte ThrowItem = 99;
    public const byte ThrowItemResult = 100;
    public const byte LootPickedUp = 101;
    public const byte FoodEaten = 102;
    public const byte ArrowSound = 103;
    public const byte BedSleep = 104;
    public const byte FurnaceJob = 105;
    public const byte WateringSpray = 106;
    public const byte FactionManagement = 107;
    public const byte ShootGliderArrow = 108;
    public const byte GliderCrash = 109;
    public const byte FactionProjectBoard = 120;
    public const byte ShopOffer = 121;
    public const byte ArmorWear = 123;
    public const byte FishingAction = 136;
    public const byte FishingUpdate = 137;
    public const byte RotateBuildingPiece = 139;
    public const byte EagleCarry = 141;
    public const byte EagleGliderStrike = 142;
    /// <summary>Server -> client: bare frame, a mountain eagle screeches at the player.</summary>
    public const byte EagleWarning = 143;
    public const byte PlayerKnockback = 140;
    public const byte DoorGateSound = 138;
    /// <summary>
    /// This is a float declared beside DoorGateSound, not a message code.
    /// </summary>
    public const float DoorGateSoundRange = 24f;
    public const byte ShopPurchase = 122;
    /// <summary>Server -> client: chunk-formed notices, each followed by the chunk's int x and z.</summary>
    public const byte CaveNetwork = 112, ChunkHazard = 113, ChunkHazardMobs = 114;

    /// <summary>
    /// The write delegate receives a BinaryWriter over a fresh MemoryStream. leaveOpen stops the
    /// writer from closing the stream, which the outer using owns. The writer is disposed, and so
    /// flushed, before ToArray reads the body.
    /// </summary>
    public static byte[] Frame(Action<BinaryWriter> write) {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            write(w);
        var body = ms.ToArray();
        // The frame is a 4-byte Int32 length from BitConverter followed by the body. A 10-byte
        // body gives a 14-byte frame starting with 10.
        var framed = new byte[4 + body.Length];
        BitConverter.GetBytes(body.Length).CopyTo(framed, 0);
        body.CopyTo(framed, 4);
        return framed;
    }

    /// <summary>Writes MobSoundCue, the species byte and the cue byte (ambient 0 to break 6).</summary>
    public static void WriteMobSound(BinaryWriter w, MobSpecies species, int cue) {
        w.Write(MobSoundCue); w.Write((byte)species); w.Write((byte)cue);
    }

    /// <summary>Blocking read of one framed payload; null on EOF or a bad length.</summary>
    public static byte[] ReadFrame(Stream s, int limit = 16 * 1024 * 1024) {
        var head = new byte[4];
        if (!ReadFully(s, head, 4)) return null;
        int n = BitConverter.ToInt32(head, 0);
        // The length is checked before the buffer is allocated, so a huge or negative prefix
        // allocates nothing. A zero length counts as bad too, so a frame whose delegate wrote
        // nothing reads back as null.
        if (n <= 0 || n > limit) return null;
        var buf = new byte[n];
        if (!ReadFully(s, buf, n)) return null;
        return buf;
    }

    /// <summary>
    /// Returns true only once count bytes have arrived. A zero return means the stream ended early;
    /// that and any exception from Read both give false.
    /// </summary>
    private static bool ReadFully(Stream s, byte[] buf, int count) {
        int got = 0;
        while (got < count) {
            int r; try { r = s.Read(buf, got, count - got); } catch { return false; }
            if (r <= 0) return false;
            got += r;
        }
        return true;
    }
}
