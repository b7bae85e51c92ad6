// Stand-in for the Vintage Story API (Vintagestory.API.Common): blocks and block behaviors, written from the mod's callers.
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
        public int SelectionBoxIndex;
        public bool DidOffset;

        public BlockSelection Clone() => new BlockSelection { Position = Position?.Copy(), Face = Face, HitPosition = HitPosition?.Clone(), SelectionBoxIndex = SelectionBoxIndex, DidOffset = DidOffset };
    }

    public class EntitySelection
    {
    }

    public class BlockSounds
    {
        public AssetLocation Place;
    }

    public class BlockDropItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public NatFloat Quantity = NatFloat.One;
        public ItemStack ResolvedItemstack;

        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging, AssetLocation assetLoc)
        {
            CollectibleObject collectible = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
            if (collectible == null)
            {
                resolver.Logger.Warning("Failed resolving a blocks block drop or smeltedstack with code {0} in {1}", Code, sourceForErrorLogging);
                return false;
            }
            ResolvedItemstack = new ItemStack(collectible);
            return true;
        }

        public ItemStack GetNextItemStack(float dropQuantityMultiplier = 1)
        {
            if (ResolvedItemstack == null) return null;
            int quantity = (int)Math.Round(Quantity.nextFloat() * dropQuantityMultiplier);
            if (quantity <= 0) return null;
            ItemStack stack = ResolvedItemstack.Clone();
            stack.StackSize = quantity;
            return stack;
        }
    }

    public class Block : CollectibleObject
    {
        public int BlockId;
        public string EntityClass;
        public BlockEntityBehaviorType[] BlockEntityBehaviors = System.Array.Empty<BlockEntityBehaviorType>();
        public BlockBehavior[] BlockBehaviors = System.Array.Empty<BlockBehavior>();
        public CompositeShape Shape;
        public CompositeTexture FirstTextureInventory => TexturesInventory?.FirstOrDefault() ?? Textures.Values.FirstOrDefault();
        public BlockDropItemStack[] Drops = System.Array.Empty<BlockDropItemStack>();
        public BlockSounds Sounds = new BlockSounds();
        public byte[] LightHsv = new byte[3];
        public int Replaceable;
        public bool[] SideSolid = { true, true, true, true, true, true };
        public Cuboidf[] SelectionBoxes = { new Cuboidf(0, 0, 0, 1, 1, 1) };
        public Cuboidf[] CollisionBoxes = { new Cuboidf(0, 0, 0, 1, 1, 1) };

        public override int Id => BlockId;
        public override EnumItemClass ItemClass => EnumItemClass.Block;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            foreach (var behavior in BlockBehaviors) behavior.OnLoaded(api);
        }

        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            Block existing = world.BlockAccessor.GetBlock(blockSel.Position);
            // This stub checks only the existing block's Replaceable value and then the behaviors,
            // whereas the game's block also refuses placement on land the player may not build on
            // and where an entity is in the way.
            if (existing.Id != 0 && existing.Replaceable < 6000)
            {
                failureCode = "notreplaceable";
                return false;
            }
            foreach (var behavior in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                bool ok = behavior.CanPlaceBlock(world, byPlayer, blockSel, ref handling, ref failureCode);
                if (handling != EnumHandling.PassThrough && !ok) return false;
                if (handling == EnumHandling.PreventSubsequent) return true;
            }
            return true;
        }

        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            bool handledByBehavior = false;
            foreach (var behavior in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                bool ok = behavior.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref handling, ref failureCode);
                if (handling != EnumHandling.PassThrough) { handledByBehavior = true; if (!ok) return false; }
                if (handling == EnumHandling.PreventSubsequent) return ok;
            }
            return handledByBehavior || DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }

        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            world.BlockAccessor.SetBlock(BlockId, blockSel.Position, byItemStack);
            return true;
        }

        /// <summary>Spawns the block's entity, when it has one, then lets the behaviors act.</summary>
        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
        {
            if (EntityClass != null && world.BlockAccessor.GetBlockEntity(blockPos) == null)
            {
                world.BlockAccessor.SpawnBlockEntity(EntityClass, blockPos, byItemStack);
            }
            foreach (var behavior in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                behavior.OnBlockPlaced(world, blockPos, ref handling);
                if (handling == EnumHandling.PreventSubsequent) return;
            }
        }

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            bool result = false;
            foreach (var behavior in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                bool behaviorResult = behavior.OnBlockInteractStart(world, byPlayer, blockSel, ref handling);
                if (handling != EnumHandling.PassThrough) result = behaviorResult;
                if (handling == EnumHandling.PreventSubsequent) return result;
            }
            return result;
        }

        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;

        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }

        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            bool preventDefault = false;
            foreach (var behavior in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                behavior.OnBlockBroken(world, pos, byPlayer, ref handling);
                if (handling == EnumHandling.PreventDefault) preventDefault = true;
                if (handling == EnumHandling.PreventSubsequent) return;
            }
            if (preventDefault) return;

            // No break sound is played and no particles are spawned in this stub, unlike the
            // game's block, which plays its break sound when broken.
            world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            if (world.Side == EnumAppSide.Server && (byPlayer == null || byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative))
            {
                foreach (ItemStack drop in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? System.Array.Empty<ItemStack>())
                {
                    world.SpawnItemEntity(drop, pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }
            }
            world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (Drops == null || Drops.Length == 0) return new[] { new ItemStack(this) };
            var stacks = new List<ItemStack>();
            foreach (var drop in Drops)
            {
                ItemStack stack = drop.GetNextItemStack(dropQuantityMultiplier);
                if (stack != null) stacks.Add(stack);
            }
            return stacks.ToArray();
        }

        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            foreach (var behavior in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                behavior.OnBlockRemoved(world, pos, ref handling);
                if (handling == EnumHandling.PreventSubsequent) return;
            }
            world.BlockAccessor.RemoveBlockEntity(pos);
        }

        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
        {
            foreach (var behavior in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                behavior.OnNeighbourBlockChange(world, pos, neibpos, ref handling);
                if (handling == EnumHandling.PreventSubsequent) return;
            }
        }

        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => new ItemStack(this);

        public virtual bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null)
            => SideSolid[blockFace.Index];

        public virtual byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;

        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => SelectionBoxes;

        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;

        public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => GetHeldItemName(OnPickBlock(world, pos));

        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var sb = new StringBuilder();
            world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, sb);
            foreach (var behavior in BlockBehaviors) sb.Append(behavior.GetPlacedBlockInfo(world, pos, forPlayer));
            return sb.ToString().TrimEnd();
        }

        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            var list = new List<WorldInteraction>();
            foreach (var behavior in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                // Here handling is ignored, so PreventSubsequent does not stop the later behaviors
                // from adding their interactions, unlike the game's block, which stops there.
                var interactions = behavior.GetPlacedBlockInteractionHelp(world, selection, forPlayer, ref handling);
                if (interactions != null) list.AddRange(interactions);
            }
            return list.ToArray();
        }

        public virtual void OnJsonTesselation(ref MeshData sourceMesh, ref int[] lightRgbsByCorner, BlockPos pos, Block[] chunkExtBlocks, int extIndex3d) { }


        public virtual bool IsReplacableBy(Block block) => Replaceable >= 6000;

        /// <summary>The horizontal side of the selected block that faces the player, then UP if the player's eyes are above its middle, else DOWN.</summary>
        public static BlockFacing[] SuggestedHVOrientation(IPlayer byPlayer, BlockSelection blockSel)
        {
            var player = byPlayer.Entity.Pos;
            BlockPos pos = blockSel.Position;
            double dx = player.X - (pos.X + 0.5), dz = player.Z - (pos.Z + 0.5);
            return new[] { BlockFacing.HorizontalFromYaw((float)Math.Atan2(dx, dz)), player.Y + 1.6 > pos.Y + 0.5 ? BlockFacing.UP : BlockFacing.DOWN };
        }
    }

    public class BlockEntityBehaviorType
    {
        public string Name;
        public JsonObject properties;
    }

    /// <summary>A behavior of a block; as a collectible behavior it also takes part in the held block's interactions.</summary>
    public abstract class BlockBehavior : CollectibleBehavior
    {
        public Block block;

        protected BlockBehavior(Block block) : base(block) { this.block = block; }

        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode) => true;
        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode) => false;
        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ref EnumHandling handling) { }
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref EnumHandling handling) { }
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) { }
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos, ref EnumHandling handling) { }
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => "";
        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer, ref EnumHandling handling) => null;
    }
}
