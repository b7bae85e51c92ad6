/*
 * Loads apparatus recipes from JSON assets, or on the client from server-sent strings. It resolves
 * their stacks against the world and indexes them by device and by collectible, for matching and
 * for handbook lookups. All state is static and shared. The order of calls matters: LoadRecipes or
 * LoadFromSync fills Recipes, then RegisterRecipes rebuilds every index from it. The match methods
 * read only the per-device index, so they return null until registration has run.
 */
using IndustrialStory.Apparatus.Reaction;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace IndustrialStory
{
    /// <summary>
    /// Central registry for all apparatus recipes loaded from JSON assets.
    /// Recipe JSONs live under assets/{domain}/recipes/apparatus/*.json
    /// and may contain a single recipe object or an array of them.
    /// </summary>
    public static class ApparatusRecipeSystem
    {
        /// <summary>
        /// These two device values are the only ones TryRegister accepts; a recipe naming any other
        /// device is skipped with a warning.
        /// </summary>
        public const string DeviceVessel = "reactionvessel";
        public const string DeviceFlask = "receivingflask";

        /// <summary>
        /// Compared in IsInitiationSatisfied; a recipe with any other initiation string never
        /// matches.
        /// </summary>
        public const string InitInstantaneous = "instantaneous";
        public const string InitIgnition = "ignition";
        public const string InitHeating = "heating";

        /// <summary>
        /// Recipes holds every enabled parsed recipe, including ones whose stacks later fail to
        /// resolve. RecipesByCode holds only registered recipes, and the first definition of a code
        /// wins.
        /// </summary>
        public static readonly List<ApparatusRecipe> Recipes = new List<ApparatusRecipe>();
        public static readonly Dictionary<string, ApparatusRecipe> RecipesByCode = new Dictionary<string, ApparatusRecipe>();

        /// <summary>
        /// Filled only by TryRegister, so it contains only recipes whose required stacks all
        /// resolved.
        /// </summary>
        private static readonly Dictionary<string, List<ApparatusRecipe>> recipesByDevice = new Dictionary<string, List<ApparatusRecipe>>();

        // Handbook index: collectible code -> recipes that produce / consume it
        private static readonly Dictionary<string, List<ApparatusRecipe>> producedBy = new Dictionary<string, List<ApparatusRecipe>>();
        private static readonly Dictionary<string, List<ApparatusRecipe>> consumedBy = new Dictionary<string, List<ApparatusRecipe>>();
        /// <summary>
        /// Union of every code placed in producedBy or consumedBy.
        /// </summary>
        public static readonly HashSet<string> InvolvedCollectibleCodes = new HashSet<string>();

        public static List<ApparatusRecipe> GetRecipesProducing(ItemStack stack)
        {
            string code = stack?.Collectible?.Code?.ToString();
            // Returns the shared index list itself rather than a copy. It gives null, not an empty
            // list, when no recipe involves the collectible.
            return code != null && producedBy.TryGetValue(code, out var list) ? list : null;
        }

        public static List<ApparatusRecipe> GetRecipesConsuming(ItemStack stack)
        {
            string code = stack?.Collectible?.Code?.ToString();
            return code != null && consumedBy.TryGetValue(code, out var list) ? list : null;
        }

        private static void IndexStack(Dictionary<string, List<ApparatusRecipe>> map, JsonItemStack jis, ApparatusRecipe recipe)
        {
            string code = jis?.ResolvedItemstack?.Collectible?.Code?.ToString();
            if (code == null) return;
            // The list is created lazily. The Contains check keeps a recipe listed once even when
            // the same collectible appears several times in it, e.g. as product and byproduct.
            if (!map.TryGetValue(code, out var list)) map[code] = list = new List<ApparatusRecipe>();
            if (!list.Contains(recipe)) list.Add(recipe);
            InvolvedCollectibleCodes.Add(code);
        }

        private static void BuildHandbookIndex()
        {
            producedBy.Clear();
            consumedBy.Clear();
            InvolvedCollectibleCodes.Clear();
            // Built from recipesByDevice rather than Recipes, so recipes that failed to resolve
            // never appear in the handbook.
            foreach (var list in recipesByDevice.Values)
                foreach (var recipe in list)
                {
                    IndexStack(producedBy, recipe.product, recipe);
                    IndexStack(producedBy, recipe.liquidByproduct, recipe);
                    IndexStack(producedBy, recipe.solidByproduct, recipe);
                    foreach (var input in recipe.AllInputs()) IndexStack(consumedBy, input, recipe);
                    IndexStack(consumedBy, recipe.endInput, recipe);
                }
        }

        /// <summary>Raw sources kept for syncing to clients.</summary>
        public static readonly List<string> SyncDomains = new List<string>();
        /// <summary>
        /// SyncJsons and SyncDomains are parallel: entry i of each describes the same asset, and
        /// LoadFromSync relies on that pairing.
        /// </summary>
        public static readonly List<string> SyncJsons = new List<string>();

        public static void LoadRecipes(ICoreAPI api)
        {
            Recipes.Clear();
            SyncDomains.Clear();
            SyncJsons.Clear();

            // Collects every asset under this path across all domains, each parsed as one JSON
            // token.
            var assets = api.Assets.GetMany<JToken>(api.Logger, "recipes/apparatus");
            int loaded = 0;
            foreach (var pair in assets)
            {
                AssetLocation loc = pair.Key;
                JToken token = pair.Value;

                // The raw JSON is stored before parsing, so a file is synced even if all its
                // recipes are disabled. The client applies the same Enabled filter in
                // AddFromToken.
                SyncDomains.Add(loc.Domain);
                SyncJsons.Add(token.ToString(Newtonsoft.Json.Formatting.None));

                // Counts only enabled, non-null recipes, so the logged total can be lower than the
                // number of recipe objects in the files.
                loaded += AddFromToken(loc.Domain, token);
            }

            api.Logger.Event("[IS] {0} apparatus recipes loaded", loaded);
        }

        private static int AddFromToken(string domain, JToken token)
        {
            int added = 0;
            // A token that is neither an object nor an array adds nothing and returns 0.
            if (token is JObject)
            {
                // The asset's domain is passed to the deserializer together with the token.
                var recipe = JsonUtil.ToObject<ApparatusRecipe>(token, domain);
                if (recipe != null && recipe.Enabled) { Recipes.Add(recipe); added++; }
            }
            else if (token is JArray arr)
            {
                foreach (var sub in arr)
                {
                    var recipe = JsonUtil.ToObject<ApparatusRecipe>(sub, domain);
                    if (recipe != null && recipe.Enabled) { Recipes.Add(recipe); added++; }
                }
            }
            return added;
        }

        /// <summary>Rebuilds recipes from data received from the server (client side).</summary>
        public static void LoadFromSync(string[] domains, string[] jsons)
        {
            // Only Recipes is cleared here. The indexes keep their old contents until
            // RegisterRecipes runs again on the client.
            Recipes.Clear();
            for (int i = 0; i < jsons.Length; i++)
            {
                // Assumes domains has at least as many entries as jsons, one per JSON string.
                JToken token = JToken.Parse(jsons[i]);
                AddFromToken(domains[i], token);
            }
        }

        /// <summary>
        /// Resolves recipe stacks and builds the per-device and handbook indexes.
        /// Call once collectibles are registered.
        /// </summary>
        public static void RegisterRecipes(IWorldAccessor world)
        {
            // Clearing both indexes first lets registration be repeated without duplicating
            // entries; Recipes itself is left untouched.
            recipesByDevice.Clear();
            RecipesByCode.Clear();

            int valid = 0;
            foreach (var recipe in Recipes)
            {
                if (TryRegister(world, recipe)) valid++;
            }

            BuildHandbookIndex();

            // Logged as registered/total; for example, "12/14" means two recipes failed to resolve
            // or had an unknown device.
            world.Logger.Event("[IS] {0}/{1} apparatus recipes registered", valid, Recipes.Count);
        }

        private static bool TryRegister(IWorldAccessor world, ApparatusRecipe recipe)
        {
            if (recipe.device != DeviceVessel && recipe.device != DeviceFlask)
            {
                world.Logger.Warning("[IS] Recipe '{0}' has unknown device '{1}'; skipping", recipe.code, recipe.device);
                return false;
            }

            // These gas checks only warn; the recipe is still resolved and registered.
            if (recipe.device == DeviceVessel && recipe.gasInput != null)
            {
                world.Logger.Warning("[IS] Vessel recipe '{0}' has gasInput; ignored", recipe.code);
            }
            if (recipe.device == DeviceFlask && recipe.gasOutput != null)
            {
                world.Logger.Warning("[IS] Flask recipe '{0}' has gasOutput; ignored", recipe.code);
            }
            if (recipe.device == DeviceFlask && recipe.gasInput == null)
            {
                world.Logger.Warning("[IS] Flask recipe '{0}' has no gasInput; it will never fire", recipe.code);
            }

            // Using &= instead of returning early resolves, and so logs, every stack even after a
            // failure. endInput and product are optional and are skipped when null.
            bool ok = true;
            foreach (var input in recipe.liquidInputs) ok &= input.Resolve(world, "Apparatus liquid input: " + recipe.code);
            foreach (var input in recipe.solidInputs) ok &= input.Resolve(world, "Apparatus solid input: " + recipe.code);
            if (recipe.endInput != null) ok &= recipe.endInput.Resolve(world, "Apparatus end input: " + recipe.code);
            if (recipe.product != null) ok &= recipe.product.Resolve(world, "Apparatus product: " + recipe.code);
            // Byproduct resolution does not affect ok, so a recipe with an unresolved byproduct
            // still registers. IndexStack then skips any stack whose resolved collectible code is
            // null.
            recipe.solidByproduct?.Resolve(world, "Apparatus solid byproduct: " + recipe.code);
            recipe.liquidByproduct?.Resolve(world, "Apparatus liquid byproduct: " + recipe.code);

            if (!ok) return false;

            if (!recipesByDevice.TryGetValue(recipe.device, out var list))
            {
                list = new List<ApparatusRecipe>();
                recipesByDevice[recipe.device] = list;
            }
            list.Add(recipe);

            // A recipe without a code still takes part in matching; it just cannot be looked up by
            // code.
            if (!string.IsNullOrEmpty(recipe.code))
            {
                // A duplicate is still added to the device list above, so it can match; only the
                // lookup by code keeps the first definition.
                if (RecipesByCode.ContainsKey(recipe.code))
                    world.Logger.Warning("[IS] Duplicate recipe code '{0}'; later definitions ignored", recipe.code);
                else
                    RecipesByCode[recipe.code] = recipe;
            }
            return true;
        }

        /// <summary>
        /// Finds a vessel recipe whose inputs are present in the given input slots
        /// and whose initiation requirement is met.
        /// Extra non-matching stacks in the slots cause no match.
        /// </summary>
        public static ApparatusMatch MatchVesselRecipe(ItemSlot[] inputSlots, VesselInitiationState state)
        {
            // Null when no vessel recipe has been registered.
            if (!recipesByDevice.TryGetValue(DeviceVessel, out var list)) return null;

            // If every slot is empty, no recipe is tried at all.
            bool hasItems = false;
            for (int i = 0; i < inputSlots.Length; i++)
                if (inputSlots[i].Itemstack != null) { hasItems = true; break; }

            if (!hasItems) return null;

            // The first satisfied recipe in registration order wins, and that order follows
            // Recipes.
            foreach (var recipe in list)
            {
                if (!IsInitiationSatisfied(recipe, state)) continue;

                int[] bind = BindIngredientsToSlots(recipe, inputSlots);
                if (bind != null) return new ApparatusMatch(recipe, bind);
            }
            return null;
        }

        private static bool IsInitiationSatisfied(ApparatusRecipe recipe, VesselInitiationState state)
        {
            switch (recipe.initiationType)
            {
                case InitInstantaneous: return true;
                case InitIgnition: return state.Ignited;
                // Inclusive: a temperature of 300 meets a requiredTemperature of 300.
                case InitHeating: return state.Temperature >= recipe.requiredTemperature;
                default: return false;
            }
        }

        /// <summary>
        /// Binds each recipe ingredient to one input slot containing that collectible;
        /// returns the slot index per ingredient, or null if not all ingredients are present
        /// or any unmatched slot still holds a stack.
        /// </summary>
        private static int[] BindIngredientsToSlots(ApparatusRecipe recipe, ItemSlot[] inputSlots)
        {
            int ingredientCount = recipe.InputCount;
            // A recipe with no inputs never matches.
            if (ingredientCount == 0) return null;
            // bind is sized by InputCount and filled once per AllInputs entry, in that order, so
            // bind[k] is the slot chosen for the k-th input.
            int[] bind = new int[ingredientCount];

            bool[] slotUsed = new bool[inputSlots.Length];
            int k = 0;
            foreach (var jis in recipe.AllInputs())
            {
                // Safe to dereference because only recipes whose inputs resolved reach the vessel
                // index.
                string code = jis.ResolvedItemstack.Collectible.Code.ToString();
                int foundSlot = -1;
                // Picks the first unused slot holding the same collectible code; stack size is not
                // compared here. Each slot binds at most one ingredient, so two inputs of the same
                // collectible need two slots. With inputs A, B and slots [B, A, empty], bind
                // becomes [1, 0].
                for (int i = 0; i < inputSlots.Length; i++)
                {
                    if (slotUsed[i]) continue;
                    var stack = inputSlots[i].Itemstack;
                    if (stack != null && stack.Collectible.Code.ToString() == code)
                    {
                        foundSlot = i;
                        break;
                    }
                }
                if (foundSlot == -1) return null;
                bind[k++] = foundSlot;
                slotUsed[foundSlot] = true;
            }

            // Any filled slot left unbound rejects the match. With inputs A, B, slots [A, B, C]
            // return null because of C.
            for (int i = 0; i < inputSlots.Length; i++)
            {
                if (!slotUsed[i] && inputSlots[i].Itemstack != null) return null;
            }

            return bind;
        }

        /// <summary>Finds the flask recipe whose gas matches the given gas code, or null.</summary>
        public static ApparatusRecipe MatchFlaskRecipe(string gasCode)
        {
            // A null or empty gas code returns null before any lookup.
            if (string.IsNullOrEmpty(gasCode)) return null;
            if (!recipesByDevice.TryGetValue(DeviceFlask, out var list)) return null;

            foreach (var recipe in list)
            {
                // Returns the first flask recipe, in registration order, whose gasInput code
                // equals the given code; recipes without a gasInput are skipped.
                if (recipe.gasInput?.Code == gasCode) return recipe;
            }
            return null;
        }
    }
}
