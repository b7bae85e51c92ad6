using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.Blocks
{
    /// <summary>
    /// One gasometer body, served by the shared pipe network. Pipes connect on every face but
    /// its top; its tunables come from <see cref="GasometerProperties"/>.
    /// </summary>
    public class BlockGasometer : Block, INetworkConnector
    {
        /// <summary>Rest gap of the bell's underside above the body, in blocks.</summary>
        public const float BellSeatOffsetBlocks = 0.0625f;

        /// <summary>Upward stroke of the bell from rest to its highest point, in blocks.</summary>
        public const float BellTravelBlocks = 0.8125f;

        /// <summary>Height of the bell's crown, in blocks.</summary>
        public const float BellCrownHeightBlocks = 1.125f;

        /// <summary>
        /// With the constants above, a fully raised bell's crown reaches 0.0625 + 0.8125 + 1.125 =
        /// 2 blocks above the body. This flag stays false until OnLoaded validates the attributes.
        /// </summary>
        public bool HasValidGasometerProperties { get; private set; }

        /// <summary>
        /// A pipe may serve the body on any face but its top.
        /// </summary>
        public static bool AcceptsPipeOn(BlockFacing face) => face != BlockFacing.UP;

        /// <summary>
        /// Every pipe-network block shares this type string, so they all join one network.
        /// </summary>
        public string NetworkType => "industrialstory-pipe";

        public bool HasConnectorAt(BlockFacing face) => AcceptsPipeOn(face);

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // The property is assigned on failure too, and then holds GasometerProperties.Invalid.
            HasValidGasometerProperties = GasometerProperties.TryFromBlock(this, api.Logger, out var gasometerProperties);
            GasometerProperties = gasometerProperties;
        }

        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack,
            BlockSelection blockSel, ref string failureCode)
        {
            // Invalid tunables stop placement before the base call, so no body is placed.
            if (!HasValidGasometerProperties)
            {
                failureCode = "industrialstory-invalidgasometerattributes";
                return false;
            }

            return base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
        }

        /// <summary>
        /// Pipes may attach on any face but the top. Other blocks fall back to the base attachment
        /// rule.
        /// </summary>
        public override bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos,
            BlockFacing blockFace, Cuboidi? attachmentArea = null)
            => AcceptsPipeOn(blockFace) || base.CanAttachBlockAt(blockAccessor, block, pos, blockFace, attachmentArea);

        public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neighbourPos)
        {
            base.OnNeighbourBlockChange(world, pos, neighbourPos);
            // Re-evaluate at once when a neighbour changes, rather than waiting for the next
            // block-entity tick.
            if (world.Side == EnumAppSide.Server
                && world.BlockAccessor.GetBlockEntity(pos) is BlockEntityGasometer body)
                body.UpdateExchange(0.1f);
        }

        /// <summary>
        /// The per-body tunables read from the block's attributes; invalid tunables make the
        /// block refuse placement.
        /// </summary>
        public GasometerProperties GasometerProperties { get; private set; } = GasometerProperties.Invalid;
    }
}
