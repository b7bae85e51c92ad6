/*
 * Harmony patches that let shapeless grid recipes asking for plain leather accept plain or sumac
 * leather, even mixed in one craft. When a recipe resolves, the prefix widens each plain-leather
 * ingredient to a wildcard limited to those two variants. The postfix then folds duplicate
 * wildcard entries into one summed quantity. During matching, the second patch counts all leather
 * of either variant against that total and removes it. It then hands the rest of the ingredients
 * to the game's own matcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;

namespace IndustrialStory.Patches
{
    [HarmonyPatch(typeof(GridRecipe), nameof(GridRecipe.Resolve))]
    public static class SumacLeatherCraftingPatches
    {
        public static void Prefix(GridRecipe __instance)
        {
            // Recipes with no keyed ingredients have nothing to rewrite, so resolution goes on
            // unchanged.
            if (__instance.Ingredients == null) return;

            foreach (CraftingRecipeIngredient ingredient in __instance.Ingredients.Values)
            {
                if (ingredient.Type == EnumItemClass.Item &&
                    ingredient.Code?.Domain == "game" &&
                    ingredient.Code.Path == "leather-normal-plain")
                {
                    // SkipVariants and Name are cleared so settings meant for the fixed code do
                    // not filter or rename the new wildcard; AllowedVariants limits it to the two
                    // leathers.
                    ingredient.Code = new AssetLocation("*", "leather-*");
                    ingredient.AllowedVariants = LeatherVariants;
                    ingredient.SkipVariants = null;
                    ingredient.Name = null;
                }
            }
        }

        public static void Postfix(GridRecipe __instance, bool __result)
        {
            // Only shapeless recipes are merged, because shaped recipes tie each ingredient to its
            // own grid slot.
            if (!__result || !__instance.Shapeless) return;

            CraftingRecipeIngredient[] ingredients = __instance.ResolvedIngredients;

            for (int i = 0; i < ingredients.Length; i++)
            {
                CraftingRecipeIngredient ingredient = ingredients[i];
                if (!IsLeatherAlternative(ingredient)) continue;

                // Later duplicates are added onto the first match and nulled. For example,
                // quantities 1 and 2 become 3 with the second slot null. checked makes an
                // overflowing total throw instead of wrapping.
                for (int j = i + 1; j < ingredients.Length; j++)
                {
                    CraftingRecipeIngredient otherIngredient = ingredients[j];
                    if (!IsLeatherAlternative(otherIngredient)) continue;
                    if (otherIngredient.Id != ingredient.Id) continue;

                    ingredient.Quantity = checked(ingredient.Quantity + otherIngredient.Quantity);
                    ingredients[j] = null;
                }
            }
        }

        /// <summary>
        /// Matches only the exact wildcard written by Prefix, with its two variants in the same
        /// order, so other leather wildcards are not treated as alternatives.
        /// </summary>
        internal static bool IsLeatherAlternative(IRecipeIngredient ingredient)
        {
            return ingredient != null
                && ingredient.Type == EnumItemClass.Item
                && ingredient.Code?.Domain == "*"
                && ingredient.Code.Path == "leather-*"
                && ingredient.AllowedVariants?.Length == LeatherVariants.Length
                && ingredient.AllowedVariants[0] == LeatherVariants[0]
                && ingredient.AllowedVariants[1] == LeatherVariants[1];
        }

        private static readonly string[] LeatherVariants = new string[] { "normal-plain", "sumac" };
    }

    [HarmonyPatch(typeof(RecipeBase), nameof(RecipeBase.MatchWildcardIngredients))]
    public static class SumacLeatherShapelessMatching
    {
        /// <summary>
        /// The weak table keeps one Requirements per recipe and lets each entry be freed along with
        /// its recipe.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GridRecipe, Requirements> Cache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<GridRecipe, Requirements>();

        public static bool Prefix(RecipeBase __instance, List<ItemStack> suppliedStacks,
            ref IRecipeIngredient[] ingredients, ref bool __result)
        {
            // Returning true runs the game's matcher unchanged for shaped recipes and for recipes
            // without the leather wildcard.
            if (__instance is not GridRecipe grid || !grid.Shapeless) return true;

            bool hasLeatherAlternative = false;
            foreach (IRecipeIngredient ingredient in ingredients)
            {
                if (SumacLeatherCraftingPatches.IsLeatherAlternative(ingredient))
                {
                    hasLeatherAlternative = true;
                    break;
                }
            }
            if (!hasLeatherAlternative) return true;

            Requirements requirements = Cache.GetValue(grid, key => new Requirements(key));
            long suppliedLeather = 0;

            // The loop walks backwards so RemoveAt does not shift stacks that have not been
            // checked yet.
            for (int i = suppliedStacks.Count - 1; i >= 0; i--)
            {
                ItemStack suppliedStack = suppliedStacks[i];
                if (!requirements.Leather.SatisfiesAsIngredient(suppliedStack, false)) continue;
                if (!suppliedStack.Collectible.MatchesForCrafting(suppliedStack, grid, requirements.Leather)) continue;

                // Stack sizes are summed across both variants. For example, 2 plain plus 1 sumac
                // gives 3, which meets a requirement of 3.
                suppliedLeather += suppliedStack.StackSize;
                suppliedStacks.RemoveAt(i);
            }

            if (suppliedLeather < requirements.Quantity)
            {
                // Setting __result and returning false skips the original method and reports that
                // the recipe does not match.
                __result = false;
                return false;
            }

            // The leather stacks are already gone from suppliedStacks, so the original method
            // checks only the remaining ingredients against the remaining stacks.
            ingredients = requirements.OtherIngredients;
            return true;
        }

        private sealed class Requirements
        {
            public readonly IRecipeIngredient[] OtherIngredients;
            public readonly IRecipeIngredient Leather;
            public readonly int Quantity;

            public Requirements(GridRecipe recipe)
            {
                // The leather wildcards are filtered out here because their total is checked
                // separately in Prefix.
                OtherIngredients = [.. recipe.ResolvedIngredients.Where(i => !SumacLeatherCraftingPatches.IsLeatherAlternative(i))];

                foreach (CraftingRecipeIngredient ingredient in recipe.ResolvedIngredients)
                {
                    if (!SumacLeatherCraftingPatches.IsLeatherAlternative(ingredient)) continue;
                    // Leather keeps the last matching ingredient for the stack test, while
                    // Quantity adds them all, so 1 and 2 give 3.
                    Leather = ingredient;
                    Quantity = checked(Quantity + ingredient.Quantity);
                }
            }
        }
    }
}
