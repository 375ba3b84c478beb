/*
 * Holds one connected player's mutable state as plain public fields with no logic of its own, so
 * every rule about ranges, timing and transitions lives in the code that reads and writes these
 * fields. Health, Hunger and Breath start at the caps defined by the constants.
 */

namespace Alritix;

public class PlayerSlot
{
    public const int MaxHealth = 40;
    public const int MaxHunger = 40;
    public const float MaxBreath = 20f;
    public const float HungerDrainIntervalSeconds = 45f;

    public int Health = MaxHealth;
    public int Hunger = MaxHunger;
    public float Breath = MaxBreath;
    /// <summary>
    /// The array is readonly, so its reference and its 398-entry length never change; only its
    /// elements are written.
    /// </summary>
    public readonly int[] Inventory = new int[Items.Count];
    public readonly List<ItemType> ItemOrder = new List<ItemType>(); // Order of items
    public readonly ItemType[] Armor = new ItemType[5];
    public Player Player;
    public int HomeChunkX;
    public int HomeChunkZ;
    public System.Numerics.Vector3 Spawn;
    public GameMode Mode;
    public int Points;
    public float HungerTimer;
    public float Stamina = Items.MaxStamina;
    public float DrownTimer;
    public bool WasInWater;
    public bool CreativeFlying = true;
    public byte Vehicle;
    public System.Numerics.Vector3 VehicleVelocity;
    public double NextFormTime;
    public double NextAttackTime;
    public double LastAttackTime;
    public double StaminaRegenBlockedUntil;
    public int ComboStep;
    public double ComboExpires;
    public bool Blocking;
    public double BlockRaisedTime;
    public bool Sneaking;
    public bool Seated;
    public int SeatX, SeatY, SeatZ;
    public float SeatYaw;
    public double NextDodgeTime;
    public float DodgeLockTimer;
    public float ThrowLockTimer;
    public bool DoubleJumpUsed;
    public bool Sieging;
    public int SiegeCX;
    public int SiegeCZ;
    public double SiegeStartDay;
}
