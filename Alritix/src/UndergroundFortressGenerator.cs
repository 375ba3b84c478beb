/*
 * Carves a three-by-three-chunk underground fortress, 48 by 48 blocks, one chunk at a time. The
 * caller passes each chunk with the surface height and the anchor chunk, and BuildPiece works out
 * which of the nine pieces that chunk is. Each position is handled in fortress-local coordinates
 * 0..47. These pick one of nine districts, decide between open room or corridor and solid wall,
 * and choose floor, wall and ceiling materials. Details are laid over the base shell last. Each
 * piece replays the full detail list but keeps only the blocks inside its own chunk, so a feature
 * that crosses a chunk edge is finished when the neighbouring chunk is built.
 */
namespace Alritix;

public sealed class UndergroundFortressGenerator
{
    /// <summary>
    /// Offset of the ceiling above the floor level, which leaves five interior layers, floor
    /// through floor+4, between the floor blocks at floor-1 and the ceiling at floor+RoofHeight.
    /// </summary>
    public const int RoofHeight = 5;
    /// <summary>
    /// Supplies the position hash that varies the wall blocks.
    /// </summary>
    private readonly TerrainProfile terrain;

    public UndergroundFortressGenerator(TerrainProfile terrain)
    {
        this.terrain = terrain;
    }

    /// <summary>
    /// The floor level sits 18 blocks below the surface but never below -62; ground 64 gives 46,
    /// and ground -50 gives -62.
    /// </summary>
    public static int Floor(int ground) => Math.Max(-62, ground - 18);

    /// <summary>
    /// Converts fortress-local coordinates to world blocks. The anchor chunk is the centre piece,
    /// so the fortress starts one chunk before it; anchor (10, 4) with local (5, 20) gives (149,
    /// 68).
    /// </summary>
    public static (int X, int Z) WorldPosition(int anchorX, int anchorZ, int x, int z) =>
        ((anchorX - 1) * 16 + x, (anchorZ - 1) * 16 + z);

    /// <summary>
    /// Splits the 48-block square into a 3 by 3 grid at 14 and 30 on each axis, with inclusive
    /// bounds, so district borders don't line up with the chunk edges at 16 and 32; for example
    /// (20, 40) is ThroneCrypt.
    /// </summary>
    public static FortressDistrict DistrictAt(int x, int z) =>
        z <= 14
            ? (x <= 14 ? FortressDistrict.CollapsedMine : x <= 30 ? FortressDistrict.OuterGate : FortressDistrict.Barracks)
            : z <= 31
                ? (x <= 14 ? FortressDistrict.PrisonPits : x <= 30 ? FortressDistrict.GreatHall : FortressDistrict.Armory)
                : (x <= 14 ? FortressDistrict.Forgeworks : x <= 30 ? FortressDistrict.ThroneCrypt : FortressDistrict.RitualVaults);

    public void BuildPiece(ChunkData chunk, int ground, int anchorX, int anchorZ)
    {
        // Piece index of this chunk within the 3 by 3 grid; chunks outside the grid are left
        // untouched.
        int pieceX = chunk.ChunkX - (anchorX - 1), pieceZ = chunk.ChunkZ - (anchorZ - 1);
        if (pieceX is < 0 or > 2 || pieceZ is < 0 or > 2)
            return;
        int floor = Floor(ground);
        for (int lx = 0; lx < 16; lx++)
        for (int lz = 0; lz < 16; lz++)
        {
            // Fortress-local column, always in 0..47.
            int wx = pieceX * 16 + lx, wz = pieceZ * 16 + lz;
            bool open = IsOpen(wx, wz);
            // Writes the whole vertical slab from floor-1 up to the ceiling, so terrain in that
            // range is replaced whether the column is open or not.
            for (int y = floor - 1; y <= floor + RoofHeight; y++)
            {
                BlockType b = y == floor - 1 ? FloorBlock(wx, wz)
                    : y == floor + RoofHeight ? CeilingBlock(wx, wz)
                    : open ? BlockType.Air : WallBlock(wx, wz, y, anchorX, anchorZ);
                chunk.SetLocal(lx, y, lz, b);
            }
        }
        // Details run after the shell so that they overwrite it.
        PlaceDetails(chunk, pieceX, pieceZ, floor, ground, anchorX, anchorZ);
    }

