/*
 * Places fixed settlements at listed chunks. EnsureAll skips player-owned chunks and claims the
 * rest. It builds each one, except a farming village whose centre already holds mosaic stone,
 * which is at most redecorated. Build levels the chunk to a grass plateau, stamps the structures
 * for its kind and relights the area around it. SelectApproachGround chooses the plateau height
 * from terrain just outside the chunk on the side facing the origin. Every block write goes
 * through Set, which drops anything outside the height range.
 */
namespace Alritix;

public readonly struct SettlementDefinition(int id, SettlementKind kind, string name, int chunkX, int chunkZ, string discoveryHint) {
  public readonly int Id = id;
  public readonly SettlementKind Kind = kind;
  public readonly string Name = name;
  public readonly int ChunkX = chunkX, ChunkZ = chunkZ;
  public readonly string DiscoveryHint = discoveryHint;
}

public readonly struct SettlementNpcDefinition(string name, string role, float localX, float heightAboveGround, float localZ) {
  public readonly string Name = name;
  public readonly string Role = role;
  public readonly float LocalX = localX, LocalZ = localZ;
  public readonly float HeightAboveGround = heightAboveGround;
}

public readonly struct GeneratedSettlement(SettlementDefinition definition, int ground) {
  public readonly SettlementDefinition Definition = definition;
  public readonly int Ground = ground;
}

public static class SettlementGenerator {
  public static readonly SettlementDefinition[] Definitions = [
    new(2, SettlementKind.FarmingVillage, "Greenrow Village", 9, 5, GreenrowVillage.Hint),
    new(4, SettlementKind.RuinedCamp, "Ashfall Ruins", 6, -7, "Broken torchlight flickers near old ruins to the south-east.")
  ];

  public static bool IsSettlementChunk(int chunkX, int chunkZ) {
    foreach (var definition in Definitions)
      if (definition.ChunkX == chunkX && definition.ChunkZ == chunkZ)
        return true;

    return false;
  }

  public static GeneratedSettlement[] EnsureAll(
    IBlockWorld world,
    Func<int, int, ChunkData> ensureChunk,
    Action<int, int, int> setOwner,
    Action<int, int> markHome,
    Func<int, int, int> getSurfaceHeight,
    Func<int, int, bool> isPlayerOwned,
    int waterLevel
  ) {
    var generated = new List<GeneratedSettlement>();
    foreach (var definition in Definitions) {
      if (isPlayerOwned(definition.ChunkX, definition.ChunkZ))
        continue;

      ensureChunk(definition.ChunkX, definition.ChunkZ);
      setOwner(definition.ChunkX, definition.ChunkZ, -100);
      markHome(definition.ChunkX, definition.ChunkZ);
      // Centre column of the chunk. For chunk (9, 5) this is (152, 88).
      int centerX = definition.ChunkX * 16 + 8;
      int centerZ = definition.ChunkZ * 16 + 8;
      int ground = getSurfaceHeight(centerX, centerZ) - 1;
      // Mosaic stone one below the surface in the centre column means the farming village is
      // already there. That chunk is then redecorated instead of rebuilt.
      if (definition.Kind != SettlementKind.FarmingVillage || world.GetBlock(centerX, ground, centerZ) != BlockType.MosaicStone) {
        ground = SelectApproachGround(definition.ChunkX, definition.ChunkZ, (chunkX, chunkZ) => ensureChunk(chunkX, chunkZ), getSurfaceHeight);
      if (definition.Kind == SettlementKind.FarmingVillage)
        ground = Math.Max(ground, waterLevel);

        // Matches the clamp in Build, so the recorded Ground is the plateau height actually used.
        ground = Math.Clamp(ground, -61, 312);
        Build(world, definition, ground);
      } else if (world.GetBlock(centerX + 1, ground, centerZ) == BlockType.Cobblestone) {
        GreenrowVillage.Decorate(
          (wx, y, wz, block) => Set(world, wx, y, wz, block),
          centerX - 8,
          ground,
          centerZ - 8
        );
        world.RelightRegion(centerX - 24, centerX + 23, centerZ - 24, centerZ + 23);
      }
      // For a village that already exists, ground stays at surface height minus one, whether or
      // not decoration ran.
      generated.Add(new GeneratedSettlement(definition, ground));
    }

    return generated.ToArray();
  }

  /// <summary>
  /// Gives each kind a fixed roster. Any kind without its own case gets the two-NPC default.
  /// </summary>
  public static SettlementNpcDefinition[] NpcsFor(SettlementKind kind) => kind switch {
    SettlementKind.FarmingVillage => [
      new("Lena", "Farmer", 5.5f, 1, 8.5f),
      new(GreenrowVillage.TraderName, "Merchant", GreenrowVillage.TraderX, 1, GreenrowVillage.TraderZ)
    ],
    SettlementKind.RuinedCamp => [
      new("Ira", "Scout", 7.5f, 1, 7.5f)
    ],
    _ => [
      new("Mara", "Merchant", 7.5f, 1, 6.5f),
      new("Bram", "Farmer", 5.5f, 1, 11.5f)
    ]
  };

