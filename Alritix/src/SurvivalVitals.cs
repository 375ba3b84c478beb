/*
 * Keeps a player's health and hunger on a 0 to 40 scale. Hunger falls one point per 45 seconds of
 * drain, and starving costs health once hunger is empty. Health regenerates one point per 2
 * seconds while hunger allows.
 */
namespace Alritix;

/// <summary>Health, hunger and regeneration timing.</summary>
public sealed class SurvivalVitals
{
    public const int MaxHealth = 40, MaxHunger = 40;
    public const float HungerDrainSeconds = 45f;

    public int Health { get; private set; } = MaxHealth;
    public int Hunger { get; private set; } = MaxHunger;
    public float HungerElapsed { get; private set; }
    private float regenElapsed;

    public void Restore(int health, int hunger, float hungerElapsed = 0)
    {
        // Health is restored to at least 1, so a restored player is never at zero.
        Health = Math.Clamp(health, 1, MaxHealth);
        Hunger = Math.Clamp(hunger, 0, MaxHunger);
        HungerElapsed = Math.Clamp(hungerElapsed, 0, HungerDrainSeconds);
        regenElapsed = 0;
    }

    public bool Eat(ItemType item)
    {
        int food = Items.FoodValue(item);
        if (food <= 0 || (Health >= MaxHealth && Hunger >= MaxHunger)) return false;
        Hunger = Math.Min(MaxHunger, Hunger + food);
        // Food also heals a third of its value, at least 1, so 7 food heals 2.
        Health = Math.Min(MaxHealth, Health + Math.Max(1, food / 3));
        return true;
    }

    /// <summary>Apply incoming damage and reset the regeneration timer.</summary>
    public void Damage(int amount)
    {
        if (amount <= 0) return;
        Health = Math.Max(0, Health - amount);
        regenElapsed = 0;
    }

    /// <summary>Advance hunger-loss and regeneration timers.</summary>
    public void Tick(float seconds) => Tick(seconds, true);

    /// <summary>Without hunger drain, health still regenerates but hunger is neither consumed nor starves.</summary>
    public void Tick(float seconds, bool drainHunger)
    {
        if (drainHunger) HungerElapsed += seconds;
        if (drainHunger && HungerElapsed >= HungerDrainSeconds)
        {
            HungerElapsed -= HungerDrainSeconds;
            // At zero hunger, each drain period deals 1 damage and skips regeneration for that
            // tick.
            if (Hunger > 0) Hunger--;
            else { Damage(1); return; }
        }

        // With drain on, regeneration needs at least 12 hunger.
        if (Health <= 0 || Health >= MaxHealth || drainHunger && Hunger < 12) return;
        regenElapsed += seconds;
        // Time beyond 2 seconds is discarded, so one call heals at most one point.
        if (regenElapsed < 2f) return;
        regenElapsed = 0;
        Health++;
        if (drainHunger && Health % 2 == 0) Hunger--;
    }

    /// <summary>
    /// Falls under 4 deal nothing; a fall of 4 deals 1 and 6.5 deals 3, capped at MaxHealth.
    /// </summary>
    public static int FallDamage(float distance) =>
        distance < 4 ? 0 : Math.Min(MaxHealth, (int)Math.Floor(distance - 4) + 1);
}