    /// <summary>
    /// The first nine rectangles are the rooms, one per district, and the rest are corridors that
    /// overlap the edges of two rooms; all bounds are inclusive. For example, the corridor at x
    /// 14..17, z 7..9 joins the room at x 2..14 to the room starting at x 17.
    /// </summary>
    public static bool IsOpen(int x, int z) =>
        (In(x, z, 2, 14, 2, 14) || In(x, z, 17, 30, 2, 12) || In(x, z, 33, 45, 2, 14)
        || In(x, z, 2, 14, 17, 30) || In(x, z, 17, 30, 15, 31) || In(x, z, 33, 45, 17, 30)
        || In(x, z, 2, 14, 33, 45) || In(x, z, 17, 30, 34, 45) || In(x, z, 33, 45, 33, 45))
        || (In(x, z, 14, 17, 7, 9) || In(x, z, 30, 33, 7, 9) || In(x, z, 7, 9, 14, 17)
        || In(x, z, 22, 25, 12, 15) || In(x, z, 38, 40, 14, 17) || In(x, z, 14, 17, 22, 25)
        || In(x, z, 30, 33, 22, 25) || In(x, z, 7, 9, 30, 33) || In(x, z, 22, 25, 31, 34)
        || In(x, z, 38, 40, 30, 33) || In(x, z, 14, 17, 38, 41) || In(x, z, 30, 33, 38, 41));

    private static bool In(int x, int z, int minX, int maxX, int minZ, int maxZ) =>
        x >= minX && x <= maxX && z >= minZ && z <= maxZ;

    private BlockType WallBlock(int x, int z, int y, int anchorX, int anchorZ)
    {
        // Offsetting by anchor*48 gives each fortress its own wall pattern, and y+401 mixes in
        // height. Residue 0 gives mossy cobblestone, 1 or 2 gives plain cobblestone, and any other
        // value gives the district's brick.
        int h = terrain.StructureHash(anchorX * 48 + x, anchorZ * 48 + z, y + 401) % 13;
        return h == 0 ? BlockType.MossyCobblestone : h <= 2 ? BlockType.Cobblestone :
            DistrictAt(x, z) switch
            {
                FortressDistrict.Forgeworks => BlockType.BlackstoneBricks,
                FortressDistrict.RitualVaults => BlockType.DeepslateBricks,
                FortressDistrict.ThroneCrypt => BlockType.PolishedSlate,
                _ => BlockType.StoneBricks,
            };
    }

    /// <summary>
    /// Patterned floors use the local coordinates. In CollapsedMine, (3, 7) sums to 10 and becomes
    /// gravel; the GreatHall carpet runs along x 22..25.
    /// </summary>
    private static BlockType FloorBlock(int x, int z) => DistrictAt(x, z) switch
    {
        FortressDistrict.CollapsedMine => (x + z) % 5 == 0 ? BlockType.Gravel : BlockType.Stone,
        FortressDistrict.OuterGate => BlockType.Cobblestone,
        FortressDistrict.Barracks => BlockType.StoneBricks,
        FortressDistrict.PrisonPits => (x + z) % 7 == 0 ? BlockType.MossyCobblestone : BlockType.StoneBricks,
        FortressDistrict.GreatHall => x is >= 22 and <= 25 ? BlockType.CarpetRed : BlockType.MosaicStone,
        FortressDistrict.Armory => BlockType.StoneBricks,
        FortressDistrict.Forgeworks => BlockType.BlackstoneBricks,
        FortressDistrict.RitualVaults => (x + z) % 2 == 0 ? BlockType.DeepslateBricks : BlockType.Obsidian,
        FortressDistrict.ThroneCrypt => x is >= 23 and <= 24 ? BlockType.CarpetPurple : BlockType.SlateTiles,
        _ => BlockType.StoneBricks,
    };

