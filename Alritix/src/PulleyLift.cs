/*
 * Validates and steps a one-block lift platform moving between two vertically aligned LiftStop
 * blocks. Each stop's dock cell is one block east and one block below it. FindTrip checks the
 * stops, world height, shaft contents and that there is a single platform, then either returns an
 * error message or builds a Trip bound for one dock. Between steps the caller asks CanStep whether
 * the shaft ahead is still clear, then calls Advance. Every check reads the world only through the
 * blockAt callback. BlockedByPlayer and Riding test player colliders against the moving platform.
 */
using System;

namespace Alritix;

/// <summary>Deterministic vertical one-block pulley movement.</summary>
public static class PulleyLift
{
    /// <summary>Maximum vertical travel of one lift trip.</summary>
    public const int MaxTravel = 128;
    /// <summary>
    /// A step every 0.4 s means a full 128-block trip takes 51.2 s.
    /// </summary>
    private const double StepSeconds = 0.4;

    /// <summary>
    /// Stop and Dock are inverses: a stop at (10, 64, 5) has its dock at (11, 63, 5).
    /// </summary>
    private static Vector3i Stop(Vector3i dock) =>
        new Vector3i(dock.X - 1, dock.Y + 1, dock.Z);

    private static Vector3i Dock(Vector3i stop) =>
        new Vector3i(stop.X + 1, stop.Y - 1, stop.Z);

    private static Vector3i Above(Vector3i cell, int height) =>
        new Vector3i(cell.X, cell.Y + height, cell.Z);

    /// <summary>Resolves a request from either of the two terminal stops or the platform.</summary>
    public static string FindTrip(Func<Vector3i, BlockType> blockAt,
        Vector3i control, double now, out Trip trip)
    {
        trip = null;
        // Clicking the platform sends it to the other stop's dock. Clicking a stop calls the
        // platform to that stop's dock.
        bool start = blockAt(control) == BlockType.LiftPlatform;
        var clicked = start ? Stop(control) : control;
        if (blockAt(clicked) != BlockType.LiftStop)
            return "Use either landing stop to call the lift.";
        Vector3i? highCell = null;
        // The whole column from -63 to 319 is scanned, so a third stop anywhere in it is rejected.
        // high ends up holding the other stop, which may lie above or below the clicked one.
        for (int y = -63; y <= 319; y++) {
            var cell = new Vector3i(clicked.X, y, clicked.Z);
            if (cell == clicked || blockAt(cell) != BlockType.LiftStop)
                continue;
            if (highCell.HasValue)
                return "Align exactly two lift stops vertically.";
            highCell = cell;
        }
        if (highCell is not { } high || Math.Abs(high.Y - clicked.Y) > MaxTravel)
            return $"Align two lift stops within {MaxTravel} blocks.";

        var clickedDock = Dock(clicked);
        var highDock = Dock(high);
        var lower = clickedDock.Y < highDock.Y ? clickedDock : highDock;
        var upper = clickedDock.Y < highDock.Y ? highDock : clickedDock;
        // Both docks plus two blocks of headroom above the upper one must fit between -64 and 319,
        // both bounds excluded.
        if (lower.Y <= -64 || upper.Y + 2 > 319)
            return "The lift needs room for the platform and two blocks of headroom.";
        Vector3i? found = null;
        // Stops at y 64 and 100 give docks at 63 and 99, so cells 63 to 101 must be air except for
        // one platform at or below 99.
        for (int y = lower.Y; y <= upper.Y + 2; y++) {
            var cell = new Vector3i(lower.X, y, lower.Z);
            var block = blockAt(cell);
            if (block == BlockType.Air)
                continue;
            if (block != BlockType.LiftPlatform || y > upper.Y)
                return "Clear the lift shaft.";
            if (found.HasValue) return "Use only one platform in the shaft.";
            found = cell;
        }
        if (found is null)
            return "Place a lift platform one block east and one block below either stop.";
        trip = new Trip(lower, upper, found.Value,
            start ? highDock : clickedDock, now);
        return null;
    }

