/*
 * Builds the village by calling the supplied set callback with absolute block coordinates, where x
 * and z are the chunk corner, ground is the surface layer and floorY is the layer above it. Build
 * lays roads, the dwelling, the farm stand and the plots, then calls Decorate, which overwrites
 * some of those blocks. Later set calls win, so the order of steps decides the result.
 */
namespace Alritix;

// A small fixed village: a crossroads, a roofed dwelling, a farm stand with an
// awning, two crop plots and a tree. Coordinates passed to Build and Decorate are
// the corner of the village chunk.
public static class GreenrowVillage
{
    public const int Id = 2;
    public const int ChunkX = 9;
    public const int ChunkZ = 5;
    public const string Name = "Greenrow Village";
    public const string Hint = "Follow the road through Greenrow Village to find Oren's farm stand.";
    // The village trader and its position relative to the chunk corner.
    public const string TraderName = "Oren";
    public const float TraderX = 11.5f;
    public const float TraderZ = 6.5f;
    public const int RoofHeight = 6;

    public static void Build(Action<int, int, int, BlockType> set, int x, int ground, int z)
    {
        int floorY = ground + 1;
        // An east-west road with a gravel verge, crossed by a north-south road.
        for (int i = 0; i < 16; i++)
        {
            if (i != 8) set(x + i, ground, z + 7, BlockType.Gravel);
            set(x + i, ground, z + 8, BlockType.Road);
            set(x + 8, ground, z + i, BlockType.Road);
        }
        set(x + 8, ground, z + 8, BlockType.Cobblestone);

        // Dwelling: limestone walls with spruce corners, windows in the side walls,
        // a doorway in the south wall and a clay-tile roof.
        for (int px = 2; px <= 6; px++)
            for (int pz = 2; pz <= 6; pz++)
            {
                set(x + px, ground, z + pz, BlockType.StoneBricks);
                bool sideWall = px == 2 || px == 6;
                bool endWall = pz == 2 || pz == 6;
                // Every perimeter column gets a two-high wall except (4, 6), which stays open as
                // the doorway.
                if ((sideWall || endWall) && (px != 4 || pz != 6))
                {
                    var wall = sideWall && endWall ? BlockType.SpruceLog : BlockType.Limestone;
                    set(x + px, floorY, z + pz, wall);
                    set(x + px, floorY + 1, z + pz, sideWall && pz == 4 ? BlockType.Glass : wall);
                }
                // Side-wall columns get no gable layer, so their roof sits at floorY + 2. The
                // others get one layer at floorY + 2, planks on the end walls and air inside, with
                // the roof above it at floorY + 3.
                int gable = sideWall ? 0 : 1;
                for (int py = 2; py < 2 + gable; py++)
                    set(x + px, floorY + py, z + pz, endWall ? BlockType.SprucePlanks : BlockType.Air);
                // Columns west of the ridge at px 4 take ClayRoofEast, and columns east of it take
                // ClayRoofWest.
                var roof = px < 4 ? BlockType.ClayRoofEast : px > 4 ? BlockType.ClayRoofWest : BlockType.ClayRoofTiles;
                set(x + px, floorY + 2 + gable, z + pz, roof);
            }
        set(x + 3, floorY, z + 3, BlockType.CraftingTable);

        // Farm stand: plank floor and counter, corner posts and a striped wool awning.
        for (int sx = 9; sx <= 13; sx++)
            for (int sz = 4; sz <= 7; sz++)
            {
                set(x + sx, ground, z + sz, BlockType.FineWood);
                set(x + sx, floorY + 3, z + sz, sx % 2 == 0 ? BlockType.WoolWhite : BlockType.WoolGreen);
                // The north row z + 4 gets a plank counter one block high.
                if (sz == 4) set(x + sx, floorY, z + sz, BlockType.FineWood);
                // Fence posts three high at the four corners reach up to the awning at floorY + 3.
                if ((sx == 9 || sx == 13) && (sz == 4 || sz == 7))
                    for (int py = 0; py < 3; py++)
                        set(x + sx, floorY + py, z + sz, BlockType.OakFence);
            }
        set(x + 11, floorY + 3, z + 5, BlockType.Torch);

        // Two wheat plots; the eastern one is replanted with carrots and potatoes.
        BuildFarm(set, x + 2, ground, z + 10);
        BuildFarm(set, x + 9, ground, z + 10);
        // Runs after BuildFarm so these crops replace its wheat; columns 9 to 11 get carrots and
        // 12 to 14 get potatoes.
        for (int fz = 10; fz <= 13; fz++)
            for (int fx = 9; fx <= 14; fx++)
                set(x + fx, floorY, z + fz, fx < 12 ? BlockType.Carrot2 : BlockType.Potato2);
        foreach (int px in new[] { 2, 13 })
        {
            set(x + px, floorY, z + 9, BlockType.CobblestoneWall);
            set(x + px, floorY + 1, z + 9, BlockType.Torch);
        }
        // Build always ends with Decorate; calling Decorate on its own applies only this finishing
        // layer.
        Decorate(set, x, ground, z);
    }

