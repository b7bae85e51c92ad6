/*
 * Adds blast furnace sections to a collectible's handbook page. Compose gets the recipe registry
 * from the mod system and splits its recipes into two groups: recipes whose output metal equals
 * the page item's metal family, and recipes that use the page item as ore, fuel or flux. Each
 * group that has recipes gets a bold heading and one line per recipe. AddRecipeLine builds each
 * line from AddIngredient calls that share a flag, so only the first ingredient has no " + " in
 * front of it. Clicking any stack shown on a line opens the handbook page for that stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IndustrialStory;

public static class CollectibleBehaviorBlastFurnaceHandbook
{
    public static void Compose(List<RichTextComponentBase> components, ItemSlot inSlot, ICoreClientAPI capi, ActionConsumable<string> openDetailPageFor)
    {
        var stack = inSlot?.Itemstack;
        var registry = capi.ModLoader.GetModSystem<IndustrialStoryModSystem>(true)?.BlastFurnaceRecipeRegistry;
        // If the slot is empty or the registry cannot be found, nothing is added to the page.
        if (stack == null || registry == null) return;

        var pageMetal = CollectibleBehaviorCrucibleAlloyHandbook.GetMetalFamily(stack.Collectible);
        // When the page item has no metal family, pageMetal is null and this list stays empty.
        var producing = registry.Recipes.Where(recipe => pageMetal != null && recipe.OutputMetal == pageMetal).ToList();
        // Recipes already in the created-by group are left out, so a recipe shows in at most one
        // section.
        var usedIn = registry.Recipes.Where(recipe => !producing.Contains(recipe) && UsesCollectible(recipe, stack.Collectible)).ToList();
        if (producing.Count > 0)
        {
            AddHeading(components, capi, "industrialstory:handbook-blastfurnace-createdby");
            // The page item is itself the output here, so lines are drawn without the output part.
            foreach (var recipe in producing)
                AddRecipeLine(components, capi, recipe, clickedStack =>
                {
                    // A null clicked stack is ignored, and so is a missing page-opening callback.
                    if (clickedStack != null) openDetailPageFor?.Invoke(GuiHandbookItemStackPage.PageCodeForStack(clickedStack));
                }, false);
        }
        if (usedIn.Count > 0)
        {
            AddHeading(components, capi, "industrialstory:handbook-blastfurnace-usedin");
            // The used-in recipes are sorted by output metal, so they keep a fixed order on the
            // page.
            foreach (var recipe in usedIn.OrderBy(recipe => recipe.OutputMetal))
                AddRecipeLine(components, capi, recipe, clickedStack =>
                {
                    if (clickedStack != null) openDetailPageFor?.Invoke(GuiHandbookItemStackPage.PageCodeForStack(clickedStack));
                }, true);
        }
    }

    /// <summary>
    /// True when the page collectible is among the resolved items of any ore input, of the fuel, or
    /// of any flux.
    /// </summary>
    static bool UsesCollectible(BlastFurnaceRecipe recipe, CollectibleObject collectible)
        => recipe.OreInputs.Any(input => input.ResolvedItems.Any(item => item == collectible))
            || recipe.Fuel.ResolvedItems.Any(item => item == collectible)
            || recipe.Fluxes.Any(input => input.ResolvedItems.Any(item => item == collectible));

    static void AddRecipeLine(List<RichTextComponentBase> components, ICoreClientAPI capi, BlastFurnaceRecipe recipe, Action<ItemStack> onClick, bool includeOutput)
    {
        // Only the first ingredient that is actually drawn clears this flag; AddIngredient keeps
        // it as it is for inputs with no resolved items.
        var first = true;
        // Each ore input shows its RequiredItems count, while the fuel and the fluxes below show
        // their Quantity.
        foreach (var input in recipe.OreInputs) AddIngredient(components, capi, input.ResolvedItems, input.RequiredItems, onClick, ref first);
        var fuel = recipe.Fuel; AddIngredient(components, capi, fuel.ResolvedItems, fuel.Quantity, onClick, ref first);
        foreach (var flux in recipe.Fluxes) AddIngredient(components, capi, flux.ResolvedItems, flux.Quantity, onClick, ref first);
        if (includeOutput)
        {
            // The output is drawn as the bit item of the recipe's metal; if that cannot be
            // resolved, the " = output" part is left out.
            var output = MetalResolve.BitItem(capi.World, recipe.OutputMetal);
            if (output != null)
            {
                components.Add(new RichTextComponent(capi, " = ", CairoFont.WhiteSmallText()));
                // The stack size uses integer division, so 20 ore units show as 4 and 23 units
                // also show as 4.
                components.Add(new ItemstackTextComponent(capi, new ItemStack(output, recipe.TotalOreUnits / 5), 30, 0, EnumFloat.Inline, onClick) { offY = GuiElement.scaled(7) });
            }
        }
        // The melting point text goes after the ingredients (and the output, if drawn) on the same
        // row.
        components.Add(new RichTextComponent(capi, Lang.Get("industrialstory:handbook-blastfurnace-temperature", recipe.MeltingPoint), CairoFont.WhiteSmallText()));
        // This ends the inline row, so the next recipe starts on a new line.
        components.Add(new ClearFloatTextComponent(capi, 4f));
    }

    static void AddIngredient(List<RichTextComponentBase> components, ICoreClientAPI capi, Item[] items, int quantity, Action<ItemStack> onClick, ref bool first)
    {
        // An input with no resolved items adds no text and leaves the flag unchanged.
        if (items == null || items.Length == 0) return;
        components.Add(new RichTextComponent(capi, (first ? "" : " + ") + quantity + "x ", CairoFont.WhiteSmallText()));
        // Each candidate item gets one stack of size 1, and the slideshow cycles through them; the
        // stack size is hidden because the text already gives the count.
        var stacks = items.Select(item => new ItemStack(item, 1)).ToArray();
        components.Add(new SlideshowItemstackTextComponent(capi, stacks, 30, EnumFloat.Inline, onClick) { ShowStackSize = false, offY = GuiElement.scaled(7) });
        first = false;
    }

    static void AddHeading(List<RichTextComponentBase> components, ICoreClientAPI capi, string langKey)
    {
        // The heading has spacing above and below it, so it stands apart from the recipe lines
        // around it.
        components.Add(new ClearFloatTextComponent(capi, 14f));
        components.Add(new RichTextComponent(capi, Lang.Get(langKey) + "\n", CairoFont.WhiteSmallText().WithWeight(Cairo.FontWeight.Bold)));
        components.Add(new ClearFloatTextComponent(capi, 2f));
    }
}
