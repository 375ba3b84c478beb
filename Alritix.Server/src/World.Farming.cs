/*
 * Crops, saplings and farmland, hazards, settlements and authored structures.
 *
 * Every block write passes TrackFarming, so a planted crop, a sapling or watered farmland is
 * tracked from the moment it appears, under whatever edit path placed it. Crop and farmland
 * timers count game days (a new entry starts at the next TickCrops' day); sapling timers count
 * seconds. Both tables outlive chunk eviction and persist through SaveFarming/LoadFarming, world's
 * one blob in world.sav, which also carries the castle state (SaveCastles/LoadCastles) at its end.
 */
namespace Alritix;

public sealed partial class World
{
    /// <summary>Game days one crop stage takes on moist farmland (or a mushroom on its dirt).</summary>
    const double CropStageDays = 0.25;
    /// <summary>Game days watered farmland stays moist.</summary>
    const double MoistFarmlandDays = 1.0;
    /// <summary>Least sky or block light a field crop grows in.</summary>
    const int CropLight = 9;
    const float SaplingMinSeconds = 240f, SaplingMaxSeconds = 720f;

    /// <summary>Growing crops and moist farmland: the game day of the last stage or watering, NaN until the next tick.</summary>
    readonly Dictionary<Vector3i, double> growth = new();
    /// <summary>Saplings: seconds left until they try to grow, NaN until a delay is rolled.</summary>
    readonly Dictionary<Vector3i, double> saplings = new();
    float cropClock, saplingClock;

    /// <summary>Called by Write for every change of block id.</summary>
    void TrackFarming(int x, int y, int z, BlockType type)
    {
        Vector3i cell = new(x, y, z);
        if (Blocks.IsCrop(type) && !Blocks.IsMatureCrop(type) || type == BlockType.MoistFarmland) growth[cell] = double.NaN;
        else growth.Remove(cell);
        if (type == BlockType.Sapling) saplings[cell] = double.NaN;
        else saplings.Remove(cell);
    }

    bool IsCellLoaded(Vector3i cell) => store.Get(cell.X >> 4, cell.Z >> 4) != null;

    /// <summary>
    /// Once a second: crops whose stage time has passed advance one stage where they can grow
    /// (field crops on moist farmland only), and moist farmland dries out. Entries in unloaded
    /// chunks wait and catch up when the chunk is back.
    /// </summary>
    public List<(int X, int Y, int Z, BlockType Type)> TickCrops(float dt, double gameDay)
    {
        var changes = new List<(int X, int Y, int Z, BlockType Type)>();
        cropClock += dt;
        if (cropClock < 1f) return changes;
        cropClock = 0f;
        foreach (var (cell, since) in growth.ToArray())
        {
            if (!IsCellLoaded(cell)) continue;
            if (double.IsNaN(since)) { growth[cell] = gameDay; continue; }
            BlockType block = GetBlock(cell.X, cell.Y, cell.Z);
            if (block != BlockType.MoistFarmland && (!Blocks.IsCrop(block) || Blocks.IsMatureCrop(block))) { growth.Remove(cell); continue; }
            BlockType next = block;
            if (block == BlockType.MoistFarmland)
            {
                if (gameDay - since >= MoistFarmlandDays) next = BlockType.Farmland;
            }
            else if (gameDay - since >= CropStageDays && CanCropGrow(cell.X, cell.Y, cell.Z)
                && (Blocks.IsMushroomStart(block) || GetBlock(cell.X, cell.Y - 1, cell.Z) == BlockType.MoistFarmland))
                next = Blocks.NextCropStage(block);
            if (next == block || !SetBlockRaw(cell.X, cell.Y, cell.Z, next)) continue;
            changes.Add((cell.X, cell.Y, cell.Z, next));
            if (growth.ContainsKey(cell)) growth[cell] = gameDay;
        }
        return changes;
    }

    /// <summary>Once a second: saplings whose random delay ran out grow into young oaks; a blocked one waits another delay.</summary>
    public List<(int X, int Y, int Z, BlockType Type)> TickSaplings(float dt, Random rng)
    {
        var changes = new List<(int X, int Y, int Z, BlockType Type)>();
        saplingClock += dt;
        if (saplingClock < 1f) return changes;
        float elapsed = saplingClock;
        saplingClock = 0f;
        foreach (var (cell, left) in saplings.ToArray())
        {
            if (left - elapsed > 0 || !IsCellLoaded(cell)) { saplings[cell] = left - elapsed; continue; }
            if (GetBlock(cell.X, cell.Y, cell.Z) != BlockType.Sapling) { saplings.Remove(cell); continue; }
            List<(int, int, int, BlockType)> grown = double.IsNaN(left) ? [] : GrowSaplingNow(cell.X, cell.Y, cell.Z);
            foreach (var (x, y, z, type) in grown) changes.Add((x, y, z, type));
            if (grown.Count == 0) saplings[cell] = SaplingMinSeconds + rng.NextDouble() * (SaplingMaxSeconds - SaplingMinSeconds);
        }
        return changes;
    }

