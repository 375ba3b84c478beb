/*
 * Handles player points, the Worldweaver terrain-tile pipeline, furnace jobs and melee combat on
 * the server. Tile rewards pass through a ledger that blocks repeat credit, and then go to a
 * loaded identity or to a pending map that is claimed later. Mob kills, crafting and furnace
 * output add points through AwardPoints, and herder purchases spend them. Preload, login gating
 * and continuous scanning all go through EnsureAuthoritativeTerrainForChunk, which shares the
 * verifiedAuthoritativeTiles set with tile storage. Furnace requests need a Probe first.
 * TickFurnace counts the timer down and AdvanceFurnace spends inputs. Attacks pass reach, charge,
 * cooldown and stamina checks before damage.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using Alritix.Plugins;
using System.Runtime.InteropServices;

namespace Alritix
{
public partial class NetServer : IPluginNpcHost
{
void AwardWorldweaverContribution(string uid, WorldweaverJob job)
{
// The key joins model revision, seed, tile and uid, so a player is credited once per tile for each
// model and seed. A repeat still notifies the player, with zero awarded.
string ledgerKey = job.ModelRevision + "|" + job.Seed + "|" + job.TileX + "|" + job.TileZ + "|" + uid;
int awarded = worldweaverRewardLedger.Add(ledgerKey) ? WorldweaverPointsPerTile : 0;
if (awarded > 0)
{
// When no identity is loaded, points build up in the pending map, starting from the current
// pending total. ClaimPendingWorldweaverPoints later moves them onto the identity.
if (identities.TryGetValue(uid, out var identity))
identity.Points = Math.Max(0, identity.Points + awarded);
else pendingWorldweaverPoints[uid] = WorldweaverPointTotal(uid) + awarded;
}
// The total is read after crediting, so the reward message carries the new balance.
int total = WorldweaverPointTotal(uid);
foreach (Conn connection in conns.Values)
{
// One uid can have several live connections. Each one that matches gets the update.
if (!connection.Alive || connection.Uid != uid) continue;
if (connection.Idn != null) SendPoints(connection);
// Agent connections get a reward frame with the job id, the amount awarded (0 for a repeat) and
// the total.
if (connection.IsWorldweaverAgent)
Send(connection, Net.Frame(writer =>
{
writer.Write(Net.WorldweaverReward);
WorldweaverCodec.WriteReward(writer, new WorldweaverReward(job.JobId, job.TileX, job.TileZ, awarded, total,
awarded > 0 ? $"Quorum approved tile ({job.TileX},{job.TileZ})." : "This contribution was already credited."));
}));
}
if (awarded > 0)
Console.WriteLine($"Worldweaver awarded {awarded} points to {uid} for tile ({job.TileX},{job.TileZ}).");
}

int WorldweaverPointTotal(string uid)
{
// A loaded identity takes priority over pending points, and an unknown uid totals 0.
if (identities.TryGetValue(uid, out var identity)) return identity.Points;
return pendingWorldweaverPoints.TryGetValue(uid, out int pending) ? pending : 0;
}

void ClaimPendingWorldweaverPoints(Identity? identity)
{
// Remove takes the pending amount out in one step, so a second claim finds nothing. Non-positive
// amounts are discarded.
if (identity == null || !pendingWorldweaverPoints.Remove(identity.Uid, out int pending) || pending <= 0) return;
identity.Points = Math.Max(0, identity.Points + pending);
}

void StoreAcceptedWorldweaverTile(WorldweaverJob job, byte[] envelope)
{
// Any character other than a letter, digit, '-' or '_' becomes '_', so "v1.2/x" becomes the
// directory "v1_2_x".
string modelDirectory = new string(job.ModelRevision.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray());
string directory = System.IO.Path.Combine(worldweaverCacheDirectory, modelDirectory, job.Seed.ToString());
System.IO.Directory.CreateDirectory(directory);
string path = System.IO.Path.Combine(directory, $"{job.TileX}_{job.TileZ}.edt");
string temporaryPath = path + ".tmp";
// The bytes are written to a .tmp file first and then moved over the final name. A partly written
// file therefore never appears under the tile's path.
System.IO.File.WriteAllBytes(temporaryPath, envelope);
System.IO.File.Move(temporaryPath, path, overwrite: true);
// Marking the tile verified lets later chunk checks skip the disk read.
verifiedAuthoritativeTiles.Add((job.TileX, job.TileZ));
}

/// <summary>
/// Returns true only when every tile under the chunk's 16x16 block area is cached. Missing tiles
/// are enqueued and false is returned. Other generators need no tiles.
/// </summary>
bool EnsureAuthoritativeTerrainForChunk(int chunkX, int chunkZ)
{
if (config.Generator != TerrainGeneratorKind.Diffusion) return true;
int chunkOriginX = chunkX * 16;
int chunkOriginZ = chunkZ * 16;
const int tileSpan = WorldweaverCodec.CurrentTileSize;
// Blocks origin through origin+15 are mapped to tile indices. A chunk that straddles a tile border
// therefore touches two tiles on that axis.
int firstTileX = CachedAuthoritativeTerrainProvider.FloorDiv(chunkOriginX, tileSpan);
int lastTileX = CachedAuthoritativeTerrainProvider.FloorDiv(chunkOriginX + 16 - 1, tileSpan);
int firstTileZ = CachedAuthoritativeTerrainProvider.FloorDiv(chunkOriginZ, tileSpan);
int lastTileZ = CachedAuthoritativeTerrainProvider.FloorDiv(chunkOriginZ + 16 - 1, tileSpan);
bool cached = true;
for (int tileX = firstTileX; tileX <= lastTileX; tileX++)
for (int tileZ = firstTileZ; tileZ <= lastTileZ; tileZ++)
{
if (verifiedAuthoritativeTiles.Contains((tileX, tileZ))) continue;
// A disk hit is remembered in memory so the next check skips the read.
if (authoritativeTerrainCache.TryRead(config.Seed, tileX, tileZ, worldweaverModelRevision, out _))
verifiedAuthoritativeTiles.Add((tileX, tileZ));
else
{
worldweaver.Enqueue(config.Seed, tileX, tileZ, WorldweaverCodec.CurrentTileSize, tileSchema: WorldweaverCodec.CurrentTileSchema, worldweaverModelRevision);
// The loop continues after a miss, so all of the chunk's missing tiles are queued in one pass.
cached = false;
}
}
return cached;
}

/// <summary>
/// Walks tiles outward in a square spiral from the origin, topping the worldweaver queue up to
/// config.WorldweaverQueuedTiles.
/// </summary>
void QueueContinuousWorldweaverJobs()
{
if (!config.WorldweaverContinuous || worldweaverContinuousComplete ||
config.Generator != TerrainGeneratorKind.Diffusion) return;
// At most 4096 spiral steps run per call, which bounds the work when many tiles are already
// verified. The cursor persists, so the next call resumes where this one stopped.
const int maximumScans = 4096;
int scans = 0;
while (worldweaver.PendingJobCount < config.WorldweaverQueuedTiles && scans++ < maximumScans)
{
(int x,int z) position = SpiralPoint(worldweaverContinuousCursor++);
// The ring number is the larger absolute coordinate.
int maximumDistance = Math.Max(Math.Abs(position.x), Math.Abs(position.z));
int radiusBlocks = config.WorldweaverMaximumRadiusBlocks;
// The nearest block of ring r lies at least (r-1) tiles out; for ring 5 that is 4 × tile size.
// Once that exceeds the radius, no later spiral index can intersect the circle, so the frontier
// ends for good.
if (radiusBlocks > 0 && Math.Max(0, maximumDistance - 1) * WorldweaverCodec.CurrentTileSize > radiusBlocks)
{
worldweaverContinuousComplete = true;
Console.WriteLine($"Continuous Worldweaver frontier complete at {radiusBlocks:N0} blocks: {verifiedAuthoritativeTiles.Count:N0} tile(s) verified in this run.");
return;
}
// Corner tiles of a ring can fall outside the circle while the ring itself is still in range, so
// they are skipped without ending the scan.
if (radiusBlocks > 0 && !TileIntersectsRadius(position.x, position.z, radiusBlocks)) continue;
if (verifiedAuthoritativeTiles.Contains(position)) continue;
if (authoritativeTerrainCache.TryRead(config.Seed, position.x, position.z, worldweaverModelRevision, out _))
verifiedAuthoritativeTiles.Add(position);
else worldweaver.Enqueue(config.Seed, position.x, position.z, WorldweaverCodec.CurrentTileSize, tileSchema: WorldweaverCodec.CurrentTileSchema, worldweaverModelRevision);
}
}

/// <summary>
/// Measures from the origin to the nearest block of the tile's square and compares against the
/// radius squared. Long arithmetic keeps large tiles and radii from overflowing.
/// </summary>
static bool TileIntersectsRadius(int tileX, int tileZ, int radius)
{
const long tileSpan = WorldweaverCodec.CurrentTileSize;
long minimumX = tileX * tileSpan, maximumX = minimumX + tileSpan - 1;
long minimumZ = tileZ * tileSpan, maximumZ = minimumZ + tileSpan - 1;
// Zero when the tile spans the axis. Tile 0 covers 0..S-1, giving 0, and tile -1 covers -S..-1, so
// its maximum of -1 gives a distance of 1.
long distanceX = minimumX > 0 ? minimumX : maximumX < 0 ? -maximumX : 0;
long distanceZ = minimumZ > 0 ? minimumZ : maximumZ < 0 ? -maximumZ : 0;
return distanceX * distanceX + distanceZ * distanceZ <= (long)radius * radius;
}

/// <summary>
/// Index 0 is the origin, and ring r holds indices (2r-1)² through (2r+1)²-1.
/// </summary>
static (int X,int Z) SpiralPoint(long index)
{
if (index <= 0) return (0,0);
// Index 8 gives sqrt(9)=3, (3-1)/2=1, so ring 1. Index 9 gives sqrt(10)≈3.16, and 1.08 rounds up
// to ring 2.
long ring = (long)Math.Ceiling((Math.Sqrt(index + 1) - 1) / 2.0);
long sideLength = ring * 2;
// Counts back from the ring's last index. For index 1 this is 9-1-1=7, which passes three sides of
// length 2 and lands on (1,0). For index 8 it is 0, which gives (1,-1).
long distanceFromCorner = (ring * 2 + 1) * (ring * 2 + 1) - 1 - index;
if (distanceFromCorner < sideLength) return ((int)(ring - distanceFromCorner), (int)-ring);
distanceFromCorner -= sideLength;
if (distanceFromCorner < sideLength) return ((int)-ring, (int)(-ring + distanceFromCorner));
distanceFromCorner -= sideLength;
if (distanceFromCorner < sideLength) return ((int)(-ring + distanceFromCorner), (int)ring);
distanceFromCorner -= sideLength;
return ((int)ring, (int)(ring - distanceFromCorner));
}

/// <summary>
/// Runs only for survival servers using diffusion. Chunks in the centred square that are missing
/// from the save are listed and their tiles requested up front, so tile jobs start before anyone
/// joins.
/// </summary>
void ConfigureWorldweaverPreload()
{
if (config.Role != ServerRole.Survival || config.Generator != TerrainGeneratorKind.Diffusion ||
config.WorldweaverPreloadChunksAcross <= 0) return;
var terrain = WorldweaverPreloadPlan.CenteredSquare(config.WorldweaverPreloadChunksAcross);
worldweaverPreloadTotalChunks = terrain.Count;
foreach (var (chunkX, chunkZ) in terrain)
if (ChunkExists(chunkX, chunkZ)) worldweaverPreloadCompletedChunks++;
else
{
worldweaverPreloadChunks.Add((chunkX, chunkZ));
EnsureAuthoritativeTerrainForChunk(chunkX, chunkZ);
}
if (worldweaverPreloadChunks.Count == 0)
{
Console.WriteLine($"Worldweaver preload ready: all {worldweaverPreloadTotalChunks} full chunks were loaded from the world save.");
return;
}
// Clearing the flag holds PrepareTerrainForHello back until AdvanceWorldweaverPreload finishes the
// list.
worldweaverPreloadComplete = false;
Console.WriteLine($"Worldweaver preload queued: {worldweaverPreloadTotalChunks} full chunks " +
$"({worldweaverPreloadCompletedChunks} saved, {worldweaver.PendingJobCount} missing GPU tile job(s)). " +
"Players will wait until the centered preload region is built and saved.");
}

/// <summary>
/// Called repeatedly, with at most one chunk build in flight. Each call collects a finished build,
/// skips chunks that already exist, and starts the next build only once that chunk's tiles are
/// cached.
/// </summary>
void AdvanceWorldweaverPreload()
{
if (worldweaverPreloadComplete) return;
// A build that is still running makes this call a no-op.
if (worldweaverPreloadGeneration is { IsCompleted: false }) return;
if (worldweaverPreloadGeneration != null)
{
try
{
// GetResult rethrows a build failure into the catch. The index is not advanced on failure, so the
// same chunk is built again on a later call.
world.InstallGeneratedChunk(worldweaverPreloadGeneration.GetAwaiter().GetResult());
worldweaverPreloadIndex++;
worldweaverPreloadCompletedChunks++;
// Progress is logged every 64 chunks and at the end.
if (worldweaverPreloadCompletedChunks == worldweaverPreloadTotalChunks || worldweaverPreloadCompletedChunks % 64 == 0)
Console.WriteLine(
$"Worldweaver preload: {worldweaverPreloadCompletedChunks}/{worldweaverPreloadTotalChunks} full chunks built.");
}
catch (Exception e)
{
// Keep the chunk queued so a failed build is retried.
Console.WriteLine($"Worldweaver preload chunk ({worldweaverPreloadGenerating.X},{worldweaverPreloadGenerating.Z}) failed and will retry: {e.Message}");
}
// Cleared on both success and failure so the next call can start a build.
worldweaverPreloadGeneration = null;
}
// Chunks that came to exist by other means are skipped and counted as completed.
while (worldweaverPreloadIndex < worldweaverPreloadChunks.Count &&
ChunkExists(worldweaverPreloadChunks[worldweaverPreloadIndex].X,
worldweaverPreloadChunks[worldweaverPreloadIndex].Z))
{
worldweaverPreloadIndex++;
worldweaverPreloadCompletedChunks++;
}
if (worldweaverPreloadIndex >= worldweaverPreloadChunks.Count)
{
worldweaverPreloadComplete = true;
// Persistent worlds save once here, so the preloaded region is written to the save.
if (config.Persistent) SaveWorld();
Console.WriteLine($"Worldweaver preload ready: {worldweaverPreloadTotalChunks} full chunks are available before player join.");
return;
}
var (chunkX, chunkZ) = worldweaverPreloadChunks[worldweaverPreloadIndex];
// Missing tiles were just enqueued, so this returns and the same chunk is retried on a later call.
if (!EnsureAuthoritativeTerrainForChunk(chunkX, chunkZ)) return;
worldweaverPreloadGenerating = (chunkX, chunkZ);
worldweaverPreloadGeneration = GenerateChunkAtLowPriority(chunkX, chunkZ);
}

// Player login waits for the centred preload and until the player's home chunk and current
// position are authoritative.
bool PrepareTerrainForHello(string uid)
{
// Other roles and generators never make login wait.
if (config.Role != ServerRole.Survival || config.Generator != TerrainGeneratorKind.Diffusion) return true;
if (!worldweaverPreloadComplete) return false;
if (identities.TryGetValue(uid, out var id))
{
// The & in &= does not short-circuit, so the current-position check still runs, and queues its
// tiles, when the home chunk is not ready.
bool homeReady = EnsureAuthoritativeTerrainForChunk(id.HomeCX, id.HomeCZ);
if (id.HasPos)
{
var (currentX, currentZ) = world.ChunkOf(id.PosX, id.PosZ);
homeReady &= EnsureAuthoritativeTerrainForChunk(currentX, currentZ);
}
return homeReady;
}
// For a uid with no identity, the chunk returned by AllocateChunk is the one checked.
var (chunkX, chunkZ) = AllocateChunk();
return EnsureAuthoritativeTerrainForChunk(chunkX, chunkZ);
}

void ResumeTerrainWaiters()
{
if (config.Generator != TerrainGeneratorKind.Diffusion) return;
foreach (var waiting in conns.Values)
if (waiting.Alive && waiting.WaitingForTerrain && PrepareTerrainForHello(waiting.Uid))
{
// The flag is cleared before OnHello replays the stored hello fields.
waiting.WaitingForTerrain = false;
OnHello(waiting, waiting.Uid, waiting.Name, waiting.ColorIndex, waiting.PendingVMajor,
waiting.PendingVMinor, waiting.PendingVPatch, waiting.PendingBlockTypeCount);
}
}

void OnInvSync(Conn c, System.IO.BinaryReader r)
{
int[] loaded = PlayerResourceCodec.ReadInventory(r);
// Extra entries are ignored and negative counts become 0. A shorter array leaves the remaining
// slots unchanged.
for (int i = 0; i < loaded.Length && i < c.Inventory.Length; i++)
c.Inventory[i] = Math.Max(0, loaded[i]);
}

void SendInventory(Conn c) => Send(c, Net.Frame(w =>
{
w.Write((byte)25);
PlayerResourceCodec.WriteInventory(w, c.Inventory, 361);
}));

void OnFurnaceAction(Conn c, BinaryReader reader)
{
// Only joined players with an identity are served. An unknown action returns without a reply, and
// each handled action replies with the job state and the count produced, which is 0 unless Advance
// crafted something.
if (!c.Joined || c.Idn is null) return;
FurnaceAction action = (FurnaceAction)reader.ReadByte();
byte produced = 0;
switch (action)
{
case FurnaceAction.Probe:
c.FurnaceReady = true;
break;
case FurnaceAction.Start:
// Until a Probe arrives, Start, Advance and Cancel return silently with no reply.
if (!c.FurnaceReady) return;
StartFurnace(c, reader);
break;
case FurnaceAction.Advance:
if (!c.FurnaceReady) return;
produced = AdvanceFurnace(c);
break;
case FurnaceAction.Cancel:
if (!c.FurnaceReady) return;
c.Idn.Furnace = null;
break;
default:
return;
}
Send(c, Net.Frame(w =>
{
w.Write(Net.FurnaceJob);
FurnaceCodec.WriteState(w, c.Idn.Furnace, produced);
}));
}

static void TickFurnace(Conn c, float dt)
{
// The timer counts down only for live, joined, probed, non-spectator players and stops at 0. The
// craft itself happens only when the client sends Advance.
if (!c.Alive || !c.Joined || !c.FurnaceReady) return;
var furnace = c.Idn?.Furnace;
if (furnace is not null && c.Mode != (byte)GameMode.Spectator)
furnace.SecondsLeft = Math.Max(0, furnace.SecondsLeft - dt);
}

void StartFurnace(Conn c, BinaryReader reader)
{
int x = reader.ReadInt32(), y = reader.ReadInt32(), z = reader.ReadInt32();
Recipe? recipe = FurnaceJobState.StartRecipeFor((ItemType)reader.ReadUInt16());
int count = reader.ReadByte();
// The fuel byte is optional. When the stream has no more bytes, CoalFirst is used.
FurnaceFuel fuel = reader.BaseStream.Position < reader.BaseStream.Length
? (FurnaceFuel)reader.ReadByte() : FurnaceFuel.CoalFirst;
// Each identity can run one job at a time, and the block must be inside the world border with y
// between -64 and 319.
if (c.Idn!.Furnace is not null || recipe is null ||
!FurnaceJobState.ValidFuel(fuel) ||
c.Mode == (byte)GameMode.Spectator || !WorldBorder.ContainsBlock(x, z) || y is < -64 or > 319) return;
// The player's eye (1.62 above the feet) must be within 7 blocks of the block centre; 49 is 7
// squared.
float distanceX = c.Pos.X - (x + 0.5f), distanceY = c.Pos.Y + 1.62f - (y + 0.5f), distanceZ = c.Pos.Z - (z + 0.5f);
if (distanceX * distanceX + distanceY * distanceY + distanceZ * distanceZ > 49f ||
!Blocks.IsFurnace(world.GetBlock(x, y, z))) return;
// The requested count is capped at the number of runs the inventory can pay for right now.
int runs = Math.Min(count, FurnaceRuns(c.Inventory, recipe, 0, fuel));
if (runs == 0) return;
c.Idn.Furnace = new FurnaceJobState { X = x, Y = y, Z = z, Output = recipe.Output,
Remaining = runs, SecondsLeft = 4f, Fuel = fuel };
}

// Load the furnace's chunk if it is not resident so the job can finish after the player has walked away.
byte AdvanceFurnace(Conn c)
{
var furnace = c.Idn!.Furnace;
// Nothing happens until the 4-second timer has reached 0.
if (furnace is null || furnace.SecondsLeft > 0 || c.Mode == (byte)GameMode.Spectator) return 0;
var (chunkX, chunkZ) = world.ChunkOf(furnace.X, furnace.Z);
if (world.GetChunk(chunkX, chunkZ) is null) LoadResidentChunk(chunkX, chunkZ);
var recipe = FurnaceJobState.RecipeFor(furnace.Output);
int[] items = c.Inventory;
// The job is dropped when the furnace block is gone or the next run can no longer be paid for.
if (!Blocks.IsFurnace(world.GetBlock(furnace.X, furnace.Y, furnace.Z)) ||
FurnaceRuns(items, recipe, furnace.LavaHeat, furnace.Fuel) == 0) { c.Idn.Furnace = null; return 0; }
var fuelInput = furnace.LavaHeat == 0
? FurnaceJobState.NextSolidFuel(items, furnace.Fuel, recipe.Output) : ItemType.None;
// Fuel is spent in this order: stored lava heat, then solid fuel, then a lava bucket, then coal. A
// bucket powers this run, returns an empty bucket and stores 7 more runs, so it covers 8 runs in
// all.
if (furnace.LavaHeat > 0) furnace.LavaHeat--;
else if (fuelInput != ItemType.None) items[(int)fuelInput]--;
else if (FurnaceJobState.AvailableLavaBuckets(items) > 0) { items[(int)ItemType.LavaBucket]--; items[(int)ItemType.EmptyBucket]++; furnace.LavaHeat = 7; }
else items[(int)ItemType.Coal]--;
// Charcoal uses one wood chosen by CharcoalWoodFor. Other recipes deduct each input except water,
// which is never consumed.
if (recipe.Output == ItemType.Charcoal) items[(int)FurnaceJobState.CharcoalWoodFor(items)]--;
else foreach ((ItemType input, int needed) in recipe.Inputs)
if (input != ItemType.Water) items[(int)input] -= needed;
items[(int)recipe.Output] += recipe.OutCount;
// The job ends when its runs are used up or the next run is unaffordable. Otherwise it re-arms for
// another 4 seconds.
if (--furnace.Remaining == 0 || FurnaceRuns(items, recipe, furnace.LavaHeat, furnace.Fuel) == 0) c.Idn.Furnace = null;
else furnace.SecondsLeft = 4f;
SendInventory(c);
// Crafting points are awarded once per completed run.
OnCraftPoints(c, recipe.Output, recipe.OutCount);
return (byte)recipe.OutCount;
}

static int FurnaceRuns(int[] items, Recipe recipe, int heat, FurnaceFuel fuel)
{
// Runs are also capped so the output count cannot overflow. With 2,147,483,640 already held and
// OutCount 4, (2,147,483,647-2,147,483,640)/4 allows 1 run.
int runs = Math.Min(FurnaceJobState.FuelRuns(items, heat, fuel, recipe.Output, true), (int.MaxValue - items[(int)recipe.Output]) / recipe.OutCount);
if (recipe.Output == ItemType.Charcoal)
return Math.Min(runs, FurnaceJobState.CharcoalWoodCount(items));
foreach ((ItemType input, int needed) in recipe.Inputs)
if (input != ItemType.Water) runs = Math.Min(runs, items[(int)input] / needed);
return runs;
}

void OnArmorSync(Conn c, System.IO.BinaryReader r)
{
ItemType[] loaded = PlayerResourceCodec.ReadArmor(r);
for (int i = 0; i < loaded.Length; i++) {
    ItemType kind = loaded[i];
    // Slots 0-3 accept only armour that belongs to that slot. Any later slot accepts only a
    // shield, and anything else becomes None.
    bool validArmor = i < 4 ? Items.IsArmor(kind) && (int)Items.ArmorSlotFor(kind) == i : kind == ItemType.Shield;
    c.Armor[i] = validArmor ? kind : ItemType.None;
}
}

void SendArmor(Conn c) => Send(c, Net.Frame(w => { w.Write(Net.SetArmor); PlayerResourceCodec.WriteArmor(w, c.Armor); }));
void SendArmorWear(Conn c) => Send(c, Net.Frame(w => { w.Write(Net.ArmorWear); PlayerResourceCodec.WriteInventory(w, c.Idn.ArmorWear, 0); }));
void SendPoints(Conn c) => Send(c, Net.Frame(w => { w.Write((byte)32); PlayerResourceCodec.WriteValue(w, c.Idn?.Points ?? 0); }));
void AwardPoints(Conn c, int amount)
{
    // Only survival and adventure players earn points. Non-positive amounts are ignored, and the
    // balance never drops below 0.
    if (amount <= 0 || c?.Idn is null || (GameMode)c.Mode != GameMode.Survival && (GameMode)c.Mode != GameMode.Adventure) return;
    c.Idn.Points = Math.Max(0, c.Idn.Points + amount); SendPoints(c);
}
/// <summary>
/// Base value is 5. An iron sword adds 10, and any other tool adds 5 per tier, so a tier-2 tool
/// gives 15.
/// </summary>
static int MobPointValue(Mob m) { int value = 5; if (m.Held == ItemType.IronSword) value += 10; else if (Items.IsTool(m.Held)) value += Items.Tier(m.Held) * 5; return value; }
void DamageMob(Conn? c, int mobId, int dmg, string verb, bool gliderShot = false)
{
// Player hits on guards and NPCs are ignored. A null connection is environmental damage, which
// passes a zero knockback direction.
if (!mobs.Mobs.TryGetValue(mobId, out var damaged) || c != null && (damaged.Guard || damaged.IsNpc)) return;
bool died = mobs.Damage(mobId, dmg, c == null ? Vector3.Zero : damaged.Pos - c.Pos, c == null);
if (c != null && damaged.Species == MobSpecies.MountainEagle) MountainEagleHit(c, damaged, died, gliderShot);
// Every hit is broadcast together with whether it killed the mob.
Broadcast(Net.Frame(w => { w.Write(Net.MobHurt); w.Write(mobId); w.Write(died); }));
if (!died) return;
// A destroyed nest handles its own outcome, and no points are awarded for it.
if (damaged.Species == MobSpecies.MountainEagleNest) { DestroyMountainEagleNest(c, damaged); return; }
// A warden killed without a player falls through to the fortress-boss or normal-drop branches.
if (c != null && damaged.Warden) DefeatCastleWarden(c, damaged);
else if (damaged.FortressBoss != FortressBossKind.None) DefeatFortressBoss(c, damaged);
else SpawnMobDrops(damaged.Pos, MobManager.DeathDrops(damaged));
// Environmental kills award no points.
if (c == null) return;
AwardPoints(c, MobPointValue(damaged));
Console.WriteLine($"{c.Name} {verb} a mob (+{MobPointValue(damaged)} pts, {c.Idn?.Points ?? 0} total).");
}

void OnCraftPoints(Conn c, ItemType item, int produced)
{
if (!c.Joined || !Enum.IsDefined(item)) return;
// The produced count is clamped to 1..64 before it is valued.
produced = Math.Clamp(produced, 1, 64);
AwardPoints(c, PointEconomy.CraftingValue(item, produced));
}

void OnHerderPurchase(Conn c, int herderId, ItemType item, int count)
{
// Purchases are limited to 1-64 items of herder stock, by joined non-spectators.
if (!c.Joined || c.Inventory == null || c.Idn == null || c.Mode == (byte)GameMode.Spectator || !PointEconomy.IsHerderStock(item) || count is < 1 or > 64) return;
// The buyer must be within 6 blocks of a sheep herder; 36 is 6 squared.
if (!mobs.Mobs.TryGetValue(herderId, out var herder) || herder.Species != MobSpecies.SheepHerder || Vector3.DistanceSquared(c.Pos,herder.Pos) > 36f) {
    SendServerMsg(c, "Move closer to the sheep herder."); SendPoints(c); return;
}
// Affordability uses integer division, so 10 points at a price of 3 buys at most 3.
int price = PointEconomy.HerderPrice(item), affordable = c.Idn.Points / price, bought = Math.Min(count, affordable);
int slot = (int)item; if (bought <= 0) { SendServerMsg(c, $"You need {price} points for {Items.Name(item)}."); SendPoints(c); return; }
// Capped so the inventory count cannot overflow.
bought = Math.Min(bought, int.MaxValue - c.Inventory[slot]); if (bought == 0) { SendServerMsg(c, "You cannot carry more " + Items.Name(item) + "."); SendPoints(c); return; }
c.Idn.Points -= price * bought; c.Inventory[slot] += bought; SendInventory(c); SendPoints(c);
SendServerMsg(c, $"Purchased {bought}x {Items.Name(item)} for {price * bought} points.");
}

void DefeatCastleWarden(Conn c, Mob warden)
{
    var (chunkX,chunkZ) = world.ChunkOf(warden.Pos.X,warden.Pos.Z);
    // Nothing further happens if the castle capture is refused.
    if (!world.CaptureCastle(chunkX,chunkZ,c.OwnerId)) return;
    CompleteFactionContract(c, FactionContractKind.ClearRuin);
    var reward = new int[Items.Count]; reward[(int)ItemType.Shield] = 1; reward[(int)ItemType.GoldIngot] = 6; reward[(int)ItemType.CopperIngot] = 2; reward[(int)ItemType.Diamond] = 1; DropLoot(warden.Pos, reward);
    if (world.IsCastleKeepChunk(chunkX,chunkZ)) // repaint the 3x3 keep area once ownership changes
        for (int ncx = chunkX - 1; ncx <= chunkX + 1; ncx++)
            for (int ncz = chunkZ - 1; ncz <= chunkZ + 1; ncz++) BroadcastOwner(ncx,ncz,c.OwnerId,world.IsHomeChunk(ncx,ncz));
    mobs.SpawnDungeonCaptain(world, chunkX, chunkZ);
    SendServerMsg(c, "Underground Fortress: descend through the Collapsed Mine and defeat the Buried Foreman.");
    Broadcast(Net.Frame(w => { w.Write(Net.ChatMsg); w.Write("★ " + c.Name + " defeated the Ruined Warden and claimed the castle!"); }));
}

void DefeatFortressBoss(Conn? c, Mob boss)
{
    var (chunkX, chunkZ) = world.ChunkOf(boss.Pos.X, boss.Pos.Z);
    var kind = boss.FortressBoss;
    world.MarkFortressBossDefeated(chunkX, chunkZ, kind);
    SpawnMobDrops(boss.Pos, MobManager.FortressBossDrops(kind));
    // The crown goes straight to the killer's inventory, or is dropped as loot when no player made
    // the kill.
    if (kind == FortressBossKind.KingVarrik && c != null) { c.Inventory[(int)ItemType.RoyalCrownLost]++; SendInventory(c); }
    else if (kind == FortressBossKind.KingVarrik) { var crown = new int[Items.Count]; crown[(int)ItemType.RoyalCrownLost]=1; DropLoot(boss.Pos, crown); }
    int alarmGeneration = mobs.EscalateFortressAlarm(world, chunkX, chunkZ);
    mobs.SpawnDungeonCaptain(world, chunkX, chunkZ);
    if (c == null) return;
    SendServerMsg(c, World.FortressDistrictName(kind) + ": defeated " + World.FortressBossName(kind) + ". " +
        world.FortressProgressMessage(chunkX, chunkZ, kind));
    // The alarm message is sent only for bosses other than King Varrik.
    if (alarmGeneration > 0 && kind != FortressBossKind.KingVarrik)
        SendServerMsg(c, $"Fortress alarm level {alarmGeneration}: reinforcements have entered the stronghold.");
}
void UpdateStamina(Conn c)
{
    // Stamina regenerates lazily from the elapsed time. The timestamp always advances, so time
    // spent blocking or in the regen delay is never credited later.
    double elapsed = Math.Max(0, totalSeconds - c.StaminaUpdatedAt);
    c.StaminaUpdatedAt = totalSeconds;
    if (!c.Blocking && totalSeconds >= c.StaminaRegenBlockedUntil)
        c.Stamina = Math.Min(Items.MaxStamina, c.Stamina + (float)elapsed * Items.StaminaRegenPerSecond);
}
void SendCombatState(Conn c, byte feedback = 0)
    => Send(c, Net.Frame(w => { w.Write(Net.CombatState); w.Write(c.Stamina); w.Write((byte)c.ComboStep); w.Write(feedback); }));
bool SpendStamina(Conn c, float amount)
{
    UpdateStamina(c);
    // A 0.001 tolerance absorbs float rounding. A refusal still sends the state so the client can
    // correct itself.
    if (c.Stamina + 0.001f < amount) { SendCombatState(c); return false; }
    // Spending stamina postpones regeneration by StaminaRegenDelay.
    c.Stamina -= amount; c.StaminaRegenBlockedUntil = totalSeconds + Items.StaminaRegenDelay;
    SendCombatState(c); return true;
}
int AdvanceCombo(Conn c, ItemType held, CombatMove move)
{
    // A heavy attack or a non-sword weapon resets the combo.
    if (move == CombatMove.Heavy || Items.Kind(held) != ToolKind.Sword) { c.ComboStep = 0; c.ComboExpires = 0; return 0; }
    // Within the window the step cycles 0, 1, 2, 0. After the window expires it restarts at 0.
    c.ComboStep = totalSeconds <= c.ComboExpires ? (c.ComboStep + 1) % 3 : 0;
    c.ComboExpires = totalSeconds + Items.ComboWindowSeconds; return c.ComboStep;
}
void SetBlocking(Conn c, bool blocking)
{
    UpdateStamina(c);
    // Blocking needs a shield in armour slot 4 and stamina above 0.
    bool canBlock = c.Armor?.Length > 4 && c.Armor[4] == ItemType.Shield;
    c.Blocking = blocking && canBlock && c.Stamina > 0;
    if (c.Blocking) c.BlockRaisedTime = totalSeconds;
    SendCombatState(c);
}
void OnCombatDodge(Conn c)
{
    if (!c.Joined || c.Mode == (byte)GameMode.Spectator || totalSeconds < c.NextDodgeTime) return;
    if (!SpendStamina(c, Items.DodgeStaminaCost)) return;
    // Dodges have a 0.8-second cooldown, and a dodge lowers the block.
    c.NextDodgeTime = totalSeconds + 0.8; c.Blocking = false;
}
bool BeginAttack(Conn c, ItemType held, CombatMove move, out int comboStep)
{
    comboStep = 0;
    // The claimed item must match the item the server has recorded as held.
    if (held != c.Held || (move != CombatMove.Light && move != CombatMove.Heavy)) return false;
    // Verify the server-observed charge before spending stamina or arming the cooldown.
    if (move == CombatMove.Heavy && (c.CombatChargeItem != held ||
        totalSeconds - c.CombatChargeStartedAt < 0.357f)) return false;
    // Stamina is spent last, so an attack refused for blocking or cooldown costs nothing.
    if (c.Blocking || totalSeconds < c.NextAttackTime || !SpendStamina(c, Items.AttackStaminaCost(held, move))) return false;
    comboStep = AdvanceCombo(c, held, move);
    c.NextAttackTime = totalSeconds + Items.AttackRecovery(held, move);
    // Resetting the charge means each heavy attack needs a fresh charge.
    c.CombatChargeStartedAt = double.NegativeInfinity;
    SendCombatState(c);
    return true;
}

void OnAttackMob(Conn c, int mobId, ItemType held, CombatMove move)
{
    if (!c.Joined || c.Mode == (byte)GameMode.Spectator || !mobs.Mobs.TryGetValue(mobId, out var m)) return;
    MobManager.TargetDimensions(m.Species, out float halfWidth, out float height);
    // The reach test runs from the eye to the closest point of the mob's box, and sneaking lowers
    // the eye by 0.28.
    var eye = c.Pos + new Vector3(0f, 1.62f - (c.Sneaking ? 0.28f : 0f), 0f);
    float dx = Math.Clamp(eye.X, m.Pos.X - halfWidth, m.Pos.X + halfWidth) - eye.X;
    float dy = Math.Clamp(eye.Y, m.Pos.Y, m.Pos.Y + height) - eye.Y;
    float dz = Math.Clamp(eye.Z, m.Pos.Z - halfWidth, m.Pos.Z + halfWidth) - eye.Z;
    // The extra 0.5 adds tolerance on top of the weapon's reach.
    float reach = Items.AttackReach(held) + 0.5f;
    if (dx * dx + dy * dy + dz * dz > reach * reach) return;
    // Stay cosmetic: stop swing spam but do no damage.
    if (m.IsNpc)
    {
        // Hitting an NPC sets a cooldown of one fifth of the normal length and deals no damage.
        c.NextAttackTime = totalSeconds + Items.AttackCooldown(held) * 0.2f; c.LastAttackTime = totalSeconds;
        string name;
        // An NPC with no registered name is reported with an empty name.
        plugins.NpcInteract(ToPluginPlayer(c), m.Id, npcNames.TryGetValue(m.Id, out name) ? name : "", (ushort)held);
        return;
    }
    if (!BeginAttack(c, held, move, out int comboStep)) return;
    (int dmg, _) = Items.CombatHit(held, totalSeconds - c.LastAttackTime, move, comboStep);
    // Updated only after CombatHit, because the time since the previous attack feeds into the
    // damage.
    c.LastAttackTime = totalSeconds;
    DamageMob(c, mobId, dmg, "killed");
}
}

}
