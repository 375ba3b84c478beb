/*
 * Moves water and lava one queued cell at a time. A cell enters its fluid's deduplicated queue
 * when it or a neighbor changes, and Tick processes at most a budget of queued cells per interval,
 * then relights the area and returns the block changes. A fluid cell is either untracked, acting
 * as a level-0 source, or tracked with a flow level and the source feeding it; tracked cells
 * re-derive their level from their neighbors and drain to air when nothing supports them.
 * Spreading prefers falling, then a nearby drop, then all four sides, and contact between the two
 * fluids leaves stone, cobblestone or obsidian.
 */
using System.Numerics;

namespace Alritix;

/// <summary>
/// fluidBudget caps how many queued cells one pass over one fluid may process.
/// </summary>
public sealed class FluidSimulation(IBlockWorld world, int fluidBudget = 192)
{
    static readonly Vector3i[] Horizontal =
    [
        new(1, 0, 0), new(-1, 0, 0), new(0, 0, 1), new(0, 0, -1)
    ];

    const float WaterInterval = 1f / 10f;
    /// <summary>
    /// The level given to fluid that has fallen into a cell from above.
    /// </summary>
    const byte FallingLevel = 1;
    const float LavaInterval = 0.8f;
    /// <summary>
    /// Sideways spreading stops once a flow's level reaches its maximum, so lava covers fewer cells
    /// than water.
    /// </summary>
    const int FluidMaxLevel = 7;
    const int LavaMaxLevel = 4;

    readonly int fluidBudget = fluidBudget;
    readonly IBlockWorld world = world;
    float waterAccumulator, lavaAccumulator;
    readonly Queue<Vector3i> waterQueue = [], lavaQueue = [];
    readonly HashSet<Vector3i> queuedWater = [], queuedLava = [];
    /// <summary>
    /// Cells in here are flowing fluid, each with its level and the cell it traces back to; any
    /// fluid block missing from it counts as a source or a still basin.
    /// </summary>
    readonly Dictionary<Vector3i, FlowState> flowing = [];
    readonly struct FlowState(byte level, Vector3i source)
    {
        public readonly byte Level = level;
        public readonly Vector3i Source = source;
    }

    public bool HasPending => waterQueue.Count > 0 || lavaQueue.Count > 0;

    public void ResumeFluid(int x, int y, int z) => Activate(new(x, y, z));

    public void BlockChanged(int x, int y, int z, BlockType previous = BlockType.Air)
    {
        Vector3i p = new(x, y, z);
        // Dropping the tracking first makes a fluid block placed here act as a source.
        flowing.Remove(p);
        ActivateAround(p);
        if (y <= -64) return;
        // Opening or closing a sluice gate changes whether the water below it may flow.
        bool affectedWater = Blocks.IsSluiceGate(previous) ||
                             Blocks.IsSluiceGate(world.GetBlock(x, y, z));
        if (affectedWater) ActivateAround(new(x, y - 1, z));
    }

    public List<(int x, int y, int z, BlockType type)> Tick(float dt)
    {
        var changes = new List<(int x, int y, int z, BlockType type)>();
        waterAccumulator += dt;
        lavaAccumulator += dt;
        if (waterAccumulator >= WaterInterval)
        {
            // The modulo keeps the leftover time, but at most one pass runs per call even when dt
            // spans several intervals: dt 0.25 runs one water pass and keeps 0.05.
            waterAccumulator %= WaterInterval;
            Process(waterQueue, queuedWater, BlockType.Water, FluidMaxLevel,
                Math.Min(fluidBudget, waterQueue.Count), changes);
        }
        if (lavaAccumulator >= LavaInterval)
        {
            lavaAccumulator %= LavaInterval;
            Process(lavaQueue, queuedLava, BlockType.Lava, LavaMaxLevel,
                Math.Min(fluidBudget, lavaQueue.Count), changes);
        }
        if (changes.Count > 0)
        {
            // Relighting covers the X/Z bounding box of all changes from both fluids, padded by 16
            // blocks on each side.
            int minX = changes[0].x, maxX = minX, minZ = changes[0].z, maxZ = minZ;
            foreach (var c in changes)
            {
                minX = Math.Min(minX, c.x); maxX = Math.Max(maxX, c.x);
                minZ = Math.Min(minZ, c.z); maxZ = Math.Max(maxZ, c.z);
            }
            world.RelightRegion(minX - 16, maxX + 16, minZ - 16, maxZ + 16);
        }
        return changes;
    }

