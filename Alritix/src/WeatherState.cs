/*
 * Holds the current weather kind and intensity and advances them over sim-time. Tick rolls a new
 * weighted kind once the scheduled time passes, and during thunderstorms it schedules strikes that
 * set a short flash and bump a sequence counter. Set forces a kind directly and pushes the next
 * roll back. Sky dimming and fog are looked up from WeatherLighting for the current kind and
 * intensity. World border bounds checks sit alongside.
 */
namespace Alritix;

/// <summary>
/// One source of weather, shared by server and client so the world's mood is consistent.
/// </summary>
public sealed class WeatherState
{
    public WeatherKind Kind;
    public float Intensity;
    /// <summary>Sim-time at which the next random weather roll happens.</summary>
    public double NextChangeAt;
    /// <summary>Sim-time until which a thunder flash lingers after a strike.</summary>
    public double ThunderFlashUntil;
    public double NextThunderAt;
    /// <summary>
    /// Counts strikes. It only ever increases, so any change tells an observer that a new strike
    /// happened.
    /// </summary>
    public int LightningSequence;

    public bool HasPrecipitation => Kind is WeatherKind.Rain or WeatherKind.Snow or WeatherKind.Thunderstorm;
    public bool IsFoggy => Kind is WeatherKind.Fog or WeatherKind.Thunderstorm;
    public bool IsStorm => Kind == WeatherKind.Thunderstorm;

    /// <summary>Fraction to knock off ambient/sky light; 0 = full sun.</summary>
    public float SkyDimming => 1 - WeatherLighting.For(Kind, Intensity).CeilingMul;
    /// <summary>0..1 fog blend toward the fog colour.</summary>
    public float FogAmount => WeatherLighting.For(Kind, Intensity).DayNightMix;

    public string DisplayName => Kind switch
    {
        WeatherKind.Rain => "Rain",
        WeatherKind.Snow => "Snow",
        WeatherKind.Fog => "Fog",
        WeatherKind.Thunderstorm => "Thunderstorm",
        _ => "Clear",
    };

    /// <param name="canChangeKind">False where this instance must not roll new weather
    /// of its own.</param>
    public bool Tick(double now, float dt, Random rng, bool canChangeKind, bool canScheduleLightning = true)
    {
        // Returns true only when a kind is rolled or the first schedule is set; strikes don't
        // count as a change.
        bool changed = false;
        // A zero or negative NextChangeAt marks an unscheduled instance. It gets a time even when
        // canChangeKind is false, but no kind is rolled.
        if (NextChangeAt <= 0)
        {
            ScheduleNext(now, rng);
            changed = true;
        }

        if (canChangeKind && now >= NextChangeAt)
        {
            RollNext(now, rng);
            changed = true;
        }

        // Strikes are only scheduled where allowed; leaving a storm clears any pending one.
        if (Kind == WeatherKind.Thunderstorm && canScheduleLightning)
        {
            // The first strike of a storm comes 3.5 to 10 seconds out, and each later one 4.5 to
            // 14 seconds after the previous strike.
            if (NextThunderAt <= 0) NextThunderAt = now + Lerp(3.5, 10, rng.NextDouble());
            if (now >= NextThunderAt)
            {
                // The flash lasts 0.08 to 0.18 seconds.
                ThunderFlashUntil = now + Lerp(0.08, 0.18, rng.NextDouble());
                NextThunderAt = now + Lerp(4.5, 14, rng.NextDouble());
                LightningSequence++;
            }
        }
        else if (Kind != WeatherKind.Thunderstorm)
        {
            // A thunderstorm with scheduling disallowed keeps its pending values untouched; only a
            // non-storm kind clears them.
            ThunderFlashUntil = 0;
            NextThunderAt = 0;
        }
        return changed;
    }

    public void Set(WeatherKind kind, float intensity, double now)
    {
        Kind = kind;
        Intensity = Clamp01(intensity);
        // A forced kind holds for 120 seconds before the next roll.
        NextChangeAt = now + 120;
        ThunderFlashUntil = 0;
        NextThunderAt = 0;
    }

    private void RollNext(double now, Random rng)
    {
        // Weighted so Alritix spends most of its time gorgeous rather than stormed in.
        int roll = rng.Next(100);
        // A roll of 0..99 maps to Clear 42%, Rain 22%, Fog 16%, Snow 12% and Thunderstorm 8%; for
        // example, roll 70 gives Fog.
        Kind = roll < 42 ? WeatherKind.Clear
            : roll < 64 ? WeatherKind.Rain
            : roll < 80 ? WeatherKind.Fog
            : roll < 92 ? WeatherKind.Snow
            : WeatherKind.Thunderstorm;
        // Non-clear weather gets an intensity between 0.45 and 1.
        Intensity = Kind == WeatherKind.Clear ? 0f : (float)Lerp(0.45, 1.0, rng.NextDouble());
        ThunderFlashUntil = 0;
        NextThunderAt = 0;
        // Scheduled after the new kind is set, so the duration follows the new weather.
        ScheduleNext(now, rng);
    }

    private void ScheduleNext(double now, Random rng)
    {
        // Clear spells are longer than bad weather so storms feel like events, not wallpaper.
        double minS = Kind == WeatherKind.Clear ? 95 : 75;
        // Clear weather lasts 95 to 220 seconds and other kinds 75 to 190; a clear roll with t 0.5
        // gives 157.5.
        double maxS = Kind == WeatherKind.Clear ? 220 : 190;
        NextChangeAt = now + Lerp(minS, maxS, rng.NextDouble());
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
    private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
}

public static class WorldBorder
{
    public const int Limit = 29_999_984;
    /// <summary>Whether the horizontal position lies inside the world border.</summary>
    public static bool Contains(float x, float z) =>
        float.IsFinite(x) && float.IsFinite(z) && x >= -Limit && x <= Limit && z >= -Limit && z <= Limit;

    /// <summary>Block-column form of <see cref="Contains"/>; the upper edge is exclusive.</summary>
    public static bool ContainsBlock(int x, int z) => x >= -Limit && x < Limit && z >= -Limit && z < Limit;
    /// <summary>
    /// Pulls a coordinate back into the -Limit..Limit range.
    /// </summary>
    public static float Clamp(float coordinate) => Math.Clamp(coordinate, -Limit, Limit);
}
