// Stand-in for the ExpandedLib mod (ExpandedLib.Blocks.Networks): written from the IndustrialStory mod's callers.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ExpandedLib.Blocks.Networks;

/// <summary>A block that nodes of a network of its type connect to, on the faces where it has a connector.</summary>
public interface INetworkConnector
{
    string NetworkType { get; }

    bool HasConnectorAt(BlockFacing face);

    string NetworkTypeAt(IBlockAccessor world, BlockPos pos) => NetworkType;

    bool HasConnectorAt(IBlockAccessor world, BlockPos pos, BlockFacing face) => HasConnectorAt(face);
}
