/*
 * Pipe network contracts. The service finds a port at a block position or inspects the network
 * there. A port inspects its own network, pushes a named medium in with a phase, temperature and
 * pressure limits, or draws a required medium out. Both transfer calls report their outcome as a
 * PipeTransferResult.
 */
#nullable enable
using System.Collections.Concurrent;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.Model;
using Vintagestory.GameContent;

namespace IndustrialStory.PipeNetwork.Contracts;

public interface IPipeNetworkService
{
    /// <summary>
    /// The nullable return means a position may have no port.
    /// </summary>
    IPipePort? FindPort(BlockPos position);
    PipeNetworkSnapshot Inspect(BlockPos position);
}

public interface IPipePort
{
    PipeNetworkSnapshot Inspect();
    PipeTransferResult TryProduce(
        string mediumCode,
        PipeMediumPhase phase,
        double requestedLitres,
        double temperatureCelsius,
        double feedPressure,
        double maximumOutputPressure = double.PositiveInfinity,
        double transferQuantumLitres = 0);
    PipeTransferResult TryConsume(string requiredMediumCode, double requestedLitres);
}
