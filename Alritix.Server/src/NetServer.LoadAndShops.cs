/*
 * Restores a versioned binary save into the live server state and runs three tick-driven or
 * chat-driven systems on top of it: door pressure plates, chest shops paid in server points, and
 * pulley lifts. LoadWorld reads each section only when the save's version number reaches that
 * section, so its read order must match the writer's. Shops depend on identities, chunk ownership
 * and chests, which is why LoadShops runs after those sections have been read. A shop purchase
 * needs a quote stored on the connection by OnShopPurchase before BuyFromShop will go ahead, and
 * lifts need OnCallPulleyLift to queue a trip that TickPulleyLifts then advances.
 */
using System;
using System.Net.Sockets;
using System.Numerics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Linq;
using Alritix;

namespace Alritix;

public partial class NetServer : IPluginNpcHost
{
    /// <summary>Loads the persisted world (players, chunks, drops, chests and other saved state) if a save file exists.</summary>
    void LoadWorld()
    {
        // Nodes that are not standalone load only when a map file is configured, and a configured
        // map file always takes precedence over SavePath.
        if (config.Role != ServerRole.Survival && string.IsNullOrWhiteSpace(config.MapFile)) return;
        string path = !string.IsNullOrEmpty(config.MapFile) ? config.MapFile : SavePath;  // each node has its own file
        if (!File.Exists(path)) return;       // keep the generated world
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            using var br = new BinaryReader(fs);
            int ver = br.ReadInt32();
            // Saves older than 18 hold every chunk inline. When a region store is active, those
            // chunks are moved into it, and the original file is copied to a ".v{ver}.bak" backup
            // once, without overwriting an earlier backup.
            bool migrateLegacy = ver < 18 && regionChunks != null;
            if (migrateLegacy)
            {
                string backup = path + $".v{ver}.bak";
                if (!File.Exists(backup)) File.Copy(path, backup);
                Console.WriteLine($"Migrating monolithic v{ver} chunks to {regionChunks!.Root} (backup: {backup}).");
            }
            gameDay = br.ReadDouble();
            nextOwnerId = br.ReadInt32();
            if (ver >= 8) { bool hasSpawn = br.ReadBoolean(); var ws = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()); if (hasSpawn) world.SetWorldSpawn(ws); }
            int n = br.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                // Each field below is guarded by the save version that added it, so older saves
                // leave newer fields at their defaults.
                var idn = new Identity { Uid = br.ReadString(), Name = br.ReadString(), OwnerId = br.ReadInt32(), ColorIndex = br.ReadInt32(), HomeCX = br.ReadInt32(), HomeCZ = br.ReadInt32() };
                if (ver >= 2)
                {
                    int slots = br.ReadInt32();
                    // The inventory is always sized 398, so saved slots beyond that are read to
                    // keep the stream aligned and then discarded.
                    idn.Inventory = new int[Items.Count];
                    for (int k = 0; k < slots; k++) { int code = br.ReadInt32(); if (k < idn.Inventory.Length) idn.Inventory[k] = code; }
                }
                if (ver >= 5) idn.Points = br.ReadInt32();
                if (ver >= 6) idn.Hunger = br.ReadInt32();
                if (ver >= 7) { idn.HasPos = br.ReadByte() != 0; idn.PosX = br.ReadSingle(); idn.PosY = br.ReadSingle(); idn.PosZ = br.ReadSingle(); }
                if (ver >= 11) { int ec = br.ReadInt32(); for (int k = 0; k < ec; k++) idn.Explored.Add(br.ReadInt64()); }
                // The saved count is read before the loop, and the index selects the armor slot.
                if (ver >= 12) for (int k = 0, ac = br.ReadInt32(); k < ac; k++)
                    {
                        var piece = (ItemType)br.ReadUInt16();
                        // Slots 0 to 3 keep a piece only if it is armor whose ArmorSlotFor equals
                        // that index. Slot 4 keeps only ChunkPet, and any other entry is read and
                        // dropped.
                        if ((k < 4 && Items.IsArmor(piece) && (int)Items.ArmorSlotFor(piece) == k)
                            || (k == 4 && piece == ItemType.Shield)) idn.Armor[k] = piece;
                    }
                // This reads and discards the saved pairs of integers so that the next field
                // starts at the right offset.
                if (ver >= 15) for (int qk = br.ReadInt32(); qk-- > 0;) { br.ReadInt32(); br.ReadInt32(); }
                if (ver >= 19) idn.Furnace = FurnaceJobState.Read(br, ver >= 20);
                if (ver >= 23 && br.ReadBoolean()) idn.RespawnBed = PlayerNetworkCodec.ReadSleepPose(br);
                if (ver >= 25) Items.CopyArmorWear(PlayerResourceCodec.ReadInventory(br), idn.ArmorWear);
                identities[idn.Uid] = idn;
                homes.Add((idn.HomeCX, idn.HomeCZ));
            }
            int nc = br.ReadInt32();
            for (int i = 0; i < nc; i++)
            {
                int cx = br.ReadInt32(), cz = br.ReadInt32();
                int owner = br.ReadInt32();
                bool home = br.ReadByte() != 0;
                int size = br.ReadInt32();
                // From version 16, chunk cells are ushort values; older saves store them as bytes,
                // which go through Chunk.LoadBlocks or InstallLegacyChunk instead.
                if (ver >= 16)
                {
                    var cells = new ushort[size];
                    for (int k = 0; k < size; k++) cells[k] = br.ReadUInt16();
                    // With a region store, cells go to disk and only ownership and the home flag
                    // are applied to the resident world; without one, the chunk is installed in
                    // memory.
                    if (regionChunks != null) { regionChunks.Write(cx, cz, cells, owner, home); if (owner >= 0) world.SetOwner(cx, cz, owner); if (home) world.MarkHome(cx, cz); }
                    else world.InstallChunk(cx, cz, cells, owner, home);
                }
                else
                {
                    byte[] blocks = br.ReadBytes(size);
                    if (regionChunks != null)
                    {
                        var c = new Chunk(cx, cz);
                        c.LoadBlocks(blocks);
                        regionChunks.Write(c, owner, home);
                        if (owner >= 0) world.SetOwner(cx, cz, owner);
                        if (home) world.MarkHome(cx, cz);
                    }
                    else world.InstallLegacyChunk(cx, cz, blocks, owner, home);
                }
            }
            // From version 18, chunk ownership and home flags are stored as a separate list,
            // independent of any chunk cells in the file.
            if (ver >= 18)
            {
                var metaCount = br.ReadInt32();
                for (int i = 0; i < metaCount; i++)
                {
                    var cx = br.ReadInt32();
                    var cz = br.ReadInt32();
                    var owner = br.ReadInt32();
                    var home = br.ReadBoolean();
                    if (owner >= 0) world.SetOwner(cx, cz, owner);
                    if (home) world.MarkHome(cx, cz);
                }
            }
            if (ver >= 3)
            {
                int dn = br.ReadInt32();
                for (int i = 0; i < dn; i++)
                {
                    var dp = new DropPile { Id = br.ReadInt32() };
                    dp.Pos = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    int cc = br.ReadInt32();
                    for (int k = 0; k < cc; k++) { int v = br.ReadInt32(); if (k < dp.Counts.Length) dp.Counts[k] = v; }
                    // Drops saved before version 13 have no spawn day, so they take the loaded
                    // game day and their age restarts at load.
                    dp.SpawnDay = ver >= 13 ? br.ReadDouble() : gameDay;
                    drops.Add(dp);
                    // nextDropId ends one past the highest saved id. For example, ids 4 and 9
                    // leave it at 10, so new drops cannot reuse a loaded id.
                    if (dp.Id >= nextDropId) nextDropId = dp.Id + 1;
                }
            }
            if (ver >= 4)
            {
                int cn = br.ReadInt32();
                for (int i = 0; i < cn; i++)
                {
                    var pos = new Vector3i(br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
                    int lc = br.ReadInt32();
                    var cnt = new int[Items.Count];
                    for (int k = 0; k < lc; k++) { int v = br.ReadInt32(); if (k < cnt.Length) cnt[k] = v; }
                    chests[pos] = cnt;
                }
            }
            if (ver >= 9) factions.Load(br, ver >= 10);
            if (ver >= 14)
            {
                int hn = br.ReadInt32();
                for (int i = 0; i < hn; i++) { var pos = new Vector3i(br.ReadInt32(), br.ReadInt32(), br.ReadInt32()); holograms[pos] = br.ReadString(); }
            }
            if (ver >= 17)
            {
                int livesLost = br.ReadInt32();
                for (int i = 0; i < livesLost; i++) worldweaverRewardLedger.Add(br.ReadString());
                int pendingCount = br.ReadInt32();
                // Negative pending point balances are clamped to zero.
                for (int i = 0; i < pendingCount; i++) pendingWorldweaverPoints[br.ReadString()] = Math.Max(0, br.ReadInt32());
            }
            if (ver >= 21) world.LoadFarming(br);
            if (ver >= 17) factions.LoadProjectBoards(br);
            // This must come after identities, chunk ownership and chests, because LoadShops
            // checks all three before keeping a listing.
            if (ver >= 22) LoadShops(br);
            if (ver >= 24)
            {
                int signCount = br.ReadInt32();
                for (int i = 0; i < signCount; i++)
                {
                    Vector3i pos = new(br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
                    int facing = br.ReadInt32();
                    string[] lines = new string[br.ReadByte()];
                    for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++) lines[lineIndex] = br.ReadString();
                    signs[pos] = (facing, lines);
                }
            }
            if (ver >= 26) LoadEagleNestRebuilds(br);
            // With a region store, the count comes from the store and includes migrated chunks;
            // otherwise it is the number of chunk records in this file.
            int persistedChunks = regionChunks?.KnownChunkCount ?? nc;
            Console.WriteLine($"Loaded world: {persistedChunks} persisted chunks, {world.AllChunks().Count()} resident, {n} players, day {gameDay:0.0}.");
            if (migrateLegacy)
                Console.WriteLine("Chunk migration complete; the next autosave will replace world.sav with compact v18 metadata.");
        }
        // What was read before the failure stays loaded, and the next save replaces the file, so
        // the file is copied aside first.
        catch (Exception ex) { File.Copy(path, path + ".failed.bak", true); Console.WriteLine($"Load failed partway, keeping what was read (the save is copied to {path}.failed.bak): " + ex.Message); }
    }

    /// <summary>
    /// Returns true when no entry is positive, which includes an empty array and arrays holding
    /// only zeros or negatives.
    /// </summary>
    static bool IsEmpty(int[] counts) { foreach (int c in counts) if (c > 0) return false; return true; }

    void TickDoorPressurePlates()
    {
        // BeginTick must come before any Press and EndTick after all of them, so every press in
        // the tick is seen before EndTick runs with the same block reader and door setter.
        doorPressurePlates.BeginTick();
        foreach (var player in conns.Values)
            if (player.Alive && player.Joined && player.Health > 0 && !player.IsWorldweaverAgent
                && !ReferenceEquals(player, boatPilot) && player.Vehicle == 0 && !player.Seated && !player.SleepPose.HasValue)
            {
                // Dead, unjoined, seated, sleeping, vehicle-riding and boat-piloting players,
                // agents and spectators never press plates.
                GameMode mode = (GameMode)player.Mode;
                if (mode != GameMode.Spectator && mode != GameMode.SpectatorDebug &&
                    DoorPressurePlates.TryGetPlate(player.Pos.X, player.Pos.Y, player.Pos.Z, out Vector3i plate))
                    doorPressurePlates.Press(plate, world.GetBlock, (cell, from, to) => CanMoveBlockAt(player, cell, from, to, "use"), SetPlateDoor);
            }
        doorPressurePlates.EndTick(world.GetBlock, SetPlateDoor);
    }

    void SetPlateDoor(Vector3i door, BlockType lower, BlockType upper)
    {
        // Both halves are force-written and then broadcast as a single batch, so clients receive
        // the lower and upper door blocks together.
        world.ForceEdit(door.X, door.Y, door.Z, lower);
        world.ForceEdit(door.X, door.Y + 1, door.Z, upper);
        BroadcastEdits(new[] { (door.X, door.Y, door.Z, lower), (door.X, door.Y + 1, door.Z, upper) });
        // This always plays the non-metal sound, and whether it is an opening sound is taken from
        // the new lower half.
        BroadcastDoorGateSound(door.X, door.Y, door.Z, false, Blocks.IsDoorOpen(lower));
    }

    void BroadcastDoorGateSound(int x, int y, int z, bool metal, bool opening)
    {
        // The sound origin is the block centre, raised 1 for non-metal and 0.5 for metal.
        var pos = new Vector3(x + 0.5f, y + (metal ? 0.5f : 1f), z + 0.5f);
        byte[]? frame = null;
        // The frame is built only when the first client within 24 blocks (squared distance under
        // 576) is found, and the same bytes are then reused for every later client.
        foreach (var client in conns.Values)
            if (client.Alive && client.Joined && Vector3.DistanceSquared(client.Pos, pos) < Net.DoorGateSoundRange * Net.DoorGateSoundRange)
                Send(client, frame ??= Net.Frame(w => { w.Write(Net.DoorGateSound); w.Write(metal); w.Write(opening); w.Write(x); w.Write(y); w.Write(z); }));
    }

    ushort[] CopyPersistentBlocks(Chunk chunk)
    {
        // The chunk's blocks are copied, and each door opened by a plate inside this chunk is
        // replaced in the copy with PersistentBlock's result for its stored lower and upper
        // blocks; the live chunk is not changed.
        ushort[] blocks = chunk.CopyBlocks();
        foreach (var door in doorPressurePlates.OpenedDoors)
        {
            Vector3i position = door.Key;
            (BlockType Lower, BlockType Upper) = door.Value;
            int x = position.X - chunk.ChunkX * 16;
            int z = position.Z - chunk.ChunkZ * 16;
            // Casting to uint turns negative offsets into large values, so one comparison rejects
            // doors on either side of the chunk.
            if ((uint)x >= 16u || (uint)z >= 16u) continue;
            // The index is layer-major with Y shifted by 64, and the upper half is one layer (256
            // cells) above. For example, x=3, z=5, Y=-60 gives ((4*16)+5)*16+3 = 1107 for the
            // lower half and 1363 for the upper.
            int lower = ((position.Y - (-64)) * 16 + z) * 16 + x;
            int upper = lower + 16 * 16;
            blocks[lower] = (ushort)DoorPressurePlates.PersistentBlock((BlockType)blocks[lower], Lower);
            blocks[upper] = (ushort)DoorPressurePlates.PersistentBlock((BlockType)blocks[upper], Upper);
        }
        return blocks;
    }

    // ===== Markets =====
    bool OwnsShopLand(Vector3i pos, int ownerId)
    {
        var (cx, cz) = world.ChunkOf(pos.X, pos.Z);
        // An unowned chunk fails TryGetOwner, so it never counts as the seller's land.
        return world.TryGetOwner(cx, cz, out int owner) && owner == ownerId;
    }

    bool TryGetShop(Vector3i pos, out ShopListing shop)
    {
        // A listing counts only while its seller still owns the chunk, so a listing on land that
        // has lost its claim acts as absent without being removed.
        return shops.TryGetValue(pos, out shop) && OwnsShopLand(pos, shop.Seller.OwnerId);
    }

    /// <summary>Other players cannot inspect or remove a seller's listed stock.</summary>
    bool CanAccessShopStock(Conn player, Vector3i pos)
    {
        // Chests with no active listing are open to everyone; otherwise only the seller's own
        // identity, compared by reference, passes.
        return !TryGetShop(pos, out ShopListing shop) || ReferenceEquals(shop.Seller, player.Idn);
    }

    void OnShopChestRemoved(Vector3i pos)
    {
        // Chest contents are dropped only when a listing was actually removed, so plain chests
        // skip this path.
        if (!shops.Remove(pos)) return;
        DropChestContents(pos);
    }

    void RemoveInvalidShops(int cx, int cz, int newOwner)
    {
        // Keys are collected with ToArray before any removal, because removing from the dictionary
        // during enumeration would throw. Shops whose seller matches the new owner are kept.
        foreach (var pos in shops.Where(pair => pair.Value.Seller.OwnerId != newOwner && world.ChunkOf(pair.Key.X, pair.Key.Z) == (cx, cz)).Select(pair => pair.Key).ToArray())
            shops.Remove(pos);
    }

    int ShopStock(Vector3i pos, ShopListing shop)
    {
        // Returns 0 when the chest has no contents entry; otherwise it reads the count at the
        // listed item's code.
        return chests.TryGetValue(pos, out int[]? stock) ? stock[(ushort)shop.Item] : 0;
    }

    string DescribeShop(Vector3i pos, ShopListing shop)
    {
        return $"{shop.Seller.Name}'s shop at ({pos.X}, {pos.Y}, {pos.Z}) sells {Items.Name(shop.Item)} " +
            $"for {shop.Price} points each ({ShopStock(pos, shop)} in stock).";
    }

    void CmdMarket(Conn c, string[] args)
    {
        if (!c.Joined || !c.Alive || c.Idn is null) return;
        if (!config.Persistent) { SendServerMsg(c, "Markets are available on persistent survival servers."); return; }
        // args[0] is the command itself, so the action is args[1]; anything that does not match a
        // case below falls through to the help text.
        var action = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        switch (action)
        {
            case "list" when args.Length == 2: ListShops(c, 1); return;
            case "list" when args.Length == 3 && int.TryParse(args[2], out int page) && page > 0: ListShops(c, page); return;
            // The last argument is the price, and the words between the action and the price form
            // the item name. For example, "/market sell oak log 5" joins "oak log" and prices it
            // at 5.
            case "sell" when args.Length >= 4 && int.TryParse(args[^1], out int price) && price > 0
                             && TryParseMarketItem(string.Join(' ', args, 2, args.Length - 3), out ItemType sellItem):
                SetShop(c, sellItem, price); return;
            // Closing reuses SetShop with a zero item and price; SetShop treats ItemType.None as a
            // request to close.
            case "close" when args.Length == 2: SetShop(c, 0, 0); return;
            case "buy"  when args.Length == 3 && int.TryParse(args[2], out int quantity) && quantity > 0:
                BuyFromShop(c, quantity); return;
        }
        SendServerMsg(c, "/market list [page] shows public shop locations.");
        SendServerMsg(c, "Open a chest on your claimed land, then use /market sell <item name> <points each>.");
        SendServerMsg(c, "Use /market close after opening your shop to remove its listing.");
        SendServerMsg(c, "Interact with a shop chest, then use /market buy <quantity> nearby.");
    }

    /// <summary>Resolves an item by its enum name or its display name.</summary>
    static bool TryParseMarketItem(string name, out ItemType item)
    {
        // The enum path ignores case and rejects None, codes of 398 or more, and numeric strings
        // that name no defined value.
        if (Enum.TryParse<ItemType>(name, true, out item) && item != ItemType.None && (int)item < Items.Count
            && Enum.IsDefined(item) && !name.Contains(',')) return true;  // Enum.Parse also accepts ToString text such as "1, 2".
        // Otherwise this scans every item for a case-insensitive match on its display name and
        // returns the first match.
        foreach (ItemType candidate in Enum.GetValues<ItemType>())
            if (candidate != ItemType.None && (int)candidate < Items.Count
                && Items.Name(candidate).Equals(name, StringComparison.OrdinalIgnoreCase))
            { item = candidate; return true; }
        return false;
    }

    void ListShops(Conn c, int page)
    {
        // Only listings on land still owned by the seller and with positive stock are shown,
        // sorted by X, then Y, then Z so that pages stay stable.
        var linked = shops.Where(pair => OwnsShopLand(pair.Key, pair.Value.Seller.OwnerId) && ShopStock(pair.Key, pair.Value) > 0)
            .OrderBy(pair => pair.Key.X).ThenBy(pair => pair.Key.Y).ThenBy(pair => pair.Key.Z).ToArray();
        // Pages hold five listings each, using ceiling division. For example, 12 shops give
        // (12+4)/5 = 3 pages, and page 3 shows listings 11 and 12.
        int pages = (linked.Length + MarketPageSize - 1) / MarketPageSize;
        // When nothing is listed, pages is 0, so every page request gets the no-stock message.
        if (page > pages) { SendServerMsg(c, pages == 0 ? "No public shops have stock." : $"Choose a market page from 1 to {pages}."); return; }
        SendServerMsg(c, $"Public shops (page {page} of {pages})");
        foreach (var pair in linked.Skip((page - 1) * MarketPageSize).Take(MarketPageSize)) SendServerMsg(c, DescribeShop(pair.Key, pair.Value));
    }

    void SetShop(Conn c, ItemType item, int price)
    {
        // Opening or closing needs survival mode, an open regular chest the player can use, and
        // land the player owns; dungeon vault chests are excluded.
        if (c.Mode != (int)GameMode.Survival || c.OpenChestPos is not Vector3i pos || !CanUseChest(c, pos.X, pos.Y, pos.Z)
            || world.GetBlock(pos.X, pos.Y, pos.Z) != BlockType.Chest || !OwnsShopLand(pos, c.OwnerId) || world.IsDungeonVaultChest(pos.X, pos.Y, pos.Z))
        { SendServerMsg(c, "Open a nearby regular chest on land you own while in survival mode."); return; }
        if (item == ItemType.None)
        {
            // Only the seller can close a listing, and closing removes only the listing, not the
            // chest's items.
            if (!TryGetShop(pos, out ShopListing current) || !ReferenceEquals(current.Seller, c.Idn)) { SendServerMsg(c, "This chest has no shop to close."); return; }
            shops.Remove(pos); SendServerMsg(c, "Shop closed. The stock is still in the chest."); return;
        }
        var shop = new ShopListing(c.Idn, item, price);
        // A new listing replaces any earlier one at this chest, and because it is a new object,
        // quotes held for the old listing stop matching in BuyFromShop.
        shops[pos] = shop;
        // Every other player viewing this chest loses their open-chest state, so they can no
        // longer reach the listed stock as an ordinary open chest.
        foreach (var viewer in conns.Values) if (!ReferenceEquals(viewer, c) && viewer.OpenChestPos == pos) viewer.OpenChestPos = null;
        SendServerMsg(c, DescribeShop(pos, shop));
    }

    void BuyFromShop(Conn c, int quantity)
    {
        // A purchase needs a quote stored by OnShopPurchase that still refers to the same listing
        // object. It also needs the chest to be usable, the seller's land to still be owned, and
        // the buyer not to be the seller.
        if (c.Mode != (int)GameMode.Survival || c.MarketQuote is not var (pos, quoted)
            || !CanUseChest(c, pos.X, pos.Y, pos.Z) || world.GetBlock(pos.X, pos.Y, pos.Z) != BlockType.Chest
            || !TryGetShop(pos, out ShopListing shop) || !ReferenceEquals(shop, quoted) || ReferenceEquals(shop.Seller, c.Idn))
        { SendServerMsg(c, "Interact with the shop chest again and stay nearby in survival mode to buy."); return; }
        int item = (ushort)shop.Item;
        if (!chests.TryGetValue(pos, out int[]? stock) || stock[item] < quantity) { SendServerMsg(c, $"Only {ShopStock(pos, shop)} in stock."); return; }
        // Dividing avoids overflowing price times quantity. For example, 100 points at a price of
        // 30 allows at most 3.
        if (quantity > c.Idn.Points / shop.Price) { SendServerMsg(c, "You don't have enough server points for that purchase."); return; }
        long cost = (long)quantity * shop.Price;
        // The cost is computed as a long, and the purchase is refused if adding the items or
        // crediting the seller would pass int.MaxValue.
        if (c.Inventory is null || quantity > int.MaxValue - c.Inventory[item] || cost > int.MaxValue - shop.Seller.Points)
        { SendServerMsg(c, "The purchase would exceed an inventory or point limit."); return; }
        // Stock, inventory and both point balances change together, only after every check above
        // has passed.
        stock[item] -= quantity; c.Inventory[item] += quantity; c.Idn.Points -= (int)cost; shop.Seller.Points += (int)cost;
        SendInventory(c); SendPoints(c);
        // Every live connection that uses the seller's identity gets its point total refreshed.
        foreach (var online in conns.Values) if (online.Joined && online.Alive && ReferenceEquals(online.Idn, shop.Seller)) SendPoints(online);
        BroadcastChestSnapshot(pos, stock);
        SendServerMsg(c, $"Bought {quantity} × {Items.Name(shop.Item)} for {cost} points.");
    }

    void SendShopOffer(Conn c, Vector3i pos, ShopListing shop)
    {
        // The offer carries the seller id, item and price that the client must send back in
        // OnShopPurchase for the purchase to be accepted.
        Send(c, Net.Frame(w => { w.Write(Net.ShopOffer); w.Write(pos.X); w.Write(pos.Y); w.Write(pos.Z); w.Write(shop.Seller.OwnerId); w.Write(shop.Seller.Name); w.Write((ushort)shop.Item); w.Write(shop.Price); w.Write(ShopStock(pos, shop)); }));
    }

    /// <summary>Stores the buyer's consulted listing identity server-side instead of trusting a block coordinate alone.</summary>
    void OnShopPurchase(Conn c, Vector3i pos, int seller, ItemType item, int price, int quantity)
    {
        // If the listing the client saw differs from the current one in seller, item or price, the
        // purchase is refused and the current offer is sent instead. A quantity of zero or less
        // only refreshes the offer.
        if (!CanUseChest(c, pos.X, pos.Y, pos.Z) || !TryGetShop(pos, out ShopListing shop) || ReferenceEquals(shop.Seller, c.Idn))
        { SendServerMsg(c, "This shop is unavailable. Reopen the chest to check it."); return; }
        else if (shop.Seller.OwnerId != seller || shop.Item != item || shop.Price != price)
            SendServerMsg(c, "The listing changed. Review the new offer before buying.");
        else if (quantity > 0) { c.MarketQuote = (pos, shop); BuyFromShop(c, quantity); }
        // This is reached by every branch except the unavailable case, so the client always ends
        // up with the current offer.
        SendShopOffer(c, pos, shop);
    }

    void SaveShops(BinaryWriter writer)
    {
        writer.Write(shops.Count);
        // Each record is the position, the seller's uid, the item code as a ushort and the price,
        // matching the read order in LoadShops.
        foreach (var (pos, shop) in shops) { writer.Write(pos.X); writer.Write(pos.Y); writer.Write(pos.Z); writer.Write(shop.Seller.Uid); writer.Write((ushort)shop.Item); writer.Write(shop.Price); }
    }

    void LoadShops(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            var pos = new Vector3i(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
            string uid = reader.ReadString(); ItemType item = (ItemType)reader.ReadUInt16(); int price = reader.ReadInt32();
            // Records are dropped when the seller's uid is unknown, the land is no longer the
            // seller's, the chest is missing, or the item or price is out of range.
            if (identities.TryGetValue(uid, out Identity? seller) && OwnsShopLand(pos, seller.OwnerId) && chests.ContainsKey(pos)
                && item != ItemType.None && (int)item < Items.Count && price > 0) shops[pos] = new ShopListing(seller, item, price);
        }
    }

    BlockType LiftBlockAt(Vector3i cell) => world.GetBlock(cell.X, cell.Y, cell.Z);

    void OnCallPulleyLift(Conn caller, Vector3i control)
    {
        // Callers must be joined, alive and in survival or creative mode, and must target a
        // control block in range that is within 7 blocks of the block's centre.
        if (!caller.Joined || !caller.Alive || caller.Mode is not ((int)GameMode.Survival or (int)GameMode.Creative) ||
            control.Y < -64 || control.Y > 319 || !WorldBorder.ContainsBlock(control.X, control.Z) ||
            Vector3.DistanceSquared(caller.Pos, new Vector3(control.X + 0.5f, control.Y + 0.5f, control.Z + 0.5f)) > 7f * 7f)
            return;

        var (chunkX, chunkZ) = world.ChunkOf(control.X, control.Z);
        // The chunks holding the control block and the shaft are loaded before any block is read,
        // so FindTrip sees real blocks there.
        LoadResidentChunk(chunkX, chunkZ);
        BlockType controlBlock = LiftBlockAt(control);
        if (controlBlock is not (BlockType.LiftStop or BlockType.LiftPlatform)) return;
        // The shaft is the column one block east of a PulleyUp control block and one block west of
        // a PulleyDown one.
        int shaftX = control.X + (controlBlock == BlockType.LiftStop ? 1 : -1);
        if (!WorldBorder.ContainsBlock(shaftX, control.Z)) return;
        var (shaftChunkX, shaftChunkZ) = world.ChunkOf(shaftX, control.Z);
        LoadResidentChunk(shaftChunkX, shaftChunkZ);
        string failure = PulleyLift.FindTrip(LiftBlockAt, control, totalSeconds, out PulleyLift.Trip trip);
        if (failure is not null) { SendServerMsg(caller, failure); return; }
        // Only one trip may move through a shaft at a time.
        if (pulleyLiftTrips.Exists(active => active.Item2.SharesShaft(trip)))
        { SendServerMsg(caller, "The lift is already moving."); return; }
        if (trip.Arrived) { SendServerMsg(caller, "The lift is already at this stop."); return; }
        // Permission is checked before the trip is queued, and TickPulleyLifts then advances it
        // from the next tick on.
        if (!CanStepPulleyLift(caller, trip)) return;
        pulleyLiftTrips.Add((caller, trip));
        SendServerMsg(caller, "Lift on its way.");
    }

    bool CanStepPulleyLift(Conn caller, PulleyLift.Trip trip)
    {
        // Each step needs permission to break the platform block at its current cell and to build
        // it at the next cell.
        if (CanMoveBlockAt(caller, trip.Platform, BlockType.LiftPlatform, BlockType.Air, "break")
            && CanMoveBlockAt(caller, trip.Next, BlockType.Air, BlockType.LiftPlatform, "build")) return true;
        SendServerMsg(caller, "You need permission to move the lift platform in this shaft.");
        return false;
    }

    void TickPulleyLifts()
    {
        // The loop runs backwards so that RemoveAt does not skip the entry that shifts into the
        // removed index.
        for (int i = pulleyLiftTrips.Count - 1; i >= 0; i--)
        {
            var (caller, trip) = pulleyLiftTrips[i];
            if (totalSeconds < trip.NextStepAt) continue;
            // A trip is dropped without any message when its caller has disconnected, died or left
            // survival and creative mode.
            if (!caller.Joined || !caller.Alive || !conns.ContainsKey(caller.ConnId) || caller.Mode is not
                ((int)GameMode.Survival or (int)GameMode.Creative))
            { pulleyLiftTrips.RemoveAt(i); continue; }
            // The trip stops when the shaft is blocked or the step fails, and the caller is then
            // told to call the lift again.
            if (!trip.CanStep(LiftBlockAt) || !TryStepPulleyLift(caller, trip))
            {
                pulleyLiftTrips.RemoveAt(i);
                SendServerMsg(caller, "The lift stopped. Call it again once the shaft is clear.");
                continue;
            }
            // The trip advances only after a successful step, and arrival is checked right after,
            // so the final step also ends the trip.
            trip.Advance(totalSeconds);
            if (trip.Arrived)
            {
                pulleyLiftTrips.RemoveAt(i);
                SendServerMsg(caller, "The lift has arrived.");
            }
        }
    }
}
