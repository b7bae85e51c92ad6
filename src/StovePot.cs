using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// Adapts a station of a stove's internal inventory into the ISlotProvider
/// interface smelting logic operates on, so containers smelt using vanilla's
/// own smelting logic inside the stove.
/// </summary>
public class StovePot : ISlotProvider
{
    private readonly IWorldAccessor world;
    private readonly InventoryStove inv;
    private readonly int station;

    public ItemSlot Input => inv.InputSlot(station);
    public ItemSlot Output => inv.OutputSlot(station);
    public ItemSlot[] Ingredients => inv.IngredientSlots(station);
    /// <summary>
    /// Slots exposes only the ingredient slots, not input or output.
    /// </summary>
    public ItemSlot[] Slots => Ingredients;

    public StovePot(IWorldAccessor world, InventoryStove inv, int station)
    {
        this.world = world;
        this.inv = inv;
        this.station = station;
    }

    public bool HasRawPot => Input.Itemstack?.Collectible is BlockCookingContainer;

    private BlockCookingContainer Pot => Input.Itemstack?.Collectible as BlockCookingContainer;

    /// <summary>
    /// This is 0 with no pot. IsCooking still requires a pot, so 0 never starts a cook.
    /// </summary>
    public float MeltingPoint => Pot?.GetMeltingPoint(world, this, Input) ?? 0;

    public bool HasValidRecipe => Pot is { } p && p.CanSmelt(world, this, Input.Itemstack, Output.Itemstack);

    /// <summary>
    /// A filled output slot stops cooking. This also resets progress through Tick.
    /// </summary>
    public bool IsCooking(float stoveTemperature)
        => HasRawPot && Output.Empty && HasValidRecipe && stoveTemperature >= MeltingPoint;

    public string GetOutputText() => Pot?.GetOutputText(world, this, Input);

    public float BaseCookDuration => Pot?.GetMeltingDuration(world, this, Input) ?? 0;

    /// <summary>Advances cook progress; returns true the tick the recipe completes.</summary>
    public bool Tick(float dt, float stoveTemperature, float durationMultiplier, ref float cookTime)
    {
        // Any failed condition, even a brief temperature dip, discards all accumulated progress.
        if (!IsCooking(stoveTemperature)) { cookTime = 0; return false; }
        cookTime += dt;
        // Example: a base of 30 with multiplier 0.5 needs 15 in dt units.
        float required = BaseCookDuration * durationMultiplier;
        if (cookTime < required) return false;

        // Pot is non-null here because IsCooking required HasRawPot.
        Pot.DoSmelt(world, this, Input, Output);
        // Overshoot time past the requirement is dropped, not carried over.
        cookTime = 0;
        return true;
    }
}