    void Process(Queue<Vector3i> queue, HashSet<Vector3i> queued, BlockType fluid,
        int maxLevel, int budget, List<(int, int, int, BlockType)> changes)
    {
        while (budget-- > 0 && queue.Count > 0)
        {
            Vector3i p = queue.Dequeue();
            // Removing the cell from the set lets changes made in this same pass queue it again.
            queued.Remove(p);
            // The cell may have been replaced since it was queued; only a cell still holding this
            // fluid is processed.
            if (world.GetBlock(p.X, p.Y, p.Z) != fluid) continue;
            // If the world refuses the cooling write, the lava carries on as usual.
            if (fluid == BlockType.Lava && TouchesWaterAboveOrBeside(p) && CoolLava(p, changes)) continue;

            bool tracked = flowing.TryGetValue(p, out FlowState state);
            byte level = tracked ? state.Level : (byte)0;
            Vector3i source = tracked ? state.Source : p;
            // A tracked flow under a gate drains, while an untracked source under a gate stays but
            // does nothing.
            if (fluid == BlockType.Water && IsBlockedBySluice(world, p.X, p.Y, p.Z))
            {
                if (tracked) Set(p, BlockType.Air, null, changes);
                continue;
            }
            // A flowing square re-derives its level from its supports and drains when it has none.
            if (tracked && !TryRefreshFlow(p, fluid, maxLevel, state, out level, out source, changes)) continue;
            // A flow whose recorded source now holds something else drains.
            if (tracked && world.GetBlock(source.X, source.Y, source.Z) != fluid)
            {
                Set(p, BlockType.Air, null, changes);
                continue;
            }
            if (p.Y > -64)
            {
                var below = new Vector3i(p.X, p.Y - 1, p.Z);
                // Falling comes first: once the fluid enters the cell below, it does not spread
                // sideways in this pass.
                if (TryFlowInto(below, fluid, FallingLevel, source, FluidDirection.Down, changes)) continue;
                // Fluid resting on the same fluid does not spread sideways.
                if (world.GetBlock(below.X, below.Y, below.Z) == fluid) continue;
            }
            if (level >= maxLevel) continue;
            // A falling water cell counts as level 0 here, so water landing from a column spreads
            // with level 1, as it would from a source.
            byte nextLevel = (byte)(HorizontalLevel(p, fluid, level) + 1);
            // A falling water column spreads evenly to all sides.
            if ((tracked && fluid == BlockType.Water && HorizontalLevel(p, fluid, level) == 0) ||
                !TryFlowDownhill(p, fluid, nextLevel, source, changes) &&
                !TryFlowTowardBasin(p, fluid, nextLevel, source, maxLevel, changes))
                foreach (var d in Horizontal) TryFlowInto(
                    new(p.X + d.X, p.Y, p.Z + d.Z), fluid, nextLevel, source, DirectionOf(d), changes);
        }
    }

    bool TouchesWaterAboveOrBeside(Vector3i p)
    {
        // Only water above or on the four sides cools lava; water below does not.
        if (p.Y < 319 && world.GetBlock(p.X, p.Y + 1, p.Z) == BlockType.Water) return true;
        foreach (var d in Horizontal)
            if (world.GetBlock(p.X + d.X, p.Y, p.Z + d.Z) == BlockType.Water) return true;
        return false;
    }

