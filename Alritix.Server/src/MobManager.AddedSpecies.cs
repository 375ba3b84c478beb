/*
 * Runs the per-tick behaviour of several creature kinds and spawns a later wave of species, as
 * part of the mob manager. Each Tick method picks a state by comparing timestamps stored on the
 * Mob (UpsetUntil, AlertUntil, DrawUntil, NextAttack) with the current time, so the order of the
 * checks sets each creature's priorities. Strikes are not applied here: they are appended to the
 * caller's hits list as tuples. Broken crops go into brokenBlocks, changed piles into
 * changedDropPileIds and dropped loot into releasedMobLoot. Public hooks for felled trees,
 * saplings, feeding and damage set the same timestamps that later ticks read.
 */
using System.Numerics;

namespace Alritix;

public partial class MobManager
{
    /// <summary>
    /// The checks run in priority order: a Cat within 9 flees first, then recent damage, then
    /// carrying loot away from players, and only then crop raiding. The crop search runs at most
    /// once a second and its result is kept in HasLightTarget and LightTarget between scans.
    /// </summary>
    void TickThreshhare(World world, Mob hare, float dt, double time,
                        IReadOnlyList<Vector3> targets)
    {
        if (TryFindNearestSpecies(hare.Pos, MobSpecies.Cat, ThreshhareCatSense, out Mob catPred))
        {
            FleeFrom(world, hare, catPred.Pos, dt, time, ThreshhareSpeed);
            return;
        }
        if (time < hare.UpsetUntil) { FleeAfterHit(world, hare, dt, time); return; }
        // For a hare, LanternCharge holds the carried count that TryEatCrop sets, so both
        // conditions together mean it is actually carrying food.
        if (hare.Held != ItemType.None && hare.LanternCharge > 0)
        {
            // While the hare carries food, AlertUntil is its carry deadline, set 18 seconds after
            // a bite; once that passes, the food is dropped where the hare stands.
            if (time >= hare.AlertUntil) { ReleaseCarriedLoot(hare); return; }
            int hareTarget = NearestTarget(hare.Pos, targets, 9f, out _);
            if (hareTarget >= 0) FleeFrom(world, hare, targets[hareTarget], dt, time, ThreshhareSpeed);
            else WanderFast(world, hare, dt, time, 2.4699998f);
            return;
        }

        // The scan result persists between scans, so a crop that vanishes in the meantime stays
        // targeted until the hare arrives, where TryEatCrop fails and the target is cleared.
        if (time >= hare.NextLightScan)
        {
            hare.NextLightScan = time + ThreshhareScanInterval;
            // LatchAmbushDamage is used here as the search radius in blocks.
            hare.HasLightTarget = TryFindNearestMatureCrop(world, hare.Pos, LatchAmbushDamage, out hare.LightTarget);
        }

        if (!hare.HasLightTarget) { Wander(world, hare, dt, time); return; }
        // The reach check uses the full 3D distance measured before Y is zeroed; flattening only
        // affects steering and facing.
        Vector3 offset = hare.LightTarget - hare.Pos;
        float distance = offset.Length();
        offset.Y = 0f;
        // CatWalkSpeed serves as the reach distance for eating.
        if (distance <= CatWalkSpeed)
        {
            if (TryEatCrop(world, hare))
            {
                // AttackUntil marks a short eating window, and AlertUntil starts the 18 second
                // carry timer that the carrying branch above checks.
                hare.AttackUntil = time + BeeStingStagger;
                hare.AlertUntil = time + ThreshhareCarrySeconds;
            }
            // The target is cleared whether or not the bite worked, and the next scan waits
            // BroodbloomWindup, so a failed bite does not retry every tick.
            hare.HasLightTarget = false;
            hare.NextLightScan = time + BroodbloomWindup;
            return;
        }
        else if (offset.LengthSquared() > 0.001f)
        {
            // Yaw follows the Atan2(x, z) convention used throughout: yaw 0 faces +Z, and an
            // offset of (1, 0, 0) gives π/2.
            hare.Yaw = MathF.Atan2(offset.X, offset.Z);
            TryMoveToward(world, hare, Vector3.Normalize(offset), hare.LightTarget, dt, time, ThreshhareSpeed);
        }
        SettleOnFloor(world, hare);
    }

