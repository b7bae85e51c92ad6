/*
 * Resolves a medium code and puts a given volume of it into whatever sits at a position. A
 * gasometer block entity is checked first, then a pipe network found through the block network mod
 * system. Each path reports a success flag and a readable message, with the medium injected at a
 * fixed 20 °C. Medium codes are listed in ordinal order for display in error replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.BlockEntities;
using IndustrialStory.PipeNetwork.ExLib;
using IndustrialStory.PipeNetwork.Model;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork
{
    /// <summary>
    /// Pushes mediums straight into a gasometer or a pipe network, for debugging.
    /// </summary>
    public static class PipeGasInjection
    {
        /// <summary>Test volumes in litres.</summary>
        public static readonly double[] Volumes = new[] { 1.0, 10.0, 100.0 };

        /// <summary>
        /// Ordinal ordering gives the same list order regardless of culture.
        /// </summary>
        public static List<string> MediumCodes()
            => PipeNetworkSystem.MediumRegistry.All.Select(medium => medium.Code).OrderBy(code => code, StringComparer.Ordinal).ToList();

        public static bool TryResolveMedium(string input, out string mediumCode, out PipeMediumDefinition definition)
        {
            // Input containing a colon is taken as a full code; anything else gets the domain
            // prefix, so "steam" becomes "industrialstory:steam".
            mediumCode = input.Contains(':') ? input : "industrialstory:" + input;
            return PipeNetworkSystem.MediumRegistry.TryGet(mediumCode, out definition);
        }

        public static bool TryInject(ICoreAPI api, BlockPos pos, string mediumCode, double litres, out string message)
        {
            // The registry is checked again here, so callers that skip TryResolveMedium still get
            // an unknown-medium message.
            if (!PipeNetworkSystem.MediumRegistry.TryGet(mediumCode, out PipeMediumDefinition definition))
            {
                message = $"Unknown medium '{mediumCode}'";
                return false;
            }

            // A gasometer takes precedence, so a position holding one is never treated as part of
            // a network.
            if (api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityGasometer gasometer)
            {
                return TryInjectBell(gasometer, mediumCode, definition, litres, out message);
            }

            // Only an IndustrialPipeNetwork qualifies; any other network type at the position
            // falls through to the failure message.
            if (api.ModLoader.GetModSystem<BlockNetworkModSystem>(true).GetNetworkAt(pos) is IndustrialPipeNetwork network)
            {
                return TryInjectNetwork(api, network, mediumCode, litres, out message);
            }

            message = "That block is neither a gasometer nor part of a pipe network";
            return false;
        }

        private static bool TryInjectBell(BlockEntityGasometer gasometer, string mediumCode, PipeMediumDefinition definition, double litres, out string message)
        {
            // Liquids are refused before the gasometer is touched.
            if (definition.Phase != PipeMediumPhase.Gas)
            {
                message = $"A gasometer stores gas only, and {mediumCode} is a liquid";
                return false;
            }

            double accepted = gasometer.Fill(mediumCode, litres, temperatureCelsius: 20);
            // Fill returns the litres actually taken. Any positive amount counts as success, even
            // a partial one, and the reply reports the accepted amount rather than the amount
            // requested.
            if (accepted <= 0)
            {
                message = $"Bell rejected it: {gasometer.VolumeLitres:0.##} L of {gasometer.MediumCode ?? "nothing"} out of {gasometer.CapacityLitres:0.##} L";
                return false;
            }

            message = $"Stored {accepted:0.##} L of {mediumCode}; bell now {gasometer.VolumeLitres:0.##} / {gasometer.CapacityLitres:0.##} L";
            return true;
        }

        private static bool TryInjectNetwork(ICoreAPI api, IndustrialPipeNetwork network, string mediumCode, double litres, out string message)
        {
            PipeTransferResult result = network.FillForDebug(api.World.BlockAccessor, mediumCode, litres, temperatureCelsius: 20);
            PipeNetworkState state = network.State;

            // When nothing transfers, the reply shows the network's rejection reason along with
            // its current contents, or "nothing" when it holds no medium.
            if (result.TransferredLitres <= 0)
            {
                message = $"Network rejected it ({result.Rejection}): {state.VolumeLitres:0.##} / {state.CapacityLitres:0.##} L of {state.MediumCode ?? "nothing"}";
                return false;
            }

            message = $"Injected {result.TransferredLitres:0.##} L of {mediumCode}; network now {state.VolumeLitres:0.##} / {state.CapacityLitres:0.##} L at pressure {state.Pressure:0.##}";
            return true;
        }
    }
}