  /// <summary>
  /// Samples the surface just outside the chunk on the side facing the origin on each axis, loading
  /// each sampled chunk first, and returns the lower median. For chunk (9, 5) it samples (143, 88)
  /// and (152, 79). Surfaces of 71 and 67 give 70 and 66, which sort to [66, 70], and index (2 - 1)
  /// / 2 = 0 picks 66. A chunk at (0, 0) has no such side and uses two columns inside it.
  /// </summary>
  public static int SelectApproachGround(int chunkX, int chunkZ, Action<int, int> ensureChunk, Func<int, int, int> getSurfaceHeight) {
    static void Sample(List<int> samples, Action<int, int> ensure, Func<int, int, int> surface, int worldX, int worldZ) {
      ensure(Floor(worldX, 16), Floor(worldZ, 16));
      samples.Add(surface(worldX, worldZ) - 1);
    }
    int baseX = chunkX * 16;
    int baseZ = chunkZ * 16;
    List<int> candidates = [];
    List<int> centralFallback = [];
    if (chunkX > 0)
      Sample(candidates, ensureChunk, getSurfaceHeight, baseX - 1, baseZ + 8);
    else if (chunkX < 0)
      Sample(candidates, ensureChunk, getSurfaceHeight, baseX + 16, baseZ + 8);
    if (chunkZ > 0)
      Sample(candidates, ensureChunk, getSurfaceHeight, baseX + 8, baseZ - 1);
    else if (chunkZ < 0)
      Sample(candidates, ensureChunk, getSurfaceHeight, baseX + 8, baseZ + 16);
    if (candidates.Count == 0) {
      // Origin settlements have no exterior neighbour to sample, so keep
      // central samples only as an explicit fallback.
      Sample(centralFallback, ensureChunk, getSurfaceHeight, baseX + 1, baseZ + 8);
      Sample(centralFallback, ensureChunk, getSurfaceHeight, baseX + 8, baseZ + 1);
    }

    var source = candidates.Count > 0 ? candidates : centralFallback;
    source.Sort();
    return source[(source.Count - 1) / 2];
  }

  public static void Build(IBlockWorld world, SettlementDefinition definition, int ground) {
    int x0 = definition.ChunkX * 16;
    int z0 = definition.ChunkZ * 16;
    ground = Math.Clamp(ground, -61, 312);
    bool farm = definition.Kind == SettlementKind.FarmingVillage;
    // Non-farm kinds leave the outer one-block ring untouched and level only the inner 14×14.
    int margin = farm ? 0 : 1;
    for (int lx = margin; lx < 16 - margin; lx++)
      for (int lz = margin; lz < 16 - margin; lz++) {
        int wx = x0 + lx;
        int wz = z0 + lz;
        if (farm) {
          // Keep existing solid terrain below each column and backfill only
          // the non-solid blocks beneath the plateau.
          for (int y = ground - 1; y > -64 && !Blocks.IsSolidCollision(world.GetBlock(wx, y, wz)); y--)
            Set(world, wx, y, wz, y < ground - 4 ? BlockType.Stone : BlockType.Dirt);
        } else {
          // Rewrites the whole column: stone up to ground - 5, then dirt for the four layers from
          // ground - 4 to ground - 1.
          for (int y = -64; y < ground; y++)
            Set(world, wx, y, wz, y < ground - 4 ? BlockType.Stone : BlockType.Dirt);
        }

        Set(world, wx, ground, wz, BlockType.Grass);
        // Clears every block above the plateau up to 319.
        for (int y = ground + 1; y <= 319; y++)
          Set(world, wx, y, wz, BlockType.Air);
      }

    switch (definition.Kind) {
      case SettlementKind.FarmingVillage:
        GreenrowVillage.Build((x, y, z, block) => Set(world, x, y, z, block), x0, ground, z0);
        break;
      case SettlementKind.RuinedCamp:
        BuildRuin(world, x0 + 2, ground + 1, z0 + 2);
        BuildRuin(world, x0 + 10, ground + 1, z0 + 4);
        BuildBrokenBeacon(world, x0 + 8, ground + 1, z0 + 9);
        break;
      default:
        BuildHut(world, x0 + 2, ground + 1, z0 + 2);
        BuildHut(world, x0 + 10, ground + 1, z0 + 2);
        BuildFarm(world, x0 + 2, ground, z0 + 10);
        BuildBeacon(world, x0 + 8, ground + 1, z0 + 8);
        break;
    }
    world.RelightRegion(x0 - 16, x0 + 15 + 16, z0 - 16, z0 + 15 + 16);
  }

