/*
 * Resolves player-versus-player swings, all player damage, death and respawn, loot piles, breath,
 * fire, hunger and regeneration ticks, chat, and plugin-to-client messages. Swings go from
 * OnAttack to Hurt, and Hurt calls Kill when health reaches zero. Drowning, fire, lava and hunger
 * also go through Hurt, so every hit meets the shield, armour, plugin and death checks in one
 * place. Loot piles share the drops list and take their ids from nextDropId. Every new or changed
 * pile is broadcast as a full pile frame, and every removed pile as a remove frame. PickupDrops
 * ages piles, lets water move them and hands items to nearby players.
 */
using System.Numerics;
using Alritix.PluginApi;

namespace Alritix;

public partial class NetServer : IPluginNpcHost
{
    /// <summary>
    /// Every guard returns without replying, so a rejected swing changes nothing and sends nothing.
    /// LastAttackTime moves only after BeginAttack accepts the swing, so refused swings don't reset
    /// the timing that CombatHit reads.
    /// </summary>
    void OnAttack(Conn c, int targetId, ItemType held, CombatMove move)
    {
        if (!c.Joined || c.Mode == (byte)GameMode.Spectator) return;
        if (!config.GameRules.Pvp) return;
        Conn? t = FindByOwner(targetId);
        if (t is null || t == c) return; // self-targeting rejected
        // Creative and spectator targets are immune: attacks pass through them.
        if (t.Mode == (byte)GameMode.Creative || t.Mode == (byte)GameMode.Spectator) return;
        float reach = Items.AttackReach(held);
        if (Vector3.Distance(c.Pos, t.Pos) > reach + 0.5f) return; // anti-cheat reach check
        // Plugins can cancel PvP (safe zones, arenas, war mode, ...).
        if (plugins.PlayerAttack(ToPluginPlayer(c), ToPluginPlayer(t), (ushort)held).Cancelled) return;

        // BeginAttack can refuse the swing outright, and it supplies the miss penalty that is fed
        // into the damage roll.
        if (!BeginAttack(c, held, move, out int missPenalty)) return;
        // The time since the attacker's previous accepted swing goes into CombatHit, so the
        // spacing of swings changes the damage.
        int damage = Items.CombatHit(held, totalSeconds - c.LastAttackTime, move, missPenalty).Dmg;
        c.LastAttackTime = totalSeconds;
        // A swing into a raised front shield moves LastAttackTime back by 30% of the held item's
        // cooldown. With a 1.0 s cooldown the next swing sees a gap 0.3 s longer than real time.
        if (IsFrontalBlock(t, c.Pos))
            c.LastAttackTime -= Items.AttackCooldown(held) * 0.3f;
        Hurt(t, damage, c.Name, c.Pos, c);
    }

    /// <summary>
    /// Counts as a block only when the defender is blocking with a shield in armour slot 4 and the
    /// source lies in front on the horizontal plane. A dot product of at least 0.35 allows roughly
    /// 69.5 degrees either side of facing. A source less than 0.01 blocks away horizontally always
    /// counts as blocked.
    /// </summary>
    static bool IsFrontalBlock(Conn defender, Vector3 source)
    {
        if (!defender.Blocking || defender.Armor is null || defender.Armor.Length <= 4 ||
            defender.Armor[4] != ItemType.Shield) return false;
        Vector3 toSource = new Vector3(source.X - defender.Pos.X, 0, source.Z - defender.Pos.Z);
        if (toSource.LengthSquared() < 0.0001f) return true;
        toSource /= (float)Math.Sqrt(toSource.LengthSquared());
        // Sine gives X and cosine gives Z, so yaw 0 faces +Z and yaw π/2 faces +X.
        Vector3 face = new((float)Math.Sin(defender.Yaw), 0, (float)Math.Cos(defender.Yaw));
        return Vector3.Dot(face, toSource) >= 0.35f;
    }