    bool CoolLava(Vector3i p, List<(int, int, int, BlockType)> changes)
    {
        // A still lava source cools to obsidian; flowing or falling lava cools to cobblestone.
        FluidState state = world.GetFluidState(p.X, p.Y, p.Z);
        // Still means a stored level of 0, a direction other than Down, and no tracking.
        bool stillSource = state.IsSource && state.Direction != FluidDirection.Down &&
                           !flowing.ContainsKey(p);
        // Returns false when the world refuses the write, and the lava then stays.
        return Set(p, stillSource ? BlockType.Obsidian : BlockType.Cobblestone, null, changes);
    }

    bool TryRefreshFlow(Vector3i p, BlockType fluid, int maxLevel, FlowState state,
        out byte level, out Vector3i source, List<(int, int, int, BlockType)> changes)
    {
        level = state.Level;
        source = state.Source;
        // Support from above gives level 1, and each side neighbor gives its horizontal level plus
        // one. Only a strictly lower candidate replaces the best, so support from above wins a
        // tie: a source beside and water above both give 1, and the cell keeps falling. A side
        // neighbor at level 3 gives 4.
        byte bestLevel = byte.MaxValue;
        Vector3i bestSource = source;
        FluidDirection direction = FluidDirection.None;
        if (TryGetFlowSupport(new Vector3i(p.X, p.Y + 1, p.Z), fluid, true,
                out byte verticalLevel, out Vector3i feedingSource))
        {
            bestLevel = FallingLevel;
            bestSource = feedingSource;
            direction = FluidDirection.Down;
        }
        foreach (var d in Horizontal)
        {
            if (!TryGetFlowSupport(new Vector3i(p.X + d.X, p.Y, p.Z + d.Z), fluid, false,
                    out byte neighborLevel, out Vector3i neighborSource)) continue;
            byte candidate = (byte)(neighborLevel + 1);
            if (candidate >= bestLevel) continue;
            bestLevel = candidate;
            bestSource = neighborSource;
            // The direction points from the supporting neighbor into this cell.
            direction = DirectionOf(new Vector3i(-d.X, 0, -d.Z));
        }
        // With no support, or support only beyond the fluid's reach, the cell drains to air, and
        // false tells Process to stop with this cell.
        if (bestLevel == byte.MaxValue || bestLevel > maxLevel)
        {
            Set(p, BlockType.Air, null, changes);
            return false;
        }
        if (bestLevel != state.Level || !bestSource.Equals(state.Source))
        {
            level = bestLevel;
            source = bestSource;
            flowing[p] = new FlowState(level, source);
            // A new level or source can change what the neighbors derive, so they are woken.
            ActivateAround(p);
        }
        // Only a stored state that actually changed is reported, and water also wakes its
        // neighbors when that happens.
        if (world.SetFluidStateRaw(p.X, p.Y, p.Z, new FluidState(bestLevel, direction)))
        {
            changes.Add((p.X, p.Y, p.Z, fluid));
            if (fluid == BlockType.Water) ActivateAround(p);
        }
        return true;
    }

    bool TryGetFlowSupport(Vector3i p, BlockType fluid, bool vertical,
        out byte level, out Vector3i source)
    {
        level = 0;
        source = p;
        // Water capped by a sluice gate feeds nothing.
        if (world.GetBlock(p.X, p.Y, p.Z) != fluid ||
            fluid == BlockType.Water && IsBlockedBySluice(world, p.X, p.Y, p.Z)) return false;
        if (!flowing.TryGetValue(p, out FlowState state)) return true; // An ordinary source or static basin.
        // Seen from the side, a falling water cell counts as level 0, so it feeds like a source.
        level = vertical ? state.Level : HorizontalLevel(p, fluid, state.Level);
        source = state.Source;
        return vertical || level < byte.MaxValue;
    }

    byte HorizontalLevel(Vector3i p, BlockType fluid, byte level) =>
        fluid == BlockType.Water && world.GetFluidState(p.X, p.Y, p.Z).Direction == FluidDirection.Down
            ? (byte)0
            : level;

