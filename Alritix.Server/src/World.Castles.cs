/*
 * Ruined castles, the underground fortress beneath them and the loot of generated chests. A
 * castle is the 3×3 chunks around its anchor (the keep chunk), and every query resolves a chunk to
 * that anchor through LandmarkGenerator. World keeps one record per captured castle: the owner,
 * the restoration upgrades, the fortress bosses defeated and which of the nine pieces already hold
 * the dungeon and each upgrade. Pieces that are not resident when a castle is captured or restored
 * get their part when they are installed (Settle calls ApplyCastleState). The records travel in
 * world.sav through SaveCastles/LoadCastles. The loot tables and IsDungeonVaultChest are in
 * World.Loot.cs.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

[assembly: InternalsVisibleTo("Alritix.Tests")]

namespace Alritix;

public sealed partial class World
{
    /// <summary>A captured castle; absent until its warden falls.</summary>
    sealed class CastleRecord
    {
        public int OwnerId;
        /// <summary>Bit i is CastleUpgrades[i].</summary>
        public int Upgrades;
        /// <summary>Bit (int)kind per FortressBossKind.</summary>
        public int DefeatedBosses;
        /// <summary>Bit feature * 9 + piece: feature 0 is the dungeon, 1 + i is CastleUpgrades[i].</summary>
        public long AppliedPieces;
    }

    readonly Dictionary<(int X, int Z), CastleRecord> castles = new();

    /// <summary>The /castle upgrades, in status order, with the materials each one takes.</summary>
    static readonly (string Name, (ItemType Item, int Count)[] Cost)[] CastleUpgrades =
    [
        ("walls", [(ItemType.StoneBricks, 64)]),
        ("gate", [(ItemType.IronIngot, 16), (ItemType.Grate, 8)]),
        ("armory", [(ItemType.IronBlock, 3), (ItemType.CraftingTable, 1), (ItemType.Furnace, 1)]),
        ("farm", [(ItemType.Seeds, 16), (ItemType.Dirt, 16)]),
        ("beacon", [(ItemType.GoldBlock, 4), (ItemType.Glowstone, 4)]),
    ];

#region Castles
    public bool IsRuinedCastleChunk(int chunkX, int chunkZ) =>
        landmarks.IsRuinedCastleChunk(chunkX, chunkZ, WaterLevel, IsCastleReserved);

    public bool IsCastleKeepChunk(int chunkX, int chunkZ) =>
        TryGetCastleAnchorCoordinates(chunkX, chunkZ, out int anchorX, out int anchorZ) && anchorX == chunkX && anchorZ == chunkZ;

    public bool TryGetCastleAnchorCoordinates(int chunkX, int chunkZ, out int anchorX, out int anchorZ) =>
        landmarks.TryGetCastleAnchor(chunkX, chunkZ, out anchorX, out anchorZ) && IsRuinedCastleChunk(chunkX, chunkZ);

    public bool IsSameCastle(Vector3 position, int chunkX, int chunkZ)
    {
        var (cx, cz) = ChunkOf(position.X, position.Z);
        return landmarks.TryGetCastleAnchor(cx, cz, out int anchorX, out int anchorZ)
            && landmarks.TryGetCastleAnchor(chunkX, chunkZ, out int otherX, out int otherZ)
            && anchorX == otherX && anchorZ == otherZ;
    }

    /// <summary>The warden's post in the middle of the keep's ground floor; Vector3.Zero outside a castle.</summary>
    public Vector3 CastleWardenPosition(int chunkX, int chunkZ)
    {
        if (!TryGetCastleAnchorCoordinates(chunkX, chunkZ, out int anchorX, out int anchorZ)) return Vector3.Zero;
        int startY = landmarks.CastleGround(anchorX, anchorZ, WaterLevel, out _) + 1;
        return new Vector3((anchorX - 1) * 16 + 24.5f, startY, (anchorZ - 1) * 16 + 24.5f);
    }

    /// <summary>The record of the captured castle this chunk belongs to, or null.</summary>
    CastleRecord CapturedCastle(int chunkX, int chunkZ, out int anchorX, out int anchorZ) =>
        landmarks.TryGetCastleAnchor(chunkX, chunkZ, out anchorX, out anchorZ)
        && castles.TryGetValue((anchorX, anchorZ), out CastleRecord castle) ? castle : null;

    public bool IsCastleCaptured(int chunkX, int chunkZ) => CapturedCastle(chunkX, chunkZ, out _, out _) != null;

    /// <summary>
    /// Claims an uncaptured castle for ownerId: its nine chunks change hands and the fortress
    /// beneath opens. False when the chunk is no castle or the castle is already taken.
    /// </summary>
    public bool CaptureCastle(int chunkX, int chunkZ, int ownerId)
    {
        if (!TryGetCastleAnchorCoordinates(chunkX, chunkZ, out int anchorX, out int anchorZ)
            || castles.ContainsKey((anchorX, anchorZ))) return false;
        castles[(anchorX, anchorZ)] = new CastleRecord { OwnerId = ownerId };
        for (int x = anchorX - 1; x <= anchorX + 1; x++)
        for (int z = anchorZ - 1; z <= anchorZ + 1; z++)
            TransferChunk(x, z, ownerId);
        EnsureCastleDungeon(chunkX, chunkZ);
        return true;
    }

    /// <summary>
    /// Builds the fortress into every resident piece of a captured castle that lacks it; pieces
    /// loaded later get theirs at install. Repeated calls build nothing twice.
    /// </summary>
    public void EnsureCastleDungeon(int chunkX, int chunkZ)
    {
        if (CapturedCastle(chunkX, chunkZ, out int anchorX, out int anchorZ) is not { } castle) return;
        for (int x = anchorX - 1; x <= anchorX + 1; x++)
        for (int z = anchorZ - 1; z <= anchorZ + 1; z++)
            if (store.Get(x, z) is { } chunk) ApplyCastleState(chunk, anchorX, anchorZ, castle);
        RelightRegion((anchorX - 1) * 16 - 1, (anchorX + 2) * 16, (anchorZ - 1) * 16 - 1, (anchorZ + 2) * 16);
    }

    /// <summary>Adds the dungeon and the restored upgrades this piece of a captured castle still lacks.</summary>
    void ApplyCastleState(Chunk chunk)
    {
        if (CapturedCastle(chunk.ChunkX, chunk.ChunkZ, out int anchorX, out int anchorZ) is { } castle)
            ApplyCastleState(chunk, anchorX, anchorZ, castle);
    }

    void ApplyCastleState(Chunk chunk, int anchorX, int anchorZ, CastleRecord castle)
    {
        int pieceX = chunk.ChunkX - anchorX + 1, pieceZ = chunk.ChunkZ - anchorZ + 1;
        int ground = landmarks.CastleGround(anchorX, anchorZ, WaterLevel, out _);
        for (int feature = 0; feature <= CastleUpgrades.Length; feature++)
        {
            long bit = 1L << (feature * 9 + pieceX * 3 + pieceZ);
            if ((castle.AppliedPieces & bit) != 0 || feature > 0 && (castle.Upgrades & 1 << (feature - 1)) == 0) continue;
            if (feature == 0) landmarks.BuildCastleDungeon(chunk, ground, anchorX, anchorZ);
            else BuildCastleUpgrade(chunk, feature - 1, pieceX, pieceZ, ground + 1);
            castle.AppliedPieces |= bit;
        }
        chunk.InvalidateMeshSectionsForRange(VoxelDimensions.MinY, VoxelDimensions.MaxY);
    }

    /// <summary>
    /// Draws one upgrade in castle coordinates (0..47, as LandmarkGenerator builds the castle),
    /// keeping only the blocks of this piece.
    /// </summary>
    static void BuildCastleUpgrade(ChunkData chunk, int upgrade, int pieceX, int pieceZ, int startY)
    {
        bool Inside(int x, int z) => x / 16 == pieceX && z / 16 == pieceZ;
        void Set(int x, int y, int z, BlockType block)
        {
            if (Inside(x, z)) chunk.SetLocal(x % 16, y, z % 16, block);
        }
        switch (CastleUpgrades[upgrade].Name)
        {
            case "walls":
                // The curtain's fallen courses and battlements come back; the gate gap stays open.
                for (int x = 2; x <= 45; x++)
                for (int z = 2; z <= 45; z++)
                {
                    if (!(x is 2 or 45 || z is 2 or 45) || z >= 44 && x is >= 22 and <= 25 || !Inside(x, z)) continue;
                    for (int height = 0; height <= 6; height++)
                        if ((height < 6 || ((x + z) & 1) == 0) && chunk.GetLocal(x % 16, startY + height, z % 16) == BlockType.Air)
                            Set(x, startY + height, z, BlockType.StoneBricks);
                }
                break;
            case "gate":
                // Iron posts beside the curtain gap and a grate lintel over a five-high passage.
                for (int height = 0; height <= 6; height++) { Set(21, startY + height, 45, BlockType.IronBlock); Set(26, startY + height, 45, BlockType.IronBlock); }
                for (int x = 22; x <= 25; x++) { Set(x, startY + 5, 45, BlockType.Grate); Set(x, startY + 6, 45, BlockType.Grate); }
                break;
            case "armory":
                // Racks, a workbench and a furnace along the keep's east wall.
                for (int z = 17; z <= 19; z++) Set(30, startY, z, BlockType.IronBlock);
                Set(30, startY, 20, BlockType.CraftingTable);
                Set(30, startY, 21, BlockType.Furnace);
                break;
            case "farm":
                // Farmland in the west courtyard, watered by a channel down its middle.
                for (int x = 6; x <= 13; x++)
                for (int z = 12; z <= 19; z++)
                    Set(x, startY - 1, z, x == 9 ? BlockType.Water : BlockType.Farmland);
                break;
            case "beacon":
                // Gold and glowstone over the keep's upper floor.
                for (int x = 23; x <= 24; x++)
                for (int z = 23; z <= 24; z++)
                {
                    Set(x, startY + 9, z, BlockType.GoldBlock);
                    Set(x, startY + 10, z, BlockType.Glowstone);
                }
                break;
        }
    }

    /// <summary>
    /// The ruined castle whose keep is nearest this chunk, searching the 16×16-chunk castle
    /// regions in rings out to eight regions.
    /// </summary>
    public bool TryFindNearestRuinedCastle(int chunkX, int chunkZ, out int castleChunkX, out int castleChunkZ)
    {
        castleChunkX = castleChunkZ = 0;
        int regionX = chunkX >> 4, regionZ = chunkZ >> 4;
        long best = long.MaxValue;
        for (int ring = 0; ring <= 8; ring++)
        {
            long nearest = Math.Max(0, ring - 1) * 16L;
            if (nearest * nearest > best) break;
            for (int x = regionX - ring; x <= regionX + ring; x++)
            for (int z = regionZ - ring; z <= regionZ + ring; z++)
            {
                if (Math.Max(Math.Abs(x - regionX), Math.Abs(z - regionZ)) != ring) continue;
                landmarks.TryGetCastleAnchor(x * 16, z * 16, out int anchorX, out int anchorZ);
                long distance = (long)(anchorX - chunkX) * (anchorX - chunkX) + (long)(anchorZ - chunkZ) * (anchorZ - chunkZ);
                if (distance >= best || !IsRuinedCastleChunk(anchorX, anchorZ)) continue;
                best = distance;
                castleChunkX = anchorX;
                castleChunkZ = anchorZ;
            }
        }
        return best != long.MaxValue;
    }

    static string CostText((ItemType Item, int Count)[] cost) =>
        string.Join(" + ", cost.Select(part => part.Count + " " + Items.Name(part.Item)));

    public string CastleRestorationStatus(int chunkX, int chunkZ, int ownerId)
    {
        if (!TryGetCastleAnchorCoordinates(chunkX, chunkZ, out int anchorX, out int anchorZ))
            return "You are not inside a ruined castle.";
        if (!castles.TryGetValue((anchorX, anchorZ), out CastleRecord castle))
            return $"Ruined castle (keep at chunk {anchorX},{anchorZ}): held by its warden. Defeat the Ruined Warden to claim it.";
        int done = 0;
        var parts = new List<string>();
        for (int i = 0; i < CastleUpgrades.Length; i++)
        {
            bool restored = (castle.Upgrades & 1 << i) != 0;
            if (restored) done++;
            parts.Add(CastleUpgrades[i].Name + ": " + (restored ? "restored" : CostText(CastleUpgrades[i].Cost)));
        }
        return $"Castle (keep at chunk {anchorX},{anchorZ}), {(castle.OwnerId == ownerId ? "yours" : "held by another player")}. "
            + $"Restored {done}/{CastleUpgrades.Length}. " + string.Join("; ", parts);
    }

    /// <summary>
    /// Restores one upgrade of a castle that ownerId captured, taking its materials from
    /// inventory (indexed by ItemType) and rebuilding the resident pieces at once.
    /// </summary>
    public bool TryRestoreCastle(int chunkX, int chunkZ, int ownerId, string upgrade, int[] inventory, out string message)
    {
        int index = Array.FindIndex(CastleUpgrades, u => u.Name.Equals(upgrade, StringComparison.OrdinalIgnoreCase));
        CastleRecord castle = CapturedCastle(chunkX, chunkZ, out _, out _);
        if (!TryGetCastleAnchorCoordinates(chunkX, chunkZ, out _, out _))
            message = "Stand inside a ruined castle to restore it.";
        else if (castle == null)
            message = "Defeat the castle's Ruined Warden to claim it first.";
        else if (castle.OwnerId != ownerId)
            message = "This castle belongs to another player.";
        else if (index < 0)
            message = $"Unknown upgrade '{upgrade}'. Choose {string.Join(", ", CastleUpgrades.Select(u => u.Name))}.";
        else if ((castle.Upgrades & 1 << index) != 0)
            message = $"The {CastleUpgrades[index].Name} upgrade is already done.";
        else if (CastleUpgrades[index].Cost.Any(part => inventory[(int)part.Item] < part.Count))
            message = $"Restoring the {CastleUpgrades[index].Name} needs {CostText(CastleUpgrades[index].Cost)}.";
        else
        {
            foreach (var (item, count) in CastleUpgrades[index].Cost) inventory[(int)item] -= count;
            castle.Upgrades |= 1 << index;
            EnsureCastleDungeon(chunkX, chunkZ);
            message = $"restored the castle's {CastleUpgrades[index].Name}.";
            return true;
        }
        return false;
    }

    /// <summary>Behind the generator's own gate, a resident chunk whose tower stands: the roof glowstone over the ladder.</summary>
    public bool IsGeneratedWatchtowerChunk(int chunkX, int chunkZ)
    {
        if (store.Get(chunkX, chunkZ) is not { } chunk || IsLandmarkReserved(chunkX, chunkZ)
            || terrain.StructureHash(chunkX, chunkZ, 17) % landmarks.WatchtowerRarity(chunkX, chunkZ) != 0) return false;
        for (int y = VoxelDimensions.MaxY; y >= VoxelDimensions.MinY + 10; y--)
            if (chunk.GetLocal(8, y, 8) == BlockType.Glowstone && chunk.GetLocal(8, y - 10, 6) == BlockType.Ladder) return true;
        return false;
    }

    public bool IsGeneratedRiverCrossingChunk(int chunkX, int chunkZ) =>
        store.Get(chunkX, chunkZ) is { } chunk && landmarks.IsGeneratedRiverCrossing(chunk, WaterLevel);

    /// <summary>
    /// Writes the captured castles; LoadCastles reads the same layout. Called at the end of the
    /// farming blob in world.sav.
    /// </summary>
    internal void SaveCastles(BinaryWriter writer)
    {
        writer.Write(castles.Count);
        foreach (var ((anchorX, anchorZ), castle) in castles)
        {
            writer.Write(anchorX);
            writer.Write(anchorZ);
            writer.Write(castle.OwnerId);
            writer.Write(castle.Upgrades);
            writer.Write(castle.DefeatedBosses);
            writer.Write(castle.AppliedPieces);
        }
    }

    internal void LoadCastles(BinaryReader reader)
    {
        castles.Clear();
        for (int count = reader.ReadInt32(); count > 0; count--)
            castles[(reader.ReadInt32(), reader.ReadInt32())] = new CastleRecord
            {
                OwnerId = reader.ReadInt32(),
                Upgrades = reader.ReadInt32(),
                DefeatedBosses = reader.ReadInt32(),
                AppliedPieces = reader.ReadInt64(),
            };
    }
#endregion

#region Fortress
    /// <summary>The eight district wardens, BuriedForeman to AshenSeer; KingVarrik waits for all of them.</summary>
    public static IEnumerable<FortressBossKind> FortressWardens() =>
        Enumerable.Range((int)FortressBossKind.BuriedForeman, 8).Select(kind => (FortressBossKind)kind);

    static string Spaced(string name) => Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");

    /// <summary>Each boss holds one district, in the same order: BuriedForeman the Collapsed Mine, KingVarrik the Throne Crypt.</summary>
    public static string FortressDistrictName(FortressBossKind kind) => Spaced(((FortressDistrict)((int)kind - 1)).ToString());

    public static string FortressBossName(FortressBossKind kind) => Spaced(kind.ToString());

    /// <summary>The centre of fortress-local column (x, z) on the fortress floor; Vector3.Zero outside a castle.</summary>
    public Vector3 FortressPosition(int chunkX, int chunkZ, int x, int z)
    {
        if (!TryGetCastleAnchorCoordinates(chunkX, chunkZ, out int anchorX, out int anchorZ)) return Vector3.Zero;
        var (worldX, worldZ) = UndergroundFortressGenerator.WorldPosition(anchorX, anchorZ, x, z);
        int floor = UndergroundFortressGenerator.Floor(landmarks.CastleGround(anchorX, anchorZ, WaterLevel, out _));
        return new Vector3(worldX + 0.5f, floor, worldZ + 0.5f);
    }

    /// <summary>A free floor cell in each boss's district room, clear of the props PlaceDetails sets.</summary>
    public Vector3 FortressBossPosition(int chunkX, int chunkZ, FortressBossKind boss)
    {
        var (x, z) = boss switch
        {
            FortressBossKind.BuriedForeman => (8, 8),
            FortressBossKind.GateWarden => (23, 7),
            FortressBossKind.Drillmaster => (39, 11),
            FortressBossKind.Jailer => (6, 23),
            FortressBossKind.FallenStandardBearer => (23, 24),
            FortressBossKind.LivingArsenal => (39, 24),
            FortressBossKind.Forgemaster => (6, 39),
            FortressBossKind.AshenSeer => (37, 37),
            _ => (24, 39),
        };
        return FortressPosition(chunkX, chunkZ, x, z);
    }

    public bool IsFortressBossDefeated(int chunkX, int chunkZ, FortressBossKind boss) =>
        CapturedCastle(chunkX, chunkZ, out _, out _) is { } castle && (castle.DefeatedBosses & 1 << (int)boss) != 0;

    public void MarkFortressBossDefeated(int chunkX, int chunkZ, FortressBossKind boss)
    {
        if (CapturedCastle(chunkX, chunkZ, out _, out _) is { } castle) castle.DefeatedBosses |= 1 << (int)boss;
    }

    public int FortressWardensDefeatedCount(int anchorX, int anchorZ) =>
        FortressWardens().Count(kind => IsFortressBossDefeated(anchorX, anchorZ, kind));

    public bool AreFortressWardensDefeated(int chunkX, int chunkZ) => FortressWardensDefeatedCount(chunkX, chunkZ) == 8;

    public string FortressProgressMessage(int chunkX, int chunkZ, FortressBossKind kind)
    {
        if (kind == FortressBossKind.KingVarrik)
            return "The fortress is conquered: the vault on the Throne Crypt dais opens with a dungeon key.";
        int defeated = FortressWardensDefeatedCount(chunkX, chunkZ);
        if (defeated == 8) return "All 8 wardens defeated; King Varrik awaits in the Throne Crypt.";
        FortressBossKind next = FortressWardens().First(warden => !IsFortressBossDefeated(chunkX, chunkZ, warden));
        return $"{defeated}/8 wardens defeated; next: {FortressDistrictName(next)}: {FortressBossName(next)}.";
    }
#endregion
}
