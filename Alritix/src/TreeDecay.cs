/*
 * Removes tree blocks that have lost contact with the ground, a few at a time. OnWoodRemoved and
 * the periodic Sweep find floating log components and unsupported leaves and push them into
 * deduplicated queues. Tick later drains those queues in small random batches, rechecking each
 * block before removing it, so stale entries do nothing. Support is decided fresh on every check
 * by flood fills over the live world. The only state kept between calls is the queues, the per-log
 * reward callbacks and two timers.
 */
namespace Alritix;

// Timed tree decay, shared by the server (authoritative world) and the client
// (same rule), driven purely by the local world state.
//
// Lifecycle when a tree's wood is removed (felled):
//   1. Each adjacent log component is analysed: if any member log stands on
//      solid ground, it is a grounded tree and its logs stay.
//   2. A floating component with leaves next to it is queued to fall log by
//      log; leaves that lost their support are queued to decay.
//   3. Each timer interval removes a batch of queued logs first, then a batch
//      of leaves; the batch size grows with the queue (1 + count / 40).
//   4. A decaying leaf may roll a stick (16%) and an acorn (8%) that land on
//      the first solid ground below it.
public sealed class TreeDecay
{
    private readonly IBlockWorld world;
    private readonly System.Random rng;

    /// <summary>
    /// Offsets of the six face neighbours. Index i in all three arrays gives one direction, so
    /// diagonal blocks never count as connected.
    /// </summary>
    private static readonly int[] Nx = { 1, -1, 0, 0, 0, 0 };
    private static readonly int[] Ny = { 0, 0, 1, -1, 0, 0 };
    private static readonly int[] Nz = { 0, 0, 0, 0, 1, -1 };
    /// <summary>
    /// LeafDecayInterval paces the Tick batches; LeafSweepInterval paces the floating-tree scan in
    /// Sweep.
    /// </summary>
    private const double LeafDecayInterval = 0.25;
    private const double LeafSweepInterval = 1.5;
    private const int LeafSupportRange = 4;  // how far a leaf may be from a supporting log

    // Pending leaf-decay and log-fell positions; the sets keep the lists free
    // of duplicates.
    private readonly List<Vector3i> leafDecay = new();
    private readonly HashSet<Vector3i> leafDecaySet = new();
    private readonly List<Vector3i> woodFell = new();
    private readonly HashSet<Vector3i> woodFellSet = new();
    /// <summary>
    /// OnWoodRemoved stores this callback for each log it queues. It is invoked with the log's
    /// position and type only if that log is actually removed.
    /// </summary>
    private readonly Dictionary<Vector3i, Action<Vector3i, BlockType>> logRewards = new();
    /// <summary>
    /// Both timers start at zero, so the first Tick with pending work and the first Sweep run at
    /// once.
    /// </summary>
    private double leafDecayTimer;
    private double leafSweepTimer;
    /// <summary>
    /// True when both queues are empty; Tick then returns without advancing its timer.
    /// </summary>
    public bool Idle => leafDecay.Count == 0 && woodFell.Count == 0;
    public int PendingLeaves => leafDecay.Count;
    public int PendingLogs => woodFell.Count;
    /// <summary>
    /// Raised once for each log newly added to the fell queue; duplicates raise nothing.
    /// </summary>
    public event Action<int, int, int>? LogQueued;

    public TreeDecay(IBlockWorld world, System.Random rng)
    {
        this.world = world;
        this.rng = rng;
    }

    /// <summary>
    /// The six neighbours of the broken log are analysed first, so floating components are queued
    /// before the nearby leaves are rescanned.
    /// </summary>
    public void OnWoodRemoved(int x, int y, int z,
        Action<Vector3i, BlockType>? onRewardedLogFelled = null)
    {
        FellTreeWood(x, y, z, onRewardedLogFelled);
        // leaves whose connection just broke must start their timer right now,
        // even if the adjacent log itself was already unsupported (so no event
        // re-fires). This is what makes tall logs degrade leaves progressively.
        ScheduleLeafDecayAround(x, y, z);
    }

