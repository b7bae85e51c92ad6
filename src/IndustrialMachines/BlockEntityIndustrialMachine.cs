/*
 * A shared base for block entities that run industrial machine recipes and exchange fluids with
 * the pipe network. The constructor looks up the machine's definition by code and builds one
 * inventory that both the block entity and the recipe runtime use. On the server, Initialize
 * registers a one-second tick. Each tick pulls fluid from pipes into input buffers, steps the
 * runtime with this object as its host, then pushes output buffers back into pipes. Runtime state
 * is saved and loaded through tree attributes, and on the client it feeds the dialog's synced
 * attribute tree.
 */
using IndustrialStory.PipeNetwork;
using IndustrialStory.PipeNetwork.Contracts;
using IndustrialStory.PipeNetwork.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
#nullable enable
namespace IndustrialStory.IndustrialMachines;

public abstract class BlockEntityIndustrialMachine : BlockEntityOpenableContainer, IIndustrialMachineHost
{
    /// <summary>
    /// Stored with ':' in it. Every place that builds an inventory id or class name from it
    /// replaces ':' with '-'.
    /// </summary>
    private readonly string machineCode;
    private readonly IndustrialMachineInventory inventory;
    private readonly IndustrialMachineRuntime runtime;
    private Vintagestory.API.Client.GuiDialogBlockEntity? clientDialog;
    /// <summary>
    /// Set after the first missing-service warning so the log is not flooded every tick. It is
    /// cleared again once the service is found, so a later loss is reported again.
    /// </summary>
    private bool warnedAboutMissingPipeService;
    protected BlockEntityIndustrialMachine(string machineCode)
    {
        this.machineCode = machineCode;
        // Throws for an unknown code, so definitions must be in the registry before any such block
        // entity is constructed.
        if (!IndustrialMachineRecipeRegistry.TryGetDefinition(machineCode, out IndustrialMachineDefinition? definition))
        {
            throw new InvalidOperationException("Industrial machine definition not loaded: " + machineCode);
        }
        // The inventory gets its final position-based id in Initialize through LateInitialize.
        inventory = new IndustrialMachineInventory(definition, machineCode.Replace(':', '-') + "-0", null);
        // Api stays null until the block entity is initialized, so slot changes made before that
        // point do not call MarkDirty.
        inventory.SlotModified += _ => { if (Api is not null) MarkDirty(); };
        // The runtime receives the same inventory instance, so changes it makes to slots raise
        // SlotModified above.
        runtime = new IndustrialMachineRuntime(definition, inventory);
    }
    public sealed override InventoryBase Inventory => inventory;
    public sealed override string InventoryClassName => "industrialmachine-" + machineCode.Replace(':', '-');

    public IndustrialMachineRuntime MachineRuntime => runtime;
    public IndustrialMachineRecipe? ActiveMachineRecipe => runtime.ActiveRecipe;
    public bool IsMachineRunning => runtime.State.IsRunning;
    public virtual bool IsMachineOperational => true;
    IWorldAccessor IIndustrialMachineHost.World => Api.World;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        inventory.Pos = Pos;
        // Position must be set first because the id includes it. For example, code "mod:press" at
        // 10,64,-3 gives "mod-press-10/64/-3".
        inventory.LateInitialize(machineCode.Replace(':', '-') + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
        if (api.Side == EnumAppSide.Server)
        {
            // Only the server ticks. The listener fires about every 1000 ms, so elapsedSeconds is
            // normally close to 1 and scales pump rates.
            RegisterGameTickListener(RunIndustrialMachineStep, 1000);
        }
    }

    public void RunIndustrialMachineStep(float elapsedSeconds)
    {
        // Move fluids first, then let the recipe state machine step once.
        if (Api is null || Api.Side != EnumAppSide.Server)
        {
            // Calls made on the client, or before Initialize, do nothing.
            return;
        }
        PumpInputs(elapsedSeconds);
        runtime.Tick(elapsedSeconds, this);
        // Pushing after the runtime step lets anything the step puts into output buffers leave in
        // the same tick.
        PumpOutputs(elapsedSeconds);
    }

    /// <summary>
    /// The default reports that no condition value is available. Subclasses override this to supply
    /// values by condition type.
    /// </summary>
    public virtual bool TryGetCondition(string type, out double value)
    {
        value = 0;
        return false;
    }

    public void MarkMachineDirty()
        => MarkDirty();

    /// <summary>
    /// Spawns the stack at the block's centre on the server only. On the client the call has no
    /// effect.
    /// </summary>
    public void DropHeldStack(ItemStack stack)
    {
        if (Api?.Side == EnumAppSide.Server)
        {
            Api.World.SpawnItemEntity(stack, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }
    }

    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        if (Api?.Side == EnumAppSide.Server)
        {
            // Runs before base.OnBlockBroken, while the block entity is still in place, with this
            // object passed as host.
            runtime.CancelAndReturnHeld(this);
        }
        base.OnBlockBroken(byPlayer);
    }

