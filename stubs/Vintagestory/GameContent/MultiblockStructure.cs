// Stand-in for the Vintage Story game (Vintagestory.Common.Collectible.Block): multiblock structures as block attributes describe them, written from the mod's callers.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Vintagestory.Common.Collectible.Block
{
    using Block = Vintagestory.API.Common.Block;

    public delegate void PositionMismatchDelegate(Block haveBlock, AssetLocation wantLoc);

    /// <summary>One place of a structure: its offset from the centre and the number of the block wanted there.</summary>
    public class BlockOffsetAndNumber
    {
        public int X, Y, Z, W;
    }

    /// <summary>
    /// The blocks a structure needs around its centre: blockNumbers names each wanted block code (wildcards allowed) by a
    /// number, offsets place the numbers. <see cref="InitForUse"/> turns the offsets to the structure's facing.
    /// </summary>
    public class MultiblockStructure
    {
        public Dictionary<AssetLocation, int> BlockNumbers = new();
        public List<BlockOffsetAndNumber> Offsets = new();
        /// <summary>The positions last shown as incomplete (nothing is drawn).</summary>
        public List<BlockPos> HighlightedPositions = new();
        private List<BlockOffsetAndNumber> turned;
        private Dictionary<int, AssetLocation> codesByNumber;

        /// <summary>Turns the offsets by the given degrees (0, 90, 180 or 270) about the vertical axis.</summary>
        public void InitForUse(float rotateYDeg)
        {
            codesByNumber = BlockNumbers.ToDictionary(p => p.Value, p => p.Key);
            int turns = ((int)Math.Round(rotateYDeg / 90) % 4 + 4) % 4;
            turned = Offsets.Select(o =>
            {
                int x = o.X, z = o.Z;
                for (int i = 0; i < turns; i++) (x, z) = (z, -x);
                return new BlockOffsetAndNumber { X = x, Y = o.Y, Z = z, W = o.W };
            }).ToList();
        }

        /// <summary>How many places around the centre hold another block than wanted; each such place is told to onMismatch.</summary>
        public int InCompleteBlockCount(IWorldAccessor world, BlockPos centerPos, PositionMismatchDelegate onMismatch = null)
            => IncompletePositions(world, centerPos, onMismatch).Count;

        /// <summary>Calls onBlock for each place that holds its wanted block.</summary>
        public void WalkMatchingBlocks(IWorldAccessor world, BlockPos centerPos, Action<Block, BlockPos> onBlock)
        {
            foreach (var (pos, have, _, matches) in Places(world, centerPos)) if (matches) onBlock(have, pos);
        }

        private List<BlockPos> IncompletePositions(IWorldAccessor world, BlockPos centerPos, PositionMismatchDelegate onMismatch)
        {
            var incomplete = new List<BlockPos>();
            foreach (var (pos, have, want, matches) in Places(world, centerPos))
            {
                if (matches) continue;
                incomplete.Add(pos);
                onMismatch?.Invoke(have, want);
            }
            return incomplete;
        }

        private IEnumerable<(BlockPos pos, Block have, AssetLocation want, bool matches)> Places(IWorldAccessor world, BlockPos centerPos)
        {
            if (turned == null) InitForUse(0);
            foreach (BlockOffsetAndNumber offset in turned)
            {
                BlockPos pos = centerPos.AddCopy(offset.X, offset.Y, offset.Z);
                Block have = world.BlockAccessor.GetBlock(pos);
                AssetLocation want = codesByNumber.GetValueOrDefault(offset.W);
                yield return (pos, have, want, want != null && WildcardUtil.Match(want, have.Code));
            }
        }

        /// <summary>
        /// This stub only stores the incomplete positions, and world and player are ignored. The
        /// game highlights those blocks for the given player.
        /// </summary>
        public void HighlightIncompleteParts(IWorldAccessor world, IPlayer player, BlockPos centerPos)
            => HighlightedPositions = IncompletePositions(world, centerPos, null);

        public void ClearHighlights(IWorldAccessor world, IPlayer player) => HighlightedPositions.Clear();
    }
}
