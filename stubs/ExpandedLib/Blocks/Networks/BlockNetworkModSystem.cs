// Stand-in for the ExpandedLib mod (ExpandedLib.Blocks.Networks): written from the IndustrialStory mod's callers.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ExpandedLib.Blocks.Networks;

/// <summary>
/// Keeps the networks of the server: nodes join, merge and split them as they are added and removed, and every
/// network ticks once a second. Network types are registered by name with a factory.
/// </summary>
public class BlockNetworkModSystem : ModSystem
{
    private readonly Dictionary<string, Func<BlockNetwork>> factories = new();
    private readonly Dictionary<BlockPos, BlockNetwork> networkAt = new();
    private readonly HashSet<BlockNetwork> networks = new();
    private readonly List<BlockEntityNetworkNode> loadedNodes = new();
    private ICoreAPI api;

    public IServerWorldAccessor ServerWorld { get; private set; }

    public override void Start(ICoreAPI api) => this.api = api;

    public override void StartServerSide(ICoreServerAPI api)
    {
        ServerWorld = api.World;
        api.World.RegisterGameTickListener(OnServerTick, 1000);
    }

    public void RegisterNetworkType(string networkType, Func<BlockNetwork> factory) => factories[networkType] = factory;

    public BlockNetwork GetNetworkAt(BlockPos pos) => networkAt.GetValueOrDefault(pos);

    /// <summary>Makes the block at the position a node: it joins the networks it connects to, merging those that may merge.</summary>
    public BlockNetwork AddNode(IBlockAccessor world, BlockPos pos, string networkType, bool broadcast = true)
    {
        if (api?.Side != EnumAppSide.Server || !factories.ContainsKey(networkType) || networkAt.ContainsKey(pos)) return GetNetworkAt(pos);
        List<BlockNetwork> joined = GetConnectedNeighbors(world, pos, networkType).Select(GetNetworkAt)
            .Where(n => n?.NetworkType == networkType).Distinct().OrderByDescending(n => n.Nodes.Count).ToList();
        BlockNetwork network = joined.FirstOrDefault() ?? Create(networkType);
        Attach(network, pos.Copy());
        foreach (BlockNetwork other in joined.Skip(1))
        {
            if (!network.CanMerge(other, world) || !other.CanMerge(network, world)) continue;
            network.OnMerge(other, world);
            foreach (BlockPos node in other.Nodes) Attach(network, node);
            networks.Remove(other);
        }
        network.OnTopologyChanged();
        if (broadcast) network.BroadcastUpdate(world);
        return network;
    }

    /// <summary>
    /// Takes the node out of its network. The remaining nodes are rebuilt into connected fragments: a single one inherits
    /// the whole state, several each take their share of it.
    /// </summary>
    public void RemoveNode(IBlockAccessor world, BlockPos pos, bool broadcast = true)
    {
        if (api?.Side != EnumAppSide.Server || !networkAt.Remove(pos, out BlockNetwork original)) return;
        original.Nodes.Remove(pos);
        networks.Remove(original);
        var rest = new HashSet<BlockPos>(original.Nodes);
        var fragments = new List<BlockNetwork>();
        while (rest.Count > 0)
        {
            BlockNetwork fragment = Create(original.NetworkType);
            var queue = new Queue<BlockPos>();
            queue.Enqueue(rest.First());
            rest.Remove(queue.Peek());
            while (queue.TryDequeue(out BlockPos node))
            {
                Attach(fragment, node);
                foreach (BlockPos next in GetConnectedNeighbors(world, node, original.NetworkType)) if (rest.Remove(next)) queue.Enqueue(next);
            }
            fragments.Add(fragment);
        }
        foreach (BlockNetwork fragment in fragments)
        {
            if (fragments.Count == 1) fragment.InheritStateFrom(original);
            else fragment.OnSplitFragment(original, world);
            fragment.OnTopologyChanged();
            if (broadcast) fragment.BroadcastUpdate(world);
        }
    }

    /// <summary>The positions next to a node that join it: both sides have a connector of the network type on the shared face.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerable<BlockPos> GetConnectedNeighbors(IBlockAccessor world, BlockPos pos, string networkType)
    {
        var neighbours = new List<BlockPos>();
        Block block = world.GetBlock(pos);
        if (!IsCompatibleNetworkBlockAt(world, pos, block, networkType)) return neighbours;
        foreach (BlockFacing face in BlockFacing.ALLFACES)
        {
            if (((INetworkConnector)block).HasConnectorAt(world, pos, face) && Joins(world, pos.AddCopy(face), face.Opposite, networkType)) neighbours.Add(pos.AddCopy(face));
        }
        return neighbours;
    }

    /// <summary>The faces where the node has a connector with nothing to join.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BlockFacing[] GetOpenConnectorFaces(IBlockAccessor world, BlockPos pos, BlockNetworkNode node)
    {
        return BlockFacing.ALLFACES.Where(face => ((INetworkConnector)node).HasConnectorAt(world, pos, face)
            && !Joins(world, pos.AddCopy(face), face.Opposite, node.NetworkType)
            && !node.IsValidNonNetworkConnection(world.GetBlock(pos.AddCopy(face)), face)).ToArray();
    }

    public static bool IsCompatibleNetworkBlockAt(IBlockAccessor blockAccessor, BlockPos pos, Block block, string networkType)
        => block is INetworkConnector connector && connector.NetworkTypeAt(blockAccessor, pos) == networkType;

    /// <summary>The face a side code names: a face code or its first letter.</summary>
    public static BlockFacing SideToFace(string side) => BlockFacing.FromCode(side) ?? BlockFacing.FromFirstLetter(side);

    /// <summary>A node's block entity came into the world; loaded nodes are added together, and their networks get the saved state back.</summary>
    internal void OnNodeLoaded(BlockEntityNetworkNode entity)
    {
        if (loadedNodes.Count == 0) api.World.RegisterCallback(_ => RebuildLoaded(), 0);
        loadedNodes.Add(entity);
    }

    private void RebuildLoaded()
    {
        IBlockAccessor world = api.World.BlockAccessor;
        List<BlockEntityNetworkNode> entities = loadedNodes.Where(e => world.GetBlockEntity(e.Pos) == e).ToList();
        loadedNodes.Clear();
        foreach (BlockEntityNetworkNode entity in entities) AddNode(world, entity.Pos, entity.NetworkType, false);
        var restored = new HashSet<BlockNetwork>();
        foreach (BlockEntityNetworkNode entity in entities)
        {
            if (entity.SavedState is { } saved && GetNetworkAt(entity.Pos) is { } network && restored.Add(network)) network.RestoreState(saved);
        }
        foreach (BlockNetwork network in restored) network.BroadcastUpdate(world);
    }

    private static bool Joins(IBlockAccessor world, BlockPos pos, BlockFacing face, string networkType)
    {
        Block block = world.GetBlock(pos);
        return IsCompatibleNetworkBlockAt(world, pos, block, networkType) && ((INetworkConnector)block).HasConnectorAt(world, pos, face);
    }

    private BlockNetwork Create(string networkType)
    {
        BlockNetwork network = factories[networkType]();
        networks.Add(network);
        return network;
    }

    private void Attach(BlockNetwork network, BlockPos pos)
    {
        network.Nodes.Add(pos);
        networkAt[pos] = network;
    }

    private void OnServerTick(float dt)
    {
        foreach (BlockNetwork network in networks.ToList())
        {
            if (networks.Contains(network)) network.OnTick(ServerWorld.BlockAccessor, dt, this);
        }
    }
}
