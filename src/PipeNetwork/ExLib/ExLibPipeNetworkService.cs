/*
 * Connects the pipe-network contract to ExpandedLib's block network mod system. The network at a
 * position is looked up anew on every call and is used only if it is an IndustrialPipeNetwork.
 * Ports are thin handles that hold a position and pass produce, consume and inspect calls to
 * whichever network sits there at that moment.
 */
using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.Contracts;
using IndustrialStory.PipeNetwork.Model;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.ExLib;

public sealed class ExLibPipeNetworkService : IPipeNetworkService
{
    private readonly IWorldAccessor world;
    private readonly BlockNetworkModSystem networkSystem;

    public ExLibPipeNetworkService(IWorldAccessor world, BlockNetworkModSystem networkSystem)
    {
        this.world = world;
        this.networkSystem = networkSystem;
    }

    /// <summary>
    /// Returns null when no industrial network covers the position. The position is copied so that
    /// later changes to the caller's BlockPos do not move the port.
    /// </summary>
    public IPipePort FindPort(BlockPos position)
        => GetNetwork(position) is not null ? new PipePort(this, position.Copy()) : null;
    public PipeNetworkSnapshot Inspect(BlockPos position) => GetNetwork(position)?.Snapshot;
    /// <summary>
    /// The `as` cast turns a network of any other type into null, and callers treat that the same
    /// as no network.
    /// </summary>
    internal IndustrialPipeNetwork GetNetwork(BlockPos position)
        => networkSystem.GetNetworkAt(position) as IndustrialPipeNetwork;
    internal IBlockAccessor BlockAccessor => world.BlockAccessor;

    /// <summary>
    /// A port keeps only the service and a position. If the network at that position is gone,
    /// produce and consume reject the whole requested amount with NoNetwork.
    /// </summary>
    private sealed class PipePort(ExLibPipeNetworkService service, BlockPos position) : IPipePort
    {
        public PipeNetworkSnapshot Inspect() => service.Inspect(position);

        public PipeTransferResult TryProduce(string mediumCode, PipeMediumPhase phase, double requestedLitres,
            double temperatureCelsius, double feedPressure, double maximumOutputPressure = double.PositiveInfinity,
            double transferQuantumLitres = 0)
            => service.GetNetwork(position)?.TryProduce(service.BlockAccessor, mediumCode, phase,
                requestedLitres, temperatureCelsius, feedPressure, maximumOutputPressure, transferQuantumLitres) ??
               PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.NoNetwork);

        public PipeTransferResult TryConsume(string requiredMediumCode, double requestedLitres)
            => service.GetNetwork(position)?.TryConsume(service.BlockAccessor, requiredMediumCode, requestedLitres) ??
               PipeTransferResult.Reject(requestedLitres, PipeTransferRejection.NoNetwork);
    }
}
