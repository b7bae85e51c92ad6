/*
 * Adds cross-reference sections to an item's handbook page. For the page's stack it asks
 * ApparatusRecipeSystem for the recipes that produce it, then for those that consume it. It then
 * appends a bold heading per apparatus, followed by one recipe component per match. The interface
 * hook only forwards to the static Compose, so Compose can also be called without an instance.
 * Clicking a stack shown in a recipe opens that stack's page through the supplied callback.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// Handbook cross-references for compound chemistry: a "created by" section
/// listing apparatus recipes that produce the page's stack, and a "used in"
/// section listing those that consume it, grouped per apparatus.
/// </summary>
public class CollectibleBehaviorChemistryHandbook : CollectibleBehavior, ICustomHandbookPageContent
{
    public CollectibleBehaviorChemistryHandbook(CollectibleObject collObj) : base(collObj) { }

    public void OnHandbookPageComposed(List<RichTextComponentBase> components, ItemSlot inSlot,
        ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor)
        => Compose(components, inSlot, capi, allStacks, openDetailPageFor);

    public static void Compose(List<RichTextComponentBase> components, ItemSlot inSlot,
        ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor)
    {
        // A missing slot or empty stack adds no components at all.
        if (inSlot?.Itemstack == null) return;

        // The producing section is added first, so its headings come before the consuming ones on
        // the page.
        AddSection(components, capi, ApparatusRecipeSystem.GetRecipesProducing(inSlot.Itemstack),
            produced: true, openDetailPageFor);
        AddSection(components, capi, ApparatusRecipeSystem.GetRecipesConsuming(inSlot.Itemstack),
            produced: false, openDetailPageFor);
    }

    private static void AddSection(List<RichTextComponentBase> components, ICoreClientAPI capi,
        List<ApparatusRecipe> recipes, bool produced, ActionConsumable<string> openDetailPageFor)
    {
        // A null or empty list adds nothing, not even a heading.
        if (recipes == null || recipes.Count == 0) return;

        // Apparatus groups: reaction vessel first.
        var devices = new[] { ApparatusRecipeSystem.DeviceVessel, ApparatusRecipeSystem.DeviceFlask };
        // A recipe whose device is neither of these two values matches no group and is never
        // shown.
        for (int d = 0; d < devices.Length; d++)
        {
            string device = devices[d];
            var group = recipes.FindAll(r => r.device == device);
            if (group.Count == 0) continue;

            // The key joins a direction prefix with the device string, so each direction and
            // device pair needs its own lang entry.
            string titleKey = "industrialstory:handbook-"
                + (produced ? "createdby-" : "usedin-") + device;

            // The spacer heights (14 above the heading, 2 below it, 8 after each recipe) set the
            // vertical gaps.
            components.Add(new ClearFloatTextComponent(capi, 14));
            components.Add(new RichTextComponent(capi, Lang.Get(titleKey) + "\n",
                CairoFont.WhiteSmallText().WithWeight(Cairo.FontWeight.Bold)));
            components.Add(new ClearFloatTextComponent(capi, 2));

            foreach (var recipe in group)
            {
                components.Add(new ReactionRecipeTextComponent(capi, recipe, 40,
                    cs => { if (cs != null) openDetailPageFor(GuiHandbookItemStackPage.PageCodeForStack(cs)); }));
                components.Add(new ClearFloatTextComponent(capi, 8));
            }
        }
    }
}
