using System;
using System.Collections.Generic;
using System.Linq;
using IndustrialStory.Apparatus.Reaction;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Util;

namespace IndustrialStory
{
    /// <summary>
    /// One metal input of a <see cref="CrucibleAlloyRecipe"/>.
    /// </summary>
    public class CrucibleMetalIngredient
    {
        /// <summary>"item" or "block".</summary>
        public string Type { get; set; } = "item";
        public AssetLocation Code { get; set; }
        /// <summary>Lower bound of this metal's alloy share, 0..1.</summary>
        public float MinRatio { get; set; }
        /// <summary>Upper bound of this metal's alloy share, 0..1.</summary>
        public float MaxRatio { get; set; }
        /// <summary>
        /// Metal units one item of this ingredient stands for. 0 → read from the item's
        /// "metalUnits" attribute, then from the stack's "absorbedLead" attribute, else 5.
        /// </summary>
        public int UnitsPerItem { get; set; } = 0;

        public CollectibleObject ResolvedCollectible { get; private set; }

        public bool Resolve(IWorldAccessor world, string recipeCode)
        {
            // Any Type other than "item" is looked up as a block, not only "block".
            ResolvedCollectible = Type == "item" ? world.GetItem(Code) : (CollectibleObject)world.GetBlock(Code);
            if (ResolvedCollectible == null)
            {
                world.Logger.Warning($"[CrucibleAlloy] Recipe '{recipeCode}': metal ingredient '{Code}' not found, recipe disabled");
                return false;
            }
            return true;
        }

        /// <summary>Resolves the metal units one item of this ingredient stands for.</summary>
        public int GetUnitsPerItem(ItemStack stack)
            => UnitsPerItem > 0 ? UnitsPerItem : (stack?.Collectible?.Attributes?["metalUnits"]?.AsInt(0) is int u && u > 0 ? u : stack?.Attributes?.GetInt("absorbedLead", 0) is int a && a > 0 ? a : 5);
    }

    /// <summary>
    /// An ingredient that takes part in the fusion but does not count towards the alloy:
    /// it neither has to match the recipe nor show up in the alloy's metal list.
    /// </summary>
    public class CrucibleCatalyst
    {
        /// <summary>"item" or "block".</summary>
        public string Type { get; set; } = "item";
        public AssetLocation Code { get; set; }
        public int Quantity { get; set; } = 1;

        public CollectibleObject ResolvedCollectible { get; private set; }

