/*
 * Tracks player groups and runs fire in the loaded world. FactionManager maps each player id to
 * one group id through a membership dictionary kept in step with each group's Members, so For,
 * RoleOf and Allied resolve player to id to group. Invitations and one-sided alliance requests
 * wait in their own collections until the other player acts. Groups, contracts and project boards
 * are written and read as binary in a fixed field order, and LoadProjectBoards looks groups up by
 * id, so Load must run first. FireSimulation runs at most once per accumulated second: it scans
 * loaded chunks for fire, ages each flame, puts it out or spreads it, and relights around changed
 * blocks.
 */
namespace Alritix;

public sealed class FactionManager
{
    private const int ProjectBoardMarker = 0x44425046; // "FPBD"
    private readonly Dictionary<int, Faction> factions = [];
    /// <summary>
    /// Player ids are compared without regard to case, so ids that differ only in case count as the
    /// same player, here and in invites.
    /// </summary>
    private readonly Dictionary<string, int> membership = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one pending faction id per invited player; a later invite to the same player
    /// overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<string, int> invites = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each entry packs the proposing faction id into the high 32 bits and the target faction id
    /// into the low 32 bits.
    /// </summary>
    private readonly HashSet<long> allianceRequests = [];
    /// <summary>
    /// Saved and restored by Save and Load, so ids issued after a reload do not reuse ids that were
    /// saved.
    /// </summary>
    private int nextId = 1;
    public IEnumerable<Faction> All => factions.Values;
    public Faction? Get(int id) => factions.TryGetValue(id, out var f) ? f : null;
    public Faction? For(string? uid) => uid != null && membership.TryGetValue(uid, out var id) ? Get(id) : null;
    /// <summary>
    /// A player with no faction also gets Member, so a rank check such as the one in Invite treats
    /// outsiders as having no rank.
    /// </summary>
    public FactionRole RoleOf(string? uid) => For(uid)?.Members.TryGetValue(uid!, out var r) == true ? r : FactionRole.Member;
    public bool SameFaction(string? a, string? b) { var fa = For(a); var fb = For(b); return fa != null && fb != null && fa.Id == fb.Id; }
    /// <summary>
    /// A faction counts as allied with itself; only fa's Allies set is checked, which works because
    /// ProposeAlliance adds the link to both sides.
    /// </summary>
    public bool Allied(string? a, string? b) { var fa = For(a); var fb = For(b); return fa != null && fb != null && (fa.Id == fb.Id || fa.Allies.Contains(fb.Id)); }

    public bool Create(string uid, string name, string tag, out string error)
    {
        error = "";
        if (For(uid) != null) { error = "You are already in a faction."; return false; }
        // The tag is stored upper-case, so " ab1 " becomes "AB1"; the name keeps its case, but the
        // uniqueness check below ignores case.
        name = (name ?? "").Trim(); tag = (tag ?? "").Trim().ToUpperInvariant();
        if (name.Length < 3 || name.Length > 24) { error = "Faction names must be 3-24 characters."; return false; }
        if (tag.Length < 2 || tag.Length > 5) { error = "Faction tags must be 2-5 characters."; return false; }
        foreach (char c in tag) if (!char.IsLetterOrDigit(c)) { error = "Faction tags may only contain letters and numbers."; return false; }
        foreach (var f in factions.Values) if (f.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || f.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) { error = "That faction name or tag is already in use."; return false; }
        var faction = new Faction { Id = nextId++, Name = name, Tag = tag };
        AddDefaultContracts(faction);
        // The creator becomes Leader, and the membership entry below must match so that For finds
        // the new faction.
        faction.Members[uid] = FactionRole.Leader;
        factions[faction.Id] = faction;
        membership[uid] = faction.Id;
        return true;
    }

    public bool Invite(string? actorUid, string targetUid, out string error)
    {
        error = "";
        var f = For(actorUid);
        if (f == null) { error = "You are not in a faction."; return false; }
        if (RoleOf(actorUid) == FactionRole.Member) { error = "Only officers and leaders can invite players."; return false; }
        if (For(targetUid) != null) { error = "That player is already in a faction."; return false; }
        // Nothing is added to the faction yet; Accept turns this entry into membership.
        invites[targetUid] = f.Id;
        return true;
    }

    public Faction? PendingInvitation(string? uid)
        => For(uid) == null && invites.TryGetValue(uid!, out var id) ? Get(id) : null;

    public bool Accept(string uid, out Faction? faction, out string error)
    {
        faction = null; error = "";
        if (For(uid) != null) { error = "Leave your current faction first."; return false; }
        // The assignment inside the condition sets the out faction, and an invite whose faction
        // has since been removed reports no invitation.
        if (!invites.TryGetValue(uid, out var id) || (faction = Get(id)) == null) { error = "You have no pending faction invitation."; return false; }
        invites.Remove(uid);
        faction.Members[uid] = FactionRole.Member;
        membership[uid] = faction.Id;
        return true;
    }

