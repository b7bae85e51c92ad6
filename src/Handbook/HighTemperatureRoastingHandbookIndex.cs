/*
 * Keeps a static, client-side list of roasting recipes for the handbook. Rebuild clears it, then
 * for each collectible with a "hightempRoastProps" attribute resolves each of its handbook stacks
 * through TryResolve. GetUsing and GetProducing filter that list by input or output with the same
 * attribute-ignoring comparison, so they return empty lists until Rebuild has run.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using static IndustrialStory.HighTemperatureRoastProperties;

namespace IndustrialStory;
/// <summary>
/// 打开灼烧处理装置的JEI
/// </summary>
public static class HighTemperatureRoastingHandbookIndex
{
    public static IReadOnlyList<HighTemperatureRoastHandbookRecipe> Recipes => recipes;
    private static readonly List<HighTemperatureRoastHandbookRecipe> recipes = new();

    public static void Rebuild(Vintagestory.API.Client.ICoreClientAPI capi)
    {
        recipes.Clear();

        foreach (var collectible in capi.World.Collectibles)
        {
            // The != true test skips null collectibles, missing Attributes and an absent key in
            // one check.
            if (collectible?.Attributes?["hightempRoastProps"].Exists != true)
            {
                continue;
            }

            foreach (var input in collectible.GetHandBookStacks(capi) ?? new List<ItemStack>())
            {

                // Stacks that fail to resolve are skipped, and so is any input equal to one
                // already listed, so the first match wins.
                if (!TryResolve(capi.World, input, out var properties) || recipes.Exists(recipe => recipe.Input.Equals(capi.World, input, Vintagestory.API.Config.GlobalConstants.IgnoredStackAttributes)))
                    continue;

                recipes.Add(new HighTemperatureRoastHandbookRecipe(input.Clone(), properties));
            }
        }
    }//把手册可见的高温可烧制物品添加到表里当高温产出表

    public static List<HighTemperatureRoastHandbookRecipe> GetUsing(Vintagestory.API.Client.ICoreClientAPI capi, ItemStack stack)
    {
        return recipes.FindAll(recipe => recipe.Input.Equals(capi.World, stack, Vintagestory.API.Config.GlobalConstants.IgnoredStackAttributes));
    }

    public static List<HighTemperatureRoastHandbookRecipe> GetProducing(Vintagestory.API.Client.ICoreClientAPI capi, ItemStack stack)
    {
        return recipes.FindAll(recipe => recipe.Properties.Output.Equals(capi.World, stack, Vintagestory.API.Config.GlobalConstants.IgnoredStackAttributes));
    }
}