        public bool Resolve(IWorldAccessor world, string recipeCode)
        {
            ResolvedCollectible = Type == "item" ? world.GetItem(Code) : (CollectibleObject)world.GetBlock(Code);
            if (ResolvedCollectible == null)
            {
                world.Logger.Warning($"[CrucibleAlloy] Recipe '{recipeCode}': catalyst '{Code}' not found, recipe disabled");
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A recipe for alloying metals in the crucible. Ratios are checked on units contributed
    /// to the alloy.
    /// </summary>
    public class CrucibleAlloyRecipe
    {
        public string Code { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>Mod that must be loaded for this recipe to be offered.</summary>
        public string RequiredMod { get; set; }
        public CrucibleMetalIngredient[] MetalIngredients { get; set; }
        /// <summary>Resulting alloy item.</summary>
        public JsonItemStack Output { get; set; }
        /// <summary>Ingredients required on top of the metals — they fuse in but are never part of the alloy itself.</summary>
        public CrucibleCatalyst[] Catalysts { get; set; } = Array.Empty<CrucibleCatalyst>();

        public bool Resolve(IWorldAccessor world)
        {
            bool ok = true;
            // &= rather than stopping at the first failure, so every missing code is logged in one
            // pass; a null ingredient list counts as empty.
            foreach (var ingredient in MetalIngredients ?? Array.Empty<CrucibleMetalIngredient>()) ok &= ingredient.Resolve(world, Code);
            foreach (var catalyst in Catalysts) ok &= catalyst.Resolve(world, Code);
            // Output is resolved even when ingredients already failed, for the same reason: all
            // missing codes get reported.
            if (!Output.Resolve(world, "crucible alloy recipe '" + Code + "'"))
            {
                world.Logger.Warning($"[CrucibleAlloy] Recipe '{Code}': output '{Output.Code}' not found, recipe disabled");
                ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Returns true when the given metal stacks satisfy this recipe: the catalysts are all
        /// present in full, and every remaining item is a metal of this recipe, within every
        /// ingredient's ratio bounds.
        /// </summary>
        public bool Matches(ItemStack[] stacks)
        {
            // A recipe without metal ingredients never matches, even when only catalysts are
            // given.
            if (stacks == null || MetalIngredients == null || MetalIngredients.Length == 0) return false;
            var present = stacks.Where(s => s?.Collectible != null).ToList();
            if (present.Count == 0) return false;

            // Catalyst stacks are later removed from the metal count in full, surplus included, so
            // an item listed as both catalyst and metal counts only as catalyst.
            var catalystCollectibles = new HashSet<CollectibleObject>(Catalysts.Select(c => c.ResolvedCollectible).Where(c => c != null));

            foreach (var catalyst in Catalysts)
            {
                if (catalyst.ResolvedCollectible == null) return false;
                // Quantity is summed across stacks: two stacks of 1 meet a Quantity of 2.
                if (present.Where(s => s.Collectible == catalyst.ResolvedCollectible).Sum(s => s.StackSize) < catalyst.Quantity) return false;
            }

            var metals = present.Where(s => !catalystCollectibles.Contains(s.Collectible)).ToList();
            if (metals.Count == 0) return false;

            var units = new Dictionary<CollectibleObject, int>();
            foreach (var stack in metals)
            {
                // Any non-catalyst stack that is not one of this recipe's metals rejects the whole
                // recipe.
                var ingredient = MetalIngredients.FirstOrDefault(i => i.ResolvedCollectible == stack.Collectible);
                if (ingredient == null) return false;
                // Several stacks of the same metal add into one total.
                units.TryGetValue(stack.Collectible, out int current);
                units[stack.Collectible] = current + ingredient.GetUnitsPerItem(stack) * stack.StackSize;
            }

            foreach (var ingredient in MetalIngredients)
            {
                // Every listed metal must be present; a mix missing one ingredient fails even if
                // the others are in range.
                if (ingredient.ResolvedCollectible == null || !units.ContainsKey(ingredient.ResolvedCollectible)) return false;
            }
            int totalContributed = units.Values.Sum();
            // Guards the division below.
            if (totalContributed == 0) return false;
            foreach (var ingredient in MetalIngredients)
            {
                // Ratios are compared in hundredths of a percent after rounding, so float noise at
                // a bound is absorbed: 60 of 100 units gives 6000, and MaxRatio 0.6f also rounds
                // to 6000, so it passes. Two ingredients resolving to one collectible are each
                // checked against their shared total.
                int ratio = (int)Math.Round(units[ingredient.ResolvedCollectible] / (double)totalContributed * 10000d);
                int min = (int)Math.Round(ingredient.MinRatio * 10000f);
                int max = (int)Math.Round(ingredient.MaxRatio * 10000f);
                if (ratio < min || ratio > max) return false;
            }

            return true;
        }

        /// <summary>Metal units this recipe yields from the given stacks, catalysts excluded.</summary>
        public int GetOutputUnits(ItemStack[] stacks)
        {
            if (stacks == null) return 0;
            var catalystCollectibles = new HashSet<CollectibleObject>(Catalysts.Select(c => c.ResolvedCollectible).Where(c => c != null));
            // Unlike Matches, unknown stacks are skipped here rather than rejected, and no ratio
            // is checked.
            int units = 0;
            foreach (var stack in stacks.Where(s => s?.Collectible != null))
            {
                if (catalystCollectibles.Contains(stack.Collectible)) continue;
                var ingredient = MetalIngredients?.FirstOrDefault(i => i.ResolvedCollectible == stack.Collectible);
                if (ingredient != null) units += ingredient.GetUnitsPerItem(stack) * stack.StackSize;
            }
            return units;
        }

        /// <summary>Summed silver grade × units over the contributing stacks, catalysts excluded.</summary>
        public double GetOutputSilver(ItemStack[] stacks)
        {
            if (stacks == null) return 0;
            var catalystCollectibles = new HashSet<CollectibleObject>(Catalysts.Select(c => c.ResolvedCollectible).Where(c => c != null));
            // A units-weighted sum: 10 units at grade 0.5 plus 10 units at grade 0 gives 5.0,
            // which over GetOutputUnits (20) is a mean grade of 0.25.
            double silver = 0;
            foreach (var stack in stacks.Where(s => s?.Collectible != null))
            {
                if (catalystCollectibles.Contains(stack.Collectible)) continue;
                var ingredient = MetalIngredients?.FirstOrDefault(i => i.ResolvedCollectible == stack.Collectible);
                if (ingredient == null) continue;
                double grade = stack.Attributes?.GetDouble("silverGrade", 0) ?? 0;
                if (grade > 0) silver += grade * ingredient.GetUnitsPerItem(stack) * stack.StackSize;
            }
            return silver;
        }
    }

    /// <summary>
    /// Server-side registry: rebuilds <see cref="CrucibleAlloyRecipe"/> instances from
    /// assets/recipes/crucible/*.json and holds their raw JSON so clients can
    /// be synced with recipes added by any mod.
    /// </summary>
    public class CrucibleAlloyRecipeRegistry
    {
        private readonly ICoreAPI api;
        private readonly List<CrucibleAlloyRecipe> recipes = new List<CrucibleAlloyRecipe>();

        public IReadOnlyList<CrucibleAlloyRecipe> Recipes => recipes;
        /// <summary>Raw JSON of every loaded recipe file and its domain, for sync to clients.</summary>
        public List<string> SyncJsons { get; } = new List<string>();
        public List<string> SyncDomains { get; } = new List<string>();

        public CrucibleAlloyRecipeRegistry(ICoreAPI api)
        {
            this.api = api;
        }

        public void LoadRecipes()
        {
            // Clearing first makes a reload replace the recipes instead of duplicating them.
            recipes.Clear();
            SyncJsons.Clear();
            SyncDomains.Clear();
            var assets = api.Assets.GetMany("recipes/crucible/", null);
            api.Logger.Notification($"[CrucibleAlloy] Loading recipes from 'recipes/crucible/' ({assets.Count} files)...");
            foreach (var asset in assets)
            {
                try
                {
                    string json = asset.ToText();
                    // The text and domain are stored before parsing, and together, so the two
                    // lists stay index-aligned and a file that fails to parse here is still sent
                    // to clients.
                    SyncJsons.Add(json);
                    SyncDomains.Add(asset.Location.Domain);
                    AddFromJson(json, asset.Location.Domain);
                }
                catch (Exception e)
                {
                    api.Logger.Error($"[CrucibleAlloy] Failed to load {asset.Location}: {e.Message}");
                }
            }
            api.Logger.Notification($"[CrucibleAlloy] Loaded {recipes.Count} crucible alloy recipes");
        }

        /// <summary>Client side: rebuilds the registry from synced JSON.</summary>
        public void LoadFromSync(string[] domains, string[] jsons)
        {
            recipes.Clear();
            // A null list loads nothing, but the recipes are still cleared; a missing or short
            // domains array fails only the affected entries, which are caught and logged.
            jsons ??= Array.Empty<string>();
            for (int i = 0; i < jsons.Length; i++)
            {
                try { AddFromJson(jsons[i], domains[i]); }
                catch (Exception e) { api.Logger.Error("[CrucibleAlloy] Failed to parse synced recipe json: " + e.Message); }
            }
            api.Logger.Notification($"[CrucibleAlloy] Received {recipes.Count} crucible alloy recipes from server");
        }

        private void AddFromJson(string json, string domain)
        {
            // domain is the default for codes written without one.
            var parsedRecipes = JsonUtil.ToObject<CrucibleAlloyRecipe[]>(json, domain);
            if (parsedRecipes == null) return;
            foreach (var recipe in parsedRecipes)
            {
                // Disabled recipes are dropped before resolving, so their codes are never reported
                // as missing.
                if (!recipe.Enabled) continue;

                if (recipe.RequiredMod != null && !api.ModLoader.IsModEnabled(recipe.RequiredMod))
                {
                    api.Logger.Debug($"[CrucibleAlloy] Recipe '{recipe.Code}' skipped; requires mod '{recipe.RequiredMod}'");
                    continue;
                }

                // Recipes that fail to resolve are left out; on a client this resolves against the
                // client's own world.
                if (recipe.Resolve(api.World)) recipes.Add(recipe);
            }
        }

        /// <summary>Returns the first recipe matching the given metal stacks, or null.</summary>
        public CrucibleAlloyRecipe GetMatchingRecipe(ItemStack[] stacks)
        {
            // The first match in load order wins; this list is never sorted.
            foreach (var recipe in recipes)
            {
                if (recipe.Matches(stacks)) return recipe;
            }
            return null;
        }

        /// <summary>True if the stack would be used by any known alloy recipe.</summary>
        public bool IsIngredient(ItemStack stack)
        {
            if (stack?.Collectible == null) return false;
            foreach (var recipe in recipes)
            {
                foreach (var ing in recipe.MetalIngredients ?? Array.Empty<CrucibleMetalIngredient>())
                {
                    if (ing.ResolvedCollectible == stack.Collectible) return true;
                }
                // Catalysts count as ingredients here too.
                foreach (var catalyst in recipe.Catalysts)
                {
                    if (catalyst.ResolvedCollectible == stack.Collectible) return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Member numbers are the reverse of ApparatusRecipeSyncPacket: Jsons is 1 and Domains is 2.
    /// </summary>
    [ProtoContract]
    public class CrucibleAlloySyncPacket
    {
        [ProtoMember(1)]
        public string[] Jsons;
        [ProtoMember(2)]
        public string[] Domains;
    }
}