    /// <summary>
    /// The bramblehart is hostile only while Alarmed and before AlertUntil; otherwise it wanders.
    /// When alarmed, it chases the nearest target and, within 2.6 and off cooldown, winds up for
    /// 0.9 s. It then strikes once if the target is still within 3.05 horizontally, for 8 damage
    /// and a horizontal knockback of length LatchSleepRange.
    /// </summary>
    void TickBramblehart(World world, Mob hart, float dt, double time,
                         IReadOnlyList<Vector3> targets,
                         List<(int, int, bool, Vector3, bool)> hits)
    {
        // Calming clears Drawing as well, so a half-drawn strike cannot resume when the creature
        // is next alarmed.
        if (!hart.Alarmed || time >= hart.AlertUntil)
        {
            hart.Alarmed = false; hart.Drawing = false;
            Wander(world, hart, dt, time);
            return;
        }
        // Only an alarmed bramblehart reaches this check, but taking damage sets Alarmed in
        // AdjustAddedSpeciesOnDamage, so a hit one still flees.
        if (time < hart.UpsetUntil) { FleeAfterHit(world, hart, dt, time); return; }

        int target = NearestTarget(hart.Pos, targets, BramblehartSense, out float distance);
        if (target < 0)
        {
            // Losing the target mid-windup cancels the strike and pushes the cooldown to at least
            // BeeStingStagger from now, so a target that comes back is not struck at once.
            if (hart.Drawing)
            {
                hart.Drawing = false;
                hart.DrawUntil = 0;
                hart.NextAttack = Math.Max(hart.NextAttack, time + BeeStingStagger);
            }
            Wander(world, hart, dt, time);
            return;
        }
        Vector3 targetPos = targets[target];
        FaceTarget(hart, targetPos);
        if (hart.Drawing)
        {
            // During the windup it only turns to face the target; it neither moves nor settles.
            if (time < hart.DrawUntil) return;
            hart.Drawing = false;
            hart.AttackUntil = time + 0.55;
            hart.NextAttack = time + 2.0;
            Vector3 offset = targetPos - hart.Pos;
            offset.Y = 0f;
            // The 3.05 reach is longer than the 2.6 trigger, so a target that backs off a little
            // during the windup is still hit. A windup started at 2.5 hits a target now at 3.0 and
            // misses one at 3.1, and the cooldown is spent either way.
            if (offset.Length() <= 3.05f)
            {
                // A target straight above or below gives no horizontal direction, so the knockback
                // is zero.
                Vector3 knock = offset.LengthSquared() > 0.001f
                    ? Vector3.Normalize(offset) * LatchSleepRange : Vector3.Zero;
                hits.Add((target, BramblehartDamage, false, knock, false));
            }
            return;
        }
        else if (distance <= BramblehartSlamRange && time >= hart.NextAttack)
        {
            hart.Drawing = true;
            hart.DrawUntil = time + BramblehartSlamWindup;
            return;
        }
        else
        {
            // Chase step: the direction is flattened so the bramblehart steers only horizontally
            // toward the target.
            Vector3 direction = targetPos - hart.Pos;
            direction.Y = 0f;
            if (direction.LengthSquared() > 0.001f)
                TryMoveToward(world, hart, Vector3.Normalize(direction), targetPos,
                              dt, time, BramblehartSpeed);
        }
        SettleOnFloor(world, hart);
    }

    /// <summary>
    /// A charging state machine. When alarmed, the rimehorn approaches a target within 19. Within 8
    /// and off cooldown, it telegraphs for RimehornTelegraph, then launches a straight charge whose
    /// heading is fixed at launch. During a charge, any target within DraybeastWalkSpeed takes 7
    /// damage. The charge ends on a hit, on its deadline (WanderUntil is reused for this) or
    /// against a wall, which stuns.
    /// </summary>
    void TickRimehorn(World world, Mob horn, float dt, double time,
                      IReadOnlyList<Vector3> targets,
                      List<(int, int, bool, Vector3, bool)> hits)
    {
        // Charging.
        if (horn.Lunging)
        {
            // The hit test checks every target each tick, not just the one that started the
            // charge.
            int hit = NearestTarget(horn.Pos, targets, DraybeastWalkSpeed, out _);
            if (hit >= 0)
            {
                Vector3 direction = horn.LungeVel; direction.Y = 0f;
                // The horizontal part is scaled to length BellwetherSense before Y is set to 2.5,
                // so the upward lift is never scaled by the normalization.
                if (direction.LengthSquared() > 0.001f) direction = Vector3.Normalize(direction) * BellwetherSense;
                direction.Y = 2.5f;
                hits.Add((hit, RimehornDamage, false, direction, false));
                StopRimehornCharge(horn, time, false);
                return;
            }
            float speed = horn.LungeVel.Length();
            // WanderUntil here is the charge deadline set at launch; a charge with near-zero
            // velocity ends at once.
            if (speed < 0.01f || time >= horn.WanderUntil)
            {
                StopRimehornCharge(horn, time, false); return;
            }
            Vector3 direction2 = horn.LungeVel / speed;
            // A failed step means the path is blocked, so the charge stops with the stun flag set.
            if (!TryStep(world, horn.Pos, direction2, speed * dt, out Vector3 moved, 0.32f, 1.8f))
            {
                StopRimehornCharge(horn, time, true); return;
            }
            horn.Pos = moved; SettleOnFloor(world, horn); return;
        }
        // Unlike the other species, a stunned or hit rimehorn stands still instead of fleeing;
        // StopRimehornCharge sets a 1.35 s stun after a wall hit.
        if (time < horn.UpsetUntil) { horn.Drawing = false; SettleOnFloor(world, horn); return; }

        if (!horn.Alarmed || time >= horn.AlertUntil)
        {
            horn.Alarmed = false; horn.Drawing = false;
            Wander(world, horn, dt, time);
            return;
        }
        int target = NearestTarget(horn.Pos, targets, 19f, out float distance);
        if (target < 0)
        {
            if (horn.Drawing)
            {
                horn.Drawing = false; horn.DrawUntil = 0;
                horn.NextAttack = Math.Max(horn.NextAttack, time + BeeStingStagger);
            }
            Wander(world, horn, dt, time);
            return;
        }
        Vector3 targetPos = targets[target];
        FaceTarget(horn, targetPos);
        if (horn.Drawing)
        {
            if (time < horn.DrawUntil) return;
            Vector3 direction = targetPos - horn.Pos; direction.Y = 0f;
            // If the target is directly above or below, the charge uses the current yaw; Sin and
            // Cos match the Atan2(x, z) facing convention.
            if (direction.LengthSquared() < 0.001f)
                direction = new Vector3(MathF.Sin(horn.Yaw), 0f, MathF.Cos(horn.Yaw));
            else direction = Vector3.Normalize(direction);
            // The downhill speed is used only when the target is more than 0.75 lower: with the
            // horn at Y 64, a target at 63 qualifies and one at 63.5 does not.
            float chargeSpeed = targetPos.Y < horn.Pos.Y - 0.75f
                ? RimehornDownhillChargeSpeed : RimehornChargeSpeed;
            horn.Drawing = false;
            horn.Lunging = true;
            horn.LungeVel = direction * chargeSpeed;
            horn.WanderUntil = time + RimehornChargeDuration;
            return;
        }
        else if (distance <= 8f && time >= horn.NextAttack)
        {
            horn.Drawing = true;
            horn.DrawUntil = time + RimehornTelegraph;
            return;
        }
        else
        {
            Vector3 direction = targetPos - horn.Pos; direction.Y = 0f;
            if (direction.LengthSquared() > 0.001f)
                TryMoveToward(world, horn, Vector3.Normalize(direction), targetPos,
                              dt, time, RimehornApproachSpeed);
        }
        SettleOnFloor(world, horn);
    }

