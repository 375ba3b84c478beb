/*
 * Checks protocol constants by reflection: every public byte constant on Net is distinct,
 * Items.Count matches ItemType, and no BlockType reads as a filter-basket sample while an encoded
 * basket does.
 */
using System.Linq;
using System.Reflection;
using Alritix;
using Xunit;

public class IdTests
{
    [Fact]
    public void EveryMessageCodeIsDistinct()
    {
        // Only literal byte fields count; readonly fields and other types are skipped.
        var codes = typeof(Net).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral && f.FieldType == typeof(byte))
            .Select(f => (byte)f.GetValue(null)).ToList();
        Assert.Equal(codes.Count, codes.Distinct().Count());
    }

    [Fact]
    public void NoNamedBlockReadsAsAFilterBasketSampleAndItemsCountCoversEveryItem()
    {
        Assert.Equal(Enum.GetValues<ItemType>().Length, Items.Count);
        foreach (BlockType block in Enum.GetValues<BlockType>())
            Assert.Equal(ItemType.None, Blocks.FilterBasketSample(block));
        Assert.Equal(ItemType.WoodShaft, Blocks.FilterBasketSample(Blocks.FilterBasketWithSample(ItemType.WoodShaft)));
    }
}