    private static BlockType CeilingBlock(int x, int z) => DistrictAt(x, z) switch
    {
        FortressDistrict.CollapsedMine => BlockType.Stone,
        FortressDistrict.Forgeworks => BlockType.BlackstoneBricks,
        FortressDistrict.RitualVaults => BlockType.DeepslateBricks,
        FortressDistrict.ThroneCrypt => BlockType.PolishedSlate,
        _ => BlockType.StoneBricks,
    };

    private static void PlaceDetails(ChunkData chunk, int pieceX, int pieceZ, int floor, int ground, int anchorX, int anchorZ)
    {
        // Keeps only writes that land in this piece. Local coordinates are never negative, so x/16
        // gives the piece and x%16 the position inside the chunk.
        void Set(int x, int y, int z, BlockType block)
        {
            if (x / 16 != pieceX || z / 16 != pieceZ) return;
            chunk.SetLocal(x % 16, y, z % 16, block);
        }
        // Vertical column from floor to floor+top; the default top of 4 reaches just below the
        // ceiling.
        void Post(int x, int z, BlockType block, int top = 4) { for (int y = 0; y <= top; y++) Set(x, floor + y, z, block); }
        // Grate wall at a fixed x across z minZ..maxZ inclusive, four blocks tall from the floor.
        void Grate(int x, int minZ, int maxZ) { for (int z = minZ; z <= maxZ; z++) for (int y = 0; y <= 3; y++) Set(x, floor + y, z, BlockType.Grate); }
        // The same grate wall, laid along x at a fixed z.
        void WestGrate(int z, int minX, int maxX) { for (int x = minX; x <= maxX; x++) for (int y = 0; y <= 3; y++) Set(x, floor + y, z, BlockType.Grate); }
        // Ladder at (2, 5) from the floor to one block above the surface, with an air column
        // beside it at x 3; whenever ground+1 is above floor+5, this cuts through the ceiling and
        // the terrain above.
        for (int y = floor; y <= ground + 1; y++) { Set(2, y, 5, BlockType.Ladder); Set(3, y, 5, BlockType.Air); }
        foreach (int z in new[] { 4, 9, 13 })
        {
            Post(3, z, BlockType.SpruceBeamY); Post(13, z, BlockType.SpruceBeamY);
            for (int x = 3; x <= 13; x++) Set(x, floor + 4, z, BlockType.SpruceBeamX);
        }
        foreach (var (x, z) in new[] { (10, 4), (11, 5), (4, 12), (12, 12) })
            Set(x, floor, z, BlockType.Gravel);
        Set(3, floor, 3, BlockType.Chest);
        Set(12, floor + 1, 8, BlockType.Torch);
        // Gatehouse: iron posts and a grated upper gallery.
        foreach (int x in new[] { 18, 29 }) foreach (int z in new[] { 3, 11 }) Post(x, z, BlockType.IronBlock);
        // Step 2 places grates at x 19, 21, 23, 25 and 27, just under the ceiling.
        for (int x = 19; x <= 28; x += 2) Set(x, floor + 4, 6, BlockType.Grate);
        Set(23, floor + 1, 3, BlockType.Torch);
        Set(24, floor + 1, 11, BlockType.Torch);
        // Barracks: beds on wooden bases, a gold block and a chest.
        foreach (int x in new[] { 4, 8, 12 }) foreach (int z in new[] { 35, 43 })
        { Set(z, floor, x, BlockType.FineWood); Set(z, floor + 1, x, BlockType.Bed); }
        // Like the beds just above, whose loop passes its z values as the x coordinate, this lands
        // in Barracks, with x beyond 30 and z at most 14.
        Set(39, floor, 8, BlockType.GoldBlock);
        Set(44, floor, 3, BlockType.Chest);
        // Prison pits: caged cells beside a grated water channel.
        foreach (int z in new[] { 19, 23, 27 })
            for (int y = 1; y <= 3; y++) { Set(4, floor + y, z, BlockType.Grate); Set(12, floor + y, z, BlockType.Grate); }
        // Channel in the floor layer at x 8: z values divisible by 3 (21, 24, 27) get water, and
        // the rest get grate.
        for (int z = 20; z <= 27; z++) Set(8, floor - 1, z, z % 3 == 0 ? BlockType.Water : BlockType.Grate);
        Set(3, floor + 1, 24, BlockType.Torch);
        // Great hall: andesite pillars, red banners and a glowstone light.
        foreach (int x in new[] { 19, 28 }) foreach (int z in new[] { 17, 23, 29 })
            Post(x, z, BlockType.PolishedAndesite);
        // Step 11 gives only x 18 and 29, so four banners hang at floor+2.
        foreach (int z in new[] { 18, 28 }) for (int x = 18; x <= 29; x += 11) Set(x, floor + 2, z, BlockType.WoolRed);
        Set(24, floor + 4, 23, BlockType.Glowstone);
        // Armory: iron racks, a workbench and a chest.
        foreach (int z in new[] { 19, 23, 27 })
        { Set(35, floor, z, BlockType.IronBlock); Set(44, floor, z, BlockType.IronBlock); }
        Set(39, floor, 20, BlockType.CraftingTable);
        Set(42, floor, 28, BlockType.Chest);
        Set(39, floor + 4, 24, BlockType.Glowstone);
        // Forgeworks: a lava channel, lit furnaces and obsidian pillars.
        for (int x = 35; x <= 43; x++) Set(8, floor - 1, x, BlockType.Lava);
        foreach (int x in new[] { 35, 39, 43 }) Set(4, floor, x, BlockType.FurnaceLit);
        foreach (int z in new[] { 36, 40, 44 }) Set(12, floor, z, BlockType.FurnaceEastLit);
        Set(8, floor + 4, 39, BlockType.Glowstone);
        // With top 2, these obsidian pillars stand three blocks high.
        foreach (var (x, z) in new[] { (35, 35), (43, 35), (35, 43), (43, 43) })
            Post(x, z, BlockType.Obsidian, 2);
        // Ritual vault: glowstone markers around an obsidian plinth with a portal block.
        foreach (var (x, z) in new[] { (39, 35), (35, 39), (43, 39), (39, 43) }) Set(x, floor, z, BlockType.Glowstone);
        Set(39, floor, 39, BlockType.Obsidian);
        // The portal block rests on the obsidian plinth set just before it.
        Set(39, floor + 1, 39, BlockType.NetherPortal);
        Set(39, floor + 4, 39, BlockType.Glowstone);
        // Throne crypt: blackstone columns, slate markers, a gold dais and a chest.
        foreach (int x in new[] { 19, 28 }) foreach (int z in new[] { 36, 42 }) Post(x, z, BlockType.BlackstoneBricks);
        foreach (int x in new[] { 20, 27 }) foreach (int z in new[] { 37, 41, 44 }) Set(x, floor, z, BlockType.PolishedSlate);
        // A 4 by 3 gold dais, with the chest placed on top of it at (24, 43).
        for (int x = 22; x <= 25; x++) for (int z = 42; z <= 44; z++) Set(x, floor, z, BlockType.GoldBlock);
        Set(24, floor + 1, 43, BlockType.Chest);
        Set(24, floor + 4, 39, BlockType.Glowstone);
        // Grates across the corridors between districts.
        Grate(15, 7, 9);
        WestGrate(15, 7, 9);
        Grate(31, 7, 9);
        WestGrate(13, 22, 25);
        WestGrate(15, 38, 40);
        Grate(15, 22, 25);
        WestGrate(31, 7, 9);
        Grate(31, 22, 25);
        WestGrate(31, 38, 40);
        Grate(15, 38, 41);
        Grate(31, 38, 41);
        WestGrate(32, 22, 25);
    }
}