    /// <summary>
    /// Ends a charge in every exit path. A wall stop uses the DeepmawChargeCooldown constant and
    /// adds a 1.35 s stun; other stops use DeepmawChargeTimeout. AttackUntil gives a 0.45 s
    /// recovery in both cases.
    /// </summary>
    static void StopRimehornCharge(Mob horn, double time, bool stunned)
    {
        horn.Lunging = false;
        horn.LungeVel = Vector3.Zero;
        horn.AttackUntil = time + 0.45;
        horn.NextAttack = time + (stunned ? DeepmawChargeCooldown : DeepmawChargeTimeout);
        if (stunned) horn.UpsetUntil = time + RimehornStunSeconds;
    }

    /// <summary>
    /// The seamnose stands and faces the ore cell that TryFeedSeamnose found while
    /// TreatInterestUntil lasts, and otherwise wanders. For a seamnose, LanternCharge holds the ore
    /// tier.
    /// </summary>
    void TickSeamnose(World world, Mob nose, float dt, double time)
    {
        if (time < nose.UpsetUntil)
        {
            nose.Drawing = false;
            FleeAfterHit(world, nose, dt, time);
            return;
        }
        if (nose.HasLightTarget && time < nose.TreatInterestUntil)
        {
            nose.Drawing = true;
            FaceTarget(nose, nose.LightTarget);
            SettleOnFloor(world, nose);
            return;
        }
        // Once interest lapses, the prospecting state is cleared so the old tier and target are
        // not left set.
        nose.Drawing = false;
        nose.HasLightTarget = false;
        nose.LanternCharge = 0;
        Wander(world, nose, dt, time);
    }

    /// <summary>
    /// A rook carrying loot flies until AlertUntil and then drops it. Otherwise it targets a drop
    /// pile with something shiny, hovers 1.1 above it and takes one item. HerdLeaderId is reused to
    /// remember the target pile's id, 0 meaning none, and a new pile is searched for at most every
    /// 1.1 s.
    /// </summary>
    void TickRook(World world, Mob rook, float dt, double time, IReadOnlyList<Vector3> targets,
                  IList<DropPile> looseDrops)
    {
        if (rook.Held != ItemType.None && rook.LanternCharge > 0)
        {
            if (time >= rook.AlertUntil) { ReleaseCarriedLoot(rook); return; }
            Fly(world, rook, dt, time, targets);
            return;
        }
        // Raiding mode — only when there are drops to plunder.
        if (looseDrops == null || looseDrops.Count == 0)
        {
            rook.HasLightTarget = false;
            Fly(world, rook, dt, time, targets);
            return;
        }
        DropPile? pile = null;
        // The pile is looked up by id every tick because piles can be emptied and removed between
        // ticks; a vanished pile gives null.
        if (rook.HerdLeaderId != 0) pile = FindPile(looseDrops, rook.HerdLeaderId);
        // A rescan happens only when no remembered pile is found and the throttle allows it.
        if (pile == null && time >= rook.NextLightScan)
        {
            rook.NextLightScan = time + RookScanInterval;
            pile = FindRookTargetPile(looseDrops, rook.Pos);
            rook.HerdLeaderId = pile != null ? pile.Id : 0;
        }
        if (pile == null)
        {
            rook.HasLightTarget = false;
            Fly(world, rook, dt, time, targets);
            return;
        }
        rook.HasLightTarget = true;
        // Hover over the pile, not down on it.
        rook.LightTarget = pile.Pos + new Vector3(0f, 1.1f, 0f);
        Vector3 offset = rook.LightTarget - rook.Pos;
        // Arrival uses the 3D distance to the hover point above the pile.
        if (offset.Length() <= 1f)
        {
            // A successful take starts the carry timer RookCarrySeconds that the carrying branch
            // above checks.
            if (TryRookTakeOne(looseDrops, pile, rook))
            {
                rook.AlertUntil = time + RookCarrySeconds;
                rook.AttackUntil = time + SpiderLungeTelegraph;
            }
            // Done with this pile either way; look for the next one.
            rook.HerdLeaderId = 0;
            rook.HasLightTarget = false;
            return;
        }
        if (offset.LengthSquared() > 0.001f)
        {
            Vector3 dir = Vector3.Normalize(offset);
            // Flight is a straight line toward the hover point with no pathfinding; the rook moves
            // only if the next cell is clear.
            Vector3 step = rook.Pos + dir * RookFlightSpeed * dt;
            if (IsBirdCellClear(world, step.X, step.Y, step.Z))
            {
                rook.Pos = step;
                ClearBlockedDirection(rook);
            }
            else if (BlockedDirectionReadyToReplan(rook, dir, time))
            {
                // walled off — drop this one and find another
                DropPile? other = FindRookTargetPile(looseDrops, rook.Pos, pile.Id);
                rook.HerdLeaderId = other != null ? other.Id : 0;
            }
            if (dir.X * dir.X + dir.Z * dir.Z > 0.001f)
                rook.Yaw = MathF.Atan2(dir.X, dir.Z);
        }
    }

