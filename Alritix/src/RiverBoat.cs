/*
 * Keeps one boat resting on the top water layer of a grid that it reads only through two
 * callbacks: one gives a cell's block, the other a water level where any value above zero counts
 * as water. Launch and Step move the boat only through TryFloat. Boarding, seat toggling, deck
 * walking and leaving sweep a rider box of radius 0.31 and height 1.8 through ClearPath and Clear.
 * Only the pose and DeckOffset are stored, so callers keep track of the rider and of whether it
 * stands.
 */
using System.Numerics;

namespace Alritix;

/// <summary>One river boat that floats on water and checks the rider's seat, deck and exit positions.</summary>
public sealed class RiverBoat(Func<int, int, int, BlockType> blockAt, Func<int, int, int, float> waterAt)
{
    public const byte Vehicle = 4;
    public const float SeatHeight = 0.32f;
    public const float SeatZ = -0.32f;
    public const float DeckHeight = 0.18f;
    public const float Reach = 5f;
    private const float HullRadius = 1.3f;
    private const float TurnRate = 2.4f;

    public Vector3 Position { get; private set; }
    public float Yaw { get; private set; }
    public Vector3 Seat => Position + RiderOffset(Yaw, false, default);
    public Vector2 DeckOffset { get; private set; }
    public Vector3 DeckFeet => DeckPoint(DeckOffset);
    /// <summary>
    /// Places the seat, or a standing deck point at DeckHeight, in boat space and turns it about
    /// the vertical axis by yaw.
    /// </summary>
    public static Vector3 RiderOffset(float yaw, bool standing, Vector2 deckOffset) =>
        Vector3.Transform(standing ? new Vector3(deckOffset.X, DeckHeight, deckOffset.Y) :
                                     new Vector3(0, SeatHeight, SeatZ), Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw));

    private Vector3 DeckPoint(Vector2 offset)
    {
        return Position + RiderOffset(Yaw, true, offset);
    }

    public bool TryToggleSeat(bool standing)
    {
        if (!standing)
        {
            // Rising puts the rider at deck offset (0, -0.05); the caller flips its own standing
            // flag on success.
            Vector2 standPoint = new(0, SeatZ + 0.27f);
            if (!ClearPath(Seat, DeckPoint(standPoint), 0.31f, 1.8f)) return false;
            DeckOffset = standPoint; return true;
        }

        // Sitting back needs the rider within 0.55 of the seat's deck spot and a clear path to the
        // seat.
        return Vector2.DistanceSquared(DeckOffset, new(0, SeatZ)) <= 0.55f * 0.55f &&
               ClearPath(DeckFeet, Seat, 0.31f, 1.8f);
    }

    public void WalkDeck(Vector2 input, float dt)
    {
        if (input.LengthSquared() > 1) input = Vector2.Normalize(input);
        // Input is turned by -Yaw here, and RiderOffset later turns DeckOffset back by +Yaw.
        Vector3 world = Vector3.Transform(new(input.X, 0, input.Y), Quaternion.CreateFromAxisAngle(Vector3.UnitY, -Yaw));
        // At 1.75 per second with dt capped at 0.05, one call moves the rider at most 0.0875.
        Vector2 next = DeckOffset + new Vector2(world.X, world.Z) * (1.75f * float.Min(dt, 0.05f));
        next.X = Math.Clamp(next.X, -0.36f, 0.36f); next.Y = Math.Clamp(next.Y, -0.81f, 0.68f);
        if (ClearPath(DeckFeet, DeckPoint(next), 0.31f, 1.8f)) DeckOffset = next;
    }

    public bool Launch(Vector3 feet, Vector3 target, float yaw)
    {
        if (!TryFloat(target, yaw, out Vector3 surface) || !CanReachSeat(feet, surface + RiderOffset(yaw, false, default)))
            return false;
        Position = surface;
        Yaw = yaw;
        return true;
    }

    public bool CanBoard(Vector3 feet) => Clear(Seat, 0.31f, 1.8f) && CanReachSeat(feet, Seat);

    private bool CanReachSeat(Vector3 feet, Vector3 seat)
    {
        // The eye is 1.62 above the feet, and a thin box swept to the seat serves as the
        // line-of-sight test.
        Vector3 eye = feet + Vector3.UnitY * 1.62f;
        return Vector3.DistanceSquared(eye, seat) <= Reach * Reach && ClearPath(eye, seat, 0.06f, 0.12f);
    }

    public void Step(Vector2 input, float dt)
    {
        if (input.LengthSquared() < 0.001f) return;
        dt = Math.Clamp(dt, 0, 0.05f);
        if (dt == 0) return;
        float wanted = MathF.Atan2(input.X, input.Y);
        // IEEERemainder wraps the heading error into [-pi, pi] so turns take the short way, at
        // most 0.12 rad per call when dt is 0.05.
        float saved = MathF.IEEERemainder(wanted - Yaw, 2 * MathF.PI), limit = TurnRate * dt, yaw = Yaw + Math.Clamp(saved, -limit, limit);
        // Speed falls with the cosine of the remaining error and is zero when the error is 90
        // degrees or more.
        float align = Math.Max(0, MathF.Cos(wanted - yaw));
        float distance = 4.6f * dt * Math.Min(1, input.Length()) * align;
        Vector3 forward = new(MathF.Sin(yaw), 0, MathF.Cos(yaw));
        // If the moved spot cannot float, the turn is still applied in place; if neither spot
        // floats, nothing changes.
        if (TryFloat(Position + forward * distance, yaw, out Vector3 floated) || TryFloat(Position, yaw, out floated))
            (Yaw, Position) = (yaw, floated);
    }

    /// <summary>
    /// Land exits come first: each direction is scanned at 1 and 2 blocks, from one above the boat
    /// down to two below, for solid footing. Water 1.55 out is the fallback, and the first accepted
    /// candidate wins.
    /// </summary>
    public bool TryLeave(Vector3 riderFeet, out Vector3 feet)
    {
        for (int i = 0; i < 8; i++)
        {
            Vector3 horizontal = Direction(i);
            for (int distance = 1; distance <= 2; distance++)
            {
                Vector3 sample = Position + horizontal * distance;
                int x = Cell(sample.X), z = Cell(sample.Z);
                for (int y = Cell(Position.Y + 1); y >= Cell(Position.Y - 2); y--)
                {
                    if (!Blocks.IsSolidCollision(blockAt(x, y, z))) continue;
                    feet = new(x + 0.5f, y + 1, z + 0.5f);
                    if (MathF.Abs(feet.Y - Seat.Y) <= 1.1f && Vector3.DistanceSquared(feet, Seat) <= 7 &&
                        Clear(feet, 0.31f, 1.8f, true) && ExitPath(riderFeet, feet)) return true;
                }
            }
        }
        for (int i = 0; i < 8; i++)
        {
            Vector3 sample = Position + Direction(i) * 1.55f;
            feet = sample - Vector3.UnitY * 0.7f;
            if (waterAt(Cell(feet.X), Cell(feet.Y), Cell(feet.Z)) > 0 && Clear(feet, 0.31f, 1.8f) && ExitPath(riderFeet, feet))
                return true;
        }
        feet = default;
        return false;
    }

    private Vector3 Direction(int index)
    {
        // Index 0 is a quarter turn from the heading and each index adds an eighth, so straight
        // ahead is index 6.
        float yaw = Yaw + (index + 2) * MathF.PI / 4;
        return new(MathF.Sin(yaw), 0, MathF.Cos(yaw));
    }

    private bool ExitPath(Vector3 riderFeet, Vector3 feet)
    {
        // The path rises or crosses at the higher of the two heights first, making an L-shape
        // rather than a diagonal.
        float y = Math.Max(riderFeet.Y, feet.Y);
        Vector3 a = new(riderFeet.X, y, riderFeet.Z), b = new(feet.X, y, feet.Z);
        return ClearPath(riderFeet, a, 0.31f, 1.8f) && ClearPath(a, b, 0.31f, 1.8f) && ClearPath(b, feet, 0.31f, 1.8f);
    }

    private bool TryFloat(Vector3 sample, float yaw, out Vector3 surface)
    {
        int x = Cell(sample.X), z = Cell(sample.Z);
        // Only the first water cell with no water above it is tried; a failed check there ends the
        // search.
        for (int y = Cell(sample.Y + 0.9f); y >= Cell(sample.Y - 1.05f); y--)
        {
            float level = waterAt(x, y, z);
            if (level <= 0 || waterAt(x, y + 1, z) > 0) continue;
            surface = new(sample.X, y + level, sample.Z);
            // The surface must be within 1.05 of the sample height, the hull is tested as a
            // 1.3-radius box 0.57 tall starting 0.12 below it, and the seat box must be clear.
            return MathF.Abs(surface.Y - sample.Y) <= 1.05f &&
                   Clear(surface - Vector3.UnitY * 0.12f, HullRadius, 0.57f) &&
                   Clear(surface + RiderOffset(yaw, false, default), 0.31f, 1.8f);
        }
        surface = default;
        return false;
    }

    private bool ClearPath(Vector3 from, Vector3 to, float radius, float height)
    {
        // Samples every eighth of a block with both ends included, so a one-block path makes nine
        // tests.
        int steps = Math.Max(1, (int)Math.Ceiling(Vector3.Distance(from, to) * 8));
        for (int i = 0; i <= steps; i++)
            if (!Clear(Vector3.Lerp(from, to, i / (float)steps), radius, height)) return false;
        return true;
    }

    private bool Clear(Vector3 feet, float radius, float height, bool dry = false)
    {
        // The 0.001 margins stop a box that only touches a cell boundary from claiming the
        // neighboring cell.
        int bottom = Cell(feet.Y + 0.001f);
        for (int y = bottom; y <= Cell(feet.Y + height - 0.001f); y++)
            for (int z = Cell(feet.Z - radius); z <= Cell(feet.Z + radius); z++)
                for (int x = Cell(feet.X - radius); x <= Cell(feet.X + radius); x++)
                {
                    // Feet in the lower half of their cell may not rest on a fence or wall.
                    if (y == bottom && feet.Y < bottom + 0.5f)
                    {
                        BlockType support = blockAt(x, y - 1, z);
                        if (Blocks.IsFence(support) || Blocks.IsWall(support)) return false;
                    }
                    BlockType block = blockAt(x, y, z);
                    if (Blocks.IsSolidCollision(block) || block is BlockType.Lava or BlockType.Fire ||
                        dry && block is BlockType.Water) return false;
                }
        return true;
    }
    private static int Cell(float coordinate) => (int)MathF.Floor(coordinate);
}
