using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.Blocks;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork;

/// Resolver for linked pipe tunnels.
///
/// A tunnel is two IndustrialPipe nodes that point AT each other with
/// one block between them, [A][ ][B]. The block between them must not
/// be a pipe connector facing back, and the two nodes are linked to
/// each other across it.
///
/// A node whose connection is broken takes part in no tunnel link.
public static class PipeTunnel
{
    /// The linked partner of <paramref name="pos"/> for a IndustrialPipe node,
    /// or null. Valid only for nodes that point at each other — a node
    /// pointing at anything else has no partner.
    public static bool TryGetPartner(IBlockAccessor world, BlockPos pos, out BlockPos? partner)
    {
        partner = null;
        // Only nodes with a TunnelFacing can have a partner.
        if (world.GetBlock(pos) is not BlockPipe { TunnelFacing: { } towards }) return false;
        if (IsConnectionBroken(world, pos)) return false;

        var step = pos.AddCopy(towards);
        // The middle block may be anything except a pipe connector facing back at pos.
        if (IsPipeConnectorAt(world, step, towards.Opposite)) return false;
        var far = step.AddCopy(towards);
        // The assignment is always true. It sets partner only after both checks pass, so a failed
        // lookup leaves partner null.
        return ReachesBack(world, far, towards.Opposite)
            && !IsConnectionBroken(world, far)
            && ((partner = far) != null || true);
    }

    /// True when the pipe/bracket at <paramref name="pos"/> has a
    /// network connector facing <paramref name="towards"/>.
    private static bool ReachesBack(IBlockAccessor world, BlockPos pos, BlockFacing towards)
    {
        // A bracketed node reaches back only through its mount face, and never when it is a
        // network end point.
        if (world.GetBlock(pos) is BlockPipeBracketed node)
            return !node.IsNetworkEndPoint && node.MountFace == towards;

        return IsPipeConnectorAt(world, pos, towards);
    }

    /// The feed partner of <paramref name="lampPos"/> for a IndustrialGasLamp,
    /// or null.
    ///
    /// The feed is the IndustrialPipe two blocks along the lamp's mount
    /// facing, whose TunnelFacing points back at the lamp. The block in
    /// between must not be a pipe.
    public static bool TryGetLampFeed(IBlockAccessor world, BlockPos lampPos, out BlockPos? feed)
    {
        feed = null;
        if (world.GetBlock(lampPos) is not BlockGasLamp { MountedOn: { } towards }) return false;

        var step = lampPos.AddCopy(towards);
        // Stricter than a tunnel: any pipe block in the middle, whatever its connectors, blocks
        // the feed.
        if (world.GetBlock(step) is BlockPipe) return false;
        var far = step.AddCopy(towards);
        if (world.GetBlock(far) is not BlockPipe { TunnelFacing: { } partnerFacing })
            return false;
        // The far pipe must point exactly back at the lamp.
        if (partnerFacing != towards.Opposite) return false;
        if (IsConnectionBroken(world, far)) return false;

        feed = far;
        return true;
    }

    /// Yields every link partner of a node: its head-to-head tunnel
    /// partner (if any) and the far node of every tunnel pointing
    /// into one of its faces.
    public static IEnumerable<BlockPos> GetLinks(IBlockAccessor world, BlockPos pos, string networkType)
    {
        // Tunnels link only the industrial pipe network type.
        if (networkType != "industrialstory-pipe") yield break;
        if (world.GetBlock(pos) is not BlockPipe { IsNetworkEndPoint: false } node) yield break;
        if (IsConnectionBroken(world, pos)) yield break;

        if (TryGetPartner(world, pos, out var partner))
            yield return partner!;

        foreach (var face in BlockFacing.ALLFACES)
        {
            // A bracketed node looks only along its mount face; other nodes look along each face
            // that has a connector.
            if (node is BlockPipeBracketed bracketed
                ? bracketed.MountFace != face
                : !node.HasConnectorAt(face))
                continue;

            var far = pos.AddCopy(face).AddCopy(face);
            // Yields the far node only when its own partner lookup resolves back to pos, so links
            // come out the same from both ends.
            if (world.GetBlock(far) is BlockPipe other
                && other.TunnelFacing == face.Opposite
                && TryGetPartner(world, far, out var otherPartner)
                && otherPartner!.Equals(pos))
                yield return far;
        }
    }

    /// True when the face is taken by a tunnel link or a lamp feed.
    public static bool IsSealedFace(IBlockAccessor world, BlockPos pos, BlockFacing face)
    {
        // The node's own tunnel face is sealed when it has a partner or feeds a lamp two blocks
        // along that face.
        if (world.GetBlock(pos) is BlockPipe { TunnelFacing: { } tunnelFace } && tunnelFace == face)
        {
            if (TryGetPartner(world, pos, out _)) return true;
            var lampStep = pos.AddCopy(face).AddCopy(face);
            if (TryGetLampFeed(world, lampStep, out var lampSource) && lampSource!.Equals(pos)) return true;
        }

        // Also sealed when a pipe two blocks away tunnels into this face and resolves back to pos.
        var pipeStep = pos.AddCopy(face).AddCopy(face);
        return world.GetBlock(pipeStep) is BlockPipe { TunnelFacing: { } farFacing }
            && farFacing == face.Opposite
            && TryGetPartner(world, pipeStep, out var farPartner)
            && farPartner!.Equals(pos);
    }

    private static bool IsPipeConnectorAt(IBlockAccessor world, BlockPos pos, BlockFacing face)
    {
        // The casts call the world-aware INetworkConnector overloads rather than the block's own
        // HasConnectorAt.
        return world.GetBlock(pos) is BlockPipe { IsNetworkEndPoint: false } pipe
            && ((INetworkConnector)pipe).NetworkTypeAt(world, pos) == "industrialstory-pipe"
            && ((INetworkConnector)pipe).HasConnectorAt(world, pos, face);
    }

    /// <summary>
    /// Only a BlockEntityNetworkNode can report a broken connection; any other position counts as
    /// connected.
    /// </summary>
    private static bool IsConnectionBroken(IBlockAccessor world, BlockPos pos)
        => world.GetBlockEntity(pos) is BlockEntityNetworkNode node
            && node.IsConnectionBroken();
}
