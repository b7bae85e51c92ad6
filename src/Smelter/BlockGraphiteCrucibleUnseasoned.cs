/*
 * Replaces the container's smelting hooks so that each one first checks whether its ingredients
 * form a seasoning charge. A valid charge contains only borax. For such a charge, the melting
 * point becomes 743 °C and the duration 120 s. DoSmelt then swaps the container for its fired
 * variant at the same temperature and empties the cooking slots, which consumes the borax. For any
 * other charge, CanSmelt is false and DoSmelt does nothing.
 */
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// Raw graphite crucible (unseasoned). Smelting at least 4 powder-borax in it
/// turns it into the fired variant.
/// </summary>
public class BlockGraphiteCrucibleUnseasoned : BlockSmeltingContainer
{
    public const float SeasonTemp = 743f;
    public const float SeasonDuration = 120f;
    private static readonly AssetLocation BoraxCode = new AssetLocation("game:powder-borax");
    public const int BoraxNeeded = 4;

    private bool IsSeasoningCharge(ItemStack[] stacks)
    {
        // Empty slots are skipped and any other ingredient rejects the whole charge. For example,
        // 3 and 2 borax in two slots total 5 and pass, while 3 borax alone fails. No ingredients
        // gives a total of 0, so the charge fails.
        if (stacks is null) return false;
        var totalBorax = 0;
        foreach (var ingredient in stacks)
        {
            if (ingredient?.Collectible is null) continue;
            if (!BoraxCode.Equals(ingredient.Collectible.Code)) return false;
            totalBorax += ingredient.StackSize;
        }
        return totalBorax >= BoraxNeeded;
    }

    public override bool CanSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemStack inputStack, ItemStack outputStack)
    {
        // The input and output stacks are ignored; only the container's ingredients decide.
        return IsSeasoningCharge(GetIngredients(world, cookingSlotsProvider));
    }

    public override float GetMeltingPoint(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
    {
        var ingredients = GetIngredients(world, cookingSlotsProvider);
        return IsSeasoningCharge(ingredients) ? SeasonTemp : base.GetMeltingPoint(world, cookingSlotsProvider, inputSlot);
    }

    public override float GetMeltingDuration(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
    {
        var ingredients = GetIngredients(world, cookingSlotsProvider);
        return IsSeasoningCharge(ingredients) ? SeasonDuration : base.GetMeltingDuration(world, cookingSlotsProvider, inputSlot);
    }

    public override void DoSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot, ItemSlot outputSlot)
    {
        var ingredients = GetIngredients(world, cookingSlotsProvider);
        if (!IsSeasoningCharge(ingredients)) return;

        // The target is the same block with its type variant set to fired. If it is missing, an
        // error is logged and the contents are left untouched.
        var fired = world.GetBlock(CodeWithVariant("type", "fired"));
        if (fired is null)
        {
            world.Logger.Error($"[GraphiteCrucible] Could not find fired variant for {Code}");
            return;
        }

        // The hot crucible keeps its temperature; 20 °C is used when the slot is empty.
        var temp = inputSlot.Itemstack?.Collectible
            .GetTemperature(world, inputSlot.Itemstack) ?? 20f;

        var result = new ItemStack(fired, 1);
        result.Collectible.SetTemperature(world, result, temp);
        inputSlot.Itemstack = result;

        // Emptying the cooking slots is what consumes the borax.
        for (var i = 0; i < cookingSlotsProvider.Slots.Length; i++)
            cookingSlotsProvider.Slots[i].Itemstack = null;
        inputSlot.MarkDirty();
    }
}
