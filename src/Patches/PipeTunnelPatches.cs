/*
 * Harmony postfixes on BlockNetworkModSystem. The first appends PipeTunnel links to the connected
 * neighbours for any network type. The second, only for the "industrialstory-pipe" network,
 * removes the faces PipeTunnel reports as sealed from the open connector faces.
 */
#nullable enable
using System.Linq;
using ExpandedLib.Blocks.Networks;
using HarmonyLib;
using IndustrialStory.PipeNetwork;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.Patches;

internal static class PipeTunnelPatches
{
    [HarmonyPatch(typeof(BlockNetworkModSystem), "GetConnectedNeighbors")]
    public static class GetConnectedNeighborsPatch
    {
        public static void Postfix(IBlockAccessor world, BlockPos pos, string networkType, ref System.Collections.Generic.IEnumerable<BlockPos> __result)
            => __result = __result.Concat(PipeTunnel.GetLinks(world, pos, networkType));
    }

    [HarmonyPatch(typeof(BlockNetworkModSystem), "GetOpenConnectorFaces")]
    public static class GetOpenConnectorFacesPatch
    {
        public static void Postfix(IBlockAccessor world, BlockPos pos, BlockNetworkNode node, ref BlockFacing[] __result)
        {
            // An empty result is returned as it is, with no filtering or new array.
            if (__result.Length == 0 || node.NetworkType != "industrialstory-pipe")
                return;
            __result = __result.Where(face => !PipeTunnel.IsSealedFace(world, pos, face)).ToArray();
        }
    }
}
