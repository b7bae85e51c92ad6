// Stand-in for the Vintage Story API (Vintagestory.API.Common): block entities and their behaviors, written from the mod's callers.
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>The data and logic that lives at one block position.</summary>
    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = new List<BlockEntityBehavior>();
        protected List<long> TickHandlers = new List<long>();

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            Block ??= api.World.BlockAccessor.GetBlock(Pos);
            foreach (var behavior in Behaviors) behavior.Initialize(api, behavior.properties);
        }

        /// <summary>Creates the behaviors the block type names; the game calls this before Initialize.</summary>
        public virtual void CreateBehaviors(Block block, IWorldAccessor worldForResolve)
        {
            Block = block;
            foreach (var type in block.BlockEntityBehaviors)
            {
                BlockEntityBehavior behavior = worldForResolve.ClassRegistry.CreateBlockEntityBehavior(this, type.Name);
                behavior.properties = type.properties;
                Behaviors.Add(behavior);
            }
        }

        public T GetBehavior<T>() where T : class
        {
            foreach (var behavior in Behaviors) if (behavior is T match) return match;
            return null;
        }

        public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.World.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            TickHandlers.Add(id);
            return id;
        }

        public virtual void UnregisterGameTickListener(long listenerId)
        {
            Api.World.UnregisterGameTickListener(listenerId);
            TickHandlers.Remove(listenerId);
        }

        public virtual void UnregisterAllTickListeners()
        {
            foreach (long id in TickHandlers) Api?.World.UnregisterGameTickListener(id);
            TickHandlers.Clear();
        }

        public virtual void OnBlockPlaced(ItemStack byItemStack = null)
        {
            foreach (var behavior in Behaviors) behavior.OnBlockPlaced(byItemStack);
        }

        public virtual void OnBlockRemoved()
        {
            UnregisterAllTickListeners();
            foreach (var behavior in Behaviors) behavior.OnBlockRemoved();
        }

        public virtual void OnBlockBroken(IPlayer byPlayer = null)
        {
            foreach (var behavior in Behaviors) behavior.OnBlockBroken(byPlayer);
        }

        public virtual void OnBlockUnloaded()
        {
            UnregisterAllTickListeners();
            foreach (var behavior in Behaviors) behavior.OnBlockUnloaded();
        }

        public virtual void OnExchanged(Block block)
        {
            Block = block;
        }

        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X);
            tree.SetInt("posy", Pos.Y);
            tree.SetInt("posz", Pos.Z);
            if (Block != null) tree.SetString("blockCode", Block.Code.ToShortString());
            foreach (var behavior in Behaviors) behavior.ToTreeAttributes(tree);
        }

        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            // This stub keeps a position the entity already has. The game sets Pos from posx, posy
            // and posz on each call.
            Pos ??= new BlockPos(tree.GetInt("posx"), tree.GetInt("posy"), tree.GetInt("posz"));
            foreach (var behavior in Behaviors) behavior.FromTreeAttributes(tree, worldAccessForResolve);
        }

        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            foreach (var behavior in Behaviors) behavior.GetBlockInfo(forPlayer, dsc);
        }

        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
        {
            foreach (var behavior in Behaviors) behavior.OnReceivedClientPacket(fromPlayer, packetid, data);
        }

        public virtual void OnReceivedServerPacket(int packetid, byte[] data)
        {
            foreach (var behavior in Behaviors) behavior.OnReceivedServerPacket(packetid, data);
        }

        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            foreach (var behavior in Behaviors) if (behavior.OnTesselation(mesher, tessThreadTesselator)) return true;
            return false;
        }

        /// <summary>Sends this block entity's state to the clients (on the server); redraws it (on the client).</summary>
        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null)
        {
            if (Api == null) return;
            Api.World.BlockAccessor.MarkBlockEntityDirty(Pos);
            // This stub ignores skipPlayer. The game passes it on when it marks the block dirty,
            // so that player is not sent the redraw.
            if (redrawOnClient) Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }
    }

    public abstract class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public ICoreAPI Api;
        public JsonObject properties;

        protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }

        public BlockPos Pos => Blockentity.Pos;
        public Block Block => Blockentity.Block;

        public virtual void Initialize(ICoreAPI api, JsonObject properties) { Api = api; this.properties = properties; }
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void OnBlockRemoved() { }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        public virtual void OnBlockUnloaded() { }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
    }
}
