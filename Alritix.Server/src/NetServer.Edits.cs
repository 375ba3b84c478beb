/*
 * Validates player requests against the authoritative world, applies them with world.ForceEdit or
 * world.TryEdit, and broadcasts the resulting frames to clients. OnEdit is the entry point for
 * block changes: it sends bed halves to OnBedEdit, lets plugins cancel or rewrite the edit, checks
 * placement rules, permissions and claims, and then runs follow-up effects such as sign clearing,
 * sand settling, loot and tree decay. OnEdit, OnTreeLogQueued and OnDecayLogFelled share
 * treeLogQueueOwner and treeLogRewardOwners, so only logs queued by a non-creative felling give
 * loot when they decay. Per-tick routines handle bed sleep and the night skip, portals, void
 * rescue, growing a claim into a neighbouring chunk with a random hazard, and sieges that transfer
 * rival chunks after enough game days.
 */
using System.Numerics;

namespace Alritix
{
    public partial class NetServer : IPluginNpcHost
    {
        /// <summary>
        /// Respawn beds are stored by head cell and head block, so a removed foot half is first
        /// mapped to its head. For example, a foot at (10,64,5) with partner offset (0,0,1) gives
        /// head (10,64,6), compared with OtherBedHalf(block). Online players who used that bed get
        /// a message. Every identity holding it, including those of players who are offline, has
        /// its respawn bed cleared.
        /// </summary>
        void OnRespawnBedRemoved(Vector3i cell, BlockType block)
        {
            Vector3i partner = Blocks.BedPartnerOffset(block);
            Vector3i head = Blocks.IsBedHalf(block) && !Blocks.IsBedHead(block)
                ? new Vector3i(cell.X + partner.X, cell.Y, cell.Z + partner.Z)
                : cell;
            // When the removed cell is already the head, the block itself is the head block to
            // match.
            BlockType headBlock = head == cell ? block : Blocks.OtherBedHalf(block);
            bool Matches(BedSleepPose? saved) => saved is BedSleepPose pose &&
                pose.Cell == head && pose.Block == headBlock;
            foreach (Conn player in conns.Values)
            {
                if (player.Alive && player.Joined && Matches(player.Idn?.RespawnBed))
                    SendServerMsg(player, "Your respawn bed was removed. Your respawn point was cleared.");
            }
            // Iterating identities rather than connections also clears beds saved by players who
            // are not connected.
            foreach (Identity identity in identities.Values)
            {
                if (Matches(identity.RespawnBed)) identity.RespawnBed = null;
            }
        }

        /// <summary>
        /// Each tick does two things. It first wakes every sleeper whose sleep became invalid. It
        /// then skips to morning once every counted player has been asleep for 1.25 seconds of
        /// server time without a break.
        /// </summary>
        void TickBedSleep()
        {
            bool night = IsSleepTime;
            bool present = false;
            bool allAsleep = true;
            foreach (Conn c in conns.Values)
            {
                bool counts = CountsForSleep(c);
                // A squared distance of 0.25 means drifting more than half a block from where the
                // player lay down. A broken bed, or one with no headroom, also wakes the player.
                if (c.SleepPose is BedSleepPose pose &&
                    (!counts || !night || Vector3.DistanceSquared(c.Pos, c.SleepStartPosition) > 0.25f ||
                     !HasIntactBed(pose) || !HasBedHeadroom(pose)))
                {
                    WakeFromBed(c, night ? "You left the bed." : "Sleep ended.");
                }
                // Players for whom CountsForSleep is false neither block nor trigger the skip. If
                // nobody counts, present stays false and the timer resets.
                if (!counts) continue;
                present = true;
                allAsleep &= c.SleepPose.HasValue;
            }
            if (!present || !allAsleep)
            {
                everyoneAsleepSince = -1d;
                return;
            }
            // A value of -1 means no timing is in progress, so the first tick with everyone asleep
            // records the start time.
            if (everyoneAsleepSince < 0d) everyoneAsleepSince = totalSeconds;
            if (totalSeconds - everyoneAsleepSince < 1.25d) return;

            // Moves to the next whole day plus 0.08. For example, gameDay 12.7 becomes 13.08, and
            // all clients receive the new value.
            gameDay = Math.Floor(gameDay) + 1.08d;
            everyoneAsleepSince = -1d;
            Broadcast(Net.Frame(w => { w.Write(Net.Day); w.Write(gameDay); }));
            foreach (Conn c in conns.Values) WakeFromBed(c, "Everyone slept until morning.");
        }

        /// <summary>
        /// Clearing a pose resets the all-asleep timer, so any wake restarts the 1.25-second count.
        /// Connections that are dead or not joined lose their pose silently.
        /// </summary>
        void WakeFromBed(Conn c, string message)
        {
            if (c.SleepPose == null) return;
            c.SleepPose = null;
            everyoneAsleepSince = -1d;
            if (c.Alive && c.Joined) SendBedSleep(c, message);
        }

