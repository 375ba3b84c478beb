/*
 * Immutable color with float red, green, blue and alpha channels; alpha defaults to opaque.
 */
using System.Numerics;

namespace Alritix;

public readonly struct RgbColor
{
    public readonly float R, G, B, A;

    public RgbColor(float r, float g, float b, float a = 1f)
    {
        R = r; G = g; B = b; A = a;
    }

    public static RgbColor Magenta => new(1f, 0f, 1f);
}