    public bool Leave(string uid, out string error)
    {
        error = "";
        var f = For(uid);
        if (f == null) { error = "You are not in a faction."; return false; }
        // A leader can leave only as the last member, so a faction with members always keeps the
        // leader it was given.
        if (RoleOf(uid) == FactionRole.Leader && f.Members.Count > 1) { error = "The leader cannot leave while other members remain."; return false; }
        f.Members.Remove(uid); membership.Remove(uid);
        // The last member leaving deletes the faction and strips its id from every other faction's
        // Allies, so no set refers to a missing faction.
        if (f.Members.Count == 0) { factions.Remove(f.Id); foreach (var other in factions.Values) other.Allies.Remove(f.Id); }
        return true;
    }

    public bool ProposeAlliance(string actorUid, string targetUid, out Faction? other, out string error)
    {
        error = ""; other = For(targetUid); var f = For(actorUid);
        if (f == null || other == null || f.Id == other.Id) { error = "Both players must lead different factions."; return false; }
        if (RoleOf(actorUid) != FactionRole.Leader) { error = "Only a faction leader can propose an alliance."; return false; }
        if (f.Allies.Contains(other.Id)) { error = "Your factions are already allied."; return false; }
        // For factions 3 and 5, direct is (3 << 32) | 5 and reverse is (5 << 32) | 3, so each
        // direction of a request gets its own key.
        long direct = ((long)f.Id << 32) | (uint)other.Id;
        long reverse = ((long)other.Id << 32) | (uint)f.Id;
        // When the other leader has already proposed, their request is consumed and the alliance
        // forms; otherwise this request is stored and false is returned with an empty error, which
        // is how a caller can tell a waiting request from a refusal.
        if (!allianceRequests.Remove(reverse) )
            { allianceRequests.Add(direct); return false; }
        f.Allies.Add(other.Id); other.Allies.Add(f.Id);
        return true;
    }

    public void Save(BinaryWriter w)
    {
        // Load reads these fields back in exactly this order, so any change here must be made in
        // Load too.
        w.Write(nextId); w.Write(factions.Count);
        foreach (var f in factions.Values)
        {
            w.Write(f.Id); w.Write(f.Name); w.Write(f.Tag);
            w.Write(f.Members.Count); foreach (var (uid, role) in f.Members) { w.Write(uid); w.Write((byte)role); }
            w.Write(f.Allies.Count); foreach (var a in f.Allies) w.Write(a);
            w.Write(f.Contracts.Count);
            foreach (var c in f.Contracts) { w.Write((byte)c.Kind); w.Write(c.Progress); w.Write(c.Target); w.Write(c.Complete); w.Write(c.ChunkX); w.Write(c.ChunkZ); w.Write(c.StartedDay); }
        }
    }

    public void Load(BinaryReader r, bool hasContracts)
    {
        nextId = r.ReadInt32();
        int fc = r.ReadInt32();
        for (int i = 0; i < fc; i++)
        {
            var f = new Faction { Id = r.ReadInt32(), Name = r.ReadString(), Tag = r.ReadString() };
            int mc = r.ReadInt32();
            // Membership is rebuilt from the saved member lists, since it is not written
            // separately.
            for (int j = 0; j < mc; j++) { var uid = r.ReadString(); var role = (FactionRole)r.ReadByte(); f.Members[uid] = role; membership[uid] = f.Id; }
            int ac = r.ReadInt32(); for (int j = 0; j < ac; j++) f.Allies.Add(r.ReadInt32());
            if (hasContracts)
            {
                int cc = r.ReadInt32();
                for (int j = 0; j < cc; j++) f.Contracts.Add(new FactionContract { Kind = (FactionContractKind)r.ReadByte(), Progress = r.ReadInt32(), Target = r.ReadInt32(), Complete = r.ReadBoolean(), ChunkX = r.ReadInt32(), ChunkZ = r.ReadInt32(), StartedDay = r.ReadDouble() });
            }
            else AddDefaultContracts(f);
            factions[f.Id] = f;
        }
    }

    public static void AddDefaultContracts(Faction f)
    {
        f.Contracts.Add(new FactionContract { Kind = FactionContractKind.DeliverStone, Target = 200 });
        f.Contracts.Add(new FactionContract { Kind = FactionContractKind.FarmingProvince, Target = 1 });
        f.Contracts.Add(new FactionContract { Kind = FactionContractKind.ClearRuin, Target = 1 });
        f.Contracts.Add(new FactionContract { Kind = FactionContractKind.HoldBorder, Target = 3 });
        f.Contracts.Add(new FactionContract { Kind = FactionContractKind.AlliedRoad, Target = 32 });
    }

