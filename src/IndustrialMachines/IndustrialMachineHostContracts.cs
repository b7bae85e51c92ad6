/*
 * Lists what a machine runtime needs from its host block: world access, operational state, named
 * condition readings, dirty marking and dropping stacks that cannot be returned.
 */
#nullable enable
using Vintagestory.API.Common;

namespace IndustrialStory.IndustrialMachines;

public interface IIndustrialMachineHost
{
    IWorldAccessor World { get; }
    bool IsMachineOperational { get; }
    bool TryGetCondition(string type, out double value);
    void MarkMachineDirty();
    void DropHeldStack(ItemStack stack);
}
