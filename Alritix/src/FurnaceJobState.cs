/*
 * Plans and records furnace smelting batches. Static helpers read an inventory array indexed by
 * ItemType to count fuel and wood, work out how many items a batch can cook under a FurnaceFuel
 * mode, and split that count into coal, charcoal, lava buckets and starter charcoal. A job
 * instance holds one furnace's position, output, items left, leftover lava heat and timer. Write
 * and Read move a job through a binary stream, and Read rejects any job whose values fall outside
 * the limits checked there.
 */
using System.IO;

namespace Alritix;

public sealed class FurnaceJobState
{
    // Jobs that cook river fish resolve to this fixed recipe.
    private static readonly Recipe LegacyFishRecipe = new(
        ItemType.CookedRiverFish, 1, (ItemType.RawRiverFish, 1), (ItemType.Coal, 1));
    public const int MaxBatchItems = 64;
    public const int LavaCapacity = 8;
    public const float SecondsPerItem = 4f;
    public int X;
    public int Y;
    public int Z;
    public ItemType Output;
    public FurnaceFuel Fuel;
    public int Remaining;
    public int LavaHeat;
    public float SecondsLeft;

    /// <summary>
    /// Returns the first Recipes.Smelting entry whose output matches, or null when none does.
    /// </summary>
    public static Recipe StartRecipeFor(ItemType output) =>
        Array.Find(Recipes.Smelting, recipe => recipe.Output == output);

    public static Recipe RecipeFor(ItemType output) =>
        output == ItemType.CookedRiverFish ? LegacyFishRecipe : StartRecipeFor(output);

    private static readonly ItemType[] CharcoalWood =
        { ItemType.Wood, ItemType.SpruceLog, ItemType.BirchLog, ItemType.JungleLog, ItemType.AcaciaLog, ItemType.DarkOakLog, ItemType.FineWood };

    public static int CharcoalWoodCount(int[] inventory)
    {
        long count = 0;
        // Sums in a long and clamps, so very large stacks cap at int.MaxValue instead of wrapping.
        foreach (var item in CharcoalWood) count += inventory[(int)item];
        return (int)Math.Min(int.MaxValue, count);
    }

    /// <summary>
    /// Returns the first wood type in CharcoalWood order with a positive count; with none it
    /// returns the enum's default value.
    /// </summary>
    public static ItemType CharcoalWoodFor(int[] inventory) =>
        Array.Find(CharcoalWood, item => inventory[(int)item] > 0);

    /// <summary>
    /// Limited to the room left below int.MaxValue in the Bucket count, so every lava bucket
    /// counted could go back as an empty Bucket without that count overflowing.
    /// </summary>
    public static int AvailableLavaBuckets(int[] inventory) =>
        Math.Min(inventory[(int)ItemType.LavaBucket], int.MaxValue - inventory[(int)ItemType.EmptyBucket]);

    private static bool UsesCoal(FurnaceFuel fuel) => fuel is FurnaceFuel.CoalFirst or FurnaceFuel.CoalOnly;
    private static bool UsesLava(FurnaceFuel fuel) => fuel is FurnaceFuel.CoalFirst or FurnaceFuel.LavaOnly;
    /// <summary>
    /// Charcoal never fuels a batch whose output is charcoal itself.
    /// </summary>
    private static bool UsesCharcoal(FurnaceFuel fuel, ItemType output) =>
        output != ItemType.Charcoal && fuel is FurnaceFuel.CoalFirst or FurnaceFuel.CharcoalOnly;
    /// <summary>
    /// Accepts only fuel bytes 0 to 3, and allows leftover lava heat only with a mode that burns
    /// lava.
    /// </summary>
    public static bool ValidFuel(FurnaceFuel fuel, int lavaHeat = 0) =>
        (byte)fuel <= 3 && (lavaHeat == 0 || UsesLava(fuel));

    public static int FuelRuns(int[] inventory, int heat, FurnaceFuel fuel, ItemType output = ItemType.None, bool allowStarter = true)
    {
        // Each coal or charcoal item fuels one item, and each usable lava bucket fuels
        // LavaCapacity items, plus any heat already stored; e.g. 3 coal and 2 buckets with 5 heat
        // under CoalFirst give 3 + 16 + 5 = 24, then the cap of 64 applies.
        long fuelItems =
            (UsesCoal(fuel) ? inventory[(int)ItemType.Coal] : 0L) +
            (UsesCharcoal(fuel, output) ? inventory[(int)ItemType.Charcoal] : 0) +
            (UsesLava(fuel) ? (long)AvailableLavaBuckets(inventory) * LavaCapacity + heat : 0L);
        int runs = (int)Math.Min(MaxBatchItems, fuelItems);
        if (output != ItemType.Charcoal) return runs;
        // Charcoal batches also need one wood per item.
        int wood = CharcoalWoodCount(inventory);
        runs = Math.Min(runs, wood);
        if (!allowStarter || fuel != FurnaceFuel.CoalFirst) return runs;
        int woodItems = inventory[(int)ItemType.Wood];
        int otherWood = wood - woodItems;
        // Under CoalFirst, each extra item costs two wood, and only plain Wood not needed as an
        // ingredient may be spared; e.g. no fuel and 10 Wood gives runs 0, spareStarters 10, and
        // an extra min(10, 10 / 2) = 5, so the result is 5.
        int spareStarters = woodItems - Math.Max(0, runs - otherWood);
        return Math.Min(MaxBatchItems, runs + Math.Min(spareStarters, (wood - runs) / 2));
    }

