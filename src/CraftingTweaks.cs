/*
 * Resolves a metal variant to its bit item, ingot texture and display name, and adds a Harmony
 * postfix that tightens cooking recipe matching. Item and translation lookups try the base game's
 * asset domain first and fall back to this mod's domain.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    public static class MetalResolve
    {
        public static Item BitItem(IWorldAccessor world, string metal)
        {
            if (metal == null) return null;
            // A bit item the base game lacks is looked up under the mod's own domain; the result
            // is null if neither domain has it.
            return world.GetItem(new AssetLocation("game:metalbit-" + metal))
                ?? world.GetItem(new AssetLocation("industrialstory:metalbit-" + metal));
        }

        public static AssetLocation IngotTexture(string metal)
        {
            return metal == "pigiron"
                ? new AssetLocation("industrialstory:block/metal/ingot/pigiron.png")
                : new AssetLocation("game:block/metal/ingot/" + metal + ".png");
        }

        public static string Name(string metal)
        {
            if (metal == null) return "";
            string key = "material-" + metal;
            // The base game's translation key wins; otherwise the mod-prefixed key is used.
            if (Lang.HasTranslation(key)) return Lang.Get(key);
            return Lang.Get("industrialstory:material-" + metal);
        }
    }

    // A cooking recipe only matches when every ingredient's stack size is a whole multiple
    // of the portion size its matching recipe stack asks for.
    [HarmonyPatch(typeof(CookingRecipe), "Matches", new Type[] { typeof(ItemStack[]), typeof(int) }, new ArgumentType[] { ArgumentType.Normal, ArgumentType.Ref })]
    public static class CookingRecipeWholePortionsPatch
    {
        public static void Postfix(CookingRecipe __instance, ItemStack[] inputStacks, ref int quantityServings, ref bool __result)
        {
            if (!__result) return;

            foreach (ItemStack stack in inputStacks)
            {
                if (stack == null) continue;

                CookingRecipeIngredient ingredient = __instance.GetIngrendientFor(stack);
                // An ingredient with no matching stack counts as portion 1 and never fails. For
                // example, a portion of 2 with a stack of 5 leaves a remainder of 1, so the match
                // is rejected.
                int portion = ingredient?.GetMatchingStack(stack)?.StackSize ?? 1;
                if (portion > 1 && stack.StackSize % portion != 0)
                {
                    quantityServings = -1;
                    __result = false;
                    return;
                }
            }
        }
    }
}