    /// <summary>
    /// The feet must be within 0.08 of the platform's top face and horizontally inside its single
    /// cell.
    /// </summary>
    public static bool Riding(Vector3i platform, float x, float y, float z) =>
        Math.Abs(y - (platform.Y + 1)) < .08f && x >= platform.X &&
        x < platform.X + 1 && z >= platform.Z && z < platform.Z + 1;

    /// <summary>Whether a player collider is blocked while moving next.</summary>
    public static bool BlockedByPlayer(Func<Vector3i, BlockType> blockAt,
        Vector3i current, Vector3i next, bool rider, float x, float y,
        float z, float radius, float height)
    {
        // A non-rider is blocked only when their box overlaps the next platform cell. The 0.001
        // slack means someone standing exactly on top does not count.
        if (!rider) {
            return x + radius > next.X && x - radius < next.X + 1 &&
                z + radius > next.Z && z - radius < next.Z + 1 &&
                y + height > next.Y && y < next.Y + 1 - .001f;
        }
        // Going from 63 to 64 with height 1.8 checks y 64 to 66, because toY = ceil(66.8) = 67 and
        // the bound is exclusive.
        int fromY = Math.Min(current.Y, next.Y) + 1;
        int toY = (int)Math.Ceiling(Math.Max(current.Y, next.Y) + 1 + height);
        // The 0.001 inset keeps a collider that only touches a cell edge from counting the
        // neighbouring column. The shaft column itself is skipped.
        for (int gx = (int)Math.Floor(x - radius + .001f);
             gx <= (int)Math.Floor(x + radius - .001f); gx++)
            for (int gz = (int)Math.Floor(z - radius + .001f);
                 gz <= (int)Math.Floor(z + radius - .001f); gz++)
                if (gx != next.X || gz != next.Z)
                    for (int gy = fromY; gy < toY; gy++)
                        if (Blocks.IsSolidCollision(blockAt(
                            new Vector3i(gx, gy, gz))))
                            return true;
        return false;
    }

    public sealed class Trip
    {
        private readonly Vector3i lower, upper, destination;
        public Vector3i Platform { get; private set; }
        public double NextStepAt { get; private set; }

        internal Trip(Vector3i lower, Vector3i upper, Vector3i platform,
            Vector3i destination, double now)
        {
            this.lower = lower;
            this.upper = upper;
            this.destination = destination;
            Platform = platform;
            NextStepAt = now + StepSeconds;
        }

        public bool Arrived => Platform == destination;
        /// <summary>
        /// Math.Sign gives one block toward the destination, and 0 once arrived, which makes Next
        /// the current cell.
        /// </summary>
        public Vector3i Next =>
            Above(Platform, Math.Sign(destination.Y - Platform.Y));
        /// <summary>
        /// Trips share a shaft when their lower docks have the same X and Z.
        /// </summary>
        public bool SharesShaft(Trip other) =>
            lower.X == other.lower.X && lower.Z == other.lower.Z;

        public bool CanStep(Func<Vector3i, BlockType> blockAt)
        {
            // Both stops must still exist and the platform block must still be at Platform, so
            // breaking any of them halts the trip.
            if (Arrived || blockAt(Stop(lower)) != BlockType.LiftStop ||
                    blockAt(Stop(upper)) != BlockType.LiftStop ||
                    blockAt(Platform) != BlockType.LiftPlatform)
                return false;
            var next = Next;
            // The next cell and the two above it must be air. The current platform cell is allowed
            // because when descending it is one of those three cells.
            for (int i = 0; i <= 2; i++) {
                var cell = Above(next, i);
                if (cell != Platform && blockAt(cell) != BlockType.Air)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Advance only moves Platform and resets the timer. It neither calls CanStep nor changes
        /// any block.
        /// </summary>
        public void Advance(double now)
        {
            Platform = Next;
            NextStepAt = now + StepSeconds;
        }
    }
}