    /// <summary>
    /// Steps run in this order: shield, armour, plugin hook, armour wear, health, death, knockback.
    /// Only hits with a source position can meet the shield, so drowning, fire and hunger damage
    /// never do.
    /// </summary>
    void Hurt(Conn c, int amount, string attacker, Vector3? source = null,
        Conn? attackingPlayer = null, bool ignoreArmor = false, bool mobAttack = false,
        Vector3? projectileVelocity = null)
    {
        if (!c.Joined || amount <= 0) return;
        if (c.Mode == (byte)GameMode.Creative || c.Mode == (byte)GameMode.Spectator) return;
        bool blockedHit = source.HasValue && IsFrontalBlock(c, source.Value);
        float perfectWindow = Items.ParryWindowSeconds;
        if (blockedHit)
        {
            // A hit within 0.18 s of raising the shield is a parry. It costs 5.6 stamina instead
            // of 16 and cancels all damage.
            bool parried = totalSeconds - c.BlockRaisedTime <= perfectWindow;
            // When stamina can't be paid, the shield drops and the hit is treated as unblocked,
            // which also allows knockback.
            if (!SpendStamina(c, parried ? 5.6f : Items.BlockStaminaCost))
            {
                blockedHit = false;
                c.Blocking = false;
                SendCombatState(c, 2);
            }
            else
            {
                // A normal block scales damage by one minus the shield's reduction. A parry also
                // holds the attacking player's next attack until at least 0.65 s from now.
                amount = parried ? 0 :
                    (int)Math.Round(amount * (1f - Items.BlockReduction(ItemType.Shield)));
                if (parried && attackingPlayer is not null)
                    attackingPlayer.NextAttackTime = Math.Max(attackingPlayer.NextAttackTime,
                        totalSeconds + 0.65);
                SendCombatState(c, parried ? (byte)1 : (byte)3);
            }
        }
        // Holds the damage after the shield but before armour. A parried hit leaves it at 0, so
        // parries cause no armour wear.
        int blockedDamage = amount;
        float reduction = 0;
        if (!ignoreArmor && c.Armor is not null)
            foreach (ItemType a in c.Armor) reduction += Items.Defense(a);
        // Defence from every worn piece is summed and capped at 0.8. Math.Round rounds halves to
        // even: 5 damage at 0.5 gives 2.5, which becomes 2, and 10 damage at a summed 1.2 is
        // capped to 0.8 and gives 2.
        amount = (int)Math.Round(amount * (1f - Math.Min(0.8f, reduction)));
        if (amount > 0)
        {
            // Plugins see only damage that survived armour. A cancel or a non-positive replacement
            // ends the hit here, before any armour wear is applied.
            PlayerDamageEventArgs args = plugins.PlayerDamage(ToPluginPlayer(c), amount, attacker);
            if (args.Cancelled || args.Damage <= 0) return;
            amount = args.Damage;
        }

        bool armorWorn = false;
        // Armour wears only from hits that have a source or come from a mob, that got past the
        // shield, and that don't ignore armour. The armour set is resent only when a piece
        // changed, while wear values are resent whenever WearArmor reports true.
        if (blockedDamage > 0 && !ignoreArmor && (source.HasValue || mobAttack) &&
            c.Armor is not null && Items.WearArmor(c.Armor, c.Idn!.ArmorWear, out armorWorn))
        {
            if (armorWorn) SendArmor(c);
            SendArmorWear(c);
        }
        // Damage rounded down to zero ends here, so it neither wakes the player nor resets
        // regeneration.
        if (amount <= 0) return;

        WakeFromBed(c, "You woke up after taking damage.");
        c.Health = Math.Max(0, c.Health - amount);
        // Setting RegenTimer to zero makes Regen start its 2 s countdown again after any damage.
        c.RegenTimer = 0;
        SendHealth(c);
        // Kill runs before knockback, so a killed player never receives an impulse.
        if (c.Health <= 0) { Kill(c, attacker); return; }
        // Knockback: project onto the XZ plane and blend some horizontal push with an
        // upward pop.
        if (!blockedHit && attackingPlayer is not null)
            SendPlayerKnockback(c, attackingPlayer,
                projectileVelocity ?? c.Pos - attackingPlayer.Pos);
    }

    /// <summary>
    /// The direction is flattened to the horizontal plane. When it is zero, the attacker's facing
    /// is used instead. Direction (3,5,4) becomes (3,0,4), normalises to (0.6,0,0.8), and gives an
    /// impulse of (4.2,3.5,5.6).
    /// </summary>
    void SendPlayerKnockback(Conn target, Conn attacker, Vector3 direction)
    {
        direction.Y = 0;
        if (direction.LengthSquared() < 0.0001f)
            direction = new Vector3(MathF.Sin(attacker.Yaw), 0, MathF.Cos(attacker.Yaw));
        Vector3 impulse = Vector3.Normalize(direction) * 7.0f + new Vector3(0, 3.5f, 0);
        Send(target, Net.Frame(w => {
            w.Write(Net.PlayerKnockback); w.Write(impulse.X); w.Write(impulse.Y); w.Write(impulse.Z);
        }));
    }