    /// <summary>
    /// Linear search by id; returns null once the pile has been removed.
    /// </summary>
    static DropPile? FindPile(IList<DropPile> piles, int id)
    {
        for (int i = 0; i < piles.Count; i++) if (piles[i].Id == id) return piles[i];
        return null;
    }

    // The nearest loose pile the rook would actually carry something off, other than skipId.
    static DropPile? FindRookTargetPile(IList<DropPile> piles, Vector3 from, int skipId = 0)
    {
        // 196 is 14 squared, so only piles strictly within 14 blocks are considered. Piles holding
        // nothing from BestRookItem's list are skipped.
        float best = 196f;
        DropPile? found = null;
        for (int i = 0; i < piles.Count; i++)
        {
            DropPile pile = piles[i];
            if (pile.Id == skipId || BestRookItem(pile) == ItemType.None) continue;
            float dist = (pile.Pos - from).LengthSquared();
            if (dist >= best) continue;
            best = dist; found = pile;
        }
        return found;
    }

    /// <summary>
    /// Takes exactly one item, sets the rook's Held item with a count of 1 and records the pile id
    /// as changed. A pile this empties is removed from the list by matching its id.
    /// </summary>
    bool TryRookTakeOne(IList<DropPile> piles, DropPile pile, Mob rook)
    {
        ItemType item = BestRookItem(pile);
        if (item == ItemType.None) return false;
        // The ItemType value is used directly as an index into Counts; BestRookItem has already
        // checked that this index is in range.
        int index = (int)item;
        pile.Counts[index]--;
        rook.Held = item;
        rook.LanternCharge = 1;
        changedDropPileIds.Add(pile.Id);
        if (pile.IsEmpty())
        {
            for (int i = piles.Count - 1; i >= 0; i--)
                if (piles[i].Id == pile.Id) { piles.RemoveAt(i); break; }
        }
        return true;
    }

    // What a rook carries off: gems and ores, in order of preference.
    // Never bread, meat or a block — it wants what shines.
    static ItemType BestRookItem(DropPile pile)
    {
        // The first listed type with a positive count wins, whatever the pile's other counts. The
        // bounds check lets piles with a shorter Counts array be searched safely.
        ReadOnlySpan<ItemType> preference =
            [ItemType.Diamond, ItemType.RawGold, ItemType.GoldIngot, ItemType.IronIngot, ItemType.CopperIngot,
             ItemType.IronRaw, ItemType.Coal, ItemType.RawCopper];
        foreach (ItemType candidate in preference)
        {
            int index = (int)candidate;
            if (index >= 0 && index < pile.Counts.Length && pile.Counts[index] > 0) return candidate;
        }
        return ItemType.None;
    }

    /// <summary>
    /// Eating a crop breaks a real world block, so it is gated by allowMobBlockBreak. The yield of
    /// the crop becomes the hare's carried item and count.
    /// </summary>
    bool TryEatCrop(World world, Mob hare)
    {
        if (!allowMobBlockBreak) return false;
        int x = (int)MathF.Floor(hare.LightTarget.X);
        int y = (int)MathF.Floor(hare.LightTarget.Y);
        int z = (int)MathF.Floor(hare.LightTarget.Z);
        BlockType crop = world.GetBlock(x, y, z);
        // The block is read again at the stored target cell; anything without a yield, including
        // air, ends the bite with no change.
        if (!TryCropYield(crop, out ItemType item, out int count)) return false;
        // If SetBlockRaw fails, nothing is recorded or carried.
        if (!world.SetBlockRaw(x, y, z, BlockType.Air)) return false;
        // The original crop type is recorded with the position of the broken block.
        brokenBlocks.Add((x, y, z, crop));
        hare.Held = item;
        hare.LanternCharge = count;
        return true;
    }

