/*
 * Steps a lift platform one block from its current cell to the next cell. After the check passes,
 * it scans every joined, live player for anyone who blocks the move and collects the riders
 * standing on the platform. Then it applies and broadcasts the two block edits, and moves each
 * rider and sends them a numbered notice. Conn holds per-connection state, including the lift
 * counter and flag that this step sets. Identity holds per-player saved data, and its stored
 * height is kept equal to a rider's new height. The arrow, territory and listing types only hold
 * data.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Numerics;

namespace Alritix;

public partial class NetServer
{
    /// <summary>
    /// Returns false without touching the world when the check fails, when any player blocks the
    /// move, or when the first edit fails. On true, the platform has moved and every rider has been
    /// moved and sent a notice.
    /// </summary>
    private bool TryStepPulleyLift(Conn caller, PulleyLift.Trip trip)
    {
        if (!CanStepPulleyLift(caller, trip))
            return false;

        Vector3i platform = trip.Platform;
        Vector3i next = trip.Next;
        // Riders are only collected during the scan and moved after it. A blocking player found
        // late in the scan therefore leaves earlier riders unchanged.
        var riders = new List<Conn>();

        foreach (Conn player in conns.Values)
        {
            // Players not yet joined, no longer alive, or in mode 3 neither block the lift nor
            // ride it.
            if (!player.Joined || !player.Alive || player.Mode == 3)
                continue;

            Vector3 pos = player.Pos;
            // A player counts as riding only when Vehicle is 0 and they are not seated. The flag
            // goes into the block test, so a rider on the platform is judged differently from a
            // bystander.
            bool riding = player.Vehicle == 0 && !player.Seated && PulleyLift.Riding(platform, pos.X, pos.Y, pos.Z);
            // A single blocking player aborts the whole step before any block is edited.
            if (PulleyLift.BlockedByPlayer(LiftBlockAt, platform, next, riding, pos.X, pos.Y, pos.Z, 0.3f, 1.8f))
                return false;
            if (riding)
                riders.Add(player);
        }

        // The new platform cell is written first, so if this write fails nothing has changed.
        if (!world.ForceEdit(next.X, next.Y, next.Z, BlockType.LiftPlatform))
            return false;
        if (!world.ForceEdit(platform.X, platform.Y, platform.Z, BlockType.Air))
        {
            // If clearing the old cell fails, the new cell is reset to air so two platforms are
            // not left standing. The result of this undo is not checked.
            world.ForceEdit(next.X, next.Y, next.Z, BlockType.Air);
            return false;
        }

        // Clients get both edits in one broadcast, sent only after both edits succeeded.
        BroadcastEdits(new[]
        {
            (platform.X, platform.Y, platform.Z, BlockType.Air),
            (next.X, next.Y, next.Z, BlockType.LiftPlatform),
        });

        foreach (Conn rider in riders)
        {
            // Riders keep their X and Z and stand one block above the new cell. For example,
            // next.Y of 10 puts them at Y 11.
            rider.Pos.Y = next.Y + 1;
            // A rider's Identity copy of the height, when present, is set to the same value.
            if (rider.Idn != null)
                rider.Idn.PosY = rider.Pos.Y;

            // LiftSequence is incremented before use, so a rider's first notice carries 1, and
            // AwaitingLiftRide is set for this rider.
            int sequence = ++rider.LiftSequence;
            rider.AwaitingLiftRide = true;
            // The frame holds a tag byte, then the rider's new X, Y and Z, then the sequence
            // number.
            Send(rider, Net.Frame(w =>
            {
                w.Write((byte)135);
                w.Write(rider.Pos.X);
                w.Write(rider.Pos.Y);
                w.Write(rider.Pos.Z);
                w.Write(sequence);
            }));
        }
        return true;
    }

    private sealed class EagleTerritory
    {
        public MountainEagleEncounter Flight;
        public Mob Adult;
        public Mob Nest;
        public double RebuildDay;
        public double RespawnAt;
    }

    private class Conn
    {
        public Vector3i? LiveChest;
        public Vector3i? LiveChestNeighbor;
        public int ConnId;
        public int EagleCarrier;
        public double NextEagleCarryUpdate;
        public double NextEagletBite;
        /// <summary>
        /// Counts the lift notices sent to this player.
        /// </summary>
        public int LiftSequence;
        public bool AwaitingLiftRide;
        public TcpClient Tcp;
        public Stream Stream;
        public string VerifiedUid;
        public uint RespawnSequence;
        public int ColorIndex;
        public bool Joined;
        public bool FurnaceReady;
        public bool BoatReady;
        public Vector3i? OpenChestPos;
        public (Vector3i, ShopListing)? MarketQuote;
        public bool IsWorldweaverAgent;
        public long WorldweaverAgentNonceExpires;
        public bool WorldweaverEnabled;
        public ulong WorldweaverJobId;
        public long WorldweaverLeaseUntil;
        public bool WaitingForTerrain;
        public int PendingVMajor;
        public int PendingVMinor;
        public int PendingVPatch;
        public int PendingBlockTypeCount;
        public FishingCast Fishing;
        public double NextFishingAction;
        public Vector3 Pos;
        public float Yaw;
        public float Pitch;
        public Vector3 SpawnCameraPosition;
        public Vector3 SpawnCameraForward;
        public ItemType Held;
        public int LedDraybeastId;
        public byte Vehicle;
        public bool Sneaking;
        public bool Seated;
        public BedSleepPose? SleepPose;
        public Vector3 SleepStartPosition;
        public BlockType Disguise;
        public int Mode;
        public int HomeCX;
        public int HomeCZ;
        public double NextFormTime;
        public double NextPortalTime;
        public double RegenTimer;
        public double HungerTimer;
        public double NextAttackTime;
        public double LastAttackTime;
        public bool Blocking;
        public double BlockRaisedTime;
        public double StaminaUpdatedAt;
        public double StaminaRegenBlockedUntil;
        public int ComboStep;
        public double ComboExpires;
        public double NextDodgeTime;
        public ItemType CombatChargeItem;
        public bool Sieging;
        public int SiegeCX;
        public int SiegeCZ;
        public double SiegeStartDay;
        public int[] Inventory;
        public ItemType[] Armor;
        public Identity Idn;
        public SurvivalBreath Breath;
        public ContactHazard ContactHazard;
        public byte SentAir;
        public int DistantTerrainRequestVersion;
        public double NextChunkScan;
        public readonly object WriteLock = new object();
        /// <summary>
        /// Marked volatile so a write made on one thread is seen by reads on other threads. The
        /// lift step skips any player whose flag is false.
        /// </summary>
        public volatile bool Alive = true;
        public string Uid = "";
        public string Name = "";
        public int OwnerId = -1;
        public string WorldweaverAgentNonce = "";
        public string WorldweaverAgentInstanceId = "";
        public string WorldweaverRevision = "";
        public int Health = 40;
        public float Stamina = Items.MaxStamina;
        /// <summary>
        /// Starts at negative infinity, so subtracting it from any finite time gives positive
        /// infinity.
        /// </summary>
        public double CombatChargeStartedAt = double.NegativeInfinity;
        public int Hunger = 40;
        public readonly WorldEditSession Edit = new WorldEditSession();
        public readonly HashSet<(int, int)> Sent = new HashSet<(int, int)>();
        public readonly Queue<(int, int)> PendingChunkSends = new Queue<(int, int)>();
        public readonly HashSet<(int, int)> PendingChunkSendSet = new HashSet<(int, int)>();
        public int ViewRadius = DefaultViewRadius;
        public int StreamCenterX = int.MinValue;
        public int StreamCenterZ = int.MinValue;
        public int StreamRadius = -1;
        public readonly HashSet<int> RemotePlayers = new HashSet<int>();
    }

    private class Identity
    {
        public string Uid;
        public string Name;
        public int OwnerId;
        public int ColorIndex;
        public int HomeCX;
        public int HomeCZ;
        public BedSleepPose? RespawnBed;
        public FurnaceJobState Furnace;
        public int Points;
        public bool HasPos;
        public float PosX;
        public float PosY;
        public float PosZ;
        public int[] Inventory = new int[Items.Count];
        public ItemType[] Armor = new ItemType[5];
        public readonly int[] ArmorWear = new int[Items.Count];
        public int Hunger = 40;
        public readonly HashSet<long> Explored = new HashSet<long>();
    }

    private sealed class ServerPlayerArrow
    {
        public int Id;
        public Conn Owner;
        public Vector3 Pos;
        public Vector3 Vel;
        public double DieAt;
        public bool Audible;
        public bool GliderShot;
        public int Damage = 7;
    }

    /// <summary>
    /// A positional record compared by value over seller, item and price; Conn.MarketQuote pairs
    /// one with a block position.
    /// </summary>
    private sealed record ShopListing(Identity Seller, ItemType Item, int Price);
}
