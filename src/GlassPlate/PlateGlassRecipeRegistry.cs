/*
 * Reads every plate glass recipe asset into one list that callers read through Recipes. Recipes
 * stays empty until LoadRecipes runs, and LoadRecipes must run once api.World can resolve each
 * recipe. Every run replaces the list instead of adding to it.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace IndustrialStory
{
    /// <summary>
    /// Loads the plate glass conversions from assets/{domain}/recipes/plateglass/*.json (arrays of
    /// <see cref="PlateGlassRecipe"/>) and resolves them; disabled or unresolvable ones are left out.
    /// </summary>
    public class PlateGlassRecipeRegistry
    {
        private readonly ICoreAPI api;
        private readonly List<PlateGlassRecipe> recipes = new List<PlateGlassRecipe>();

        public IReadOnlyList<PlateGlassRecipe> Recipes => recipes;

        public PlateGlassRecipeRegistry(ICoreAPI api)
        {
            this.api = api;
        }

        public void LoadRecipes()
        {
            // Cleared first, so a second call rebuilds the list instead of adding each recipe
            // again.
            recipes.Clear();
            foreach (var asset in api.Assets.GetMany("recipes/plateglass/"))
            {
                PlateGlassRecipe[] loaded;
                try
                {
                    loaded = asset.ToObject<PlateGlassRecipe[]>();
                }
                catch (Exception e)
                {
                    // A file that does not parse is logged and skipped, and the files after it
                    // still load.
                    api.Logger.Warning($"[PlateGlass] Failed to load {asset.Location}: {e.Message}");
                    continue;
                }
                // A file whose JSON gives null adds nothing.
                foreach (var recipe in loaded ?? Array.Empty<PlateGlassRecipe>())
                {
                    // Resolve runs only on enabled recipes, because && stops at a false Enabled.
                    if (recipe.Enabled && recipe.Resolve(api.World)) recipes.Add(recipe);
                }
            }
            api.Logger.Notification($"[PlateGlass] Loaded {recipes.Count} plate glass recipes");
        }
    }
}