    // Process one timer tick: every `LeafDecayInterval` a batch of queued logs
    // and a batch of queued leaves is removed, each from its own queue.
    // Callers report which wood/leaves actually fell so clients can play the
    // matching break effect (and the server can broadcast it) — both sides run
    // the same shared queues, so the effects stay in sync.
    public void Tick(float dt, Action<int, int, int, BlockType>? onLeafRemoved, Action<int, int, int>? onLogFelled)
    {
        if (Idle) return;
        leafDecayTimer -= dt;
        if (leafDecayTimer > 0) return;
        // Fixed 0.25s decay interval: on each expiry consume (1 + queueCount / 40)
        // events from the individual queues, without re-collecting
        // connected components — events still left carry over to the next interval.
        leafDecayTimer = LeafDecayInterval;
        // Example: 85 queued leaves give 1 + 85 / 40 = 3 removals this interval, and 39 or fewer
        // give 1. A large dt still triggers only one batch, because the timer is reset rather than
        // reduced by the overshoot.
        int woodCount = 1 + woodFell.Count / 40;
        int leafCount = 1 + leafDecay.Count / 40;
        // Only the columns touched this interval need their lighting refreshed.
        int tMinX = int.MaxValue, tMinZ = int.MaxValue;
        int tMaxX = int.MinValue, tMaxZ = int.MinValue;
        void Track(int x, int z)
        {
            if (x < tMinX) tMinX = x;
            if (x > tMaxX) tMaxX = x;
            if (z < tMinZ) tMinZ = z;
            if (z > tMaxZ) tMaxZ = z;
        }
        // wood first, then leaves
        for (int i = 0; i < woodCount && woodFell.Count > 0; i++)
            FellOneLog(onLogFelled, Track);
        for (int i = 0; i < leafCount && leafDecay.Count > 0; i++)
            DecayOneLeaf(onLeafRemoved, Track);
        // Track is called only for successful removals, so an interval where every entry was stale
        // skips relighting. Otherwise the touched X/Z box is widened by 16 blocks on each side.
        if (tMaxX >= tMinX)
            world.RelightRegion(tMinX - 16, tMaxX + 16, tMinZ - 16, tMaxZ + 16);
    }

    // Independent 1.5s sweep for floating trees. It also covers trees that
    // became floating without a log being broken next to them: once a
    // component has no ground, the periodic sweep queues its decay.
    public bool Sweep(float dt, float px, float py, float pz)
    {
        // Runs on every call, so the sweep clock keeps moving even while Tick is idle. Returns
        // true only on calls that actually scanned.
        leafSweepTimer -= dt;
        if (leafSweepTimer > 0) return false;

        leafSweepTimer = LeafSweepInterval;
        ScanForFloatingTrees(px, py, pz);
        return true;
    }

    // Scan the 45x45 columns around the player so cost stays bounded.
    private void ScanForFloatingTrees(float px, float py, float pz)
    {
        // 22 columns on each side of the floored position give the 45 × 45 area. The y value only
        // sets the centre of each column's band.
        int halfXZ = 22;
        int playerChunkX = (int)Math.Floor(px);
        int playerY = (int)Math.Floor(py);
        int playerChunkZ = (int)Math.Floor(pz);

        // One set is shared by every column in this pass, so a log component crossing several
        // columns is flood-filled only once.
        var fellSeen = new HashSet<Vector3i>();
        for (int x = playerChunkX - halfXZ; x <= playerChunkX + halfXZ; x++)
        for (int z = playerChunkZ - halfXZ; z <= playerChunkZ + halfXZ; z++)
            ScanColumn(x, z, playerY, fellSeen);
    }