    /// <summary>
    /// Scans a box of ±4 in Y, clamped to -63..319, and ±radius in X and Z, keeping the closest
    /// mature crop by squared distance. Because the test is strictly less than radius², the corners
    /// of the box are excluded, and ties keep the first cell found. Candidate points are at the
    /// horizontal cell centre and the block's bottom Y.
    /// </summary>
    static bool TryFindNearestMatureCrop(World world, Vector3 from, int radius, out Vector3 found)
    {
        int originX = (int)MathF.Floor(from.X);
        int originY = (int)MathF.Floor(from.Y);
        int originZ = (int)MathF.Floor(from.Z);
        float bestDistance = radius * radius;
        found = Vector3.Zero;
        bool any = false;
        int minY = Math.Max(-63, originY - 4);
        int maxY = Math.Min(319, originY + 4);
        for (int y = minY; y <= maxY; y++)
            for (int x = originX - radius; x <= originX + radius; x++)
                for (int z = originZ - radius; z <= originZ + radius; z++)
                {
                    if (!Blocks.IsMatureCrop(world.GetBlock(x, y, z))) continue;
                    Vector3 cell = new(x + 0.5f, y, z + 0.5f);
                    float distance = (cell - from).LengthSquared();
                    if (distance >= bestDistance) continue;
                    bestDistance = distance;
                    found = cell;
                    any = true;
                }
        return any;
    }

    /// <summary>
    /// Maps a crop block to the item and count a hare carries off; non-crops return false with None
    /// and 0.
    /// </summary>
    static bool TryCropYield(BlockType crop, out ItemType item, out int count)
    {
        item = ItemType.None; count = 0;
        switch (crop)
        {
            case BlockType.Wheat2: item = ItemType.Bread; count = 2; return true;
            case BlockType.Potato2: item = ItemType.Potato; count = 2; return true;
            case BlockType.Carrot2: item = ItemType.Carrot; count = 2; return true;
            case BlockType.Beet2: item = ItemType.Beetroot; count = 2; return true;
            case BlockType.Watermelon2: item = ItemType.Watermelon; count = 1; return true;
            default: return false;
        }
    }

    // A tree was felled — every bramblehart nearby turns against whoever felled it.
    public void NotifyTreeFelled(Vector3 position, double time)
    {
        // 18 blocks, compared as 324 squared; a bramblehart exactly on the boundary still counts.
        const float radius = 18f;
        const float radius2 = radius * radius;
        foreach (Mob mob in mobs.Values)
        {
            if (mob.IsNpc || mob.Species != MobSpecies.Bramblehart) continue;
            if ((mob.Pos - position).LengthSquared() > radius2) continue;
            mob.Alarmed = true;
            mob.AlertUntil = time + BramblehartAngerSeconds;
            // GuardHome records where the tree fell.
            mob.GuardHome = position;
            // The cooldown floor delays the first strike after the alarm by at least
            // BeeStingStagger.
            mob.NextAttack = Math.Max(mob.NextAttack, time + BeeStingStagger);
        }
    }

    // The nearest bramblehart tends a planted sapling. Returns the pending world changes when the grow can happen.
    public bool TryBlessSapling(World world, int x, int y, int z, double time,
                                out List<(int, int, int, BlockType)> changes)
    {
        // changes is never null; it stays empty whenever this returns false.
        changes = new List<(int, int, int, BlockType)>();
        Vector3 sapling = new(x + 0.5f, y, z + 0.5f);
        Mob? tender = null;
        // 324 is 18 squared, the same radius that NotifyTreeFelled uses, but the test here is
        // strict.
        float nearest = 324f;
        foreach (Mob mob in mobs.Values)
        {
            if (mob.IsNpc || mob.Species != MobSpecies.Bramblehart) continue;
            float distance = (mob.Pos - sapling).LengthSquared();
            if (distance >= nearest) continue;
            nearest = distance;
            tender = mob;
        }
        if (tender == null) return false;
        // The chosen bramblehart is calmed and healed by WayfarerDamage, capped at MaxHealth, even
        // when the grow is still on cooldown below.
        tender.Alarmed = false;
        tender.Drawing = false;
        tender.AlertUntil = 0;
        tender.TreatInterestUntil = time + 5.0;
        tender.Health = Math.Min(tender.MaxHealth, tender.Health + WayfarerDamage);
        // FollowUntil is reused as the per-bramblehart blessing cooldown.
        if (time < tender.FollowUntil) return false;
        changes = world.GrowSaplingNow(x, y, z);
        // A grow that produces no block changes does not start the cooldown.
        if (changes.Count == 0) return false;
        tender.FollowUntil = time + BramblehartBlessingCooldown;
        return true;
    }

    public bool TryFeedSeamnose(int id, World world, Vector3 playerPos, double time, out int oreTier)
    {
        oreTier = 0;
        if (!mobs.TryGetValue(id, out Mob? nose) || nose.IsNpc || nose.Species != MobSpecies.Seamnose) return false;
        // Aggro is compared directly with a squared distance.
        if (Vector3.DistanceSquared(playerPos, nose.Pos) > Aggro) return false;
        // Ore is searched within 12 of the seamnose, not of the player; if none is found, nothing
        // changes.
        if (!TryFindNearestOre(world, nose.Pos, SeamnoseOreSense, out Vector3 found, out oreTier)) return false;
        nose.LightTarget = found;
        nose.HasLightTarget = true;
        nose.LanternCharge = oreTier;
        nose.TreatInterestUntil = time + SeamnoseProspectSeconds;
        nose.Drawing = true;
        // Clearing UpsetUntil stops TickSeamnose from fleeing, so the seamnose shows the ore at
        // once.
        nose.UpsetUntil = 0;
        return true;
    }

