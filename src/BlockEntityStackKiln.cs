/*
 * Tracks the kiln core's charcoal, daub and burn state. Multiblock callbacks set whether the
 * structure is formed. Right-clicks load one item at a time while it is formed and not burning,
 * and ignition burns the first charcoal. A one-second server tick then counts the burn down and
 * lights the next piece until none remain. Counts, formed flag and remaining burn time are saved
 * in the tree, and leftover items drop when the core breaks.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace IndustrialStory;

/// <summary>
/// The stack kiln's core: once its structure is formed it takes charcoal (up to
/// 12) and refractory daub (up to 4) one at a time, burns when ignited with fuel
/// in it, one piece of charcoal after another, and goes out when the fuel is spent.
/// </summary>
public class BlockEntityStackKiln : BlockEntity, IMultiblockCore
{
    public const int MaxFuel = 12, MaxCatalyst = 4;
    static readonly AssetLocation FuelCode = new("game:charcoal"), CatalystCode = new("industrialstory:refractorydaub");

    float burnTime;
    public bool IsFormed { get; private set; }
    public bool IsBurning => burnTime > 0;
    public int FuelCount { get; private set; }
    public int CatalystCount { get; private set; }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // Only the server ticks, every 1000 ms, so dt is about one second.
        if (api.Side == EnumAppSide.Server) RegisterGameTickListener(OnTick, 1000);
    }

    public void OnMultiblockFormed()
    {
        IsFormed = true;
        MarkDirty(true);
    }

    public void OnMultiblockDismantled()
    {
        IsFormed = false;
        // Zeroing burnTime puts the fire out, but the loaded fuel and catalyst counts are kept.
        burnTime = 0;
        MarkDirty(true);
    }

    public bool TryAddFuelOrCatalyst(IPlayer byPlayer)
    {
        // Loading is refused while burning, so during a burn the fuel count only goes down.
        if (!IsFormed || IsBurning) return false;
        var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        var code = slot.Itemstack?.Collectible.Code;
        // A full fuel count of 12 makes charcoal fall through to the catalyst test, which fails,
        // so false is returned and nothing is taken.
        if (code == FuelCode && FuelCount < MaxFuel) FuelCount++;
        else if (code == CatalystCode && CatalystCount < MaxCatalyst) CatalystCount++;
        else return false;
        slot.TakeOut(1);
        slot.MarkDirty();
        MarkDirty(true);
        return true;
    }

    public bool CanIgnite() => IsFormed && !IsBurning && FuelCount > 0;

    public bool TryIgnite()
    {
        if (!CanIgnite()) return false;
        BurnNextFuel();
        MarkDirty(true);
        return true;
    }

    void BurnNextFuel()
    {
        FuelCount--;
        // Adds the charcoal's burn duration; when the item or its combustible properties don't
        // resolve, 0 is added.
        burnTime += Api.World.GetItem(FuelCode)?.CombustibleProps?.BurnDuration ?? 0;
    }

    void OnTick(float dt)
    {
        // The subtraction happens inside the test. With burnTime 0.4 and dt 1, burnTime becomes
        // -0.6; the next piece's duration is added onto that -0.6, so the overshoot carries over.
        if (!IsBurning || (burnTime -= dt) > 0) return;
        if (FuelCount > 0) BurnNextFuel();
        else burnTime = 0;
        MarkDirty(true);
    }

    public override void OnBlockBroken(IPlayer? byPlayer = null)
    {
        base.OnBlockBroken(byPlayer);
        if (Api.Side != EnumAppSide.Server) return;
        // Drops spawn at the block's centre.
        var at = Pos.ToVec3d().Add(0.5, 0.5, 0.5);
        if (FuelCount > 0 && Api.World.GetItem(FuelCode) is { } fuel) Api.World.SpawnItemEntity(new ItemStack(fuel, FuelCount), at);
        if (CatalystCount > 0 && Api.World.GetItem(CatalystCode) is { } daub) Api.World.SpawnItemEntity(new ItemStack(daub, CatalystCount), at);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetBool("isFormed", IsFormed);
        tree.SetInt("fuelCount", FuelCount);
        tree.SetInt("catalystCount", CatalystCount);
        tree.SetFloat("burnTime", burnTime);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        IsFormed = tree.GetBool("isFormed");
        FuelCount = tree.GetInt("fuelCount");
        CatalystCount = tree.GetInt("catalystCount");
        burnTime = tree.GetFloat("burnTime");
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        // Contents and burn state are shown only once the structure is formed.
        if (!IsFormed) return;
        dsc.AppendLine(Lang.Get("industrialstory:stackkiln-contents", FuelCount, MaxFuel, CatalystCount, MaxCatalyst));
        if (IsBurning) dsc.AppendLine(Lang.Get("Burning"));
    }
}
