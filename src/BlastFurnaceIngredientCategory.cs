using Vintagestory.API.Common;

namespace IndustrialStory;

/// <summary>
/// Classifies one bare inserted item against the Blast Furnace recipe registry. This is deliberately
/// recipe-independent: it answers only which role, if any, names the item somewhere in the registry.
/// </summary>
public static class BlastFurnaceIngredientCategory
{
    /// <summary>Which role, if any, this stack names anywhere in the loaded registry.</summary>
    public static EnumBlastFurnaceIngredient Classify(BlastFurnaceRecipeRegistry registry, ItemStack stack)
    {
        var code = stack?.Collectible?.Code?.ToString();
        // A missing registry, a null stack or an item without a code all classify as None.
        if (registry == null || string.IsNullOrEmpty(code)) return EnumBlastFurnaceIngredient.None;

        // Roles are checked in a fixed order across all recipes: ore, then fuel, then flux. An
        // item named in several roles takes the earliest.
        foreach (var recipe in registry.Recipes)
        {
            foreach (var ore in recipe.OreInputs)
            {
                if (ore.Matches(code)) return EnumBlastFurnaceIngredient.Ore;
            }
        }

        foreach (var recipe in registry.Recipes)
        {
            if (recipe.Fuel?.Matches(code) == true) return EnumBlastFurnaceIngredient.Fuel;
        }

        foreach (var recipe in registry.Recipes)
        {
            foreach (var flux in recipe.Fluxes)
            {
                if (flux?.Matches(code) == true) return EnumBlastFurnaceIngredient.Flux;
            }
        }

        return EnumBlastFurnaceIngredient.None;
    }

    /// <summary>Whether a stack of this (bare-item resolved) role may rest in a role-based staging slot.</summary>
    public static bool Accepts(BlastFurnaceRecipeRegistry registry, EnumBlastFurnaceIngredient role, ItemStack stack)
        => role != EnumBlastFurnaceIngredient.None && Classify(registry, stack) == role;
}