        /// <summary>
        /// Frame layout is opcode, a bool saying whether a pose follows, the pose if present, then
        /// the message. Readers must follow the same order.
        /// </summary>
        void SendBedSleep(Conn c, string message)
        {
            Send(c, Net.Frame(w =>
            {
                w.Write(Net.BedSleep);
                w.Write(c.SleepPose != null);
                if (c.SleepPose != null) PlayerNetworkCodec.WriteSleepPose(w, c.SleepPose.Value);
                w.Write(message);
            }));
        }

        /// <summary>
        /// Handles a bed as a pair of cells in one step: placing writes both halves, and breaking
        /// clears the clicked half plus its partner. Reach is measured from eye height, 1.62 above
        /// the feet, to the block centre using squared distance. For example, feet at (0,64,0) and
        /// block (5,64,3) give 5.5² + 1.12² + 3.5² ≈ 43.75, which is within survival reach (7² =
        /// 49).
        /// </summary>
        void OnBedEdit(Conn c, int x, int y, int z, BlockType original, BlockType requested, bool mined)
        {
            var mode = (GameMode)c.Mode;
            // Only y values from -63 to 319 are accepted for beds.
            if (!c.Joined || mode is GameMode.Spectator or GameMode.Adventure || y is <= -64 or > 319) return;

            bool creative = mode == GameMode.Creative;
            float reach = creative ? 15f : 7f;
            if (Vector3.DistanceSquared(c.Pos + Vector3.UnitY * 1.62f, new Vector3(x + .5f, y + .5f, z + .5f)) > reach * reach)
                return;

            // A bed-half request means placement. Otherwise the existing block is the reference,
            // so the partner of the half being broken can be found.
            bool placing = Blocks.IsBedHalf(requested);
            BlockType reference = placing ? requested : original;
            Vector3i adjacent = Blocks.BedPartnerOffset(reference);
            int adjacentX = x + adjacent.X, adjacentZ = z + adjacent.Z;
            BlockType adjacentHalf = Blocks.OtherBedHalf(reference);
            var changes = new List<(int X, int Y, int Z, BlockType Type)>(2);

            if (!LoadBedAuthorityChunk(x, z)) return;

            if (placing)
            {
                // Clients may only send the foot half; the head is derived. Survival placement
                // needs at least one bed in the inventory.
                if (Blocks.IsBedHead(requested) || c.Held != ItemType.Bed || (!creative && c.Inventory[(int)ItemType.Bed] <= 0))
                    return;
                if (!EnsureBedSpaceLoaded(x, z, reference) || !EnsureBedSpaceLoaded(adjacentX, adjacentZ, adjacentHalf)) return;
                changes.Add((x, y, z, reference));
                changes.Add((adjacentX, y, adjacentZ, adjacentHalf));
            }
            else
            {
                // Removal must turn the block into air. Outside creative, the request must be
                // flagged as mined and the held item must have a non-negative break time for the
                // block.
                if (requested != BlockType.Air || (!creative && (!mined || Mining.BreakTime(original, c.Held, out _) < 0f)))
                    return;
                // The partner is only touched inside the world border. It is cleared only if it
                // still holds the expected half, so an unrelated block there is left alone.
                if (WorldBorder.ContainsBlock(adjacentX, adjacentZ))
                {
                    if (!LoadBedAuthorityChunk(adjacentX, adjacentZ)) return;
                    if (world.GetBlock(adjacentX, y, adjacentZ) == adjacentHalf) changes.Add((adjacentX, y, adjacentZ, BlockType.Air));
                }
                changes.Add((x, y, z, BlockType.Air));
            }

            // Both cells are checked together, so either the whole pair changes or nothing does.
            if (!CanApplyTerrainChanges(c, changes, out string error))
            {
                SendServerMsg(c, error);
                return;
            }

            foreach (var edit in changes) world.ForceEdit(edit.X, edit.Y, edit.Z, edit.Type);
            BroadcastEdits(changes);
            // Survival placement uses up one bed. Creative mode neither uses up beds nor gives
            // rewards for breaking them.
            if (!creative && placing)
            {
                c.Inventory[(int)ItemType.Bed]--;
                SendInventory(c);
            }
            if (!creative && !placing)
            {
                // Points and loot are given once for the whole bed, valued as BlockType.Bed, not
                // once per half.
                AwardPoints(c, PointEconomy.MiningValue(BlockType.Bed));
                SpawnMiningLoot(x, y, z, BlockType.Bed);
            }
        }

