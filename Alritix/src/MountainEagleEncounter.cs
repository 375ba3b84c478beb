/*
 * Runs one eagle as a state machine. The caller invokes Tick each frame with the time, the chosen
 * target and a clear(position, carrying) callback that says whether the body fits at a point.
 * Patrol flies random legs around the nest. Spotting a target starts a Windup and then a Dive,
 * which either strikes a glider or grabs a walker into Carry. Recover and Retreat then fly back
 * above the nest before patrolling again. Hit feeds player hits into the same state, and both Hit
 * and Tick return an Event for the caller to act on. All flight goes through Move, which keeps the
 * body inside the territory circle.
 */
using System.IO;
using System.Numerics;

namespace Alritix;

/// <summary>One wild eagle-nest clearing in the mountains.</summary>
public sealed class MountainEagleEncounter
{
    public const int Health = 100, NestHealth = 36, NestRebuildDays = 20;
    public const float NestHalfWidth = 1.85f, NestHeight = 1.55f;
    public const float Territory = 300, HalfWidth = 4.66f, Height = 5.88f;
    public const float FlightBodyRadius = 2.66f;
    public const float CarryOffset = 1.65f;
    public const int EscapeHits = 4, GliderDamage = 8, EagletDamage = 3;
    public const double NestLandingGrace = 1;
    public enum Flight { Patrol, Windup, Dive, Carry, Recover, Retreat }
    public enum Event { None, Warning, Grab, Drop, NestDrop, GliderStrike }

    public readonly Vector3 Nest;
    public Vector3 Position { get; private set; }
    public float Yaw { get; private set; }
    public Flight State { get; private set; }
    public int Target { get; private set; }
    /// <summary>
    /// A carried player is held 1.65 blocks below the eagle.
    /// </summary>
    public Vector3 Passenger => Position - Vector3.UnitY * CarryOffset;
    readonly Random patrolRandom;
    /// <summary>
    /// until is the deadline of the current state, and patrolLegEnds is the deadline of the current
    /// patrol leg.
    /// </summary>
    double until, patrolLegEnds;
    Vector3 patrolWaypoint;
    float patrolBearing, carryLiftY;
    int patrolLeg;
    /// <summary>
    /// grappleHits counts hits by the carried target and is reset on each grab. gliderHits builds
    /// up across flights until it reaches EscapeHits.
    /// </summary>
    int grappleHits, gliderHits;

