/*
 * Simulates one player's collision box, 0.6 wide and 1.8 tall with its feet at Position, as it
 * moves through block collision shapes. Walk chooses between water, ladder and gravity behaviour
 * and sets Velocity. It then moves one axis at a time through MoveX, MoveZ and MoveY. Each of
 * these pushes the box out of the boxes that OverlappingSolids yields and zeroes that velocity
 * component. A blocked horizontal move may retry through TryStep, and sneaking reverts a
 * horizontal move that leaves no support below. OnGround is cleared before moving and set only by
 * a downward MoveY contact, so whether the next frame can jump depends on this frame's vertical
 * move.
 */
using System;
using System.Numerics;

namespace Alritix;

public class Player
{
    /// <summary>
    /// Feet point: the box is centred on Position in X and Z and extends upward from Position.Y.
    /// </summary>
    public Vector3 Position;
    public Vector3 Velocity;
    public bool OnGround;
    /// <summary>
    /// Holds the downward speed at contact (−Velocity.Y before MoveY zeroes it), in blocks per
    /// second, not a distance.
    /// </summary>
    public float LastFallImpact; // > 0 only in the frame a downward landing happened (fall-damage trigger)

    public const float Width = 0.6f;
    public const float Height = 1.8f;
    public const float EyeHeight = 1.62f;
    const float HalfW = Width / 2f;

    const float Gravity = 26f;
    const float JumpSpeed = 8.4f;
    const float WalkSpeed = 5f;
    const float SprintSpeed = 8.5f;
    const float SneakSpeed = 2.2f;
    const float SwimSpeed = 3.8f;
    const float FastSwimSpeed = 5.4f;
    const float MaxFall = 55f;
    const float StepHeight = 0.5f;
    /// <summary>
    /// Minimum overlap in both X and Z that a box below must share with the footprint to count as
    /// sneak support.
    /// </summary>
    const float SneakSupportWidth = 0.06f;
    /// <summary>
    /// How far above the water surface the eyes settle when floating idle.
    /// </summary>
    const float SurfaceEyeClearance = 0.16f;
    /// <summary>
    /// Collision pushes leave this gap because AabbIntersects uses strict comparisons, so a box
    /// resting exactly on a face is not re-detected as overlapping.
    /// </summary>
    const float Eps = 0.001f;
    const float DodgeDecay = 4f;   // exp rate: slide bleeds off over ~0.7s

    public Player(Vector3 feetPosition)
    {
        Position = feetPosition;
    }

    public Vector3 EyePosition => new Vector3(Position.X, Position.Y + EyeHeight, Position.Z);

