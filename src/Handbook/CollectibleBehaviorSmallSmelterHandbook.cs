/*
 * Adds small smelter and retort sections to a collectible's handbook page. Compose goes through
 * the bloomery and smelter registries and skips reverb-only recipes. It puts each other recipe
 * under "smelts into" when the page stack is an accepted input, or under "created by" when the
 * page collectible is one of its outputs. AddRetortSections then handles the retort registry with
 * its own rules: batch sizes, residue, a bellows note and the charcoal catalyst. Recipes are
 * described by input pattern, so InputStackFor stands in a real stack by scanning every world
 * collectible for the first one the recipe accepts.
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

public static class CollectibleBehaviorSmallSmelterHandbook
{
    public static void Compose(List<RichTextComponentBase> components, ItemSlot inSlot, ICoreClientAPI capi, ActionConsumable<string> openDetailPageFor)
    {
        var stack = inSlot?.Itemstack;
        var mod = capi.ModLoader.GetModSystem<IndustrialStoryModSystem>(true);
        // Without a page collectible or the mod system, nothing is added, including the retort
        // sections.
        if (stack?.Collectible == null || mod == null) return;

        var producing = new List<SmallSmelterRecipe>();
        var usedIn = new List<SmallSmelterRecipe>();
        foreach (var registry in new[] { mod.BloomeryRecipeRegistry, mod.SmelterRecipeRegistry })
        {
            // A registry that has not been set up is skipped, and the other one is still searched.
            if (registry is null)
                continue;

            foreach (var recipe in registry.Recipes)
            {
                if (recipe.ReverbOnly)
                    continue;

                // A recipe that accepts the page stack goes in the list named producing, shown
                // under "smelts into"; otherwise it goes in usedIn, shown under "created by", when
                // its solid, molten or residue output is the page collectible.
                if (recipe.Matches(stack)) producing.Add(recipe);
                else if (IsOutput(recipe, stack.Collectible)) usedIn.Add(recipe);
            }
        }

        if (producing.Count > 0)
        {
            AddHeading(components, capi, "industrialstory:handbook-smelter-smeltsinto");
            foreach (var recipe in producing)
                AddRecipeLine(components, capi, recipe, stack, clickedStack =>
                {
                    if (clickedStack != null) openDetailPageFor?.Invoke(GuiHandbookItemStackPage.PageCodeForStack(clickedStack));
                }, false);
        }

        if (usedIn.Count > 0)
        {
            AddHeading(components, capi, "industrialstory:handbook-smelter-createdby");
            // Sorting uses the input code text; a recipe with no InputCode sorts as null, which
            // comes first.
            foreach (var recipe in usedIn.OrderBy(recipe => recipe.InputCode?.ToString()))
                AddRecipeLine(components, capi, recipe, InputStackFor(capi, recipe), clickedStack =>
                {
                    if (clickedStack != null) openDetailPageFor?.Invoke(GuiHandbookItemStackPage.PageCodeForStack(clickedStack));
                }, true);
        }

        AddRetortSections(components, capi, mod.RetortRecipeRegistry, stack, clickedStack =>
        {
            if (clickedStack != null) openDetailPageFor?.Invoke(GuiHandbookItemStackPage.PageCodeForStack(clickedStack));
        });
    }

    static void AddRecipeLine(List<RichTextComponentBase> components, ICoreClientAPI capi, SmallSmelterRecipe recipe, ItemStack input, Action<ItemStack> onClick, bool showInput)
    {
        if (input?.Collectible == null) return;
        // A recipe with a solid output is shown as "per bloom, input = solid"; one without a solid
        // output is shown as molten metal units of a named metal.
        var solid = recipe.ResolvedOutputStack;
        if (solid != null)
        {
            // The fixed value 20 is passed as the argument of the per-bloom text.
            components.Add(new RichTextComponent(capi, Lang.Get("industrialstory:handbook-smelter-perbloom", 20), CairoFont.WhiteSmallText()));
            AddStack(components, capi, input, onClick);
            components.Add(new RichTextComponent(capi, " = ", CairoFont.WhiteSmallText()));
            AddStack(components, capi, solid, onClick);
        }
        else
        {
            // The input icon is only drawn in the created-by section, because in the smelts-into
            // section the input is the page item itself.
            if (showInput) AddStack(components, capi, input, onClick);
            components.Add(new RichTextComponent(capi, Lang.Get("industrialstory:handbook-smelter-molten", recipe.GetMetalUnits(input, capi), MetalName(recipe.GetOutputMetal(input, capi))), CairoFont.WhiteSmallText()));
        }

        // The melting point is cut to a whole number, so 1482.9 shows as 1482.
        components.Add(new RichTextComponent(capi, Lang.Get("industrialstory:handbook-smelter-temperature", (int)recipe.GetMeltingPoint(input)), CairoFont.WhiteSmallText()));
        components.Add(new ClearFloatTextComponent(capi, 4f));
    }

    static void AddRetortSections(List<RichTextComponentBase> components, ICoreClientAPI capi, SmallSmelterRecipeRegistry? registry, ItemStack page, Action<ItemStack> onClick)
    {
        if (registry is null)
            return;

        // The page's metal family lets a retort recipe count as creating this item even when its
        // output is given only as a metal and not as a stack.
        var pageMetal = CollectibleBehaviorCrucibleAlloyHandbook.GetMetalFamily(page.Collectible);
        var producing = new List<SmallSmelterRecipe>();
        var usedIn = new List<SmallSmelterRecipe>();
        foreach (var recipe in registry.Recipes)
        {
            // A retort recipe that no world collectible satisfies is left out of both sections.
            var inputStack = InputStackFor(capi, recipe);
            if (inputStack is null)
            {
                continue;
            }
            // Created by: the page collectible is one of the recipe's outputs or its residue, or
            // the recipe has no fixed molten output stack and its metal for the input equals the
            // page's metal family.
            if (IsOutput(recipe, page.Collectible) ||
                (pageMetal is not null && recipe.ResolvedMoltenOutputStack is null && recipe.GetOutputMetal(inputStack, capi) == pageMetal))
            {
                producing.Add(recipe);
            }
            else if (recipe.Matches(page) ||
                     (recipe.RequiresCatalyst && page.Collectible.Code.ToString() == "game:powder-charcoal"))
            {
                usedIn.Add(recipe);
            }
        }

        // Both sections go through one loop in the order created-by then used-in; a section with
        // no recipes gets no heading.
        foreach (var (heading, recipes) in new[]
        {
            ("industrialstory:handbook-retort-createdby", producing),
            ("industrialstory:handbook-retort-usedin", usedIn)
        })
        {
            if (recipes.Count == 0)
                continue;
            AddHeading(components, capi, heading);
            foreach (var recipe in recipes.OrderBy(r => r.InputCode.ToString()))
                AddRetortLine(components, capi, recipe, InputStackFor(capi, recipe), onClick);
        }
    }

    static void AddRetortLine(List<RichTextComponentBase> components, ICoreClientAPI capi, SmallSmelterRecipe recipe, ItemStack input, Action<ItemStack> onClick)
    {
        var batch = recipe.InputBatchSize;
        // The input stack's size is set to the batch size, so its icon shows the same count as the
        // "Nx" text.
        input.StackSize = batch;
        components.Add(new RichTextComponent(capi, batch + "x ", CairoFont.WhiteSmallText()));
        AddStack(components, capi, input, onClick);
        components.Add(new RichTextComponent(capi, " = ", CairoFont.WhiteSmallText()));

        var solid = recipe.ResolvedMoltenOutputStack;
        // A fixed molten output uses MoltenUnitsPerBatch; otherwise the units per item are
        // multiplied by the batch, so 10 units with a batch of 4 gives 40.
        var amount = solid is not null ? recipe.MoltenUnitsPerBatch : recipe.GetMetalUnits(input, capi) * batch;
        if (solid is null)
        {
            // With no fixed output stack, the icon is the bit item of the output metal; if that is
            // not found either, only the amount text is shown.
            var item = MetalResolve.BitItem(capi.World, recipe.GetOutputMetal(input, capi));
            if (item is not null)
            {
                solid = new ItemStack(item);
            }
        }
        components.Add(new RichTextComponent(capi, Lang.Get("industrialstory:handbook-retort-molten", amount), CairoFont.WhiteSmallText()));
        if (solid is not null)
        {
            // A copy is given to the component, so the recipe's own resolved stack is not handed
            // to the UI.
            AddStack(components, capi, solid.Clone(), onClick);
        }
        // Residue is shown only when it resolved and its per-batch count is above zero; a copy is
        // sized to that count, as in " + 2x".
        if (recipe.ResolvedResidueStack is not null && recipe.ResiduePerBatch > 0)
        {
            var leftover = recipe.ResiduePerBatch;
            var stack = recipe.ResolvedResidueStack.Clone();
            stack.StackSize = leftover;
            components.Add(new RichTextComponent(capi, " + " + leftover + "x ", CairoFont.WhiteSmallText()));
            AddStack(components, capi, stack, onClick);
        }
        components.Add(new RichTextComponent(capi, Lang.Get("industrialstory:handbook-smelter-temperature", (int)recipe.GetMeltingPoint(input)), CairoFont.WhiteSmallText()));
        if (recipe.RequiresBellows)
            components.Add(new RichTextComponent(capi, Lang.Get("industrialstory:handbook-retort-bellows"), CairoFont.WhiteSmallText()));
        components.Add(new ClearFloatTextComponent(capi, 2f));
        // A catalyst or no-catalyst note is always added; the charcoal powder icon follows only
        // when the catalyst is needed and that item exists.
        components.Add(new RichTextComponent(capi, Lang.Get(recipe.RequiresCatalyst ? "industrialstory:handbook-retort-catalyst" : "industrialstory:handbook-retort-nocatalyst"), CairoFont.WhiteSmallText()));
        if (recipe.RequiresCatalyst)
        {
            var catalyst = capi.World.GetItem(new AssetLocation("game:powder-charcoal"));
            if (catalyst is not null) AddStack(components, capi, new ItemStack(catalyst), onClick);
        }
        components.Add(new ClearFloatTextComponent(capi, 4f));
    }

    /// <summary>
    /// Checks all three result stacks (solid, molten and residue) against the page collectible.
    /// </summary>
    static bool IsOutput(SmallSmelterRecipe recipe, CollectibleObject collectible)
        => recipe.ResolvedOutputStack?.Collectible == collectible || recipe.ResolvedMoltenOutputStack?.Collectible == collectible || recipe.ResolvedResidueStack?.Collectible == collectible;

    /// <summary>
    /// Returns a stack of the first collectible, in world order, that the recipe accepts, skipping
    /// entries with no code; returns null when none match. Each call scans the whole collectible
    /// list.
    /// </summary>
    static ItemStack? InputStackFor(ICoreClientAPI capi, SmallSmelterRecipe recipe)
    {
        foreach (var item in capi.World.Collectibles)
        {
            if (item?.Code is null)
                continue;

            var stack = new ItemStack(item);
            if (recipe.Matches(stack))
                return stack;
        }
        return null;
    }

    static void AddStack(List<RichTextComponentBase> components, ICoreClientAPI capi, ItemStack stack, Action<ItemStack> onClick)
    {
        components.Add(new ItemstackTextComponent(capi, stack, 30, 0, EnumFloat.Inline, onClick) { offY = GuiElement.scaled(7) });
    }

    static string MetalName(string metal)
    {
        // A null metal shows the plain word "metal".
        if (metal == null) return "metal";
        var key = "game:material-" + metal;
        var name = Lang.GetMatching(key);
        // If the lookup gives back the key itself, which means there is no translation, the raw
        // metal code is used; for example "copper" falls back to "copper" when
        // "game:material-copper" has no text.
        return name == key ? metal : name;
    }

    static void AddHeading(List<RichTextComponentBase> components, ICoreClientAPI capi, string langKey)
    {
        // Uses the same heading spacing as the other handbook composers: 14 units above and 2
        // below.
        components.Add(new ClearFloatTextComponent(capi, 14f));
        components.Add(new RichTextComponent(capi, Lang.Get(langKey) + "\n", CairoFont.WhiteSmallText().WithWeight(Cairo.FontWeight.Bold)));
        components.Add(new ClearFloatTextComponent(capi, 2f));
    }
}
