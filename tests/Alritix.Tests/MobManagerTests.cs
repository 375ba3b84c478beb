/*
 * Runs MobManager against small prebuilt worlds and checks spawn caps, damage outcomes, one
 * movement tick, castle guard upkeep, death drops and catalog coverage. Each test builds its own
 * World and MobManager, so no state carries between tests. After a kill, Single() on the next
 * spawn shows that dead mobs leave Mobs.
 */
using System.Numerics;
using Alritix;
using Xunit;

public class MobManagerTests
{
    /// <summary>
    /// GrassY is the grass layer that every spawn position stands one block above. PoolX is the
    /// chunk column that holds the lake, and PoolX * 16 + 8 = 88 is later used as its middle x.
    /// </summary>
    const int GrassY = 62, PoolX = 5;

    /// <summary>Flat grass over stone for 9×9 chunks around the origin, and a lake in the chunk column east of them.</summary>
    static World FlatWorld()
    {
        var world = new World(11);
        ushort[] land = Layers(y => y == GrassY ? BlockType.Grass : y < GrassY ? BlockType.Stone : BlockType.Air);
        ushort[] lake = Layers(y => y < 40 ? BlockType.Stone : y <= 63 ? BlockType.Water : BlockType.Air);
        // Installs 10 × 9 = 90 columns, with x from -4 to 5 and z from -4 to 4. Only x = 5 gets
        // the lake column: stone below 40, then water from 40 up to 63.
        for (int cx = -4; cx <= PoolX; cx++)
            for (int cz = -4; cz <= 4; cz++)
                world.InstallChunk(cx, cz, cx == PoolX ? lake : land, 0, false);
        return world;
    }

    static ushort[] Layers(Func<int, BlockType> at)
    {
        // Holds one ushort per block, 256 per layer, for every layer from MinY up to 64 inclusive.
        // Index i belongs to layer i / 256, so i = 256 reads at(MinY + 1).
        var blocks = new ushort[(64 - VoxelDimensions.MinY + 1) * 256];
        for (int i = 0; i < blocks.Length; i++) blocks[i] = (ushort)at(VoxelDimensions.MinY + i / 256);
        return blocks;
    }

    static bool IsHostile(Mob m) => m.Species is MobSpecies.Zombie or MobSpecies.Spider or MobSpecies.Hollow;

    [Fact]
    public void NaturalSpawningStopsAtTheHostileAndPassiveCaps()
    {
        var world = FlatWorld();
        world.Daylight = 0f;
        var mobs = new MobManager(3, caps: new MobCaps { MaxHostileMobs = 3, MaxPassiveAnimals = 4 });
        var near = new Vector3(0.5f, GrassY + 1, 0.5f);
        // Sixty rounds give both spawners many chances to reach their caps, so the counts below
        // test the limits rather than luck.
        for (int round = 0; round < 60; round++)
        {
            mobs.SpawnNightNear(world, near, 6);
            mobs.SpawnAnimalsNear(world, near, 6, null);
        }
        Assert.Equal(3, mobs.Mobs.Values.Count(IsHostile));
        Assert.Equal(4, mobs.Mobs.Values.Count(m => !IsHostile(m)));

        // Passive animals use up none of the hostile budget: a killed hostile frees one slot.
        mobs.Damage(mobs.Mobs.Values.First(IsHostile).Id, 1000);
        // Killing one of three hostiles leaves two. Sixty more night rounds must bring the count
        // back to exactly three, not four.
        for (int round = 0; round < 60; round++) mobs.SpawnNightNear(world, near, 6);
        Assert.Equal(3, mobs.Mobs.Values.Count(IsHostile));
    }

    [Fact]
    public void ASettlerThatDiesOfTheEnvironmentIsNoLongerCounted()
    {
        var mobs = new MobManager(3);
        int settler = mobs.SpawnNpc(new Vector3(0.5f, GrassY + 1, 0.5f), MobSpecies.Golem, 0f, ItemType.None);

        // The same settler is hit twice for 1000. Only the environmental hit returns true, and
        // after it NpcCount is zero.
        Assert.False(mobs.Damage(settler, 1000));
        Assert.True(mobs.Damage(settler, 1000, Vector3.Zero, environmental: true));
        Assert.Equal(0, mobs.NpcCount);
    }

