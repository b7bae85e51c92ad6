using System.Collections.Generic;
using System.Linq;
using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory.PipeNetwork.Blocks
{
    /// <summary>
    /// A gas lamp on the shared pipe network. Its "state" variant is lit or unlit, its
    /// "position" variant says how it is mounted, and its "feed" variant records which
    /// lateral pipe feeds a standing lamp. The gas it burns is described by
    /// attributes.gasLamp on this block (see <see cref="GasLampProperties"/>).
    /// </summary>
    public class BlockGasLamp : Block, INetworkConnector
    {
        public const string LitState = "lit";
        public const string UnlitState = "unlit";

        /// <summary>Feed variant segment meaning "no lateral branch selected".</summary>
        public const string NoFeed = "x";

        public bool HasValidLampProperties { get; private set; }
        public GasLampProperties LampProperties { get; private set; } = GasLampProperties.Invalid;

        public bool IsLit => Variant["state"] == LitState;

        /// <summary>
        /// The faces the lamp takes gas from: the four horizontal sides when its position is
        /// "down", otherwise (including an unrecognised position) only the bottom face.
        /// </summary>
        public BlockFacing[] IntakeFaces
        {
            get
            {
                var mount = BlockFacing.FromCode(Variant["position"]);
                // A lamp whose position is "up" or unrecognised takes gas only from below.
                if (mount == null || mount == BlockFacing.UP) return [BlockFacing.DOWN];
                if (mount == BlockFacing.DOWN)
                    // Order matters: the selection pass keeps the first pipe it finds, so
                    // HORIZONTALS' own stable ordering (north, east, south, west) is the tie-break.
                    return BlockFacing.HORIZONTALS.ToArray();
                return [BlockFacing.DOWN];
            }
        }

        /// <summary>The face held against the wall: the one the body's position code points away from.</summary>
        public BlockFacing MountedOn => BlockFacing.FromCode(Variant["position"])?.Opposite;

        /// <summary>
        /// Whether a pipe on "<paramref name="face"/>" may serve this lamp. The face must be an
        /// intake face; a bracketed pipe must not sit on the mounted face and must be mounted on
        /// the same face as the lamp; a plain pipe serves only where no bracket is required.
        /// </summary>
        public bool AcceptsFrom(Block neighbour, BlockFacing face)
        {
            // Intake is checked first, so a pipe on a non-intake face is always refused, bracketed
            // or not.
            if (!AcceptsPipeOn(face)) return false;

            // For a lamp whose position is "down", MountedOn is UP, so a bracketed pipe on the
            // north face serves it only if that pipe's MountFace is also UP. For position "up",
            // the sole intake face DOWN equals MountedOn, so only a plain pipe can serve it.
            if (neighbour is BlockPipeBracketed bracket)
                return face != MountedOn && bracket.MountFace == MountedOn;

            return !RequiresBracketedOn(face);
        }

        /// <summary>
        /// Only the bottom face takes a plain pipe. Every lateral intake needs a bracketed one.
        /// </summary>
        public bool RequiresBracketedOn(BlockFacing face) => face != BlockFacing.DOWN;

        /// <summary>
        /// The face feeding this lamp, decoded from the feed variant segment, or null when no
        /// lateral branch currently feeds it.
        /// </summary>
        public BlockFacing? FeedFace
        {
            get
            {
                var feed = Variant["feed"];
                // An absent, empty or "x" segment all mean the lamp has no lateral feed.
                if (string.IsNullOrEmpty(feed) || feed == NoFeed) return null;
                return BlockFacing.FromFirstLetter(feed[0]);
            }
        }

        /// <summary>
        /// Re-selects the feed branch of a lamp whose position is "down" from its surroundings:
        /// the first intake face with a connecting pipe the lamp accepts wins, none means
        /// <see cref="NoFeed"/>. The block is exchanged in place only when the result changes.
        /// </summary>
        public void AlignFeed(IWorldAccessor world, BlockPos pos)
        {
            // This reads the block actually at pos rather than this instance, because after
            // placement the variant there can differ from the block that handled the call.
            if (world.BlockAccessor.GetBlock(pos) is not BlockGasLamp lamp) return;
            if (BlockFacing.FromCode(lamp.Variant["position"]) != BlockFacing.DOWN) return;

            var feed = NoFeed;
            foreach (var face in lamp.IntakeFaces)
            {
                if (world.BlockAccessor.GetBlock(pos.AddCopy(face)) is not BlockPipe lateral) continue;
                if (!lateral.HasConnectorAt(face.Opposite) || !lamp.AcceptsFrom(lateral, face)) continue;
                // The feed is stored as the face code's first letter, e.g. "north" becomes "n",
                // which is the form FeedFace decodes.
                feed = face.Code[..1];
                break;
            }

            // A lamp without a feed segment counts as NoFeed. It is left alone when no pipe is
            // found, so an unchanged result costs no block update.
            if (feed == (lamp.Variant["feed"] ?? NoFeed)) return;

            var withFeed = world.GetBlock(lamp.CodeWithVariant("feed", feed));
            // Nothing is exchanged if the requested variant is not registered or resolves to the
            // same block.
            if (withFeed == null || withFeed.BlockId == lamp.BlockId) return;
            // ExchangeBlock swaps the block id in place, so the lamp's block entity survives a
            // feed change.
            world.BlockAccessor.ExchangeBlock(withFeed.BlockId, pos);
            // This marks pos dirty so the new feed variant is resent and redrawn.
            world.BlockAccessor.MarkBlockDirty(pos);
        }

        public bool AcceptsPipeOn(BlockFacing face) => IntakeFaces.Contains(face);

        public string NetworkType => "industrialstory-pipe";

        public bool HasConnectorAt(BlockFacing face) => AcceptsPipeOn(face);

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // On failure, LampProperties stays GasLampProperties.Invalid and TryPlaceBlock refuses
            // every placement.
            HasValidLampProperties =
                GasLampProperties.TryFromBlock(this, api.Logger, out var lampProperties);
            LampProperties = lampProperties;
        }

        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack,
            BlockSelection blockSel, ref string failureCode)
        {
            // This check runs before the base placement, so an invalid lamp never reaches the
            // world.
            if (!HasValidLampProperties)
            {
                failureCode = "industrialstory-invalidgaslampattributes";
                return false;
            }

            if (!base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode))
                return false;

            // The feed is chosen only after the block exists, from pipes that are already
            // adjacent.
            AlignFeed(world, blockSel.Position);
            return true;
        }

        public override bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos,
            BlockFacing blockFace, Cuboidi? attachmentArea = null)
            => AcceptsPipeOn(blockFace) || base.CanAttachBlockAt(blockAccessor, block, pos, blockFace, attachmentArea);

        /// <summary>
        /// Every lamp drops exactly one stocked variant, whatever its state, position or feed, so
        /// all dropped lamps stack together.
        /// </summary>
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
            float dropQuantityMultiplier = 1f)
            => [new ItemStack(StockedVariant(world), 1)];

        public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
            => new(StockedVariant(world), 1);

        /// <summary>
        /// The placeable variant of this lamp: unlit, position "up" and no feed, or this block
        /// itself when that variant does not exist.
        /// </summary>
        private Block StockedVariant(IWorldAccessor world)
            => world.GetBlock(CodeWithVariants(new Dictionary<string, string>
            {
                ["state"] = UnlitState,
                ["position"] = "up",
                ["feed"] = NoFeed
            })) ?? this;

        public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neighbourPos)
        {
            base.OnNeighbourBlockChange(world, pos, neighbourPos);
            // Only the server updates feed and burn, so clients never exchange blocks themselves.
            if (world.Side != EnumAppSide.Server) return;

            // The feed is aligned before the burn update, so the update sees the lamp's current
            // feed variant.
            AlignFeed(world, pos);
            if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityGasLamp lamp)
                lamp.UpdateBurn(0.1f);
        }

        /// <summary>
        /// The same block with its other lighting state, keeping its other variants.
        /// </summary>
        public Block WithState(IWorldAccessor world, bool lit)
        {
            var state = lit ? LitState : UnlitState;
            // If the lamp is already in the requested state, it returns itself without a registry
            // lookup.
            return Variant["state"] == state ? this : world.GetBlock(CodeWithVariant("state", state));
        }
    }
}
