using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace IndustrialStory;

/// <summary>
/// An apparatus recipe in the handbook: its inputs, an arrow and its outputs, gases with their names and volumes,
/// drawn by <see cref="ProcessRecipeTextComponent"/>. The vessel gives off gas, the receiving flask takes it in.
/// </summary>
public class ReactionRecipeTextComponent : ProcessRecipeTextComponent
{
    public ReactionRecipeTextComponent(ICoreClientAPI capi, ApparatusRecipe recipe, double unscaledSize, Action<ItemStack> onStackClicked)
        : base(capi,
            Entries(recipe.device == ApparatusRecipeSystem.DeviceFlask ? recipe.gasInput : null, recipe.AllInputs().Append(recipe.endInput)),
            Entries(recipe.device == ApparatusRecipeSystem.DeviceVessel ? recipe.gasOutput : null, new[] { recipe.product, recipe.liquidByproduct, recipe.solidByproduct }),
            unscaledSize, onStackClicked)
    { }

    private static List<ProcessRecipeEntry> Entries(GasStack gas, IEnumerable<JsonItemStack> items)
    {
        var entries = items.Where(item => item?.ResolvedItemstack != null).Select(ProcessRecipeEntry.FromItem).ToList();
        if (gas != null) entries.Add(ProcessRecipeEntry.FromGas(gas));
        return entries;
    }
}