        /// <summary>
        /// Cycles a building piece to its next rotation when a living survival or creative player
        /// holding a ButcherBlock clicks it within reach. The client's expected type must match the
        /// current block, so a block changed since the client saw it is left alone. The rotation is
        /// refused if any collision box of the new shape would overlap a living, joined player who
        /// is not a spectator.
        /// </summary>
        void OnRotateBuildingPiece(Conn c, int x, int y, int z, BlockType expected)
        {
            var mode = (GameMode)c.Mode;
            if (!c.Joined || c.Health <= 0 || mode is not (GameMode.Survival or GameMode.Creative))
                return;
            // Survival requires holding at least one ButcherBlock, but rotating does not use it
            // up.
            if (c.Held != ItemType.ArchitectsChisel || (mode == GameMode.Survival && c.Inventory[(int)ItemType.ArchitectsChisel] <= 0))
                return;
            if (!WorldBorder.ContainsBlock(x, z) || y is < -64 or > 319)
                return;

            float reach = mode == GameMode.Creative ? 15f : 7f;
            Vector3 eye = c.Pos + Vector3.UnitY * 1.62f;
            Vector3 clicked = new(x + .5f, y + .5f, z + .5f);
            if (Vector3.DistanceSquared(eye, clicked) > reach * reach) return;

            BlockType current = world.GetBlock(x, y, z), next = Blocks.RotateBuildingPiece(current);
            // A next value equal to current means the block has no rotation.
            if (current != expected || next == current) return;
            if (!CanApplyTerrainChanges(c, [(x, y, z, next)], out string error))
            {
                SendServerMsg(c, error);
                return;
            }

            // The neighbours are read in the order -Z, +X, +Z, -X. The resulting mask shapes
            // stairs or roof slopes, and so changes which collision boxes are tested.
            BlockType zNeg = world.GetBlock(x, y, z - 1);
            BlockType xPos = world.GetBlock(x + 1, y, z);
            BlockType zPos = world.GetBlock(x, y, z + 1);
            BlockType xNeg = world.GetBlock(x - 1, y, z);
            int shape = Blocks.IsRoofSlope(next)
                ? Blocks.RoofSurfaceMask(next, zNeg, xPos, zPos, xNeg)
                : Blocks.StairStepMask(next, zNeg, xPos, zPos, xNeg);

            // Shrinking the player box by 0.001 on every side keeps a player who only touches a
            // face from counting as overlapping.
            const float thickness = .001f;
            // step indexes the piece's collision boxes one by one until TryGetCollisionBounds
            // reports that none are left.
            for (int step = 0; ; step++)
            {
                if (!Blocks.TryGetCollisionBounds(next, x, y, z, shape, step, out Aabb piece)) break;
                foreach (Conn other in conns.Values)
                {
                    if (!other.Joined || other.Health <= 0 || other.Mode == (int)GameMode.Spectator) continue;
                    Vector3 p = other.Pos;
                    // The player box is 0.56 wide on X and Z and 1.8 tall upward from the feet. A
                    // player at X 10.5 therefore spans 10.221 to 10.779 after shrinking.
                    bool overlaps = p.X + 0.28f - thickness > piece.Min.X &&
                                    p.X - 0.28f + thickness < piece.Max.X &&
                                    p.Y + 1.8f - thickness > piece.Min.Y &&
                                    p.Y + thickness < piece.Max.Y &&
                                    p.Z + 0.28f - thickness > piece.Min.Z &&
                                    p.Z - 0.28f + thickness < piece.Max.Z;
                    if (!overlaps) continue;
                    SendServerMsg(c, "Move clear of the piece before rotating it.");
                    return;
                }
            }

            if (world.ForceEdit(x, y, z, next)) Broadcast(BlockFrame(x, y, z, next));
        }
        /// <summary>
        /// The checks run in a fixed order. Border, farmland and bed routing come first, then the
        /// plugin hook, block validity, placement rules, permissions and claims. Only after the
        /// world accepts the edit do broadcasts and side effects run. Most refusals go through
        /// RejectEdit so the client's optimistic change is undone.
        /// </summary>
        void OnEdit(Conn c, int x, int y, int z, BlockType type, bool mined)
        {
            // The server is authoritative over the world border, regardless of the
            // requesting client, so nobody can alter terrain past it.
            if (!WorldBorder.ContainsBlock(x, z))
            {
                SendServerMsg(c, $"You cannot edit blocks outside the world border (±{29999984:N0}).");
                return;
            }
            var mode = (GameMode)c.Mode;
            // Plugins are given the authoritative previous type, not whatever the client believes
            // is there.
            BlockType authoritativeBlockType = world.GetBlock(x, y, z);
            // Farmland cannot be made wet by a plain edit. The request only passes when the block
            // is already wet farmland.
            if (type == BlockType.MoistFarmland && authoritativeBlockType != type)
            {
                RejectEdit(c, x, y, z, authoritativeBlockType, "Use a watering can to water farmland.");
                return;
            }
            if (Blocks.IsBedHalf(type) || Blocks.IsBedHalf(authoritativeBlockType))
            {
                OnBedEdit(c, x, y, z, authoritativeBlockType, type, mined);
                return;
            }
            // The plugin result can cancel the edit, replace the target block, or grant the bypass
            // flags used by the permission and claim checks below.
            var blockEdit = plugins.PlayerBlockEdit(ToPluginPlayer(c), new Alritix.PluginApi.BlockPosition(x, y, z),
                             (ushort)authoritativeBlockType, (ushort)type);
            if (blockEdit.Cancelled)
            {
                RejectEdit(c, x, y, z, authoritativeBlockType, blockEdit.DenialMessage ?? "That block cannot be edited.");
                return;
            }
            type = (BlockType)blockEdit.NewBlock;
            // A non-air sample item marks a filter-basket sample value. It may only be applied to
            // an existing filter basket. Outside creative, the player must hold at least one of
            // that item in a valid inventory slot.
            ItemType sampledItem = Blocks.FilterBasketSample(type);
            if (sampledItem != ItemType.None &&
                (!Blocks.IsFilterBasket(authoritativeBlockType) ||
                 (mode != GameMode.Creative && (c.Inventory == null || (int)sampledItem >= c.Inventory.Length ||
                                                c.Inventory[(int)sampledItem] <= 0))))
            {
                RejectEdit(c, x, y, z, authoritativeBlockType, "Use an item from your inventory on a filter basket.");
                return;
            }
            // Other values must be defined BlockType members.
            if ((sampledItem == ItemType.None && !Enum.IsDefined(typeof(BlockType), type)) ||
                Blocks.IsBedHalf(type)) // paired by BedEdit; irregular single halves are invalid.
            {
                RejectEdit(c, x, y, z, authoritativeBlockType, "The plugin supplied an invalid block.");
                return;
            }
            // Guests and spectators stop here with no message and no restore frame.
            if (mode is GameMode.Adventure or GameMode.Spectator) return;
            BlockType cur = world.GetBlock(x, y, z);
            // Any change that produces a mushroom must be a mushroom start placed into air where
            // CanPlantMushroom allows it. Grown mushrooms can never be placed directly.
            if (type != cur && (Blocks.IsMushroomStart(type) || Blocks.IsGrownMushroom(type)) &&
                    (!Blocks.IsMushroomStart(type) || cur != BlockType.Air || !world.CanPlantMushroom(x, y, z)))
            {
                RejectEdit(c, x, y, z, cur, "Plant mushrooms on dirt beneath an opaque roof");
                return;
            }
            // Pressure plates need air in the target cell and a supporting block below. Heights of
            // -64 and below are refused before the block below is read.
            if (type == BlockType.PressurePlate && cur != type &&
                (cur != BlockType.Air || y <= -64 ||
                 !DoorPressurePlates.CanSupport(world.GetBlock(x, y - 1, z))))
            {
                RejectEdit(c, x, y, z, cur, "Place the pressure plate on solid ground.");
                return;
            }
            if (type == BlockType.CargoCart && cur != type && world.GetBlock(x, y - 1, z) != BlockType.RailTerminal)
            {
                RejectEdit(c, x, y, z, cur, "Place the cargo cart on a rail terminal.");
                return;
            }
            // Changing a chest needs CanAccessShopStock for that cell, whatever the new block is.
            if (cur == BlockType.Chest && type != cur && !CanAccessShopStock(c, new Vector3i(x, y, z)))
            {
                RejectEdit(c, x, y, z, cur, "Only the shop owner can remove this chest.");
                return;
            }
            // Survival mining timing always uses the authoritative previous type.
            if (mined && mode == GameMode.Survival && cur != BlockType.Air && type == BlockType.Air)
            {
                // A negative break time means the held item cannot mine this block at all.
                if (Mining.BreakTime(cur, c.Held, out _) < 0f)
                {
                    RejectEdit(c, x, y, z, cur, "Use the required tool to mine this block.");
                    return;
                }
            }
            // Any change from water to something else needs the held water bucket, even placing a
            // solid block into the water.
            if (cur == BlockType.Water && type != BlockType.Water && c.Held != ItemType.Water)
            {
                // Never scoop water without the bucket.
                RejectEdit(c, x, y, z, cur, "Use a water bucket to collect water.");
                return;
            }
            // Replacing one block with another counts as both breaking and placing, so turning
            // stone into dirt needs both the break and build permissions unless the plugin
            // bypasses them.
            bool breakingExisting = cur != BlockType.Air && type != cur;
            bool placingBlock = type != BlockType.Air && type != cur;
            if (breakingExisting && !blockEdit.BypassPermissions && !perms.Has(c.Name, "break"))
            {
                RejectEdit(c, x, y, z, cur, "You don't have permission to break blocks.");
                return;
            }
            if (placingBlock && !blockEdit.BypassPermissions && !perms.Has(c.Name, "build"))
            {
                RejectEdit(c, x, y, z, cur, "You don't have permission to build.");
                return;
            }
            bool ok;
            // Creative mode, and servers with claims turned off, skip claims entirely. Otherwise
            // the chunk must have an owner the player can use and TryEdit must accept the edit, so
            // unowned chunks refuse survival edits.
            if (mode == GameMode.Creative || !config.ChunkClaims) ok = world.ForceEdit(x, y, z, type);
            else
            {
                var (cx, cz) = world.ChunkOf(x, z);
                if (blockEdit.BypassClaims) ok = world.ForceEdit(x, y, z, type);
                else ok = world.TryGetOwner(cx, cz, out int owner) && CanUseClaim(c, owner) && world.TryEdit(owner, x, y, z, type);
            }
            // A refused claim edit ends here with no message.
            if (!ok) return;
            if (config.Mobs && cur == BlockType.Honeycomb && type != cur)
                mobs.NotifyHoneycombRemoved(world, new Vector3(x + .5f, y + .5f, z + .5f), totalSeconds);
            Broadcast(BlockFrame(x, y, z, type));
            // Sluice gate sounds only play when switching between two gate states. The last
            // argument tells whether the gate is now open.
            if (cur != type && Blocks.IsSluiceGate(cur) && Blocks.IsSluiceGate(type))
                BroadcastDoorGateSound(x, y, z, true, type == BlockType.SluiceGateOpen);
            // Dislodge a plant whose support was removed.
            BlockType above = world.GetBlock(x, y + 1, z);
            // Crops lose their support when farmland is replaced, and desert grass when sand is
            // replaced. The plant above is removed and broadcast separately.
            if ((Blocks.IsFarmland(cur) && !Blocks.IsFarmland(type) && Blocks.IsCrop(above)) ||
                (cur == BlockType.Sand && type != BlockType.Sand && above == BlockType.TallGrass))
            {
                if (world.ForceEdit(x, y + 1, z, BlockType.Air))
                    Broadcast(BlockFrame(x, y + 1, z, BlockType.Air));
            }
            // Points are given for any survival removal, while loot below also needs the mined
            // flag.
            if (mode == GameMode.Survival && cur != BlockType.Air && type == BlockType.Air)
                AwardPoints(c, PointEconomy.MiningValue(cur));
            if (placingBlock && type == BlockType.Road)
                TrackAlliedRoad(c, x, z);
            // The blessing may return extra decoration edits. Those are broadcast and announced
            // only when there is at least one.
            if (placingBlock && type == BlockType.Sapling)
            {
                mobs.TryBlessSapling(world, x, y, z, totalSeconds, out var decoration);
                if (decoration.Count > 0)
                {
                    BroadcastEdits(decoration);
                    SendServerMsg(c, "A Bramblehart blesses the sapling into a young oak.");
                }
            }
            // Removing a chest or dismantling a Cargo Cart spills its stored contents.
            if ((cur == BlockType.Chest && type != cur) ||
                (cur == BlockType.CargoCart && type != cur))
                DropChestContents(new Vector3i(x, y, z));
            // ClearSign keeps the text when the new block is also a sign. A newly placed sign
            // starts with no lines and is owned by the placer's OwnerId.
            if (type != cur)
            {
                var signPos = new Vector3i(x, y, z);
                ClearSign(signPos, type);
                if (Blocks.IsSign(type) && !Blocks.IsSign(cur))
                {
                    string[] lines = [];
                    signs[signPos] = (c.OwnerId, lines);
                    Broadcast(SignFrame(signPos, c.OwnerId, lines));
                }
            }
            // Mining under a sand block lets it fall.
            foreach (var edit in world.SettleSandColumn(x, y, z))
                Broadcast(BlockFrame(edit.X, edit.Y, edit.Z, edit.Type));
            // Loot is spawned after the sand column has settled.
            if (mined && mode == GameMode.Survival && cur != BlockType.Air && type == BlockType.Air)
                SpawnMiningLoot(x, y, z, cur);
            if (Blocks.IsTreeLog(cur) && type == BlockType.Air)
            {
                mobs.NotifyTreeFelled(new Vector3(x + .5f, y + .5f, z + .5f), totalSeconds);
                if (config.LeafDecay)
                {
                    // Record the rewarded player before queueing column neighbours;
                    // creative removals credit nobody.
                    treeLogQueueOwner = mode == GameMode.Creative ? -1 : c.OwnerId;
                    // The finally block puts the marker back to -1 even if queueing throws. Logs
                    // queued later by sweeps or decay therefore credit nobody.
                    try { treeDecay.OnWoodRemoved(x, y, z); }
                    finally { treeLogQueueOwner = -1; }
                    Console.WriteLine($"Tree decay queued after wood removed at ({x},{y},{z}): {treeDecay.PendingLogs} logs, {treeDecay.PendingLeaves} leaves.");
                }
            }
        }