  /// <summary>
  /// Builds a 5×5 hut. Its floor at y - 1 replaces the plateau grass, its walls are two high, and a
  /// fine-wood roof at y + 2 has glowstone at its centre. A two-high doorway sits in the middle of
  /// the z0 wall, and a chest replaces one block of the opposite wall.
  /// </summary>
  static void BuildHut(IBlockWorld world, int x0, int y, int z0) {
    for (int x = x0; x < x0 + 5; x++)
      for (int z = z0; z < z0 + 5; z++) {
        Set(world, x, y - 1, z, BlockType.FineWood);
        bool edge = x == x0 || x == x0 + 4 || z == z0 || z == z0 + 4;
        Set(world, x, y, z, edge ? BlockType.Wood : BlockType.Air);
        Set(world, x, y + 1, z, edge ? BlockType.Wood : BlockType.Air);
        Set(world, x, y + 2, z, BlockType.FineWood);
      }
    Set(world, x0 + 2, y, z0, BlockType.Air);
    Set(world, x0 + 2, y + 1, z0, BlockType.Air);
    Set(world, x0 + 2, y + 2, z0 + 2, BlockType.Glowstone);
    Set(world, x0 + 1, y, z0 + 4, BlockType.Chest);
  }

  /// <summary>
  /// Lays a 6×4 plot: farmland replaces the grass and wheat goes above it. Wheat2 goes where x + z
  /// is a multiple of 3; with x0 = 146 and z = 90, that is columns 147 and 150.
  /// </summary>
  static void BuildFarm(IBlockWorld world, int x0, int ground, int z0) {
    for (int x = x0; x < x0 + 6; x++)
      for (int z = z0; z < z0 + 4; z++) {
        Set(world, x, ground, z, BlockType.Farmland);
        Set(world, x, ground + 1, z, ((x + z) % 3) == 0 ? BlockType.Wheat2 : BlockType.Wheat1);
      }
  }

  /// <summary>
  /// Lays a stone floor and one-high edge walls, with a gap wherever (x * 31 + z * 17) &amp; 3 is
  /// 0, so the pattern follows world coordinates. At x = 2, z = 2 that is 96 &amp; 3 = 0, a gap.
  /// The two layers above are cleared, a chest goes in the middle and fire in an inner corner.
  /// </summary>
  static void BuildRuin(IBlockWorld world, int x0, int y, int z0) {
    for (int x = x0; x < x0 + 5; x++)
      for (int z = z0; z < z0 + 5; z++) {
        Set(world, x, y - 1, z, BlockType.Stone);
        bool edge = x == x0 || x == x0 + 4 || z == z0 || z == z0 + 4;
        bool hole = ((x * 31 + z * 17) & 3) == 0;
        Set(world, x, y, z, edge && !hole ? BlockType.Stone : BlockType.Air);
        Set(world, x, y + 1, z, BlockType.Air);
        Set(world, x, y + 2, z, BlockType.Air);
      }
    Set(world, x0 + 2, y, z0 + 2, BlockType.Chest);
    Set(world, x0 + 1, y, z0 + 1, BlockType.Fire);
  }

  /// <summary>
  /// Five-block wood pillar with a glowstone cap at y + 5 and a torch on each side of the top wood
  /// block.
  /// </summary>
  static void BuildBeacon(IBlockWorld world, int x, int y, int z) {
    for (int i = 0; i < 5; i++)
      Set(world, x, y + i, z, BlockType.Wood);
    Set(world, x, y + 5, z, BlockType.Glowstone);
    Set(world, x + 1, y + 4, z, BlockType.Torch);
    Set(world, x - 1, y + 4, z, BlockType.Torch);
    Set(world, x, y + 4, z + 1, BlockType.Torch);
    Set(world, x, y + 4, z - 1, BlockType.Torch);
  }

  static void BuildBrokenBeacon(IBlockWorld world, int x, int y, int z) {
    for (int i = 0; i < 3; i++)
      Set(world, x, y + i, z, BlockType.Wood);
    Set(world, x + 1, y + 2, z, BlockType.Torch);
    Set(world, x, y, z + 1, BlockType.Fire);
  }

  /// <summary>
  /// Drops writes outside -64..319, so callers may loop past the vertical limits.
  /// </summary>
  static void Set(IBlockWorld world, int x, int y, int z, BlockType type) {
    if (y < -64 || y > 319)
      return;

    world.SetBlockRaw(x, y, z, type);
  }

  /// <summary>
  /// Floor division that maps a block coordinate to its chunk. Floor(-1, 16) = -1 and Floor(-17,
  /// 16) = -2, where plain division gives 0 and -1.
  /// </summary>
  static int Floor(int value, int divisor) =>
    value < 0 ? -((-value + divisor - 1) / divisor) : value / divisor;
}
