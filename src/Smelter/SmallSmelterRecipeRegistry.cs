using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace IndustrialStory;

/// <summary>
/// The recipes of one folder (recipes/smelter/, bloomery/, retort/ or distillation/): each
/// file holds an array of <see cref="SmallSmelterRecipe"/>. The server loads them from the
/// assets and keeps their texts for the clients, which load them from the sync packet.
/// </summary>
public sealed class SmallSmelterRecipeRegistry
{
    readonly ICoreAPI api;
    readonly string folder;
    readonly List<SmallSmelterRecipe> recipes = new();

    public IReadOnlyList<SmallSmelterRecipe> Recipes => recipes;
    public List<string> SyncJsons { get; } = new();

    public SmallSmelterRecipeRegistry(ICoreAPI api, string folder)
    {
        this.api = api;
        this.folder = folder;
    }

    public void LoadRecipes()
    {
        // Both lists are cleared, so loading again does not add every recipe twice.
        recipes.Clear();
        SyncJsons.Clear();
        foreach (var asset in api.Assets.GetMany(folder))
        {
            var json = asset.ToText();
            AddFromJson(json, asset.Location.ToString());
            // The raw text of every file is kept for the clients, even when parsing it failed.
            // Clients then parse the same text themselves.
            SyncJsons.Add(json);
        }
        api.Logger.Notification($"[SmallSmelter] Loaded {recipes.Count} recipes from '{folder}'");
    }

    public void LoadFromSync(string[]? jsons)
    {
        recipes.Clear();
        // A null array, which an empty array sent over protobuf can become, loads no recipes. The
        // recipes loaded before are still cleared.
        foreach (var json in jsons ?? Array.Empty<string>()) AddFromJson(json, "synced " + folder);
    }

    void AddFromJson(string json, string source)
    {
        // A file that throws is logged and skipped. Recipes from it that were added before the
        // throw stay in the list.
        try
        {
            foreach (var recipe in JsonUtil.ToObject<SmallSmelterRecipe[]>(json, "industrialstory") ?? Array.Empty<SmallSmelterRecipe>())
            {
                // Null entries and recipes that fail to resolve are left out. The order of the
                // list decides which recipe is the first match.
                if (recipe?.Resolve(api.World) == true) recipes.Add(recipe);
            }
        }
        catch (Exception exception)
        {
            api.Logger.Error($"[SmallSmelter] Failed loading recipes from {source}: {exception.Message}");
        }
    }

    /// <summary>The first recipe for the stack that a small smelter (not only the reverberatory furnace) smelts.</summary>
    public SmallSmelterRecipe? GetMatchingRecipe(ItemStack? stack) => recipes.FirstOrDefault(recipe => !recipe.ReverbOnly && recipe.Matches(stack));

    /// <summary>The first recipe for the stack that gives molten metal in the reverberatory furnace.</summary>
    public SmallSmelterRecipe? GetReverbRecipe(ItemStack? stack) => recipes.FirstOrDefault(recipe => recipe.OutputMetal != null && recipe.Matches(stack));
}
