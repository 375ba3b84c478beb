/*
 * Computes server-side currency awards. It covers fixed wool and carpet prices, herder prices
 * taken from the recipe table, and per-event values for kills, mined blocks and crafted output.
 */
using System;
namespace Alritix;
/// <summary>Server-authored currency reward table.</summary>
public static class PointEconomy
{
    public const int WoolPrice = 6;
    public const int CarpetPrice = 4;
    public static bool IsHerderStock(ItemType item) => HerderPrice(item) > 0;
    public static int HerderPrice(ItemType item) => Recipes.SheepHerderPrice(item);
    /// <summary>
    /// Sheep and null mobs give nothing; otherwise a base of 5 plus bonuses, e.g. a warden captain
    /// holding a sword gives 5+30+20+10 = 65.
    /// </summary>
    public static int MobKillValue(Mob mob)
    {
        if (mob == null || mob.Species == MobSpecies.Sheep) return 0;
        int value = 5;
        if (mob.Warden) value += 30; if (mob.Captain) value += 20;
        if (mob.Held == ItemType.IronSword) value += 10;
        else if (Items.IsTool(mob.Held)) value += Items.Tier(mob.Held) * 5;
        return value;
    }
    public static int MiningValue(BlockType block) => block switch { BlockType.Bed=>8, BlockType.Bookshelf=>5, BlockType.Furnace or BlockType.Hopper=>3, BlockType.Wood or BlockType.Leaves=>2, BlockType.IronDoor=>4, BlockType.Air or BlockType.Stone or BlockType.Bedrock or BlockType.Water or BlockType.ScribeAltar => 0, _ => Blocks.IsCrop(block) ? 1 : 1 };
    /// <summary>
    /// Tools and armor earn 3 per unit, other items 1, clamped to 1..40: 20 crafted tools give 60,
    /// capped to 40.
    /// </summary>
    public static int CraftingValue(ItemType output,int produced)=>output==ItemType.None||produced<=0?0:Math.Clamp((Items.IsTool(output)||Items.IsArmor(output)?3:1)*produced,1,40);
}