    bool TryFlowDownhill(Vector3i p, BlockType fluid, byte level, Vector3i source, List<(int, int, int, BlockType)> changes)
    {
        bool drop = false;
        foreach (var d in Horizontal)
        {
            var side = new Vector3i(p.X + d.X, p.Y, p.Z + d.Z);
            var below = new Vector3i(side.X, side.Y - 1, side.Z);
            if (!CanFlowInto(side, fluid) || !CanFlowInto(below, fluid)) continue;
            drop = true;
            TryFlowInto(side, fluid, level, source, DirectionOf(d), changes);
        }
        return drop;
    }

    bool TryFlowTowardBasin(Vector3i p, BlockType fluid, byte level, Vector3i source, int maxLevel,
        List<(int, int, int, BlockType)> changes)
    {
        // Search depth is the number of further cells the flow could still fill, capped at 5:
        // water with nextLevel 3 searches 5 rings, with 6 searches 2, and with 7 gets 1 and no
        // search.
        int remainingReach = Math.Min(maxLevel - level + 1, 5);
        if (remainingReach <= 1) return false;
        // Fixed stack buffers bound the search, and new cells beyond 64 in a ring or 128 in total
        // are skipped.
        Span<Vector3i> frontier = stackalloc Vector3i[64], nextFrontier = stackalloc Vector3i[64];
        Span<Vector3i> visited = stackalloc Vector3i[128];
        // For each visited cell, firstStep records which of the four directions out of the start
        // led to it.
        Span<Vector3i> firstStep = stackalloc Vector3i[128];
        int frontierCount = 0, visitedCount = 0;
        foreach (var d in Horizontal)
        {
            var next = new Vector3i(p.X + d.X, p.Y, p.Z + d.Z);
            if (!CanFlowInto(next, fluid)) continue;
            frontier[frontierCount++] = next;
            visited[visitedCount] = next;
            firstStep[visitedCount++] = d;
        }
        for (int step = 1; step <= remainingReach && frontierCount > 0; step++)
        {
            int nextCount = 0;
            for (int i = 0; i < frontierCount; i++)
            {
                var current = frontier[i];
                Vector3i step0 = firstStep[IndexOf(visited, visitedCount, current)];
                var below = new Vector3i(current.X, current.Y - 1, current.Z);
                // The first ring cell with an open drop below wins, and the flow takes one step
                // from the start in that cell's first direction; if that write is refused, false
                // falls back to spreading on all sides.
                if (CanFlowInto(below, fluid))
                    return TryFlowInto(new(p.X + step0.X, p.Y, p.Z + step0.Z),
                        fluid, level, source, DirectionOf(step0), changes);
                // On the last ring only drops are checked, and no further ring is built.
                if (step == remainingReach) continue;
                foreach (var d in Horizontal)
                {
                    var candidate = new Vector3i(current.X + d.X, current.Y, current.Z + d.Z);
                    if (!CanFlowInto(candidate, fluid) || Contains(visited, visitedCount, candidate) ||
                        visitedCount >= visited.Length || nextCount >= nextFrontier.Length) continue;
                    visited[visitedCount] = candidate;
                    firstStep[visitedCount++] = step0;
                    nextFrontier[nextCount++] = candidate;
                }
            }
            Span<Vector3i> swap = frontier;
            frontier = nextFrontier;
            nextFrontier = swap;
            frontierCount = nextCount;
        }
        return false;
    }