    /// <summary>
    /// Picks ore by a score of squared distance minus tier × 12, so richer ore can beat closer ore.
    /// Coal (tier 1) at squared distance 4 scores -8, while diamond (tier 5) at 50 scores -10, so
    /// the diamond wins. The scan covers ±7 in Y and a sphere of the given radius with an inclusive
    /// edge, using cell centres.
    /// </summary>
    static bool TryFindNearestOre(World world, Vector3 from, float radius, out Vector3 found, out int tier)
    {
        int r = (int)radius;
        int originX = (int)MathF.Floor(from.X);
        int originY = (int)MathF.Floor(from.Y);
        int originZ = (int)MathF.Floor(from.Z);
        float bestScore = float.MaxValue;
        found = Vector3.Zero;
        tier = 0;
        int minY = Math.Max(-63, originY - 7);
        int maxY = Math.Min(319, originY + 7);
        for (int y = minY; y <= maxY; y++)
            for (int x = originX - r; x <= originX + r; x++)
                for (int z = originZ - r; z <= originZ + r; z++)
                {
                    int candidateTier = OreTier(world.GetBlock(x, y, z));
                    if (candidateTier == 0) continue;
                    Vector3 cell = new(x + 0.5f, y + 0.5f, z + 0.5f);
                    float distance = (cell - from).LengthSquared();
                    if (distance > radius * radius) continue;
                    float score = distance - candidateTier * 12f;
                    if (score >= bestScore) continue;
                    bestScore = score;
                    tier = candidateTier;
                    found = cell;
                }
        return tier > 0;
    }

    /// <summary>
    /// Tier 0 means the block is not ore, and the searches above use it to skip the block.
    /// </summary>
    static int OreTier(BlockType block) => block switch
    {
        BlockType.CoalOre => 1,
        BlockType.CopperOre => 2,
        BlockType.IronOre => 3,
        BlockType.GoldOre => 4,
        BlockType.DiamondOre => 5,
        _ => 0,
    };

    /// <summary>
    /// Called when a creature is hit. It uses lastTickTime because no time is passed in, and it
    /// leaves amount and knockDir unchanged. A dormant Stoneglint wakes, a charging Deepmaw stops,
    /// Bramblehart and Rimehorn become alarmed (a Rimehorn charge is also cancelled), carriers drop
    /// their loot, and a Seamnose loses interest.
    /// </summary>
    void AdjustAddedSpeciesOnDamage(Mob m, ref int amount, Vector3 knockDir)
    {
        switch (m.Species)
        {
            case MobSpecies.DuneSifter:
                if (m.Dormant) { m.Dormant = false; m.Drawing = false; m.AlertUntil = lastTickTime + DuneSifterExposedSeconds; m.NextAttack = lastTickTime + 2.4; }
                break;
            case MobSpecies.Deepmaw:
                if (m.Charging) { m.Charging = false; m.Drawing = false; m.StrikeAt = 0; m.NextAttack = lastTickTime + 2.0; }
                break;
            case MobSpecies.Bramblehart:
                m.Alarmed = true; m.AlertUntil = lastTickTime + BramblehartAngerSeconds;
                break;
            case MobSpecies.Rimehorn:
                m.Alarmed = true; m.AlertUntil = lastTickTime + 16.0; m.Lunging = false; m.LungeVel = Vector3.Zero;
                break;
            case MobSpecies.Threshhare:
            case MobSpecies.Rook:
                ReleaseCarriedLoot(m);
                break;
            case MobSpecies.Seamnose:
                m.HasLightTarget = false; m.Drawing = false; m.LanternCharge = 0; m.TreatInterestUntil = 0;
                break;
        }
    }

    /// <summary>
    /// Queues the carried item 0.45 above the creature's position and clears every carry field.
    /// This includes HerdLeaderId, so a rook also forgets its target pile.
    /// </summary>
    void ReleaseCarriedLoot(Mob mob)
    {
        if (mob.Held == ItemType.None || mob.LanternCharge <= 0) return;
        releasedMobLoot.Enqueue((mob.Pos + new Vector3(0f, 0.45f, 0f), mob.Held, mob.LanternCharge));
        mob.Held = ItemType.None;
        mob.LanternCharge = 0;
        mob.AlertUntil = 0;
        mob.HerdLeaderId = 0;
        // The rook's next pile scan is delayed until at least 4 s after the last tick.
        if (mob.Species == MobSpecies.Rook)
            mob.NextLightScan = Math.Max(mob.NextLightScan, lastTickTime + 4.0);
    }

    /// <summary>
    /// Adds the carried item as one extra entry in a new array for Threshhare and Rook; otherwise
    /// the same array is returned unchanged.
    /// </summary>
    static (ItemType, int)[] AddCarriedLootToDrops(Mob mob, (ItemType, int)[] baseDrops)
    {
        if ((mob.Species != MobSpecies.Threshhare && mob.Species != MobSpecies.Rook) ||
            mob.Held == ItemType.None || mob.LanternCharge <= 0)
            return baseDrops;
        (ItemType, int)[] all = new (ItemType, int)[baseDrops.Length + 1];
        Array.Copy(baseDrops, all, baseDrops.Length);
        all[^1] = (mob.Held, mob.LanternCharge);
        return all;
    }

    /// <summary>
    /// distance starts at range and the test is strict, so only targets strictly inside range
    /// count. With none found, this returns -1 and sets distance to range.
    /// </summary>
    static int NearestTarget(Vector3 from, IReadOnlyList<Vector3> targets,
                             float range, out float distance)
    {
        int found = -1;
        distance = range;
        for (int i = 0; i < targets.Count; i++)
        {
            float dist = (targets[i] - from).Length();
            if (dist >= distance) continue;
            distance = dist;
            found = i;
        }
        return found;
    }

