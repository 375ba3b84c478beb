/*
 * Lets plugins act on the running world and keeps the save path that persists it. Plugins can
 * clear containers, set blocks and the time of day, spawn creatures, play their sounds, and
 * capture or restore block regions. NPCs are mobs with a name kept in npcNames and a hologram
 * position in npcNameTags, and every NPC change keeps both in step. Chunks are loaded from and
 * written back to the region store, with persistedChunkRevisions recording the last written
 * revision so unchanged chunks are skipped. SaveWorld flushes those chunks first, then writes the
 * remaining state to a temporary file and moves it over the save.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.IO.Compression;
using System.Linq;

namespace Alritix;

public partial class NetServer : IPluginNpcHost
{
    private bool PluginClearContainer(Alritix.PluginApi.BlockPosition position)
    {
        // Returns false without touching chests unless the block at this position is a container.
        var pos = new Vector3i(position.X, position.Y, position.Z);
        if (world.GetBlock(pos.X, pos.Y, pos.Z) != BlockType.Chest) return false;
        // A container with no stored slots gets a fresh zero-filled array; one that has slots is
        // zeroed in place. Either way every client receives the emptied contents.
        if (!chests.TryGetValue(pos, out var slots))
            chests[pos] = slots = new int[Items.Count];
        else Array.Clear(slots, 0, slots.Length);
        BroadcastChestSnapshot(pos, slots, null);
        return true;
    }

    private bool PluginSetBlock(int x, int y, int z, ushort blockId)
    {
        var block = (BlockType)blockId;
        // The raw ID is cast first, so any number with no named BlockType member is rejected
        // before the world is edited.
        if (!Enum.IsDefined(typeof(BlockType), block)) return false;
        if (!world.ForceEdit(x, y, z, block)) return false;
        Broadcast(BlockFrame(x, y, z, block, false));
        // Runs only after ForceEdit reported success and the new block was broadcast, and receives
        // the new block type.
        ClearSign(new Vector3i(x, y, z), block);
        return true;
    }

    private bool PluginTryParseBlock(string name, out ushort blockId)
    {
        // A null name is treated as empty. On failure blockId is set to 0 because an out parameter
        // must be assigned.
        if (Commands.ParseBlock(name ?? "", out var block))
        {
            blockId = (ushort)block;
            return true;
        }
        blockId = 0;
        return false;
    }

    private bool PluginSetTimeOfDay(string value)
    {
        if (!Config.TryParseTimeOfDay(value ?? "", out var time)) return false;
        // Keeps the whole day count and replaces only the fraction. For example, gameDay 12.8 with
        // a parsed time of 0.25 becomes 12.25.
        gameDay = Math.Floor(gameDay) + time;
        UpdateDaylight();
        // Daylight is recomputed before the new gameDay is sent to all clients.
        Broadcast(Net.Frame(w => { w.Write((byte)16); w.Write(gameDay); }));
        return true;
    }

    private System.Collections.Generic.IReadOnlyList<string> PluginCreatureNames()
        => MobInspectionSpawner.Targets.Select(target => target.Name).ToArray();

    private bool PluginSpawnCreature(string playerId, string creatureName, out string message)
    {
        // Every failure path fills message with text for the player and returns false.
        var conn = PluginConnection(playerId);
        if (conn == null) { message = "That player is not online."; return false; }
        var target = MobInspectionSpawner.Find(creatureName ?? "");
        if (target == null) { message = "Unknown creature. Try /spawn list."; return false; }
        // With yaw 0 the forward vector is +Z. Only the horizontal direction is used, so looking
        // up or down doesn't move the spawn point.
        var forward = new Vector3(MathF.Sin(conn.Yaw), 0f, MathF.Cos(conn.Yaw));
        var anchor = conn.Pos + forward * 6f;
        // The anchor is floored to a block column and centred at +0.5, with Y taken from the
        // surface height. For example, a player at (10.2, 64, 3.7) with yaw 0 gives an anchor of
        // (10.2, 64, 9.7), column (10, 9), and a spawn at (10.5, surface, 9.5).
        int x = (int)MathF.Floor(anchor.X), z = (int)MathF.Floor(anchor.Z);
        var position = new Vector3(x + 0.5f, world.GetSurfaceHeight(x, z), z + 0.5f);
        if (!MobInspectionSpawner.TrySpawn(mobs, world, target, position, x, z))
        { message = target.Requirement ?? $"Couldn't place {target.Label} there."; return false; }
        message = target.Note is null ? $"Spawned {target.Label} 6 blocks ahead." : $"Spawned {target.Label} 6 blocks ahead. {target.Note}";
        return true;
    }

    private bool PluginTryPlayCreatureSound(string playerId, string creatureName, string cue, out string message)
    {
        var conn = PluginConnection(playerId);
        if (conn == null) { message = "That player is not online."; return false; }
        var target = MobInspectionSpawner.Find(creatureName ?? "");
        if (target == null) { message = "Unknown creature. Try /spawn list."; return false; }
        // A blank cue means ambient. Other cues are trimmed and lower-cased, so " Hurt " matches
        // hurt.
        cue = string.IsNullOrWhiteSpace(cue) ? "ambient" : cue.Trim().ToLowerInvariant();
        if (cue is not ("ambient" or "move" or "warn" or "hurt" or "attack" or "death" or "break"))
        { message = "Unknown sound cue."; return false; }
        // The cue is sent only to the requesting player's connection, not broadcast. The codes run
        // from ambient 0 to break 6, in the order of the check above.
        Send(conn, Net.Frame(w => Net.WriteMobSound(w, target.Species, cue switch { "move" => 1, "warn" => 2, "hurt" => 3, "attack" => 4, "death" => 5, "break" => 6, _ => 0 })));
        message = $"Played {target.Name} {cue} sound.";
        return true;
    }

    /// <summary>
    /// Any plugin type not listed maps to Pig, and NpcType maps unknown species back to Pig as
    /// well. The two switches must stay mirror images so that a type round-trips.
    /// </summary>
    private static MobSpecies NpcSpecies(Alritix.PluginApi.PluginNpcType type) => type switch
    {
        Alritix.PluginApi.PluginNpcType.Zombie => MobSpecies.Zombie,
        Alritix.PluginApi.PluginNpcType.Skeleton => MobSpecies.Skeleton,
        Alritix.PluginApi.PluginNpcType.Creeper => MobSpecies.SporeProwler,
        Alritix.PluginApi.PluginNpcType.Spider => MobSpecies.Spider,
        Alritix.PluginApi.PluginNpcType.Golem => MobSpecies.Golem,
        Alritix.PluginApi.PluginNpcType.Drowned => MobSpecies.Drowned,
        Alritix.PluginApi.PluginNpcType.Slime => MobSpecies.Slime,
        Alritix.PluginApi.PluginNpcType.Phantom => MobSpecies.Ashwing,
        Alritix.PluginApi.PluginNpcType.Injector => MobSpecies.Injector,
        _ => MobSpecies.Pig,
    };

    private static Alritix.PluginApi.PluginNpcType NpcType(MobSpecies species) => species switch
    {
        MobSpecies.Zombie => Alritix.PluginApi.PluginNpcType.Zombie,
        MobSpecies.Skeleton => Alritix.PluginApi.PluginNpcType.Skeleton,
        MobSpecies.SporeProwler => Alritix.PluginApi.PluginNpcType.Creeper,
        MobSpecies.Spider => Alritix.PluginApi.PluginNpcType.Spider,
        MobSpecies.Golem => Alritix.PluginApi.PluginNpcType.Golem,
        MobSpecies.Drowned => Alritix.PluginApi.PluginNpcType.Drowned,
        MobSpecies.Slime => Alritix.PluginApi.PluginNpcType.Slime,
        MobSpecies.Ashwing => Alritix.PluginApi.PluginNpcType.Phantom,
        MobSpecies.Injector => Alritix.PluginApi.PluginNpcType.Injector,
        _ => Alritix.PluginApi.PluginNpcType.Pig,
    };

    private Alritix.PluginApi.PluginNpc ToPluginNpc(Mob npc)
        => new(npc.Id, npcNames.TryGetValue(npc.Id, out var name) ? name : "", NpcType(npc.Species), new(npc.Pos.X, npc.Pos.Y, npc.Pos.Z, npc.Yaw), (ushort)npc.Held);

    IReadOnlyCollection<Alritix.PluginApi.PluginNpc> IPluginNpcHost.Npcs()
        => mobs.Npcs().Select(ToPluginNpc).ToArray();

    Alritix.PluginApi.PluginNpc IPluginNpcHost.GetNpc(int npcId)
        => mobs.TryGetNpc(npcId, out var npc) ? ToPluginNpc(npc) : null;

    int IPluginNpcHost.SpawnNpc(string name, Alritix.PluginApi.PluginNpcType type, Alritix.PluginApi.PluginLocation location)
    {
        // Returns 0 on every rejection, so callers treat 0 as failure: an undefined type, a
        // non-finite coordinate or yaw, or reaching MaxPluginNpcs.
        if (!Enum.IsDefined(typeof(Alritix.PluginApi.PluginNpcType), type)) return 0;
        if (!IsFinite(location) || mobs.NpcCount >= MaxPluginNpcs) return 0;
        var id = mobs.SpawnNpc(new Vector3(location.X, location.Y, location.Z), NpcSpecies(type), location.Yaw, ItemType.None);
        // Runs even for an empty name, so npcNames gets an entry for every spawned NPC.
        SetNpcNameTag(id, name);
        return id;
    }

    bool IPluginNpcHost.RemoveNpc(int npcId)
    {
        if (!mobs.RemoveNpc(npcId)) return false;
        // The hologram is cleared while its position is still in npcNameTags, and only then is the
        // name forgotten.
        ClearNpcNameTag(npcId);
        npcNames.Remove(npcId);
        return true;
    }

    bool IPluginNpcHost.MoveNpc(int npcId, Alritix.PluginApi.PluginLocation location)
    {
        if (!IsFinite(location) || !mobs.MoveNpc(npcId, new(location.X, location.Y, location.Z), location.Yaw)) return false;
        // Once the move succeeds, the tag is re-sent only if the NPC's tag block position actually
        // changed.
        RefreshNpcNameTag(npcId);
        return true;
    }

    bool IPluginNpcHost.SetNpcLook(int npcId, float yaw)
        => float.IsFinite(yaw) && mobs.SetNpcLook(npcId, yaw);

    bool IPluginNpcHost.SetNpcName(int npcId, string name)
    {
        if (!mobs.TryGetNpc(npcId, out _)) return false;
        SetNpcNameTag(npcId, name);
        return true;
    }

    bool IPluginNpcHost.SetNpcHeldItem(int npcId, int itemId)
    {
        // The int is narrowed to 16 bits before the enum check, so only the low 16 bits of itemId
        // are tested.
        var item = (ItemType)(ushort)itemId;
        return Enum.IsDefined(typeof(ItemType), item) && mobs.SetNpcHeld(npcId, item);
    }

    bool IPluginNpcHost.SetNpcFace(int npcId, byte face)
        => mobs.SetNpcFace(npcId, face);

    /// <summary>
    /// All four components must be finite. NaN or infinity in any of them rejects the location.
    /// </summary>
    private static bool IsFinite(Alritix.PluginApi.PluginLocation location)
        => float.IsFinite(location.X) && float.IsFinite(location.Y) && float.IsFinite(location.Z) && float.IsFinite(location.Yaw);

    /// <summary>
    /// Floors the NPC position to a block and lifts it by the species offset. For example, a zombie
    /// at (4.7, 63.2, -1.3) gets its tag at (4, 65, -2).
    /// </summary>
    private static Vector3i NpcNameTagPosition(Mob npc)
        => new((int)MathF.Floor(npc.Pos.X), (int)MathF.Floor(npc.Pos.Y) + NpcNameTagYOffset(npc.Species), (int)MathF.Floor(npc.Pos.Z));

    private static int NpcNameTagYOffset(MobSpecies species) => species == MobSpecies.Ashwing ? 1 : 2;

    private void SetNpcNameTag(int npcId, string name)
    {
        // The name is trimmed and cut to MaxPluginNpcNameLength. It is stored even when empty or
        // when the NPC is gone, so later refreshes see the same text.
        name = (name ?? "").Trim();
        if (name.Length > MaxPluginNpcNameLength) name = name[..MaxPluginNpcNameLength];
        npcNames[npcId] = name;
        // The old tag is removed before a new one is shown, so a moved NPC never leaves a stale
        // hologram behind.
        ClearNpcNameTag(npcId);
        if (name.Length == 0 || !mobs.TryGetNpc(npcId, out var npc)) return;
        var position = NpcNameTagPosition(npc);
        npcNameTags[npcId] = position;
        Broadcast(HologramFrame(position, name));
    }

    private void RefreshNpcNameTag(int npcId)
    {
        // Does nothing for an NPC that has no name, an empty name, or no longer exists.
        if (!npcNames.TryGetValue(npcId, out var name) || name.Length == 0 || !mobs.TryGetNpc(npcId, out var npc)) return;
        var position = NpcNameTagPosition(npc);
        if (npcNameTags.TryGetValue(npcId, out var current) && current.Equals(position)) return;
        SetNpcNameTag(npcId, name);
    }

    private void ClearNpcNameTag(int npcId)
    {
        if (!npcNameTags.Remove(npcId, out var position)) return;
        // The slot is re-broadcast with whatever regular hologram is stored at that position, or
        // empty text, so removing a tag doesn't wipe a real hologram there.
        Broadcast(HologramFrame(position, holograms.TryGetValue(position, out var text) ? text : ""));
    }

    private Alritix.PluginApi.RegionSnapshot PluginCaptureRegion(Alritix.PluginApi.BlockRegion requested)
    {
        // The region is normalized so Min is at most Max on each axis before its volume is checked
        // against the 1,000,000 block cap.
        var region = requested.Normalize();
        if (region.Volume > 1_000_000) throw new ArgumentOutOfRangeException(nameof(requested), "Region snapshots are limited to 1,000,000 blocks.");
        var blocks = new ushort[(int)region.Volume];
        int index = 0;
        // Cells are stored x outermost, then y, with z innermost. PluginRestoreRegion walks the
        // same order, so both loops must change together.
        for (int x = region.Min.X; x <= region.Max.X; x++)
        for (int y = region.Min.Y; y <= region.Max.Y; y++)
        for (int z = region.Min.Z; z <= region.Max.Z; z++)
            blocks[index++] = (ushort)world.GetBlock(x, y, z);
        return new(region, blocks);
    }

    private void PluginRestoreRegion(Alritix.PluginApi.RegionSnapshot snapshot)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        var region = snapshot.Region.Normalize();
        if (region.Volume > 1_000_000) throw new ArgumentOutOfRangeException(nameof(snapshot), "Region snapshots are limited to 1,000,000 blocks.");
        // Every entry is checked before any cell is written, so a short snapshot or an ID that
        // isn't a defined BlockType raises InvalidDataException and leaves the world untouched.
        if (snapshot.Blocks.Length < region.Volume) throw new InvalidDataException("Snapshot has fewer block entries than its region.");
        foreach (var id in snapshot.Blocks.AsSpan(0, (int)region.Volume))
            if (!Enum.IsDefined(typeof(BlockType), (BlockType)id)) throw new InvalidDataException($"Snapshot contains invalid block ID {id}.");
        // The list collects only cells whose block actually changed, so clients are sent the real
        // differences.
        var changed = new List<(int X, int Y, int Z, BlockType Type)>((int)region.Volume);
        int index = 0;
        for (int x = region.Min.X; x <= region.Max.X; x++)
        for (int y = region.Min.Y; y <= region.Max.Y; y++)
        for (int z = region.Min.Z; z <= region.Max.Z; z++)
        {
            var type = (BlockType)snapshot.Blocks[index++];
            if (world.SetBlockRaw(x, y, z, type)) changed.Add((x, y, z, type));
        }
        // Lighting is recomputed once over the region's x/z extent after all raw writes, rather
        // than once per block.
        world.RelightArea(region.Min.X, region.Max.X, region.Min.Z, region.Max.Z);
        BroadcastEdits(changed);
    }

    private void BroadcastWeather()
    {
        var weather = WeatherFrame();
        // Only live, joined connections receive the frame, and it is built once for all of them.
        foreach (var c in conns.Values)
            if (c.Alive && c.Joined) Send(c, weather);
    }

    private void SendWeather(Conn c) { Send(c, WeatherFrame()); }

    private void ApplyGameRules()
    {
        // Copies the rule values onto the config flags and onto the mob manager, so the rules take
        // effect on the server side.
        config.DayCycle = config.GameRules.DoDaylightCycle;
        config.Mobs = config.GameRules.DoMobSpawning;
        config.MobBlockBreak = config.GameRules.MobGriefing;
        mobs.AllowMobBlockBreak = config.GameRules.MobGriefing;
    }

    private void BroadcastGameRules()
    {
        var rules = GameRulesFrame();
        foreach (var c in conns.Values)
            if (c.Alive && c.Joined) Send(c, rules);
    }

    private void SendGameRules(Conn c) { Send(c, GameRulesFrame()); }
    private byte[] GameRulesFrame() => Net.Frame(w => { w.Write((byte)92); config.GameRules.Write(w); w.Write(true); w.Write(config.GameRules.DoFireSpread); });

    private byte[] WeatherFrame() => Net.Frame(w =>
    {
        w.Write(Net.Weather);
        w.Write((byte)world.Weather.Kind);
        w.Write(world.Weather.Intensity);
        w.Write(totalSeconds);
        w.Write(world.Weather.NextChangeAt);
        w.Write(world.Weather.ThunderFlashUntil);
        w.Write(world.Weather.NextThunderAt);
        w.Write(world.Weather.LightningSequence);
    });

    private void BroadcastNaturalLightning()
    {
        // Does nothing when no joined player is online.
        var online = conns.Values.Where(c => c.Alive && c.Joined).ToArray();
        if (online.Length == 0) return;
        var player = online[rng.Next(online.Length)];
        var strike = player.Pos;
        bool found = false;
        // Tries up to 10 random points in a ring 18 to 56 blocks from one random player, keeping
        // the first column with a surface. For example, angle 0 and distance 20 from x 100.3 gives
        // column x 120. If every try fails, no strike is sent.
        for (int tries = 0; tries < 10; tries++)
        {
            double angle = rng.NextDouble() * Math.PI * 2;
            float distance = 18 + (float)rng.NextDouble() * 38;
            int x = (int)Math.Floor(player.Pos.X + Math.Cos(angle) * distance);
            int z = (int)Math.Floor(player.Pos.Z + Math.Sin(angle) * distance);
            if (!world.TryGetSurfaceHeight(x, z, out int y)) continue;
            strike = new Vector3(x + .5f, y, z + .5f);
            found = true;
            break;
        }
        if (!found) return;
        Broadcast(Net.Frame(w => { w.Write(Net.LightningStrike); w.Write(strike.X); w.Write(strike.Y); w.Write(strike.Z); }));
    }
    private bool ChunkExists(int chunkX, int chunkZ)
        => world.GetChunk(chunkX, chunkZ) != null || (regionChunks?.Contains(chunkX, chunkZ) ?? false);

    private Chunk LoadResidentChunk(int chunkX, int chunkZ)
    {
        var resident = world.GetChunk(chunkX, chunkZ);
        // A chunk in memory is returned as is. Without a region store there is nowhere else to
        // look, so a missing chunk yields null.
        if (resident != null || regionChunks is null) return resident;
        if (!regionChunks.TryRead(chunkX, chunkZ, out var blocks, out var storedOwner, out var homeChunk)) return null;
        // Ownership the world already records takes precedence over the owner stored with the
        // chunk. The home flag is set if either source marks the chunk as home.
        int owner = world.TryGetOwner(chunkX, chunkZ, out int recordedOwner) ? recordedOwner : storedOwner;
        world.InstallChunk(chunkX, chunkZ, blocks, owner, world.IsHomeChunk(chunkX, chunkZ) || homeChunk);
        var loaded = world.GetChunk(chunkX, chunkZ);
        // The revision just loaded is recorded, so SaveResidentChunk can skip writing this chunk
        // until its blocks change.
        if (loaded != null) persistedChunkRevisions[WorldChunkStore<Chunk>.Key(chunkX, chunkZ)] = loaded.BlockRevision;
        return loaded;
    }

    private Chunk EnsureChunkLoaded(int chunkX, int chunkZ)
        => LoadResidentChunk(chunkX, chunkZ) ?? world.EnsureChunk(chunkX, chunkZ);

    /// <summary>Loads the chunk holding block column (x, z); false when it cannot be had.</summary>
    private bool LoadBedAuthorityChunk(int x, int z)
        => EnsureChunkLoaded(world.ChunkOf(x, z).Cx, world.ChunkOf(x, z).Cz) != null;

    /// <summary>The same for the column a bed half goes into, which must lie inside the border.</summary>
    private bool EnsureBedSpaceLoaded(int x, int z, BlockType half)
        => WorldBorder.ContainsBlock(x, z) && LoadBedAuthorityChunk(x, z);

    private void SaveResidentChunk(Chunk chunk)
    {
        if (regionChunks is null || chunk is null) return;
        long key = WorldChunkStore<Chunk>.Key(chunk.ChunkX, chunk.ChunkZ);
        // Skips the write only when the recorded revision matches and the store still holds the
        // chunk.
        if (persistedChunkRevisions.TryGetValue(key, out long revision) && revision == chunk.BlockRevision && regionChunks.Contains(chunk.ChunkX, chunk.ChunkZ)) return;
        // An unclaimed chunk is written with owner -1.
        int owner = world.TryGetOwner(chunk.ChunkX, chunk.ChunkZ, out int claimedBy) ? claimedBy : -1;
        regionChunks.Write(chunk.ChunkX, chunk.ChunkZ, CopyPersistentBlocks(chunk), owner, world.IsHomeChunk(chunk.ChunkX, chunk.ChunkZ));
        persistedChunkRevisions[key] = chunk.BlockRevision;
    }

    private void FlushResidentChunks()
    {
        if (regionChunks is null) return;
        // Takes a snapshot with ToArray before saving each chunk.
        foreach (var chunk in world.AllChunks().ToArray()) SaveResidentChunk(chunk);
    }

    private void EvictFarChunks()
    {
        // Runs at most once every two seconds of totalSeconds, and only when a region store exists
        // to take evicted chunks.
        if (regionChunks is null || totalSeconds < nextChunkEviction) return;
        nextChunkEviction = totalSeconds + 2;
        var players = conns.Values.Where(c => c.Alive && c.Joined).ToArray();
        int evictedCells = 0;
        foreach (var chunk in world.AllChunks().ToArray())
        {
            bool needed = false;
            foreach (var player in players)
            {
                var (centerX, centerZ) = world.ChunkOf(player.Pos.X, player.Pos.Z);
                int distance = player.ViewRadius + 2;
                // Distance is the larger of the x and z chunk offsets, with two chunks of margin
                // beyond the view radius. For example, a player in chunk (5, 5) with ViewRadius 8
                // keeps chunks up to 10 away, so chunk (16, 5) is evicted. With no players online,
                // every chunk is evictable.
                if (Math.Max(Math.Abs(chunk.ChunkX - centerX), Math.Abs(chunk.ChunkZ - centerZ)) <= distance) { needed = true; break; }
            }
            if (needed) continue;
            // The chunk is written through before removal, and its cached frame and hash are
            // dropped with it.
            SaveResidentChunk(chunk);
            world.RemoveChunk(chunk.ChunkX, chunk.ChunkZ);
            chunkFrames.Remove((chunk.ChunkX, chunk.ChunkZ));
            chunkHashes.Remove((chunk.ChunkX, chunk.ChunkZ));
            // The number of evictions in one pass is capped at WildlifeRestoreRadius; the
            // remaining chunks wait for later passes.
            if (++evictedCells >= WildlifeRestoreRadius) break;
        }
    }

    private string DefaultSavePath => IsPersistentPluginWorld && !string.IsNullOrWhiteSpace(config.MapFile) ? config.MapFile : SavePath;

    private void SaveWorld() => SaveWorld(DefaultSavePath);

    private bool SaveWorld(string path)
    {
        long started = perfEnabled ? Stopwatch.GetTimestamp() : 0;
        string temp = path + ".tmp";
        try
        {
            // Heap chunks are transparent caches. Write every dirty one through,
            // then atomically replace the on-disk save.
            FlushResidentChunks();
            // Writes go to a sibling .tmp file opened with WriteThrough.
            using var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough);
            using var w = new BinaryWriter(stream);
            w.Write(26);
            w.Write(gameDay);
            w.Write(nextOwnerId);
            w.Write(world.HasWorldSpawn);
            w.Write(world.WorldSpawn.X);
            w.Write(world.WorldSpawn.Y);
            w.Write(world.WorldSpawn.Z);
            w.Write(identities.Count);
            foreach (var a in identities.Values)
            {
                w.Write(a.Uid); w.Write(a.Name); w.Write(a.OwnerId); w.Write(a.ColorIndex); w.Write(a.HomeCX); w.Write(a.HomeCZ);
                // A player with no inventory is written as a zero-filled array of the default
                // length.
                var a0 = a.Inventory ?? new int[Items.Count];
                w.Write(a0.Length);
                foreach (var t in a0) w.Write(t);
                w.Write(a.Points); w.Write(a.Hunger);
                w.Write(a.HasPos ? (byte)1 : (byte)0); w.Write(a.PosX); w.Write(a.PosY); w.Write(a.PosZ);
                w.Write(a.Explored.Count); foreach (var ck in a.Explored) w.Write(ck);
                w.Write(a.Armor.Length); foreach (var b in a.Armor) w.Write((ushort)b);
                w.Write(0);
                FurnaceJobState.Write(w, a.Furnace, true);
                w.Write(a.RespawnBed.HasValue);
                if (a.RespawnBed is BedSleepPose bed) PlayerNetworkCodec.WriteSleepPose(w, bed);
                PlayerResourceCodec.WriteInventory(w, a.ArmorWear, 0);
            }
            // Without a region store, every chunk is written inline with its owner and home flag,
            // followed by a zero ownership count. With a store, the layout is a zero chunk count
            // followed by the ownership table. Either way the reader sees a chunk list and then an
            // ownership list.
            if (regionChunks is null)
            {
                var snapshot = new List<Chunk>(world.AllChunks());
                w.Write(snapshot.Count);
                foreach (var c in snapshot)
                {
                    var ownerOf = world.TryGetOwner(c.ChunkX, c.ChunkZ, out var co) ? co : -1;
                    bool homeChunk = world.IsHomeChunk(c.ChunkX, c.ChunkZ);
                    var blocks = CopyPersistentBlocks(c);
                    w.Write(c.ChunkX); w.Write(c.ChunkZ); w.Write(ownerOf);
                    w.Write(homeChunk);
                    w.Write(blocks.Length);
                    foreach (var b in blocks) w.Write(b);
                }
                w.Write(0);
            }
            else
            {
                w.Write(0);
                var ownership = world.AllOwnership().ToArray();
                w.Write(ownership.Length);
                foreach (var owner in ownership)
                {
                    w.Write(owner.ChunkX); w.Write(owner.ChunkZ); w.Write(owner.OwnerId); w.Write(owner.HomeChunk);
                }
            }
            w.Write(drops.Count);
            foreach (var d in drops)
            {
                w.Write(d.Id); w.Write(d.Pos.X); w.Write(d.Pos.Y); w.Write(d.Pos.Z);
                w.Write(d.Counts.Length); foreach (var c in d.Counts) w.Write(c);
                w.Write(d.SpawnDay);
            }
            w.Write(chests.Count);
            foreach (var kv in chests)
            {
                w.Write(kv.Key.X); w.Write(kv.Key.Y); w.Write(kv.Key.Z);
                w.Write(kv.Value.Length); foreach (var c in kv.Value) w.Write(c);
            }
            factions.Save(w);
            w.Write(holograms.Count);
            foreach (var entry in holograms)
            {
                w.Write(entry.Key.X); w.Write(entry.Key.Y); w.Write(entry.Key.Z); w.Write(entry.Value);
            }
            w.Write(worldweaverRewardLedger.Count);
            foreach (var reward in worldweaverRewardLedger) w.Write(reward);
            w.Write(pendingWorldweaverPoints.Count);
            foreach (var pending in pendingWorldweaverPoints) { w.Write(pending.Key); w.Write(pending.Value); }
            world.SaveFarming(w);
            factions.SaveProjectBoards(w);
            SaveShops(w);
            w.Write(signs.Count);
            foreach (var kv in signs)
            {
                w.Write(kv.Key.X); w.Write(kv.Key.Y); w.Write(kv.Key.Z);
                w.Write(kv.Value.Item1);
                // The number of sign lines is written as a single byte.
                w.Write((byte)kv.Value.Item2.Length);
                foreach (var line in kv.Value.Item2) w.Write(line);
            }
            SaveEagleNestRebuilds(w);
            // Flush(true) pushes buffered data to the disk, and disposing the writer closes the
            // temp file before the move.
            w.Flush();
            stream.Flush(true);
            w.Dispose();
            // Overwriting the save with the fully written temp file means a failure before this
            // point leaves the previous save in place.
            File.Move(temp, path, true);
            return true;
        }
        catch (Exception e) { Console.WriteLine("Save failed: " + e.Message); return false; }
        finally { if (perfEnabled) { Interlocked.Increment(ref perfSaves); Interlocked.Add(ref perfSaveTicks, Stopwatch.GetTimestamp() - started); try { Interlocked.Add(ref perfSaveBytes, new FileInfo(path).Length); } catch { } } }
    }
}
