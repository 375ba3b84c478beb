/*
 * Runs the per-connection outbound side of the server: faction contract progress, explored-map
 * sharing, faction and player snapshots, chunk frames, disconnect teardown and the plugin bridge.
 * Almost every path ends in Send, which writes one framed byte array to a connection's stream
 * under its WriteLock and marks the connection dead on failure; Broadcast and the per-player loops
 * fan out only to connections that are both Alive and Joined. Chunk hashes and encoded chunk
 * frames are cached per chunk coordinate and reused until the chunk instance, its BlockRevision,
 * its owner or its home flag changes. Plugin calls resolve a player by uid or name through
 * PluginConnection, mutate the connection or world, then push the matching update frame.
 */
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Numerics;
using System.Linq;
using Alritix;

namespace Alritix;

public partial class NetServer : IPluginNpcHost
{
    /// <summary>
    /// True only when the owner id maps to a known identity whose faction has the same Id; an
    /// unknown owner or a factionless identity gives false.
    /// </summary>
    bool OwnerInFaction(int ownerId, Faction faction) => IdentityForOwner(ownerId) is { } identity
        && factions.For(identity.Uid)?.Id == faction.Id;

    // Records the contract's origin; progress is derived from world state by UpdateFactionBorderContracts.
    void StartBorderContract(Conn c, int cx, int cz)
    {
        // With factions disabled no contract is ever started, so the daily update never sees a
        // StartedDay of zero or more.
        if (!config.Factions) return;
        var contract = factions.Contract(c.Uid, FactionContractKind.HoldBorder);
        // A missing or finished contract keeps its old origin; restarting resets Progress so days
        // are counted from this call's gameDay.
        if (contract is null || contract.Complete) return;
        contract.ChunkX = cx;
        contract.ChunkZ = cz;
        contract.StartedDay = gameDay;
        contract.Progress = 0;
    }

