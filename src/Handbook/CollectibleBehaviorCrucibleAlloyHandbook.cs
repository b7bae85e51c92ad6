/*
 * Builds the crucible-alloy part of a handbook page on the client. It fetches the alloy registry
 * from the mod system and sorts the recipes into two lists. One holds the recipes whose output is
 * the page's collectible, or any ingot or metal bit of the same metal. The other holds the recipes
 * that take it as a metal ingredient or as a catalyst. Each non-empty list becomes a titled
 * section of ratio text and stacks, and clicking a stack opens that stack's own handbook page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// Handbook section of the crucible alloys that make the page's metal ("alloyed from") or use it, or the page's
/// catalyst ("used in").
/// </summary>
public class CollectibleBehaviorCrucibleAlloyHandbook : CollectibleBehavior, ICustomHandbookPageContent
{
    public CollectibleBehaviorCrucibleAlloyHandbook(CollectibleObject collObj) : base(collObj) { }

    /// <summary>
    /// Forwards to the static Compose, which uses no instance state.
    /// </summary>
    public void OnHandbookPageComposed(List<RichTextComponentBase> components, ItemSlot inSlot,
        ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor)
        => Compose(components, inSlot, capi, allStacks, openDetailPageFor);

    /// <summary>The metal of an ingot or metal bit ("ingot-copper" → "copper"), else null.</summary>
    public static string? GetMetalFamily(CollectibleObject collectible)
    {
        // Collectibles without a code yield null. "metalbit-tin" gives "tin", while a code such as
        // "plate-tin" gives null because its first part is neither ingot nor metalbit.
        string? type = collectible?.Code == null ? null : collectible.FirstCodePart();
        return type == "ingot" || type == "metalbit" ? collectible!.LastCodePart() : null;
    }

    public static void Compose(List<RichTextComponentBase> components, ItemSlot inSlot,
        ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor)
    {
        var page = inSlot?.Itemstack?.Collectible;
        var registry = capi.ModLoader.GetModSystem<IndustrialStoryModSystem>(true)?.CrucibleAlloyRegistry;
        // Nothing is added when the slot holds no stack or the registry cannot be found.
        if (page == null || registry == null) return;

        string? metal = GetMetalFamily(page);
        // On the "ingot-copper" page, an output or ingredient of "metalbit-copper" also counts as
        // the page, because both share the copper family.
        bool isPage(CollectibleObject? coll) => coll != null && (coll == page || (metal != null && GetMetalFamily(coll) == metal));
        var making = registry.Recipes.Where(r => isPage(r.Output?.ResolvedItemstack?.Collectible)).ToList();
        // Recipes already in the making list are left out here, so a recipe shows in only one
        // section. Catalysts are matched against the page's exact collectible, not its metal
        // family.
        var usedIn = registry.Recipes.Where(r => !making.Contains(r)
            && ((r.MetalIngredients ?? Array.Empty<CrucibleMetalIngredient>()).Any(i => isPage(i.ResolvedCollectible))
                || r.Catalysts.Any(c => c.ResolvedCollectible == page))).ToList();

        // A click on a null stack is ignored.
        Action<ItemStack> onClick = cs => { if (cs != null) openDetailPageFor?.Invoke(GuiHandbookItemStackPage.PageCodeForStack(cs)); };
        AddSection(components, capi, "industrialstory:handbook-crucible-createdby", making, onClick);
        AddSection(components, capi, "industrialstory:handbook-crucible-usedin", usedIn, onClick);
    }

    // Each alloy as "60-70% [copper] + 30-40% [zinc] + 1x [catalyst] = [alloy]".
    private static void AddSection(List<RichTextComponentBase> components, ICoreClientAPI capi, string langKey,
        List<CrucibleAlloyRecipe> recipes, Action<ItemStack> onClick)
    {
        // An empty list adds nothing, not even its heading.
        if (recipes.Count == 0) return;
        components.Add(new ClearFloatTextComponent(capi, 14f));
        components.Add(new RichTextComponent(capi, Lang.Get(langKey) + "\n", CairoFont.WhiteSmallText().WithWeight(Cairo.FontWeight.Bold)));
        components.Add(new ClearFloatTextComponent(capi, 2f));

        foreach (var recipe in recipes)
        {
            string separator = "";
            // The separator is empty before the first metal and " + " after it. So with no metal
            // ingredients, the first catalyst is printed without a leading plus.
            foreach (var ingredient in recipe.MetalIngredients ?? Array.Empty<CrucibleMetalIngredient>())
            {
                // Ratios are fractions shown as rounded percentages: 0.6 and 0.7 become 60 and 70.
                components.Add(new RichTextComponent(capi, separator + Lang.Get("industrialstory:handbook-crucible-ratio",
                    (int)Math.Round(ingredient.MinRatio * 100), (int)Math.Round(ingredient.MaxRatio * 100)), CairoFont.WhiteSmallText()));
                AddStack(components, capi, new ItemStack(ingredient.ResolvedCollectible), onClick);
                separator = " + ";
            }
            foreach (var catalyst in recipe.Catalysts)
            {
                components.Add(new RichTextComponent(capi, separator + catalyst.Quantity + "x ", CairoFont.WhiteSmallText()));
                AddStack(components, capi, new ItemStack(catalyst.ResolvedCollectible, catalyst.Quantity), onClick);
            }
            components.Add(new RichTextComponent(capi, " = ", CairoFont.WhiteSmallText()));
            // A clone of the output is displayed, so the registry's resolved stack itself is not
            // handed to the component.
            AddStack(components, capi, recipe.Output.ResolvedItemstack.Clone(), onClick);
            components.Add(new ClearFloatTextComponent(capi, 4f));
        }
    }

    /// <summary>
    /// Stacks are drawn inline at size 30 and shifted down by a scaled 7 to sit on the text line.
    /// </summary>
    private static void AddStack(List<RichTextComponentBase> components, ICoreClientAPI capi, ItemStack stack, Action<ItemStack> onClick)
        => components.Add(new ItemstackTextComponent(capi, stack, 30, 0, EnumFloat.Inline, onClick) { offY = GuiElement.scaled(7) });
}
