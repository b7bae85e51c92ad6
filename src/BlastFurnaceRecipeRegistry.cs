/*
 * Holds the loaded blast furnace recipes. LoadRecipes reads every JSON asset under recipePath and
 * keeps each file's text in SyncJsons, while LoadFromSync rebuilds the list from such texts. Both
 * paths go through AddFromJson, which resolves each enabled recipe against the current world and
 * keeps the first of any duplicate code, and both then sort by priority.
 */
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>Loads and expands blast furnace recipes.</summary>
public sealed class BlastFurnaceRecipeRegistry
{
    readonly ICoreAPI api;
    readonly string recipePath;
    /// <summary>
    /// recipes and recipeCodes are cleared together and filled together in AddFromJson, so
    /// recipeCodes names the codes held in recipes.
    /// </summary>
    readonly List<BlastFurnaceRecipe> recipes = new();
    readonly HashSet<string> recipeCodes = new(StringComparer.Ordinal);

    public IReadOnlyList<BlastFurnaceRecipe> Recipes => recipes;
    public List<string> SyncJsons { get; } = new();

    public BlastFurnaceRecipeRegistry(ICoreAPI api, string recipePath = "recipes/blastfurnace/")
    {
        this.api = api;
        this.recipePath = recipePath;
    }

    public void LoadRecipes()
    {
        recipes.Clear();
        recipeCodes.Clear();
        SyncJsons.Clear();
        var recipeAssets = api.Assets.GetMany(recipePath);
        api.Logger.Notification($"[BlastFurnace] Loading recipes from '{recipePath}' ({recipeAssets.Count} files)...");
        foreach (var asset in recipeAssets)
        {
            try
            {
                var json = asset.ToText();
                AddFromJson(json, asset.Location.ToString());
                // The text is added only after AddFromJson returns without throwing. A file that
                // fails to parse is therefore not kept, but a file whose recipes were all rejected
                // still is.
                SyncJsons.Add(json);
            }
            catch (Exception exception)
            {
                api.Logger.Error($"[BlastFurnace] Failed loading recipes from {asset.Location}: {exception.Message}");
            }
        }
        SortRecipes();
        api.Logger.Notification($"[BlastFurnace] Loaded {recipes.Count} recipes");
    }

    /// <summary>
    /// Replaces the recipes with those in the server's payloads, applied in
    /// their order and then sorted by priority.
    /// </summary>
    public void LoadFromSync(string[]? jsons)
    {
        recipes.Clear();
        recipeCodes.Clear();
        // A null payload array is treated as empty and leaves no recipes; SyncJsons is not touched
        // here.
        var payloads = jsons ?? Array.Empty<string>();
        for (int payloadIndex = 0; payloadIndex < payloads.Length; payloadIndex++)
        {
            string source = $"synced payload #{payloadIndex + 1}";
            try { AddFromJson(payloads[payloadIndex], source); }
            catch (Exception exception)
            {
                api.Logger.Error($"[BlastFurnace] Failed parsing {source}: {exception.Message}");
            }
        }
        SortRecipes();
        api.Logger.Notification($"[BlastFurnace] Received {recipes.Count} recipes from {payloads.Length} server payloads");
    }

    void AddFromJson(string json, string source)
    {
        // Each text holds a JSON array of recipes; a null result counts as no recipes.
        var parsed = JsonUtil.ToObject<BlastFurnaceRecipe[]>(json, "industrialstory")
            ?? Array.Empty<BlastFurnaceRecipe>();
        for (int index = 0; index < parsed.Length; index++)
        {
            var recipe = parsed[index];
            // Disabled or failing recipes are skipped before their code is claimed, so a later
            // valid entry with the same code can still load.
            if (recipe?.Enabled != true || !recipe.Resolve(api.World)) continue;
            // Code is already the identity; duplicate codes would make a
            // later entry impossible to select or disable independently.
            if (!recipeCodes.Add(recipe.Code ?? ""))
            {
                api.Logger.Warning(
                    $"[BlastFurnace] Duplicate recipe code '{recipe.Code}' in {source}, entry {index + 1}; recipe disabled");
                continue;
            }
            recipes.Add(recipe);
            api.Logger.VerboseDebug($"[BlastFurnace] Loaded recipe: {recipe.Code} ({recipe.TotalOreUnits} units)");
        }
    }

    /// <summary>
    /// Higher Priority comes first, and equal priorities fall back to ordinal Code order, e.g.
    /// priority 5 'b', then 5 'c', then 1 'a'.
    /// </summary>
    void SortRecipes()
    {
        recipes.Sort(static (left, right) =>
        {
            int comparison = right.Priority.CompareTo(left.Priority);
            return comparison == 0
                ? string.Compare(left.Code, right.Code, StringComparison.Ordinal)
                : comparison;
        });
    }

    /// <summary>
    /// A linear search with exact ordinal string equality; a null code returns null.
    /// </summary>
    public BlastFurnaceRecipe? GetRecipeByCode(string code)
    {
        if (code == null) return null;
        foreach (var recipe in recipes)
        {
            if (recipe.Code == code) return recipe;
        }
        return null;
    }
}