        /// <summary>
        /// Sends the reason and then the real block at that cell, so the client drops its
        /// optimistic change.
        /// </summary>
        void RejectEdit(Conn c, int x, int y, int z, BlockType authoritative, string message)
        {
            SendServerMsg(c, message);
            // Restore the one block the client optimistically changed.
            Send(c, BlockFrame(x, y, z, authoritative));
        }

        /// <summary>
        /// Sign text may be changed only by the recorded owner of the sign, and only with build
        /// permission, from within 7 blocks (squared distance 49) of the sign's centre at eye
        /// height. A plugin may cancel the change or replace the lines.
        /// </summary>
        void OnSignEdit(Conn c, int x, int y, int z, string[] lines)
        {
            var mode = (GameMode)c.Mode;
            if (mode is GameMode.Adventure or GameMode.Spectator) return;
            var pos = new Vector3i(x, y, z);
            Vector3 center = new(x + .5f, y + .5f, z + .5f);
            if (Vector3.DistanceSquared(c.Pos + Vector3.UnitY * 1.62f, center) > 49f ||
                !Blocks.IsSign(world.GetBlock(x, y, z)))
            { SendServerMsg(c, "That sign is out of reach."); return; }
            if (c.OwnerId < 0 || !signs.TryGetValue(pos, out var sign) ||
                sign.Owner != c.OwnerId || !perms.Has(c.Name, "build"))
            { SendServerMsg(c, "You don't have permission to edit that sign."); return; }
            var signEdit = plugins.PlayerSignEdit(ToPluginPlayer(c), new Alritix.PluginApi.BlockPosition(x, y, z), lines);
            if (signEdit.Cancelled)
            { SendServerMsg(c, signEdit.DenialMessage ?? "That sign cannot be edited."); return; }
            lines = signEdit.Lines ?? [];
            // The tuple comparison checks that the owner and the lines array are the same ones as
            // before. If the sign was removed or rewritten during the plugin call, the edit is
            // dropped.
            if (!signs.TryGetValue(pos, out var current) || current != sign) return;
            // At most 4 lines are kept, each cut to 15 characters, and null lines become empty.
            // For example, six 20-character lines are stored as four 15-character lines.
            int count = Math.Min(lines.Length, 4);
            var stored = new string[count];
            for (int i = 0; i < count; i++)
            {
                stored[i] = lines[i] ?? "";
                if (stored[i].Length > 15) stored[i] = stored[i][..15];
            }
            signs[pos] = (sign.Owner, stored);
            Broadcast(SignFrame(pos, sign.Owner, stored));
        }