    // Progress advances the whole-day calendar only while the chunk is still held by the
    // posting faction and lies on its claim border.
    void UpdateFactionBorderContracts()
    {
        foreach (var faction in factions.All)
        {
            var contract = faction.Contracts.Find(x => x.Kind == FactionContractKind.HoldBorder);
            // A negative StartedDay marks a contract that has no active origin, either never
            // started or reset below.
            if (contract is null || contract.Complete || contract.StartedDay < 0) continue;
            var holdsChunk = world.TryGetOwner(contract.ChunkX, contract.ChunkZ, out int owner) && OwnerInFaction(owner, faction);
            var surrounded = false;
            // surrounded turns true as soon as one of the four edge neighbours is unowned or owned
            // outside the faction, so it means the chunk sits on the claim edge; an interior chunk
            // leaves it false.
            foreach (var (dx, dz) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
                if (!world.TryGetOwner(contract.ChunkX + dx, contract.ChunkZ + dz, out int neighborOwner) || !OwnerInFaction(neighborOwner, faction))
                { surrounded = true; break; }
            // Losing the chunk or no longer being on the edge clears the origin entirely, so the
            // player must start the contract again rather than resume.
            if (!holdsChunk || !surrounded)
            {
                contract.Progress = 0; contract.StartedDay = -1; contract.ChunkX = contract.ChunkZ = int.MinValue;
                continue;
            }
            // Whole elapsed days, capped at Target: StartedDay 3 and gameDay 5.7 give Floor(2.7) =
            // 2; with Target 2 that also completes the contract.
            contract.Progress = Math.Min(contract.Target, (int)Math.Floor(gameDay - contract.StartedDay));
            if (contract.Progress >= contract.Target)
            {
                contract.Complete = true;
                // Completion is announced and saved once, because the Complete check above skips
                // the contract on every later tick.
                AnnounceContractProgress(faction, contract, completed: true);
                SaveWorld();
            }
        }
    }

    // Counts a visit to an owned chunk that touches an allied claim.
    void TrackAlliedRoad(Conn c, int wx, int wz)
    {
        if (!config.Factions) return;
        var faction = factions.For(c.Uid);
        var contract = factions.Contract(c.Uid, FactionContractKind.AlliedRoad);
        // A faction with no allies can never touch an allied claim, so the neighbour scan is
        // skipped.
        if (faction is null || contract is null || contract.Complete || faction.Allies.Count == 0) return;
        var (cx, cz) = world.ChunkOf(wx, wz);
        // The visited chunk must belong to a member of the visitor's own faction, not only to the
        // visitor.
        if (!world.TryGetOwner(cx, cz, out int owner) || !OwnerInFaction(owner, faction)) return;
        var touchesAlly = false;
        foreach (var (dx, dz) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
            if (world.TryGetOwner(cx + dx, cz + dz, out int neighborOwner)
                && IdentityForOwner(neighborOwner) is { } neighborIdentity && factions.For(neighborIdentity.Uid) is { } neighbor
                && faction.Allies.Contains(neighbor.Id)) { touchesAlly = true; break; }
        if (!touchesAlly) return;
        // Announcement and save happen only when Advance reports true; the contract object read
        // above is passed for the announcement text.
        if (factions.Advance(c.Uid, FactionContractKind.AlliedRoad, 1))
        {
            AnnounceContractProgress(faction, contract, true);
            SaveWorld();
        }
    }

    void SendFactionStates()
    {
        // Map state is resent together with faction state because the shared-exploration set
        // depends on faction membership.
        foreach (var c in conns.Values) if (c.Alive && c.Joined) { SendFactionState(c); SendMapState(c); }
    }

    /// <summary>
    /// Frame layout: message code, identity count, then OwnerId and Uid pairs in identities.Values
    /// order.
    /// </summary>
    void SendOwnerUids(Conn c) => Send(c, Net.Frame(w =>
    {
        w.Write(Net.OwnerUids);
        w.Write(identities.Count);
        foreach (var id in identities.Values) { w.Write(id.OwnerId); w.Write(id.Uid); }
    }));
    void BroadcastOwnerUids() { foreach (var c in conns.Values) if (c.Alive && c.Joined) SendOwnerUids(c); }

    /// <summary>
    /// Packs cx into the high part by shifting it left WildlifeRestoreRadius bits and cz into the
    /// low 32 bits as unsigned, so a negative cz does not sign-extend over cx.
    /// </summary>
    static long MapKey(int cx, int cz) => ((long)cx << WildlifeRestoreRadius) | (uint)cz;
    /// <summary>
    /// MapX undoes the same shift and MapZ keeps only the low 32 bits; both read keys built by
    /// MapKey.
    /// </summary>
    static int MapX(long key) => (int)(key >> WildlifeRestoreRadius);
    static int MapZ(long key) => (int)key;

    /// <summary>
    /// A short or null inventory counts as having no map rather than throwing.
    /// </summary>
    bool HasMap(Conn c) => c.Inventory is { Length: > (int)ItemType.Map } && c.Inventory[(int)ItemType.Map] > 0;

    // Record the chunk the player is standing over. Newly seen chunks are persisted under the
    // account identity and announced to the player and its online faction members; already-seen
    // chunks are no-ops.
    void DiscoverMapChunk(Conn c)
    {
        if (!c.Joined || c.Idn is null || !HasMap(c)) return;
        var (cx, cz) = world.ChunkOf(c.Pos.X, c.Pos.Z);
        var key = MapKey(cx, cz);
        // HashSet.Add returns false for a chunk already recorded, which makes repeat visits free
        // of sends and faction lookups.
        if (!c.Idn.Explored.Add(key)) return;
        // The trailing flag is true for the finder's own discovery and false for the copies sent
        // to faction members.
        Send(c, Net.Frame(w => { w.Write(Net.MapDiscovery); w.Write(cx); w.Write(cz); w.Write(true); }));
        var faction = config.Factions ? factions.For(c.Uid) : null;
        if (faction is null) return;
        // Only other live, joined members of the same faction receive it; offline members see it
        // later through SendMapState.
        foreach (var other in conns.Values)
            if (!ReferenceEquals(other, c) && other.Alive && other.Joined && factions.For(other.Uid)?.Id == faction.Id)
                Send(other, Net.Frame(w => { w.Write(Net.MapDiscovery); w.Write(cx); w.Write(cz); w.Write(false); }));
    }

    void SendMapState(Conn c)
    {
        if (c.Idn is null) return;
        var personal = c.Idn.Explored;
        var shared = new HashSet<long>();
        var faction = config.Factions ? factions.For(c.Uid) : null;
        if (faction is not null)
            foreach (var u in faction.Members.Keys)
                if (identities.TryGetValue(u, out var id)) shared.UnionWith(id.Explored);
        // Removing the personal set keeps each chunk in exactly one list: personal {A,B} and
        // member union {A,C} send A and B as personal and only C as shared.
        shared.ExceptWith(personal);
        Send(c, Net.Frame(w =>
        {
            w.Write(Net.MapState);
            w.Write(personal.Count);
            foreach (var key in personal) { w.Write(MapX(key)); w.Write(MapZ(key)); }
            w.Write(shared.Count);
            foreach (var key in shared) { w.Write(MapX(key)); w.Write(MapZ(key)); }
        }));
    }

    // Sends this connection its faction role and any pending invitation.
    void SendFactionManagement(Conn c)
    {
        var own = config.Factions ? factions.For(c.Uid) : null;
        var invitation = config.Factions ? factions.PendingInvitation(c.Uid) : null;
        Send(c, Net.Frame(w =>
        {
            w.Write(Net.FactionManagement);
            w.Write(config.Factions);
            // An empty role string stands for no faction.
            w.Write(own is null ? "" : factions.RoleOf(c.Uid).ToString());
            // An id of zero is written when there is no invitation, and the name and tag strings
            // follow only when one exists.
            w.Write(invitation?.Id ?? 0);
            if (invitation is not null) { w.Write(invitation.Name); w.Write(invitation.Tag); }
        }));
    }

    // Sends this connection its own faction, the friendly and allied owners, and the faction
    // label of every known owner.
    void SendFactionState(Conn c)
    {
        var own = config.Factions ? factions.For(c.Uid) : null;
        SendFactionManagement(c);
        var friendly = new List<int>(); var allied = new List<int>();
        if (own is not null)
            foreach (var ident in identities.Values)
            {
                var f = factions.For(ident.Uid);
                // friendly includes this connection's own owner id, since its identity shares the
                // faction.
                if (f?.Id == own.Id) friendly.Add(ident.OwnerId);
                else if (f is not null && own.Allies.Contains(f.Id)) allied.Add(ident.OwnerId);
            }
        var labels = new List<(int owner, string name, string tag)>();
        // Labels are built whenever factions are enabled, even for a player with no faction of its
        // own.
        if (config.Factions)
            foreach (var ident in identities.Values)
            {
                var f = factions.For(ident.Uid);
                if (f is not null) labels.Add((ident.OwnerId, f.Name, f.Tag));
            }
        Send(c, Net.Frame(w =>
        {
            w.Write(Net.FactionState);
            w.Write(own?.Name ?? "");
            w.Write(own?.Tag ?? "");
            w.Write(friendly.Count); foreach (var x in friendly) w.Write(x);
            w.Write(allied.Count); foreach (var x in allied) w.Write(x);
            w.Write(labels.Count);
            foreach (var l in labels) { w.Write(l.owner); w.Write(l.name); w.Write(l.tag); }
        }));
    }

    static bool InInterest(Conn observer, Vector3 remote)
    {
        // A square, not a circle, of half-width ViewRadius times 16 on X and Z; height is ignored,
        // so ViewRadius 8 admits anyone within 128 on both axes.
        float limit = observer.ViewRadius * 16;
        return Math.Abs(remote.X - observer.Pos.X) <= limit && Math.Abs(remote.Z - observer.Pos.Z) <= limit;
    }

    void SendPlayerLeft(Conn dest, int ownerId) => Send(dest, Net.Frame(w =>
    {
        w.Write(Net.PlayerLeft);
        w.Write(ownerId);
    }));

    // Sends each joined player the state of everyone inside its view square, and tells it
    // about players that left that square.
    void BroadcastPositions()
    {
        // Snapshot of live, joined connections so every destination is compared against the same
        // set this tick.
        var members = conns.Values.Where(c => c.Alive && c.Joined).ToArray();
        foreach (var dest in members)
        {
            var present = new HashSet<int>();
            foreach (var other in members)
            {
                if (ReferenceEquals(other, dest) || !InInterest(dest, other.Pos)) continue;
                present.Add(other.OwnerId);
                // RemotePlayers remembers who was sent to dest, so a later tick can send
                // PlayerLeft once they move out.
                dest.RemotePlayers.Add(other.OwnerId);
                SendPlayerState(dest, other);
            }
            // Copied to an array because entries are removed from RemotePlayers inside the loop.
            foreach (var ownerId in dest.RemotePlayers.ToArray())
                if (!present.Contains(ownerId))
                {
                    dest.RemotePlayers.Remove(ownerId);
                    SendPlayerLeft(dest, ownerId);
                }
        }
    }

    /// <summary>
    /// Built per call; unlike chunk frames, player state is not cached.
    /// </summary>
    byte[] BuildPlayerState(Conn p) => Net.Frame(w =>
    {
        w.Write(Net.PlayerState);
        // The shield reads armor slot 4 and needs an array longer than 4; slots 0 to 3 are copied
        // below and a null Armor writes zeros.
        var state = new PlayerStateData
        {
            OwnerId = p.OwnerId, X = p.Pos.X, Y = p.Pos.Y, Z = p.Pos.Z,
            Yaw = p.Yaw, Pitch = p.Pitch, Mode = (GameMode)p.Mode,
            ColorIndex = (byte)p.ColorIndex,
            Name = p.Name, Uid = p.Uid ?? "",
            Held = p.Held, Vehicle = p.Vehicle, Disguise = p.Disguise, Sneaking = p.Sneaking,
            Seated = p.Seated,
            ShieldEquipped = p.Armor?.Length > 4 && p.Armor[4] == ItemType.Shield,
            ShieldRaised = p.Blocking,
            SleepPose = p.SleepPose,
        };
        for (int i = 0; i < 4; i++) state.Armor[i] = (ItemType)(ushort)(p.Armor?[i] ?? 0);
        PlayerNetworkCodec.WriteState(w, state);
    });

    void SendPlayerState(Conn dest, Conn p) => Send(dest, BuildPlayerState(p));

    // --- Settlements (v1.5) ---------------------------------------------

    void SendSettlements(Conn dest) => Send(dest, Net.Frame(w =>
    {
        // The whole settlements collection is encoded on every send.
        w.Write(Net.Settlements);
        SettlementCodec.Write(w, settlements);
    }));

    string LoadOrCreateWorldId()
    {
        // A persistent plugin world with a map file uses that file, a standalone server uses
        // SavePath, and every other case uses MapFile; the config path is the last fallback when
        // the choice is blank.
        var storagePath = IsPersistentPluginWorld && !string.IsNullOrWhiteSpace(config.MapFile) ? config.MapFile
            : config.Role == ServerRole.Survival ? SavePath
            : config.MapFile;
        if (string.IsNullOrWhiteSpace(storagePath)) storagePath = configPath;
        var path = storagePath + ".worldid";
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // A stored id is reused only when its trimmed text is 1 to 64 characters long;
                // anything else is replaced by a new one.
                if (existing.Length is > 0 and <= 64) return existing;
            }
            // The "N" format gives 32 hex digits without hyphens, within the accepted length.
            var created = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, created);
            return created;
        }
        catch (Exception error)
        {
            Console.WriteLine("World id sidecar unavailable (" + error.Message + "); using a per-boot id.");
            return Guid.NewGuid().ToString("N");
        }
    }

    ulong HashOf(Chunk ch)
    {
        var key = (ch.ChunkX, ch.ChunkZ);
        // The cached hash is reused only for the same Chunk instance at the same BlockRevision; a
        // reloaded chunk object recomputes it.
        if (chunkHashes.TryGetValue(key, out var cached) && ReferenceEquals(cached.ch, ch)
            && cached.rev == ch.BlockRevision) return cached.hash;
        var h = ch.ComputeBlockHash();
        chunkHashes[key] = (ch, ch.BlockRevision, h);
        return h;
    }

    ChunkManifestEntry ManifestEntryFor(Chunk ch)
    {
        // -1 stands for an unowned chunk, matching the value BroadcastOwner sends on release.
        int owner = world.TryGetOwner(ch.ChunkX, ch.ChunkZ, out int o) ? o : -1;
        return new ChunkManifestEntry(ch.ChunkX, ch.ChunkZ, HashOf(ch), owner, world.IsHomeChunk(ch.ChunkX, ch.ChunkZ));
    }

    // Shared frame for a chunk revision, cached so fan-out does not re-encode it per recipient.
    // Invalidated by block revision, ownership or home change.
    byte[] FrameFor(Chunk ch)
    {
        var key = (ch.ChunkX, ch.ChunkZ);
        // Owner and home are read fresh every call because they are part of the encoded frame and
        // part of the cache check.
        int owner = world.TryGetOwner(ch.ChunkX, ch.ChunkZ, out int o) ? o : -1;
        bool home = world.IsHomeChunk(ch.ChunkX, ch.ChunkZ);
        if (chunkFrames.TryGetValue(key, out var c) && ReferenceEquals(c.ch, ch) && c.rev == ch.BlockRevision
            && c.owner == owner && c.home == home) return c.frame;
        var f = Net.Frame(w => { w.Write(Net.AddChunk);
            // CopyBlocks encodes a snapshot of the blocks.
            ChunkNetworkCodec.WriteChunk(w, new ChunkNetworkData(ch.ChunkX, ch.ChunkZ, owner, home, ch.CopyBlocks())); });
        chunkFrames[key] = (ch, ch.BlockRevision, owner, home, f);
        return f;
    }

    void SendChunk(Conn dest, Chunk ch)
    {
        var frame = FrameFor(ch);
        // Interlocked keeps the counters correct when several threads send at once.
        if (perfEnabled) { System.Threading.Interlocked.Increment(ref perfChunksSent); System.Threading.Interlocked.Add(ref perfChunkBytes, frame.Length); }
        Send(dest, frame);
    }

    void BroadcastOwner(int cx, int cz, int owner, bool home)
    {
        // Shops that no longer fit the new owner are removed before clients hear of the change.
        RemoveInvalidShops(cx, cz, owner);
        Broadcast(Net.Frame(w =>
        {
            w.Write(Net.Owner);
            ChunkNetworkCodec.WriteOwnership(w, new ChunkOwnershipData(cx, cz, owner, home));
        }));
    }

    void RemovePlayer(Conn c)
    {
        // TryRemove lets only the first caller run the teardown, so a second call for the same
        // connection does nothing.
        if (conns.TryRemove(c.ConnId, out _))
        {
            // Close errors are ignored; the connection is already out of conns.
            try { c.Tcp.Close(); } catch { }
            if (!string.IsNullOrWhiteSpace(c.Uid) && c.WorldweaverEnabled)
                worldweaver.SetCapability(c.Uid, new WorldweaverCapability(false, 2, "", 0));
            if (c.Joined)
            {
                // Forget this player for everyone still connected.
                foreach (var o in conns.Values) o.RemotePlayers.Remove(c.OwnerId);
                plugins.PlayerLeft(ToPluginPlayer(c));
                // Everyone still joined is told, regardless of view distance.
                Broadcast(Net.Frame(w => { w.Write(Net.PlayerLeft); w.Write(c.OwnerId); }));
                Console.WriteLine($"{c.Name} left. {CountJoined()} online.");
            }
        }
    }

    int CountJoined() { int n = 0; foreach (var c in conns.Values) if (c.Alive && c.Joined) n++; return n; }

    void Send(Conn c, byte[] frame)
    {
        if (!c.Alive) return;
        try
        {
            // The per-connection WriteLock stops frames from different threads interleaving on one
            // stream.
            lock (c.WriteLock) c.Stream.Write(frame, 0, frame.Length);
            if (perfEnabled)
            {
                System.Threading.Interlocked.Increment(ref perfOutboundFrames);
                System.Threading.Interlocked.Add(ref perfOutboundBytes, frame.Length);
            }
        }
        // A failed write marks the connection dead.
        catch { c.Alive = false; }
    }

    void Broadcast(byte[] frame) { foreach (var c in conns.Values) if (c.Alive && c.Joined) Send(c, frame); }

    // --- Plugin API bridge ---------------------------------------------------

    Alritix.PluginApi.PluginPlayer ToPluginPlayer(Conn c) => new(
        c.Uid, c.Name, c.OwnerId, c.Pos.X, c.Pos.Y, c.Pos.Z, c.Yaw, c.Pitch);

    IReadOnlyCollection<Alritix.PluginApi.PluginPlayer> PluginPlayers() =>
        conns.Values.Where(c => c.Alive && c.Joined).Select(ToPluginPlayer).ToArray();

    void PluginBroadcast(string message) =>
        Broadcast(Net.Frame(w => { w.Write(Net.ChatMsg); w.Write(message ?? ""); }));

    /// <summary>
    /// False means no live, joined player matched; a null message is sent as empty text.
    /// </summary>
    bool PluginSendMessage(string playerId, string message)
    {
        var c = PluginConnection(playerId);
        if (c is null) return false;
        SendServerMsg(c, message ?? "");
        return true;
    }

    /// <summary>
    /// Permissions are looked up by the player's name, not by uid.
    /// </summary>
    bool PluginHasPermission(string playerId, string permission) =>
        PluginConnection(playerId) is { } player && perms.Has(player.Name, permission ?? "");

    Alritix.PluginApi.BlockRegion? PluginGetSelection(string playerId)
    {
        var c = PluginConnection(playerId);
        if (c is null || !c.Edit.HasSelection) return null;
        // Bounds gives the two selection corners, copied into the plugin's region type.
        c.Edit.Bounds(out var lo, out var hi);
        return new(new(lo.X, lo.Y, lo.Z), new(hi.X, hi.Y, hi.Z));
    }

    Alritix.PluginApi.PluginChunkPosition? PluginGetHomeChunk(string playerId) =>
        PluginConnection(playerId) is { } c ? new(c.HomeCX, c.HomeCZ) : null;

    IReadOnlyCollection<Alritix.PluginApi.PluginChunkPosition> PluginGetClaimedChunks(string playerId)
    {
        var player = PluginConnection(playerId);
        if (player is null) return Array.Empty<Alritix.PluginApi.PluginChunkPosition>();
        // Every chunk of the world owned by the player, the home chunk included.
        return world.AllChunks()
            .Where(c => world.TryGetOwner(c.ChunkX, c.ChunkZ, out var owner) && owner == player.OwnerId)
            .Select(c => new Alritix.PluginApi.PluginChunkPosition(c.ChunkX, c.ChunkZ))
            .ToArray();
    }

    bool PluginSetHomeChunk(string playerId, Alritix.PluginApi.PluginChunkPosition chunk)
    {
        var c = PluginConnection(playerId);
        if (c?.Idn is null) return false;
        // Refuses a chunk owned by someone else; an unowned chunk or one already owned by the
        // player is accepted.
        if (world.TryGetOwner(chunk.X, chunk.Z, out int owner) && owner != c.OwnerId) return false;
        // The chunk is loaded before its owner and home flag are set.
        EnsureChunkLoaded(chunk.X, chunk.Z);
        world.SetOwner(chunk.X, chunk.Z, c.OwnerId);
        world.MarkHome(chunk.X, chunk.Z);
        // Both the live connection and the stored identity get the new home, so it survives a
        // reconnect.
        c.HomeCX = chunk.X; c.HomeCZ = chunk.Z; c.Idn.HomeCX = chunk.X; c.Idn.HomeCZ = chunk.Z;
        // Guards against the same home coordinate appearing twice in homes.
        if (!homes.Contains((chunk.X, chunk.Z))) homes.Add((chunk.X, chunk.Z));
        BroadcastOwner(chunk.X, chunk.Z, c.OwnerId, true);
        return true;
    }

    bool PluginIsChunkClaimed(Alritix.PluginApi.PluginChunkPosition chunk) =>
        world.TryGetOwner(chunk.X, chunk.Z, out _);

    bool PluginClaimChunk(string playerId, Alritix.PluginApi.PluginChunkPosition chunk)
    {
        var c = PluginConnection(playerId);
        if (c is null) return false;
        // Same ownership rule as the home setter, but the existing home flag is kept and broadcast
        // unchanged.
        if (world.TryGetOwner(chunk.X, chunk.Z, out int owner) && owner != c.OwnerId) return false;
        EnsureChunkLoaded(chunk.X, chunk.Z);
        world.SetOwner(chunk.X, chunk.Z, c.OwnerId);
        BroadcastOwner(chunk.X, chunk.Z, c.OwnerId, world.IsHomeChunk(chunk.X, chunk.Z));
        return true;
    }

    bool PluginReleaseChunk(string playerId, Alritix.PluginApi.PluginChunkPosition chunk)
    {
        var c = PluginConnection(playerId);
        // The player's own home chunk, an unowned chunk and someone else's chunk are all refused.
        if (c is null || (c.HomeCX == chunk.X && c.HomeCZ == chunk.Z)
            || !world.TryGetOwner(chunk.X, chunk.Z, out int owner) || owner != c.OwnerId) return false;
        world.ClearOwner(chunk.X, chunk.Z);
        world.UnmarkHome(chunk.X, chunk.Z);
        homes.Remove((chunk.X, chunk.Z));
        // Owner -1 and home false tell clients the chunk is now free.
        BroadcastOwner(chunk.X, chunk.Z, -1, false);
        return true;
    }

    bool PluginEnsureChunk(Alritix.PluginApi.PluginChunkPosition chunk)
    {
        // Loads the chunk without sending it to anyone and reports whether it is now present.
        EnsureChunkLoaded(chunk.X, chunk.Z);
        // True means the chunk is present in the world after the load attempt.
        return world.GetChunk(chunk.X, chunk.Z) is not null;
    }

    /// <summary>
    /// Matches uid or name case-insensitively, first match wins; a null id is treated as empty
    /// text.
    /// </summary>
    Conn? PluginConnection(string playerId) => conns.Values.FirstOrDefault(c =>
        c.Alive && c.Joined && (c.Uid.Equals(playerId ?? "", StringComparison.OrdinalIgnoreCase)
            || c.Name.Equals(playerId ?? "", StringComparison.OrdinalIgnoreCase)));
    Alritix.PluginApi.PluginPlayer? PluginGetPlayer(string playerId) =>
        PluginConnection(playerId) is { } c ? ToPluginPlayer(c) : null;

    // The client owns its own position, so a teleport updates the server copy and tells the
    // client where it now stands.
    bool PluginTeleportPlayer(string playerId, Alritix.PluginApi.PluginLocation location)
    {
        var c = PluginConnection(playerId);
        // NaN or infinite coordinates are rejected before anything is changed.
        if (c is null || !float.IsFinite(location.X) || !float.IsFinite(location.Y) || !float.IsFinite(location.Z)) return false;
        if (!WorldBorder.Contains(location.X, location.Z)) return false; // wayward plugins stay out
        // Any boat is released and the seat cleared so the player is not left attached at the old
        // spot.
        ReleaseBoat(c, null);
        c.Pos = new Vector3(location.X, location.Y, location.Z);
        c.Seated = false;
        c.Yaw = location.Yaw;
        c.Pitch = location.Pitch;
        Send(c, Net.Frame(w =>
        {
            w.Write(Net.Teleport);
            w.Write(location.X); w.Write(location.Y); w.Write(location.Z);
        }));
        return true;
    }

    bool PluginSetGameMode(string playerId, Alritix.PluginApi.PluginGameMode gameMode)
    {
        var c = PluginConnection(playerId);
        // Values not defined in PluginGameMode are refused before the cast.
        if (c is null || !Enum.IsDefined(typeof(Alritix.PluginApi.PluginGameMode), gameMode)) return false;
        var mode = (GameMode)gameMode;
        c.Mode = (int)mode;
        Send(c, Net.Frame(w => { w.Write(Net.ForceMode); w.Write((byte)mode); }));
        return true;
    }

    bool PluginSetDisguise(string playerId, ushort blockId)
    {
        var c = PluginConnection(playerId);
        var block = (BlockType)blockId;
        // Ids that are not defined BlockType values are refused.
        if (c is null || !Enum.IsDefined(block)) return false;
        c.Disguise = block; // next PlayerState frame carries it to everyone
        return true;
    }

    /// <summary>
    /// -1 signals an unknown player, since real health is never below zero.
    /// </summary>
    int PluginGetHealth(string playerId) => PluginConnection(playerId) is { } c ? c.Health : -1;
    bool PluginSetHealth(string playerId, int health)
    {
        var c = PluginConnection(playerId);
        if (c is null) return false;
        // Out-of-range values are clamped, not refused: 55 becomes 40 and -3 becomes 0, and the
        // client is told the stored value.
        c.Health = Math.Clamp(health, 0, 40);
        SendHealth(c);
        return true;
    }

    int PluginGetItemCount(string playerId, int itemId) =>
        PluginConnection(playerId) is { Inventory: { } inv } c && itemId >= 0 && itemId < inv.Length ? inv[itemId] : -1;
    bool PluginSetItemCount(string playerId, int itemId, int count)
    {
        var c = PluginConnection(playerId);
        // Negative counts and ids outside the inventory are refused without changing anything.
        if (c is not { Inventory: { } inv } || itemId < 0 || itemId >= inv.Length || count < 0) return false;
        inv[itemId] = count; SendInventory(c); return true;
    }

    bool PluginClearInventory(string playerId)
    {
        var c = PluginConnection(playerId);
        if (c is not { Inventory: { } inv }) return false;
        // The inventory array is zeroed in place and resent whole.
        Array.Clear(inv); SendInventory(c); return true;
    }

    bool PluginClearArmor(string playerId)
    {
        var c = PluginConnection(playerId);
        if (c is not { Armor: { } armor }) return false;
        Array.Clear(armor); SendArmor(c); return true;
    }

    int PluginGetContainerItemCount(Alritix.PluginApi.BlockPosition position, int itemId)
    {
        // Ids outside 0 to 397 give -1; a position with no stored chest contents gives 0.
        if (itemId < 0 || itemId >= Items.Count) return -1;
        return chests.TryGetValue(new(position.X, position.Y, position.Z), out int[]? counts)
            && itemId < counts.Length ? counts[itemId] : 0;
    }

    bool PluginSetContainerItemCount(Alritix.PluginApi.BlockPosition position, int itemId, int count)
    {
        if (itemId < 0 || itemId >= Items.Count || count < 0) return false;
        var pos = new Vector3i(position.X, position.Y, position.Z);
        // Only a position that really holds a chest block can be written.
        if (world.GetBlock(pos.X, pos.Y, pos.Z) != BlockType.Chest) return false;
        // Contents are created on first write, so an empty chest has no entry until a plugin or
        // player fills it.
        if (!chests.TryGetValue(pos, out int[]? target)) chests[pos] = target = new int[Items.Count];
        // The full contents are broadcast after every single-item change.
        target[itemId] = count; BroadcastChestSnapshot(pos, target, null); return true;
    }
}
