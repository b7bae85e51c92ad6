// Stand-in for the Vintage Story game content (Vintagestory.GameContent): the anvil and the chisel, written from the mod's callers.
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    /// <summary>An anvil block: right-click lays the held work item on its entity, or takes it back with an empty hand.</summary>
    public class BlockAnvil : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
            => world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityAnvil anvil ? anvil.OnPlayerInteract(byPlayer) : base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    /// <summary>An anvil holding at most one work item.</summary>
    public class BlockEntityAnvil : BlockEntity
    {
        public ItemStack WorkItemStack;

        public bool OnPlayerInteract(IPlayer byPlayer)
        {
            ItemSlot hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (WorkItemStack == null && !hand.Empty) WorkItemStack = hand.TakeOut(1);
            else if (WorkItemStack != null && hand.Empty)
            {
                if (!byPlayer.InventoryManager.TryGiveItemstack(WorkItemStack)) Api.World.SpawnItemEntity(WorkItemStack, Pos.ToVec3d().Add(0.5, 1, 0.5));
                WorkItemStack = null;
            }
            else return false;
            hand.MarkDirty();
            MarkDirty(true);
            return true;
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            base.OnBlockBroken(byPlayer);
            if (WorkItemStack != null && Api.Side == EnumAppSide.Server) Api.World.SpawnItemEntity(WorkItemStack, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (WorkItemStack != null) tree.SetItemstack("workItemStack", WorkItemStack);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            WorkItemStack = tree.GetItemstack("workItemStack");
            WorkItemStack?.ResolveBlockOrItem(worldAccessForResolve);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            if (WorkItemStack != null) dsc.AppendLine(WorkItemStack.GetName());
        }
    }

    /// <summary>The chisel: its interactions are the collectible's own.</summary>
    public class ItemChisel : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
            => base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
    }
}
