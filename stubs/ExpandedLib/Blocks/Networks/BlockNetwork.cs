// Stand-in for the ExpandedLib mod (ExpandedLib.Blocks.Networks): written from the IndustrialStory mod's callers.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ExpandedLib.Blocks.Networks;

/// <summary>
/// One connected set of nodes of one network type, with a state of its own that the hooks merge, split and restore.
/// </summary>
public abstract class BlockNetwork
{
    protected BlockNetwork(BlockNetworkModSystem networkSystem) { NetworkSystem = networkSystem; }

    public BlockNetworkModSystem NetworkSystem { get; }
    public abstract string NetworkType { get; }
    public object State { get; protected set; }
    public HashSet<BlockPos> Nodes { get; } = new();
    public BlockPos RootPos => Nodes.FirstOrDefault();

    /// <summary>Takes back the state saved with the nodes when the network is rebuilt on load.</summary>
    public virtual void RestoreState(object state) => State = state;

    /// <summary>What each node's block entity receives on a broadcast.</summary>
    protected virtual object GetStatePayload() => State;

    public virtual bool CanMerge(BlockNetwork other, IBlockAccessor world) => true;

    /// <summary>Absorbs the state of a network whose nodes are joining this one.</summary>
    public virtual void OnMerge(BlockNetwork other, IBlockAccessor world) { }

    /// <summary>Takes this fragment's share of the state of the network it was split from.</summary>
    public virtual void OnSplitFragment(BlockNetwork original, IBlockAccessor world) => InheritStateFrom(original);

    /// <summary>Takes over the whole state of a network this one replaces.</summary>
    public virtual void InheritStateFrom(BlockNetwork source) => State = source.State;

    public virtual void OnTopologyChanged() { }

    protected virtual void OnBeforeBroadcast(IBlockAccessor blockAccessor) { }

    /// <summary>Called once a second on the server.</summary>
    public virtual void OnTick(IBlockAccessor world, float dt, BlockNetworkModSystem manager) { }

    /// <summary>Hands the state payload and the open connector faces to each node's block entity.</summary>
    public void BroadcastUpdate(IBlockAccessor world)
    {
        OnBeforeBroadcast(world);
        object payload = GetStatePayload();
        foreach (BlockPos pos in Nodes.ToList())
        {
            if (world.GetBlockEntity(pos) is not BlockEntityNetworkNode entity) continue;
            entity.OnNetworkUpdate(payload);
            if (world.GetBlock(pos) is BlockNetworkNode node) entity.OnOpenConnectorsChanged(NetworkSystem.GetOpenConnectorFaces(world, pos, node));
        }
    }
}
