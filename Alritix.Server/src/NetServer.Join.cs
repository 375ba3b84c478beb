/*
 * Admits connecting clients to the shared world and handles several block-interaction requests.
 * OnHello runs a chain of gates (client version, block count, verified uid, allowlist, ban), and
 * each failing gate kicks and removes the connection. A client that passes has older sessions with
 * the same uid retired, then either waits for terrain or gets an Identity restored or created;
 * that identity's inventory, hunger and position are bound to the Conn before a fixed sequence of
 * starting-state frames is sent. The watering-can, bucket and door handlers share one shape: mode,
 * border, height and reach checks, then CanApplyTerrainChanges, the world edit, an inventory
 * change unless the player is in Creative, and a broadcast. Bed sleep checks the bed, may set a
 * respawn bed in the Settlements role, and records a SleepPose on the Conn.
 */
using System.IO;
using System.Numerics;
using Alritix.PluginApi;

namespace Alritix;

public partial class NetServer : IPluginNpcHost
{
    /// <summary>
    /// Builds one AdminState frame in a fixed order: the two capability flags, then the command
    /// nodes, then every permission group with its nodes, then every known identity with its group,
    /// online flag, ban flag and per-user nodes. Each list is written as a count followed by its
    /// entries, so a reader must consume them in exactly this order.
    /// </summary>
    void SendAdminState(Conn c, bool canPerms, bool canBan)
    {
        Send(c, Net.Frame(w =>
        {
            w.Write(Net.AdminState);
            w.Write(canPerms);
            w.Write(canBan);
            // The command nodes are merged with build, break and the wildcard, and Distinct
            // ignores case, so nodes differing only in case appear once; the OrderBy after it uses
            // the default comparer, while the group list below sorts without case.
            var nodes = Commands.All.Select(c2 => c2.Node).Concat(new[] { "build", "break", "*" })
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
            w.Write(nodes.Count);
            foreach (var n in nodes) w.Write(n);
            var groups = perms.GroupNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            w.Write(groups.Count);
            foreach (var g in groups)
            {
                w.Write(g);
                var ns = perms.NodesOf(g).OrderBy(x => x).ToList();
                w.Write(ns.Count);
                foreach (var nn in ns) w.Write(nn);
            }
            var users = identities.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
            w.Write(users.Count);
            foreach (var user in users)
            {
                w.Write(user.Name ?? "");
                w.Write(perms.GroupOf(user.Name));
                // A user is shown as online only if some live, joined connection carries this
                // identity's uid; a connection still waiting for terrain has Joined false and
                // shows as offline.
                w.Write(conns.Values.Any(x => x.Alive && x.Joined && x.Uid == user.Uid));
                w.Write(mod.IsBanned(user.Uid, out _));
                var un = perms.UserNodesOf(user.Name).OrderBy(x => x).ToList();
                w.Write(un.Count);
                foreach (var node in un) w.Write(node);
            }
        }));
    }

    /// <summary>
    /// Answers a status probe with the joined count, the configured maximum and the version display
    /// string, then drops the connection.
    /// </summary>
    ServerStatusData PublicStatusSnapshot() => new(CountJoined(), config.MaxPlayers, GameVersion.Display);
    string PublicStatusFavicon() => config.ServerDescription;
    StatusCustomization PublicStatusCustomization() => statusCustomization;

    void OnStatusQuery(Conn c)
    {
        Send(c, Net.Frame(w =>
        {
            w.Write(Net.StatusReply);
            ConnectionControlCodec.WriteStatus(w, PublicStatusSnapshot());
        }));
        c.Alive = false; // status is one-shot
    }

