/*
 * Tracks one fishing line from the throw to its end. TryCast traces an arc through the sampled
 * blocks and returns a cast only when it lands on open water, with the bite time already set. The
 * caller then keeps passing the current time and the same block sampler to Tick and Reel, and uses
 * IsValid to drop a cast whose bob has left the water or moved out of reach. Tick advances the
 * timed phases and moves the fish, and Reel hauls it only during a tired window. Every position
 * stays on the water surface of the one layer recorded at the cast.
 */
using System.Numerics;

namespace Alritix;

/// The state of a fishing line cast onto a water surface. After a bite the fish runs away from the
/// player through connected water, then tires; reeling while it is tired hauls it closer until it
/// can be landed. Reeling before a bite ends the cast empty.
public sealed class FishingCast
{
    public const int MinimumPullsToCatch = 3;
    public const float LandingReach = 3.5f;
    public const double RunDuration = 2.35;
    public const double TiredDuration = 4.5;
    public const double PullDuration = 0.55;
    private const float RunDistance = 5f;
    private const float CastReach = 22f;

    /// <summary>
    /// Waiting lasts until the bite time, Running and Recovering end by timer, Tired is the only
    /// phase in which Reel hauls, and Finished ignores every later call.
    /// </summary>
    private enum Phase { Waiting, Running, Tired, Recovering, Finished }
    /// <summary>
    /// The block layer where the bob landed; every later water check looks only at this layer, so
    /// the fish never changes height.
    /// </summary>
    private readonly int waterY;
    private readonly Random random;
    private Phase phase;
    /// <summary>
    /// The time, on the same clock as the now arguments, when the current phase expires; while
    /// waiting it holds the bite time.
    /// </summary>
    private double phaseEnds;
    private int pulls;
    /// <summary>
    /// Counts tired windows that expired without a pull; a successful Reel clears it.
    /// </summary>
    private int missedOpenings;

    public Vector3 Position { get; private set; }

    private FishingCast(Vector3 position, int waterY, double biteTime, int seed)
    {
        Position = position; this.waterY = waterY; phaseEnds = biteTime; random = new(seed);
    }

    public static FishingCast? TryCast(
        Vector3 eye, Vector3 direction,
        Func<int, int, int, ushort> sample, double now, double waitRoll, int seed)
    {
        // Non-finite input would make every sampled cell meaningless, so the cast fails at once; a
        // throw from an eye inside water also fails.
        if (!float.IsFinite(eye.LengthSquared()) || !float.IsFinite(direction.LengthSquared())) return null;
        if (FluidState.BlockOf(sample(Floor(eye.X), Floor(eye.Y), Floor(eye.Z))) == BlockType.Water) return null;
        // The arc is traced in 90 steps of 0.0125 s, up to 1.125 s, with a small upward boost and
        // a drop of 8·t²; lava or a solid block ends the search.
        Vector3 velocity = direction * 15 + Vector3.UnitY * 2;
        for (int i = 1; i <= 90; i++)
        {
            float t = i * 0.0125f;
            Vector3 point = eye + velocity * t - Vector3.UnitY * (8 * t * t);
            int x = Floor(point.X), y = Floor(point.Y), z = Floor(point.Z);
            ushort sampled = sample(x, y, z);
            BlockType block = FluidState.BlockOf(sampled);
            if (block == BlockType.Lava || Blocks.IsSolidCollision(block)) break;
            // A hit needs a water cell with air above it and a point at or below that cell's
            // surface; otherwise the arc moves on to the next step.
            if (block != BlockType.Water || FluidState.BlockOf(sample(x, y + 1, z)) != BlockType.Air) continue;
            float surface = y + FluidState.StateOf(sampled).WaterSurfaceFraction;
            if (point.Y > surface) continue;
            point.Y = surface;
            // The bite comes after the flight time plus 2 plus three times the roll: a landing at
            // t = 0.5 with waitRoll 0.5 bites at now + 4.
            return new(point, y, now + t + 2 + waitRoll * 3, seed);
        }
        return null;
    }

    /// <summary>
    /// Reach from the eye is 22 while waiting and 27 once the fish is on; the bob must also still
    /// sit on water with air above it at the recorded layer.
    /// </summary>
    public bool IsValid(Vector3 eye, Func<int, int, int, ushort> sample) =>
        WithinReach(eye, Position, phase == Phase.Waiting ? CastReach : FightReach) && WaterSurface(Position, sample, out _);
    public FishingEvent Reel(Vector3 eye, double now, Func<int, int, int, ushort> sample)
    {
        if (phase == Phase.Finished) return FishingEvent.None;
        if (phase == Phase.Waiting) { phase = Phase.Finished; return FishingEvent.Empty; }
        // Outside a live tired window a reel does nothing, including after the window has timed
        // out but before Tick has noticed.
        if (phase != Phase.Tired || now >= phaseEnds) return FishingEvent.None;
        if (CanLand(eye, Position, pulls)) { phase = Phase.Finished; return FishingEvent.Caught; }
        Vector3 fromPlayer = eye - Position;
        fromPlayer.Y = 0;
        float distance = fromPlayer.Length();
        // A haul is 48% of the horizontal distance but at least 7.5, and never past the player:
        // from 20 away it hauls 9.6, from 5 away all 5.
        float haul = Math.Min(distance, Math.Max(distance * 0.48f, 7.5f));
        // The haul follows the water from the current position, so it stops at the shore or at the
        // fight reach; height is ignored.
        if (distance > 0) Position = MoveThroughWater(Position + fromPlayer * (haul / distance), eye, sample);
        pulls++;
        missedOpenings = 0;
        phase = Phase.Recovering;
        // When the recovery expires, Tick tires the fish again if it is already landable and
        // otherwise sends it on another run.
        phaseEnds = now + PullDuration + 0.3;
        return FishingEvent.Reeled;
    }