    // Per-column vertical band scan (12 below to 24 above the centre).
    // Appends unsupported leaves and floating log components to the decay/fell
    // queues (dedup'd) so the shared Tick engine consumes them progressively.
    internal void ScanColumn(int x, int z, int centerY, HashSet<Vector3i> fellSeen)
    {
        for (int y = centerY - 12; y <= centerY + 24; y++)
        {
            BlockType block = world.GetBlock(x, y, z);
            if (Blocks.IsLeaves(block))
            {
                var idx = new Vector3i(x, y, z);
                // The set check comes first, so the support search is skipped for leaves already
                // queued.
                if (!leafDecaySet.Contains(idx) && !LeafSupported(x, y, z))
                    EnqueueLeaf(idx);
            }
            else if (IsTreeWood(block))
            {
                var idx = new Vector3i(x, y, z);
                // Grounded logs need nothing. Otherwise TryFellComponent adds the whole component
                // to fellSeen and queues it only if it is floating and touches leaves.
                if (!fellSeen.Contains(idx) && !woodFellSet.Contains(idx) && !WoodGrounded(x, y, z))
                    TryFellComponent(idx, fellSeen);
            }
        }
    }

    private void FellOneLog(Action<int, int, int>? onLogFelled, Action<int, int> trackEdit)
    {
        // Picking at random means a component breaks apart in scattered order. The entry and its
        // reward are dropped before the recheck, so a stale position leaves nothing behind.
        int index = rng.Next(woodFell.Count);
        var pos = woodFell[index];
        woodFell.RemoveAt(index);
        woodFellSet.Remove(pos);
        logRewards.TryGetValue(pos, out var reward);
        logRewards.Remove(pos);

        BlockType block = world.GetBlock(pos.X, pos.Y, pos.Z);
        if (!IsTreeWood(block)) return;
        // a tree with a trunk touching ground must never drop wood,
        // so guard against stale queue entries.
        if (WoodGrounded(pos.X, pos.Y, pos.Z)) return;

        // Only a real removal tracks the column, rescans nearby leaves, and fires the felled event
        // and the saved reward. The reward receives the log type that was read before removal.
        if (world.SetBlockRaw(pos.X, pos.Y, pos.Z, BlockType.Air))
        {
            trackEdit(pos.X, pos.Z);
            ScheduleLeafDecayAround(pos.X, pos.Y, pos.Z);
            onLogFelled?.Invoke(pos.X, pos.Y, pos.Z);
            reward?.Invoke(pos, block);
        }
    }

    // Remove one random queued leaf if it's still unsupported; scheduled leaves
    // are processed progressively rather than all at once.
    private void DecayOneLeaf(Action<int, int, int, BlockType>? onLeafRemoved, Action<int, int> trackEdit)
    {
        int index = rng.Next(leafDecay.Count);
        var pos = leafDecay[index];
        leafDecay.RemoveAt(index);
        leafDecaySet.Remove(pos);

        BlockType block = world.GetBlock(pos.X, pos.Y, pos.Z);
        if (!Blocks.IsLeaves(block)) return;
        // Support is rechecked at removal time, so a leaf that regained a grounded log after being
        // queued is kept.
        if (LeafSupported(pos.X, pos.Y, pos.Z)) return;

        if (world.SetBlockRaw(pos.X, pos.Y, pos.Z, BlockType.Air))
        {
            trackEdit(pos.X, pos.Z);
            onLeafRemoved?.Invoke(pos.X, pos.Y, pos.Z, block);
            // chain: schedule still-floating neighbours
            for (int i = 0; i < 6; i++)
            {
                int nx = pos.X + Nx[i], ny = pos.Y + Ny[i], nz = pos.Z + Nz[i];
                if (Blocks.IsLeaves(world.GetBlock(nx, ny, nz)) && !LeafSupported(nx, ny, nz))
                    EnqueueLeaf(new Vector3i(nx, ny, nz));
            }
        }
    }

