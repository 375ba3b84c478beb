/*
 * Decides whether a 32-by-32-chunk region holds one landmark on a 2-by-2-chunk footprint, using
 * hashes from the terrain profile and surface samples, then levels and builds that footprint one
 * chunk at a time. Each footprint chunk re-runs the same placement test on its own. When the test
 * passes, the chunk prepares its quarter of the site and draws the whole building through a setter
 * that keeps only blocks inside that chunk. Builders use footprint coordinates 0 to 31 and heights
 * relative to the chosen ground, so the loot helpers point at the hay block each builder places.
 * Far-terrain tiles go to and from a fixed binary layout of a 65-by-65 height and biome grid, and
 * the faction types only hold data.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Alritix
{
    /// <summary>
    /// Keeps no state between calls, so every chunk of a footprint gets the same answer as long as
    /// the terrain hash, field sampling and isReserved callback give the same results each time.
    /// </summary>
    public sealed class DistantStructureGenerator
    {
        /// <summary>
        /// Also the modulus for the anchor offset in TryGetStructure. With a non-negative hash, the
        /// anchor lands 4 to 27 chunks into its region, so the 2-by-2 footprint ends by chunk 28
        /// and never reaches the next region.
        /// </summary>
        public const int MinimumDistanceChunks = 24;
        /// <summary>
        /// Side length of a region in chunks; each region holds at most one structure.
        /// </summary>
        private const int RegionSize = 32;
        private readonly TerrainProfile terrain;
        private readonly ITerrainFieldProvider surfaceFields;

        public DistantStructureGenerator(TerrainProfile terrain, ITerrainFieldProvider? surfaceFields = null)
        {
            this.terrain = terrain;
            // Falls back to the terrain profile itself, so surface samples and structure hashes
            // then come from the same object.
            this.surfaceFields = surfaceFields ?? terrain;
        }

        /// <summary>
        /// Checks run from cheap to costly: region hash, footprint membership, distance from
        /// origin, reservations, then 16 surface samples. All four footprint chunks reach the same
        /// definition, and any failed check returns false with a default definition.
        /// </summary>
        public bool TryGetStructure(
            int chunkX,
            int chunkZ,
            int waterLevel,
            Func<int, int, bool> isReserved,
            out DistantStructureDefinition definition
        )
        {
            // Floor division keeps negative chunks in the right region: chunk -1 maps to region
            // -1, where plain division would give 0.
            int regionX = FloorDiv(chunkX, RegionSize);
            int regionZ = FloorDiv(chunkZ, RegionSize);
            // Regions whose hash with salt 301 is odd are skipped. A negative odd hash gives -1,
            // which is also skipped.
            if (terrain.StructureHash(regionX, regionZ, 301) % 2 != 0)
            {
                definition = default;
                return false;
            }

            // Example: region 1, hash 50 gives 50 % 24 = 2, so anchorX = 32 + 4 + 2 = 38, and the
            // footprint covers chunks 38 and 39.
            int anchorX = regionX * RegionSize + 4 + terrain.StructureHash(regionX, regionZ, 303) % MinimumDistanceChunks;
            int anchorZ = regionZ * RegionSize + 4 + terrain.StructureHash(regionX, regionZ, 307) % MinimumDistanceChunks;
            if (
                chunkX < anchorX
                || chunkX > anchorX + 1
                || chunkZ < anchorZ
                || chunkZ > anchorZ + 1
            )
            {
                definition = default;
                return false;
            }

            // anchor + 1 is the chunk line through the footprint's middle, the same point as
            // centerX below. Anchor (20,20) gives 441 + 441 = 882 and passes. Anchor (10,15) gives
            // 121 + 256 = 377, which is under 576 and rejected. Using long keeps the squares from
            // overflowing for far coordinates.
            long anchorDx = anchorX + 1L;
            long anchorDz = anchorZ + 1L;
            if (anchorDx * anchorDx + anchorDz * anchorDz < 24L * 24L)
            {
                definition = default;
                return false;
            }

            // One reserved chunk cancels the structure for all four chunks, so a footprint is
            // never half built.
            for (int x = anchorX; x <= anchorX + 1; x++)
                for (int z = anchorZ; z <= anchorZ + 1; z++)
                    if (isReserved(x, z))
                    {
                        definition = default;
                        return false;
                    }

            // Offsets 4, 12, 20 and 28 are the centres of the 8-block cells across the 32-block
            // footprint, giving 16 samples. The minimum and maximum start at 384 and -64 so the
            // first sample replaces both.
            List<int> samples = new(16);
            int minimum = 384;
            int maximum = -64;
            foreach (int localX in new[] { 4, 12, 20, 28 })
            foreach (int localZ in new[] { 4, 12, 20, 28 })
            {
                int worldX = anchorX * 16 + localX;
                int worldZ = anchorZ * 16 + localZ;
                TerrainFieldSample sample = surfaceFields.SampleAt(worldX, worldZ, waterLevel);
                int height = sample.SurfaceHeight;
                // With waterLevel 62, a height of 63 rejects the site and 64 passes. A single wet
                // or ocean sample cancels the whole site.
                if (height <= waterLevel + 1 || sample.OceanDepth >= 0.5)
                {
                    definition = default;
                    return false;
                }
                samples.Add(height);
                minimum = Math.Min(minimum, height);
                maximum = Math.Max(maximum, height);
            }

            // Index 8 of the 16 sorted heights is the upper middle value, so one spike or pit
            // among the samples does not move the ground level.
            samples.Sort();
            int levelGround = samples[samples.Count / 2];
            int centerX = anchorX * 16 + 16;
            int centerZ = anchorZ * 16 + 16;
            // The salt-311 hash picks the spire before biome is looked at. Otherwise the biome at
            // the footprint centre picks the kind, and biomes not listed get the arena.
            DistantStructureKind kind = terrain.StructureHash(regionX, regionZ, 311) % 7 == 0
                ? DistantStructureKind.Skyspire
                : surfaceFields.SampleAt(centerX, centerZ, waterLevel).Biome switch
                {
                    BiomeType.Desert or BiomeType.Badlands => DistantStructureKind.SunTemple,
                    BiomeType.Forest or BiomeType.Swamp or BiomeType.Jungle or BiomeType.BirchGrove
                    or BiomeType.DarkForest or BiomeType.MangroveSwamp or BiomeType.MushroomFields
                    or BiomeType.AutumnForest => DistantStructureKind.WoodlandManor,
                    BiomeType.Highlands or BiomeType.FrozenPeaks or BiomeType.VolcanicWastes
                        => DistantStructureKind.HighlandMonastery,
                    _ => DistantStructureKind.StoneArena,
                };
            // Highland sites may spread 14 blocks between their lowest and highest samples, others
            // 9. allowedHeight matches PrepareSite's clear height, so a spire at ground 216 (216 +
            // 104 = 320) is rejected and one at 215 fits exactly.
            int allowedDifference = kind == DistantStructureKind.HighlandMonastery ? 14 : 9;
            int allowedHeight = kind == DistantStructureKind.Skyspire ? 104 : 18;
            if (maximum - minimum > allowedDifference || levelGround + allowedHeight > 319)
            {
                definition = default;
                return false;
            }

            definition = new DistantStructureDefinition(kind, anchorX, anchorZ, levelGround);
            return true;
        }

        /// <summary>
        /// Builds only this chunk's quarter of the site. pieceX and pieceZ are 0 or 1. Preparing
        /// before building matters: in the reverse order, the air clearing would erase the
        /// building.
        /// </summary>
        public bool TryGenerate(
            ChunkData chunk,
            int waterLevel,
            Func<int, int, bool> isReserved,
            out DistantStructureDefinition definition
        )
        {
            if (
                !TryGetStructure(
                    chunk.ChunkX,
                    chunk.ChunkZ,
                    waterLevel,
                    isReserved,
                    out definition
                )
            )
                return false;
            int pieceX = chunk.ChunkX - definition.AnchorX;
            int pieceZ = chunk.ChunkZ - definition.AnchorZ;
            PrepareSite(chunk, pieceX, pieceZ, definition);
            BuildPiece(chunk, pieceX, pieceZ, definition);
            return true;
        }

        /// <summary>
        /// The default branch also names any value outside the four listed kinds.
        /// </summary>
        public static string Name(DistantStructureKind kind) =>
            kind switch
            {
                DistantStructureKind.SunTemple => "Sun Temple",
                DistantStructureKind.WoodlandManor => "Woodland Manor",
                DistantStructureKind.HighlandMonastery => "Highland Monastery",
                DistantStructureKind.StoneArena => "Stone Arena",
                _ => "Skyspire",
            };

        /// <summary>
        /// Footprint coordinates of the hay block each builder places. Together with LootHeight,
        /// which is relative to Ground, these point at it: for the spire, (17,15) at height 89
        /// matches set(17, 89, 15, HayBlock).
        /// </summary>
        public static (int X, int Z) LootPosition(DistantStructureKind kind) =>
            kind switch
            {
                DistantStructureKind.SunTemple => (15, 15),
                DistantStructureKind.WoodlandManor => (7, 8),
                DistantStructureKind.HighlandMonastery => (15, 15),
                DistantStructureKind.StoneArena => (11, 11),
                _ => (17, 15),
            };

        public static int LootHeight(DistantStructureKind kind) =>
            kind == DistantStructureKind.Skyspire ? 89 : 1;

        /// <summary>
        /// x and z are chunk-local, while localX and localZ are footprint coordinates. Only
        /// footprint columns 1 to 30 are touched, leaving a one-block margin as it was. For
        /// example, pieceX 1 with x 15 gives localX 31, which is skipped.
        /// </summary>
        private static void PrepareSite(
            ChunkData chunk,
            int pieceX,
            int pieceZ,
            DistantStructureDefinition definition
        )
        {
            int ground = definition.Ground;
            for (int x = 0; x < 16; x++)
                for (int z = 0; z < 16; z++)
                {
                    int localX = pieceX * 16 + x;
                    int localZ = pieceZ * 16 + z;
                    if (localX < 1 || localX > 30 || localZ < 1 || localZ > 30)
                        continue;
                    // The arena's gravel disc covers doubled-coordinate distance squared up to
                    // 180, about 6.7 blocks from the centre. The rest of the arena and the manor
                    // get grass, which the manor's plank floor later covers inside its walls.
                    BlockType floor = definition.Kind switch
                    {
                        DistantStructureKind.SunTemple => BlockType.Sandstone,
                        DistantStructureKind.HighlandMonastery => BlockType.StoneBricks,
                        DistantStructureKind.Skyspire => BlockType.PolishedSlate,
                        DistantStructureKind.StoneArena
                            when ArenaDistanceSquared(localX, localZ) <= 180 =>
                            BlockType.Gravel,
                        _ => BlockType.Grass,
                    };

                    // Only air, water and lava are replaced, so existing solid ground stays. With
                    // ground 70, y 67 to 69 become dirt and everything from y -63 to 66 becomes
                    // stone. Starting at -63 leaves the bottom layer untouched.
                    for (int y = -63; y < ground; y++)
                    {
                        BlockType existing = chunk.GetLocal(x, y, z);
                        if (
                            existing != BlockType.Air
                            && existing != BlockType.Water
                            && existing != BlockType.Lava
                        )
                            continue;
                        chunk.SetLocal(
                            x,
                            y,
                            z,
                            y < ground - 3 ? BlockType.Stone : BlockType.Dirt
                        );
                    }
                    chunk.SetLocal(x, ground, z, floor);
                    // Equals allowedHeight in TryGetStructure, which already ensured ground +
                    // clearHeight stays at or below 319.
                    int clearHeight =
                        definition.Kind == DistantStructureKind.Skyspire ? 104 : 18;
                    for (int y = ground + 1; y <= ground + clearHeight; y++)
                        chunk.SetLocal(x, y, z, BlockType.Air);
                }
        }

        /// <summary>
        /// Every builder draws the whole structure. The setter shifts footprint coordinates into
        /// this chunk and drops anything outside it or outside heights -64 to 319. With pieceX 1, x
        /// 20 becomes local 4 and is kept, while x 10 becomes -6 and is dropped.
        /// </summary>
        private static void BuildPiece(
            ChunkData chunk,
            int pieceX,
            int pieceZ,
            DistantStructureDefinition definition
        )
        {
            Action<int, int, int, BlockType> set = (x, height, z, type) =>
            {
                int localX = x - pieceX * 16;
                int localZ = z - pieceZ * 16;
                int localY = definition.Ground + height;
                if (
                    localX < 0
                    || localX >= 16
                    || localZ < 0
                    || localZ >= 16
                    || localY < -64
                    || localY > 319
                )
                    return;
                chunk.SetLocal(localX, localY, localZ, type);
            };

            // Any kind not listed gets the spire, matching Name and LootPosition.
            switch (definition.Kind)
            {
                case DistantStructureKind.SunTemple:
                    BuildSunTemple(set);
                    break;
                case DistantStructureKind.WoodlandManor:
                    BuildWoodlandManor(set);
                    break;
                case DistantStructureKind.HighlandMonastery:
                    BuildHighlandMonastery(set);
                    break;
                case DistantStructureKind.StoneArena:
                    BuildStoneArena(set);
                    break;
                default:
                    BuildSkyspire(set);
                    break;
            }
        }

        /// <summary>
        /// Later writes overwrite earlier ones, so the carving loops after the pyramid hollow it
        /// out.
        /// </summary>
        private static void BuildSunTemple(Action<int, int, int, BlockType> set)
        {
            for (int x = 2; x <= 29; x++)
                for (int z = 2; z <= 29; z++)
                {
                    // The outer wall ring at 2 and 29 is four high, with a gap at x 14 to 17 on
                    // the z = 29 side. Fencing goes on blocks where x + z is even.
                    bool boundary = x == 2 || x == 29 || z == 2 || z == 29;
                    bool entrance = z == 29 && x >= 14 && x <= 17;
                    if (boundary && !entrance)
                    {
                        for (int height = 1; height <= 4; height++)
                            set(x, height, z, TempleStone(x, z, height));
                        if (((x + z) & 1) == 0)
                            set(x, 5, z, BlockType.ChainlinkFence);
                    }

                    // Each corner gets a hollow 5-by-5 tower with 8-high walls and a slab cap over
                    // all 25 columns at height 9.
                    bool cornerTower = (x <= 6 || x >= 25) && (z <= 6 || z >= 25);
                    if (cornerTower)
                    {
                        bool towerWall = x == 2 || x == 6 || x == 25 || x == 29
                            || z == 2 || z == 6 || z == 25 || z == 29;
                        if (towerWall)
                            for (int height = 1; height <= 8; height++)
                                set(x, height, z, TempleStone(x, z, height));
                        set(x, 9, z, BlockType.SandstoneSlab);
                    }

                    // The inset grows by one every two levels. Odd levels lay only the ring and
                    // even levels a full layer. Level 1 is a ring at 8 and 23, level 2 fills 8 to
                    // 23, level 3 is a ring at 9 and 22, and level 10 fills 12 to 19.
                    if (x >= 8 && x <= 23 && z >= 8 && z <= 23)
                        for (int level = 1; level <= 10; level++)
                        {
                            int inset = (level - 1) / 2;
                            int minimum = 8 + inset;
                            int maximum = 23 - inset;
                            if (x < minimum || x > maximum || z < minimum || z > maximum)
                                continue;
                            bool step = x == minimum || x == maximum || z == minimum
                                || z == maximum || (level & 1) == 0;
                            if (step)
                                set(x, level, z, TempleStone(x, z, level));
                        }
                }

            // Cuts an 8-by-8 chamber of height 4 out of the pyramid, then a 3-high corridor at x
            // 14 to 17 from z 19 out to the wall gap at 29. A slab ceiling at height 5 closes the
            // chamber, and the hay at (15,1,15) is the loot spot.
            for (int x = 12; x <= 19; x++)
                for (int z = 12; z <= 19; z++)
                    for (int height = 1; height <= 4; height++)
                        set(x, height, z, BlockType.Air);
            for (int x = 14; x <= 17; x++)
                for (int z = 19; z <= 29; z++)
                    for (int height = 1; height <= 3; height++)
                        set(x, height, z, BlockType.Air);
            for (int x = 12; x <= 19; x++)
                for (int z = 12; z <= 19; z++)
                    set(x, 5, z, BlockType.SandstoneSlab);
            set(15, 1, 15, BlockType.HayBlock);
            set(16, 4, 15, BlockType.RedstoneLamp);
            set(15, 11, 15, BlockType.LightningRod);
            set(16, 11, 15, BlockType.LightningRod);
            set(15, 11, 16, BlockType.LightningRod);
            set(16, 11, 16, BlockType.RedstoneLamp);
        }

        private static void BuildWoodlandManor(Action<int, int, int, BlockType> set)
        {
            // The plank floor at height 0 replaces PrepareSite's grass inside the manor's outline.
            for (int x = 4; x <= 27; x++)
                for (int z = 5; z <= 26; z++)
                {
                    set(x, 0, z, BlockType.FineWood);
                    bool boundary = x == 4 || x == 27 || z == 5 || z == 26;
                    bool entrance = z == 26 && x >= 15 && x <= 16;
                    // Columns stand every 5 blocks from the corners: at z 5, 10, 15, 20 and 25 on
                    // the x = 4 wall, and at x 4, 9, 14, 19 and 24 on the z walls. Windows sit at
                    // heights 3 and 7 where (x + z) % 4 is 0, never on a column.
                    bool columns = ((x == 4 || x == 27) && (z - 5) % 5 == 0)
                        || ((z == 5 || z == 26) && (x - 4) % 5 == 0);
                    if (boundary && !entrance)
                        for (int height = 1; height <= 8; height++)
                        {
                            bool window = (height == 3 || height == 7) && !columns
                                && ((x + z) & 3) == 0;
                            set(x, height, z, window ? BlockType.Glass
                                : columns ? BlockType.DarkOakLog : BlockType.DarkOakPlanks);
                        }
                    // The upper floor at height 5 covers the inside except x 14 to 17, z 23 to 25,
                    // leaving an open area inside the entrance.
                    if (!boundary && (x < 14 || x > 17 || z < 23))
                        set(x, 5, z, BlockType.FineWood);
                }
            for (int x = 3; x <= 28; x++)
                for (int z = 4; z <= 27; z++)
                {
                    // The rise grows by one every two blocks in from x 3 and x 28 and is capped at
                    // 5. x = 3 gives roof height 9, x = 8 gives 11, and x = 13 and x = 15 give 14.
                    // The roof overhangs the walls by one block on every side, and the z = 5 and z
                    // = 26 gables are filled up to the roof.
                    int rise = Math.Min(5, Math.Max(0,
                        Math.Min(x - 3, 28 - x) / 2));
                    set(x, 9 + rise, z, BlockType.WoodenRoofTiles);
                    if (z == 5 || z == 26)
                        for (int height = 9; height < 9 + rise; height++)
                            set(x, height, z, BlockType.WoodenRoofTiles);
                }
            // The ladder is placed after the upper floor, so it replaces the plank at (6,5,7) and
            // gives a way through.
            for (int height = 1; height <= 8; height++)
                set(6, height, 7, BlockType.Ladder);
            // A 4-high partition with a glass row at height 3 and a doorway at z 14 to 15.
            for (int z = 7; z <= 22; z++)
            {
                if (z == 14 || z == 15)
                    continue;
                for (int height = 1; height <= 4; height++)
                    set(15, height, z, height == 3 ? BlockType.Glass : BlockType.DarkOakPlanks);
            }
            set(7, 1, 8, BlockType.HayBlock);
            set(8, 1, 8, BlockType.CraftingTable);
            set(23, 1, 8, BlockType.Chest);
            set(23, 1, 23, BlockType.Furnace);
            set(14, 3, 25, BlockType.Hopper);
            set(17, 7, 25, BlockType.Hopper);
        }

        private static void BuildHighlandMonastery(Action<int, int, int, BlockType> set)
        {
            // The outer wall is 5 high with a gap at x 14 to 17 on the z = 27 side, and iron bars
            // go on every other top block.
            for (int x = 3; x <= 28; x++)
                for (int z = 4; z <= 27; z++)
                {
                    bool boundary = x == 3 || x == 28 || z == 4 || z == 27;
                    bool entrance = z == 27 && x >= 14 && x <= 17;
                    if (boundary && !entrance)
                    {
                        for (int height = 1; height <= 5; height++)
                            set(x, height, z, MonasteryStone(x, z, height));
                        if (((x + z) & 1) == 0)
                            set(x, 6, z, BlockType.Grate);
                    }

                    // Cloister posts stand where (x + z) & 2 is 0, which gives two posts, then two
                    // gaps: along z = 7, x = 6 is a post, 7 and 8 are gaps, 9 and 10 are posts. A
                    // fence at height 5 runs along the whole ring.
                    bool outerCloister = (x == 6 || x == 25) && z >= 7 && z <= 24
                        || (z == 7 || z == 24) && x >= 6 && x <= 25;
                    if (outerCloister && ((x + z) & 2) == 0)
                        for (int height = 1; height <= 4; height++)
                            set(x, height, z, BlockType.CobblestoneWall);
                    if (x >= 6 && x <= 25 && z >= 7 && z <= 24
                        && (x == 6 || x == 25 || z == 7 || z == 24))
                        set(x, 5, z, BlockType.OakFence);

                    // The inner tower has 14-high walls with a doorway at x 14 to 17 that is open
                    // all the way up. Because && binds tighter than ||, heights 4 and 9 are left
                    // open only where (x + z) % 4 is 0, making window holes. Floors are at 5 and
                    // 10, and a fence layer at 15 covers the whole top.
                    if (x >= 11 && x <= 20 && z >= 10 && z <= 21)
                    {
                        bool innerBoundary = x == 11 || x == 20 || z == 10 || z == 21;
                        bool innerEntrance = z == 21 && x >= 14 && x <= 17;
                        if (innerBoundary && !innerEntrance)
                            for (int height = 1; height <= 14; height++)
                                if (height != 4 && height != 9 || ((x + z) & 3) != 0)
                                    set(x, height, z, MonasteryStone(x, z, height));
                        if (!innerBoundary)
                        {
                            set(x, 5, z, BlockType.FineWood);
                            set(x, 10, z, BlockType.FineWood);
                        }
                        set(x, 15, z, BlockType.OakFence);
                    }
                }
            // The ladder is placed after the floors, so it replaces the planks at heights 5 and 10
            // in the tower's inner corner. The hay at (15,1,15) is the loot spot.
            for (int height = 1; height <= 14; height++)
                set(12, height, 11, BlockType.Ladder);
            set(15, 1, 15, BlockType.HayBlock);
            set(16, 1, 15, BlockType.CraftingTable);
            set(19, 6, 11, BlockType.CraftingTable);
            set(15, 15, 15, BlockType.RedstoneLamp);
            set(16, 15, 15, BlockType.RedstoneLamp);
            set(15, 15, 16, BlockType.RedstoneLamp);
            set(16, 15, 16, BlockType.RedstoneLamp);
        }

        /// <summary>
        /// Distances are doubled-coordinate squares. The wall ring from 440 to 760, about 10.5 to
        /// 13.8 blocks out, is five high with iron bars on alternate blocks. Gateways open the wall
        /// where x or z is 14 to 17: (15,3) gives 1 + 625 = 626 and stays open, while (10,3) gives
        /// 746 and is wall.
        /// </summary>
        private static void BuildStoneArena(Action<int, int, int, BlockType> set)
        {
            for (int x = 1; x <= 30; x++)
                for (int z = 1; z <= 30; z++)
                {
                    int distance = ArenaDistanceSquared(x, z);
                    bool gateway = (Math.Abs(x * 2 - 31) <= 3 || Math.Abs(z * 2 - 31) <= 3)
                        && distance >= 420;
                    if (distance >= 440 && distance <= 760 && !gateway)
                    {
                        for (int height = 1; height <= 5; height++)
                            set(x, height, z, ArenaStone(x, z, height));
                        if (((x + z) & 1) == 0)
                            set(x, 6, z, BlockType.Grate);
                    }
                    else if (distance >= 190 && distance < 440)
                    {
                        // Seating tiers rise with distance: (15,8) gives 226 and height 1, (15,7)
                        // gives 290 and height 2, and (15,6) gives 362 and height 3. Between the
                        // gravel edge at 180 and the tiers at 190, a thin band stays grass.
                        int height = distance >= 350 ? 3 : distance >= 270 ? 2 : 1;
                        for (int level = 1; level <= height; level++)
                            set(x, level, z, ArenaStone(x, z, level));
                    }
                }
            // Corner posts stand inside the wall ring (distance 722), so their bars replace wall
            // blocks, with a lamp on top. The hay at (11,11) lies at distance 162 on the gravel
            // floor.
            foreach ((int x, int z) in new[] { (6, 6), (25, 6), (6, 25), (25, 25) })
            {
                for (int height = 1; height <= 8; height++)
                    set(x, height, z, BlockType.Grate);
                set(x, 9, z, BlockType.RedstoneLamp);
            }
            set(11, 1, 11, BlockType.HayBlock);
            set(15, 1, 15, BlockType.NoteBlock);
            set(16, 1, 15, BlockType.NoteBlock);
            set(15, 1, 16, BlockType.NoteBlock);
            set(16, 1, 16, BlockType.NoteBlock);
        }

        /// <summary>
        /// The base plate is an octagon: max + min/2 of the doubled offsets must be at most 22.
        /// (15,5) gives 21 + 0 and is paved, while (5,5) gives 21 + 10 = 31 and keeps PrepareSite's
        /// polished slate.
        /// </summary>
        private static void BuildSkyspire(Action<int, int, int, BlockType> set)
        {
            for (int x = 5; x <= 26; x++)
                for (int z = 5; z <= 26; z++)
                {
                    int dx = Math.Abs(x * 2 - 31);
                    int dz = Math.Abs(z * 2 - 31);
                    if (Math.Max(dx, dz) + Math.Min(dx, dz) / 2 <= 22)
                        set(x, 0,
                            z, (x + z) % 5 == 0 ? BlockType.SlateTiles : BlockType.PolishedSlate);
                }
            foreach (
                (int anchorX, int anchorZ) in new[]
                {
                    (8, 8),
                    (23, 8),
                    (8, 23),
                    (23, 23),
                }
            )
                for (int height = 1; height <= 18; height++)
                {
                    // The column moves one block diagonally toward the centre at heights 6, 12 and
                    // 18. From (8,8), height 5 stays at (8,8), height 12 is at (10,10) and height
                    // 18 is at (11,11).
                    int step = height / 6;
                    int x = anchorX + (anchorX < 16 ? step : -step);
                    int z = anchorZ + (anchorZ < 16 ? step : -step);
                    set(x, height, z,
                        height % 6 == 0 ? BlockType.PolishedSlate : BlockType.DeepslateBricks);
                }
            // The shaft narrows in four stages: columns 10 to 21 up to height 24, 11 to 20 up to
            // 48, 12 to 19 up to 72, and 13 to 18 up to 87. The doorway is on the z = maximum
            // face, windows are on the middle two blocks of each face at heights where height % 12
            // is 6 or 7, and floors are every 12 levels.
            for (int height = 1; height <= 87; height++)
            {
                int minimum;
                int maximum;
                if (height <= 24)
                {
                    minimum = 10;
                    maximum = 21;
                }
                else if (height <= 48)
                {
                    minimum = 11;
                    maximum = 20;
                }
                else if (height <= 72)
                {
                    minimum = 12;
                    maximum = 19;
                }
                else
                {
                    minimum = 13;
                    maximum = 18;
                }
                for (int x = minimum; x <= maximum; x++)
                    for (int z = minimum; z <= maximum; z++)
                    {
                        bool boundary = x == minimum || x == maximum
                            || z == minimum || z == maximum;
                        bool entrance = height <= 3 && z == maximum
                            && x >= 15 && x <= 16;
                        bool wall = boundary && !entrance;
                        bool window = wall && height % 12 is 6 or 7
                            && (x == 15 || x == 16 || z == 15 || z == 16);
                        if (wall)
                            set(x, height, z,
                                window ? BlockType.FrostedGlass : SpireStone(x, z, height));
                        else if (!boundary && height % 12 == 0)
                            set(x, height,
                                z, BlockType.FineWood);
                    }
            }
            foreach (int height in new[] { 24, 48, 72 })
            {
                // Each platform spans inset to 31 - inset, for example 9 to 22 at height 24. That
                // is one block past the shaft below (10 to 21) and two past the shaft above (11 to
                // 20), so the fences on alternate border blocks stand on an outer ledge.
                int inset = height == 24 ? 9 : height == 48 ? 10 : 11;
                for (int x = inset; x <= 31 - inset; x++)
                    for (int z = inset; z <= 31 - inset; z++)
                    {
                        bool border = x == inset || x == 31 - inset
                            || z == inset || z == 31 - inset;
                        set(x, height, z,
                            border ? BlockType.PolishedSlate : BlockType.SlateTiles);
                        if (border && ((x + z) & 1) == 0)
                            set(x, height + 1, z, BlockType.SpruceFence);
                    }
            }

            // The ladder is placed after the floors and platforms, so it cuts through them. The
            // cap loop then overwrites height 88, which is why the ladder block there is placed
            // again. The hay at (17,89,15) matches LootPosition and LootHeight.
            for (int height = 1; height <= 88; height++)
                set(14, height, 15, BlockType.Ladder);
            for (int x = 11; x <= 20; x++)
                for (int z = 11; z <= 20; z++)
                {
                    set(x, 88, z, BlockType.OakFence);
                    bool border = x == 11 || x == 20 || z == 11 || z == 20;
                    if (border && ((x + z) & 1) == 0)
                        set(x, 89, z, BlockType.SpruceFence);
                }
            set(14, 88, 15, BlockType.Ladder);
            set(17, 89, 15, BlockType.HayBlock);
            set(18, 89, 15, BlockType.Hopper);

            // The mast reaches height 104, the same clear height TryGetStructure checked, so its
            // glowstone top stays within 319.
            for (int height = 89; height <= 104; height++)
                set(
                    15,
                    height,
                    15,
                    height == 96 || height == 104
                        ? BlockType.Glowstone
                        : BlockType.PolishedSlate
                );
            set(16, 89, 15, BlockType.LightningRod);
            set(15, 89, 16, BlockType.LightningRod);
            set(16, 89, 16, BlockType.RedstoneLamp);
        }

        /// <summary>
        /// Doubling the coordinates measures from the footprint centre (15.5,15.5) in whole
        /// numbers. The result is four times the squared distance: (1,1) gives 29² + 29² = 1682.
        /// </summary>
        private static int ArenaDistanceSquared(int x, int z)
        {
            int dx = x * 2 - 31;
            int dz = z * 2 - 31;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Block choice depends only on position, so two chunks drawing the same building agree.
        /// TempleStone(2,2,1) gives 14 + 22 + 3 = 39, which is 3 × 13, so it is chiseled. (2,2,2)
        /// gives 42 and then 6 % 5 = 1, so it is plain sandstone.
        /// </summary>
        private static BlockType TempleStone(int x, int z, int height) =>
            (x * 7 + z * 11 + height * 3) % 13 == 0 ? BlockType.ChiseledSandstone
                : (x + z + height) % 5 == 0 ? BlockType.SmoothSandstone : BlockType.Sandstone;

        private static BlockType MonasteryStone(int x, int z, int height) =>
            (x * 5 + z * 7 + height) % 11 == 0 ? BlockType.MossyCobblestone
                : (x + z + height) % 4 == 0 ? BlockType.PolishedAndesite : BlockType.StoneBricks;

        private static BlockType ArenaStone(int x, int z, int height) =>
            (x * 3 + z * 5 + height) % 9 == 0 ? BlockType.MossyCobblestone
                : (x + z + height) % 4 == 0 ? BlockType.Cobblestone : BlockType.StoneBricks;

        private static BlockType SpireStone(int x, int z, int height) =>
            (x * 5 + z * 7 + height * 3) % 17 == 0 ? BlockType.PolishedSlate
                : (x + z + height) % 7 == 0 ? BlockType.SlateTiles : BlockType.DeepslateBricks;

        /// <summary>
        /// Rounds toward negative infinity for a positive divisor: -1 and -32 map to -1, and -33
        /// maps to -2, where C#'s / would truncate toward zero.
        /// </summary>
        private static int FloorDiv(int value, int divisor) =>
            value < 0 ? -(((-value) + divisor - 1) / divisor) : value / divisor;
    }

    /// <summary>
    /// The constructor rejects grids whose length differs from SampleCount. The arrays are stored
    /// as passed, not copied, and readonly stops reassigning them but not changing their contents.
    /// </summary>
    public sealed class DistantTerrainTileData
    {
        public readonly int TileX;
        public readonly int TileZ;
        public readonly short[] Heights;
        public readonly byte[] Biomes;

        public DistantTerrainTileData(
            int tileX,
            int tileZ,
            short[] heights,
            byte[] biomes
        )
        {
            if (heights is null || heights.Length != DistantTerrainCodec.SampleCount)
                throw new ArgumentException("Invalid distant-terrain height grid.", nameof(heights));
            if (biomes is null || biomes.Length != DistantTerrainCodec.SampleCount)
                throw new ArgumentException("Invalid distant-terrain biome grid.", nameof(biomes));
            TileX = tileX;
            TileZ = tileZ;
            Heights = heights;
            Biomes = biomes;
        }
    }

    public static class DistantTerrainCodec
    {
        public const int TileSize = 256;
        public const int SampleStep = 4;
        /// <summary>
        /// 256 / 4 + 1 = 65 samples per side, at offsets 0, 4, up to 256, so both edges of the tile
        /// are covered. SampleCount is 4225.
        /// </summary>
        public const int GridSize = TileSize / SampleStep + 1;
        public const int SampleCount = GridSize * GridSize;
        public const int MinRadiusChunks = 16;
        public const int MaxRadiusChunks = 500;

        /// <summary>
        /// The layout is: TileX and TileZ as Int32, the step as one byte, 4225 Int16 heights, then
        /// 4225 biome bytes, for 12684 bytes in all. BinaryWriter writes little-endian, and Read
        /// must take the fields in the same order.
        /// </summary>
        public static void Write(BinaryWriter writer, DistantTerrainTileData tile)
        {
            ArgumentNullException.ThrowIfNull(writer);
            ArgumentNullException.ThrowIfNull(tile);
            writer.Write(tile.TileX);
            writer.Write(tile.TileZ);
            writer.Write((byte)SampleStep);
            for (int index = 0; index < SampleCount; index++)
                writer.Write(tile.Heights[index]);
            writer.Write(tile.Biomes);
        }

        /// <summary>
        /// A step other than 4 is rejected. ReadInt16 throws EndOfStreamException on a short
        /// stream, but ReadBytes just returns fewer bytes, which is why the biome length is checked
        /// here.
        /// </summary>
        public static DistantTerrainTileData Read(BinaryReader reader)
        {
            ArgumentNullException.ThrowIfNull(reader);
            int tileX = reader.ReadInt32();
            int tileZ = reader.ReadInt32();
            int step = reader.ReadByte();
            if (step != SampleStep)
                throw new InvalidDataException($"Unsupported distant-terrain sample step: {step}.");
            short[] heights = new short[SampleCount];
            for (int index = 0; index < SampleCount; index++)
                heights[index] = reader.ReadInt16();
            byte[] biomes = reader.ReadBytes(SampleCount);
            if (biomes.Length != SampleCount)
                throw new EndOfStreamException();
            return new DistantTerrainTileData(tileX, tileZ, heights, biomes);
        }

        /// <summary>
        /// Same rounding as the generator's FloorDiv: -1 divided by 256 gives -1, not 0.
        /// </summary>
        public static int FloorDiv(int value, int divisor) =>
            value < 0 ? -(((-value) + divisor - 1) / divisor) : value / divisor;
    }


    public sealed class FactionContract
    {
        public FactionContractKind Kind;
        public int Progress;
        public int Target;
        public bool Complete;

        /// <summary>
        /// The text is fixed per kind and not built from Target or Progress, so DeliverStone reads
        /// 200 whatever Target holds. Any other kind value gets the road text.
        /// </summary>
        public string Description =>
            Kind switch
            {
                FactionContractKind.DeliverStone => "Deliver 200 stone",
                FactionContractKind.FarmingProvince => "Establish a farming province",
                FactionContractKind.ClearRuin => "Clear and claim a nearby ruin",
                FactionContractKind.HoldBorder => "Hold a border chunk for three nights",
                _ => "Build a road to an allied settlement",
            };

        /// <summary>
        /// These start at int.MinValue and -1 until code elsewhere assigns them.
        /// </summary>
        public int ChunkX = int.MinValue;
        public int ChunkZ = int.MinValue;
        public double StartedDay = -1;
    }


    public sealed class Faction
    {
        public int Id;
        public string Name = "";
        public string Tag = "";
        /// <summary>
        /// Keys compare ordinally without case, so "ABC" and "abc" are the same member.
        /// </summary>
        public readonly Dictionary<string, FactionRole> Members = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// As a set, adding an ally id twice keeps one entry.
        /// </summary>
        public readonly HashSet<int> Allies = new();
        public readonly List<FactionContract> Contracts = new();
        public readonly List<FactionProject> Projects = new();
        /// <summary>
        /// Starts at 1 and can only be changed from inside this assembly.
        /// </summary>
        internal int NextProjectId = 1;
    }


    /// <summary>
    /// Only holds data: nothing here sets Complete when StoneDelivered reaches StoneTarget, or
    /// stops StoneDelivered from passing it.
    /// </summary>
    public sealed class FactionProject
    {
        public int Id;
        public string Title = "";
        public string AuthorUid = "";
        public int StoneTarget;
        public int StoneDelivered;
        public bool Complete;
        public string Update = "";
    }
}