    public bool PostProject(string uid, string title, int stoneTarget, out FactionProject? project, out string error)
    {
        project = null; error = "";
        var f = For(uid);
        if (f == null) { error = "Join a faction to use its project board."; return false; }
        if (title.Length == 0 || title.Length > 100 || Array.Exists(title.ToCharArray(), char.IsControl)) { error = "Use 1–100 characters of plain text for a project title."; return false; }
        // Zero passes this check, so a project may have no stone target.
        if (stoneTarget < 0) { error = "The stone target must be positive."; return false; }
        // Thirty projects per faction is the limit; posting fails until one is removed.
        if (f.Projects.Count >= 30) { error = "The board is full. Remove a project before posting."; return false; }
        project = new FactionProject { Id = f.NextProjectId++, Title = title, AuthorUid = uid, StoneTarget = stoneTarget };
        f.Projects.Add(project);
        return true;
    }

    public void SaveProjectBoards(BinaryWriter w)
    {
        // The marker lets LoadProjectBoards tell whether a project board section follows in the
        // stream.
        w.Write(ProjectBoardMarker);
        w.Write(factions.Count);
        foreach (var f in factions.Values)
        {
            w.Write(f.Id); w.Write(f.NextProjectId); w.Write(f.Projects.Count);
            foreach (var p in f.Projects) { w.Write(p.Id); w.Write(p.Title); w.Write(p.AuthorUid); w.Write(p.Update); w.Write(p.StoneTarget); w.Write(p.StoneDelivered); w.Write(p.Complete); }
        }
    }

    public void LoadProjectBoards(BinaryReader r)
    {
        // Returns without reading any more when fewer than four bytes remain or the marker does
        // not match.
        if (r.BaseStream.Length - r.BaseStream.Position < 4 || r.ReadInt32() != ProjectBoardMarker) return;
        int count = r.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            // Projects of an id that no longer names a faction are still read, so the stream stays
            // aligned, and are then dropped.
            var f = Get(r.ReadInt32());
            int next = r.ReadInt32();
            int projectCount = r.ReadInt32();
            for (int j = 0; j < projectCount; j++)
            {
                var p = new FactionProject { Id = r.ReadInt32(), Title = r.ReadString(), AuthorUid = r.ReadString(), Update = r.ReadString(), StoneTarget = r.ReadInt32(), StoneDelivered = r.ReadInt32(), Complete = r.ReadBoolean() };
                f?.Projects.Add(p);
            }
            // Restoring NextProjectId keeps newly posted projects from reusing saved project ids.
            if (f != null) f.NextProjectId = next;
        }
    }

    public FactionContract? Contract(string uid, FactionContractKind kind)
        => For(uid)?.Contracts.Find(c => c.Kind == kind);

    public bool Advance(string uid, FactionContractKind kind, int amount = 1)
    {
        var c = Contract(uid, kind);
        if (c == null || c.Complete) return false;
        // Negative amounts count as zero and progress stops at Target: with Target 200 and
        // Progress 190, an amount of 15 gives 200.
        c.Progress = Math.Min(c.Target, c.Progress + Math.Max(0, amount));
        c.Complete = c.Progress >= c.Target;
        // Returns true only on the call that completes the contract; later calls return false
        // because of the check above.
        return c.Complete;
    }
}

public sealed class FireSimulation
{
    private readonly IBlockWorld world;
    private readonly Func<IEnumerable<ChunkData>> loadedChunks;
    private readonly Func<int, int, int, byte> getSkyLight;
    /// <summary>
    /// Number of ticks each known fire block has burned; new fires start at 0 and reach 1 on the
    /// first tick that finds them.
    /// </summary>
    private readonly Dictionary<Vector3i, int> ages = [];
    private float accumulator;

    public FireSimulation(IBlockWorld world, Func<IEnumerable<ChunkData>> loadedChunks, Func<int, int, int, byte> getSkyLight)
    { this.world = world; this.loadedChunks = loadedChunks; this.getSkyLight = getSkyLight; }