    public void Walk(World world, Vector3 wishDir, bool jump, bool crouch, bool sprint, float dt)
    {
        // In water there is no gravity: horizontal speed is set directly each frame, and vertical
        // speed is driven by jump, crouch or a pull toward the surface.
        if (IsInWater(world))
        {
            float speed = sprint ? FastSwimSpeed : SwimSpeed;
            Velocity.X = wishDir.X * speed;
            Velocity.Z = wishDir.Z * speed;
            var current = FluidCurrent(world);
            Velocity.X += current.X;
            Velocity.Z += current.Z;
            // The current's Y is added to the carried vertical speed, so falling water keeps
            // pushing down until drag and the surface pull balance it.
            Velocity.Y += current.Y;
            bool eyesSubmerged =
                world.GetBlock((int)Math.Floor(Position.X),
                    (int)Math.Floor(Position.Y + EyeHeight),
                    (int)Math.Floor(Position.Z)) == BlockType.Water;
            // Jump accelerates upward at 15/s². It is capped at 4.6 with the eyes under water, or
            // at 5.8 with only the body in water, so the player can leap out.
            if (jump)
                Velocity.Y = Math.Min(eyesSubmerged ? 4.6f : 5.8f, Velocity.Y + 15f * dt);
            else if (crouch)
                Velocity.Y = Math.Max(-3.2f, Velocity.Y - 12f * dt);
            else
            {
                // Starts at the block holding the upper body and climbs to the topmost water block
                // in the column. For example, feet at 60.2 with water in 60–62 give footY 62 and a
                // target of 63 − 1.62 + 0.16 = 61.54, which puts the eyes at 63.16.
                int footY = (int)Math.Floor(Position.Y + 0.99f);
                while (footY + 1 <= 319 &&
                       world.GetBlock(
                           (int)Math.Floor(Position.X),
                           footY + 1,
                           (int)Math.Floor(Position.Z)) == BlockType.Water)
                    footY++;
                float surfaceTarget = footY + 1f - EyeHeight + SurfaceEyeClearance;
                // Proportional pull of 2.2 per block of error, clamped to ±1.4; feet at 60.2
                // against target 61.54 give 2.95, clamped to 1.4.
                float swim = Math.Clamp((surfaceTarget - Position.Y) * 2.2f, -1.4f, 1.4f);
                // Eases toward the pull at rate 4.5/s; the Min(1) stops a large dt from
                // overshooting.
                Velocity.Y += (swim - Velocity.Y) * Math.Min(1f, 4.5f * dt);
            }
            float drag = (float)Math.Exp(-1.8f * dt);
            Velocity.Y *= drag;
            LastFallImpact = 0f;
            OnGround = false;
            // Vertical moves first in water. With jump held and eyes above water, horizontal moves
            // may step up to 1.55, enough to climb a full block onto a bank.
            MoveY(world, Velocity.Y * dt);
            bool wallJump = jump && !eyesSubmerged;
            MoveX(world, Velocity.X * dt, wallJump, 1.55f);
            MoveZ(world, Velocity.Z * dt, wallJump, 1.55f);
            return;
        }
        // Crouch takes priority over sprint.
        float speed2 = crouch ? SneakSpeed : (sprint ? SprintSpeed : WalkSpeed);

        Velocity.X = wishDir.X * speed2;
        Velocity.Z = wishDir.Z * speed2;

        // On a ladder, vertical speed is fixed rather than accelerated; idle holds position at 0.
        bool climbing = IsOnLadder(world);
        if (climbing)
        {
            if (jump) Velocity.Y = 4.2f;
            else if (crouch) Velocity.Y = -3f;
            else Velocity.Y = 0f;
            LastFallImpact = 0f;
        }
        else
        {
            LastFallImpact = 0f;
            // Jumping needs OnGround from the previous frame's MoveY contact.
            if (jump && OnGround)
                Velocity.Y = JumpSpeed;

            Velocity.Y -= Gravity * dt;
            if (Velocity.Y < -MaxFall) Velocity.Y = -MaxFall;
        }

        // A jump started this frame makes Velocity.Y positive, which turns off both step-up and
        // the sneak edge guard.
        bool wasOnGround = OnGround && Velocity.Y <= 0f;
        bool canStep = wasOnGround;

        OnGround = false;
        Vector3 beforeX = Position;
        MoveX(world, Velocity.X * dt, canStep, StepHeight);
        // Sneak guard: if no box top lies within 0.501 below the feet after the X move, X is
        // reverted. Checking each axis separately still lets the player slide along an edge.
        if (crouch && wasOnGround && !HasSupportWithin(world, StepHeight + 0.001f))
        {
            Position = beforeX;
            Velocity.X = 0f;
        }

        Vector3 beforeZ = Position;
        MoveZ(world, Velocity.Z * dt, canStep, StepHeight);
        if (crouch && wasOnGround && !HasSupportWithin(world, StepHeight + 0.001f))
        {
            Position = beforeZ;
            Velocity.Z = 0f;
        }

        // Vertical runs last, so a step-up lift from the horizontal moves is settled back onto the
        // step top by gravity.
        MoveY(world, Velocity.Y * dt);
    }

