// Stand-in for the Vintage Story game content (Vintagestory.GameContent): cooking recipes and the pots that cook them, written from the mod's callers.
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace Vintagestory.GameContent
{
    /// <summary>One stack a cooking ingredient may be; its stack size is one portion.</summary>
    public class CookingRecipeStack : JsonItemStack
    {
        public JsonItemStack CookedStack;
    }

    /// <summary>An ingredient of a meal: any of its valid stacks, in MinQuantity to MaxQuantity of the pot's slots.</summary>
    public class CookingRecipeIngredient
    {
        public int MinQuantity = 1;
        public int MaxQuantity = 1;
        public CookingRecipeStack[] ValidStacks;

        public CookingRecipeStack GetMatchingStack(ItemStack inputStack)
            => inputStack == null ? null : ValidStacks.FirstOrDefault(vs => vs.Type == inputStack.Class && WildcardUtil.Match(vs.Code, inputStack.Collectible.Code));

        public bool Matches(ItemStack inputStack) => GetMatchingStack(inputStack) != null;
    }

    public class CookingRecipe
    {
        public string Code;
        public bool Enabled = true;
        public CookingRecipeIngredient[] Ingredients;

        public bool Resolve(IWorldAccessor world, string sourceForErrorLogging)
        {
            bool ok = true;
            foreach (CookingRecipeStack stack in Ingredients.SelectMany(i => i.ValidStacks))
            {
                if (!stack.Code.IsWildCard) ok &= stack.Resolve(world, sourceForErrorLogging);
                if (stack.CookedStack != null) ok &= stack.CookedStack.Resolve(world, sourceForErrorLogging);
            }
            return ok;
        }

        /// <summary>
        /// Whether the stacks (nulls are empty slots) make this meal: each stack is an ingredient (none used more often than
        /// its MaxQuantity, each at least MinQuantity times) and every stack holds the same number of portions, the servings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Matches(ItemStack[] inputStacks, ref int quantityServings)
        {
            var used = new Dictionary<CookingRecipeIngredient, int>();
            int servings = -1;
            foreach (ItemStack stack in inputStacks.Where(s => s != null))
            {
                CookingRecipeIngredient ingredient = Ingredients.FirstOrDefault(i => used.GetValueOrDefault(i) < i.MaxQuantity && i.Matches(stack));
                if (ingredient == null) return false;
                used[ingredient] = used.GetValueOrDefault(ingredient) + 1;
                int portions = stack.StackSize / Math.Max(1, ingredient.GetMatchingStack(stack).StackSize);
                if (portions <= 0 || (servings >= 0 && portions != servings)) return false;
                servings = portions;
            }
            if (servings < 0 || Ingredients.Any(i => used.GetValueOrDefault(i) < i.MinQuantity)) return false;
            quantityServings = servings;
            return true;
        }

        public CookingRecipeIngredient GetIngrendientFor(ItemStack stack, params CookingRecipeIngredient[] ingredientsToSkip)
            => Ingredients.FirstOrDefault(i => !ingredientsToSkip.Contains(i) && i.Matches(stack));
    }

    /// <summary>A raw cooking pot: the stacks in the furnace's cooking slots that make a cooking recipe cook into the "-cooked" pot.</summary>
    public class BlockCookingContainer : Block
    {
        public CookingRecipe GetMatchingCookingRecipe(IWorldAccessor world, ItemStack[] stacks, out int quantityServings)
        {
            quantityServings = 0;
            foreach (CookingRecipe recipe in world.Api.GetCookingRecipes())
            {
                if (recipe.Enabled && recipe.Matches(stacks, ref quantityServings)) return recipe;
            }
            return null;
        }

        private static ItemStack[] Stacks(ISlotProvider cookingSlotsProvider) => cookingSlotsProvider.Slots.Select(s => s.Itemstack).ToArray();

        public override bool CanSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemStack inputStack, ItemStack outputStack)
            => outputStack == null && GetMatchingCookingRecipe(world, Stacks(cookingSlotsProvider), out _) != null;

        public override float GetMeltingPoint(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
            => Stacks(cookingSlotsProvider).Where(s => s != null).Select(s => (float)(s.Collectible.CombustibleProps?.MeltingPoint ?? 0)).DefaultIfEmpty(0).Max();

        public override float GetMeltingDuration(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
            => Stacks(cookingSlotsProvider).Where(s => s != null).Sum(s => (s.Collectible.CombustibleProps?.MeltingDuration ?? 0) * s.StackSize);

        public override void DoSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot, ItemSlot outputSlot)
        {
            ItemStack[] stacks = Stacks(cookingSlotsProvider);
            CookingRecipe recipe = GetMatchingCookingRecipe(world, stacks, out int servings);
            Block cooked = world.GetBlock(new AssetLocation(Code.Domain, FirstCodePart() + "-cooked"));
            if (recipe == null || cooked == null) return;
            var stack = new ItemStack(cooked);
            stack.Attributes.SetString("recipeCode", recipe.Code);
            stack.Attributes.SetFloat("quantityServings", servings);
            var contents = new TreeAttribute();
            for (int i = 0; i < stacks.Length; i++) if (stacks[i] != null) contents.SetItemstack(i.ToString(), stacks[i].Clone());
            stack.Attributes["contents"] = contents;
            BlockSmeltingContainer.PutOutput(stack, cookingSlotsProvider, inputSlot, outputSlot);
        }

        public string GetOutputText(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
            => GetMatchingCookingRecipe(world, Stacks(cookingSlotsProvider), out int servings) is { } recipe
                ? Lang.Get("Will create {0} servings of {1}", servings, Lang.Get("meal-" + recipe.Code))
                : null;
    }

    /// <summary>A pot of cooked meal: its recipe code, servings and the ingredients it was cooked from.</summary>
    public class BlockCookedContainer : Block
    {
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            ITreeAttribute attributes = inSlot.Itemstack.Attributes;
            dsc.AppendLine(Lang.Get("{0} servings of {1}", attributes.GetFloat("quantityServings"), Lang.Get("meal-" + attributes.GetString("recipeCode"))));
        }
    }

    /// <summary>A meal served in a bowl.</summary>
    public class BlockMeal : Block { }
}
