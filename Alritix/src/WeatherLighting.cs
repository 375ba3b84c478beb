/*
 * Maps a weather kind and intensity to two lighting factors with linear formulas. Example: rain at
 * intensity 1 gives a ceiling multiplier of 0.66 and a day/night mix of 0.15; kinds not listed
 * return (1, 0).
 */
namespace Alritix;

public static class WeatherLighting
{
    // Ceiling light multiplier and day/night mix for each weather kind,
    // scaled by intensity; clear weather leaves lighting untouched.
    public static (float CeilingMul, float DayNightMix) For(WeatherKind kind, float intensity) => kind switch
    {
        WeatherKind.Rain => (0.82f - 0.16f * intensity, 0.05f + 0.10f * intensity),
        WeatherKind.Snow => (0.90f - 0.08f * intensity, 0.08f + 0.12f * intensity),
        WeatherKind.Fog => (0.86f - 0.18f * intensity, 0.45f + 0.45f * intensity),
        WeatherKind.Thunderstorm => (0.62f - 0.18f * intensity, 0.20f + 0.28f * intensity),
        _ => (1f, 0f),
    };
}