    public static ItemType NextSolidFuel(int[] inventory, FurnaceFuel fuel, ItemType output) =>
        UsesCoal(fuel) && inventory[(int)ItemType.Coal] > 0 ? ItemType.Coal :
        UsesCharcoal(fuel, output) && inventory[(int)ItemType.Charcoal] > 0 ? ItemType.Charcoal : ItemType.None;

    public static (int Coal, int Charcoal, int Lava, int StarterCharcoal) PreviewFuel(int[] inventory, FurnaceFuel fuel, ItemType output, int runs)
    {
        // Spends fuel in the order coal, charcoal, then lava, each covering only what earlier
        // fuels left. Buckets round up, so 12 uncovered items take (12 + 7) / 8 = 2 buckets.
        // Stored heat is not counted here.
        int coal = UsesCoal(fuel) ? Math.Min(runs, inventory[(int)ItemType.Coal]) : 0;
        int charcoal = UsesCharcoal(fuel, output) ? Math.Min(runs - coal, inventory[(int)ItemType.Charcoal]) : 0;
        int remaining = runs - coal - charcoal;
        int lava = UsesLava(fuel) ? Math.Min(AvailableLavaBuckets(inventory), (remaining + LavaCapacity - 1) / LavaCapacity) : 0;
        // In a CoalFirst charcoal batch, items still uncovered after the lava are reported as
        // starter charcoal.
        int starter = fuel == FurnaceFuel.CoalFirst && output == ItemType.Charcoal ?
            Math.Max(0, remaining - lava * LavaCapacity) : 0;
        return (coal, charcoal, lava, starter);
    }

    public static void Write(BinaryWriter writer, FurnaceJobState? job, bool includeFuel = false)
    {
        writer.Write(job != null);
        if (job == null) return;
        writer.Write(job.X);
        writer.Write(job.Y);
        writer.Write(job.Z);
        // Remaining and LavaHeat go out as single bytes; Read accepts them only up to
        // MaxBatchItems and below LavaCapacity.
        writer.Write((ushort)job.Output);
        writer.Write((byte)job.Remaining);
        writer.Write((byte)job.LavaHeat);
        writer.Write(job.SecondsLeft);
        // The fuel byte is present only when includeFuel is set, so both sides must pass the same
        // flag or every later field is misread.
        if (includeFuel) writer.Write((byte)job.Fuel);
    }

    public static FurnaceJobState? Read(BinaryReader reader, bool includeFuel = false)
    {
        if (!reader.ReadBoolean()) return null;
        var job = new FurnaceJobState
        {
            X = reader.ReadInt32(),
            Y = reader.ReadInt32(),
            Z = reader.ReadInt32(),
            Output = (ItemType)reader.ReadUInt16(),
            Remaining = reader.ReadByte(),
            LavaHeat = reader.ReadByte(),
            SecondsLeft = reader.ReadSingle()
        };
        // Without the fuel byte, Fuel keeps its default value, which still has to pass ValidFuel
        // below.
        if (includeFuel) job.Fuel = (FurnaceFuel)reader.ReadByte();
        // Y must be -64 to 319, Remaining 1 to 64, LavaHeat below 8, and SecondsLeft a number from
        // 0 to SecondsPerItem, and Output must have a recipe. Anything else throws instead of
        // returning a partial job.
        if (job.Y is < -64 or > 319 || job.Remaining is < 1 or > MaxBatchItems || job.LavaHeat >= LavaCapacity ||
            float.IsNaN(job.SecondsLeft) || job.SecondsLeft is < 0 or > SecondsPerItem ||
            !ValidFuel(job.Fuel, job.LavaHeat) || RecipeFor(job.Output) == null)
        {
            throw new InvalidDataException("Invalid furnace job.");
        }
        return job;
    }
}

/// <summary>The furnace state frame: the job as FurnaceJobState writes it, then the items produced.</summary>
public static class FurnaceCodec
{
    public static void WriteState(BinaryWriter writer, FurnaceJobState? job, byte produced)
    {
        FurnaceJobState.Write(writer, job);
        writer.Write(produced);
    }
}
