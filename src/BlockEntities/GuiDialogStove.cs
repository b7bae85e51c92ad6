/*
 * Reuses the brick furnace dialog and only replaces its status text. That text reads
 * furnaceTemperature, fuelBurnTime and maxFuelBurnTime from the synced tree, and the int cast
 * truncates each value to a whole number.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace IndustrialStory;

/// <summary>A firebox's fuel slot, its temperature and its fuel, as its block entity writes them.</summary>
public class GuiDialogStove : GuiDialogBrickFurnace
{
    public GuiDialogStove(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, SyncedTreeAttribute tree, ICoreClientAPI capi)
        : base(dialogTitle, inventory, blockEntityPos, tree, capi) { }

    protected override string StatusText(ITreeAttribute a)
        => Lang.Get("industrialstory:furnace-temperature", (int)a.GetFloat("furnaceTemperature")) + "\n"
           + Lang.Get("industrialstory:furnace-fuel", (int)a.GetFloat("fuelBurnTime"), (int)a.GetFloat("maxFuelBurnTime"));
}