    /// <summary>
    /// Unless a plugin vetoes the death, the player leaves fishing, passengers, boats and gliders,
    /// gives up their items unless keep-inventory is on, and gets full vitals. The respawn point is
    /// then chosen in order: bed, claimed chunk, world spawn, home chunk.
    /// </summary>
    void Kill(Conn c, string attacker)
    {
        CancellablePluginEvent deathAllowance = plugins.PlayerDeath(ToPluginPlayer(c), attacker);
        if (deathAllowance.Cancelled)
        {
            // Hurt may already have clamped health to 0, so a vetoed death raises it back to at
            // least 1.
            c.Health = Math.Max(1, c.Health);
            SendHealth(c);
            return;
        }
        c.Fishing = null;
        ReleaseEaglePassenger(c);
        ReleaseBoat(c);
        if (c.Vehicle == 3)
            CrashScoutGlider(c);
        bool keepInventory = config.GameRules.KeepInventory;
        // Armour is moved into the inventory counts, which are indexed by item id, so DropLoot's
        // single pass carries it into the death pile.
        if (!keepInventory && c.Armor is not null)
            for (int slot = 0; slot < c.Armor.Length; slot++)
            {
                if ((ushort)c.Armor[slot] != 0) c.Inventory[(ushort)c.Armor[slot]]++;
                c.Armor[slot] = ItemType.None;
            }
        // DropLoot zeroes the counts it takes. With entity drops off, those counts stay in the
        // inventory even though the armour slots were emptied.
        if (!keepInventory) { DropLoot(c.Pos, c.Inventory); Array.Clear(c.Idn!.ArmorWear, 0, c.Idn.ArmorWear.Length); SendArmorWear(c); }
        SendInventory(c); SendArmor(c);
        // 40 matches the health cap that Regen stops at.
        c.Health = 40; c.Hunger = 40; c.Stamina = Items.MaxStamina;
        c.Breath?.Restore(20f); c.ContactHazard.Reset();
        c.Blocking = false;
        if (c.Idn is not null) c.Idn.Hunger = c.Hunger;
        c.Sieging = false;

        string? bedMessage = null;
        bool bedRespawned = false;
        bool remote = false;
        // A missing bed is forgotten for good. An obstructed bed is kept, so the next death tries
        // it again.
        if (c.Idn?.RespawnBed is { } bed)
        {
            if (!HasIntactBed(bed))
            {
                c.Idn.RespawnBed = null;
                bedMessage = "Your respawn bed is missing. You returned to the default spawn.";
            }
            else if (TryFindBedSpawn(bed, out Vector3i spawn))
            {
                c.Pos = BedSpawnPosition(spawn);
                bedRespawned = true;
                bedMessage = "Respawned beside your bed at " + BedSpawnCoordinates(spawn) + ".";
            }
            else
            {
                bedMessage = "Your respawn bed is obstructed. You returned to the default spawn.";
            }
        }
        if (!bedRespawned)
        {
            int rcx, rcz;
            // With chunk claims on, the player lands in an unclaimed chunk 5 to 9 chunks from
            // home, which is then claimed for them. Remote adds the stranded wording to the death
            // message.
            if (config.ChunkClaims) { (rcx, rcz) = RespawnChunk(c.HomeCX, c.HomeCZ); remote = true; }
            else if (world.HasWorldSpawn)
            {
                var spawn = world.ChunkOf(world.WorldSpawn.X, world.WorldSpawn.Z);
                rcx = spawn.Cx; rcz = spawn.Cz;
            }
            else { rcx = c.HomeCX; rcz = c.HomeCZ; }
            EnsureChunkLoaded(rcx, rcz);
            if (remote && !world.TryGetOwner(rcx, rcz, out _))
            {
                world.SetOwner(rcx, rcz, c.OwnerId);
                BroadcastOwner(rcx, rcz, c.OwnerId, false);
            }
            // This is the middle block of the chunk. Chunk (2,-1) gives block (40,-8) and position
            // (40.5, surface height, -7.5).
            int x = rcx * 16 + 8, z = rcz * 16 + 8;
            c.Pos = new Vector3(x + 0.5f, world.GetSurfaceHeight(x, z), z + 0.5f);
            // Without claims, the spawn chunk loaded above is used only for the load. The final
            // position is a random spot within the spawn radius, and its chunk is loaded below.
            if (!config.ChunkClaims && world.HasWorldSpawn)
                c.Pos = SpawnNearWorldSpawn();
        }
        c.Seated = false;
        if (c.Idn is not null)
        {
            // The respawn position is copied into Idn so that it is the position kept for this
            // player.
            c.Idn.HasPos = true;
            c.Idn.PosX = c.Pos.X; c.Idn.PosY = c.Pos.Y; c.Idn.PosZ = c.Pos.Z;
        }

        // Announce the respawn to everyone (others draw/move the body at once) and bump
        // the sequence so the owner teleports instead of interpolating their own body.
        c.RespawnSequence++;
        // Make sure the respawn surface is loaded before the body appears (it was freshly
        // generated, not sent, so without this the player falls through unsent terrain).
        var rc = world.ChunkOf((int)MathF.Floor(c.Pos.X), (int)MathF.Floor(c.Pos.Z));
        // The chunk is sent only if c.Sent didn't already hold it, because Add returns false for a
        // duplicate.
        Chunk? resident = LoadResidentChunk(rc.Cx, rc.Cz);
        if (resident is not null && c.Sent.Add((rc.Cx, rc.Cz))) SendChunk(c, resident);
        // Every client receives the new position together with the bumped sequence number.
        Broadcast(Net.Frame(w => {
            w.Write(Net.Death); w.Write(c.OwnerId); w.Write(c.Pos.X); w.Write(c.Pos.Y);
            w.Write(c.Pos.Z); w.Write(c.RespawnSequence);
        }));
        if (bedMessage is not null) Send(c, Net.Frame(w => { w.Write(Net.ChatMsg); w.Write(bedMessage); }));
        SendHealth(c); SendHunger(c); SendCombatState(c, 0); // the new life starts calm
        // Only the attacker "the world" gives a plain "died". Every other attacker name, including
        // "drowning", "fire", "lava" and "hunger", gives the "was slain by" form.
        string msg = attacker == "the world" ? $"{c.Name} died" : $"{c.Name} was slain by {attacker}";
        msg += remote ? " and was stranded far away." : ".";
        if (config.GameRules.ShowDeathMessages)
            Broadcast(Net.Frame(w => { w.Write(Net.ChatMsg); w.Write(msg); }));
        // The console line is written even when death messages are turned off for players.
        Console.WriteLine($"[death] {msg}");
    }