    bool TryFlowInto(Vector3i target, BlockType fluid, byte level, Vector3i source,
        FluidDirection direction, List<(int, int, int, BlockType)> changes)
    {
        // Water does not flow into a cell capped by a sluice gate.
        if (fluid == BlockType.Water && IsBlockedBySluice(world, target.X, target.Y, target.Z)) return false;
        BlockType other = fluid == BlockType.Water ? BlockType.Lava : BlockType.Water;
        BlockType current = world.GetBlock(target.X, target.Y, target.Z);
        // Water entering lava cools it through CoolLava, while lava entering water turns the water
        // to stone.
        if (current == other)
            return current == BlockType.Lava ? CoolLava(target, changes) :
                Set(target, BlockType.Stone, null, changes); // Lava and Water meeting makes Stone.
        // An existing flow is re-tagged only by a lower level, or for lava by a different source
        // when its recorded source no longer holds lava; a source or still fluid is never
        // overwritten.
        if (current == fluid && flowing.TryGetValue(target, out FlowState existing) &&
            (level < existing.Level || fluid == BlockType.Lava && !existing.Source.Equals(source) &&
             world.GetBlock(existing.Source.X, existing.Source.Y, existing.Source.Z) != fluid))
        {
            flowing[target] = new FlowState(level, source);
            if (world.SetFluidStateRaw(target.X, target.Y, target.Z, new FluidState(level, direction)))
                changes.Add((target.X, target.Y, target.Z, fluid));
            ActivateAround(target);
            return true;
        }
        // Only air accepts a new flow cell; any other block stops it.
        return current == BlockType.Air && Set(target, fluid, new FlowState(level, source), direction, changes);
    }

    public static bool IsBlockedBySluice(IBlockWorld world, int x, int y, int z) =>
        world.GetBlock(x, y + 1, z) == BlockType.SluiceGate;

    bool CanFlowInto(Vector3i target, BlockType fluid)
    {
        // Enterable cells are air, the other fluid, or a tracked flow of the same fluid; searches
        // use this, while TryFlowInto decides the actual write.
        if (fluid == BlockType.Water && IsBlockedBySluice(world, target.X, target.Y, target.Z)) return false;
        BlockType block = world.GetBlock(target.X, target.Y, target.Z);
        if (block == BlockType.Air) return true;
        BlockType ownExpired = fluid == BlockType.Water ? BlockType.Lava : BlockType.Water;
        return block == ownExpired || block == fluid && flowing.ContainsKey(target);
    }

    bool Set(Vector3i p, BlockType type, FlowState? state, List<(int, int, int, BlockType)> changes) =>
        Set(p, type, state, default, changes);

    bool Set(Vector3i p, BlockType type, FlowState? state, FluidDirection direction,
        List<(int, int, int, BlockType)> changes)
    {
        // A refused write returns false and leaves tracking, the fluid state and the change list
        // untouched.
        if (!world.SetBlockRaw(p.X, p.Y, p.Z, type)) return false;
        if (state is { } f)
        {
            flowing[p] = f;
            world.SetFluidStateRaw(p.X, p.Y, p.Z, new FluidState(f.Level, direction));
        }
        else
        {
            flowing.Remove(p);
            // A supported flow or still source has its level as its metadata. Any unsupported
            // fluid block must be a full source so an adjacent feeder treats it as one.
            if (type == BlockType.Water || type == BlockType.Lava)
                world.SetFluidStateRaw(p.X, p.Y, p.Z, new FluidState(0, FluidDirection.None));
        }
        changes.Add((p.X, p.Y, p.Z, type));
        // Every successful write wakes the cell and its six neighbors.
        ActivateAround(p);
        return true;
    }

    void ActivateAround(Vector3i p)
    {
        Activate(p);
        // Vertical neighbors outside -64 to 319 are skipped; horizontal neighbors have no bound.
        if (p.Y < 319) Activate(new(p.X, p.Y + 1, p.Z));
        if (p.Y > -64) Activate(new(p.X, p.Y - 1, p.Z));
        foreach (var d in Horizontal) Activate(new(p.X + d.X, p.Y, p.Z + d.Z));
    }

    void Activate(Vector3i p)
    {
        // Only water and lava are queued, and the sets keep each cell in its queue at most once.
        BlockType block = world.GetBlock(p.X, p.Y, p.Z);
        if (block == BlockType.Water)
        {
            RestoreTrackedFlow(p);
            if (queuedWater.Add(p)) waterQueue.Enqueue(p);
        }
        else if (block == BlockType.Lava)
        {
            RestoreTrackedFlow(p);
            if (queuedLava.Add(p)) lavaQueue.Enqueue(p);
        }
    }

