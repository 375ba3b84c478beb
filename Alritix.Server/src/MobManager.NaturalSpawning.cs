// Natural mob spawning.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Alritix
{
    public partial class MobManager
    {
        /// <summary>
        /// Returns without spawning when HostileRoom is zero or less. One time in five it tries
        /// TrySpawnDeepmawNear first, and it falls back to the surface search below only if that
        /// call fails. Each of the 48 attempts picks a fresh column, and the first column that
        /// passes every check spawns and returns.
        /// </summary>
        public void SpawnRareEnemyNear(World world, Vector3 near, Vector3? preferredDirection = null)
        {
            if (HostileRoom <= 0) return;
            if (rng.NextDouble() < 0.2 && TrySpawnDeepmawNear(world, near, preferredDirection)) return;
            for (int attempt = 0; attempt < 48; attempt++)
            {
                // A preferred direction moves the ring outward to 28–44 blocks, against 16–28
                // without one. Here it only changes the distance.
                float dist = preferredDirection.HasValue ? 28f + (float)rng.NextDouble() * 16f : 16f + (float)rng.NextDouble() * 12f;
                PickSpawnColumn(near, dist, out int wx, out int wz);
                if (!TryOpenAirSurfaceSpawn(world, wx, wz, out int sy)) continue;
                Vector3 pos = new(wx + 0.5f, sy, wz + 0.5f);
                if (!CanPlaceNaturalMob(pos) || !IsHiddenFromObserver(world, pos, near)) continue;
                // The thresholds are cumulative, so a hound pack needs roll < 0.16 and HostileRoom
                // of at least 3. Otherwise a roll under 0.28 gives a Latch, so roll 0.10 with
                // HostileRoom 2 yields a Latch. Rolls from 0.28 to 0.44 give a Lantern, and the
                // remaining 56% split evenly among Snuffer, Latch and WoodSentry.
                double roll = rng.NextDouble();
                if (roll < 0.16 && HostileRoom >= CinderHoundPackSize) { SpawnCinderHoundPackAt(pos); return; }
                if (roll < 0.28) { SpawnLatchAt(pos); return; }
                if (roll < 0.44) { SpawnSpeciesAt(pos, MobSpecies.Lantern); return; }
                var species = rng.Next(3) switch { 0 => MobSpecies.Snuffer, 1 => MobSpecies.Latch, _ => MobSpecies.WoodSentry };
                Spawn(pos, species, HealthFor(species), true);
                return;
            }
        }
        /// <summary>
        /// The index nextId++ is evaluated before the initializer, so Id = nextId - 1 equals the
        /// dictionary key. The warden skips the CanPlaceNaturalMob and visibility checks and is
        /// marked SpawnValidated directly.
        /// </summary>
        public void SpawnWardenAt(Vector3 pos) => mobs[nextId++] = new Mob { Id = nextId - 1, Pos = pos,
            Health = 180, MaxHealth = 180, Held = ItemType.IronSword, Brute = true, Warden = true, SpawnValidated = true };

        /// <summary>
        /// Tries random columns in chunk (cx, cz) and scans each column downward. It returns the
        /// highest standable cell that lies in a major cavern with three open sides. For example,
        /// surface 20 gives a ceiling of 12, and surface 60 is capped at 32.
        /// </summary>
        bool TryFindMajorCavernSpawn(World world, int cx, int cz, out int wx, out int wy, out int wz, out int surfaceY)
        {
            for (int attempt = 0; attempt < 24; attempt++)
            {
                int lx = rng.Next(16), lz = rng.Next(16);
                wx = cx * 16 + lx; wz = cz * 16 + lz;
                surfaceY = world.GetSurfaceHeight(wx, wz);
                int ceiling = Math.Min(32, surfaceY - 8);
                for (int y = ceiling; y >= -54; y--)
                {
                    // Only collision is tested here, so water or lava cells count as open space in
                    // caverns, unlike IsAirPath in the underground search.
                    bool floor = Blocks.IsSolidCollision(world.GetBlock(wx, y - 1, wz));
                    bool lower = !Blocks.IsSolidCollision(world.GetBlock(wx, y, wz));
                    bool upper = !Blocks.IsSolidCollision(world.GetBlock(wx, y + 1, wz));
                    if (floor && lower && upper && world.IsMajorCavernAt(wx, y, wz) && HasMajorCavernRoom(world, wx, y, wz))
                    { wy = y; return true; }
                }
            }
            // The out parameters must be assigned on failure, so zeros are returned and carry no
            // meaning.
            wx = wy = wz = surfaceY = 0;
            return false;
        }
        bool TryFindUndergroundSpawn(World world, int cx, int cz, out int wx, out int wy, out int wz,
            out int surfaceY)
        {
            for (int attempt = 0; attempt < 40; attempt++)
            {
                int lx = rng.Next(16), lz = rng.Next(16);
                wx = cx * 16 + lx; wz = cz * 16 + lz;
                surfaceY = world.GetSurfaceHeight(wx, wz);
                // Starting at least 6 blocks below the surface keeps open surface ground out of
                // this search.
                int ceiling = Math.Min(317, surfaceY - 6);
                for (int y = ceiling; y >= -62; y--)
                {
                    bool floor = Blocks.IsSolidCollision(world.GetBlock(wx, y - 1, wz));
                    bool lower = IsAirPath(world.GetBlock(wx, y, wz));
                    bool upper = IsAirPath(world.GetBlock(wx, y + 1, wz));
                    if (floor && lower && upper && HasUndergroundRoom(world, wx, y, wz))
                    {
                        wy = y;
                        return true;
                    }
                }
            }
            wx = wy = wz = surfaceY = 0;
            return false;
        }

        /// <summary>
        /// A cell counts as roomy when at least two of its four horizontal neighbours are clear for
        /// two blocks of height. HasMajorCavernRoom demands three.
        /// </summary>
        static bool HasUndergroundRoom(World world, int wx, int wy, int wz)
        {
            int runnable = 0;
            foreach ((int dx, int dz) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
            {
                bool lower = IsAirPath(world.GetBlock(wx + dx, wy, wz + dz));
                bool upper = IsAirPath(world.GetBlock(wx + dx, wy + 1, wz + dz));
                if (lower && upper) runnable++;
            }
            return runnable >= 2;
        }
        static bool HasMajorCavernRoom(World world, int wx, int wy, int wz)
        {
            int runnable = 0;
            foreach ((int dx, int dz) in new[] { (-1,0),(1,0),(0,-1),(0,1) })
            {
                bool lower = !Blocks.IsSolidCollision(world.GetBlock(wx+dx, wy, wz+dz));
                bool upper = !Blocks.IsSolidCollision(world.GetBlock(wx+dx, wy+1, wz+dz));
                if (lower && upper) runnable++;
            }
            return runnable >= 3;
        }
        static bool TryOpenAirSurfaceSpawn(World world, int wx, int wz, out int sy)
        {
            sy = world.GetSurfaceHeight(wx, wz);
            // Surface heights at the world's vertical limits are rejected before any block reads
            // around sy.
            if (sy <= -63 || sy >= 318) return false;
            BlockType floor = world.GetBlock(wx, sy - 1, wz);
            if (!Blocks.IsSolidCollision(floor)) return false;
            if (Blocks.IsSolidCollision(world.GetBlock(wx, sy, wz))) return false;
            if (Blocks.IsSolidCollision(world.GetBlock(wx, sy + 1, wz))) return false;
            if (Blocks.IsLeaves(floor) || floor == BlockType.Water || floor == BlockType.Ice) return false;

            // Scans down for the nearest natural ground block and allows at most 2 non-ground
            // blocks between it and the spawn cell. For example, bed = sy-4 gives a gap of 3 and
            // rejects the column, which stops spawns on raised builds. A column with no such block
            // at y ≥ 1 also fails.
            int bed = -1;
            for (int y = sy - 1; y >= 1; y--)
            {
                BlockType b = world.GetBlock(wx, y, wz);
                if (b == BlockType.Stone || b == BlockType.Cobblestone || b == BlockType.Grass || b == BlockType.Dirt
                    || b == BlockType.Gravel || b == BlockType.Sandstone || b == BlockType.Basalt
                    || b == BlockType.CrackedNetherBricks || IsTerracotta(b)) { bed = y; break; }
            }
            if (bed < 0 || sy - (bed + 1) > 2) return false;
            return IsConnectedToOpenAir(world, wx, sy, wz);
        }

        /// <summary>
        /// Breadth-first flood through air-path cells inside a 28-block cube around the start. It
        /// reports open air on reaching the build height or a cell with sky light of 14 or more.
        /// </summary>
        static bool IsConnectedToOpenAir(World world, int sx, int sy, int sz)
        {
            if (!IsAirPath(world.GetBlock(sx, sy, sz))) return false;
            var q = new Queue<Vector3i>();
            var seen = new HashSet<Vector3i>();
            void TryAdd(int x, int y, int z)
            {
                if (y < -64 || y > 319) return;
                if (Math.Abs(x - sx) > 28 || Math.Abs(y - sy) > 28 || Math.Abs(z - sz) > 28) return;
                var p = new Vector3i(x, y, z);
                if (seen.Contains(p) || !IsAirPath(world.GetBlock(x, y, z))) return;
                seen.Add(p); q.Enqueue(p);
            }
            var start = new Vector3i(sx, sy, sz);
            q.Enqueue(start); seen.Add(start);
            // The 2048-cell cap bounds the cost, so a large enclosed cave is treated as not open.
            while (q.Count > 0 && seen.Count < 2048)
            {
                Vector3i p = q.Dequeue();
                if (p.Y >= 319 || world.GetSkyLight(p.X, p.Y, p.Z) >= 14) return true;
                TryAdd(p.X + 1, p.Y, p.Z); TryAdd(p.X - 1, p.Y, p.Z);
                TryAdd(p.X, p.Y + 1, p.Z); TryAdd(p.X, p.Y - 1, p.Z);
                TryAdd(p.X, p.Y, p.Z + 1); TryAdd(p.X, p.Y, p.Z - 1);
            }
            return false;
        }
        static bool IsAirPath(BlockType block) => block switch
        {
            BlockType.Water or BlockType.Lava => false, _ => !Blocks.IsSolidCollision(block)
        };

        ItemType RollWeapon(int depth)
        {
            // Chance grows 3.5% per depth step and reaches the 0.85 cap near depth 21. For
            // example, depth 8 gives 0.40. Negative depth is treated as 0.
            if (depth < 0) depth = 0;
            double chance = Math.Min(0.85, 0.12 + depth * 0.035);
            if (rng.NextDouble() > chance) return ItemType.None;
            double r = rng.NextDouble();
            // Depth 18 and up draws Tier3 55% of the time and Tier2 otherwise. Depth 8–17 splits
            // 20/50/30 across Tier3, Tier2 and Tier1, and shallower depths split 70/30 across
            // Tier1 and Tier2.
            ItemType[] pool = depth >= 18 ? (r < 0.55 ? Tier3 : Tier2)
                : depth >= 8 ? (r < 0.2 ? Tier3 : r < 0.7 ? Tier2 : Tier1)
                : (r < 0.7 ? Tier1 : Tier2);
            return pool[rng.Next(pool.Length)];
        }
    }
}