    /// <summary>
    /// Returns true when some collision box top lies between feet − maxDrop and the feet and
    /// overlaps the footprint by at least 0.06 in X and Z. With feet at X = 1.25 beside a block
    /// spanning 0–1, the X overlap is 1 − 0.95 = 0.05, so that block does not count.
    /// </summary>
    bool HasSupportWithin(World world, float maxDrop)
    {
        float feetY = Position.Y;
        int minX = (int)Math.Floor(Position.X - HalfW + Eps);
        int maxX = (int)Math.Floor(Position.X + HalfW - Eps);
        int minZ = (int)Math.Floor(Position.Z - HalfW + Eps);
        int maxZ = (int)Math.Floor(Position.Z + HalfW - Eps);
        // The scan never goes below y = 0.
        int startY = Math.Max(0, (int)Math.Floor(feetY - maxDrop - Eps));
        int endY = (int)Math.Floor(feetY - Eps);

        for (int x = minX; x <= maxX; x++)
        for (int y = startY; y <= endY; y++)
        for (int z = minZ; z <= maxZ; z++)
        {
            var type = world.GetBlock(x, y, z);
            int mask = ShapeMask(world, type, x, y, z);
            int boxCount = Blocks.CollisionBoxCount(type, mask);
            for (int i = 0; i < boxCount; i++)
            {
                if (!Blocks.TryGetCollisionBounds(type, x, y, z, mask, i, out var box)) continue;
                if (box.Max.Y > feetY + Eps || box.Max.Y < feetY - maxDrop - Eps) continue;
                float overlapX = Math.Min(Position.X + HalfW, box.Max.X) - Math.Max(Position.X - HalfW, box.Min.X);
                float overlapZ = Math.Min(Position.Z + HalfW, box.Max.Z) - Math.Max(Position.Z - HalfW, box.Min.Z);
                if (overlapX >= SneakSupportWidth && overlapZ >= SneakSupportWidth)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Samples only the block column at the player's centre, 0.15 and 0.99 above the feet; water
    /// touching just the side of the box does not count.
    /// </summary>
    public bool IsInWater(World world)
    {
        int x = (int)Math.Floor(Position.X);
        int z = (int)Math.Floor(Position.Z);
        int feet = (int)Math.Floor(Position.Y + 0.15f);
        int upper = (int)Math.Floor(Position.Y + 0.99f);
        return world.GetBlock(x, feet, z) == BlockType.Water
            || world.GetBlock(x, upper, z) == BlockType.Water;
    }

    Vector3 FluidCurrent(World world)
    {
        int x = (int)Math.Floor(Position.X);
        int y = (int)Math.Floor(Position.Y + 0.80999994f);
        int z = (int)Math.Floor(Position.Z);
        var state = world.GetFluidState(x, y, z);
        if (state.Direction == FluidDirection.None || state.Level == 0)
            return Vector3.Zero;
        // Strength rises as the level falls: level 7 gives 0.18 and level 1 gives 0.45. Falling
        // water uses a fixed downward push instead.
        float strength = 0.18f + (7 - state.Level) * 0.045f;
        return state switch
        {
            { Direction: FluidDirection.PositiveX } => new Vector3(strength, 0f, 0f),
            { Direction: FluidDirection.NegativeX } => new Vector3(-strength, 0f, 0f),
            { Direction: FluidDirection.PositiveZ } => new Vector3(0f, 0f, strength),
            { Direction: FluidDirection.NegativeZ } => new Vector3(0f, 0f, -strength),
            { Direction: FluidDirection.Down } => new Vector3(0f, -0.22f, 0f),
            _ => Vector3.Zero
        };
    }

    /// Free-fly movement: move along the camera direction; no collision. While flying
    /// the player also leaves the world bounds, so the border is enforced here too.
    public void Fly(Vector3 delta)
    {
        // No collision is applied, and only X and Z are bounded; Y is unbounded.
        Position += delta;
        Position.X = WorldBorder.Clamp(Position.X);
        Position.Z = WorldBorder.Clamp(Position.Z);
        Velocity = Vector3.Zero;
        OnGround = false;
    }

    public void Dodge(Vector3 dir, float speed)
    {
        // Normalising includes Y, and only X and Z are used afterwards, so a direction with a
        // vertical part gives less horizontal speed. A near-zero direction gives none.
        if (dir.LengthSquared() > 1e-6f) dir = Vector3.Normalize(dir);
        else dir = Vector3.Zero;
        Velocity.X = dir.X * speed;
        Velocity.Z = dir.Z * speed;
        // Only raises vertical speed to at least 3; it never lowers an existing upward speed.
        Velocity.Y = Math.Max(Velocity.Y, 3.0f);
        OnGround = false;
    }

    public void AirJump(float speed)
    {
        // Overwrites vertical speed whether or not the player is on the ground.
        Velocity.Y = speed;
        OnGround = false;
    }

    /// Airborne physics during a dodge: gravity, air drag so the slide still bleeds off,
    /// and still collides with blocks (side walls stop the slide instead of pushing it along).
    public void ApplyDodgeMotion(World world, float dt)
    {
        Velocity.Y -= Gravity * dt;
        if (Velocity.Y < -MaxFall) Velocity.Y = -MaxFall;
        // With a decay rate of 4, about 6% of the horizontal speed remains after 0.7 s.
        float keep = (float)Math.Exp(-DodgeDecay * dt);
        Velocity.X *= keep;
        Velocity.Z *= keep;
        OnGround = false;
        // Horizontal moves run without step-up, so a side wall stops the slide.
        MoveX(world, Velocity.X * dt);
        MoveZ(world, Velocity.Z * dt);
        MoveY(world, Velocity.Y * dt);
    }

    /// Projectile-style release momentum: the vertical arc keeps full gravity without
    /// extra damping, and lateral drag stays low.
    public void ApplyThrowMotion(World world, float dt)
    {
        Velocity.Y -= Gravity * dt;
        if (Velocity.Y < -MaxFall) Velocity.Y = -MaxFall;
        // About half the horizontal speed remains after one second.
        float keep = (float)Math.Exp(-0.7f * dt);
        Velocity.X *= keep;
        Velocity.Z *= keep;
        OnGround = false;
        // Unlike the dodge, vertical moves first here.
        MoveY(world, Velocity.Y * dt);
        MoveX(world, Velocity.X * dt);
        MoveZ(world, Velocity.Z * dt);
    }

    /// <summary>
    /// Pushes the box back to the near face of every overlapping box. Taking Min or Max over all of
    /// them means the nearest face wins, and Eps keeps the box clear of it.
    /// </summary>
    void MoveX(World world, float d, bool canStep = false, float maxStepHeight = StepHeight)
    {
        if (d == 0f) return;
        var before = Position;
        float velocity = Velocity.X;
        // Stays float.MinValue when nothing is hit, which makes TryStep's lift negative so it
        // refuses. A border clamp alone therefore never steps.
        float specialTop = float.MinValue;
        Position.X += d;
        float bounded = WorldBorder.Clamp(Position.X);
        if (bounded != Position.X) { Position.X = bounded; Velocity.X = 0f; }
        foreach (var cell in OverlappingSolids(world))
        {
            specialTop = Math.Max(specialTop, cell.Box.Max.Y);
            if (d > 0f)
                Position.X = Math.Min(Position.X, cell.Box.Min.X - HalfW - Eps);
            else
                Position.X = Math.Max(Position.X, cell.Box.Max.X + HalfW + Eps);
            Velocity.X = 0f;
        }
        // The step is tried from the pre-move position. On success the saved speed is restored,
        // because the push loop zeroed it.
        if (canStep && Velocity.X == 0f &&
            TryStep(world, before, new Vector3(d, 0f, 0f), specialTop, maxStepHeight))
            Velocity.X = velocity;
    }

    /// <summary>
    /// Same as MoveX, applied to Z.
    /// </summary>
    void MoveZ(World world, float d, bool canStep = false, float maxStepHeight = StepHeight)
    {
        if (d == 0f) return;
        var before = Position;
        float velocity = Velocity.Z;
        float specialTop = float.MinValue;
        Position.Z += d;
        float bounded = WorldBorder.Clamp(Position.Z);
        if (bounded != Position.Z) { Position.Z = bounded; Velocity.Z = 0f; }
        foreach (var cell in OverlappingSolids(world))
        {
            specialTop = Math.Max(specialTop, cell.Box.Max.Y);
            if (d > 0f)
                Position.Z = Math.Min(Position.Z, cell.Box.Min.Z - HalfW - Eps);
            else
                Position.Z = Math.Max(Position.Z, cell.Box.Max.Z + HalfW + Eps);
            Velocity.Z = 0f;
        }
        if (canStep && Velocity.Z == 0f &&
            TryStep(world, before, new Vector3(0f, 0f, d), specialTop, maxStepHeight))
            Velocity.Z = velocity;
    }

    /// <summary>
    /// The lift must lie in (Eps, maxStepHeight + Eps]. A 0.5 slab passes at the normal step
    /// height, while a full block only passes at 1.55. The method raises the box to the obstacle
    /// top, checks for headroom, applies the whole delta, and restores start on any overlap. The
    /// raised Y is kept for MoveY to settle.
    /// </summary>
    bool TryStep(World world, Vector3 start, Vector3 horizontalDelta, float obstacleTop, float maxStepHeight)
    {
        float lift = obstacleTop - start.Y;
        if (lift <= Eps || lift > maxStepHeight + Eps) return false;
        Position = new Vector3(start.X, obstacleTop + Eps, start.Z);
        if (HasSolidOverlap(world)) { Position = start; return false; }
        Position += horizontalDelta;
        if (!HasSolidOverlap(world)) return true;
        Position = start;
        return false;
    }

    bool HasSolidOverlap(World world)
    {
        // Returns at the first yielded box, so the lazy scan stops early.
        foreach (var cell in OverlappingSolids(world)) return true;
        return false;
    }

    void MoveY(World world, float d)
    {
        if (d == 0f) return;
        // Captured before a collision zeroes Velocity.Y.
        float fallDistance = -Velocity.Y;
        Position.Y += d;
        foreach (var cell in OverlappingSolids(world))
        {
            if (d > 0f)
                Position.Y = Math.Min(Position.Y, cell.Box.Min.Y - Height - Eps);
            else
            {
                // Max over all boxes lands the feet on the highest top. Hitting a ceiling leaves
                // OnGround unchanged.
                Position.Y = Math.Max(Position.Y, cell.Box.Max.Y + Eps);
                OnGround = true;
                LastFallImpact = fallDistance;
            }
            Velocity.Y = 0f;
        }
    }

    readonly struct CollisionCell
    {
        public readonly Aabb Box;
        public CollisionCell(Aabb box)
        { Box = box; }
    }

    /// <summary>
    /// Stairs and roof slopes get a mask derived from their four horizontal neighbours, so their
    /// collision boxes depend on nearby blocks. Every other block gets 0, though its neighbours are
    /// still read.
    /// </summary>
    static int ShapeMask(World world, BlockType type, int x, int y, int z)
    {
        var north = world.GetBlock(x, y, z - 1);
        var east = world.GetBlock(x + 1, y, z);
        var south = world.GetBlock(x, y, z + 1);
        var west = world.GetBlock(x - 1, y, z);
        if (Blocks.IsStairs(type)) return Blocks.StairStepMask(type, north, east, south, west);
        if (Blocks.IsRoofSlope(type)) return Blocks.RoofSurfaceMask(type, north, east, south, west);
        return 0;
    }

    /// <summary>
    /// The cell range is fixed when enumeration starts, but AabbIntersects reads the live Position.
    /// Pushes that MoveX or MoveY make inside their loops therefore change which later boxes count.
    /// </summary>
    System.Collections.Generic.IEnumerable<CollisionCell> OverlappingSolids(World world)
    {
        int minX = (int)Math.Floor(Position.X - HalfW);
        int maxX = (int)Math.Floor(Position.X + HalfW);
        int minY = (int)Math.Floor(Position.Y);
        int maxY = (int)Math.Floor(Position.Y + Height);
        int minZ = (int)Math.Floor(Position.Z - HalfW);
        int maxZ = (int)Math.Floor(Position.Z + HalfW);

        for (int x = minX; x <= maxX; x++)
        for (int y = minY; y <= maxY; y++)
        for (int z = minZ; z <= maxZ; z++)
        {
            BlockType type = world.GetBlock(x, y, z);
            int mask = ShapeMask(world, type, x, y, z);
            int boxCount = Blocks.CollisionBoxCount(type, mask);
            for (int i = 0; i < boxCount; i++)
            {
                if (Blocks.TryGetCollisionBounds(type, x, y, z, mask, i, out var box) &&
                    AabbIntersects(box))
                    yield return new CollisionCell(box);
            }
        }
    }

    bool AabbIntersects(Aabb box)
    {
        // Strict comparisons mean boxes that only touch faces do not overlap.
        return Position.X + HalfW > box.Min.X && Position.X - HalfW < box.Max.X
            && Position.Y + Height > box.Min.Y && Position.Y < box.Max.Y
            && Position.Z + HalfW > box.Min.Z && Position.Z - HalfW < box.Max.Z;
    }

    /// <summary>
    /// Checks whole cells with no shape test, and Floor of the max edge includes a cell only
    /// touched. At X = 0.7 the range reaches floor(1.0) = 1, so touching a ladder's face counts.
    /// </summary>
    bool IsOnLadder(World world)
    {
        int minX = (int)Math.Floor(Position.X - HalfW);
        int maxX = (int)Math.Floor(Position.X + HalfW);
        int minY = (int)Math.Floor(Position.Y);
        int maxY = (int)Math.Floor(Position.Y + Height);
        int minZ = (int)Math.Floor(Position.Z - HalfW);
        int maxZ = (int)Math.Floor(Position.Z + HalfW);
        for (int x = minX; x <= maxX; x++)
            for (int y = minY; y <= maxY; y++)
                for (int z = minZ; z <= maxZ; z++)
                    if (Blocks.IsClimbable(world.GetBlock(x, y, z))) return true;
        return false;
    }

    public bool IntersectsBlock(int bx, int by, int bz)
    {
        // Tests the full unit cube of the block, ignoring its collision shape.
        return Position.X + HalfW > bx && Position.X - HalfW < bx + 1
            && Position.Y + Height > by && Position.Y < by + 1
            && Position.Z + HalfW > bz && Position.Z - HalfW < bz + 1;
    }
}