        /// <summary>
        /// Does nothing when the replacement is also a sign, or when no text was stored. Otherwise
        /// an owner of -1 with no lines tells clients the sign is gone.
        /// </summary>
        void ClearSign(Vector3i pos, BlockType replacement)
        {
            if (Blocks.IsSign(replacement) || !signs.Remove(pos)) return;
            Broadcast(SignFrame(pos, -1, []));
        }

        void SendAllSigns(Conn c)
        {
            foreach (var (pos, sign) in signs) Send(c, SignFrame(pos, sign.Owner, sign.Lines));
        }

        /// <summary>
        /// The line count is written as a single byte and the owner comes last, so readers must use
        /// this order.
        /// </summary>
        static byte[] SignFrame(Vector3i pos, int owner, string[] lines) => Net.Frame(w =>
        {
            w.Write(Net.SignText); w.Write(pos.X); w.Write(pos.Y); w.Write(pos.Z);
            w.Write((byte)lines.Length);
            foreach (string line in lines) w.Write(line ?? "");
            w.Write(owner);
        });

        /// <summary>
        /// Records a reward owner only while OnEdit has set treeLogQueueOwner. Queueing at any
        /// other time leaves the log unrewarded.
        /// </summary>
        void OnTreeLogQueued(int x, int y, int z)
        {
            if (treeLogQueueOwner < 0) return;
            treeLogRewardOwners[new Vector3i(x, y, z)] = treeLogQueueOwner;
        }
        /// <summary>
        /// Clients receive air at the cell, with the leafDecay flag passed to BlockFrame. Sand
        /// above may then fall.
        /// </summary>
        void OnDecayRemoved(int x, int y, int z, bool leafDecay = false)
        {
            Broadcast(BlockFrame(x, y, z, BlockType.Air, leafDecay));
            // Decay can leave sand unsupported; let it settle.
            foreach (var edit in world.SettleSandColumn(x, y, z))
                Broadcast(BlockFrame(edit.X, edit.Y, edit.Z, edit.Type));
        }