    bool TryFindNearestSpecies(Vector3 from, MobSpecies species, float range, out Mob found)
    {
        // Returns false and leaves found null when no mob of that species is strictly within
        // range.
        found = null!;
        float best = range * range;
        foreach (Mob mob in mobs.Values)
        {
            if (mob.Species != species) continue;
            float distance = (mob.Pos - from).LengthSquared();
            if (distance >= best) continue;
            best = distance;
            found = mob;
        }
        return found != null;
    }

    static void FaceTarget(Mob mob, Vector3 target)
    {
        Vector3 forward = target - mob.Pos; forward.Y = 0f;
        if (forward.LengthSquared() > 0.001f)
            mob.Yaw = MathF.Atan2(forward.X, forward.Z);
    }

    /// <summary>
    /// Probes 0.05 below the feet so a mob resting exactly on a block's top surface reads that
    /// block.
    /// </summary>
    static bool IsStandingOn(World world, Mob mob, BlockType block)
    {
        return world.GetBlock((int)MathF.Floor(mob.Pos.X),
                              (int)MathF.Floor(mob.Pos.Y - 0.05f),
                              (int)MathF.Floor(mob.Pos.Z)) == block;
    }

    /// <summary>
    /// Moves horizontally directly away from danger; if the mob stands on the danger point, it
    /// backs off opposite its yaw.
    /// </summary>
    void FleeFrom(World world, Mob mob, Vector3 danger, float dt, double time, float speed)
    {
        Vector3 away = mob.Pos - danger;
        away.Y = 0f;
        if (away.LengthSquared() < 0.001f)
            away = new Vector3(-MathF.Sin(mob.Yaw), 0f, -MathF.Cos(mob.Yaw));
        away = Vector3.Normalize(away);
        // The escape direction is written into WanderDir with a 0.7 s window, the same fields that
        // WanderFast reads.
        mob.WanderDir = away;
        mob.WanderUntil = time + 0.7;
        mob.Yaw = MathF.Atan2(away.X, away.Z);
        if (TryRoamStep(world, mob, speed * dt, time, out Vector3 moved)) mob.Pos = moved;
        SettleOnFloor(world, mob);
    }

    void WanderFast(World world, Mob mob, float dt, double time, float speed)
    {
        // A new heading is chosen when the timer has run out and the way is not blocked, or when
        // there is no heading at all; a blocked mob keeps its current heading.
        if ((!mob.DirectionBlocked && time >= mob.WanderUntil) || mob.WanderDir.LengthSquared() < 0.001f)
        {
            double angle = rng.NextDouble() * Math.PI * 2.0;
            Vector3 escape = new((float)Math.Cos(angle), 0f, (float)Math.Sin(angle));
            // Under a low tree canopy, the random heading is steered away from it.
            if (IsUnderLowTreeCanopy(world, mob.Pos)) escape = SteerAwayFromCanopy(world, mob.Pos, escape);
            mob.WanderDir = escape;
            mob.WanderUntil = time + LatchAmbushWindow + rng.NextDouble() * ArrowCooldown;
        }
        mob.Yaw = MathF.Atan2(mob.WanderDir.X, mob.WanderDir.Z);
        if (TryRoamStep(world, mob, speed * dt, time, out Vector3 moved)) mob.Pos = moved;
        SettleOnFloor(world, mob);
    }

    // ---- New species ---------------------------------------------------------------

    public void SpawnSunscaleAt(Vector3 pos) => Spawn(pos, MobSpecies.Sunscale, HealthFor(MobSpecies.Sunscale), nightSpawn: false);
    public void SpawnKilnbackAt(Vector3 pos) => Spawn(pos, MobSpecies.Kilnback, HealthFor(MobSpecies.Kilnback), nightSpawn: false);
    public void SpawnEchojawAt(Vector3 pos) => Spawn(pos, MobSpecies.Echojaw, HealthFor(MobSpecies.Echojaw), nightSpawn: false);
    public void SpawnCairnhandAt(Vector3 pos) => Spawn(pos, MobSpecies.Cairnhand, HealthFor(MobSpecies.Cairnhand), nightSpawn: false);
    public void SpawnMiregraftAt(Vector3 pos) => Spawn(pos, MobSpecies.Miregraft, HealthFor(MobSpecies.Miregraft), nightSpawn: false);
    public void SpawnFrostlaceAt(Vector3 pos) => Spawn(pos, MobSpecies.Frostlace, HealthFor(MobSpecies.Frostlace), nightSpawn: false);
    public void SpawnTillermothAt(Vector3 pos) => Spawn(pos, MobSpecies.Tillermoth, HealthFor(MobSpecies.Tillermoth), nightSpawn: false);
    public void SpawnHushowlAt(Vector3 pos) => Spawn(pos, MobSpecies.Hushowl, HealthFor(MobSpecies.Hushowl), nightSpawn: false);
    public void SpawnBroodbloomAt(Vector3 pos) => Spawn(pos, MobSpecies.Broodbloom, HealthFor(MobSpecies.Broodbloom), nightSpawn: false);