    /// <summary>
    /// Moves every positive count into one pile and zeroes it in the source array. An all-empty
    /// array adds no pile, but an id has already been taken from nextDropId.
    /// </summary>
    void DropLoot(Vector3 pos, int[]? inv)
    {
        if (!config.GameRules.DoEntityDrops) return;
        if (inv is null) return;
        var pile = new DropPile { Id = nextDropId++, Pos = pos };
        bool any = false;
        for (int i = 0; i < inv.Length; i++)
        {
            int cnt = inv[i];
            if (cnt <= 0) continue;
            pile.Counts[i] = cnt;
            inv[i] = 0;
            any = true;
        }
        if (!any) return;
        drops.Add(pile);
        Broadcast(PileFrame(pile));
    }

    /// <summary>
    /// The chest entry is removed in every case. An unknown or empty chest produces no pile, and
    /// copying stops at the shorter of the two arrays. Unlike the other drop methods, this one
    /// doesn't check the entity-drops rule.
    /// </summary>
    void DropChestContents(Vector3i pos)
    {
        if (!chests.TryGetValue(pos, out var chest) || IsEmpty(chest)) { chests.Remove(pos); return; }
        var pile = new DropPile
        {
            Id = nextDropId++,
            Pos = new Vector3(pos.X + 0.5f, pos.Y + 0.5f, pos.Z + 0.5f)
        };
        for (int i = 0; i < chest.Length && i < pile.Counts.Length; i++)
            pile.Counts[i] = chest[i];
        chests.Remove(pos);
        drops.Add(pile);
        Broadcast(PileFrame(pile));
    }

    /// <summary>Drop a mob's loot set slightly above a world position.</summary>
    void SpawnMobDrops(Vector3 pos, (ItemType Item, int Count)[] loot) =>
        SpawnMobLootPile(pos + new Vector3(0, 0.4f, 0), loot);

    /// <summary>
    /// Wraps a single item and count as a one-entry loot set and places it exactly at pos, without
    /// a height offset.
    /// </summary>
    void SpawnReleasedMobLoot(Vector3 pos, ItemType item, int count) =>
        SpawnMobLootPile(pos, new[] { (item, count) });

    /// <summary>
    /// Repeated item ids add their counts together. Id 0, ids beyond the pile's array and
    /// non-positive counts are skipped, and a set that adds nothing creates no pile.
    /// </summary>
    void SpawnMobLootPile(Vector3 pos, (ItemType Item, int Count)[] loot)
    {
        if (!config.GameRules.DoEntityDrops) return;
        if (loot is null || loot.Length == 0) return;
        var pile = new DropPile { Id = nextDropId++, Pos = pos, SpawnDay = gameDay };
        bool any = false;
        foreach ((ItemType type, int count) in loot)
        {
            int id = (ushort)type;
            if (id > 0 && id < pile.Counts.Length && count > 0)
            {
                pile.Counts[id] += count;
                any = true;
            }
        }
        if (!any) return;
        drops.Add(pile);
        Broadcast(PileFrame(pile));
    }

