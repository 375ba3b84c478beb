/*
 * Handles player requests that act on mobs, chests, arrows, fishing lines and food. Each request
 * is checked against the connection's join state, game mode, distance, inventory and cooldowns
 * before any shared server state changes. Mob use is routed by species to pack-animal leading and
 * cargo, to ore sniffing, or to terrain-changing interactions that must first pass
 * CanApplyTerrainChanges. Chest contents live in the chests dictionary: GetOrSeedChest creates
 * them on first access, OnChestMove changes them, BroadcastChestSnapshot pushes them to watchers,
 * and cargo carts carry an entry between rail terminals. Several actions share the per-connection
 * NextAttackTime cooldown, and fishing casts advance both through player actions and through
 * TickFishing.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json;
using Alritix.PluginApi;

namespace Alritix;

public partial class NetServer : IPluginNpcHost
{
    // Keeps a wheat-led Draybeast following its leader while the leader stays close, alive and
    // holding wheat; a lead that is no longer valid is dropped.
    void RefreshDraybeastLead(Conn c)
    {
        // Nothing is cleared on these early returns, so a lead that pauses while the player swaps
        // items, dies or spectates resumes once those conditions change.
        if (c.LedDraybeastId == 0 || !c.Joined || c.Health <= 0 || c.Held != ItemType.Wheat || c.Mode == (int)GameMode.Spectator)
        {
            return;
        }
        // The lead is dropped when the beast is gone or dead, now records a different leader, or
        // is farther than 12 blocks away (compared squared, against 144).
        if (!mobs.Mobs.TryGetValue(c.LedDraybeastId, out Mob beast) || beast.DraybeastLeader != c.ConnId ||
            beast.Health <= 0 || Vector3.DistanceSquared(c.Pos, beast.Pos) > 12f * 12f)
        {
            c.LedDraybeastId = 0;
            return;
        }
        // Outside creative, an empty wheat stack pauses leading without dropping the lead; a null
        // inventory counts as empty because the null-conditional comparison is false.
        if (c.Mode != (int)GameMode.Creative && !(c.Inventory?[(int)ItemType.Wheat] > 0))
        {
            return;
        }
        // Passes the leader's current position and the server time on every refresh, so the follow
        // target tracks the player.
        mobs.LeadDraybeast(beast.Id, c.Pos, totalSeconds);
    }

    /// <summary>
    /// Routes a player's use on a Draybeast by held item: wheat may saddle it and starts a lead, an
    /// empty hand may toggle cargo, and anything else only gets a hint.
    /// </summary>
    void InteractDraybeast(Conn c, Mob beast, ItemType held, bool creative)
    {
        if (beast.Health <= 0 || totalSeconds < c.NextAttackTime)
        {
            return;
        }
        // The cooldown is set before any branch, so even a hint rate-limits further use; it is the
        // same NextAttackTime used by the Seamnose, bows and attacks.
        c.NextAttackTime = totalSeconds + 0.5;
        if (held == ItemType.Wheat)
        {
            // Wheat is consumed only when TrySaddleDraybeast returns true and the player is not in
            // creative; otherwise the lead still starts at no cost.
            bool saddled = mobs.TrySaddleDraybeast(beast.Id);
            if (saddled && !creative)
            {
                c.Inventory[(int)ItemType.Wheat]--;
                SendInventory(c);
            }
            // The link is two-way: the beast stores the connection id and the connection stores
            // the beast id, and RefreshDraybeastLead drops the lead once they disagree.
            beast.DraybeastLeader = c.ConnId;
            c.LedDraybeastId = beast.Id;
            mobs.LeadDraybeast(beast.Id, c.Pos, totalSeconds);
            SendServerMsg(c, saddled ? "The Draybeast accepts the wheat and lets you saddle it." : "Hold wheat to lead the Draybeast.");
            return;
        }
        // Cargo toggles only with an empty hand; if ToggleDraybeastCargo refuses, control falls
        // through to the hint message.
        if (held == ItemType.None && mobs.ToggleDraybeastCargo(beast.Id))
        {
            // Loaded is read after the toggle, so the message reports the new state.
            SendServerMsg(c, beast.Loaded ? "Crates strapped to the Draybeast." : "Crates removed from the Draybeast.");
            return;
        }
        SendServerMsg(c, beast.Saddled ? "Use an empty hand to change the cargo or wheat to lead it." : "Offer the Draybeast wheat.");
    }

    /// <summary>
    /// Entry point for a player's use on a non-NPC mob within 5 blocks. After validating the held
    /// item, it routes Draybeasts and Seamnoses to their own logic and four other species to the
    /// second-wave interaction.
    /// </summary>
    void OnMobInteract(Conn c, int mobId, ItemType held)
    {
        if (!c.Joined || c.Inventory == null || c.Mode == (int)GameMode.Spectator)
        {
            return;
        }
        if (!mobs.Mobs.TryGetValue(mobId, out Mob mob) || mob.IsNpc ||
            Vector3.DistanceSquared(c.Pos, mob.Pos) > 5f * 5f)
        {
            return;
        }
        // The reported held item must match the item the server sees in the player's hand.
        if (held != c.Held)
        {
            return;
        }
        bool creative = c.Mode == (int)GameMode.Creative;
        // heldCount holds the held item's numeric id, which indexes the inventory array.
        int heldCount = (ushort)held;
        // Outside creative, a non-empty hand must name a valid inventory slot holding at least one
        // item, so a later decrement of that slot starts from a positive count.
        if (!creative && (ushort)held != (ushort)ItemType.None)
        {
            if (heldCount <= 0 || heldCount >= c.Inventory.Length || c.Inventory[heldCount] <= 0)
            {
                return;
            }
        }
        if (mob.Species == MobSpecies.Draybeast)
        {
            InteractDraybeast(c, mob, held, creative);
            return;
        }
        if (mob.Species == MobSpecies.Seamnose) // Seamnose: sniff the nearest ore tier up to 5.
        {
            // Only coal feeds the Seamnose, and it uses the shared interaction cooldown.
            if (held != ItemType.Coal || totalSeconds < c.NextAttackTime)
            {
                return;
            }
            c.NextAttackTime = totalSeconds + 0.5;
            int tier = 0;
            // Coal is spent only after TryFeedSeamnose succeeds, so a failed sniff costs nothing
            // except the cooldown.
            if (!mobs.TryFeedSeamnose(mobId, world, c.Pos, totalSeconds, out tier))
            {
                SendServerMsg(c, "The Seamnose cannot sense any ore nearby.");
                return;
            }
            if (!creative)
            {
                c.Inventory[heldCount]--;
                SendInventory(c);
            }
            // Maps the tier to an ore name; for example, tier 3 reports iron, and any value
            // outside 1-5 prints unknown.
            string ore = tier switch { 1 => "coal", 2 => "copper", 3 => "iron", 4 => "gold", 5 => "diamond", _ => "unknown" };
            SendServerMsg(c, $"The Seamnose's nose glows for tier {tier} ore ({ore}).");
            return;
        }
        // Second-wave interactions; those that change terrain are checked against permissions
        // and claims before anything is committed.
        if (mob.Species != MobSpecies.Kilnback && mob.Species != MobSpecies.Miregraft &&
            mob.Species != MobSpecies.Frostlace && mob.Species != MobSpecies.Tillermoth)
        {
            return;
        }
        // The cooldown is checked here but set only after a denial or a successful interaction, so
        // a refused TryInteractSecondWave leaves the player free to retry at once.
        if (totalSeconds < c.NextAttackTime)
        {
            return;
        }
        if (mob.Species == MobSpecies.Frostlace || mob.Species == MobSpecies.Tillermoth)
        {
            // Lotus and leadwort interactions are dry-run first, so their planned block edits can
            // be vetted before TryInteractSecondWave commits anything. MudMite and GardenGrain
            // skip this preview.
            if (mobs.TryPreviewSecondWaveTerrainInteraction(mobId, world, c.Pos, held,
                out _, out List<(int, int, int, BlockType)> terrain) && terrain.Count > 0)
            {
                if (!CanApplyTerrainChanges(c, terrain, out string denial))
                {
                    c.NextAttackTime = totalSeconds + 0.5;
                    SendServerMsg(c, denial);
                    return;
                }
            }
        }
        // Performs the interaction and reports whether the held item is used, which item is handed
        // back, a message, and the block edits to broadcast.
        if (!mobs.TryInteractSecondWave(mobId, world, c.Pos, held, totalSeconds,
            out bool consumeHeld, out ItemType returned, out string message,
            out List<(int x, int y, int z, BlockType block)> changes))
        {
            return;
        }
        c.NextAttackTime = totalSeconds + 0.5;
        // sent records whether any slot changed, so the inventory is sent once even when an item
        // is both consumed and returned.
        bool sent = false;
        if (consumeHeld && !creative)
        {
            c.Inventory[heldCount]--;
            sent = true;
        }
        if ((ushort)returned != (ushort)ItemType.None)
        {
            int returnCount = (ushort)returned;
            // A returned item whose id falls outside the inventory's index range is not added.
            if (returnCount > 0 && returnCount < c.Inventory.Length)
            {
                c.Inventory[returnCount]++;
                sent = true;
            }
        }
        if (sent)
        {
            SendInventory(c);
        }
        // Edits are broadcast only when the interaction produced some.
        if (changes.Count > 0)
        {
            BroadcastEdits(changes);
        }
        if (!string.IsNullOrEmpty(message))
        {
            SendServerMsg(c, message);
        }
    }

    // Allows a mob's terrain changes only if every touched block is one the player could have
    // changed by hand: plugins may veto each edit, break/build permissions apply, and outside
    // creative mode each block must lie in a claim the player may use.
    bool CanApplyTerrainChanges(Conn c, IReadOnlyList<(int x, int y, int z, BlockType block)> changes,
        out string denial, (BlockType lower, BlockType upper)? plateDoor = null)
    {
        denial = string.Empty;
        GameMode mode = (GameMode)c.Mode;
        // A mob's terrain action is ordinary player block editing routed through an outsourced
        // body: spectators and adventure players cannot alter terrain this way at all.
        if (mode == GameMode.Spectator || mode == GameMode.Adventure)
        {
            denial = "This game mode cannot alter terrain through a mob.";
            return false;
        }
        foreach ((int x, int y, int z, BlockType block) change in changes)
        {
            // With plateDoor given, the previous block comes from that pair instead of the world:
            // door-top entries compare against upper and all others against lower.
            BlockType previous = plateDoor.HasValue
                ? (Blocks.IsDoorTop(change.block) ? plateDoor.Value.upper : plateDoor.Value.lower)
                : world.GetBlock(change.x, change.y, change.z);
            // Each block is offered to plugins as if the player edited it by hand. The first veto
            // stops the whole batch, so either every change passes or none is allowed.
            BlockEditEventArgs pluginEvent = plugins.PlayerBlockEdit(ToPluginPlayer(c), new BlockPosition(change.x, change.y, change.z), (ushort)previous, (ushort)change.block);
            if (pluginEvent.Cancelled)
            {
                denial = pluginEvent.DenialMessage ?? "That block cannot be changed.";
                return false;
            }
            // A plugin that rewrote the new block to an undefined type, or to any other block,
            // also denies, because the mob places exactly the block it planned.
            if (!Enum.IsDefined(typeof(BlockType), (BlockType)pluginEvent.NewBlock) || pluginEvent.NewBlock != (ushort)change.block)
            {
                denial = "A server plugin prevented that terrain change.";
                return false;
            }
            // One edit can be both breaking and building; for example, stone to dirt needs both
            // permissions, while an unchanged block needs neither.
            bool breaking = (ushort)previous != (ushort)BlockType.Air && change.block != previous;
            bool building = (ushort)change.block != (ushort)BlockType.Air && change.block != previous;
            if (breaking && !pluginEvent.BypassPermissions && !perms.Has(c.Name, "break")) { denial = "You don't have permission to change those blocks."; return false; }
            if (building && !pluginEvent.BypassPermissions && !perms.Has(c.Name, "build")) { denial = "You don't have permission to change those blocks."; return false; }

            // Creative builds anywhere; otherwise chunk claims apply.
            if (mode != GameMode.Creative && config.ChunkClaims)
            {
                (int chunkX, int chunkZ) = world.ChunkOf(change.x, change.z);
                // An unowned chunk fails TryGetOwner and is denied, so with claims enabled,
                // non-creative mob edits succeed only inside a claim that CanUseClaim accepts.
                if (!world.TryGetOwner(chunkX, chunkZ, out int owner) || !CanUseClaim(c, owner))
                {
                    denial = "Those blocks cannot be changed outside your claim.";
                    return false;
                }
            }
        }
        // Reached only when every listed change passed; an empty list passes for any mode other
        // than spectator or adventure.
        return true;
    }

    // One swing strikes every listed mob that is within reach and inside the sweep cone of the
    // attacker's facing, each for the same single-swing damage. The client's id list is only a
    // suggestion; distances and directions are checked here.
    void OnAttackSweep(Conn c, ItemType held, CombatMove move, int[] mobIds)
    {
        if (!c.Joined || c.Mode == (int)GameMode.Spectator) return;
        if (mobIds == null || mobIds.Length == 0) return;
        // BeginAttack decides whether the swing happens at all and supplies the mace damage passed
        // to CombatHit.
        if (!BeginAttack(c, held, move, out int maceDamage)) return;
        (int meleeDamage, _) = Items.CombatHit(held, totalSeconds - c.LastAttackTime, move, maceDamage);
        c.LastAttackTime = totalSeconds;
        // Reach gets half a block of slack over the item's reach and is compared with the full 3D
        // distance between positions.
        float reach = Items.AttackReach(held) + 0.5f;
        // Facing is the horizontal unit vector from yaw; pitch is ignored, so targets are judged
        // only by horizontal direction.
        Vector3 look = new((float)Math.Sin(c.Yaw), 0f, (float)Math.Cos(c.Yaw));
        var struck = new HashSet<int>();
        foreach (int id in mobIds)
        {
            if (!struck.Add(id)) continue;
            if (!mobs.Mobs.TryGetValue(id, out Mob mob)) continue;
            Vector3 to = mob.Pos - c.Pos;
            if (to.Length() > reach) continue;
            Vector3 toFlat = new(to.X, 0f, to.Z);
            // A mob almost directly above or below has no usable horizontal direction, so it skips
            // the cone test and is hit whenever it is in reach.
            if (toFlat.LengthSquared() > 1e-6f)
            {
                toFlat = Vector3.Normalize(toFlat);
                // The dot product of two unit vectors is the cosine of the angle between them, so
                // mobs at a wider angle than the cone allows are skipped.
                if (Vector3.Dot(look, toFlat) < SweepConeCos) continue;
            }
            DamageMob(c, id, meleeDamage, "killed", false);
        }
    }

    /// <summary>
    /// Returns the stored counts for a storage position, creating and caching them on first access
    /// so each chest is seeded at most once.
    /// </summary>
    int[] GetOrSeedChest(Vector3i key)
    {
        if (chests.TryGetValue(key, out int[] existing))
        {
            return existing;
        }
        // One count per ItemType up to Count, indexed by item id.
        var counts = new int[(int)Items.Count];
        int x = key.X;
        int y = key.Y;
        int z = key.Z;
        // Cargo carts always start empty and never receive structure loot.
        if (world.GetBlock(x, y, z) == BlockType.CargoCart)
        {
            return chests[key] = counts;
        }
        // Every seeding routine receives the same array and may add to it, so their results
        // combine in this order.
        world.SeedCastleChestLoot(x, y, z, counts);
        world.SeedFortressChestLoot(x, y, z, counts);
        world.SeedDungeonVaultLoot(x, y, z, counts);
        world.SeedUnderwaterRuinLoot(x, y, z, counts);
        world.SeedForestClearingLoot(x, y, z, counts);
        world.SeedUndergroundCacheLoot(x, y, z, counts);
        world.SeedDistantStructureLoot(x, y, z, counts);
        return chests[key] = counts;
    }

    void OnOpenChest(Conn c, int x, int y, int z, bool liveUpdates, bool marketPanel)
    {
        // Players can only open chests within seven blocks, so a client cannot read or
        // change storage anywhere in the world merely by guessing its coordinates.
        if (!CanUseChest(c, x, y, z)) return;
        var key = new Vector3i(x, y, z);
        // Any quote from an earlier chest is discarded before this chest is evaluated.
        c.MarketQuote = null;
        // Another player's shop shows an offer instead of its contents: the chest is not marked
        // open, nothing is seeded, and the quote is kept on the connection.
        if (TryGetShop(key, out ShopListing shop) && shop.Seller != c.Idn)
        {
            c.OpenChestPos = null;
            c.MarketQuote = (key, shop);
            if (marketPanel) SendShopOffer(c, key, shop);
            else
            {
                SendServerMsg(c, DescribeShop(key, shop));
                SendServerMsg(c, "Use /market buy <quantity> while near this chest.");
            }
            return;
        }
        // A dungeon chest may require and consume a key before GetOrSeedChest creates its
        // contents; a refusal leaves the chest unopened.
        if (world.GetBlock(x, y, z) == BlockType.Chest && !UnlockDungeonVault(c, key)) return;
        int[] counts = GetOrSeedChest(key);
        c.OpenChestPos = key;
        // A chest opened with live updates is watched so it receives changes made by other
        // players; an adjacent previously watched chest stays watched as its neighbour.
        if (c.LiveChest != key || !liveUpdates)
        {
            // Reopening the chest already watched with live updates changes nothing here. For
            // example, watching (4,10,7) and then opening (5,10,7) keeps (4,10,7) as the
            // neighbour, because Y matches and the Manhattan distance is 1; a diagonal move or a
            // different height clears it.
            c.LiveChestNeighbor = liveUpdates && c.LiveChest is Vector3i last &&
                last.Y == key.Y && Math.Abs(last.X - key.X) + Math.Abs(last.Z - key.Z) == 1 ? last : null;
            c.LiveChest = liveUpdates ? key : null;
        }
        // The opener always receives the full current contents.
        SendChest(c, key, counts);
    }


    void OnDispatchCargoCart(Conn c, Vector3i from)
    {
        GameMode mode = (GameMode)c.Mode;
        // Only survival or creative players within chest reach of an actual cargo cart may
        // dispatch it.
        if ((mode != GameMode.Survival && mode != GameMode.Creative) ||
            !CanUseChest(c, from.X, from.Y, from.Z) ||
            world.GetBlock(from.X, from.Y, from.Z) != BlockType.CargoCart) return;

        // Each chunk the rail search touches is loaded once.
        var checkedChunks = new HashSet<(int, int)>();
        // The block reader treats positions outside the world border as air and loads each chunk
        // the first time it is touched, so chunks are resident before GetBlock reads them.
        string? denial = CargoRail.FindDestination((x, y, z) =>
        {
            if (!WorldBorder.ContainsBlock(x, z)) return BlockType.Air;
            var (chunkX, chunkZ) = world.ChunkOf(x, z);
            if (checkedChunks.Add((chunkX, chunkZ))) LoadResidentChunk(chunkX, chunkZ);
            return world.GetBlock(x, y, z);
        }, from, out Vector3i destination);
        // A non-null result is a denial message and stops the move.
        if (denial != null) { SendServerMsg(c, denial); return; }
        // Both ends are checked as separate player edits: removing the cart needs break and
        // placing it needs build, each under CanMoveBlockAt's plugin and claim rules.
        if (!CanMoveBlockAt(c, from, BlockType.CargoCart, BlockType.Air, "break") ||
            !CanMoveBlockAt(c, destination, BlockType.Air, BlockType.CargoCart, "build")) { SendServerMsg(c, "You need permission to move the cargo cart at both terminals."); return; }

        // The cart is never placed inside a player standing at the destination.
        float halfWidth = 0.3f;
        // Players count as 0.6-wide, 1.8-tall boxes standing on Pos, and any overlap with the
        // destination's unit cube blocks the move. For example, a player at X 5.2 overlaps a
        // destination at X 5, because 5.5 > 5 and 4.9 < 6.
        if (conns.Values.Any(p => p.Joined && p.Alive && p.Mode != (int)GameMode.Spectator &&
            p.Pos.X + halfWidth > destination.X && p.Pos.X - halfWidth < destination.X + 1 &&
            p.Pos.Z + halfWidth > destination.Z && p.Pos.Z - halfWidth < destination.Z + 1 &&
            p.Pos.Y + 1.8f > destination.Y && p.Pos.Y < destination.Y + 1)) { SendServerMsg(c, "Someone is standing at the destination terminal."); return; }
        // Never overwrite a pre-existing chest: its stored contents must not be orphaned or replaced.
        if (chests.ContainsKey(destination) || !world.ForceEdit(destination.X, destination.Y, destination.Z, BlockType.CargoCart))
        { SendServerMsg(c, "The cargo cart could not be moved."); return; }
        // The destination is written first; if clearing the source then fails, the destination is
        // reset to air so the cart is not left at both terminals.
        if (!world.ForceEdit(from.X, from.Y, from.Z, BlockType.Air))
        { world.ForceEdit(destination.X, destination.Y, destination.Z, BlockType.Air); SendServerMsg(c, "The cargo cart could not be moved."); return; }
        // The stored contents travel with the cart.
        if (chests.Remove(from, out int[] stock)) chests.Add(destination, stock);
        // References to the old position, whether open, watched or neighbour, are cleared, so no
        // connection keeps pointing at what is now air.
        foreach (Conn open in conns.Values)
        {
            if (open.OpenChestPos == from) open.OpenChestPos = null;
            if (open.LiveChest == from) open.LiveChest = null;
            if (open.LiveChestNeighbor == from) open.LiveChestNeighbor = null;
        }
        // Both edits go out in one broadcast.
        BroadcastEdits(new[] { (from.X, from.Y, from.Z, BlockType.Air),
            (destination.X, destination.Y, destination.Z, BlockType.CargoCart) });
        SendServerMsg(c, "Cargo cart arrived at the other terminal.");
    }

    /// <summary>
    /// Checks one block replacement as a player edit. Plugins may cancel it and must leave the new
    /// block unchanged, permissions apply unless bypassed, and claims apply unless bypassed, the
    /// player is in creative, or claims are disabled.
    /// </summary>
    bool CanMoveBlockAt(Conn c, Vector3i pos, BlockType previous, BlockType next, string permission)
    {
        BlockEditEventArgs e = plugins.PlayerBlockEdit(ToPluginPlayer(c), new BlockPosition(pos.X, pos.Y, pos.Z), (ushort)previous, (ushort)next);
        // Because && binds tighter than ||, the permission lookup runs only when the plugin did
        // not grant BypassPermissions.
        if (e.Cancelled || e.NewBlock != (ushort)next || !e.BypassPermissions && !perms.Has(c.Name, permission))
            return false;
        if (e.BypassClaims || c.Mode == (int)GameMode.Creative || !config.ChunkClaims) return true;
        (int chunkX, int chunkZ) = world.ChunkOf(pos.X, pos.Z);
        // Unowned chunks fail here, so under claims a non-creative player moves carts only within
        // claims they may use.
        return world.TryGetOwner(chunkX, chunkZ, out int owner) && CanUseClaim(c, owner);
    }

    void OnChestMove(Conn c, int x, int y, int z, bool fromChest, ItemType item, int requestedCount, bool mergeOnly)
    {
        if (!CanUseChest(c, x, y, z) || item == ItemType.None) return;
        int index = (int)item;
        // The item id doubles as the slot index; ids outside 1 to Count-1 are rejected.
        if (index <= 0 || index >= (int)Items.Count) return;
        var pos = new Vector3i(x, y, z);
        if (!CanAccessShopStock(c, pos)) return;
        if (world.GetBlock(x, y, z) == BlockType.Chest && !UnlockDungeonVault(c, pos)) return;
        int[] counts = GetOrSeedChest(pos);
        // Direction picks which array is drained; both are the live arrays, so the arithmetic
        // below mutates the chest and the inventory directly.
        int[] source = fromChest ? counts : c.Inventory;
        int[] destination = fromChest ? c.Inventory : counts;
        // The amount is the smallest of the request, the source's stock, and the room in the
        // destination. Room is up to int.MaxValue for the inventory, MergeSpace of the existing
        // stack when merging only, and otherwise SpaceFor across the whole chest. For example, a
        // request of 10 with 6 in the source and room for 4 moves 4.
        int amount = source == null || destination == null || index >= source.Length || index >= destination.Length ? 0 :
            Math.Min(requestedCount, Math.Min(source[index], fromChest ? int.MaxValue - destination[index] :
                mergeOnly ? ChestStorage.MergeSpace(destination[index]) : ChestStorage.SpaceFor(counts, index)));
        // A zero or negative request, or no stock or room, lands here; both views are resent with
        // a moved count of 0 so the client matches the server.
        if (amount <= 0) { SendInventory(c); SendChest(c, pos, counts, 0); return; }
        source[index] -= amount; destination[index] += amount;
        SendInventory(c); SendChest(c, pos, counts, amount);
        // Other watchers receive the new counts; the mover is excluded because it has just
        // received them.
        BroadcastChestSnapshot(pos, counts, c);
    }

    // Opening a dungeon vault whose contents have not been created yet costs one dungeon key
    // from the player's inventory; once opened it stays open.
    bool UnlockDungeonVault(Conn c, Vector3i pos)
    {
        // Non-vault chests, and vaults whose counts already exist, pass freely. This is how an
        // opened vault stays open: GetOrSeedChest stores the entry right after this returns true.
        if (!world.IsDungeonVaultChest(pos.X, pos.Y, pos.Z) || chests.ContainsKey(pos)) return true;
        const int key = (int)ItemType.DungeonKey;
        // No game mode is exempt; creative players also need a key.
        if (key >= c.Inventory.Length || c.Inventory[key] <= 0)
        {
            SendServerMsg(c, "The dungeon vault is locked. Defeat its captain to obtain a key.");
            return false;
        }
        c.Inventory[key]--;
        SendInventory(c);
        return true;
    }

    /// <summary>
    /// Shared gate for opening, moving and watching: the player must be joined, alive, not
    /// spectating, and within 7 blocks of the centre of a storage block.
    /// </summary>
    bool CanUseChest(Conn c, int x, int y, int z)
    {
        if (!c.Joined || !c.Alive || c.Mode == (int)GameMode.Spectator) return false;
        if (!Blocks.IsStorage(world.GetBlock(x, y, z))) return false;
        const float maxReach = 7f;
        // Measured to the block centre; for example, standing exactly at corner (x,y,z) is about
        // 0.87 blocks away.
        return Vector3.Distance(c.Pos, new Vector3(x + 0.5f, y + 0.5f, z + 0.5f)) <= maxReach;
    }

    /// <summary>
    /// Frames the position and contents; the moved count is appended only when given, and snapshots
    /// pass -1, which sets them apart from the mover's own count.
    /// </summary>
    void SendChest(Conn c, Vector3i pos, int[] counts, int? moved = null) => Send(c, Net.Frame(w =>
    {
        w.Write(Net.ChestData);
        w.Write(pos.X); w.Write(pos.Y); w.Write(pos.Z);
        PlayerResourceCodec.WriteInventory(w, counts, 361);
        if (moved.HasValue) w.Write(moved.Value);
    }));

    // Keep a watched chest coherent without broadcasting its loot. Only players
    // still using THIS chest receive the snapshot, preserving the normal
    // seven-block privacy rule for every unopened chest.
    void BroadcastChestSnapshot(Vector3i pos, int[] counts, Conn? except = null)
    {
        foreach (Conn other in conns.Values)
        {
            // Each receiver must watch this position directly or as a neighbour and must still
            // pass the reach and shop-access checks at send time.
            if (other == except ||
                (other.LiveChest != pos && other.LiveChestNeighbor != pos) ||
                !CanUseChest(other, pos.X, pos.Y, pos.Z) ||
                !CanAccessShopStock(other, pos)) continue;
            SendChest(other, pos, counts, Net.ChestSnapshot);
        }
    }

    void OnShootArrow(Conn c, Vector3 origin, Vector3 dir, float charge)
    {
        if (!c.Joined || c.Mode == (int)GameMode.Spectator || c.Inventory == null) return;
        // Uses the shared NextAttackTime, so a recent melee or mob interaction also delays the
        // bow.
        if (totalSeconds < c.NextAttackTime) return;
        // The arrow leaves from the client's reported bow position, which must lie within
        // four blocks of the player.
        if (!(Vector3.DistanceSquared(origin, c.Pos) <= 16f)) return;
        // Arrows are required in every mode, including creative.
        if (c.Inventory[(int)ItemType.Arrow] <= 0)
        {
            SendServerMsg(c, "No arrows.");
            return;
        }
        c.Inventory[(int)ItemType.Arrow]--;
        c.NextAttackTime = totalSeconds + 0.8; // bow can't be spammed
        SendInventory(c);
        // A near-zero or non-finite direction cannot be normalized, so no arrow spawns.
        if (dir.LengthSquared() < 1e-6f || !float.IsFinite(dir.LengthSquared())) return;
        // The shot is only audible when the direction is finite.
        bool originNearby = float.IsFinite(dir.LengthSquared());
        dir = Vector3.Normalize(dir);
        // Charge is clamped to 0..1 before it scales speed and damage through BowSpeed and
        // BowDamage.
        charge = Math.Clamp(charge, 0f, Items.BowMaxDraw);
        SpawnPlayerArrow(c, origin, dir * Items.BowSpeed(charge), Items.BowDamage(charge), originNearby);
    }

    void OnShootGliderArrow(Conn c)
    {
        if (!c.Joined || c.Vehicle != Vehicle.Glider || c.Mode == (int)GameMode.Spectator ||
            c.Inventory == null || totalSeconds < c.NextAttackTime || c.Inventory[(int)ItemType.Arrow] <= 0 ||
            !float.IsFinite(c.Yaw) || !float.IsFinite(c.Pitch)) return;
        // Rotates +Z by the negated pitch about X and then by yaw about Y; for example, yaw 0 and
        // pitch 0 shoot along +Z.
        Vector3 direction = Vector3.Transform(Vector3.UnitZ,
            Matrix4x4.CreateRotationX(-c.Pitch) * Matrix4x4.CreateRotationY(c.Yaw));
        // Glider shots use a 0.2s cooldown, a fixed speed of 64 and damage of 3, and are always
        // audible and flagged as glider shots.
        c.NextAttackTime = totalSeconds + GliderWeapons.FireInterval; c.Inventory[(int)ItemType.Arrow]--; SendInventory(c);
        Vector3 origin = c.Pos + Vector3.UnitY * 0.35f;
        SpawnPlayerArrow(c, origin, direction * 64f, 3, true, true);
    }

    void SpawnPlayerArrow(Conn c, Vector3 origin, Vector3 velocity, int damage, bool audible, bool gliderShot = false)
    {
        // Player arrows take descending ids from nextPlayerArrowId and live at most three seconds.
        playerArrows[nextPlayerArrowId] = new() { Id = nextPlayerArrowId, Owner = c, Pos = origin,
            Vel = velocity, Damage = damage, DieAt = totalSeconds + 3, Audible = audible, GliderShot = gliderShot };
        nextPlayerArrowId--;
        if (audible) BroadcastArrowSound(origin, false);
    }

    void BroadcastArrowSound(Vector3 position, bool impact)
    {
        // The frame is built at the first listener within 24 blocks and reused for the rest, so
        // nothing is built when nobody is in range.
        byte[]? frame = null;
        foreach (Conn other in conns.Values)
        {
            if (!other.Alive || !other.Joined || Vector3.DistanceSquared(other.Pos, position) >= 24f * 24f) continue;
            frame ??= Net.Frame(w => { w.Write(Net.ArrowSound); w.Write(impact);
                w.Write(position.X); w.Write(position.Y); w.Write(position.Z); });
            Send(other, frame);
        }
    }

    /// <summary>
    /// Packs the block and its fluid state into the single value the fishing code samples.
    /// </summary>
    ushort SampleFishingBlock(int x, int y, int z) => FluidState.Pack(
        world.GetBlock(x, y, z), world.GetFluidState(x, y, z));

    /// <summary>
    /// The player must be alive, joined, not in a vehicle, not sleeping and not spectating, must
    /// hold a rod, and outside creative must own one.
    /// </summary>
    static bool CanFish(Conn c) => c.Joined && c.Alive && c.Health > 0 && c.Vehicle == 0 &&
        c.SleepPose == null && c.Mode != (int)GameMode.Spectator && c.Held == ItemType.FishingRod &&
        c.Inventory != null && (c.Mode == (int)GameMode.Creative || c.Inventory[(int)ItemType.FishingRod] > 0);

    void OnFishingAction(Conn c, bool cancel)
    {
        // Cancel always clears the cast and bypasses the throttle.
        if (cancel) { c.Fishing = null; return; }
        // Holding the button sends repeated actions; 0.25s between them rejects per-frame
        // spam while keeping recasts responsive.
        if (!CanFish(c) || totalSeconds < c.NextFishingAction) return;
        c.NextFishingAction = totalSeconds + 0.25;
        // The origin is eye height, 1.62 above the feet, and is recomputed on each action so the
        // cast's validity follows the player.
        Vector3 origin = c.Pos + Vector3.UnitY * 1.62f;
        // With a cast out, the action reels: an invalid cast becomes Cancelled, AlreadyOut gets no
        // reply, and events that end the cast clear it.
        if (c.Fishing != null)
        {
            FishingCast active = c.Fishing;
            FishingEvent fishingEvent = active.IsValid(origin, SampleFishingBlock)
                ? active.Reel(origin, totalSeconds, SampleFishingBlock) : FishingEvent.Cancelled;
            if (fishingEvent == FishingEvent.None) return;
            if (FishingCast.EndsCast(fishingEvent)) c.Fishing = null;
            if (fishingEvent == FishingEvent.Caught)
            {
                // A landed catch always gives one cooked route fish, capped at int.MaxValue.
                const int loot = (int)ItemType.CookedRiverFish;
                if (c.Inventory[loot] < int.MaxValue) c.Inventory[loot]++;
                SendInventory(c);
            }
            SendFishingUpdate(c, fishingEvent, active.Position);
            return;
        }
        // Builds a unit direction from yaw and pitch; for example, yaw 0 and pitch 0 give (0,0,1).
        Vector3 dir = new((float)(Math.Cos(c.Pitch) * Math.Sin(c.Yaw)),
            (float)Math.Sin(c.Pitch), (float)(Math.Cos(c.Pitch) * Math.Cos(c.Yaw)));
        // The cast takes two random draws from rng; a null result means a miss.
        c.Fishing = FishingCast.TryCast(origin, dir, SampleFishingBlock, totalSeconds,
            rng.NextDouble(), rng.Next());
        if (c.Fishing == null) { SendFishingUpdate(c, FishingEvent.Dry, default); return; }
        SendFishingUpdate(c, FishingEvent.Cast, c.Fishing.Position);
    }

    // Advances every active cast, cancelling those whose player can no longer fish or whose
    // cast is no longer valid.
    void TickFishing()
    {
        foreach (Conn c in conns.Values)
        {
            if (c.Fishing == null) continue;
            FishingCast cast = c.Fishing;
            Vector3 origin = c.Pos + Vector3.UnitY * 1.62f;
            // Uses the same origin and validity rules as OnFishingAction, so switching items or
            // losing the ability to fish cancels the cast on the next tick.
            FishingEvent fishingEvent = CanFish(c) && cast.IsValid(origin, SampleFishingBlock)
                ? cast.Tick(origin, totalSeconds, SampleFishingBlock) : FishingEvent.Cancelled;
            if (fishingEvent == FishingEvent.None) continue;
            if (FishingCast.EndsCast(fishingEvent)) c.Fishing = null;
            SendFishingUpdate(c, fishingEvent, cast.Position);
        }
    }

    /// <summary>
    /// The point defaults to zero, as it does for a miss.
    /// </summary>
    void SendFishingUpdate(Conn c, FishingEvent update, Vector3 point = default) =>
        Send(c, Net.Frame(w => { w.Write(Net.FishingUpdate); w.Write((byte)update);
            w.Write(point.X); w.Write(point.Y); w.Write(point.Z); }));

    void OnEatFood(Conn c, ItemType item)
    {
        if (!c.Joined || c.Inventory == null || !Items.IsFood(item)) return;
        int food = (int)item;
        // The item id indexes the inventory; out-of-range ids and empty stacks are ignored.
        if (food <= 0 || food >= c.Inventory.Length || c.Inventory[food] <= 0) return;
        // Only accept eating when it would actually help — saves a wasted bite.
        if (c.Hunger >= 40 && c.Health >= 40) return;
        c.Inventory[food]--;
        // Hunger and health both cap at 40, and health gains a third of the food value, at least
        // 1; for example, a food value of 7 adds 7 hunger and 2 health.
        c.Hunger = Math.Min(40, c.Hunger + Items.FoodValue(item));
        c.Health = Math.Min(40, c.Health + Math.Max(1, Items.FoodValue(item) / 3));
        // Copies the new hunger to Idn when there is one.
        if (c.Idn != null) c.Idn.Hunger = c.Hunger;
        SendInventory(c); SendHealth(c); SendHunger(c);
        Send(c, Net.Frame(w => { w.Write(Net.FoodEaten); w.Write((ushort)item); }));
    }

    // Picks the live mob nearest along the ray. Hitboxes are coarse (width/height
    // per species), which keeps combat generous — good enough for friendly play.
    int PickMobTarget(Vector3 origin, Vector3 dir, float reach)
    {
        // bestDist starts at reach, so each closer hit narrows the search; -1 means no mob was
        // hit.
        int best = -1;
        float bestDist = reach;
        foreach (Mob mob in mobs.Mobs.Values)
        {
            if (mob.Health <= 0) continue;
            MobManager.TargetDimensions(mob.Species, out float halfW, out float height);
            // The box stands on the mob's position, extending half-width in X and Z and height
            // upward.
            var min = new Vector3(mob.Pos.X - halfW, mob.Pos.Y, mob.Pos.Z - halfW);
            var max = new Vector3(mob.Pos.X + halfW, mob.Pos.Y + height, mob.Pos.Z + halfW);
            if (RayAabb(origin, dir, min, max, reach, out float t) && t < bestDist)
            {
                bestDist = t;
                best = mob.Id;
            }
        }
        return best;
    }

    // Nearest other joined, alive player along the ray within reach, excluding the shooter
    // and players in creative or spectator mode.
    Conn? PickPlayerTarget(Conn shooter, Vector3 origin, Vector3 dir, float reach)
    {
        Conn? best = null;
        float bestDist = reach;
        foreach (Conn other in conns.Values)
        {
            if (!other.Alive || !other.Joined || other == shooter || other.Mode == (int)GameMode.Creative || other.Mode == (int)GameMode.Spectator) continue;
            // Players use a fixed 0.7-wide, 1.9-tall box standing on their feet.
            var min = new Vector3(other.Pos.X - 0.35f, other.Pos.Y, other.Pos.Z - 0.35f);
            var max = new Vector3(other.Pos.X + 0.35f, other.Pos.Y + 1.9f, other.Pos.Z + 0.35f);
            if (RayAabb(origin, dir, min, max, reach, out float t) && t < bestDist)
            {
                bestDist = t;
                best = other;
            }
        }
        return best;
    }

    // Slab ray against one AABB. Returns true with the entry distance t.
    static bool RayAabb(Vector3 o, Vector3 d, Vector3 min, Vector3 max, float maxDist, out float t)
    {
        t = 0f;
        // tmin and tmax hold the ray interval inside every slab tested so far, starting at 0 to
        // maxDist.
        float tmin = 0f, tmax = maxDist;
        bool Slab(float o1, float d1, float mn, float mx)
        {
            // A ray parallel to a slab hits only if its origin lies between the two planes, and it
            // leaves the interval unchanged.
            if (MathF.Abs(d1) < 1e-6f) return o1 >= mn && o1 <= mx;
            float inv = 1f / d1;
            float t1 = (mn - o1) * inv, t2 = (mx - o1) * inv;
            // Swaps so that t1 is the entry plane and t2 the exit, whatever the direction's sign.
            if (t1 > t2) (t1, t2) = (t2, t1);
            tmin = MathF.Max(tmin, t1);
            tmax = MathF.Min(tmax, t2);
            return tmin <= tmax;
        }
        // The first slab that leaves an empty interval ends the test.
        if (!Slab(o.X, d.X, min.X, max.X) || !Slab(o.Y, d.Y, min.Y, max.Y) || !Slab(o.Z, d.Z, min.Z, max.Z))
            return false;
        // The entry distance is tmin, which is 0 when the origin starts inside the box, measured
        // in multiples of d. For example, origin 0, unit direction +X and a box from x 2 to 3 give
        // t = 2.
        t = tmin;
        return t >= 0f && t <= maxDist;
    }

    // A living, joined session whose owner id matches, or null when there is none.
    Conn? FindByOwner(int ownerId)
    {
        // Returns the first match in conns enumeration order.
        foreach (Conn other in conns.Values)
            if (other.Alive && other.Joined && other.OwnerId == ownerId) return other;
        return null;
    }

}