    // Private servers: allowlist.txt holds one player id per line;
    // with AllowlistOnly the listed players may log in and nobody else.
    static bool AllowedToJoin(string uid)
    {
        // Reads the file on every call, so edits apply at the next join without a restart. Each
        // line is trimmed and compared without case against the full uid and against the uid with
        // its first four characters dropped.
        try { return File.ReadLines("allowlist.txt").Any(line =>
            line.Trim().Equals(uid, StringComparison.OrdinalIgnoreCase)
            || line.Trim().Equals(uid[4..], StringComparison.OrdinalIgnoreCase)); } // id prefix optional
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here, and they deny the join, so under
            // AllowlistOnly an unreadable allowlist keeps everyone out.
            Console.Error.WriteLine("Cannot read allowlist.txt. Refusing private join.");
            return false;
        }
    }

    /// <summary>
    /// Every failing gate sends a message, clears Alive and calls RemovePlayer before returning, so
    /// a rejected client never touches identity, claim or inventory state. Example: a client
    /// reporting 1.14.3 fails the first gate and is shown both its own version and the server's
    /// display version.
    /// </summary>
    void OnHello(Conn c, string uid, string name, int colorIndex, int vMajor, int vMinor, int vPatch, int blockTypeCount)
    {
        if (vMajor != 1 || vMinor != 15)
        {
            SendKick(c, $"Your client (v{vMajor}.{vMinor}.{vPatch}) is out of date. " +
                        $"This server is running v{GameVersion.Display} — please update to connect.");
            c.Alive = false;
            RemovePlayer(c);
            return;
        }
        if (blockTypeCount != GameVersion.BlockTypeCount)
        {
            SendKick(c, "Your client does not support this server's block set. Please update to connect.");
            c.Alive = false;
            RemovePlayer(c);
            return;
        }
        // The uid claimed in the hello must be non-blank and equal to the connection's
        // VerifiedUid, so a client cannot take over another account by sending that account's id.
        if (string.IsNullOrWhiteSpace(uid) || uid != c.VerifiedUid)
        {
            SendKick(c, "Multiplayer requires Epic sign-in.");
            c.Alive = false;
            RemovePlayer(c);
            return;
        }
        // Refuse non-allowlisted accounts before they touch any identity or
        // claim state.
        if (config.AllowlistOnly && !AllowedToJoin(uid))
        {
            Console.WriteLine("Private join denied for " + uid);
            SendKick(c, "Private server. Ask the owner to add your player ID to allowlist.txt.");
            c.Alive = false;
            RemovePlayer(c);
            return;
        }
        // Ban check (by account id).
        if (mod.IsBanned(uid, out var ban))
        {
            // A ban whose Until is DateTime.MaxValue is shown with no end time; any other end time
            // is converted to local time in the short general format.
            string endsAt = ban.Until == DateTime.MaxValue ? "" : $" until {ban.Until.ToLocalTime():g}";
            SendServerMsg(c, "You are banned from this server" + endsAt + "." + ReasonSuffix(ban.Reason));
            c.Alive = false;
            RemovePlayer(c);
            return;
        }
        // If this account is already connected (e.g. a client reconnecting before the old session timed out), retire the old one.
        foreach (var old in conns.Values)
            if (!ReferenceEquals(old, c) && old.Uid == uid) { old.Alive = false; RemovePlayer(old); }
        c.Uid = uid;
        // A blank or whitespace name becomes Player.
        c.Name = string.IsNullOrWhiteSpace(name) ? "Player" : name;
        c.ColorIndex = colorIndex;
        // When terrain for this uid is not ready, the hello's version fields are stored on the
        // connection and the client gets a queue status and a message. The connection stays alive
        // but unjoined, so checks that require Joined, such as spray recipients and sleep
        // counting, skip it.
        if (!PrepareTerrainForHello(uid))
        {
            LogJoin(c, "waiting_for_terrain");
            c.WaitingForTerrain = true;
            c.PendingVMajor = vMajor;
            c.PendingVMinor = vMinor;
            c.PendingVPatch = vPatch;
            c.PendingBlockTypeCount = blockTypeCount;
            // The message names the global preload with its completed and total chunk counts until
            // worldweaverPreloadComplete is set; after that it names the single tile.
            string waitingFor = worldweaverPreloadComplete
                ? "the required terrain tile"
                : $"the startup world preload ({worldweaverPreloadCompletedChunks}/{worldweaverPreloadTotalChunks} chunks)";
            Send(c, Net.Frame(w =>
            {
                w.Write(Net.QueueUpdate);
                ConnectionControlCodec.WriteQueueStatus(
                    w, new QueueStatusData(1, 1, 0));
            }));
            SendServerMsg(c, $"Waiting for Worldweaver contributors and the server to finish {waitingFor}...");
            return;
        }
        c.WaitingForTerrain = false;

        Identity idn;
        // In the Settlements role each identity owns a home chunk. A returning player keeps its
        // OwnerId and home; the home chunk is loaded and, when ChunkClaims is on, marked again as
        // owned and as a home. A new player gets the next OwnerId and a newly allocated chunk,
        // which is recorded in homes.
        if (config.Role == ServerRole.Survival)
        {
            if (identities.TryGetValue(uid, out idn))
            {
                c.OwnerId = idn.OwnerId;
                c.HomeCX = idn.HomeCX; c.HomeCZ = idn.HomeCZ;
                idn.Name = c.Name; idn.ColorIndex = colorIndex;
                EnsureInventory(idn);
                EnsureChunkLoaded(c.HomeCX, c.HomeCZ);
                if (config.ChunkClaims) { world.SetOwner(c.HomeCX, c.HomeCZ, c.OwnerId); world.MarkHome(c.HomeCX, c.HomeCZ); }
            }
            else
            {
                // nextOwnerId is post-incremented, so one id is used per new identity, not per
                // connection.
                c.OwnerId = nextOwnerId++;
                var (cx, cz) = AllocateChunk();
                homes.Add((cx, cz));
                EnsureChunkLoaded(cx, cz);
                if (config.ChunkClaims) { world.SetOwner(cx, cz, c.OwnerId); world.MarkHome(cx, cz); }
                c.HomeCX = cx; c.HomeCZ = cz;
                idn = new Identity { Uid = uid, Name = c.Name, OwnerId = c.OwnerId, ColorIndex = colorIndex, HomeCX = cx, HomeCZ = cz };
                identities[uid] = idn;
                BroadcastOwnerUids();
            }
            // After this line c.Inventory and idn.Inventory refer to the same array, so inventory
            // changes made through the connection also update the identity.
            c.Inventory = idn.Inventory;
            c.Armor = idn.Armor;
            c.Idn = idn;
            // The stored hunger is clamped into 0..40, so an out-of-range saved value cannot start
            // a player outside that range.
            c.Hunger = Math.Clamp(idn.Hunger, 0, 40);
            // Each coordinate falls back on its own when it is not finite: Y falls back to the
            // surface height at 0,0, and X or Z fall back to 0. Finite X and Z are clamped to the
            // world border, but Y is not. Example: a saved (NaN, 70, 5) resumes at (0, 70, 5) when
            // 5 lies inside the border.
            if (idn.HasPos)
            {
                float spawnHeight = float.IsFinite(idn.PosY) ? idn.PosY : world.GetSurfaceHeight(0, 0);
                float spawnX = float.IsFinite(idn.PosX) ? WorldBorder.Clamp(idn.PosX) : 0f;
                float spawnZ = float.IsFinite(idn.PosZ) ? WorldBorder.Clamp(idn.PosZ) : 0f;
                c.Pos = new Vector3(spawnX, spawnHeight, spawnZ); // resume where we left
            }
            else
            {
                // A first placement is the middle of the home chunk. Example: home (2, -1) gives
                // block (40, -8), and the player stands at (40.5, surface, -7.5), using the
                // surface height of that column.
                int bx = c.HomeCX * 16 + 8, bz = c.HomeCZ * 16 + 8;
                c.Pos = new Vector3(bx + 0.5f, world.GetSurfaceHeight(bx, bz), bz + 0.5f);
            }
            // Marks the identity as having a position, so its next join in this role takes the
            // resume branch above.
            idn.HasPos = true;
            idn.PosX = c.Pos.X; idn.PosY = c.Pos.Y; idn.PosZ = c.Pos.Z;
        }
        else
        {
            // In other roles the identity only carries a stable OwnerId, name, color and
            // inventory. Hunger is reset to 40 and the position always comes from MapSpawn,
            // whatever was saved.
            if (!identities.TryGetValue(uid, out idn))
            {
                idn = new Identity { Uid = uid, Name = c.Name, OwnerId = nextOwnerId++, ColorIndex = colorIndex };
                identities[uid] = idn;
                BroadcastOwnerUids();
            }
            else { idn.Name = c.Name; idn.ColorIndex = colorIndex; }
            EnsureInventory(idn);
            c.OwnerId = idn.OwnerId; // stable identity, not a join counter
            c.Inventory = idn.Inventory;
            c.Armor = idn.Armor;
            c.Idn = idn;
            c.Hunger = 40;
            c.Pos = MapSpawn(); // map worlds always spawn here
        }
        ClaimPendingWorldweaverPoints(idn);
        // Immediate survival regeneration/starvation starts at join and resumes
        // one interval after any health change while the player remains alive.
        c.NextFormTime = 0;
        // Joined is set before any welcome frame goes out, so from here on this connection counts
        // in every check that reads Joined, including the online flag in admin state.
        c.Joined = true;
        // The first player to join becomes admin (permissions.cfg says so).
        if (!perms.AnyAdminExists()) perms.SetUserGroup(c.Name, Permissions.AdminGroup);
        // Admin access is looked up by display name, not uid, and is granted when either the
        // permissions node or the ban node is held.
        bool adminAccess = perms.Has(c.Name, "permissions") || perms.Has(c.Name, "ban");
        Send(c, Net.Frame(w =>
        {
            w.Write(Net.AdminAccess);
            w.Write(adminAccess);
        }));
        LogJoin(c, "welcome_sending");
        Send(c, Net.Frame(w =>
        {
            w.Write(Net.Welcome);
            // The territory UI is on only when claims are active and the world is not a persistent
            // plugin world.
            HandshakeCodec.WriteWelcome(w, new WelcomeData(
                c.OwnerId, gameDay, c.Pos.X, c.Pos.Y, c.Pos.Z,
                config.ClaimsActive,
                config.ClaimsActive && !IsPersistentPluginWorld,
                world.SolidFloor, worldId,
                true, true,
                true, true));
        }));
        // Logs welcome_failed if the connection's Alive flag is false after the welcome send; the
        // state frames below are sent either way.
        LogJoin(c, c.Alive ? "welcome_sent" : "welcome_failed");
        SendWeather(c);
        SendGameRules(c);
        // Join at full health.
        c.Health = 40;
        SendHealth(c);
        SendHunger(c);
        SendCombatState(c, 0);
        SendInventory(c);
        SendArmor(c);
        SendArmorWear(c);
        SendPoints(c);
        SendSettlements(c);
        SendFactionState(c);
        SendMapState(c);
        SendOwnerUids(c);
        SendAllSigns(c);
        SendAllHolograms(c);
        // A Hub-role server forces the connection into Hub mode and tells the client. In Hub mode
        // the watering, bucket and door handlers below reject every request from this player.
        if (config.Role == ServerRole.Hub) { c.Mode = (int)GameMode.Adventure; Send(c, Net.Frame(w => { w.Write(Net.ForceMode); w.Write((byte)GameMode.Adventure); })); }

        // Make sure the chunk the player stands on is present before the
        // push list is built.
        var (scx, scz) = world.ChunkOf(c.Pos.X, c.Pos.Z);
        // Only the Settlements role loads the standing chunk on demand; elsewhere a null chunk is
        // simply not pushed. Sent.Add returns false for a chunk that was already sent, which
        // prevents a duplicate.
        if (config.Role == ServerRole.Survival) EnsureChunkLoaded(scx, scz);
        var standChunk = world.GetChunk(scx, scz);
        if (standChunk != null && c.Sent.Add((scx, scz))) SendChunk(c, standChunk);
        // Every drop pile is sent regardless of distance. Other players are sent only if they are
        // alive, joined and within InInterest of the newcomer.
        foreach (var dp in drops) Send(c, PileFrame(dp));
        foreach (var other in conns.Values)
            if (!ReferenceEquals(other, c) && other.Alive && other.Joined
                && InInterest(c, other.Pos))
                SendPlayerState(c, other);

        SendServerMsg(c, "Welcome, " + c.Name + "! Type /help for commands.");
        if (serverAuthorization is not null)
            SendServerMsg(c, "Safety notice: /report submits your reason and limited recent chat context to Alritix administrators for human review.");
        var desc = config.Role == ServerRole.Survival ? $"home ({c.HomeCX},{c.HomeCZ})" : config.Role.ToString();
        Console.WriteLine($"{c.Name} (#{c.OwnerId}) connected at {desc}. {CountJoined()} online.");
        // Plugins are told about the join last, after the client has received all of its starting
        // state.
        plugins.PlayerJoined(ToPluginPlayer(c));
    }

    /// <summary>
    /// Grows a missing or short inventory to 398 slots and copies the existing counts to the front,
    /// so each item index keeps its meaning. An inventory that is already at least that long is
    /// kept unchanged. Example: a saved 300-slot array gets 98 zero slots appended.
    /// </summary>
    static void EnsureInventory(Identity idn)
    {
        if (idn.Inventory != null && idn.Inventory.Length >= Items.Count) return;
        var inv = new int[Items.Count];
        if (idn.Inventory != null)
            Array.Copy(idn.Inventory, inv, idn.Inventory.Length);
        idn.Inventory = inv;
    }

    // ---- Watering can ------------------------------------------------------

    void SendBucketReply(Conn c, BucketAction action) =>
        Send(c, Net.Frame(w => { w.Write(Net.BucketAction); w.Write((byte)action); }));

    /// <summary>
    /// Either fills a can from still water or pours one charge onto farmland. The held can's pour
    /// count rules the request: filling needs fewer than 10 pours left, pouring needs at least one,
    /// and a negative count means the held item is not a watering can. Creative players get a
    /// 15-block reach and pay no inventory cost; everyone else gets 7.
    /// </summary>
    void OnWateringAction(Conn c, BucketAction action, int x, int y, int z)
    {
        if (!c.Joined) return;
        GameMode mode = (GameMode)c.Mode;
        bool bypass = mode == GameMode.Creative;
        float reach = bypass ? 15f : 7f;
        Vector3 center = new(x + .5f, y + .5f, z + .5f);
        int held = Items.WateringCanPours(c.Held);
        bool filling = action == BucketAction.FillWateringCan;
        // Distance is compared squared, from a point 1.62 above the player position to the block
        // centre, which avoids a square root. Example: a Creative player 14 blocks away passes
        // because 196 is at most 225.
        if (mode is GameMode.Adventure or GameMode.Spectator || held < 0 || (filling ? held >= 10 : held == 0) ||
            !WorldBorder.ContainsBlock(x, z) || y <= -64 || y > 319 ||
            Vector3.DistanceSquared(c.Pos + Vector3.UnitY * 1.62f, center) > reach * reach)
        {
            SendBucketReply(c, BucketAction.WateringRejected);
            return;
        }
        // This is the can the player holds after the action: a fill always gives the 10-pour can,
        // and a pour gives one pour fewer, so a 3-pour can becomes a 2-pour can.
        ItemType completedCan = Items.WateringCanWithPours(filling ? 10 : held - 1);
        // Outside Creative, the held can must be in the inventory, and the resulting can's count
        // must be below int.MaxValue because it is incremented below.
        if (!bypass && (c.Inventory[(ushort)c.Held] <= 0 || c.Inventory[(ushort)completedCan] == int.MaxValue))
        {
            SendBucketReply(c, BucketAction.WateringRejected);
            return;
        }
        BlockType targetBlock = world.GetBlock(x, y, z);
        if (filling)
        {
            FluidState targetFluid = world.GetFluidState(x, y, z);
            // Only a water source that is not falling can fill the can; flowing water and falls
            // are refused.
            if (targetBlock != BlockType.Water || !targetFluid.IsSource || targetFluid.Direction == FluidDirection.Down)
            {
                SendBucketReply(c, BucketAction.WateringRejected);
                return;
            }
        }
        else
        {
            // The claim rules are checked as though the block became WetFarmland, even when it
            // already is wet.
            var wateringChanges = new[] { (x, y, z, BlockType.MoistFarmland) };
            if (!Blocks.IsFarmland(targetBlock) || !CanApplyTerrainChanges(c, wateringChanges, out _) ||
                !world.WaterFarmland(x, y, z))
            {
                SendBucketReply(c, BucketAction.WateringRejected);
                return;
            }
            // If WaterFarmland accepts farmland that is already wet, the charge is still spent but
            // no edit is broadcast, because the block itself does not change.
            if (targetBlock != BlockType.MoistFarmland) BroadcastEdits(wateringChanges);
        }
        if (!bypass)
        {
            c.Inventory[(ushort)c.Held]--;
            c.Inventory[(ushort)completedCan]++;
            SendInventory(c);
        }
        // Held switches to the next-state can even in Creative, so the player's selection follows
        // the new item.
        c.Held = completedCan;
        SendBucketReply(c, action);
        if (!filling) BroadcastWateringSpray(c, x, y, z, center);
    }

    /// <summary>
    /// Sends the spray effect to every other live, joined player strictly within 24 blocks of the
    /// watered block's centre. The frame is built on the first recipient and reused for the rest,
    /// so no frame is built when nobody is in range. It carries the source position raised by 1.62,
    /// the source's yaw and the target block.
    /// </summary>
    void BroadcastWateringSpray(Conn source, int x, int y, int z, Vector3 center)
    {
        byte[] frame = null!;
        foreach (var recipient in conns.Values)
        {
            if (ReferenceEquals(recipient, source) || !recipient.Alive || !recipient.Joined ||
                Vector3.DistanceSquared(recipient.Pos, center) >= 24f * 24f) continue;
            frame ??= Net.Frame(w =>
            {
                w.Write(Net.WateringSpray);
                w.Write(source.Pos.X); w.Write(source.Pos.Y + 1.62f); w.Write(source.Pos.Z);
                w.Write(source.Yaw); w.Write(x); w.Write(y); w.Write(z);
            });
            Send(recipient, frame);
        }
    }

    // ---- Bucket (world fluid edit) -----------------------------------------

    void OnBucketAction(Conn c, BucketAction action, int x, int y, int z)
    {
        // The action sets two independent flags, take or place and oil or water, which fix the
        // fluid block and the item pair: taking turns a Bucket into a filled bucket, and placing
        // turns it back. The item handed in must be held even in Creative; only the inventory
        // count checks are skipped there.
        if (!c.Joined) return;
        GameMode mode = (GameMode)c.Mode;
        bool bypass = mode == GameMode.Creative;
        float reach = bypass ? 15f : 7f;
        var center = new Vector3(x + .5f, y + .5f, z + .5f);
        if (mode is GameMode.Adventure or GameMode.Spectator || !WorldBorder.ContainsBlock(x, z) || y <= -64 || y > 319
            || Vector3.DistanceSquared(c.Pos + Vector3.UnitY * 1.62f, center) > reach * reach)
        { SendBucketReply(c, BucketAction.Rejected); return; }
        bool take = action is BucketAction.Fill or BucketAction.FillLava;
        bool oil = action is BucketAction.FillLava or BucketAction.PourLava;
        var filled = oil ? ItemType.LavaBucket : ItemType.Water;
        var got = take ? filled : ItemType.EmptyBucket;   // what the player gets back
        var given = take ? ItemType.EmptyBucket : filled; // what the player hands in
        var fluid = oil ? BlockType.Lava : BlockType.Water;
        BlockType block = world.GetBlock(x, y, z);
        FluidState targetFluid = take ? world.GetFluidState(x, y, z) : default;
        // Taking needs a non-falling source of the matching fluid, and placing needs plain air, so
        // fluid cannot be placed into water or into any other block.
        if (c.Held != given || (!bypass && (c.Inventory[(ushort)given] <= 0 || c.Inventory[(ushort)got] == int.MaxValue))
            || (take ? block != fluid || !targetFluid.IsSource || targetFluid.Direction == FluidDirection.Down
                : block != BlockType.Air))
        { SendBucketReply(c, BucketAction.Rejected); return; }
        BlockType setTo = take ? BlockType.Air : fluid;
        var changes = new[] { (x, y, z, setTo) };
        if (!CanApplyTerrainChanges(c, changes, out var denialReason))
        {
            SendServerMsg(c, denialReason);
            SendBucketReply(c, BucketAction.Rejected);
            return;
        }
        // ForceEdit runs only after the claim check passes. If it fails, the inventory has not
        // been touched yet, so the denial leaves the player as before.
        if (!world.ForceEdit(x, y, z, setTo)) { SendBucketReply(c, BucketAction.Rejected); return; }
        if (!bypass)
        {
            c.Inventory[(ushort)given]--; c.Inventory[(ushort)got]++;
            SendInventory(c);
        }
        // The edit is broadcast before the reply, and the reply echoes the original action to
        // confirm success.
        BroadcastEdits(changes);
        SendBucketReply(c, action);
    }

    // ---- Doors (full 2x2 placement, whole-door opening, and item return) ----

    /// <summary>
    /// True when (x, y, z) holds a door's lower half facing the given way; returns it and the block
    /// above it.
    /// </summary>
    bool TryGetDoorHalf(int x, int y, int z, bool vertical, out BlockType lower, out BlockType upper)
    {
        lower = world.GetBlock(x, y, z);
        upper = world.GetBlock(x, y + 1, z);
        return Blocks.IsDoor(lower) && !Blocks.IsDoorTop(lower) && Blocks.IsDoorSide(lower) == vertical;
    }

    void OnDoorAction(Conn c, DoorAction action, int x, int y, int z)
    {
        // Door requests that fail return silently, with no reply to the client, unlike bucket
        // actions.
        if (!c.Joined || c.Mode is (int)GameMode.Adventure or (int)GameMode.Spectator
            || !WorldBorder.ContainsBlock(x, z) || y <= -64 || y > 319) return;
        bool bypass = c.Mode == (int)GameMode.Creative;
        float reach = bypass ? 15f : 7f;
        Vector3 clicked = new(x + .5f, y + .5f, z + .5f);
        if (Vector3.DistanceSquared(c.Pos + Vector3.UnitY * 1.62f, clicked) > reach * reach) return;

        BlockType clickedBlock = world.GetBlock(x, y, z);
        // gateY is the Y of the lower half, whether the top or the bottom half was clicked.
        int gateY = Blocks.IsDoorTop(clickedBlock) ? y - 1 : y;
        var changes = new List<(int, int, int, BlockType)>(4);
        int doorItem = (int)ItemType.Door;
        if (action == DoorAction.Place)
        {
            // Placing needs: an OakDoor held and, outside Creative, in stock; two empty cells
            // stacked at the click with a solid-collision block under them; and y below 319 so the
            // top half fits. It also refuses when the player's box overlaps the door column,
            // meaning within 0.78 on both X and Z and a 1.8-tall body overlapping the span from y
            // to y+2.
            if (c.Held != ItemType.Door || !bypass && c.Inventory[doorItem] <= 0 ||
                (ushort)clickedBlock != 0 || y >= 319 || (ushort)world.GetBlock(x, y + 1, z) != 0 ||
                !Blocks.IsSolidCollision(world.GetBlock(x, y - 1, z)) ||
                Math.Abs(c.Pos.X - clicked.X) < .78f && Math.Abs(c.Pos.Z - clicked.Z) < .78f &&
                    c.Pos.Y < y + 2 && c.Pos.Y + 1.8f > y)
                return;
            // The player's facing sets the door's orientation: when |sin(yaw)| exceeds |cos(yaw)|
            // the neighbours are checked at z±1, otherwise at x±1. Example: yaw 0 gives sin 0 and
            // cos 1, so dx=1 and dz=0.
            bool vertical = Math.Abs(Math.Sin(c.Yaw)) > Math.Abs(Math.Cos(c.Yaw));
            int dx = vertical ? 0 : 1, dz = vertical ? 1 : 0;
            // If an unmirrored door already stands on the negative side, the new door is placed
            // mirrored to form a double door. Otherwise, an unmirrored door on the positive side
            // is switched to mirrored to pair with the new one.
            bool mirrored = TryGetDoorHalf(x - dx, y, z - dz, vertical, out var backLower, out _) &&
                            !Blocks.IsDoorMirror(backLower);
            changes.Add((x, y, z, Blocks.DoorWithMirror(vertical ? BlockType.DoorSide : BlockType.Door, mirrored)));
            changes.Add((x, y + 1, z, Blocks.DoorWithMirror(vertical ? BlockType.DoorSideTop : BlockType.DoorTop, mirrored)));
            if (!mirrored && TryGetDoorHalf(x + dx, y, z + dz, vertical, out var sideLower, out var sideUpper) &&
                    !Blocks.IsDoorMirror(sideLower))
            {
                changes.Add((x + dx, y, z + dz, Blocks.DoorWithMirror(sideLower, true)));
                changes.Add((x + dx, y + 1, z + dz, Blocks.DoorWithMirror(sideUpper, true)));
            }
        }
        else if ((action == DoorAction.Toggle || action == DoorAction.Break) && Blocks.IsDoor(clickedBlock))
        {
            // The new state is the opposite of the clicked half's open state and is applied to
            // every leaf touched; Break writes the closed state instead.
            var desiredOpen = !Blocks.IsDoorOpen(clickedBlock);
            void addHalf(int ax, int ay, int az, BlockType half, bool upper)
            {
                changes.Add((ax, ay, az, Blocks.DoorWithOpen(world.GetBlock(ax, ay, az), action != DoorAction.Break && desiredOpen)));
            }
            addHalf(x, gateY, z, clickedBlock, false);
            addHalf(x, gateY + 1, z, clickedBlock, true);
            if (action != DoorAction.Break)
            {
                bool vertical = Blocks.IsDoorSide(clickedBlock);
                bool mirrored = Blocks.IsDoorMirror(clickedBlock);
                int direction = mirrored ? -1 : 1;
                // The partner leaf is looked for on the side given by the clicked door's mirror
                // flag, -1 when mirrored and +1 otherwise. It is toggled only if its own mirror
                // flag is the opposite one.
                int sx = x + (vertical ? 0 : direction), sz = z + (vertical ? direction : 0);
                if (TryGetDoorHalf(sx, gateY, sz, vertical, out var lower, out _) &&
                        Blocks.IsDoorMirror(lower) != mirrored)
                {
                    addHalf(sx, gateY, sz, lower, false);
                    addHalf(sx, gateY + 1, sz, lower, true);
                }
            }
        }
        else return;

        // Every target cell must be inside the border and height range and in a chunk that is
        // already present. One failing cell drops the whole request, so a double door is never
        // applied halfway.
        foreach (var change in changes)
            if (!WorldBorder.ContainsBlock(change.Item1, change.Item3) || change.Item2 <= -64 || change.Item2 > 319 ||
                world.GetChunk(world.ChunkOf(change.Item1, change.Item3).Cx, world.ChunkOf(change.Item1, change.Item3).Cz) == null) return;
        // Opening also requires every target cell to pass CanPlaceObject with the door item's
        // deltas.
        if (action == DoorAction.Toggle && changes.Exists(c =>
                !world.CanPlaceObject(c.Item1, c.Item2, c.Item3, Items.ItemDeltas[(int)ItemType.Door])))
            return;
        if (!CanApplyTerrainChanges(c, changes, out var denialReason))
        {
            SendServerMsg(c, denialReason);
            return;
        }
        // All edits are applied before the single broadcast, so clients receive the full set
        // together.
        foreach (var c2 in changes) world.ForceEdit(c2.Item1, c2.Item2, c2.Item3, c2.Item4);
        if (!bypass && action == DoorAction.Place)
        { c.Inventory[doorItem]--; SendInventory(c); }
        BroadcastEdits(changes);
        // The sound reports the new state: clickedBlock still holds the value from before the
        // edit, so its state is inverted.
        if (action == DoorAction.Toggle)
            BroadcastDoorGateSound(x, gateY, z, false, !Blocks.IsDoorOpen(clickedBlock));
        // Loot for Break is spawned at the lower half's position from the clicked block; Creative
        // players get none.
        if (!bypass && action == DoorAction.Break && changes.Count > 0)
            SpawnMiningLoot(x, gateY, z, clickedBlock);
    }

    // ---- Bed sleep ----

    bool IsSleepTime
    {
        get
        {
            // Sleep time is the fraction of gameDay from 0.55 up to but not including 0.95, and
            // never while the daylight cycle is off. Example: gameDay 12.7 has fraction 0.7, which
            // counts as sleep time.
            double fraction = gameDay - Math.Floor(gameDay);
            return config.GameRules.DoDaylightCycle && fraction is >= 0.55 and < 0.95;
        }
    }

    /// <summary>
    /// Only live, joined, non-agent, non-spectator players count, both for who may sleep and for
    /// who can occupy a bed.
    /// </summary>
    static bool CountsForSleep(Conn connection) => connection.Alive && connection.Joined &&
        !connection.IsWorldweaverAgent && connection.Mode != (int)GameMode.Spectator;

    /// <summary>
    /// In the Settlements role, clicking a bed can set the respawn bed at any time of day, while
    /// actually sleeping also needs sleep time, headroom and a free bed. The response text builds
    /// up as it goes, so the respawn result is prefixed to whatever outcome follows.
    /// </summary>
    void StartBedSleep(Conn player, int x, int y, int z)
    {
        if (!CountsForSleep(player) || player.Health <= 0 || player.SleepPose.HasValue) return;
        bool allowed = IsSleepTime, canSetSpawn = config.Role == ServerRole.Survival && player.Idn != null;
        if (!allowed && !canSetSpawn)
        {
            SendBedSleep(player, "You can sleep at night while the daylight cycle is running.");
            return;
        }
        // The squared limit of 36 allows 6 blocks from the point 1.62 above the player, with no
        // Creative bonus. Out-of-range or out-of-border clicks return with no message.
        if (!WorldBorder.ContainsBlock(x, z) || y <= -64 || y >= 319 ||
            Vector3.DistanceSquared(player.Pos + Vector3.UnitY * 1.62f, new Vector3(x + .5f, y + .5f, z + .5f)) > 36f)
            return;

        BlockType clicked = world.GetBlock(x, y, z);
        if (!Blocks.IsBed(clicked)) return;
        // A click on the foot half is moved to the head half, so a pose always holds the head cell
        // and block, and occupancy only has to compare one cell per bed.
        if (Blocks.IsBedHalf(clicked) && !Blocks.IsBedHead(clicked))
        {
            var head = Blocks.BedPartnerOffset(clicked);
            x += head.X; z += head.Z;
            clicked = Blocks.OtherBedHalf(clicked);
        }

        var sleepPose = new BedSleepPose(new Vector3i(x, y, z), clicked);
        if (!HasIntactBed(sleepPose))
        {
            SendBedSleep(player, "This bed is incomplete.");
            return;
        }

        string response = "";
        if (canSetSpawn)
        {
            if (TryFindBedSpawn(sleepPose, out var exit))
            {
                // The respawn bed is stored only when an exit cell is found now; the exit itself
                // is not stored, only reported to the player.
                player.Idn!.RespawnBed = sleepPose;
                response = "Respawn point set. Current exit: " + BedSpawnCoordinates(exit) + ". ";
            }
            else response = "Respawn point unchanged. This bed is obstructed. ";
        }
        // Outside sleep time only the respawn result is sent, with its trailing space trimmed.
        if (!allowed) { SendBedSleep(player, response.TrimEnd()); return; }
        if (!HasBedHeadroom(sleepPose))
        {
            SendBedSleep(player, response + "This bed is obstructed.");
            return;
        }
        // A bed counts as occupied only when a counted player's pose has the same head cell.
        if (conns.Values.Any(other => CountsForSleep(other) && other.SleepPose?.Cell == sleepPose.Cell))
        {
            SendBedSleep(player, response + "This bed is occupied.");
            return;
        }

        // Setting SleepPose is what puts the player in bed, and it makes the guard at the top
        // reject a second start.
        player.SleepStartPosition = player.Pos;
        player.SleepPose = sleepPose;
        SendBedSleep(player, response + "Waiting for everyone to sleep. Press Space to leave the bed.");
    }

    /// <summary>
    /// The recorded block must still be at the cell, in a chunk that can be loaded; for a two-part
    /// bed, the partner cell must hold the other half. LoadBedChunk goes through LoadResidentChunk,
    /// so this check can bring chunks into memory.
    /// </summary>
    bool HasIntactBed(BedSleepPose pose)
    {
        var cell = pose.Cell;
        if (!Blocks.IsBed(pose.Block) || cell.Y <= -64 || cell.Y >= 319 ||
            !LoadBedChunk(cell.X, cell.Z) || world.GetBlock(cell.X, cell.Y, cell.Z) != pose.Block) return false;
        if (!Blocks.IsBedHalf(pose.Block)) return true;

        var offset = Blocks.BedPartnerOffset(pose.Block);
        int bx = cell.X + offset.X, bz = cell.Z + offset.Z;
        return LoadBedChunk(bx, bz) && world.GetBlock(bx, cell.Y, bz) == Blocks.OtherBedHalf(pose.Block);
    }

    /// <summary>
    /// Needs an empty cell above the head and, for a two-part bed, above the partner half. Unlike
    /// HasIntactBed, it loads no chunks itself.
    /// </summary>
    bool HasBedHeadroom(BedSleepPose pose)
    {
        var cell = pose.Cell;
        if ((ushort)world.GetBlock(cell.X, cell.Y + 1, cell.Z) != 0) return false;
        if (!Blocks.IsBedHalf(pose.Block)) return true;
        var offset = Blocks.BedPartnerOffset(pose.Block);
        return world.GetBlock(cell.X + offset.X, cell.Y + 1, cell.Z + offset.Z) == BlockType.Air;
    }

    /// <summary>
    /// Refuses cells outside the border before asking LoadResidentChunk for the containing chunk; a
    /// null chunk counts as failure.
    /// </summary>
    bool LoadBedChunk(int x, int z)
    {
        if (!WorldBorder.ContainsBlock(x, z)) return false;
        var (cx, cz) = world.ChunkOf(x, z);
        return LoadResidentChunk(cx, cz) is not null;
    }

    /// <summary>
    /// Tries BedExitOffsets in order and returns the first column whose block below bed level both
    /// occludes and has solid collision, with two empty cells from bed level upward. Columns whose
    /// chunk cannot be loaded are skipped, and the first match wins, so the order of the offsets
    /// sets the preference.
    /// </summary>
    bool TryFindBedSpawn(BedSleepPose pose, out Vector3i exit)
    {
        var cell = pose.Cell;
        foreach (var offset in BedExitOffsets)
        {
            int x = cell.X + offset.Item1, z = cell.Z + offset.Item2;
            if (!LoadBedChunk(x, z)) continue;
            var floor = world.GetBlock(x, cell.Y - 1, z);
            if (Blocks.Occludes(floor) && Blocks.IsSolidCollision(floor) &&
                (ushort)world.GetBlock(x, cell.Y, z) == 0 &&
                (ushort)world.GetBlock(x, cell.Y + 1, z) == 0)
            {
                exit = new Vector3i(x, cell.Y, z); return true;
            }
        }
        exit = default; return false;
    }

    /// <summary>
    /// Centres the exit block's column and keeps its Y. Example: exit (3, 64, -2) gives (3.5, 64,
    /// -1.5).
    /// </summary>
    static Vector3 BedSpawnPosition(Vector3i exit) => new(exit.X + .5f, exit.Y, exit.Z + .5f);

    static string BedSpawnCoordinates(Vector3i exit) => $"({exit.X}, {exit.Y}, {exit.Z})";
}
