// Stand-in for the ExpandedLib mod (ExpandedLib.Blocks.Networks): written from the IndustrialStory mod's callers.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ExpandedLib.Blocks.Networks;

/// <summary>
/// A block that is a node of a network. Its "orientation" variant names the faces it connects on (their first letters),
/// its "type" variant the set of orientations it may take. It joins its network when placed, leaves it when removed,
/// turns to meet its neighbours when they change, and turns with a wrench.
/// </summary>
public abstract class BlockNetworkNode : Block, IWrenchOrientable, INetworkConnector
{
    private Dictionary<string, string[]> variantOrientations;

    public abstract string NetworkType { get; }

    public virtual bool IsNetworkEndPoint => false;

    /// <summary>The orientations each type may take; by default those this block's variants offer.</summary>
    public virtual Dictionary<string, string[]> AllowedOrientations => variantOrientations ??= Variant["orientation"] == null ? new() : new()
    {
        [OrientationType] = api.World.SearchBlocks(CodeWithVariant("orientation", "*")).Select(b => b.Variant["orientation"]).ToArray(),
    };

    private string OrientationType => Variant["type"] ?? "";

    /// <summary>Connects on the faces its orientation names; without an orientation, on every face.</summary>
    public virtual bool HasConnectorAt(BlockFacing face) => Variant["orientation"] is not { } orientation || orientation.Contains(face.Code[0]);

    /// <summary>Whether a block that is no network connector still closes the connector on that face.</summary>
    public virtual bool IsValidNonNetworkConnection(Block block, BlockFacing face) => false;

    protected virtual string GetFallbackOrientation(string type) => Variant["orientation"];

    /// <summary>
    /// The best orientations of the type here: those connecting to the most neighbours that can connect back, with the
    /// fewest faces besides.
    /// </summary>
    protected virtual string[] ComputeValidOrientations(IBlockAccessor blockAccessor, BlockPos pos, string type, string currentOrientation)
    {
        if (!AllowedOrientations.TryGetValue(type, out string[] all) || all.Length == 0) return new[] { GetFallbackOrientation(type) };
        string wanted = string.Concat(BlockFacing.ALLFACES.Where(face => WantsConnection(blockAccessor, pos, face)).Select(face => face.Code[0]));
        int Score(string orientation) => wanted.Count(orientation.Contains) * 10 - orientation.Length;
        int best = all.Max(Score);
        return all.Where(orientation => Score(orientation) == best).ToArray();
    }

    private bool WantsConnection(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing face)
    {
        BlockPos near = pos.AddCopy(face);
        Block block = blockAccessor.GetBlock(near);
        if (!BlockNetworkModSystem.IsCompatibleNetworkBlockAt(blockAccessor, near, block, NetworkType)) return IsValidNonNetworkConnection(block, face);
        char back = face.Opposite.Code[0];
        return ((INetworkConnector)block).HasConnectorAt(blockAccessor, near, face.Opposite)
            || block is BlockNetworkNode node && node.AllowedOrientations.Values.Any(orientations => orientations.Any(o => o.Contains(back)));
    }

    /// <summary>Turns the block to a valid orientation when its current one no longer is.</summary>
    public virtual void RecalculateAndSyncOrientations(IWorldAccessor world, BlockPos pos)
    {
        string current = Variant["orientation"];
        if (current == null) return;
        string[] valid = ComputeValidOrientations(world.BlockAccessor, pos, OrientationType, current);
        if (valid.Length > 0 && !valid.Contains(current)) SetOrientation(world, pos, valid[0]);
    }

    protected virtual bool CanWrenchRotate(IWorldAccessor world, BlockPos pos)
        => AllowedOrientations.TryGetValue(OrientationType, out string[] all) && all.Length > 1;

    void IWrenchOrientable.Rotate(EntityAgent byEntity, BlockSelection blockSel, int dir)
    {
        if (!CanWrenchRotate(byEntity.World, blockSel.Position)) return;
        string[] all = AllowedOrientations[OrientationType];
        SetOrientation(byEntity.World, blockSel.Position, all[GameMath.Mod(Array.IndexOf(all, Variant["orientation"]) + dir, all.Length)]);
    }

    /// <summary>Exchanges the block for its variant of that orientation, taking the node out of its network and back in.</summary>
    private void SetOrientation(IWorldAccessor world, BlockPos pos, string orientation)
    {
        Block turned = world.GetBlock(CodeWithVariant("orientation", orientation));
        if (turned == null || turned.BlockId == BlockId) return;
        var system = world.Api.ModLoader.GetModSystem<BlockNetworkModSystem>();
        system.RemoveNode(world.BlockAccessor, pos, false);
        world.BlockAccessor.ExchangeBlock(turned.BlockId, pos);
        world.BlockAccessor.MarkBlockDirty(pos);
        system.AddNode(world.BlockAccessor, pos, NetworkType);
    }

    public override void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
    {
        base.OnBlockPlaced(world, blockPos, byItemStack);
        if (world.Side != EnumAppSide.Server) return;
        RecalculateAndSyncOrientations(world, blockPos);
        world.Api.ModLoader.GetModSystem<BlockNetworkModSystem>().AddNode(world.BlockAccessor, blockPos, NetworkType);
    }

    public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
    {
        world.Api.ModLoader.GetModSystem<BlockNetworkModSystem>()?.RemoveNode(world.BlockAccessor, pos);
        base.OnBlockRemoved(world, pos);
    }

    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
    {
        base.OnNeighbourBlockChange(world, pos, neibpos);
        if (world.Side == EnumAppSide.Server) RecalculateAndSyncOrientations(world, pos);
    }
}