    public MountainEagleEncounter(Vector3 nest)
    {
        Nest = nest;
        Position = nest + Vector3.UnitY * 12;
        // The seed depends only on the integer parts of the nest's X and Z, so the same nest
        // always replays the same patrol sequence.
        patrolRandom = new Random(unchecked((int)nest.X * 73856093) ^
            unchecked((int)nest.Z * 19349663));
        patrolBearing = (float)patrolRandom.NextDouble() * MathF.PI * 2;
        // Forces a waypoint to be picked on the first patrol tick.
        patrolLegEnds = double.NegativeInfinity;
    }
    /// <summary>
    /// Territory is a horizontal circle of radius 300 around the nest; height is ignored.
    /// </summary>
    public bool Contains(Vector3 point) => HorizontalDistanceSquared(Nest, point) <= Territory * Territory;
    /// <summary>
    /// Uses full 3D distance from the eagle: 155 blocks for a glider and 82 otherwise.
    /// </summary>
    public bool CanSpot(Vector3 point, bool glider) => Contains(point) &&
        Vector3.DistanceSquared(Position, point) <= (glider ? 155f * 155 : 82f * 82);
    public bool NearEaglets(Vector3 feet)
    {
        var offset = feet - Nest;
        return MathF.Abs(offset.X) <= 1.25f && offset.Z is >= -.75f and <= 1.15f &&
            offset.Y is >= -.25f and <= 1.25f;
    }
    /// <summary>
    /// Integer half of the current health: 36 gives 18, and 1 gives 0.
    /// </summary>
    public static int NestImpactDamage(int currentHealth) => currentHealth / 2;
    public static bool NestHit(Vector3 origin, Vector3 point)
    {
        var offset = point - origin;
        return MathF.Abs(offset.X) <= NestHalfWidth &&
            MathF.Abs(offset.Z) <= NestHalfWidth && offset.Y >= 0 && offset.Y <= NestHeight;
    }
    public static void WriteNestRebuilds(BinaryWriter writer,
        IReadOnlyList<(Vector3 Origin, double RebuildAt)> rebuilds)
    {
        writer.Write(rebuilds.Count);
        // Each record is three floats followed by a double, 20 bytes after the int count.
        foreach (var (origin, at) in rebuilds) { writer.Write(origin.X); writer.Write(origin.Y); writer.Write(origin.Z); writer.Write(at); }
    }
    public static (Vector3 Origin, double RebuildAt)[] ReadNestRebuilds(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        // Rejects counts that need more bytes than remain; trailing bytes are allowed.
        if (count < 0 || count * 20L > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid eagle nest rebuild count.");
        var values = new (Vector3, double)[count];
        for (var i = 0; i < count; i++)
        {
            var origin = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var at = reader.ReadDouble();
            // A single non-finite value, or a Y outside -64..319, rejects the whole list.
            if (!float.IsFinite(origin.X) || !float.IsFinite(origin.Y) || !float.IsFinite(origin.Z) ||
                    !double.IsFinite(at) || origin.Y is < -64f or > 319f)
                throw new InvalidDataException("Invalid eagle nest rebuild.");
            values[i] = (origin, at);
        }
        return values;
    }
    public static bool Hits(Vector3 origin, Vector3 point)
    {
        var offset = point - origin;
        return MathF.Abs(offset.X) <= HalfWidth && MathF.Abs(offset.Z) <= HalfWidth &&
            offset.Y >= 0 && offset.Y <= Height;
    }

    public Event Hit(int attacker, bool glider, bool killed, double now)
    {
        if (State == Flight.Carry)
        {
            // During a carry, glider hits are ignored. Only hits by the carried target count, and
            // the fourth one releases the victim.
            if ((!killed && attacker == Target && ++grappleHits >= EscapeHits) || killed)
            {
                // A killed victim is released the same way as a shake-off.
                Begin(Flight.Recover, now + 12); return Event.Drop;
            }
            return Event.None;
        }
        // Outside a carry, only live glider hits matter. Every fourth one, counted across flights,
        // sends the eagle into a 22-second Retreat; otherwise a hit during Windup or Dive aborts
        // into Recover. Hits from players who are not gliding do nothing here.
        if (glider && !killed && ++gliderHits >= EscapeHits)
        {
            gliderHits = 0; Begin(Flight.Retreat, now + 22);
        }
        else if (glider && !killed && State is Flight.Dive or Flight.Windup)
            Begin(Flight.Recover, now + 3.75);
        return Event.None;
    }

    public Event Tick(float dt, double now, int targetId, Vector3 target, bool glider,
        Func<Vector3, bool, bool> clear)
    {
        switch (State)
        {
            case Flight.Carry:
                // The victim is dropped if the caller stops passing the carried id, or once 35
                // seconds have passed since the grab.
                if (targetId != Target || now >= until)
                {
                    Begin(Flight.Recover, now + 12); return Event.Drop;
                }
                // The climb to carryLiftY happens only during the first 2 seconds of the carry
                // (until - 33), straight up at speed 12.
                if (Position.Y + .25f < carryLiftY && now < until - 33)
                {
                    Move(new Vector3(Position.X, carryLiftY, Position.Z), 12, dt, clear, true);
                    return Event.None;
                }
                var aboveNest = Nest + Vector3.UnitY * 12;
                // Inside 1.5 blocks horizontally, the goal switches from 12 above the nest to 2.75
                // above it. Release happens within about 0.71 blocks of that point.
                var nearNest = HorizontalDistanceSquared(Position, Nest) < 2.25f;
                var releaseOver = Nest + Vector3.UnitY * 2.75f;
                Move(nearNest ? releaseOver : aboveNest, 17, dt, clear, true);
                if (Vector3.DistanceSquared(Position, releaseOver) <= .5f)
                {
                    Begin(Flight.Recover, now + 12);
                    return Event.NestDrop;
                }
                return Event.None;
            case Flight.Windup:
            case Flight.Dive:
                // && binds tighter than ||, so only a Dive times out here; a Windup ends through
                // its own deadline below.
                if (targetId != Target || !Contains(target) || now >= until && State == Flight.Dive)
                {
                    Begin(Flight.Recover, now + 3.75); return Event.None;
                }
                if (State == Flight.Windup)
                {
                    if (now < until)
                    {
                        // side is perpendicular to the horizontal offset and as long as it, so the
                        // eagle circles the target while climbing toward 8 blocks above.
                        var offset = Position - target; offset.Y = 0;
                        var side = new Vector3(offset.Z, 0, -offset.X);
                        Move(Position + side + Vector3.UnitY * 8, 12, dt, clear);
                        return Event.None;
                    }
                    // The dive starts in this same tick and gets 5 seconds for a glider or 6 for a
                    // walker.
                    Begin(Flight.Dive, now + (glider ? 5 : 6));
                }
                // A walker is aimed at CarryOffset below the eagle, so on the grab they sit
                // exactly at Passenger.
                var dive = target + Vector3.UnitY * (glider ? .65f : CarryOffset);
                Move(dive, glider ? 58 : 32, dt, clear);
                // Strike radius is 3 blocks for a glider and 1 block for a walker.
                if (Vector3.DistanceSquared(Position, dive) > (glider ? 9f : 1f)) return Event.None;
                if (glider)
                {
                    Begin(Flight.Recover, now + 3.75); return Event.GliderStrike;
                }
                // The grab waits until the body fits with a passenger, retrying each tick until
                // the dive deadline.
                if (!clear(Position, true)) return Event.None;
                Begin(Flight.Carry, now + 35);
                grappleHits = 0;
                carryLiftY = MathF.Min(Position.Y + 9f, 331f);
                return Event.Grab;
            case Flight.Retreat:
                Move(Nest + Vector3.UnitY * 14, 24, dt, clear);
                if (now >= until) Begin(Flight.Patrol, 0);
                return Event.None;
            case Flight.Recover:
                if (now < until) { Move(Nest + Vector3.UnitY * 20, 16, dt, clear); return Event.None;
                }
                // break falls through into patrol, so a new target can be spotted in the same tick
                // Recover ends.
                Begin(Flight.Patrol, 0); break;
        }
        // A targetId of 0 means there is no target.
        if (targetId != 0 && CanSpot(target, glider))
        {
            Target = targetId; Begin(Flight.Windup, now + 1.25); return Event.Warning;
        }
        // A new leg is chosen when the current one times out or the eagle comes within 3 blocks of
        // the waypoint.
        if (now >= patrolLegEnds || Vector3.DistanceSquared(Position, patrolWaypoint) <= 9)
            PickPatrolWaypoint(now);
        Move(patrolWaypoint, 25, dt, clear);
        return Event.None;
    }
    void PickPatrolWaypoint(double now)
    {
        // Relative turns make each leg an arc through the eagle's own airspace.
        // Absolute compass points would visibly shuttle its body back and forth
        // across the clearing on every orbit.
        var turn = PatrolRange(1.25f, 2.9f);
        patrolBearing = (patrolBearing + (patrolRandom.Next(2) == 0 ? -turn : turn)) % (MathF.PI * 2);

        // Cycle through outer, far, middle and close legs around the nest.
        var roll = patrolLeg++ % 4;
        var radius = roll switch
        {
            0 => PatrolRange(100, 185),
            1 => PatrolRange(225, 290),
            2 => PatrolRange(115, 205),
            _ => PatrolRange(12, 42),
        };

        var yawCos = MathF.Cos(patrolBearing);
        var yawSin = MathF.Sin(patrolBearing);
        // Waypoint altitude is 14–52 above the nest, capped at 339.
        var y = MathF.Min(Nest.Y + PatrolRange(14, 52), 339f);
        patrolWaypoint = new Vector3(
            Nest.X + yawCos * radius,
            y,
            Nest.Z + yawSin * radius);
        // Allow the leg a few extra seconds beyond its flight time at patrol speed.
        patrolLegEnds = now + Vector3.Distance(Position, patrolWaypoint) / 25 + 7;
    }
    float PatrolRange(float min, float max) =>
        min + (float)patrolRandom.NextDouble() * (max - min);
    void Begin(Flight state, double time)
    {
        if (state == Flight.Patrol) patrolLegEnds = double.NegativeInfinity;
        // Target is kept only through Windup, Dive and Carry.
        State = state; until = time; if (state is Flight.Patrol or Flight.Recover or Flight.Retreat) Target = 0;
    }
    void Move(Vector3 destination, float speed, float dt, Func<Vector3, bool, bool> clear,
        bool carrying = false)
    {
        var delta = destination - Position;
        if (delta.LengthSquared() < .0001f) return;
        var distance = delta.Length();
        // The step is capped at speed*dt, so the eagle never overshoots. For example, speed 25 and
        // dt 0.05 give a 1.25-block step split into 2 substeps.
        var step = delta * MathF.Min(1, speed * dt / distance);
        // Collision steps must be smaller than the flight body so a thin
        // pinnacle is not passed between samples.
        var substeps = Math.Max(1, (int)MathF.Ceiling(step.Length() / .65f));
        step /= substeps;
        var before = Position;
        for (var i = 0; i < substeps; i++)
        {
            var next = Position + step;
            // Every substep must stay inside the territory as well as be clear.
            if (Contains(next) && clear(next, carrying))
            {
                Position = next;
                continue;
            }
            // When blocked, try once to climb straight up over the obstacle.
            var over = Position + Vector3.UnitY * step.Length();
            // The climb is capped at Y 343; the negated test also fails for NaN. After one climb,
            // the rest of this move is skipped.
            if (!(over.Y <= 343f) || !clear(over, carrying)) break;
            Position = over;
            break;
        }
        var moved = Position - before;
        // Only turn when the body actually moved horizontally.
        if (MathF.Abs(moved.X) + MathF.Abs(moved.Z) > .001f)
            Yaw = MathF.Atan2(moved.X, moved.Z);
    }
    public static float HorizontalDistanceSquared(Vector3 a, Vector3 b)
    {
        var d = a - b; return d.X * d.X + d.Z * d.Z;
    }

    /// <summary>Nest clearings sit on a deterministic 12-block grid and need
    /// level ground on all four sides.</summary>
    public static bool TryFindNest(Vector3 observer, Func<int, int, int?> mountainSurface, out Vector3 nest)
    {
        // Gives the centre of the observer's 12-block cell; for example, x = -5 gives -12 + 6 =
        // -6.
        var cx = (int)MathF.Floor(observer.X / 12) * 12 + 6;
        var cz = (int)MathF.Floor(observer.Z / 12) * 12 + 6;
        // Scans square rings 2 to 8 cells out, inner rings first, and never uses the observer's
        // own or adjacent cells. The first match in scan order wins, so results are repeatable.
        for (var ring = 2; ring <= 8; ring++)
            for (var dz = -ring; dz <= ring; dz++)
                for (var dx = -ring; dx <= ring; dx++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    var x = cx + dx * 12; var z = cz + dz * 12;
                    var y = mountainSurface(x, z);
                    // Requires a known surface at or below 313, with all four neighbours at
                    // exactly the same height.
                    if (y is null or > 313 || mountainSurface(x - 1, z) != y || mountainSurface(x + 1, z) != y ||
                        mountainSurface(x, z - 1) != y || mountainSurface(x, z + 1) != y) continue;
                    nest = new Vector3(x + .5f, y.Value, z + .5f); return true;
                }
        nest = default; return false;
    }
}