        /// <summary>
        /// A leaf may drop an acorn, a sapling, both or nothing. The pile is placed at the rolled
        /// height, centred in the cell. The sapling count uses the BlockType.Sapling value as its
        /// index into Counts.
        /// </summary>
        void OnDecayLeafRemoved(int x, int y, int z, BlockType _)
        {
            OnDecayRemoved(x, y, z, true);
            var (acorn, sapling, rollY) = treeDecay.RollLeafDrop(x, y, z);
            if (!acorn && !sapling) return;
            DropPile pile = new() { Id = nextDropId++, Pos = new(x + .5f, rollY, z + .5f), SpawnDay = gameDay };
            if (acorn) pile.Counts[(int)ItemType.Acorn] = 1;
            if (sapling) pile.Counts[(int)BlockType.Sapling] = 1;
            drops.Add(pile); Broadcast(PileFrame(pile));
        }

        /// <summary>
        /// Remove makes the loot a one-time reward. Only logs recorded by OnTreeLogQueued yield
        /// wood loot, and only once.
        /// </summary>
        void OnDecayLogFelled(int x, int y, int z)
        {
            OnDecayRemoved(x, y, z);
            var cell = new Vector3i(x, y, z);
            if (!treeLogRewardOwners.Remove(cell)) return;
            SpawnMiningLoot(x, y, z, BlockType.Wood);
        }
        /// <summary>
        /// Each pass uses one living, joined player as the sweep's observer position. The turn
        /// moves to the next player only when Sweep returns true. Taking the index modulo the count
        /// keeps it valid after players leave: an index of 3 with 2 players becomes 1.
        /// </summary>
        void SweepFloatingTrees(float dt)
        {
            var living = new List<Conn>();
            foreach (Conn c in conns.Values) if (c.Alive && c.Joined) living.Add(c);
            if (living.Count == 0) return;
            treeSweepRot %= living.Count;
            Conn observer = living[treeSweepRot];
            if (treeDecay.Sweep(dt, observer.Pos.X, observer.Pos.Y, observer.Pos.Z))
                treeSweepRot++;
        }