    /// <summary>
    /// Copies the salvage counts as they stand. A null or empty salvage creates no pile.
    /// </summary>
    void SpawnMobExplosionSalvage(MobExplosionSalvage salvage)
    {
        if (!config.GameRules.DoEntityDrops) return;
        if (salvage is null || salvage.IsEmpty()) return;
        var pile = new DropPile { Id = nextDropId++, Pos = salvage.Pos, SpawnDay = gameDay };
        for (int i = 0; i < salvage.Counts.Length && i < pile.Counts.Length; i++)
            pile.Counts[i] = salvage.Counts[i];
        drops.Add(pile);
        Broadcast(PileFrame(pile));
    }

    /// <summary>Broadcast the drop piles that creature ticks changed or removed.</summary>
    void SyncChangedDropPiles()
    {
        // Each drained id is handled once. A pile that still exists is resent in full, and an id
        // with no pile left becomes a remove frame.
        foreach (int id in mobs.DrainChangedDropPileIds())
        {
            DropPile? pile = drops.Find(p => p.Id == id);
            if (pile is not null) Broadcast(PileFrame(pile));
            else Broadcast(Net.Frame(w => { w.Write(Net.RemovePile); w.Write(id); }));
        }
    }

    /// <summary>Drop up to <paramref name="wanted"/> of <paramref name="item"/> from the
    /// sender's inventory as a claimable loot pile. The actual count removed is reported
    /// back to the client.</summary>
    void OnThrowItem(Conn c, int request, ItemType item, int wanted)
    {
        // Accepted falls to 0 when any check fails, and is otherwise capped at what the player
        // holds. The reply always carries the request number, so the client can match it even when
        // nothing was thrown.
        int id = (ushort)item;
        int accepted = 0;
        if (c.Joined && c.Alive && c.Inventory is not null &&
            config.GameRules.DoEntityDrops &&
            (GameMode)c.Mode is GameMode.Survival or GameMode.Adventure &&
            id > 0 && id < c.Inventory.Length && wanted > 0)
            accepted = Math.Min(wanted, c.Inventory[id]);
        if (accepted > 0)
        {
            // The thrower can't pick the pile back up for 2 s. Other players can take it at once.
            var pile = new DropPile
            {
                Id = nextDropId++, Pos = ArrowLootPosition(c.Pos), SpawnDay = gameDay,
                ThrowerId = c.OwnerId, ThrowerPickupAfter = totalSeconds + 2.0
            };
            c.Inventory[id] -= accepted;
            pile.Counts[id] = accepted;
            drops.Add(pile);
            Broadcast(PileFrame(pile));
        }
        Send(c, Net.Frame(w => { w.Write(Net.ThrowItemResult); w.Write(request); w.Write(accepted); }));
        if (accepted > 0) SendInventory(c);
    }

    /// <summary>
    /// Mining loot is held for 0.8 s for every player. When MiningYield returns nothing, no pile is
    /// made.
    /// </summary>
    void SpawnMiningLoot(int x, int y, int z, BlockType block)
    {
        int[] counts = LootPickup.MiningYield(block, rng, true);
        if (IsEmpty(counts)) return;
        var pile = new DropPile
        {
            Id = nextDropId++,
            Pos = LootPickup.GroundMinedLoot(x, y, z, world.GetBlock),
            SpawnDay = gameDay, PickupAfter = totalSeconds + 0.8
        };
        Array.Copy(counts, pile.Counts, counts.Length);
        drops.Add(pile);
        Broadcast(PileFrame(pile));
    }

    /// <summary>
    /// Returns an existing chest, or seeds any chest that isn't a dungeon vault. An unseeded vault
    /// chest returns null, so water collection never seeds one.
    /// </summary>
    int[]? GetCollectorChest(Vector3i key) =>
        chests.ContainsKey(key) || !world.IsDungeonVaultChest(key.X, key.Y, key.Z)
            ? GetOrSeedChest(key) : null;