    // Queue every unsupported leaf within LeafSupportRange of the given block.
    private void ScheduleLeafDecayAround(int x, int y, int z)
    {
        // Covers a 9 × 9 × 9 cube of 729 cells, and each leaf in it runs its own support search.
        // EnqueueLeaf drops positions that are already queued.
        for (int dx = -LeafSupportRange; dx <= LeafSupportRange; dx++)
        for (int dy = -LeafSupportRange; dy <= LeafSupportRange; dy++)
        for (int dz = -LeafSupportRange; dz <= LeafSupportRange; dz++)
        {
            int nx = x + dx, ny = y + dy, nz = z + dz;
            var idx = new Vector3i(nx, ny, nz);
            if (Blocks.IsLeaves(world.GetBlock(nx, ny, nz)) && !LeafSupported(nx, ny, nz))
                EnqueueLeaf(idx);
        }
    }

    /// <summary>
    /// Breadth-first search through face-connected leaves up to LeafSupportRange steps, where every
    /// leaf reached checks its six neighbours for a grounded log. A log can therefore support a
    /// leaf up to five faces away: leaves at distance 4 are examined but not expanded. Air,
    /// ungrounded logs and other blocks end a path.
    /// </summary>
    private bool LeafSupported(int x, int y, int z)
    {
        var visited = new HashSet<Vector3i> { new(x, y, z) };
        var q = new Queue<(int, int, int, int)>();
        q.Enqueue((x, y, z, 0));
        while (q.Count > 0)
        {
            var (qx, qy, qz, dist) = q.Dequeue();
            for (int i = 0; i < 6; i++)
            {
                int nx = qx + Nx[i], ny = qy + Ny[i], nz = qz + Nz[i];
                BlockType block = world.GetBlock(nx, ny, nz);
                if (IsTreeWood(block) && WoodGrounded(nx, ny, nz))
                    return true;
                if (dist + 1 <= LeafSupportRange && Blocks.IsLeaves(block) && visited.Add(new Vector3i(nx, ny, nz)))
                    q.Enqueue((nx, ny, nz, dist + 1));
            }
        }

        return false;
    }

    // Grounded = any log reachable from this one through connected logs
    // is sitting on a solid non-wood, non-leaf block.
    private bool WoodGrounded(int x, int y, int z)
    {
        // Returns true as soon as one member stands on ground, so a tree with one grounded trunk
        // keeps every connected log.
        var start = new Vector3i(x, y, z);
        var visited = new HashSet<Vector3i> { start };
        var q = new Queue<Vector3i>();
        q.Enqueue(start);
        while (q.Count > 0)
        {
            var v = q.Dequeue();
            // Components beyond the sanity cap are treated as grounded.
            if (visited.Count > 1024) return true;
            BlockType below = world.GetBlock(v.X, v.Y - 1, v.Z);
            // wood or leaves below a log must not make the tree "grounded"
            if (!IsTreeWood(below) && !Blocks.IsLeaves(below) && Blocks.IsSolidCollision(below))
                return true;
            for (int i = 0; i < 6; i++)
            {
                int nx = v.X + Nx[i], ny = v.Y + Ny[i], nz = v.Z + Nz[i];
                if (!IsTreeWood(world.GetBlock(nx, ny, nz))) continue;
                var n = new Vector3i(nx, ny, nz);
                if (visited.Add(n)) q.Enqueue(n);
            }
        }
        return false;
    }

    /// <summary>
    /// The visited set is shared across the six neighbours, so two neighbours in the same component
    /// trigger only one walk. The reward is passed on to every log that gets queued.
    /// </summary>
    private void FellTreeWood(int x, int y, int z, Action<Vector3i, BlockType>? reward)
    {
        var visited = new HashSet<Vector3i>();
        for (int i = 0; i < 6; i++)
        {
            var n = new Vector3i(x + Nx[i], y + Ny[i], z + Nz[i]);
            if (!IsTreeWood(world.GetBlock(n.X, n.Y, n.Z))) continue;
            if (visited.Contains(n)) continue;
            TryFellComponent(n, visited, reward);
        }
    }