        /// <summary>
        /// The first portal containing the player wins. The 3-second cooldown keeps a player
        /// standing inside it from being sent repeatedly.
        /// </summary>
        void CheckPortals(Conn c)
        {
            if (totalSeconds < c.NextPortalTime) return;
            foreach (var p in config.Portals)
                if (p.Contains(c.Pos.X, c.Pos.Y, c.Pos.Z))
                {
                    SendTransfer(c, p.Target);
                    SendServerMsg(c, "Entering " + p.Target + "…");
                    c.NextPortalTime = totalSeconds + 3.0;
                    Console.WriteLine(c.Name + " stepped into portal -> '" + p.Target + "'.");
                    return;
                }
        }

        /// <summary>
        /// The world's own spawn comes first, then the configured spawn, then the surface at the
        /// centre of column (0,0).
        /// </summary>
        Vector3 MapSpawn() => world.HasWorldSpawn
            ? world.WorldSpawn
            : (config.HasSpawn
                ? new Vector3(config.SpawnX, config.SpawnY, config.SpawnZ)
                : new Vector3(0.5f, world.GetSurfaceHeight(0, 0), 0.5f));

        /// <summary>
        /// The player's saved position is updated as well as the live one, so a later save does not
        /// restore the spot below VoidFallY.
        /// </summary>
        void VoidRescue(Conn c)
        {
            if (c.Pos.Y > VoidFallY) return;
            var at = MapSpawn();
            ReleaseBoat(c);
            c.Pos = at;
            c.Seated = false;
            if (c.Idn is Identity voidIdentity)
            {
                voidIdentity.HasPos = true;
                voidIdentity.PosX = at.X; voidIdentity.PosY = at.Y; voidIdentity.PosZ = at.Z;
            }
            Send(c, Net.Frame(w => { w.Write(Net.Teleport); w.Write(at.X); w.Write(at.Y); w.Write(at.Z); }));
            SendServerMsg(c, "You fell into the void — returned to spawn.");
        }

