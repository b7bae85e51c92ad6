/*
 * Keeps the aggregate fluid state of one connected set of pipe nodes: medium, phase, volume,
 * temperature, pressure, capacity and flow limits. Capacity, flow limit and burst pressure come
 * from the pipe blocks and are recomputed lazily whenever topologyDirty is set. The per-second
 * flow limit is refreshed from the calendar on every call. Transfers reserve flow from a
 * per-interval budget, then refund whatever they could not use. Each tick closes that interval,
 * counts open connectors, applies leaks, recomputes pressure, checks for a burst and broadcasts
 * only when the snapshot changed. Merges combine state, and split fragments copy it with a
 * capacity-derived volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.BlockEntities;
using IndustrialStory.PipeNetwork.Blocks;
using IndustrialStory.PipeNetwork.Model;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.ExLib;

/// <summary>
/// Server-side authority for one connected component of homogeneous industrial-pipe nodes. It owns
/// the medium and aggregate volume but not pipe geometry. Blocks report capacity/flow/leaks and ask
/// this object to produce, transfer, or consume fluid.
/// </summary>
public sealed class IndustrialPipeNetwork : BlockNetwork
{
    /// <summary>
    /// Volumes and flows at or below this value count as zero.
    /// </summary>
    private const double Epsilon = 0.0001;
    private const double GasLeakLitresPerSecondPerOpening = 2.0;
    private const double LiquidLeakLitresPerSecondPerOpening = 1.0;
    /// <summary>
    /// Each opening leaks at most half the stored volume per second. For example, 1 L of liquid
    /// gives min(1.0, 0.5) = 0.5 L/s per opening.
    /// </summary>
    private const double LeakFractionPerSecondPerOpening = 0.50;
    /// <summary>
    /// Pressure must stay at or above burst pressure for this many accumulated seconds before a
    /// pipe breaks.
    /// </summary>
    private const double BurstDelaySeconds = 30.0;

    private readonly PipeMediumRegistry mediumRegistry;
    private readonly PipeFlowBudget flowBudget = new();
    /// <summary>
    /// Accumulates while pressure stays at or above burst pressure and resets once it drops below.
    /// </summary>
    private double overpressureSeconds;
    /// <summary>
    /// OnTick compares the current snapshot against this one to skip broadcasts when nothing
    /// changed.
    /// </summary>
    private PipeNetworkSnapshot? lastBroadcast;
    /// <summary>
    /// Starts true, so the first RefreshLimits computes capacity from the blocks.
    /// </summary>
    private bool topologyDirty = true;

    public IndustrialPipeNetwork(BlockNetworkModSystem system, PipeMediumRegistry mediumRegistry) : base(system)
    {
        this.mediumRegistry = mediumRegistry;
        State = new PipeNetworkState();
    }

    public override string NetworkType => "industrialstory-pipe";

    public PipeNetworkState State { get => (PipeNetworkState)base.State; private set => base.State = value; }
    public PipeNetworkSnapshot Snapshot => PipeNetworkSnapshot.FromState(State);

    /// <summary>
    /// A saved state naming a medium the registry lacks, or one whose phase differs, is replaced by
    /// an empty state. A null or non-state payload leaves State unchanged. Limits are always marked
    /// for recomputation from the blocks.
    /// </summary>
    public override void RestoreState(object? state)
    {
        if (state is PipeNetworkState save && !string.IsNullOrEmpty(save.MediumCode) &&
            (!mediumRegistry.TryGet(save.MediumCode, out PipeMediumDefinition medium) || medium.Phase != save.Phase))
        {
            NetworkSystem?.ServerWorld?.Logger.Warning("[IndustrialStory] Clearing pipe network {0} with unknown medium '{1}'.",
                RootPos?.ToString() ?? "unknown", save.MediumCode);
            State = new PipeNetworkState();
        }
        else if (state is PipeNetworkState loaded) State = loaded.Clone();
        topologyDirty = true;
    }

    /// <summary>
    /// Hands out a clone rather than the live State object.
    /// </summary>
    protected override object? GetStatePayload() => State.Clone();

    public override bool CanMerge(BlockNetwork other, IBlockAccessor world)
    {
        if (other is not IndustrialPipeNetwork rhs) return false;
        // An empty side merges with anything; otherwise the registry decides.
        return string.IsNullOrEmpty(State.MediumCode) || string.IsNullOrEmpty(rhs.State.MediumCode) ||
            mediumRegistry.AreCompatible(State.MediumCode, rhs.State.MediumCode);
    }

    public override void OnMerge(BlockNetwork other, IBlockAccessor world)
    {
        if (other is not IndustrialPipeNetwork rhs) return;
        PipeNetworkState incoming = rhs.State;
        // The temperature is weighted first, because it needs both pre-merge volumes. Feed
        // pressure keeps the higher value, and this network's medium wins unless it is empty.
        State.TemperatureCelsius = PipeNetworkMath.WeightedTemperature(State.VolumeLitres,
            State.TemperatureCelsius, incoming.VolumeLitres, incoming.TemperatureCelsius);
        State.VolumeLitres += incoming.VolumeLitres;
        State.FeedPressure = Math.Max(State.FeedPressure, incoming.FeedPressure);
        if (string.IsNullOrEmpty(State.MediumCode) && !string.IsNullOrEmpty(incoming.MediumCode))
        { State.MediumCode = incoming.MediumCode; State.Phase = incoming.Phase; }
        topologyDirty = true;
        RefreshLimits(world);
    }

    public override void OnSplitFragment(BlockNetwork original, IBlockAccessor world)
    {
        if (original is not IndustrialPipeNetwork source) return;
        // Both capacities are summed from blocks. Medium, temperature and pressures are copied
        // from the source, and only the volume is recomputed from the two capacities.
        double originalCapacity = CalculateCapacity(world, original.Nodes);
        double fragmentCapacity = CalculateCapacity(world, Nodes);
        State = source.State.Clone();
        State.VolumeLitres = PipeNetworkMath.ProportionalVolume(source.State.VolumeLitres,
            fragmentCapacity, originalCapacity);
        topologyDirty = true;
        RefreshLimits(world);
    }

    public override void InheritStateFrom(BlockNetwork source)
    {
        // A different network type leaves State unchanged, but limits are still marked dirty.
        if (source is IndustrialPipeNetwork rhs) State = rhs.State.Clone();
        topologyDirty = true;
    }

    public override void OnTopologyChanged() => topologyDirty = true;

    protected override void OnBeforeBroadcast(IBlockAccessor blockAccessor)
    {
        // Limits are refreshed before the snapshot is taken, so the broadcast carries current
        // capacity and flow.
        RefreshLimits(blockAccessor);
        lastBroadcast = Snapshot;
    }

    public override void OnTick(IBlockAccessor world, float dt, BlockNetworkModSystem manager)
    {
        // Order matters. Limits are refreshed first, then the flow over dt is recorded. Openings
        // are counted before ApplyLeaks reads OpeningsCount. Pressure is recomputed after leaks,
        // so the burst check sees the leaked state. A burst skips the broadcast because a block
        // was broken.
        RefreshLimits(world);
        State.VolumetricFlowLitresPerSecond = flowBudget.CloseInterval(dt);
        RefreshOpenConnectors(world, manager);
        ApplyLeaks(dt);
        RecomputePressure();
        if (TryBurst(world, dt)) return;
        PipeNetworkSnapshot current = Snapshot;
        if (!SnapshotsEqual(lastBroadcast, current)) BroadcastUpdate(world);
    }

    /// <summary>Accepts produced fluid within the network's flow, pressure and capacity limits, then recomputes and broadcasts it.</summary>
    public PipeTransferResult TryProduce(IBlockAccessor world, string mediumCode, PipeMediumPhase phase,
        double requestedLitres, double temperatureCelsius, double feedPressure,
        double maximumOutputPressure = double.PositiveInfinity, double transferQuantumLitres = 0)
    {
        // A non-positive request is reported as NoCapacity.
        if (requestedLitres <= 0) return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.NoCapacity);
        if (!mediumRegistry.TryGet(mediumCode, out PipeMediumDefinition medium))
            return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.UnknownMedium);
        if (medium.Phase != phase) return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.WrongPhase);
        if (!mediumRegistry.AreCompatible(State.MediumCode, mediumCode))
            return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.IncompatibleMedium);
        RefreshLimits(world);
        // Flow is reserved before space is known; the unused part is refunded below, so reserve
        // and refund must stay paired.
        double availableFlow = flowBudget.ReserveIngress(requestedLitres, State.MaxVolumetricFlowLitresPerSecond);
        if (availableFlow <= Epsilon) return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.FlowLimited);
        // For gas, space is capacity times pressure ceiling minus volume. For example, capacity
        // 100, ceiling 3 and volume 250 give 50 L. A leaking network caps the ceiling at 1. Liquid
        // ignores the ceiling. With no burst limit and no output limit, gas space is unbounded, so
        // flow is the only limit.
        double ceiling = Math.Min(maximumOutputPressure, State.BurstPressure);
        if (State.IsLeaking) ceiling = Math.Min(ceiling, 1.0);
        double space = phase == PipeMediumPhase.Liquid
            ? Math.Max(0, State.CapacityLitres - State.VolumeLitres)
            : Math.Max(0, (State.CapacityLitres > 0 ? State.CapacityLitres * Math.Max(0, ceiling) : 0) - State.VolumeLitres);
        double accepted = Math.Min(availableFlow, space);
        // Acceptance rounds down to whole quanta. For example, 7.3 L with a quantum of 2 becomes 6
        // L, and 1.3 L goes back to the budget.
        if (transferQuantumLitres > Epsilon) accepted = Math.Floor(accepted / transferQuantumLitres) * transferQuantumLitres;
        flowBudget.RefundIngress(availableFlow - accepted);
        // A zero result means NoCapacity when there is no capacity. Otherwise it means
        // PressureLimited, which also covers full liquid networks and rounding to zero.
        if (accepted <= Epsilon)
            return PipeTransferResult.Reject(requestedLitres, State.CapacityLitres <= Epsilon
                ? PipeTransferRejection.NoCapacity : PipeTransferRejection.PressureLimited);

        double oldVolume = State.VolumeLitres;
        State.TemperatureCelsius = PipeNetworkMath.WeightedTemperature(oldVolume, State.TemperatureCelsius,
            accepted, temperatureCelsius);
        State.VolumeLitres += accepted;
        // The medium is set only when empty, but the phase is always overwritten. Feed pressure
        // only rises, with negative input clamped to 0.
        State.MediumCode ??= mediumCode;
        State.Phase = phase;
        State.FeedPressure = Math.Max(State.FeedPressure, Math.Max(0, feedPressure));
        RecomputePressure();
        BroadcastUpdate(world);
        return new PipeTransferResult(requestedLitres, accepted, PipeTransferRejection.None);
    }

    /// <summary>Unconditional debug source/fill. It still honors topology and medium identity/compatibility.</summary>
    public PipeTransferResult FillForDebug(IBlockAccessor world, string mediumCode, double requestedLitres, double temperatureCelsius)
    {
        if (requestedLitres <= 0) return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.NoCapacity);
        if (!mediumRegistry.TryGet(mediumCode, out PipeMediumDefinition medium))
            return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.UnknownMedium);
        if (!mediumRegistry.AreCompatible(State.MediumCode, mediumCode))
            return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.IncompatibleMedium);
        RefreshLimits(world);
        // Bypasses the flow budget and the phase argument. The gas ceiling uses at least pressure
        // 1, and it is unbounded when no pipe can burst.
        double unclampedCeiling = medium.Phase == PipeMediumPhase.Liquid
            ? State.CapacityLitres : State.CapacityLitres > 0 ? State.CapacityLitres * Math.Max(1, State.BurstPressure) : 0;
        double accepted = Math.Min(requestedLitres, Math.Max(0, unclampedCeiling - State.VolumeLitres));
        if (accepted <= Epsilon)
            return PipeTransferResult.Reject(requestedLitres, State.CapacityLitres <= Epsilon
                ? PipeTransferRejection.NoCapacity : PipeTransferRejection.PressureLimited);
        State.TemperatureCelsius = PipeNetworkMath.WeightedTemperature(State.VolumeLitres, State.TemperatureCelsius,
            accepted, temperatureCelsius);
        State.VolumeLitres += accepted;
        State.MediumCode ??= mediumCode;
        State.Phase = medium.Phase;
        // Debug fills force feed pressure to at least 1.
        State.FeedPressure = Math.Max(State.FeedPressure, 1.0);
        RecomputePressure();
        BroadcastUpdate(world);
        return new PipeTransferResult(requestedLitres, accepted, PipeTransferRejection.None);
    }

    public PipeTransferResult TryConsume(IBlockAccessor world, string requiredMediumCode, double requestedLitres)
    {
        // An empty network rejects everything. The medium must match by case-insensitive code, not
        // by registry compatibility.
        if (requestedLitres <= 0 || State.VolumeLitres <= Epsilon)
            return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.NoStoredVolume);
        if (!string.Equals(State.MediumCode, requiredMediumCode, StringComparison.OrdinalIgnoreCase))
            return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.IncompatibleMedium);
        RefreshLimits(world);
        double availableFlow = flowBudget.ReserveEgress(requestedLitres, State.MaxVolumetricFlowLitresPerSecond);
        if (availableFlow <= Epsilon)
            return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.FlowLimited);
        double delivered = Math.Min(availableFlow, State.VolumeLitres);
        flowBudget.RefundEgress(availableFlow - delivered);
        State.VolumeLitres -= delivered;
        // Draining to near zero resets the network to empty: no medium, zero feed pressure, 20 °C.
        if (State.VolumeLitres <= Epsilon) { State.VolumeLitres = 0; State.MediumCode = null; State.FeedPressure = 0; State.TemperatureCelsius = 20; }
        RecomputePressure();
        BroadcastUpdate(world);
        return new PipeTransferResult(requestedLitres, delivered, PipeTransferRejection.None);
    }

    /// <summary>Explicit network-to-network fluid movement.</summary>
    public PipeTransferResult TryTransferTo(IBlockAccessor world, IndustrialPipeNetwork target, double requestedLitres)
    {
        // The source must hold a named medium. The phase is checked only when the target already
        // has a medium.
        if (requestedLitres <= 0 || State.VolumeLitres <= Epsilon || string.IsNullOrEmpty(State.MediumCode))
            return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.NoStoredVolume);
        if (!mediumRegistry.AreCompatible(target.State.MediumCode, State.MediumCode))
            return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.IncompatibleMedium);
        if (!string.IsNullOrEmpty(target.State.MediumCode) && target.State.Phase != State.Phase)
            return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.WrongPhase);
        RefreshLimits(world);
        target.RefreshLimits(world);
        // Both budgets are reserved, the move takes the smallest of the four limits, and each
        // budget is refunded its own unused part.
        double available = flowBudget.ReserveEgress(requestedLitres, State.MaxVolumetricFlowLitresPerSecond);
        double accepted = target.flowBudget.ReserveIngress(requestedLitres, target.State.MaxVolumetricFlowLitresPerSecond);
        // Gas fills the target only up to the source's current pressure, also capped by target
        // burst pressure and by 1 when the target leaks. For example, source pressure 2, target
        // capacity 50 and target volume 40 give 60 L of space.
        double ceiling = Math.Min(State.Pressure, target.State.BurstPressure);
        if (target.State.IsLeaking) ceiling = Math.Min(ceiling, 1.0);
        double receiverSpace = State.IsLiquid ? Math.Max(0, target.State.CapacityLitres - target.State.VolumeLitres) :
            Math.Max(0, target.State.CapacityLitres * ceiling - target.State.VolumeLitres);
        double moved = Math.Min(Math.Min(available, accepted), Math.Min(State.VolumeLitres, receiverSpace));
        flowBudget.RefundEgress(available - moved);
        target.flowBudget.RefundIngress(accepted - moved);
        // Any zero move, whatever its cause, is reported as FlowLimited.
        if (moved <= Epsilon)
            return PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.FlowLimited);

        target.State.TemperatureCelsius = PipeNetworkMath.WeightedTemperature(target.State.VolumeLitres,
            target.State.TemperatureCelsius, moved, State.TemperatureCelsius);
        target.State.VolumeLitres += moved;
        target.State.MediumCode ??= State.MediumCode;
        target.State.Phase = State.Phase;
        // Target feed pressure rises to the source's pressure.
        target.State.FeedPressure = Math.Max(target.State.FeedPressure, State.Pressure);
        State.VolumeLitres -= moved;
        if (State.VolumeLitres <= Epsilon) { State.VolumeLitres = 0; State.MediumCode = null; State.FeedPressure = 0; State.TemperatureCelsius = 20; }
        RecomputePressure(); target.RecomputePressure(); BroadcastUpdate(world); target.BroadcastUpdate(world);
        return new PipeTransferResult(requestedLitres, moved, PipeTransferRejection.None);
    }

    private void RefreshLimits(IBlockAccessor world)
    {
        if (topologyDirty)
        {
            // Only valid pipe nodes count. With none, capacity is 0, maximum flow is stored as 0,
            // and burst pressure stays infinite, meaning no burst.
            double capacity = 0, maximumFlow = double.PositiveInfinity, burst = double.PositiveInfinity;
            foreach (BlockPos position in Nodes)
            {
                if (world.GetBlock(position) is not BlockPipe pipe || !pipe.HasValidPipeProperties) continue;
                PipeNodeProperties properties = pipe.PipeProperties;
                capacity += properties.VolumeLitres;
                maximumFlow = Math.Min(maximumFlow, properties.MaxVolumetricFlowLitresPerGameHour);
                // Burst pressure is the lowest among pipes that can burst; TryBurst uses it to
                // find the pipe to break.
                if (properties.CanBurst) burst = Math.Min(burst, properties.BurstPressure);
            }
            State.CapacityLitres = capacity;
            State.MaxVolumetricFlowLitresPerGameHour = double.IsPositiveInfinity(maximumFlow) ? 0 : maximumFlow;
            State.BurstPressure = burst;
            RecomputePressure();
            topologyDirty = false;
        }
        // Recomputed on every call because calendar speed can change. Without a server world, the
        // flow limit is 0, which rejects every reserved transfer.
        var calendar = NetworkSystem?.ServerWorld?.Calendar;
        State.MaxVolumetricFlowLitresPerSecond = calendar is null ? 0 :
            PipeNetworkMath.LitresPerSecondFromGameHourRate(State.MaxVolumetricFlowLitresPerGameHour,
            calendar.SpeedOfTime, calendar.CalendarSpeedMul);
    }

    /// <summary>
    /// A static capacity sum over any node set, so split code can measure both the original and the
    /// fragment.
    /// </summary>
    private static double CalculateCapacity(IBlockAccessor world, IEnumerable<BlockPos> nodes)
    {
        double capacity = 0;
        foreach (BlockPos p in nodes) if (world.GetBlock(p) is BlockPipe pipe && pipe.HasValidPipeProperties)
            capacity += pipe.PipeProperties.VolumeLitres;
        return capacity;
    }

    private void RefreshOpenConnectors(IBlockAccessor world, BlockNetworkModSystem manager)
    {
        int openings = 0;
        foreach (BlockPos pos in Nodes)
        {
            if (world.GetBlock(pos) is not BlockPipe pipe) continue;
            // Each pipe's entity is told its open faces, and the total feeds leak volume.
            BlockFacing[] open = manager.GetOpenConnectorFaces(world, pos, pipe);
            openings += open.Length;
            if (world.GetBlockEntity(pos) is BlockEntityPipe entity) entity.OnOpenConnectorsChanged(open);
        }
        State.OpeningsCount = openings;
    }

    private void ApplyLeaks(double elapsedSeconds)
    {
        // Nothing leaks from an empty network.
        if (!State.IsLeaking || State.VolumeLitres <= Epsilon) return;
        double perOpening = Math.Min(State.IsLiquid ? LiquidLeakLitresPerSecondPerOpening : GasLeakLitresPerSecondPerOpening,
            State.VolumeLitres * LeakFractionPerSecondPerOpening);
        State.VolumeLitres = Math.Max(0, State.VolumeLitres - perOpening * State.OpeningsCount * Math.Max(0, elapsedSeconds));
        // Leaking gas also cools by 5 °C per second, down to a floor of 20.
        if (!State.IsLiquid) State.TemperatureCelsius = Math.Max(20, State.TemperatureCelsius - 5 * elapsedSeconds);
        // Emptying by leaks clears the medium and feed pressure but keeps the temperature.
        if (State.VolumeLitres <= Epsilon) { State.VolumeLitres = 0; State.MediumCode = null; State.FeedPressure = 0; }
    }

    private void RecomputePressure() => State.Pressure = PipeNetworkMath.ComputePressure(State);

    private bool TryBurst(IBlockAccessor world, double elapsedSeconds)
    {
        // An infinite burst pressure, or a pressure below it, resets the timer.
        if (double.IsPositiveInfinity(State.BurstPressure) || State.Pressure + Epsilon < State.BurstPressure) { overpressureSeconds = 0; return false; }
        overpressureSeconds += elapsedSeconds;
        if (overpressureSeconds < BurstDelaySeconds) return false;
        // The first node whose burst pressure matches the network minimum breaks. When none
        // matches, the timer keeps running and nothing breaks.
        BlockPos limitingNode = Nodes.FirstOrDefault(pos => world.GetBlock(pos) is BlockPipe pipe && pipe.PipeProperties.CanBurst &&
            PipeNetworkMath.NearlyEqual(pipe.PipeProperties.BurstPressure, State.BurstPressure, Epsilon));
        if (limitingNode is null) return false;
        overpressureSeconds = 0;
        world.BreakBlock(limitingNode, null);
        return true;
    }

    /// <summary>
    /// A null previous snapshot counts as different, so the first tick always broadcasts. Each
    /// field is compared with its own tolerance.
    /// </summary>
    private static bool SnapshotsEqual(PipeNetworkSnapshot? first, PipeNetworkSnapshot second) =>
        first != null && PipeNetworkMath.NearlyEqual(first.VolumeLitres, second.VolumeLitres, Epsilon) &&
        PipeNetworkMath.NearlyEqual(first.CapacityLitres, second.CapacityLitres, Epsilon) &&
        string.Equals(first.MediumCode, second.MediumCode, StringComparison.OrdinalIgnoreCase) &&
        first.Phase == second.Phase && PipeNetworkMath.NearlyEqual(first.TemperatureCelsius, second.TemperatureCelsius, 0.05) &&
        PipeNetworkMath.NearlyEqual(first.Pressure, second.Pressure, 0.001) &&
        PipeNetworkMath.NearlyEqual(first.VolumetricFlowLitresPerSecond, second.VolumetricFlowLitresPerSecond, 0.01) &&
        PipeNetworkMath.NearlyEqual(first.MaxVolumetricFlowLitresPerSecond, second.MaxVolumetricFlowLitresPerSecond, Epsilon) &&
        first.OpeningsCount == second.OpeningsCount;
}