    public List<(int X, int Y, int Z, BlockType Type)> Tick(float dt, Random rng, WeatherKind weather, bool allowSpread = true)
    {
        var changes = new List<(int X, int Y, int Z, BlockType Type)>();
        // A tick runs only once a full second has built up; with dt of 3.5 one tick runs and 2.5
        // carries over, so the next calls tick again.
        accumulator += dt; if (accumulator < 1f) return changes; accumulator -= 1f;
        var fires = FindLoadedFires();
        var fireSet = new HashSet<Vector3i>(fires);
        // Ages of fires that have gone, whether burned out or replaced, are dropped so the
        // dictionary only covers current fires.
        foreach (var position in new List<Vector3i>(ages.Keys)) if (!fireSet.Contains(position)) ages.Remove(position);
        bool rain = weather is WeatherKind.Rain or WeatherKind.Snow or WeatherKind.Thunderstorm;
        foreach (var position in fires)
        {
            int age = ages.TryGetValue(position, out int previous) ? previous + 1 : 1; ages[position] = age;
            // Fire goes out in rain, snow or thunderstorm when sky light at its cell is 15 or
            // more, or once its age reaches 7 plus a per-position value of 0 to 4, so each flame
            // lasts 7 to 11 ticks.
            if ((rain && getSkyLight(position.X, position.Y, position.Z) >= 15) || age >= 7 + PositionHash(position, 5)) { Set(position, BlockType.Air, changes); ages.Remove(position); continue; }
            // Each surviving fire tries to spread with a probability of about 0.42, to one random
            // face neighbour.
            if (!allowSpread || rng.NextDouble() > 0.42) continue;
            var offset = Neighbours[rng.Next(Neighbours.Length)];
            var target = new Vector3i(position.X + offset.X, position.Y + offset.Y, position.Z + offset.Z);
            // Fire set here is not in this tick's list, so it neither ages nor spreads until the
            // next tick finds it.
            if (IsFlammable(world.GetBlock(target.X, target.Y, target.Z)) && Set(target, BlockType.Fire, changes)) ages[target] = 0;
        }
        if (changes.Count > 0)
        {
            int minX = changes[0].X, maxX = minX, minZ = changes[0].Z, maxZ = minZ;
            foreach (var c in changes) { minX = Math.Min(minX, c.X); maxX = Math.Max(maxX, c.X); minZ = Math.Min(minZ, c.Z); maxZ = Math.Max(maxZ, c.Z); }
            // The box around all changes is widened by 16 on X and Z before relighting; changes at
            // X 10 and 40 relight X -6 to 56.
            world.RelightRegion(minX - 16, maxX + 16, minZ - 16, maxZ + 16);
        }
        return changes;
    }

    public static bool IsFlammable(BlockType type)
    {
        var material = Blocks.ShapeMaterial(type);
        // The block's shape material is checked, so every shaped form of a listed material burns
        // too.
        return material is BlockType.Wood or BlockType.FineWood || Blocks.IsLeaves(material)
            || material is BlockType.Bookshelf or BlockType.Sapling or BlockType.CraftingTable or BlockType.Chest
            or BlockType.Ladder or BlockType.Bed || Blocks.IsDoor(material) || Blocks.IsSign(material)
            || Blocks.IsWool(material) || Blocks.IsCarpet(material)
            || material is BlockType.SpruceLog or BlockType.BirchLog or BlockType.JungleLog or BlockType.AcaciaLog or BlockType.DarkOakLog
                or BlockType.SprucePlanks or BlockType.BirchPlanks or BlockType.JunglePlanks or BlockType.AcaciaPlanks or BlockType.DarkOakPlanks
                or BlockType.WoodenRoofTiles or BlockType.Parquet or BlockType.HerringboneWood or BlockType.WoodWallPanels
            || Blocks.IsCrop(material) || Blocks.IsPlant(material);
    }

    private List<Vector3i> FindLoadedFires()
    {
        var fires = new List<Vector3i>();
        foreach (var chunk in loadedChunks())
        {
            // Chunks without their fire flag or without occupied bounds are skipped, and only the
            // occupied height range is scanned.
            if (!chunk.HasFire || !chunk.TryGetOccupiedBounds(out int bottom, out int top)) continue;
            for (int y = bottom; y <= top; y++)
                for (int z = 0; z < 16; z++) for (int x = 0; x < 16; x++)
                    if (chunk.GetLocal(x, y, z) == BlockType.Fire) fires.Add(new Vector3i(chunk.ChunkX * 16 + x, y, chunk.ChunkZ * 16 + z));
        }
        return fires;
    }

    private bool Set(Vector3i position, BlockType type, List<(int X, int Y, int Z, BlockType Type)> changes)
    {
        // A change is recorded only when the world accepts the write, so callers and the relight
        // box see only blocks that changed.
        if (!world.SetBlockRaw(position.X, position.Y, position.Z, type)) return false;
        changes.Add((position.X, position.Y, position.Z, type)); return true;
    }

    private static readonly Vector3i[] Neighbours = [new(1,0,0), new(-1,0,0), new(0,1,0), new(0,-1,0), new(0,0,1), new(0,0,-1)];
    private static int PositionHash(Vector3i position, int modulus)
        => ((position.X * 73856093 ^ position.Y * 19349663 ^ position.Z * 83492791) & int.MaxValue) % modulus;
}