        /// <summary>
        /// A survival player standing in a claim they may use, within 1.5 blocks of a chunk edge,
        /// claims the neighbouring chunk across that edge. They must also be past their
        /// NextFormTime cooldown. For example, X = 33.2 lies in chunk 2 with fx = 1.2, which
        /// selects chunk 1 to the west.
        /// </summary>
        void Expansion(Conn c)
        {
            if (c.Mode != (int)GameMode.Survival || totalSeconds < c.NextFormTime)
                return;

            var (pcx, pcz) = world.ChunkOf(c.Pos.X, c.Pos.Z);
            if (!world.TryGetOwner(pcx, pcz, out int owner) || !CanUseClaim(c, owner))
                return;

            // Find the edge of the player's own chunk we are standing nearest.
            float fx = c.Pos.X - pcx * 16;
            float fz = c.Pos.Z - pcz * 16;
            // Only edges closer than 1.5 blocks qualify. Near a corner the closer edge wins, and
            // on a tie the edge considered first is kept because of the strict comparison.
            float best = 1.5f;
            int ncx = 0, ncz = 0;
            bool found = false;

            void Consider(float dist, int tx, int tz)
            {
                if (dist < best) { best = dist; ncx = tx; ncz = tz; found = true; }
            }
            // Distance from the player's (X,Z) position to each edge of a 16x16 chunk —
            // the Y axis is deliberately untouched so height changes nothing.
            Consider(fx, pcx - 1, pcz);
            Consider(16f - fx, pcx + 1, pcz);
            Consider(fz, pcx, pcz - 1);
            Consider(16f - fz, pcx, pcz + 1);

            if (!found)
                return;
            // While terrain is not ready, the attempt is retried after 2 seconds rather than
            // waiting the full form delay.
            if (!EnsureAuthoritativeTerrainForChunk(ncx, ncz))
            {
                c.NextFormTime = totalSeconds + 2.0;
                SendServerMsg(c, $"Worldweaver is generating terrain for chunk ({ncx},{ncz})...");
                return;
            }

            // Form the neighbour chunk
            EnsureChunkLoaded(ncx, ncz);
            if (world.TryGetOwner(ncx, ncz, out _))
                return;
            world.SetOwner(ncx, ncz, c.OwnerId);
            StartBorderContract(c, ncx, ncz);
            c.NextFormTime = totalSeconds + config.ChunkFormDelaySeconds;
            Send(c, Net.Frame(w => { w.Write(Net.FormCooldown); w.Write(ncx); w.Write(ncz); }));
            BroadcastOwner(ncx, ncz, c.OwnerId, world.IsHomeChunk(ncx, ncz));

            bool isRuinedCastle = world.IsRuinedCastleChunk(ncx, ncz);
            bool isWatchtower = world.IsGeneratedWatchtowerChunk(ncx, ncz);
            bool isCrossing = world.IsGeneratedRiverCrossingChunk(ncx, ncz);
            // Generated castle, watchtower and river-crossing chunks never get a random hazard.
            HazardType hazard = isRuinedCastle || isWatchtower || isCrossing ? HazardType.None : RollHazard();

            // Ruined castles get cave mobs unless already captured, plus a castle warden.
            if (isRuinedCastle)
            {
                if (!world.IsCastleCaptured(ncx, ncz)) SpawnCaveMobsInChunk(ncx, ncz, 4, c.Pos);
                mobs.SpawnCastleWarden(world, ncx, ncz);
                Broadcast(Net.Frame(w => { w.Write(Net.CaveNetwork); w.Write(ncx); w.Write(ncz); }));
            }
            else if (isWatchtower && world.TryFindNearestRuinedCastle(ncx, ncz, out int nearX, out int nearZ))
                SendServerMsg(c, $"A weathered map in the watchtower points toward a ruined castle near chunk ({nearX},{nearZ}).");
            else if (hazard == HazardType.Lava || hazard == HazardType.Fire || hazard == HazardType.Parkour)
            {
                world.ApplyHazard(ncx, ncz, hazard);
                Broadcast(Net.Frame(w => { w.Write(Net.ChunkHazard); w.Write(ncx); w.Write(ncz); }));
            }
            else if (hazard == HazardType.Mobs)
            {
                SpawnCaveMobsInChunk(ncx, ncz, 5, c.Pos);
                Broadcast(Net.Frame(w => { w.Write(Net.ChunkHazardMobs); w.Write(ncx); w.Write(ncz); }));
            }

            Console.WriteLine($"{c.Name} formed chunk ({ncx}, {ncz}) [{hazard}].");
        }

        /// <summary>
        /// NextMobId is read before spawning so that MarkNaturalSpawns can mark the mobs created by
        /// this call.
        /// </summary>
        void SpawnCaveMobsInChunk(int cx, int cz, int count, Vector3 observer)
        {
            int first = mobs.NextMobId;
            mobs.SpawnInChunk(world, cx, cz, count, observer);
            mobs.MarkNaturalSpawns(first, totalSeconds);
        }

        /// <summary>
        /// A survival player standing in a rival's claim that is not a home chunk besieges it. The
        /// timer restarts whenever the player moves to a different chunk or stops qualifying. Once
        /// SiegeDays game days have passed, the chunk is transferred to the player and every client
        /// is told.
        /// </summary>
        void Siege(Conn c)
        {
            if (c.Mode != (int)GameMode.Survival)
            {
                c.Sieging = false;
                return;
            }
            var (ccx, ccz) = world.ChunkOf(c.Pos.X, c.Pos.Z);
            int owner;
            var contestedByAnotherPlayer = world.TryGetOwner(ccx, ccz, out owner)
                && !IsFriendlyClaim(c, owner)
                && !world.IsHomeChunk(ccx, ccz);
            if (!contestedByAnotherPlayer)
            {
                c.Sieging = false;
                return;
            }

            if (!c.Sieging || c.SiegeCX != ccx || c.SiegeCZ != ccz)
            {
                c.Sieging = true;
                c.SiegeCX = ccx;
                c.SiegeCZ = ccz;
                c.SiegeStartDay = gameDay;
            }

            if (gameDay - c.SiegeStartDay >= config.SiegeDays)
            {
                world.TransferChunk(ccx, ccz, c.OwnerId);
                c.Sieging = false;
                BroadcastOwner(ccx, ccz, c.OwnerId, world.IsHomeChunk(ccx, ccz));
                Console.WriteLine($"{c.Name} captured chunk ({ccx}, {ccz}) from #{owner}!");
            }
        }
    }
}
