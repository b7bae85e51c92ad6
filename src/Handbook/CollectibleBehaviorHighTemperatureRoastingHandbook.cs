/*
 * Adds high-temperature roasting sections to a collectible's handbook page. Compose asks
 * HighTemperatureRoastingHandbookIndex for the recipes that take the page stack and the recipes
 * that produce it. It adds a "processes into" section first and a "created by" section second, and
 * only for lists that are not empty. Each recipe line has a recipe text component with clickable
 * stacks, then an italic temperature note, then a small gap.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IndustrialStory;

public static class CollectibleBehaviorHighTemperatureRoastingHandbook
{
    public static void Compose(
        List<RichTextComponentBase> components,
        ItemSlot inSlot,
        ICoreClientAPI capi,
        ActionConsumable<string> openDetailPageFor)
    {
        var stack = inSlot?.Itemstack;
        // An empty slot adds no content.
        if (stack == null) return;

        var usedIn = HighTemperatureRoastingHandbookIndex.GetUsing(capi, stack);
        var producing = HighTemperatureRoastingHandbookIndex.GetProducing(capi, stack);

        if (usedIn.Count > 0)
        {
            AddHeading(components, capi, "industrialstory:handbook-hightemproast-processesinto");
            foreach (var recipe in usedIn)
                AddRecipeLine(components, capi, recipe, openDetailPageFor);
        }

        if (producing.Count > 0)
        {
            AddHeading(components, capi, "industrialstory:handbook-hightemproast-createdby");
            foreach (var recipe in producing)
                AddRecipeLine(components, capi, recipe, openDetailPageFor);
        }
    }

    static void AddRecipeLine(List<RichTextComponentBase> components, ICoreClientAPI capi, HighTemperatureRoastHandbookRecipe recipe, ActionConsumable<string> openDetailPageFor)
    {
        // Clicking a stack in the recipe component opens that stack's handbook page; a null stack
        // or a missing callback does nothing.
        components.Add(new HighTemperatureRoastRecipeTextComponent(capi, recipe, 40, clickedStack =>
        {
            if (clickedStack != null) openDetailPageFor?.Invoke(GuiHandbookItemStackPage.PageCodeForStack(clickedStack));
        }));
        components.Add(new RichTextComponent(
            capi,
            "  " + Lang.Get("industrialstory:handbook-hightemproast-temperature", System.Math.Round((double)recipe.Properties.Temperature)) + "\n",
            CairoFont.WhiteSmallText().WithSlant(Cairo.FontSlant.Italic)));
        components.Add(new ClearFloatTextComponent(capi, 6f));
    }

    static void AddHeading(List<RichTextComponentBase> components, ICoreClientAPI capi, string langKey)
    {
        // A heading is a 14-unit gap, bold localized text, and a 2-unit gap.
        components.Add(new ClearFloatTextComponent(capi, 14f));
        components.Add(new RichTextComponent(capi, Lang.Get(langKey) + "\n", CairoFont.WhiteSmallText().WithWeight(Cairo.FontWeight.Bold)));
        components.Add(new ClearFloatTextComponent(capi, 2f));
    }
}