    /// <summary>
    /// First pass ages piles and runs the water step, which is throttled. Second pass hands items
    /// to players. Both loops walk backwards so that RemoveAt doesn't skip the next pile.
    /// </summary>
    void PickupDrops()
    {
        if (drops.Count == 0) return;
        // Becomes true at most once every 0.35 s, and the water step runs only on those calls.
        bool noTerrainCollector = totalSeconds >= nextWaterCollection;
        if (noTerrainCollector) nextWaterCollection = totalSeconds + LootPickup.WaterStepSeconds;

        for (int i = drops.Count - 1; i >= 0; i--)
        {
            DropPile pile = drops[i];
            if (double.IsNaN(pile.SpawnDay)) pile.SpawnDay = gameDay;
            // Expiry isn't throttled. A pile spawned on day 3.2 is removed once gameDay reaches
            // 4.2.
            if (gameDay - pile.SpawnDay >= 1.0)
            {
                drops.RemoveAt(i);
                Broadcast(Net.Frame(w => { w.Write(Net.RemovePile); w.Write(pile.Id); }));
                continue;
            }
            // Piles still inside their pickup delay don't move with water. A false result from
            // StepWaterCollection means nothing changed, so nothing is broadcast.
            if (!noTerrainCollector || totalSeconds < pile.PickupAfter ||
                !LootPickup.StepWaterCollection(world, ref pile.Pos, pile.Counts,
                                                GetCollectorChest, out Vector3i? changed))
                continue;
            // When a pile fed into a chest, that chest's new contents are broadcast as well.
            if (changed is Vector3i chestPosition)
                BroadcastChestSnapshot(chestPosition, chests[chestPosition]);
            if (pile.IsEmpty())
            {
                drops.RemoveAt(i);
                Broadcast(Net.Frame(w => { w.Write(Net.RemovePile); w.Write(pile.Id); }));
            }
            else Broadcast(PileFrame(pile));
        }

        Func<int, int, int, BlockType> getBlock = world.GetBlock;
        // Players are served in conns order, so an earlier player in range takes items before
        // later players see the pile.
        foreach (Conn c in conns.Values)
        {
            if (!c.Alive || !c.Joined || c.Inventory is null ||
                c.Mode == (byte)GameMode.Spectator) continue;
            bool added = false;
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                if (!c.Alive) break; // never pick up for a player who died mid-tick
                DropPile pile = drops[i];
                if (totalSeconds < pile.PickupAfter) continue;
                if (!LootPickup.CanReach(c.Pos, pile.Pos, getBlock)) continue;
                if (pile.ThrowerId == c.OwnerId && totalSeconds < pile.ThrowerPickupAfter) continue;
                bool gotItem = false;
                // slot 0 is ItemType.None; skip it.
                for (int t = 1; t < pile.Counts.Length && t < c.Inventory.Length; t++)
                {
                    // Only the amount that fits, with 32 passed as the limit, moves across.
                    // Whatever doesn't fit stays in the pile for the next player.
                    int fit = LootPickup.AmountThatFits(c.Inventory, t, pile.Counts[t], 32);
                    if (fit <= 0) continue;
                    added = true;
                    gotItem = true;
                    c.Inventory[t] += fit;
                    pile.Counts[t] -= fit;
                }
                // When nothing fitted, the pile is unchanged and no frame goes out.
                if (!gotItem) continue;
                if (IsEmpty(pile.Counts))
                {
                    drops.RemoveAt(i);
                    Broadcast(Net.Frame(w => { w.Write(Net.RemovePile); w.Write(pile.Id); }));
                }
                else Broadcast(PileFrame(pile));
            }
            // The inventory and the collected cue are sent once per player per call, however many
            // piles were taken from.
            if (!added) continue;
            SendInventory(c);
            Send(c, Net.Frame(w => w.Write(Net.LootPickedUp)));
        }
    }

    /// <summary>
    /// The frame carries the whole pile, meaning its id, position and every count, so the same
    /// frame serves both new piles and changed ones.
    /// </summary>
    static byte[] PileFrame(DropPile p) => Net.Frame(w =>
    {
        w.Write(Net.DropPile);
        DropPileCodec.Write(w, new DropPileSnapshot(p.Id, p.Pos.X, p.Pos.Y, p.Pos.Z, p.Counts));
    });

    (int Cx, int Cz) RespawnChunk(int hx, int hz)
    {
        // Each of the 48 tries picks a random angle and a distance of 5 to 9 and rounds the result
        // to a chunk. Angle 0 with distance 7 gives (hx+7, hz).
        for (int t = 0; t < 48; t++)
        {
            double ang = rng.NextDouble() * Math.PI * 2;
            int dist = 5 + rng.Next(5);
            int cx = hx + (int)Math.Round(Math.Cos(ang) * dist), cz = hz + (int)Math.Round(Math.Sin(ang) * dist);
            if (cx == hx && cz == hz) continue;                 // never the chunk they just died in
            if (world.TryGetOwner(cx, cz, out _)) continue;     // skip claimed land
            return (cx, cz);                                     // 5-9 chunks away, unclaimed
        }
        return (hx + 6, hz);  // no unclaimed chunk found
    }

    /// <summary>
    /// Picks random offsets in a square and rejects any that fall outside the disk. With radius 3,
    /// (2,2) is kept because 8 ≤ 9, and (3,1) is rejected because 10 &gt; 9. After 24 failures the
    /// exact spawn is used.
    /// </summary>
    Vector3 SpawnNearWorldSpawn()
    {
        Vector3 spawn = world.WorldSpawn;
        int radius = Math.Max(0, config.GameRules.SpawnRadius);
        if (radius <= 0) return spawn;
        for (int attempts = 0; attempts < 24; attempts++)
        {
            int ox = rng.Next(-radius, radius + 1);
            int oz = rng.Next(-radius, radius + 1);
            if (ox * ox + oz * oz > radius * radius) continue;
            // The offset is clamped to the world border and then centred on its block at surface
            // height.
            float x = WorldBorder.Clamp(spawn.X + ox), z = WorldBorder.Clamp(spawn.Z + oz);
            int bx = (int)Math.Floor(x), bz = (int)Math.Floor(z);
            return new Vector3(bx + 0.5f, world.GetSurfaceHeight(bx, bz), bz + 0.5f);
        }
        return spawn;
    }

    /// <summary>
    /// Outside survival and adventure, breath is refilled and contact hazards are reset on every
    /// tick. Otherwise fire and lava are checked first, then drowning from eye height, which is
    /// 1.62 above the feet.
    /// </summary>
    void TickEnvironment(Conn c, float dt)
    {
        if (c.Breath is null) return;
        if ((GameMode)c.Mode is not (GameMode.Survival or GameMode.Adventure))
        {
            c.Breath.Restore(20f);
            c.ContactHazard.Reset();
        }
        else
        {
            TickContactHazard(c, dt);
            float eyeY = c.Pos.Y + 1.62f;
            int eyeX = (int)MathF.Floor(c.Pos.X);
            int eyeBlock = (int)MathF.Floor(eyeY);
            int eyeZ = (int)MathF.Floor(c.Pos.Z);
            // The eye block must be water, and the eye must be either below that block's water
            // surface or have water above it. With feet at y 10.0 the eye is at 11.62 in block 11.
            // With a surface fraction of 0.5 that test fails, so the player counts as submerged
            // only if block 12 is water.
            bool submerged = world.GetBlock(eyeX, eyeBlock, eyeZ) == BlockType.Water &&
                (eyeY < eyeBlock + world.GetFluidState(eyeX, eyeBlock, eyeZ).WaterSurfaceFraction ||
                 world.GetBlock(eyeX, eyeBlock + 1, eyeZ) == BlockType.Water);
            // When Advance returns true, drowning deals 2 damage. It has no source, so the shield
            // can't take it, and it ignores armour.
            if (c.Breath.Advance(submerged, dt))
                Hurt(c, 2, "drowning", ignoreArmor: true);
        }
        // Breath is sent only when the displayed air changes. SendBreath records the value it
        // sent, so this comparison stays in step.
        if (c.SentAir != c.Breath.DisplayAir) SendBreath(c);
    }

    void TickContactHazard(Conn c, float dt)
    {
        // With fire damage off, any accumulated hazard state is cleared, so turning the rule back
        // on doesn't resume old progress.
        if (!config.GameRules.FireDamage) { c.ContactHazard.Reset(); return; }
        int x = (int)MathF.Floor(c.Pos.X), y = (int)MathF.Floor(c.Pos.Y);
        int z = (int)MathF.Floor(c.Pos.Z);
        BlockType feet = world.GetBlock(x, y, z);
        // The body is tested as radius 0.28 and height 1.8 against lava. The feet block and the
        // block above are also passed in, and Advance reports which block caused the damage.
        bool touchingLava = LavaSurface.TouchesBody(c.Pos.X, c.Pos.Y, c.Pos.Z, 0.28f, 1.8f,
                                                    world.GetPackedBlock);
        int damage = c.ContactHazard.Advance(feet, world.GetBlock(x, y + 1, z), touchingLava, dt,
                                             40, out BlockType source);
        if (damage > 0)
            Hurt(c, damage, source == BlockType.Lava ? "lava" : "fire", ignoreArmor: true);
    }

    void SendBreath(Conn c)
    {
        c.SentAir = c.Breath!.DisplayAir;
        Send(c, Net.Frame(w => { w.Write(Net.BreathSync); w.Write(c.SentAir); }));
    }

    /// <summary>
    /// Sends only the health value, encoded through PlayerResourceCodec.
    /// </summary>
    void SendHealth(Conn c)
    {
        Send(c, Net.Frame(w =>
        {
            w.Write(Net.Health);
            PlayerResourceCodec.WriteValue(w, c.Health);
        }));
    }

    /// <summary>
    /// Sends only the hunger value, encoded the same way as health.
    /// </summary>
    void SendHunger(Conn c)
    {
        Send(c, Net.Frame(w =>
        {
            w.Write(Net.Hunger);
            PlayerResourceCodec.WriteValue(w, c.Hunger);
        }));
    }

    /// <summary>
    /// On locally persisted servers, survival and adventure players lose one hunger point
    /// every 45s; with hunger empty they take 1 damage instead. With natural regeneration
    /// on and hunger at 12 or more, health regains one point every 2s, and every second
    /// point costs one hunger.
    /// </summary>
    void Regen(Conn c, float dt)
    {
        // Dead players skip both hunger and regeneration. When a starving player takes hunger
        // damage, the method returns early, so that tick gives no regeneration.
        if (c.Health <= 0) return;
        if (config.Role == ServerRole.Survival &&
            (c.Mode == (byte)GameMode.Survival || c.Mode == (byte)GameMode.Adventure))
        {
            c.HungerTimer += dt;
            if (c.HungerTimer >= 45.0)
            {
                c.HungerTimer = 0;
                if (c.Hunger > 0)
                {
                    c.Hunger--;
                    if (c.Idn is not null) c.Idn.Hunger = c.Hunger;
                    SendHunger(c);
                }
                else { Hurt(c, 1, "hunger", ignoreArmor: true); return; }
            }
        }

        // The timer keeps its progress while regeneration is paused by full health or low hunger.
        // Only damage in Hurt resets it.
        if (!config.GameRules.NaturalRegeneration || c.Health >= 40 || c.Hunger < 12) return;
        c.RegenTimer += dt;
        if (c.RegenTimer >= 2.0) // one point every 2 seconds
        {
            c.RegenTimer = 0;
            // Example: at health 37 and hunger 15, health becomes 38, which is even, so hunger
            // drops to 14. The next point, 39, costs no hunger.
            c.Health++;
            if (c.Hunger > 0 && c.Health % 2 == 0) // every second point costs one hunger
            {
                c.Hunger--;
                if (c.Idn is not null) c.Idn.Hunger = c.Hunger;
                SendHunger(c);
            }
            SendHealth(c);
        }
    }

    void OnChat(Conn c, string msg)
    {
        // A mute ending at DateTime.MaxValue is shown without an end time. Any other end is shown
        // in the server's local time using the "g" format.
        if (mod.IsSilenced(c.Uid, out var mute))
        {
            string until = mute.Until == DateTime.MaxValue ? "" : $" until {mute.Until.ToLocalTime():g}";
            SendServerMsg(c, $"You are silenced and can't chat{until}.");
            return;
        }
        // The message is checked for a length of 1 to 200 both before and after plugins. A plugin
        // rewrite could empty it or make it longer.
        msg = msg.Trim();
        if (msg.Length == 0 || msg.Length > 200) return;

        // plugins (chat filters, mute, command echo...) see and may rewrite chat first
        if (!plugins.PlayerChat(ToPluginPlayer(c), ref msg)) return;
        msg = msg.Trim();
        if (msg.Length == 0 || msg.Length > 200) return;

        string line = c.Name + ": " + msg;
        // Keep a small rolling log so the report dialog can ship recent chat with it.
        lock (reportChatLock)
        {
            // The queue stores the plain message text with the sender's uid and Unix seconds, not
            // the prefixed line. Trimming under the lock keeps it at 20 entries.
            reportChat.Enqueue(new ReportChatLine { Uid = c.Uid, Name = c.Name, Text = msg,
                                                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            while (reportChat.Count > 20) reportChat.Dequeue();
        }
        Console.WriteLine("[chat] " + line);
        Broadcast(Net.Frame(w => { w.Write(Net.ChatMsg); w.Write(line); }));
    }

    /// <summary>Send a message to a single player.</summary>
    void SendServerMsg(Conn c, string text) => Send(c, Net.Frame(w => { w.Write(Net.ServerMsg); w.Write(text); }));
    /// <summary>
    /// The kick reason is encoded through ConnectionControlCodec rather than as a plain string.
    /// </summary>
    void SendKick(Conn c, string reason) => Send(c, Net.Frame(w => {
        w.Write(Net.Kick);ConnectionControlCodec.WriteText(w,reason);
    }));

    /// <summary>
    /// Sends to the first live, joined connection with this uid. False means no such player was
    /// found, so nothing was queued.
    /// </summary>
    bool PluginSendModMessage(string id, string channel, byte[] payload)
    {
        Conn? conn = conns.Values.FirstOrDefault(x => x.Alive && x.Joined && x.Uid == id);
        if (conn is null) return false;
        Send(conn, Net.Frame(w => { w.Write(Net.ModMessage); ClientModCodec.WriteMessage(w, channel, payload); }));
        return true;
    }

    /// <summary>
    /// Offers for a uid with no live, joined connection are dropped without any signal.
    /// </summary>
    void PluginSendModOffers(string id, ClientModOffer[] offers)
    {
        Conn? conn = conns.Values.FirstOrDefault(x => x.Alive && x.Joined && x.Uid == id);
        if (conn is not null)
            Send(conn, Net.Frame(w => { w.Write(Net.ClientModOffers); ClientModCodec.WriteOffers(w, offers); }));
    }
}