    /// <summary>
    /// Grows the sapling at (x,y,z) into LandmarkGenerator's small tree now: a trunk from the
    /// sapling up and leaves into air. Empty when there is no sapling or no room for the trunk.
    /// </summary>
    public List<(int, int, int, BlockType)> GrowSaplingNow(int x, int y, int z)
    {
        var changes = new List<(int, int, int, BlockType)>();
        if (GetBlock(x, y, z) != BlockType.Sapling || y + 4 > VoxelDimensions.MaxY) return changes;
        for (int h = 1; h < 4; h++)
            if (GetBlock(x, y + h, z) != BlockType.Air) return changes;
        // The tree is built in a scratch column holding a copy of the cells around the sapling.
        var scratch = new ChunkData(0, 0);
        for (int dx = -2; dx <= 2; dx++)
        for (int dz = -2; dz <= 2; dz++)
        for (int dy = 0; dy <= 4; dy++)
            scratch.SetLocal(8 + dx, y + dy, 8 + dz, GetBlock(x + dx, y + dy, z + dz));
        LandmarkGenerator.BuildSmallTree(scratch, 8, y, 8);
        for (int dx = -2; dx <= 2; dx++)
        for (int dz = -2; dz <= 2; dz++)
        for (int dy = 0; dy <= 4; dy++)
        {
            BlockType grown = scratch.GetLocal(8 + dx, y + dy, 8 + dz);
            if (grown != GetBlock(x + dx, y + dy, z + dz) && SetBlockRaw(x + dx, y + dy, z + dz, grown))
                changes.Add((x + dx, y + dy, z + dz, grown));
        }
        RelightRegion(x - 17, x + 17, z - 17, z + 17);
        return changes;
    }

    /// <summary>Field crops need farmland below and light; mushrooms need Blocks.CanGrowMushroom.</summary>
    public bool CanCropGrow(int x, int y, int z)
    {
        BlockType crop = GetBlock(x, y, z);
        if (Blocks.IsMushroomStart(crop) || Blocks.IsGrownMushroom(crop)) return CanPlantMushroom(x, y, z);
        return Blocks.IsFarmland(GetBlock(x, y - 1, z)) && Math.Max(GetSkyLight(x, y, z), GetBlockLight(x, y, z)) >= CropLight;
    }

    public bool CanPlantMushroom(int x, int y, int z) => Blocks.CanGrowMushroom(GetBlock(x, y - 1, z), HasDirectSky(x, y, z));

    /// <summary>No opaque block anywhere above the cell.</summary>
    bool HasDirectSky(int x, int y, int z)
    {
        for (int above = y + 1; above <= VoxelDimensions.MaxY; above++)
            if (Blocks.LightOpacity(GetBlock(x, above, z)) == Blocks.LightOpaque) return false;
        return true;
    }

    /// <summary>Farmland becomes moist; farmland that already is only has its moisture renewed.</summary>
    public bool WaterFarmland(int x, int y, int z)
    {
        BlockType block = GetBlock(x, y, z);
        if (!Blocks.IsFarmland(block)) return false;
        if (block == BlockType.Farmland && !ForceEdit(x, y, z, BlockType.MoistFarmland)) return false;
        growth[new Vector3i(x, y, z)] = double.NaN;
        return true;
    }

    public void SaveFarming(BinaryWriter writer)
    {
        foreach (Dictionary<Vector3i, double> table in new[] { growth, saplings })
        {
            writer.Write(table.Count);
            foreach (var (cell, value) in table)
            {
                writer.Write(cell.X); writer.Write(cell.Y); writer.Write(cell.Z); writer.Write(value);
            }
        }
        SaveCastles(writer);
    }

    public void LoadFarming(BinaryReader reader)
    {
        foreach (Dictionary<Vector3i, double> table in new[] { growth, saplings })
        {
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
                table[new Vector3i(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32())] = reader.ReadDouble();
        }
        LoadCastles(reader);
    }

