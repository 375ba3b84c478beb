/*
 * Works out how a few creature species react to the player and to the terrain around them, and
 * moves swimming and flying creatures. The preview entry point looks up a creature and checks the
 * offered item. It then runs the freeze or crop-growth scan with writes turned off, so the caller
 * gets the block changes and a message without the world changing. The same scans, with writes on,
 * set blocks one by one and relight the area. The remaining helpers do nearest-target and
 * nearest-block searches, reset lunge and windup state, and steer movement step by step. The
 * movement helpers share the mob's WanderDir, WanderUntil and blocked-direction state across
 * ticks.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Alritix;

public partial class MobManager
{
    private static readonly ItemType[] Tier1 =
        [ItemType.WoodPickaxe, ItemType.WoodSword, ItemType.WoodShovel];
    private static readonly ItemType[] Tier2 =
        [ItemType.StonePickaxe, ItemType.StoneSword, ItemType.StoneShovel];
    private static readonly ItemType[] Tier3 =
        [ItemType.IronPickaxe, ItemType.IronSword, ItemType.IronShovel];

    // Preview the terrain changes a Frostlace or Tillermoth would make for the
    // offered item without applying them. Returns true when the creature responds.
    public bool TryPreviewSecondWaveTerrainInteraction(int id, World world,
        Vector3 playerPos, ItemType offered, out string message,
        out List<(int x, int y, int z, BlockType block)> changes)
    {
        message = string.Empty;
        changes = [];
        // Returns false with empty outputs when the id is unknown, the mob is an NPC, or the
        // squared player distance is above Aggro. Aggro is compared directly with a squared
        // length, so it is in squared units.
        if (!mobs.TryGetValue(id, out Mob mob)
            || mob.IsNpc || (playerPos - mob.Pos).LengthSquared() > Aggro)
            return false;

        if (mob.Species == MobSpecies.Frostlace)
        {
            // A wrong item still counts as a response: true comes back with a hint message and an
            // empty change list.
            if (offered != ItemType.String)
            {
                message = "The Frostlace is interested in string.";
                return true;
            }
            // applyChanges false means the scan only lists the cells that would freeze and never
            // calls SetBlockRaw or RelightRegion.
            changes = SecondWaveFreezeSurfaceWater(world, mob.Pos, applyChanges: false);
            message = changes.Count == 0
                ? "There is no exposed water nearby to lace with ice."
                : "The Frostlace spins a skin of ice over the water.";
            return true;
        }

        if (mob.Species == MobSpecies.Tillermoth)
        {
            if (offered is not (ItemType.Poppy or ItemType.Dandelion))
            {
                message = "The Tillermoth responds to a fresh flower.";
                return true;
            }
            changes = SecondWaveAdvanceCrops(world, mob.Pos, applyChanges: false);
            message = changes.Count == 0
                ? "No growing crops are close enough to pollinate."
                : "The Tillermoth carries the flower's pollen across the crops.";
            return true;
        }

        return false;
    }

    // Convert the uppermost water cells within a compact surface patch into
    // collidable ice. A preview enumerates the patch without changing terrain.
    private List<(int x, int y, int z, BlockType block)> SecondWaveFreezeSurfaceWater(
        World world, Vector3 center, bool applyChanges = true)
    {
        var changes = new List<(int x, int y, int z, BlockType block)>();
        int cx = (int)MathF.Floor(center.X), cy = (int)MathF.Floor(center.Y),
            cz = (int)MathF.Floor(center.Z);
        var cells = new List<(float distance, int x, int y, int z)>();
        // The top bound stays two below MaxY because each cell also reads the block above it. The
        // box spans 3 blocks vertically and 6 horizontally.
        for (int y = Math.Max(VoxelDimensions.MinY, cy - 3);
             y <= Math.Min(VoxelDimensions.MaxY - 2, cy + 3); y++)
            for (int x = cx - 6; x <= cx + 6; x++)
                for (int z = cz - 6; z <= cz + 6; z++)
                {
                    // The distance is squared, from cell centres. For example, centre (10.2, 64.7,
                    // 3.9) and cell (12, 64, 3) give 2.3² + 0.4² + 0.2² = 5.49. That is within the
                    // limit of 36, which is a radius of 6.
                    float dx = x + 0.5f - center.X, dz = z + 0.5f - center.Z;
                    float distance = dx * dx + dz * dz + (y + 0.5f - center.Y) * (y + 0.5f - center.Y);
                    // Only water with air directly above qualifies, so submerged water and water
                    // under any other block are skipped.
                    if (distance > 36 || world.GetBlock(x, y, z) != BlockType.Water
                        || world.GetBlock(x, y + 1, z) != BlockType.Air) continue;
                    cells.Add((distance, x, y, z));
                }
        // Sorting by distance makes the cap of six take the nearest cells first.
        cells.Sort((a, b) => a.distance.CompareTo(b.distance));
        foreach (var cell in cells)
        {
            if (changes.Count >= FrostlaceFreezeLimit) break;
            // When a write fails the cell is skipped without using a slot, so farther cells can
            // fill it. A preview has no writes, so it always lists the first six cells.
            if (applyChanges && !world.SetBlockRaw(cell.x, cell.y, cell.z,
                BlockType.Ice)) continue;
            changes.Add((cell.x, cell.y, cell.z, BlockType.Ice));
        }
        // Lighting is recomputed once, over a 45-by-45 column area around the centre, and only
        // after at least one block changed.
        if (applyChanges && changes.Count > 0)
            world.RelightRegion(cx - 22, cx + 22, cz - 22, cz + 22);
        return changes;
    }

    // Advance nearby growable crops to their next growth stage.
    private List<(int x, int y, int z, BlockType block)> SecondWaveAdvanceCrops(
        World world, Vector3 center, bool applyChanges = true)
    {
        var changes = new List<(int x, int y, int z, BlockType block)>();
        int cx = (int)MathF.Floor(center.X), cy = (int)MathF.Floor(center.Y),
            cz = (int)MathF.Floor(center.Z);
        var candidates = new List<(float distance, int x, int y, int z, BlockType next)>();
        // The candidate search covers the same 13-by-13 horizontal box as the freeze scan, 3
        // blocks up and down, but it only reads the cell itself, so the top bound is MaxY minus
        // one.
        for (int y = Math.Max(VoxelDimensions.MinY, cy - 3);
             y <= Math.Min(VoxelDimensions.MaxY - 1, cy + 3); y++)
            for (int x = cx - 6; x <= cx + 6; x++)
                for (int z = cz - 6; z <= cz + 6; z++)
                {
                    // A cell counts only if it has a next stage and CanCropGrow allows it. Final
                    // stages such as WheatStage3 never match.
                    if (!SecondWaveNextCropStage(world.GetBlock(x, y, z), out BlockType next)
                        || !world.CanCropGrow(x, y, z)) continue;
                    float dx = x + 0.5f - center.X, dz = z + 0.5f - center.Z;
                    // Unlike the freeze scan, the vertical term uses y itself rather than the cell
                    // centre, so crops level with the creature's feet count as distance zero
                    // vertically.
                    float distance = dx * dx + dz * dz + (y - center.Y) * (y - center.Y);
                    if (distance > 36) continue;
                    candidates.Add((distance, x, y, z, next));
                }
        candidates.Sort((a, b) => a.distance.CompareTo(b.distance));
        foreach (var candidate in candidates)
        {
            // At most eight crops advance, nearest first. As with freezing, a failed write frees
            // its slot for the next candidate.
            if (changes.Count >= TillermothGrowthLimit) break;
            if (applyChanges && !world.SetBlockRaw(candidate.x, candidate.y, candidate.z,
                candidate.next)) continue;
            changes.Add((candidate.x, candidate.y, candidate.z, candidate.next));
        }
        if (applyChanges && changes.Count > 0)
            world.RelightRegion(cx - 22, cx + 22, cz - 22, cz + 22);
        return changes;
    }

    private static bool SecondWaveNextCropStage(BlockType block, out BlockType next)
    {
        // Stage 1 goes to stage 2, and stage 2 goes to stage 3. For flowers, stage 2 goes to the
        // full flower block. Any other block returns itself with false.
        switch (block)
        {
            case BlockType.Wheat0: next = BlockType.Wheat1; return true;
            case BlockType.Wheat1: next = BlockType.Wheat2; return true;
            case BlockType.Carrot0: next = BlockType.Carrot1; return true;
            case BlockType.Carrot1: next = BlockType.Carrot2; return true;
            case BlockType.Potato0: next = BlockType.Potato1; return true;
            case BlockType.Potato1: next = BlockType.Potato2; return true;
            case BlockType.Beet0: next = BlockType.Beet1; return true;
            case BlockType.Beet1: next = BlockType.Beet2; return true;
            case BlockType.Watermelon0: next = BlockType.Watermelon1; return true;
            case BlockType.Watermelon1: next = BlockType.Watermelon2; return true;
            default: next = block; return false;
        }
    }

    private static bool SecondWaveIsRawOre(ItemType item) =>
        item is ItemType.RawCopper or ItemType.IronRaw or ItemType.RawGold;

    /// <summary>
    /// Pairs with SecondWaveIsRawOre. Anything that check rejects maps to Air.
    /// </summary>
    private static ItemType SecondWaveSmeltResult(ItemType raw) => raw switch
    {
        ItemType.RawCopper => ItemType.CopperIngot,
        ItemType.IronRaw => ItemType.IronIngot,
        ItemType.RawGold => ItemType.GoldIngot,
        _ => ItemType.None,
    };

    private static bool SecondWaveTargetSubmerged(World world, Vector3 target)
    {
        // The submerged test probes water 1.25 above the target's feet rather than the feet cell.
        Vector3 chest = target + new Vector3(0f, 1.25f, 0f);
        return IsWaterCell(world, chest);
    }

    private static bool SecondWaveHasNearbyBlock(World world, Vector3 from,
        BlockType wanted, int radius)
    {
        // The scan is a sphere of cell offsets from the floored origin. Radius 0 checks only the
        // origin cell.
        int cx = (int)MathF.Floor(from.X), cy = (int)MathF.Floor(from.Y),
            cz = (int)MathF.Floor(from.Z), r2 = radius * radius;
        for (int y = Math.Max(VoxelDimensions.MinY, cy - radius);
             y <= Math.Min(VoxelDimensions.MaxY - 1, cy + radius); y++)
            for (int x = cx - radius; x <= cx + radius; x++)
                for (int z = cz - radius; z <= cz + radius; z++)
                {
                    int dx = x - cx, dy = y - cy, dz = z - cz;
                    if (dx * dx + dy * dy + dz * dz <= r2 && world.GetBlock(x, y, z) == wanted)
                        return true;
                }
        return false;
    }

    private static int SecondWaveTargetNearPoint(IReadOnlyList<Vector3> targets,
        Vector3 point, float radius)
    {
        int best = -1;
        // The comparison is strict, so a target exactly at the radius is excluded. Ties keep the
        // lower index, and -1 means none.
        float bestSq = radius * radius;
        for (int i = 0; i < targets.Count; i++)
        {
            float sq = (targets[i] - point).LengthSquared();
            if (sq >= bestSq) continue;
            bestSq = sq; best = i;
        }
        return best;
    }

    private static bool SecondWaveFindRockAmmo(World world, Vector3 from, out BlockType ammo)
    {
        int cx = (int)MathF.Floor(from.X), cy = (int)MathF.Floor(from.Y),
            cz = (int)MathF.Floor(from.Z);
        // Horizontally the scan reaches 5 cells, but vertically only 3. Candidates must also be
        // within 5 blocks, measured from block centres.
        const float radius = CairnhandAmmoSense;
        float bestSq = radius * radius;
        ammo = BlockType.Air;
        int n = (int)MathF.Ceiling(radius);
        for (int y = Math.Max(VoxelDimensions.MinY, cy - 3);
             y <= Math.Min(VoxelDimensions.MaxY - 1, cy + 3); y++)
            for (int x = cx - n; x <= cx + n; x++)
                for (int z = cz - n; z <= cz + n; z++)
                {
                    BlockType block = world.GetBlock(x, y, z);
                    if (block != BlockType.Stone && block != BlockType.Cobblestone) continue;
                    float distSq = (new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) - from).LengthSquared();
                    // Strict less-than keeps the first block found at equal distance, in y, then
                    // x, then z order. Air is returned with false when nothing is in range.
                    if (distSq >= bestSq) continue;
                    bestSq = distSq; ammo = block;
                }
        return ammo != BlockType.Air;
    }

    private static bool SecondWaveIsFarmLivestock(Mob mob) =>
        mob is not null && !mob.IsNpc && mob.Species is MobSpecies.Sheep
            or MobSpecies.Pig or MobSpecies.Cow;

    private Mob SecondWaveNearestLivestock(Vector3 from, float radius)
    {
        // Returns null when no chicken, pig or cow that is not an NPC lies strictly inside the
        // radius.
        Mob best = null; float bestSq = radius * radius;
        foreach (Mob mob in mobs.Values)
        {
            if (!SecondWaveIsFarmLivestock(mob)) continue;
            float sq = (mob.Pos - from).LengthSquared();
            if (sq >= bestSq) continue;
            bestSq = sq; best = mob;
        }
        return best;
    }

    private static void SecondWaveDetachMiregraft(Mob graft, double time)
    {
        // Leaving the herd and zeroing WanderUntil makes any wander check that compares time
        // against it treat the timer as expired. Max keeps a longer attack delay that is already
        // pending.
        graft.HerdLeaderId = 0;
        graft.Charging = false;
        graft.Drawing = false;
        graft.NextAttack = Math.Max(graft.NextAttack, time + 1);
        graft.WanderUntil = 0;
    }

    private static bool SecondWaveAtWaterSurface(World world, Vector3 pos)
    {
        int x = (int)MathF.Floor(pos.X), y = (int)MathF.Floor(pos.Y), z = (int)MathF.Floor(pos.Z);
        // The y bound keeps y + 1 inside the world. A surface cell is water whose upper neighbour
        // is neither water nor solid for collision.
        if (y < VoxelDimensions.MinY || y >= VoxelDimensions.MaxY - 1
            || world.GetBlock(x, y, z) != BlockType.Water) return false;
        BlockType above = world.GetBlock(x, y + 1, z);
        return above != BlockType.Water && !Blocks.IsSolidCollision(above);
    }

    private static int SecondWaveNearestSubmergedTarget(World world, Vector3 from,
        IReadOnlyList<Vector3> targets, float radius, out float distance)
    {
        // If no submerged target is closer than the radius, the method returns -1 and distance
        // stays equal to the radius.
        int best = -1; distance = radius;
        for (int i = 0; i < targets.Count; i++)
        {
            if (!SecondWaveTargetSubmerged(world, targets[i])) continue;
            float d = (targets[i] - from).Length();
            if (d >= distance) continue;
            distance = d; best = i;
        }
        return best;
    }

    private static void SecondWaveTryWaterMove(World world, Mob mob, Vector3 direction,
        float speed, float dt, double time)
    {
        // A near-zero direction leaves the position, WanderDir and yaw all unchanged.
        if (direction.LengthSquared() < 1e-3f) return;
        direction = Vector3.Normalize(direction);
        Vector3 next = mob.Pos + direction * (speed * dt);
        if (!IsWaterCell(world, next))
        {
            // While the blocked-direction check says it is not time to replan, the mob simply
            // stops for this tick.
            if (!BlockedDirectionReadyToReplan(mob, direction, time)) return;
            // The replan reverses the horizontal direction and damps the vertical part. For
            // example, (0.6, 0.8, 0) becomes (-0.6, -0.28, 0) before normalising.
            direction = new Vector3(-direction.X, -direction.Y * 0.35f, -direction.Z);
            if (direction.LengthSquared() < 1e-3f) direction = Vector3.UnitZ;
            direction = Vector3.Normalize(direction);
            next = mob.Pos + direction * (speed * dt);
        }
        // The move happens only if the new point is still water, but WanderDir and yaw take the
        // new direction either way. Yaw is Atan2(X, Z), so +Z is yaw 0. Pure vertical motion keeps
        // the old yaw.
        if (IsWaterCell(world, next)) { mob.Pos = next; ClearBlockedDirection(mob); }
        mob.WanderDir = direction;
        if (direction.X * direction.X + direction.Z * direction.Z > 1e-3f)
            mob.Yaw = MathF.Atan2(direction.X, direction.Z);
    }

    private static void SecondWaveTryAirMove(World world, Mob mob, Vector3 direction,
        float speed, float dt, double time)
    {
        if (direction.LengthSquared() < 1e-3f) return;
        direction = Vector3.Normalize(direction);
        Vector3 next = mob.Pos + direction * (speed * dt);
        if (!IsBirdCellClear(world, next.X, next.Y, next.Z))
        {
            if (!BlockedDirectionReadyToReplan(mob, direction, time)) return;
            // When blocked, the flyer reverses horizontally and climbs. For example, (1, 0, 0)
            // becomes (-1, 0.75, 0), which normalises to (-0.8, 0.6, 0).
            direction = new Vector3(-direction.X, 0.75f, -direction.Z);
            direction = Vector3.Normalize(direction);
            next = mob.Pos + direction * (speed * dt);
        }
        if (IsBirdCellClear(world, next.X, next.Y, next.Z)) { mob.Pos = next; ClearBlockedDirection(mob); }
        mob.WanderDir = direction;
        if (direction.X * direction.X + direction.Z * direction.Z > 1e-3f)
            mob.Yaw = MathF.Atan2(direction.X, direction.Z);
    }

    // Wander through the air; a cave-bound flyer sinks when it reaches sky light.
    private void SecondWaveAirWander(World world, Mob mob, float dt, double time,
        float speed, bool caveBound)
    {
        // A new heading is picked when the timer has run out and the mob is not blocked, or when
        // the heading is near zero. Its vertical part stays within ±0.225, and it lasts 1.1 to 3.1
        // seconds.
        if ((!mob.DirectionBlocked && time >= mob.WanderUntil) || mob.WanderDir.LengthSquared() < .001f)
        {
            double a = rng.NextDouble() * Math.PI * 2;
            mob.WanderDir = new Vector3((float)Math.Cos(a),
                (float)(rng.NextDouble() - .5) * .45f, (float)Math.Sin(a));
            mob.WanderUntil = time + 1.1 + rng.NextDouble() * 2;
        }

        Vector3 target = mob.WanderDir;
        if (caveBound)
        {
            int x = (int)MathF.Floor(mob.Pos.X);
            int y = (int)MathF.Floor(mob.Pos.Y + .8f);
            int z = (int)MathF.Floor(mob.Pos.Z);
            // Sky light is sampled 0.8 above the feet. The try-move stores the adjusted direction
            // as WanderDir, so the downward push builds up over later ticks until a new heading is
            // picked.
            if (world.GetSkyLight(x, y, z) > 7) target.Y -= .65f;
        }
        SecondWaveTryAirMove(world, mob, target, speed, dt, time);
    }

    // Hold the flyer about five blocks above the surface ahead of it.
    private void SecondWaveSurfaceAirWander(World world, Mob mob, float dt,
        double time, float speed)
    {
        if ((!mob.DirectionBlocked && time >= mob.WanderUntil) || mob.WanderDir.LengthSquared() < 1e-3f)
        {
            double angle = rng.NextDouble() * Math.PI * 2;
            mob.WanderDir = new Vector3((float)Math.Cos(angle),
                (float)(rng.NextDouble() - 0.5) * 0.25f, (float)Math.Sin(angle));
            mob.WanderUntil = time + 1.5 + rng.NextDouble() * 2.5;
        }
        // The surface height is read two blocks ahead along the heading. The goal is five blocks
        // above it, capped at MaxY minus 3.
        int lookX = (int)MathF.Floor(mob.Pos.X + mob.WanderDir.X * 2);
        int lookZ = (int)MathF.Floor(mob.Pos.Z + mob.WanderDir.Z * 2);
        float desiredY = Math.Min(VoxelDimensions.MaxY - 3,
            world.GetSurfaceHeight(lookX, lookZ) + 5f);
        Vector3 target = mob.WanderDir;
        // The climb rate is 0.16 per block of error, clamped to ±0.55. For example, at Y 70 over
        // ground at 60 the goal is 65, and −5 × 0.16 = −0.8 is clamped to −0.55.
        target.Y += Math.Clamp((desiredY - mob.Pos.Y) * 0.16f, -0.55f, 0.55f);
        SecondWaveTryAirMove(world, mob, target, speed, dt, time);
    }

    // End a lunge and hold off the next attack for at least the cooldown.
    private static void SecondWaveStopLunge(Mob mob, double time, double cooldown)
    {
        mob.Lunging = false;
        mob.Drawing = false;
        mob.LungeVel = Vector3.Zero;
        mob.HasLightTarget = false;
        // Max keeps a later NextAttack that was already set, so stopping never shortens an
        // existing cooldown.
        mob.NextAttack = Math.Max(mob.NextAttack, time + cooldown);
    }

    private static bool SecondWaveHasWindupTarget(World world, Vector3 from,
        Vector3 intended, IReadOnlyList<Vector3> targets, float maxRange, float maxDrift)
    {
        float maxSq = maxRange * maxRange, driftSq = maxDrift * maxDrift;
        for (int i = 0; i < targets.Count; i++)
        {
            // A target qualifies when it is within maxRange of the attacker and within maxDrift of
            // the intended point. The line from 0.8 above the attacker to 0.9 above the target
            // must also not be Blocked. The first such target returns true.
            if ((targets[i] - from).LengthSquared() > maxSq) continue;
            if ((targets[i] - intended).LengthSquared() > driftSq) continue;
            if (!Blocked(world, from + new Vector3(0f, .8f, 0f),
                    targets[i] + new Vector3(0f, .9f, 0f)))
                return true;
        }
        return false;
    }

    private static void SecondWaveCancelWindup(Mob mob, double time, double cooldown)
    {
        mob.Charging = false;
        mob.Drawing = false;
        // Zeroing StrikeAt drops the scheduled strike together with the charge and draw flags.
        mob.StrikeAt = 0;
        mob.NextAttack = Math.Max(mob.NextAttack, time + cooldown);
    }

    private void SecondWaveQueueHatchling(World world, Mob brood, float side)
    {
        // The spawn point is 0.9 blocks along (cos yaw, 0, −sin yaw), scaled by side, so the sign
        // of side picks the direction. If nothing can stand there, the brood's own position is
        // used.
        var forward = new Vector3(MathF.Cos(brood.Yaw), 0f, -MathF.Sin(brood.Yaw));
        Vector3 candidate = brood.Pos + forward * (0.9f * side);
        if (!CanStandAt(world, candidate, .32f, 0.7f)) candidate = brood.Pos;
        secondWaveDeferredSpiders.Enqueue(candidate);
    }

    /// <summary>
    /// SpawnTracked's returned id indexes mobs, so the new entry is returned directly.
    /// </summary>
    internal Mob AddMountainEagleEntity(MobSpecies species, Vector3 position,
        int health) => mobs[SpawnTracked(position, species, health, false)];

    internal void RemoveMountainEagleAdult(int id) => mobs.Remove(id);
}

/// <summary>
/// Describes one species that can be inspected: its alias names, its display text, and a delegate
/// that places it in the world.
/// </summary>
public sealed class MobInspectionTarget
{
    public MobSpecies Species { get; }
    public string[] Aliases { get; }
    /// <summary>
    /// Name reads the first alias, so every target needs at least one alias.
    /// </summary>
    public string Name => Aliases[0];
    public string Label { get; }
    public string Note { get; }
    public string Requirement { get; }
    private readonly Func<MobManager, World, Vector3, int, int, bool> place;

    internal MobInspectionTarget(MobSpecies species, string[] aliases,
        string label, Func<MobManager, World, Vector3, int, int, bool> place,
        string note = null, string requirement = null)
    {
        Species = species; Aliases = aliases; Label = label;
        Note = note; Requirement = requirement; this.place = place;
    }

    /// <summary>
    /// Forwards all arguments unchanged to the delegate given at construction and returns its
    /// success flag.
    /// </summary>
    internal bool Place(MobManager mobs, World world, Vector3 position,
        int x, int z) => place(mobs, world, position, x, z);
}