    // A loaded flow can arrive after in-memory tracking was lost. Restore tracking from its stored
    // level without rewriting the cell, which preserves fluid relief across save and load.
    void RestoreTrackedFlow(Vector3i p)
    {
        if (flowing.ContainsKey(p)) return;
        FluidState state = world.GetFluidState(p.X, p.Y, p.Z);
        // A stored level above 0 or a Down direction marks a flow. It is tracked as its own
        // source, so the source check in Process passes, and TryRefreshFlow replaces it with the
        // real feeder when the cell is processed.
        if (state.Level > 0 || state.Direction == FluidDirection.Down)
            flowing[p] = new(state.Level, p);
    }

    /// <summary>
    /// X is tested before Z, so a diagonal offset maps to an X direction; a zero offset maps to
    /// None.
    /// </summary>
    static FluidDirection DirectionOf(Vector3i d) => d switch
    {
        { X: > 0 } => FluidDirection.PositiveX,
        { X: < 0 } => FluidDirection.NegativeX,
        { Z: > 0 } => FluidDirection.PositiveZ,
        { Z: < 0 } => FluidDirection.NegativeZ,
        _ => FluidDirection.None
    };

    static bool Contains(Span<Vector3i> values, int count, Vector3i value) =>
        IndexOf(values, count, value) >= 0;

    static int IndexOf(Span<Vector3i> values, int count, Vector3i value)
    {
        for (int i = 0; i < count; i++) if (values[i].Equals(value)) return i;
        return -1;
    }
}

/// A water or lava cell packs its flow level and direction into the bits above its block ID.
public readonly struct FluidState(byte level, FluidDirection direction)
{
    /// <summary>
    /// Bits 0–9 hold the block ID, bits 10–12 the level and bits 13–15 the direction.
    /// </summary>
    public const ushort BlockMask = 0x3ff;
    const int LevelShift = 10, DirectionShift = 13;

    public readonly byte Level = level;
    public readonly FluidDirection Direction = direction;
    public bool IsSource => Level == 0;
    /// <summary>
    /// A falling cell is full, a source reaches 0.88, and a flow uses its fill clamped to
    /// 0.14–0.88: level 3 gives 0.625, and level 7 gives 0.125, raised to 0.14.
    /// </summary>
    public float WaterSurfaceFraction => Direction == FluidDirection.Down
        ? 1
        : IsSource ? 0.88f : Math.Clamp(FillFraction, 0.14f, 0.88f);
    /// <summary>
    /// Level 1 fills 7/8 of the cell, and each further level fills an eighth less.
    /// </summary>
    public float FillFraction => IsSource ? 1 : 1 - Level / 8f;

    /// <summary>
    /// Non-fluid blocks are stored as their bare ID; level and direction are clamped to three bits
    /// each, so large values become 7 instead of spilling into other fields.
    /// </summary>
    public static ushort Pack(BlockType type, FluidState state) =>
        type is not (BlockType.Water or BlockType.Lava)
            ? (ushort)type
            : (ushort)((ushort)type & BlockMask |
                       Math.Clamp((int)state.Level, 0, 7) << LevelShift |
                       Math.Clamp((int)state.Direction, 0, 7) << DirectionShift);
    public static BlockType BlockOf(ushort packed) => (BlockType)(packed & BlockMask);
    public static FluidState StateOf(ushort packed)
    {
        BlockType type = BlockOf(packed);
        if (type is not (BlockType.Water or BlockType.Lava)) return default;
        // Direction codes above 5 read back as None, and a non-fluid ID reads as the default
        // state.
        byte direction = (byte)(packed >> DirectionShift & 7);
        return new((byte)(packed >> LevelShift & 7),
            direction <= 5
                ? (FluidDirection)direction : FluidDirection.None);
    }
}
