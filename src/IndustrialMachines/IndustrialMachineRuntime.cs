/*
 * Runs one machine's recipe cycle on the server side. Each Tick picks a registry recipe whose
 * inputs are present, checks the host's conditions, reserves inputs and output space once per
 * batch, adds elapsed time and commits when the duration is reached. Solid buffers are inventory
 * slots, while liquid and gas buffers are IndustrialMediumBuffer objects in State.Media that hold
 * a code, litres, a temperature and reserved amounts. A partial consumption rule takes its input
 * into a held stack on its first batch and only yields completion outputs after its batch count.
 * State is saved to tree attributes without reservations, and after a load the active recipe is
 * found again by its code.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using IndustrialStory.PipeNetwork.Model;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace IndustrialStory.IndustrialMachines;

public sealed class IndustrialMachineRuntime
{
    /// <summary>
    /// Absorbs floating point error in litre, threshold and duration comparisons: 0.99995 litres
    /// stored still satisfies a 1 litre input.
    /// </summary>
    public const double Tolerance = 0.0001;
    private readonly IndustrialMachineDefinition definition;
    private readonly IndustrialMachineInventory inventory;
    /// <summary>
    /// Items per solid buffer id already claimed by the current reservation. HasInput subtracts
    /// these, so two ingredients drawing from one slot cannot count the same items twice.
    /// </summary>
    private readonly Dictionary<string, int> reservedSolidInputs = new(StringComparer.Ordinal);
    private IndustrialMachineRecipe? activeRecipe;
    /// <summary>
    /// Set by a successful TryReserve and cleared by ReleaseReservation. While it is true, Tick
    /// does not reserve again, so the claims carry across ticks until commit or cancel.
    /// </summary>
    private bool reservationActive;

    /// <summary>
    /// Linking inventory.Runtime ties the inventory to this runtime. Only non-solid buffers get a
    /// medium buffer, because solid buffers live in the inventory.
    /// </summary>
    public IndustrialMachineRuntime(IndustrialMachineDefinition definition, IndustrialMachineInventory inventory)
    {
        this.definition = definition;
        this.inventory = inventory;
        inventory.Runtime = this;
        foreach (IndustrialBufferDefinition buffer in definition.buffers)
            if (buffer.kind != IndustrialBufferKind.Solid)
                State.Media[buffer.id] = new IndustrialMediumBuffer();
    }

    public IndustrialMachineDefinition Definition => definition;
    public IndustrialMachineInventory Inventory => inventory;
    public IndustrialMachineState State { get; } = new();
    public IndustrialMachineRecipe? ActiveRecipe => activeRecipe;
    /// <summary>
    /// This is the fraction of the recipe duration reached: 15 seconds into a 60 second recipe
    /// gives 0.25. It is 0 with no active recipe and capped at 1.
    /// </summary>
    public double Progress => activeRecipe == null ? 0 : Math.Clamp(State.ElapsedSeconds / activeRecipe.durationSeconds, 0, 1);

    /// <summary>
    /// Returns null when the inventory has no slot for the buffer id.
    /// </summary>
    public ItemSlot? SolidSlot(string bufferId)
        => inventory.IndexOfBuffer(bufferId) is var index && index >= 0 ? inventory[index] : null;

    public IndustrialMediumBuffer? MediumBuffer(string bufferId)
        => State.Media.TryGetValue(bufferId, out var buffer) ? buffer : null;

    public int ReservedSolidInput(string bufferId) => reservedSolidInputs.TryGetValue(bufferId, out int reserved) ? reserved : 0;

    /// <summary>
    /// Only the server advances machines. The saved recipe code is resolved before the operational
    /// check, so a loaded batch is kept through pauses. A chosen recipe stays active through
    /// condition and resource pauses, and its elapsed time is kept, until it is committed or
    /// cancelled.
    /// </summary>
    public void Tick(double elapsedSeconds, IIndustrialMachineHost host)
    {
        if (host.World.Side != EnumAppSide.Server)
            return;
        ResolveActiveRecipe(host);
        if (!host.IsMachineOperational)
        {
            Pause("notOperational", host);
            return;
        }
        if (activeRecipe == null)
        {
            activeRecipe = FindRecipe();
            if (activeRecipe == null)
            {
                // An idle machine marks itself dirty only when its shown state actually changes,
                // not on every tick.
                bool changed = State.PauseReason != null || State.IsRunning;
                State.PauseReason = null;
                State.IsRunning = false;
                if (changed)
                    host.MarkMachineDirty();
                return;
            }
            State.ActiveRecipeCode = activeRecipe.code;
            State.ElapsedSeconds = 0;
        }
        if (!ConditionsMet(activeRecipe, host))
        {
            Pause("condition", host);
            return;
        }
        // The reservation runs once per batch. Later ticks skip it while reservationActive holds
        // the claims.
        if (!reservationActive && !TryReserve(activeRecipe, host))
        {
            Pause("resources", host);
            return;
        }
        State.IsRunning = true;
        State.PauseReason = null;
        // Negative elapsed time is ignored so that progress never goes backwards.
        State.ElapsedSeconds += Math.Max(0, elapsedSeconds);
        // For a 10 second recipe, an elapsed time of 9.99995 seconds already commits.
        if (State.ElapsedSeconds + Tolerance >= activeRecipe.durationSeconds)
            Commit(activeRecipe, host);
        host.MarkMachineDirty();
    }

    /// <summary>
    /// Clears all reservations and gives each held partial stack back to the input slot of its
    /// rule. It drops the stack through the host if the rule or its slot is missing or the slot
    /// cannot take it. Batch counts are reset, so progress toward completion outputs is lost.
    /// </summary>
    public void CancelAndReturnHeld(IIndustrialMachineHost host)
    {
        ReleaseReservation();
        foreach (IndustrialPartialConsumptionState state in State.PartialConsumptions.Values)
        {
            if (state.HeldStack == null)
                continue;
            // Looks in the active recipe first and then in any recipe for this machine. After a
            // load or a reset, the held state may belong to a rule outside the current active
            // recipe.
            IndustrialPartialConsumption? rule = (activeRecipe?.partialConsumptions.FirstOrDefault(candidate => candidate.id == state.RuleId)
                ?? IndustrialMachineRecipeRegistry.ForMachine(definition.code).SelectMany(recipe => recipe.partialConsumptions).FirstOrDefault(candidate => candidate.id == state.RuleId));
            if (!TryInsert(rule == null ? null : SolidSlot(rule.input.buffer), state.HeldStack, host.World))
                host.DropHeldStack(state.HeldStack);
            state.HeldStack = null;
            state.CompletedBatches = 0;
        }
        ResetBatch();
        host.MarkMachineDirty();
    }

    /// <summary>
    /// Writes everything under one "industrialMachine" node, with media keyed by buffer id and
    /// partial states by rule id. Reservations are not written, so after a load Tick reserves again
    /// before it continues the batch.
    /// </summary>
    public void ToTreeAttributes(ITreeAttribute tree)
    {
        TreeAttribute node = new();
        node.SetInt("version", 1);
        node.SetString("activeRecipeCode", State.ActiveRecipeCode);
        node.SetDouble("elapsedSeconds", State.ElapsedSeconds);
        node.SetBool("isRunning", State.IsRunning);
        node.SetString("pauseReason", State.PauseReason);
        TreeAttribute media = new();
        foreach ((string id, IndustrialMediumBuffer buffer) in State.Media)
        {
            TreeAttribute item = new();
            item.SetString("code", buffer.MediumCode);
            item.SetDouble("litres", buffer.Litres);
            item.SetDouble("temperatureCelsius", buffer.TemperatureCelsius);
            media[id] = item;
        }
        node["media"] = media;
        TreeAttribute partialTree = new();
        foreach ((string ruleId, IndustrialPartialConsumptionState state) in State.PartialConsumptions)
        {
            TreeAttribute item = new();
            item.SetInt("completedBatches", state.CompletedBatches);
            if (state.HeldStack != null)
                item.SetItemstack("heldStack", state.HeldStack);
            partialTree[ruleId] = item;
        }
        node["partialConsumptions"] = partialTree;
        tree["industrialMachine"] = node;
    }

    /// <summary>
    /// Restores only media ids the definition already created, and ignores unknown saved ids.
    /// Partial states are restored only for rule ids of this machine's current recipes. A missing
    /// temperature defaults to 20.
    /// </summary>
    public void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
    {
        ITreeAttribute? node = tree.GetTreeAttribute("industrialMachine");
        if (node == null)
            return;
        State.ActiveRecipeCode = node.GetString("activeRecipeCode", null);
        State.ElapsedSeconds = Math.Max(0, node.GetDouble("elapsedSeconds", 0));
        State.IsRunning = node.GetBool("isRunning");
        State.PauseReason = node.GetString("pauseReason", null);
        ITreeAttribute? media = node.GetTreeAttribute("media");
        if (media != null)
            foreach ((string id, IndustrialMediumBuffer buffer) in State.Media)
            {
                ITreeAttribute? item = media.GetTreeAttribute(id);
                if (item != null)
                    buffer.Set(item.GetString("code", null), item.GetDouble("litres", 0), item.GetDouble("temperatureCelsius", 20));
            }
        ITreeAttribute? partialTree = node.GetTreeAttribute("partialConsumptions");
        if (partialTree != null)
            foreach (IndustrialMachineRecipe recipe in IndustrialMachineRecipeRegistry.ForMachine(definition.code))
                foreach (IndustrialPartialConsumption rule in recipe.partialConsumptions)
                {
                    ITreeAttribute? item = partialTree.GetTreeAttribute(rule.id);
                    if (item == null)
                        continue;
                    // A stack read from attributes has to be resolved against the world's blocks
                    // and items before it can be compared or inserted.
                    ItemStack? held = item.GetItemstack("heldStack", null);
                    held?.ResolveBlockOrItem(world);
                    State.PartialConsumptions[rule.id] = new IndustrialPartialConsumptionState
                    {
                        RuleId = rule.id,
                        HeldStack = held,
                        CompletedBatches = Math.Clamp(item.GetInt("completedBatches", 0), 0, rule.batches - 1)
                    };
                }
        // Passing no host means an unknown or foreign recipe code only resets the batch here. Held
        // partial stacks remain in state, because dropping them needs a host.
        ResolveActiveRecipe(null);
    }

    /// <summary>
    /// The registry order sets priority. The first recipe that can start wins, even when later ones
    /// could also start.
    /// </summary>
    private IndustrialMachineRecipe? FindRecipe()
        => IndustrialMachineRecipeRegistry.ForMachine(definition.code).FirstOrDefault(CanStart);

    /// <summary>
    /// Only checks that inputs are available and ignores output space. An existing held stack
    /// stands in for a rule's input. Calling PartialState adds state entries for the rules of every
    /// recipe checked.
    /// </summary>
    private bool CanStart(IndustrialMachineRecipe recipe)
    {
        foreach (IndustrialRecipeIngredient input in recipe.inputs)
            if (!HasInput(input))
                return false;
        foreach (IndustrialPartialConsumption rule in recipe.partialConsumptions)
            if (PartialState(rule).HeldStack == null && !HasInput(rule.input))
                return false;
        return true;
    }

    /// <summary>
    /// The reservation is all or nothing. Any failure calls ReleaseReservation, which clears every
    /// claim, including those made earlier in this call.
    /// </summary>
    private bool TryReserve(IndustrialMachineRecipe recipe, IIndustrialMachineHost host)
    {
        foreach (IndustrialRecipeIngredient input in recipe.inputs)
            if (!ReserveInput(input))
            {
                ReleaseReservation();
                return false;
            }
        foreach (IndustrialRecipeIngredient output in recipe.outputs)
            if (!ReserveOutput(output, host.World))
            {
                ReleaseReservation();
                return false;
            }
        foreach (IndustrialPartialConsumption rule in recipe.partialConsumptions)
        {
            IndustrialPartialConsumptionState state = PartialState(rule);
            if (state.HeldStack == null && !ReserveInput(rule.input))
            {
                ReleaseReservation();
                return false;
            }
            // Completion outputs need room only when the coming batch is the last one. With 3
            // batches and 2 completed, 2 + 1 >= 3, so they are reserved now.
            if (state.CompletedBatches + 1 >= rule.batches)
                foreach (IndustrialRecipeIngredient output in rule.completionOutputs)
                    if (!ReserveOutput(output, host.World))
                    {
                        ReleaseReservation();
                        return false;
                    }
        }
        reservationActive = true;
        return true;
    }

    private bool ReserveInput(IndustrialRecipeIngredient input)
    {
        if (input.kind == IndustrialBufferKind.Solid)
        {
            if (!HasInput(input))
                return false;
            reservedSolidInputs[input.buffer] = ReservedSolidInput(input.buffer) + input.quantity;
            return true;
        }
        IndustrialMediumBuffer? buffer = MediumBuffer(input.buffer);
        // A liquid or gas input needs the same medium code and enough unreserved litres. With 10
        // litres stored, 6 reserved and 5 requested, 4 + 0.0001 < 5, so it fails.
        if (buffer?.MediumCode != input.code || buffer.Litres - buffer.ReservedInputLitres + Tolerance < input.litres)
            return false;
        buffer.ReservedInputLitres += input.litres;
        return true;
    }

    /// <summary>
    /// No count is recorded for solid outputs. The slot must be empty or hold an equal stack,
    /// ignoring IgnoredStackAttributes, and have room under the smaller of the slot and item stack
    /// limits. For media, the claimed litres are added to ReservedOutputLitres, and CanAccept
    /// counts them for later outputs to the same buffer.
    /// </summary>
    private bool ReserveOutput(IndustrialRecipeIngredient output, IWorldAccessor world)
    {
        if (output.kind == IndustrialBufferKind.Solid)
        {
            ItemSlot? slot = SolidSlot(output.buffer);
            ItemStack stack = output.ResolvedStack;
            return slot != null && (slot.Empty || slot.Itemstack.Equals(world, stack, GlobalConstants.IgnoredStackAttributes))
                && slot.StackSize + output.quantity <= Math.Min(slot.MaxSlotStackSize, stack.Collectible.MaxStackSize);
        }
        // First throws if the definition has no buffer with this id.
        IndustrialBufferDefinition bufferDefinition = BufferDefinition(output.buffer);
        IndustrialMediumBuffer target = MediumBuffer(output.buffer)!;
        if (!target.CanAccept(output.code, output.litres, bufferDefinition.capacityLitres))
            return false;
        target.ReservedOutputLitres += output.litres;
        return true;
    }

    private bool HasInput(IndustrialRecipeIngredient input)
    {
        if (input.kind == IndustrialBufferKind.Solid)
        {
            ItemSlot? slot = SolidSlot(input.buffer);
            // The solid match compares collectible code strings exactly. If the stack holds 8, 4
            // are reserved and 5 are needed, then 8 - 4 < 5 and the input is not available.
            return slot?.Itemstack?.Collectible?.Code?.ToString() == input.code
                && slot.StackSize - ReservedSolidInput(input.buffer) >= input.quantity;
        }
        IndustrialMediumBuffer? buffer = MediumBuffer(input.buffer);
        return buffer?.MediumCode == input.code && buffer.Litres - buffer.ReservedInputLitres + Tolerance >= input.litres;
    }

    /// <summary>
    /// Inputs are consumed and outputs produced before partial rules run. With 3 batches, the first
    /// commit moves the rule input into the held stack (count 1), the second raises the count to 2,
    /// and the third reaches 3, produces the completion outputs and clears the held stack. The
    /// batch is then reset, so the next Tick searches for a recipe again.
    /// </summary>
    private void Commit(IndustrialMachineRecipe recipe, IIndustrialMachineHost host)
    {
        foreach (IndustrialRecipeIngredient input in recipe.inputs)
            Consume(input);
        foreach (IndustrialRecipeIngredient output in recipe.outputs)
            Produce(output, recipe, host);
        foreach (IndustrialPartialConsumption rule in recipe.partialConsumptions)
        {
            IndustrialPartialConsumptionState state = PartialState(rule);
            if (state.HeldStack == null)
            {
                // The held stack is built from the recipe's resolved stack at the rule quantity,
                // not copied from the slot's actual item.
                ItemStack held = rule.input.ResolvedStack.Clone();
                held.StackSize = rule.input.quantity;
                Consume(rule.input);
                state.HeldStack = held;
            }
            state.CompletedBatches++;
            if (state.CompletedBatches >= rule.batches)
            {
                foreach (IndustrialRecipeIngredient output in rule.completionOutputs)
                    Produce(output, recipe, host);
                state.HeldStack = null;
                state.CompletedBatches = 0;
            }
        }
        ReleaseReservation();
        ResetBatch();
        host.MarkMachineDirty();
    }

    /// <summary>
    /// Relies on the earlier reservation for enough stock. The result of TryRemove is not checked.
    /// </summary>
    private void Consume(IndustrialRecipeIngredient input)
    {
        if (input.kind == IndustrialBufferKind.Solid)
        {
            ItemSlot slot = SolidSlot(input.buffer)!;
            slot.TakeOut(input.quantity);
            slot.MarkDirty();
        }
        else MediumBuffer(input.buffer)!.TryRemove(input.code, input.litres);
    }

    private void Produce(IndustrialRecipeIngredient output, IndustrialMachineRecipe recipe, IIndustrialMachineHost host)
    {
        if (output.kind == IndustrialBufferKind.Solid)
        {
            // Adds onto a non-empty slot without comparing items again, relying on the match
            // checked in ReserveOutput.
            ItemSlot slot = SolidSlot(output.buffer)!;
            if (slot.Empty)
            {
                slot.Itemstack = output.ResolvedStack.Clone();
                slot.Itemstack.StackSize = output.quantity;
            }
            else slot.Itemstack.StackSize += output.quantity;
            slot.MarkDirty();
            return;
        }
        // Output temperature comes from the named source buffer if there is one, otherwise from
        // the host's minimumTemperature reading, and otherwise it is 20.
        double temperature = 20;
        if (output.temperatureFrom != null)
            temperature = MediumBuffer(output.temperatureFrom)?.TemperatureCelsius ?? 20;
        else if (host.TryGetCondition("minimumTemperature", out double machineTemperature))
            temperature = machineTemperature;
        IndustrialMediumBuffer target = MediumBuffer(output.buffer)!;
        // This output's claim is released before inserting, because CanAccept counts reserved
        // output space. With capacity 10, 4 litres stored, 6 reserved and 6 produced, keeping the
        // claim gives 16 > 10, while releasing it gives exactly 10.
        target.ReservedOutputLitres = Math.Max(0, target.ReservedOutputLitres - output.litres);
        target.TryInsert(output.code, output.litres, temperature, BufferDefinition(output.buffer).capacityLitres);
    }

    /// <summary>
    /// Every condition is a minimum. The host must report the type, and its reading plus the
    /// tolerance must reach the condition's celsius value. A missing reading fails the check.
    /// </summary>
    private bool ConditionsMet(IndustrialMachineRecipe recipe, IIndustrialMachineHost host)
    {
        foreach (IndustrialMachineCondition condition in recipe.conditions)
            if (!host.TryGetCondition(condition.type, out double actual) || actual + Tolerance < condition.celsius)
                return false;
        return true;
    }

    /// <summary>
    /// Creates and stores the state for a rule on first access. Lookups therefore add entries to
    /// saved state.
    /// </summary>
    private IndustrialPartialConsumptionState PartialState(IndustrialPartialConsumption rule)
    {
        if (!State.PartialConsumptions.TryGetValue(rule.id, out IndustrialPartialConsumptionState? state))
        {
            state = new IndustrialPartialConsumptionState { RuleId = rule.id };
            State.PartialConsumptions.Add(rule.id, state);
        }
        return state;
    }

    /// <summary>
    /// Acts only when a code is stored without a recipe object, as after a load. The registry
    /// recipe must belong to this machine type.
    /// </summary>
    private void ResolveActiveRecipe(IIndustrialMachineHost? host)
    {
        if (activeRecipe != null || State.ActiveRecipeCode == null)
            return;
        if (IndustrialMachineRecipeRegistry.TryGetRecipe(State.ActiveRecipeCode, out IndustrialMachineRecipe recipe) && recipe.machine == definition.code)
            activeRecipe = recipe;
        else if (host != null)
            CancelAndReturnHeld(host);
        else ResetBatch();
    }

    /// <summary>
    /// Keeps the recipe, the elapsed time and any reservation. Only the running flag and the reason
    /// change.
    /// </summary>
    private void Pause(string reason, IIndustrialMachineHost host)
    {
        State.IsRunning = false;
        State.PauseReason = reason;
        host.MarkMachineDirty();
    }

    /// <summary>
    /// Clears every claim on every buffer, not just those of one recipe.
    /// </summary>
    private void ReleaseReservation()
    {
        reservedSolidInputs.Clear();
        foreach (IndustrialMediumBuffer buffer in State.Media.Values)
        {
            buffer.ReservedInputLitres = 0;
            buffer.ReservedOutputLitres = 0;
        }
        reservationActive = false;
    }

    /// <summary>
    /// Leaves partial consumption states untouched, so held stacks and batch counts survive a
    /// reset.
    /// </summary>
    private void ResetBatch()
    {
        activeRecipe = null;
        State.ActiveRecipeCode = null;
        State.ElapsedSeconds = 0;
        State.IsRunning = false;
        State.PauseReason = null;
    }

    private IndustrialBufferDefinition BufferDefinition(string id) => definition.buffers.First(buffer => buffer.id == id);

    /// <summary>
    /// An empty slot is checked only against its own limit. An occupied slot must hold an equal
    /// stack and stay within the smaller of the slot and item limits. The stack object itself is
    /// placed in the slot.
    /// </summary>
    private static bool TryInsert(ItemSlot? slot, ItemStack stack, IWorldAccessor world)
    {
        if (slot == null)
            return false;
        if (slot.Empty)
        {
            if (stack.StackSize > slot.MaxSlotStackSize)
                return false;
            slot.Itemstack = stack;
            slot.MarkDirty();
            return true;
        }
        if (!slot.Itemstack.Equals(world, stack, GlobalConstants.IgnoredStackAttributes)
            || slot.StackSize + stack.StackSize > Math.Min(slot.MaxSlotStackSize, slot.Itemstack.Collectible.MaxStackSize))
            return false;
        slot.Itemstack.StackSize += stack.StackSize;
        slot.MarkDirty();
        return true;
    }
}

/// <summary>
/// Setters are internal, so code outside this assembly can only read the state. Media is keyed by
/// buffer id and PartialConsumptions by rule id.
/// </summary>
public sealed class IndustrialMachineState
{
    public string? ActiveRecipeCode { get; internal set; }
    public double ElapsedSeconds { get; internal set; }
    public bool IsRunning { get; internal set; }
    public string? PauseReason { get; internal set; }
    public Dictionary<string, IndustrialMediumBuffer> Media { get; } = new();
    public Dictionary<string, IndustrialPartialConsumptionState> PartialConsumptions { get; } = new();
}

/// <summary>
/// Holds one medium code at a time. The reserved litre fields are claims that the runtime sets and
/// clears around a batch.
/// </summary>
public sealed class IndustrialMediumBuffer
{
    public string? MediumCode { get; private set; }
    public double Litres { get; private set; }
    public double TemperatureCelsius { get; private set; } = 20;
    public double ReservedInputLitres { get; internal set; }
    public double ReservedOutputLitres { get; internal set; }

    public void Set(string? code, double litres, double temperatureCelsius)
    {
        // Amounts at or below the tolerance count as empty, which clears the code and sets litres
        // to 0. The temperature is still stored.
        MediumCode = litres > IndustrialMachineRuntime.Tolerance ? code : null;
        Litres = litres > IndustrialMachineRuntime.Tolerance ? litres : 0;
        TemperatureCelsius = temperatureCelsius;
    }

    /// <summary>
    /// Negative amounts are refused. The buffer must be empty within tolerance or hold the same
    /// code. Stored plus reserved output plus incoming litres must fit the capacity: with capacity
    /// 10, 7 stored, 2 reserved and 1.00005 incoming, 10.00005 &lt;= 10.0001 passes.
    /// </summary>
    public bool CanAccept(string code, double litres, double capacity)
        => litres >= 0 && (Litres <= IndustrialMachineRuntime.Tolerance || MediumCode == code)
           && Litres + ReservedOutputLitres + litres <= capacity + IndustrialMachineRuntime.Tolerance;

    public bool TryInsert(string code, double litres, double temperatureCelsius, double capacity)
    {
        if (!CanAccept(code, litres, capacity))
            return false;
        double next = Litres + litres;
        // Temperatures mix by volume: 4 litres at 100 degrees plus 6 litres at 50 degrees give
        // (400 + 300) / 10 = 70 degrees. An empty buffer takes the incoming temperature.
        if (next > IndustrialMachineRuntime.Tolerance)
            TemperatureCelsius = Litres <= IndustrialMachineRuntime.Tolerance ? temperatureCelsius
                : (TemperatureCelsius * Litres + temperatureCelsius * litres) / next;
        MediumCode = code;
        Litres = next;
        return true;
    }

    public bool TryRemove(string code, double litres)
    {
        // Up to the tolerance more than stored may be removed. Anything left at or below the
        // tolerance empties the buffer but keeps its temperature.
        if (MediumCode != code || Litres + IndustrialMachineRuntime.Tolerance < litres)
            return false;
        Litres -= litres;
        if (Litres <= IndustrialMachineRuntime.Tolerance)
            Set(null, 0, TemperatureCelsius);
        return true;
    }
}

/// <summary>
/// A non-null HeldStack means the rule's input has already been taken and its batches are under
/// way.
/// </summary>
public sealed class IndustrialPartialConsumptionState
{
    public string RuleId { get; init; } = string.Empty;
    public ItemStack? HeldStack { get; set; }
    public int CompletedBatches { get; set; }
}

/// <summary>
/// JSON reads and writes these values by name rather than by number.
/// </summary>
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum IndustrialBufferDirection { Input, Output }

[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum IndustrialBufferKind { Solid, Liquid, Gas }