    // Finishing details: paths, roof eaves, chimney, stand produce, farm fences,
    // flowers and a tree.
    public static void Decorate(Action<int, int, int, BlockType> set, int x, int ground, int z)
    {
        int floorY = ground + 1;
        for (int px = 7; px <= 12; px++)
        {
            // Column 8 keeps the cobblestone crossing set by Build.
            if (px != 8) set(x + px, ground, z + 8, BlockType.StoneBricks);
            set(x + px, ground, z + 9, BlockType.Road);
        }
        set(x + 4, ground, z + 7, BlockType.StoneBricks);
        for (int px = 2; px <= 6; px++)
        {
            bool sideWall = px == 2 || px == 6;
            // Eaves sit one block past each end wall, at the same heights as the roof columns they
            // extend.
            int roofY = floorY + (sideWall ? 2 : 3);
            var roof = px < 4 ? BlockType.ClayRoofEast : px > 4 ? BlockType.ClayRoofWest : BlockType.ClayRoofTiles;
            set(x + px, roofY, z + 7, roof);
            set(x + px, roofY, z + 1, roof);
        }
        set(x + 4, floorY + 2, z + 6, BlockType.Lantern);
        // Chimney at (5, 3): bricks at floorY + 3 and + 4, replacing the roof tile there, capped
        // by a slab at + 5.
        for (int py = 3; py <= 5; py++)
            set(x + 5, floorY + py, z + 3, py == 5 ? BlockType.BrickSlab : BlockType.Bricks);
        // Adds a second striped strip at floorY + 2 along the stand's front row.
        for (int sx = 9; sx <= 13; sx++)
            set(x + sx, floorY + 2, z + 7, sx % 2 == 0 ? BlockType.WoolWhite : BlockType.WoolGreen);
        foreach (int sx in new[] { 10, 12 })
            set(x + sx, floorY + 2, z + 4, BlockType.Torch);
        set(x + 10, floorY + 1, z + 4, BlockType.Pumpkin);
        set(x + 12, floorY + 1, z + 4, BlockType.Watermelon2);
        // Fences close the west and east ends of the plot rows.
        for (int fz = 10; fz <= 13; fz++)
        {
            set(x + 1, floorY, z + fz, BlockType.OakFence);
            set(x + 15, floorY, z + fz, BlockType.OakFence);
        }
        set(x + 2, floorY, z + 7, BlockType.Dandelion);
        set(x + 6, floorY, z + 7, BlockType.Poppy);
        set(x + 14, floorY, z + 7, BlockType.Dandelion);
        // The trunk stands at (13, 2) from floorY to floorY + 3.
        for (int py = 0; py < 4; py++)
            set(x + 13, floorY + py, z + 2, BlockType.Wood);
        // Leaves form a diamond of radius 2 round the trunk at floorY + 3 and of radius 1 above
        // it. dz stops at 1, so no leaves land on row z + 4, where the stand's awning sits at that
        // height.
        for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 1; dz++)
            {
                int distance = Math.Abs(dx) + Math.Abs(dz);
                if (distance > 0 && distance <= 2) set(x + 13 + dx, floorY + 3, z + 2 + dz, BlockType.Leaves);
                if (distance <= 1) set(x + 13 + dx, floorY + 4, z + 2 + dz, BlockType.Leaves);
            }
    }

    // A six-by-four farmland plot planted with a mix of wheat stages.
    private static void BuildFarm(Action<int, int, int, BlockType> set, int x0, int ground, int z0)
    {
        // The wheat stage follows (fx + fz) % 3 on absolute coordinates, so the pattern shifts
        // with the village's position.
        for (int fx = x0; fx < x0 + 6; fx++)
            for (int fz = z0; fz < z0 + 4; fz++)
            {
                set(fx, ground, fz, BlockType.Farmland);
                set(fx, ground + 1, fz, (fx + fz) % 3 == 0 ? BlockType.Wheat2 : BlockType.Wheat1);
            }
    }
}
