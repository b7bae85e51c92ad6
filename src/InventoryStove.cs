using Vintagestory.API.Common;

namespace IndustrialStory;

/// <summary>
/// The stove's slots: one fuel slot, then per station the seated pot (input),
/// the cooked result (output) and the pot's ingredient slots.
/// </summary>
public class InventoryStove : InventoryGeneric
{
    public const int MaxStations = 4;
    public const int IngredientsPerStation = 4;
    const int PerStation = 2 + IngredientsPerStation;

    public InventoryStove(string inventoryID, ICoreAPI api) : base(1 + MaxStations * PerStation, inventoryID, api) { }

    public ItemSlot FuelSlot => this[0];
    public ItemSlot InputSlot(int station) => this[1 + station * PerStation];
    public ItemSlot OutputSlot(int station) => this[2 + station * PerStation];
    public ItemSlot[] IngredientSlots(int station)
        => Enumerable.Range(3 + station * PerStation, IngredientsPerStation).Select(i => this[i]).ToArray();
}
