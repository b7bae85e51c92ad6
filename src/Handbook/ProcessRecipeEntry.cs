/*
 * Holds one device recipe entry as a gas stack or an item stack; FromGas and FromItem set one and
 * leave the other null, while the constructor accepts any combination.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace IndustrialStory;
/// <summary>
/// 装置配方的一个条目：一种气体或一种物品
/// </summary>
public readonly record struct ProcessRecipeEntry
{
    public ProcessRecipeEntry(GasStack? Gas, JsonItemStack? Item)
    {
        this.Gas = Gas;
        this.Item = Item;
    }

    public GasStack? Gas { get; init; }
    public JsonItemStack? Item { get; init; }

    public static ProcessRecipeEntry FromGas(GasStack gas) => new(gas, null);
    public static ProcessRecipeEntry FromItem(JsonItemStack item) => new(null, item);

    /// <summary>
    /// Lets callers write var (gas, item) = entry.
    /// </summary>
    public void Deconstruct(out GasStack? Gas, out JsonItemStack? Item)
    {
        Gas = this.Gas;
        Item = this.Item;
    }
}