    /// <summary>
    /// This depends on enum order: every species declared between Sunscale and Broodbloom counts,
    /// so reordering the enum changes the result.
    /// </summary>
    public static bool IsSecondWaveSpecies(MobSpecies species) => species >= MobSpecies.Sunscale && species <= MobSpecies.Broodbloom;

    public static bool IsSecondWaveFlying(MobSpecies species) => species == MobSpecies.Echojaw || species == MobSpecies.Tillermoth || species == MobSpecies.Hushowl;

    public static bool IsSecondWaveAquatic(MobSpecies species) => species == MobSpecies.Airloom;

    /// <summary>
    /// Checks the natural and second-wave caps first. A point at least 6 below the surface is
    /// handed to the cave spawner. Rain or storm over cold or swamp biomes gives a Hushowl in the
    /// air; otherwise the biome picks the species. Passive species need room under
    /// MaxPassiveAnimals and others need HostileRoom.
    /// </summary>
    public bool TrySpawnSecondWaveMobNear(World world, Vector3 near, Vector3? preferredDirection = null)
    {
        if (NaturalCount >= MaxNaturalMobs || CountSecondWaveMobs() >= SecondWaveMobCap) return false;

        int cellX = (int)MathF.Floor(near.X);
        int cellZ = (int)MathF.Floor(near.Z);
        BiomeType biome = world.GetBiomeAt(cellX, cellZ);
        int surfaceY = world.GetSurfaceHeight(cellX, cellZ);
        // With the surface at 70, a point at Y 64 spawns a cave mob (64 ≤ 64), and one at 64.5
        // spawns on the surface.
        if (near.Y <= surfaceY - 6f) return TrySpawnSecondWaveCaveMob(world, near, preferredDirection);

        if (!TryFindRegionalSurface(world, near, biome, preferredDirection, out Vector3 pos)) return false;
        Vector3 airPos;
        // The weather Hushowl path requires HostileRoom and skips the passive check.
        if ((world.Weather.Kind == WeatherKind.Rain || world.Weather.Kind == WeatherKind.Thunderstorm) &&
            HostileRoom > 0 && (TerrainProfile.IsColdBiome(biome) || biome == BiomeType.Swamp))
        {
            airPos = ToAirSpawn(world, pos);
            if (!CanPlaceNaturalMob(airPos)) return false;
            SpawnHushowlAt(airPos);
            return true;
        }

        MobSpecies species = biome switch
        {
            BiomeType.Desert or BiomeType.Plains or BiomeType.Steppe or BiomeType.Savanna => MobSpecies.Sunscale,
            BiomeType.VolcanicWastes => SecondWaveHasNearbyBlock(world, pos, BlockType.Lava, 5) ? MobSpecies.Kilnback : MobSpecies.Sunscale,
            BiomeType.Highlands or BiomeType.FrozenPeaks => MobSpecies.Cairnhand,
            BiomeType.Lake or BiomeType.Tundra or BiomeType.Swamp => MobSpecies.Frostlace,
            BiomeType.MangroveSwamp or BiomeType.Forest => MobSpecies.Miregraft,
            BiomeType.MysticForest or BiomeType.DarkForest or BiomeType.BirchGrove => rng.NextDouble() < 0.48 ? MobSpecies.Miregraft : MobSpecies.Broodbloom,
            BiomeType.TropicalCoast => MobSpecies.Tillermoth,
            BiomeType.Jungle or BiomeType.DeepOcean => rng.NextDouble() < 0.65 ? MobSpecies.Tillermoth : MobSpecies.Broodbloom,
            _ => rng.NextDouble() < EchojawTelegraph ? MobSpecies.Tillermoth : MobSpecies.Sunscale,
        };
        if (IsPassive(species))
        {
            if (CountPassiveMobs() >= MaxPassiveAnimals) return false;
        }
        else if (HostileRoom <= 0) return false;
        // Flying species are moved to an air spawn point; all others use the surface point.
        Vector3 spawnPos = IsSecondWaveFlying(species) ? ToAirSpawn(world, pos) : pos;
        if (!CanPlaceNaturalMob(spawnPos)) return false;
        SpawnSecondWaveAt(spawnPos, species);
        return true;
    }

    /// <summary>
    /// Species outside the second wave fall through the switch and spawn nothing.
    /// </summary>
    void SpawnSecondWaveAt(Vector3 pos, MobSpecies species)
    {
        switch (species)
        {
            case MobSpecies.Sunscale: SpawnSunscaleAt(pos); break;
            case MobSpecies.Kilnback: SpawnKilnbackAt(pos); break;
            case MobSpecies.Echojaw: SpawnEchojawAt(pos); break;
            case MobSpecies.Cairnhand: SpawnCairnhandAt(pos); break;
            case MobSpecies.Miregraft: SpawnMiregraftAt(pos); break;
            case MobSpecies.Frostlace: SpawnFrostlaceAt(pos); break;
            case MobSpecies.Tillermoth: SpawnTillermothAt(pos); break;
            case MobSpecies.Hushowl: SpawnHushowlAt(pos); break;
            case MobSpecies.Broodbloom: SpawnBroodbloomAt(pos); break;
        }
    }

    int CountSecondWaveMobs()
    {
        int count = 0;
        // NPCs do not count toward SecondWaveMobCap.
        foreach (Mob m in mobs.Values) if (!m.IsNpc && IsSecondWaveSpecies(m.Species)) count++;
        return count;
    }
}
