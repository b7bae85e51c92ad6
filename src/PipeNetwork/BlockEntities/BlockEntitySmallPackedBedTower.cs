/*
 * Tracks whether the tower has been formed. The multiblock callbacks set and clear the flag and
 * mark the block entity dirty so the change is synced. The flag alone gates whether the machine
 * runs, and it is saved in the tree next to the base machine state.
 */
using IndustrialStory.IndustrialMachines;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.BlockEntities;

/// <summary>The small packed-bed tower: once formed over its base, it runs its recipes on what its pipes bring.</summary>
public class BlockEntitySmallPackedBedTower : BlockEntityIndustrialMachine, IMultiblockCore
{
    public BlockEntitySmallPackedBedTower() : base("industrialstory:small-packed-bed-tower") { }

    public bool IsFormed { get; private set; }
    /// <summary>
    /// The base is the block directly below, and it is reported only while the tower is formed.
    /// </summary>
    public BlockPos? BasePos => IsFormed ? Pos.DownCopy() : null;
    public override bool IsMachineOperational => IsFormed;

    public void OnMultiblockFormed()
    {
        IsFormed = true;
        MarkDirty(true);
    }

    public void OnMultiblockDismantled()
    {
        IsFormed = false;
        MarkDirty(true);
    }

    public void DropInventoryContents()
    {
        // This runs on the server only. Held work is cancelled before the inventory is dropped at
        // the block centre.
        if (Api?.Side != EnumAppSide.Server) return;
        MachineRuntime.CancelAndReturnHeld(this);
        Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetBool("isFormed", IsFormed);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        IsFormed = tree.GetBool("isFormed");
    }
}
