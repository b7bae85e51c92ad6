/*
 * Hooks into the handbook's custom page content and adds every industrial section to a
 * collectible's page, in a fixed order: chemistry, machines, crucible alloys, blast furnace,
 * high-temperature roasting, then small smelter. The chemistry and crucible alloy composers run
 * here only when the collectible has no behavior of that type attached. The other four composers
 * always run, and each one adds nothing when it has no matching recipes.
 */
using System.Collections.Generic;
using IndustrialStory.IndustrialMachines;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IndustrialStory;

public sealed class CollectibleBehaviorIndustrialHandbook : CollectibleBehavior, ICustomHandbookPageContent
{
    public CollectibleBehaviorIndustrialHandbook(CollectibleObject collObj) : base(collObj) { }

    public void OnHandbookPageComposed(
        List<RichTextComponentBase> components,
        ItemSlot inSlot,
        ICoreClientAPI capi,
        ItemStack[] allStacks,
        ActionConsumable<string> openDetailPageFor)
    {
        if (collObj.GetBehavior<CollectibleBehaviorChemistryHandbook>() == null) CollectibleBehaviorChemistryHandbook.Compose(components, inSlot, capi, allStacks, openDetailPageFor);
        CollectibleBehaviorIndustrialMachineHandbook.Compose(components, inSlot, capi, allStacks, openDetailPageFor);
        if (collObj.GetBehavior<CollectibleBehaviorCrucibleAlloyHandbook>() == null) CollectibleBehaviorCrucibleAlloyHandbook.Compose(components, inSlot, capi, allStacks, openDetailPageFor);
        CollectibleBehaviorBlastFurnaceHandbook.Compose(components, inSlot, capi, openDetailPageFor);
        CollectibleBehaviorHighTemperatureRoastingHandbook.Compose(components, inSlot, capi, openDetailPageFor);
        CollectibleBehaviorSmallSmelterHandbook.Compose(components, inSlot, capi, openDetailPageFor);
    }
}
