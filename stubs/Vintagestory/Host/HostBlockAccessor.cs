// Stand-in for the Vintage Story game's block accessor on one side: blocks by position, their block entities, neighbour updates.
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.Host
{
    public class HostBlockAccessor : IBlockAccessor
    {
        private readonly HostWorld world;
        private readonly Dictionary<BlockPos, int> blockIds = new();
        private readonly Dictionary<BlockPos, BlockEntity> blockEntities = new();

        public HostBlockAccessor(HostWorld world) { this.world = world; }

        public IEnumerable<BlockPos> Positions => blockIds.Keys;

        /// <summary>Set on the server: hears of every block change, to pass it on to the client.</summary>
        public Action<BlockPos, int, bool> OnBlockChanged;
        /// <summary>Set on the server: hears of every block entity marked dirty, to send it to the client.</summary>
        public Action<BlockPos> OnBlockEntityDirty;
        /// <summary>Set on the client: hears of every block marked for redrawing.</summary>
        public Action<BlockPos> OnBlockRedraw;

        public Block GetBlock(BlockPos pos) => world.GetBlock(GetBlockId(pos));
        public Block GetBlock(int blockId) => world.GetBlock(blockId);
        public Block GetBlock(AssetLocation code) => world.GetBlock(code);
        public int GetBlockId(BlockPos pos) => blockIds.TryGetValue(pos, out int id) ? id : 0;

        public BlockEntity GetBlockEntity(BlockPos position) => position != null && blockEntities.TryGetValue(position, out BlockEntity be) ? be : null;
        public T GetBlockEntity<T>(BlockPos position) where T : BlockEntity => GetBlockEntity(position) as T;

        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);

        /// <summary>Removes the old block (its OnBlockRemoved), sets the new one (its OnBlockPlaced spawns its entity) and tells the neighbours.</summary>
        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack)
        {
            pos = pos.Copy();
            Block oldBlock = GetBlock(pos);
            if (oldBlock.Id != 0) oldBlock.OnBlockRemoved(world, pos);
            RemoveBlockEntity(pos);

            if (blockId == 0) blockIds.Remove(pos);
            else blockIds[pos] = blockId;

            OnBlockChanged?.Invoke(pos, blockId, false);
            if (blockId != 0) GetBlock(blockId).OnBlockPlaced(world, pos, byItemstack);
            TriggerNeighbourBlockUpdate(pos);
        }

        /// <summary>Swaps the block at the position for another, keeping its block entity.</summary>
        public void ExchangeBlock(int blockId, BlockPos pos)
        {
            pos = pos.Copy();
            if (blockId == 0) blockIds.Remove(pos);
            else blockIds[pos] = blockId;
            GetBlockEntity(pos)?.OnExchanged(GetBlock(blockId));
            OnBlockChanged?.Invoke(pos, blockId, true);
            MarkBlockDirty(pos);
            TriggerNeighbourBlockUpdate(pos);
        }

        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            Block block = GetBlock(pos);
            if (block.Id == 0) return;
            block.OnBlockBroken(world, pos.Copy(), byPlayer, dropQuantityMultiplier);
        }

        public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null)
        {
            position = position.Copy();
            BlockEntity be = world.ClassRegistry.CreateBlockEntity(classname);
            be.Pos = position;
            be.CreateBehaviors(GetBlock(position), world);
            blockEntities[position] = be;
            be.Initialize(world.Api);
            if (world.Side == EnumAppSide.Server) be.OnBlockPlaced(byItemStack);
            MarkBlockEntityDirty(position);
        }

        /// <summary>Puts a block entity received from the server (client side), or one saved to disk, in place without its placement logic; a saved tree is read before Initialize.</summary>
        public BlockEntity LoadBlockEntity(string classname, BlockPos position, ITreeAttribute saved = null)
        {
            BlockEntity be = world.ClassRegistry.CreateBlockEntity(classname);
            be.Pos = position.Copy();
            be.CreateBehaviors(GetBlock(position), world);
            if (saved != null) be.FromTreeAttributes(saved, world);
            blockEntities[be.Pos] = be;
            be.Initialize(world.Api);
            return be;
        }

        /// <summary>Unloads the block entity and loads it from its saved tree (or the one given), as the game loads a chunk from disk.</summary>
        public BlockEntity ReloadBlockEntity(BlockPos position, ITreeAttribute saved = null)
        {
            BlockEntity old = GetBlockEntity(position);
            if (saved == null) old.ToTreeAttributes(saved = new TreeAttribute());
            old.OnBlockUnloaded();
            BlockEntity be = LoadBlockEntity(GetBlock(position).EntityClass, position, saved);
            MarkBlockEntityDirty(position);
            return be;
        }

        public void RemoveBlockEntity(BlockPos position)
        {
            if (!blockEntities.TryGetValue(position, out BlockEntity be)) return;
            blockEntities.Remove(position);
            be.OnBlockRemoved();
        }

        /// <summary>Sets a block directly, as the game does when it receives a chunk: no placement or removal logic.</summary>
        public void SetBlockRaw(int blockId, BlockPos pos)
        {
            if (blockId == 0) blockIds.Remove(pos.Copy());
            else blockIds[pos.Copy()] = blockId;
        }

        /// <summary>
        /// This stub ignores skipPlayer. In the game, the player it names is left out of the
        /// redraw.
        /// </summary>
        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null) => OnBlockRedraw?.Invoke(pos.Copy());

        public void MarkBlockEntityDirty(BlockPos pos) => OnBlockEntityDirty?.Invoke(pos.Copy());

        public void TriggerNeighbourBlockUpdate(BlockPos pos)
        {
            foreach (BlockFacing facing in BlockFacing.ALLFACES)
            {
                BlockPos neighbourPos = pos.AddCopy(facing);
                Block neighbour = GetBlock(neighbourPos);
                if (neighbour.Id != 0) neighbour.OnNeighbourBlockChange(world, neighbourPos, pos.Copy());
            }
        }

        /// <summary>Block light: the brightest light source's value less one per block of distance.</summary>
        public int GetLightLevel(BlockPos pos, EnumLightLevelType type)
            => Positions.Select(p => GetBlock(p).GetLightHsv(this, p)[2] - p.ManhattenDistance(pos)).Append(0).Max();

        /// <summary>
        /// Every corner gets full white here, whatever the position. The game computes these values
        /// from the light around the block.
        /// </summary>
        public int[] GetLightRGBs(BlockPos pos) => new[] { ColorUtil.WhiteArgb, ColorUtil.WhiteArgb, ColorUtil.WhiteArgb, ColorUtil.WhiteArgb };

        /// <summary>
        /// This stub always returns a new empty chunk and never null. The game returns the loaded
        /// chunk, or null where none is loaded.
        /// </summary>
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => new Chunk();

        private sealed class Chunk : IWorldChunk
        {
        }
    }
}