    public override void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        // Adds a line only while running or paused. The language key becomes
        // "industrialstory:machine-running" or "industrialstory:machine-paused-" followed by the
        // reason.
        if (IsMachineRunning || runtime.State.PauseReason is not null)
            dsc.AppendLine(Vintagestory.API.Config.Lang.Get("industrialstory:machine-" + (IsMachineRunning ? "running" : "paused-" + runtime.State.PauseReason)));
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // Runtime state is written next to the base data (inventory) in the same tree, and read
        // back in the same order below.
        runtime.ToTreeAttributes(tree);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        runtime.FromTreeAttributes(tree, worldForResolving);
        // On the client, writing the fresh values into the open dialog's synced tree fires its
        // OnModified listener, which redraws the status.
        if (clientDialog?.Attributes is ITreeAttribute attributes)
        {
            SetDialogValues(attributes);
        }
    }

    public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSelection)
    {
        if (Api.Side == EnumAppSide.Client)
        {
            // The factory runs only when a new dialog is created. It snapshots the current status
            // into a new tree that the dialog then keeps as its Attributes.
            base.toggleInventoryDialogClient(byPlayer, () =>
            {
                SyncedTreeAttribute tree = new();
                SetDialogValues(tree);
                clientDialog = new GuiDialogIndustrialMachine(machineCode, runtime.Definition, Inventory, Pos, tree, Api as Vintagestory.API.Client.ICoreClientAPI);
                return clientDialog;
            });
        }
        // Returns true on both sides so the click counts as handled.
        return true;
    }

    /// <summary>
    /// Missing values are written as empty strings. Per-buffer keys use the buffer id as a prefix:
    /// buffer "steam" gives "steamCode", "steamLitres" and "steamTemperature".
    /// </summary>
    protected virtual void SetDialogValues(ITreeAttribute tree)
    {
        // Shared status payload for the GUI.
        tree.SetString("recipeCode", runtime.ActiveRecipe?.code ?? string.Empty);
        tree.SetBool("isRunning", runtime.State.IsRunning);
        tree.SetString("pauseReason", runtime.State.PauseReason ?? string.Empty);
        tree.SetDouble("progress", runtime.Progress);
        foreach (KeyValuePair<string, IndustrialMediumBuffer> entry in runtime.State.Media)
        {
            string key = entry.Key;
            IndustrialMediumBuffer value = entry.Value;
            tree.SetString(key + "Code", value.MediumCode ?? string.Empty);
            tree.SetDouble(key + "Litres", value.Litres);
            tree.SetDouble(key + "Temperature", value.TemperatureCelsius);
        }
        foreach (KeyValuePair<string, IndustrialPartialConsumptionState> entry in runtime.State.PartialConsumptions)
        {
            string key = entry.Key;
            IndustrialPartialConsumptionState value = entry.Value;
            // Each partial consumption contributes one "<id>Batches" integer.
            tree.SetInt(key + "Batches", value.CompletedBatches);
        }
    }

    /// <summary>
    /// Missing offset entries default to 0. The offset is rotated to the block's orientation, then
    /// moved one block along the rotated face, so the result is the neighbour outside the port.
    /// Example: offset [1,0,0], face "east", orientation "south" gives offset (-1,0) and face west,
    /// so Pos + (-2,0,0).
    /// </summary>
    protected BlockPos ResolvePortPosition(IndustrialPortDefinition port)
    {
        int[] offset = port.anchor.offset ?? Array.Empty<int>();
        int x = offset.Length > 0 ? offset[0] : 0;
        int y = offset.Length > 1 ? offset[1] : 0;
        int z = offset.Length > 2 ? offset[2] : 0;
        (x, z) = RotateHorizontal(x, z);
        // An unrecognised face code falls back to north.
        BlockFacing approach = RotateFace(BlockFacing.FromCode(port.face) ?? BlockFacing.NORTH);
        return Pos.AddCopy(x + approach.Normali.X, y + approach.Normali.Y, z + approach.Normali.Z);
    }

    private void PumpInputs(float elapsedSeconds)
    {
        IPipeNetworkService? service = PipeNetworkSystem.Service;
        if (service is null)
        {
            if (!warnedAboutMissingPipeService)
            {
                Api.World.Logger.Warning("[IS] Industrial machine at {0} has no pipe service", Pos);
                warnedAboutMissingPipeService = true;
            }
            return;
        }
        // Cleared so a later loss of the service is logged again.
        warnedAboutMissingPipeService = false;
        foreach (IndustrialPortDefinition port in runtime.Definition.ports)
        {
            if (port.direction != IndustrialBufferDirection.Input)
            {
                continue;
            }
            // First throws if the port names a buffer id that is not in the definition.
            IndustrialBufferDefinition buffer = runtime.Definition.buffers.First(candidate => candidate.id == port.buffer);
            IndustrialMediumBuffer medium = runtime.MediumBuffer(port.buffer);
            // Takes the free space, with reserved output counted as used, capped by this tick's
            // rate. Example: capacity 100, litres 60, reserved 10, rate 5 L/s, 1 s gives min(30,
            // 5) = 5.
            double wanted = Math.Min(buffer.capacityLitres - medium.Litres - medium.ReservedOutputLitres, port.litresPerSecond * elapsedSeconds);
            if (wanted <= IndustrialMachineRuntime.Tolerance)
            {
                continue;
            }
            IPipePort? pipePort = service.FindPort(ResolvePortPosition(port));
            if (pipePort is null)
            {
                continue;
            }
            // A buffer that already holds a medium only accepts more of it. An empty buffer tries
            // each distinct input code that any recipe for this machine draws from this buffer.
            IEnumerable<string> candidates = medium.MediumCode is not null
                ? new[] { medium.MediumCode }
                : IndustrialMachineRecipeRegistry.ForMachine(runtime.Definition.code)
                    .SelectMany(recipe => recipe.inputs)
                    .Where(input => input.buffer == port.buffer)
                    .Select(input => input.code)
                    .Distinct(StringComparer.Ordinal);
            foreach (string mediumCode in candidates)
            {
                PipeTransferResult result = pipePort.TryConsume(mediumCode, wanted);
                if (!result.Succeeded || result.TransferredLitres <= IndustrialMachineRuntime.Tolerance)
                {
                    continue;
                }
                PipeNetworkSnapshot? snapshot = pipePort.Inspect();
                // Uses the pipe network's temperature when a snapshot exists, otherwise 20 °C.
                medium.TryInsert(mediumCode, result.TransferredLitres, snapshot?.TemperatureCelsius ?? 20, buffer.capacityLitres);
                MarkDirty();
                // After the first successful transfer, no other medium is tried for this port in
                // this tick.
                break;
            }
        }
    }

    protected void PumpOutputs(float elapsedSeconds)
    {
        IPipeNetworkService? service = PipeNetworkSystem.Service;
        if (service is null)
        {
            return;
        }
        foreach (IndustrialPortDefinition port in runtime.Definition.ports)
        {
            if (port.direction != IndustrialBufferDirection.Output)
            {
                continue;
            }
            IndustrialBufferDefinition buffer = runtime.Definition.buffers.First(candidate => candidate.id == port.buffer);
            IndustrialMediumBuffer medium = runtime.MediumBuffer(port.buffer);
            // Litres reserved for input are held back from export. Example: 40 L with 15 reserved
            // at 10 L/s for 1 s gives min(25, 10) = 10.
            double available = Math.Min(medium.Litres - medium.ReservedInputLitres, port.litresPerSecond * elapsedSeconds);
            if (medium.MediumCode is null || available <= IndustrialMachineRuntime.Tolerance)
            {
                continue;
            }
            IPipePort? pipePort = service.FindPort(ResolvePortPosition(port));
            if (pipePort is null)
            {
                continue;
            }
            // Only gas buffers produce gas. Every other kind is offered as liquid.
            PipeMediumPhase phase = buffer.kind == IndustrialBufferKind.Gas ? PipeMediumPhase.Gas : PipeMediumPhase.Liquid;
            PipeTransferResult result = pipePort.TryProduce(medium.MediumCode, phase, available, medium.TemperatureCelsius, port.outputPressure, port.outputPressure, 0);
            if (result.Succeeded && result.TransferredLitres > IndustrialMachineRuntime.Tolerance)
            {
                // Removes only what the pipe actually accepted, which can be less than what was
                // offered.
                medium.TryRemove(medium.MediumCode, result.TransferredLitres);
                MarkDirty();
            }
        }
    }

    private (int x, int z) RotateHorizontal(int x, int z)
    {
        // Reads the "side" variant, then "horizontalorientation", then assumes north. Offsets are
        // authored for a north-facing block: the north vector (0,-1) becomes (1,0) for "east",
        // (0,1) for "south" and (-1,0) for "west".
        string orientation = Block?.Variant?["side"] ?? Block?.Variant?["horizontalorientation"] ?? "north";
        return orientation switch
        {
            "east" => (-z, x),
            "south" => (-x, -z),
            "west" => (z, -x),
            _ => (x, z)
        };
    }

    private BlockFacing RotateFace(BlockFacing face)
    {
        // Up and down are unchanged by horizontal rotation.
        if (face.Axis == EnumAxis.Y)
        {
            return face;
        }
        (int x, int z) = RotateHorizontal(face.Normali.X, face.Normali.Z);
        // Rotating a horizontal unit normal yields another horizontal unit normal, so First always
        // finds a matching face.
        return BlockFacing.ALLFACES.First(candidate => candidate.Normali.X == x && candidate.Normali.Z == z);
    }
}