    /// <summary>
    /// Writes a hazard into a loaded chunk, chosen per chunk from the seed: lava pools in the
    /// ground, fire on the surface, or a parkour pit (lava at the bottom, standing pillars every
    /// three blocks). Water columns are left alone. Then relights and wakes fluids.
    /// </summary>
    public void ApplyHazard(int chunkX, int chunkZ, HazardType hazard)
    {
        if (store.Get(chunkX, chunkZ) == null) return;
        var rng = new Random(terrain.StructureHash(chunkX, chunkZ, 131));
        int x0 = chunkX * 16, z0 = chunkZ * 16;
        var changed = new List<(int X, int Y, int Z, BlockType Previous)>();
        void Set(int x, int y, int z, BlockType type)
        {
            BlockType previous = GetBlock(x, y, z);
            if (SetBlockRaw(x, y, z, type)) changed.Add((x, y, z, previous));
        }
        int Ground(int x, int z) =>
            TryGetSurfaceHeight(x, z, out int top) && GetBlock(x, top - 1, z) is not (BlockType.Water or BlockType.Ice) ? top - 1 : int.MinValue;

        if (hazard == HazardType.Lava)
            for (int pool = 2 + rng.Next(2); pool > 0; pool--)
            {
                int cx = 3 + rng.Next(10), cz = 3 + rng.Next(10), radius = 1 + rng.Next(2);
                for (int dx = -radius; dx <= radius; dx++)
                for (int dz = -radius; dz <= radius; dz++)
                    if (dx * dx + dz * dz <= radius * radius && Ground(x0 + cx + dx, z0 + cz + dz) is int ground and > int.MinValue)
                        Set(x0 + cx + dx, ground, z0 + cz + dz, BlockType.Lava);
            }
        else if (hazard == HazardType.Fire)
            for (int flame = 0; flame < 24; flame++)
            {
                int x = x0 + rng.Next(16), z = z0 + rng.Next(16);
                if (Ground(x, z) is int ground and > int.MinValue && Blocks.IsSolidCollision(GetBlock(x, ground, z)))
                    Set(x, ground + 1, z, BlockType.Fire);
            }
        else if (hazard == HazardType.Parkour)
            for (int lx = 2; lx <= 13; lx++)
            for (int lz = 2; lz <= 13; lz++)
            {
                int ground = Ground(x0 + lx, z0 + lz);
                if (ground == int.MinValue || lx % 3 == 2 && lz % 3 == 2) continue;
                for (int y = ground; y > ground - 5; y--) Set(x0 + lx, y, z0 + lz, BlockType.Air);
                Set(x0 + lx, ground - 5, z0 + lz, BlockType.Lava);
            }
        if (changed.Count == 0) return;
        RelightRegion(x0 - 15, x0 + 30, z0 - 15, z0 + 30);
        foreach (var (x, y, z, previous) in changed) fluids.BlockChanged(x, y, z, previous);
    }

    /// <summary>
    /// Builds or redecorates the fixed settlements through SettlementGenerator (claimed by the
    /// neutral owner and marked home; player-held chunks are skipped) and lists them with their
    /// NPCs placed above the recorded ground.
    /// </summary>
    public IEnumerable<Settlement> EnsureSettlements()
    {
        var settlements = new List<Settlement>();
        foreach (GeneratedSettlement generated in SettlementGenerator.EnsureAll(this, EnsureChunk, SetOwner, MarkHome, GetSurfaceHeight,
            (chunkX, chunkZ) => TryGetOwner(chunkX, chunkZ, out int owner) && owner != SettlementIds.NeutralOwner, WaterLevel))
        {
            SettlementDefinition definition = generated.Definition;
            var settlement = new Settlement
            {
                Id = definition.Id, Kind = definition.Kind, ChunkX = definition.ChunkX, ChunkZ = definition.ChunkZ,
                Name = definition.Name, DiscoveryHint = definition.DiscoveryHint,
            };
            foreach (SettlementNpcDefinition npc in SettlementGenerator.NpcsFor(definition.Kind))
                settlement.Npcs.Add(new SettlementNpc
                {
                    Name = npc.Name, Role = npc.Role,
                    Pos = new SettlementPosition(definition.ChunkX * 16 + npc.LocalX, generated.Ground + npc.HeightAboveGround, definition.ChunkZ * 16 + npc.LocalZ),
                });
            settlements.Add(settlement);
        }
        return settlements;
    }

    public IReadOnlyList<string> AuthoredStructureNames => authored.Names;

    public string AuthoredStructureDirectory => AuthoredStructureStore.DirectoryPath;

    public string ReloadAuthoredStructures()
    {
        int count = authored.Reload(out List<string> errors);
        return errors.Count == 0
            ? $"Loaded {count} authored structure(s)."
            : $"Loaded {count} authored structure(s); skipped {errors.Count}: {string.Join("; ", errors)}";
    }

    /// <summary>Captures the selection, writes it to the structure folder and reloads the templates.</summary>
    public bool SaveAuthoredStructure(WorldEditSession selection, string name, int rarity, out string message)
    {
        if (!AuthoredStructureTemplate.Capture(this, selection, name, rarity, out AuthoredStructureTemplate template, out string error)
            || !AuthoredStructureStore.Save(template, out string path, out error))
        {
            message = "Structure not saved: " + error;
            return false;
        }
        message = $"Saved structure '{template.Name}' ({template.Blocks.Count} blocks) to {path}. {ReloadAuthoredStructures()}";
        return true;
    }
}
