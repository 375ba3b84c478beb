/*
 * A crafting recipe holding the output item, its count, and a flat list of item-and-count inputs.
 */
using System;

namespace Alritix;

/// <summary>A crafting recipe: an output item and count made from flat item/count inputs.</summary>
public class Recipe {
    public ItemType   Output;
    public int        OutCount;
    public (ItemType Type, int Count)[] Inputs;

    public Recipe(ItemType output, int outCount, params (ItemType, int)[] inputs) {
        Output = output; OutCount = outCount; Inputs = inputs;
    }
}