    public FishingEvent Tick(Vector3 eye, double now, Func<int, int, int, ushort> sample)
    {
        if (phase == Phase.Finished || now < phaseEnds) return FishingEvent.None;
        // && binds tighter than ||, so a finished run always tires, while a finished recovery
        // tires only when the fish can already be landed.
        if (phase == Phase.Running || phase == Phase.Recovering && CanLand(eye, Position, pulls))
        {
            phase = Phase.Tired;
            phaseEnds = now + TiredDuration;
            return FishingEvent.Tired;
        }
        // Reaching here while tired means the window passed without a reel; the first such window
        // sends the fish on another run, and the second in a row lets it escape.
        if (phase == Phase.Tired && ++missedOpenings >= 2)
        {
            phase = Phase.Finished;
            return FishingEvent.Escaped;
        }
        // Any other expired phase, including the first bite from Waiting, makes the fish run.
        // Eight headings 45° apart are tried, starting away from the player with a random turn of
        // up to a quarter either way, and the farthest point reached through water wins. If none
        // moves, the fish stays put but Bite is still returned.
        var best = Position;
        float bestDistance = 0;
        Vector3 player = Position - eye;
        float awayFromPlayer = MathF.Atan2(player.Z, player.X) +
                               (float)((random.NextDouble() - 0.5) * Math.PI);
        for (int i = 0; i < 8; i++)
        {
            float heading = awayFromPlayer + i * MathF.PI / 4;
            Vector3 direction = new(MathF.Cos(heading), 0, MathF.Sin(heading));
            Vector3 destination = MoveThroughWater(Position + direction * RunDistance, eye, sample);
            float dx = destination.X - Position.X, dz = destination.Z - Position.Z;
            float distance2 = dx * dx + dz * dz;
            if (distance2 <= bestDistance) continue;
            best = destination;
            bestDistance = distance2;
            // A heading that covers enough ground ends the search, so the later headings are not
            // tried.
            if (distance2 >= 24.502499f) break;
        }
        Position = best;
        phase = Phase.Running; phaseEnds = now + RunDuration;
        return FishingEvent.Bite;
    }

    private Vector3 MoveThroughWater(Vector3 to, Vector3 eye, Func<int, int, int, ushort> sample)
    {
        // Walks the straight line from the current position in fifth-of-a-block steps, snapping
        // each step to the surface, and returns the last point still on open water within fight
        // reach; if the first step fails, the current position comes back unchanged.
        Vector3 reachable = Position;
        int steps = (int)MathF.Ceiling(Vector3.Distance(Position, to) * 5);
        for (int i = 1; i <= steps; i++)
        {
            Vector3 p = Vector3.Lerp(Position, to, i / (float)steps);
            if (!WaterSurface(p, sample, out float surface)) break;
            p.Y = surface;
            if (!WithinReach(eye, p, FightReach)) break;
            reachable = p;
        }
        return reachable;
    }

    private static bool WithinReach(Vector3 eye, Vector3 point, float reach) =>
        Vector3.DistanceSquared(eye, point) <= reach * reach;

    /// <summary>
    /// Needs at least two completed pulls and a point within LandingReach of the eye, measured in
    /// full 3D.
    /// </summary>
    public static bool CanLand(Vector3 eye, Vector3 point, int completedPulls) =>
        completedPulls >= 2 && WithinReach(eye, point, LandingReach);

    const float FightReach = 27f;
    bool WaterSurface(
        Vector3 point, Func<int, int, int, ushort> sample, out float height)
    {
        int cellX = Floor(point.X), cellZ = Floor(point.Z);
        // height is set even when the result is false; callers use it only on success.
        ushort state = sample(cellX, waterY, cellZ);
        height = waterY + FluidState.StateOf(state).WaterSurfaceFraction;
        return FluidState.BlockOf(state) == BlockType.Water &&
               FluidState.BlockOf(sample(cellX, waterY + 1, cellZ)) == BlockType.Air;
    }

    public static bool HasPosition(FishingEvent update) =>
        update == FishingEvent.Cast || update == FishingEvent.Bite || update == FishingEvent.Reeled;

    public static bool EndsCast(FishingEvent update) =>
        update == FishingEvent.Caught || update == FishingEvent.Empty ||
        update == FishingEvent.Escaped || update == FishingEvent.Cancelled;

    private static int Floor(float value) => (int)MathF.Floor(value);
}