    [Fact]
    public void AStruckAshwingIsKnockedThroughTheAirNotDownToTheFloor()
    {
        var world = FlatWorld();
        var mobs = new MobManager(3);
        var air = new Vector3(0.5f, GrassY + 12, 0.5f);
        mobs.SpawnSpeciesAt(air, MobSpecies.Ashwing);
        var ashwing = mobs.Mobs.Values.Single();
        ashwing.KnockVel = new Vector3(6, 0, 0);
        // Runs one 0.05 s tick with the only player position 30 blocks away along z, so the
        // knockback of 6 along x is the sole push. The ashwing must stay above GrassY + 10 and end
        // further along x than it started.
        mobs.Tick(world, 0.05f, 1, new[] { air + new Vector3(0, 0, 30) });
        Assert.True(ashwing.Pos.Y > GrassY + 10, $"the ashwing fell to {ashwing.Pos.Y}");
        Assert.True(ashwing.Pos.X > air.X);
    }

    [Fact]
    public void CastleGuardsStandAtTheirPostsAndComeBackAfterDeath()
    {
        var world = new World(7, chunkRadius: 1) { SolidFloor = true };
        Assert.True(world.TryFindNearestRuinedCastle(0, 0, out int keepX, out int keepZ));
        var mobs = new MobManager(3);
        mobs.SpawnCastleGuards(world, keepX, keepZ);
        var posts = mobs.Mobs.Values.Where(m => m.Guard).Select(m => m.GuardHome).ToList();
        Assert.NotEmpty(posts);
        Assert.All(mobs.Mobs.Values, m => Assert.Equal(m.GuardHome, m.Pos));

        // After a kill, SpawnCastleGuards leaves the post empty. Only MaintainCastleGuards refills
        // it, and the sorted GuardHome lists must then match the original posts.
        mobs.Damage(mobs.Mobs.Values.First().Id, 1000);
        mobs.SpawnCastleGuards(world, keepX, keepZ);
        Assert.Equal(posts.Count - 1, mobs.Mobs.Values.Count(m => m.Guard));
        mobs.MaintainCastleGuards(world, 1000);
        Assert.Equal(posts.OrderBy(p => p.X), mobs.Mobs.Values.Where(m => m.Guard).Select(m => m.GuardHome).OrderBy(p => p.X));
    }

    [Fact]
    public void KilledMobsDropWhatTheyCarried()
    {
        var world = FlatWorld();
        var mobs = new MobManager(5);
        var at = new Vector3(0.5f, GrassY + 1, 0.5f);
        mobs.SpawnRookAt(at);
        var rook = mobs.Mobs.Values.Single();
        rook.Held = ItemType.Diamond;
        rook.LanternCharge = 3;
        // A hit from a player makes a rook let go of its loot; a burn kills it still holding it.
        Assert.True(mobs.Damage(rook.Id, 1000, Vector3.Zero, environmental: true));
        Assert.Contains((ItemType.Diamond, 3), MobManager.DeathDrops(rook));

        mobs.SpawnKilnbackAt(at);
        var kilnback = mobs.Mobs.Values.Single();
        // Handing the kilnback raw iron must be accepted and consume the item. That iron then
        // comes back as a drop of one when the kilnback dies.
        Assert.True(mobs.TryInteractSecondWave(kilnback.Id, world, at, ItemType.IronRaw, 0, out bool consume, out _, out _, out _));
        Assert.True(consume);
        Assert.True(mobs.Damage(kilnback.Id, 1000));
        Assert.Contains((ItemType.IronRaw, 1), MobManager.DeathDrops(kilnback));

        mobs.SpawnSpeciesAt(at, MobSpecies.Cow);
        Assert.Contains((ItemType.Leather, 1), MobManager.DeathDrops(mobs.Mobs.Values.Single()));
    }

    [Fact]
    public void EveryCatalogCreatureSpawns()
    {
        var world = FlatWorld();
        var ground = new Vector3(0.5f, GrassY + 1, 0.5f);
        var covered = new HashSet<MobSpecies>();
        foreach (var target in MobInspectionSpawner.Targets)
        {
            // Quill and Glimmer are retired: their spawns store nothing.
            if (target.Species is MobSpecies.Quill or MobSpecies.Glimmer) continue;
            // A fresh manager per target ties the Contains check to that one spawn. The extra
            // coordinates x 88, z 8 point into the lake column.
            var mobs = new MobManager(9);
            Assert.True(MobInspectionSpawner.TrySpawn(mobs, world, target, ground, PoolX * 16 + 8, 8), target.Name);
            Assert.Contains(mobs.Mobs.Values, m => m.Species == target.Species);
            covered.Add(target.Species);
        }
        // Every MobSpecies value except Quill, Glimmer and Player must have been spawned by some
        // target, so a species with no catalog entry fails here.
        foreach (MobSpecies species in Enum.GetValues<MobSpecies>())
            if (species is not (MobSpecies.Quill or MobSpecies.Glimmer or MobSpecies.Player))
                Assert.Contains(species, covered);
    }
}