    // Flood the connected logs via BFS (6 faces only, no diagonals) and queue
    // the whole set for felling, unless ANY member log has solid ground beneath
    // it, no leaves touch the component, or it exceeds 1024 blocks.
    private void TryFellComponent(
        Vector3i start,
        HashSet<Vector3i> visited,
        Action<Vector3i, BlockType>? reward = null)
    {
        // Walks the whole component before deciding, collecting member positions and recording
        // whether any member is grounded or face-adjacent to leaves. Leaves only set the flag and
        // are never entered.
        var blocks = new List<Vector3i>();
        var q = new Queue<Vector3i>();
        visited.Add(start);
        q.Enqueue(start);
        bool grounded = false;
        bool leaves = false;
        while (q.Count > 0)
        {
            var v = q.Dequeue();
            blocks.Add(v);
            // Above 1024 members it gives up without queuing anything, matching the cap in
            // WoodGrounded. Members already added to visited are not walked again by the same
            // caller.
            if (blocks.Count > 1024) return;
            BlockType below = world.GetBlock(v.X, v.Y - 1, v.Z);
            if (!IsTreeWood(below) && !Blocks.IsLeaves(below) && Blocks.IsSolidCollision(below))
                grounded = true;
            for (int i = 0; i < 6; i++)
            {
                int nx = v.X + Nx[i], ny = v.Y + Ny[i], nz = v.Z + Nz[i];
                BlockType n = world.GetBlock(nx, ny, nz);
                if (Blocks.IsLeaves(n)) { leaves = true; continue; }
                if (!IsTreeWood(n)) continue;
                var next = new Vector3i(nx, ny, nz);
                if (visited.Add(next)) q.Enqueue(next);
            }
        }
        // A floating component with no leaves beside it, such as a bare unsupported beam, stays in
        // place.
        if (grounded || !leaves) return;
        foreach (var b in blocks)
        {
            // Only a non-null reward is stored, so a later call without a reward keeps the reward
            // already set for that log.
            if (reward != null)
                logRewards[b] = reward;
            EnqueueFell(b);
        }
    }

    private void EnqueueLeaf(Vector3i p)
    {
        if (!leafDecaySet.Add(p)) return;
        leafDecay.Add(p);
    }

    private void EnqueueFell(Vector3i p)
    {
        if (!woodFellSet.Add(p)) return;
        woodFell.Add(p);
        LogQueued?.Invoke(p.X, p.Y, p.Z);
    }

    /// <summary>
    /// Both rolls always happen, so each call consumes two random values; a stick and an acorn
    /// together occur with probability 0.16 × 0.08 = 0.0128. With no drop, the landing search is
    /// skipped and y is returned unchanged.
    /// </summary>
    public (bool Stick, bool Acorn, int landingY) RollLeafDrop(int x, int y, int z)
    {
        bool stick = rng.NextDouble() < 0.16;
        bool acorn = rng.NextDouble() < 0.08;
        if (!stick && !acorn) return (false, false, y);
        return (stick, acorn, FindLootLandingY(x, y, z));
    }

    // Falling loot stops on the first solid block below that is neither leaves
    // nor a log already queued to fall.
    public int FindLootLandingY(int x, int y, int z)
    {
        // Returns the y of the cell resting on the landing block, never lower than -63. Queued
        // logs count as empty because they are about to be removed. Example: a leaf at y 70 above
        // air down to solid stone at y 64 gives 65.
        while (y > -63)
        {
            BlockType below = world.GetBlock(x, y - 1, z);
            if (Blocks.IsSolidCollision(below) && !Blocks.IsLeaves(below)
                && !woodFellSet.Contains(new Vector3i(x, y - 1, z)))
                break;
            y--;
        }
        return y;
    }

    /// <summary>
    /// The single place that decides what counts as tree wood for every flood fill and queue check
    /// here.
    /// </summary>
    private static bool IsTreeWood(BlockType block) => Blocks.IsTreeLog(block);
}
