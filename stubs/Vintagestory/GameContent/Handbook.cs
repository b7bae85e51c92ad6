// Stand-in for the Vintage Story game content (Vintagestory.GameContent): a collectible's handbook page, composed on the client
// as rich text components, with the sections the stand-in has data for. Written from the mod's callers and Harmony patches.
using System.Runtime.CompilerServices;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.GameContent
{
    /// <summary>A collectible behavior that adds its own components to the collectible's handbook page.</summary>
    public interface ICustomHandbookPageContent
    {
        void OnHandbookPageComposed(List<RichTextComponentBase> components, ItemSlot inSlot, ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor);
    }

    public class GuiHandbookItemStackPage
    {
        public static string PageCodeForStack(ItemStack stack)
            => (stack.Class == EnumItemClass.Block ? "block" : "item") + "-" + stack.Collectible.Code.ToShortString();
    }

    /// <summary>
    /// Composes a page: the name, "created by" (crafting, crushing, smelting), "processes into" (crushing, smelting), then the
    /// components of each <see cref="ICustomHandbookPageContent"/> behavior. The patchable steps are kept out of inlining.
    /// </summary>
    public class CollectibleBehaviorHandbookTextAndExtraInfo : CollectibleBehavior
    {
        public CollectibleBehaviorHandbookTextAndExtraInfo(CollectibleObject collObj) : base(collObj) { }

        public virtual RichTextComponentBase[] GetHandbookInfo(ItemSlot inSlot, ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor)
        {
            ItemStack stack = inSlot.Itemstack;
            var components = new List<RichTextComponentBase> { new RichTextComponent(capi, stack.GetName() + "\n", CairoFont.WhiteSmallText().WithWeight(FontWeight.Bold)) };
            addCreatedByInfo(capi, allStacks, openDetailPageFor, stack, components, 14, new List<ItemStack>());
            addProcessesIntoInfo(capi, allStacks, openDetailPageFor, stack, components, 14, 0, true);
            foreach (CollectibleBehavior behavior in stack.Collectible.CollectibleBehaviors)
            {
                (behavior as ICustomHandbookPageContent)?.OnHandbookPageComposed(components, inSlot, capi, allStacks, openDetailPageFor);
            }
            return components.ToArray();
        }

        /// <summary>
        /// In this stub marginTop and anvils are ignored, and each grid recipe becomes one text
        /// line of summed ingredient quantities, where the game shows the recipes as a grid recipe
        /// slideshow.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool addCreatedByInfo(ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor, ItemStack stack, List<RichTextComponentBase> components, float marginTop, List<ItemStack> anvils)
        {
            var recipes = capi.ModLoader.GetModSystem<RecipeLoader>()?.GridRecipes.Where(r => Same(capi, r.Output.ResolvedItemstack, stack)).ToList() ?? new();
            var crushed = allStacks.Where(s => Same(capi, s.Collectible.GetCrushingProperties(capi.World, s)?.CrushedStack?.ResolvedItemstack, stack)).ToList();
            var smelted = allStacks.Where(s => Same(capi, s.Collectible.CombustibleProps?.SmeltedStack?.ResolvedItemstack, stack)).ToList();
            if (recipes.Count + crushed.Count + smelted.Count == 0) return false;
            bool haveText = true;
            AddHeading(components, capi, "Created by", ref haveText);
            if (recipes.Count > 0) AddSubHeading(components, capi, openDetailPageFor, "Crafting", null);
            foreach (GridRecipe recipe in recipes)
            {
                var parts = recipe.ResolvedIngredients.Where(i => i != null).GroupBy(i => i.Code.ToString())
                    .Select(g => g.Sum(i => i.Quantity) + "x " + (g.First().ResolvedItemstack?.GetName() ?? g.Key));
                components.Add(new RichTextComponent(capi, string.Join(" + ", parts) + "\n", CairoFont.WhiteSmallText()));
            }
            foreach (var (subheading, sources) in new[] { ("Crushing", crushed), ("Smelting", smelted) })
            {
                if (sources.Count == 0) continue;
                AddSubHeading(components, capi, openDetailPageFor, subheading, null);
                AddSlideShowComponent(components, capi, sources, openDetailPageFor, false);
            }
            return true;
        }

        /// <summary>
        /// In this stub marginTop and marginBottom are ignored, so the sections get no extra
        /// spacing beyond the fixed clear-float gaps.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool addProcessesIntoInfo(ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor, ItemStack stack, List<RichTextComponentBase> components, float marginTop, float marginBottom, bool haveText)
        {
            var outputs = new[]
            {
                ("pulverizesdesc-title", stack.Collectible.GetCrushingProperties(capi.World, stack)?.CrushedStack?.ResolvedItemstack),
                ("smeltdesc", stack.Collectible.CombustibleProps?.SmeltedStack?.ResolvedItemstack),
            };
            foreach (var (heading, output) in outputs.Where(o => o.Item2 != null))
            {
                AddHeading(components, capi, heading, ref haveText);
                components.Add(new ItemstackTextComponent(capi, output, 40, 10, EnumFloat.Inline, cs => openDetailPageFor(GuiHandbookItemStackPage.PageCodeForStack(cs))));
                components.Add(new ClearFloatTextComponent(capi, 5));
            }
            return outputs.Any(o => o.Item2 != null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddHeading(List<RichTextComponentBase> components, ICoreClientAPI capi, string heading, ref bool haveText)
        {
            if (haveText) components.Add(new ClearFloatTextComponent(capi, 14));
            haveText = true;
            components.Add(new RichTextComponent(capi, Lang.Get(heading) + "\n", CairoFont.WhiteSmallText().WithWeight(FontWeight.Bold)));
        }

        /// <summary>
        /// In this stub openDetailPageFor and detailpage are ignored, so the subheading is always
        /// plain text; the game makes it a link to the detail page when detailpage is given.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddSubHeading(List<RichTextComponentBase> components, ICoreClientAPI capi, ActionConsumable<string> openDetailPageFor, string subheading, string detailpage)
            => components.Add(new RichTextComponent(capi, "• " + Lang.Get(subheading) + "\n", CairoFont.WhiteSmallText()));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddSlideShowComponent(List<RichTextComponentBase> components, ICoreClientAPI capi, List<ItemStack> stacks, ActionConsumable<string> openDetailPageFor, bool showStackSize)
        {
            components.Add(new SlideshowItemstackTextComponent(capi, stacks.ToArray(), 40, EnumFloat.Inline, cs => openDetailPageFor(GuiHandbookItemStackPage.PageCodeForStack(cs))) { ShowStackSize = showStackSize });
            components.Add(new ClearFloatTextComponent(capi, 5));
        }

        private static bool Same(ICoreClientAPI capi, ItemStack output, ItemStack stack)
            => output != null && output.Equals(capi.World, stack, GlobalConstants.IgnoredStackAttributes);
    }
}
