/*
 * Turns ore into fluid on top of a small smelter, at four ore per litre. It runs only while the
 * smelter below burns, a chimney sits above, and a liquid container with room stands beside the
 * base. Server ticks add elapsed in-game hours to distillProgress, and each full hour pours one
 * batch into a jug that FindJugSlot locates in ground storage. When the ore runs out, the
 * smelter's fire is put out. On the client the same tick listener drives the fill and glow
 * renderer and the smoke particles, and the looping fire sound follows the smelter's burning
 * state.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    public class BlockEntityDistillationSmelter : BlockEntity
    {
        #region Particles

        /// <summary>
        /// One particle template shared by every instance. EmitParticles rewrites its position just
        /// before each spawn.
        /// </summary>
        private static SimpleParticleProperties smoke;
        static BlockEntityDistillationSmelter()
        {
            smoke = new SimpleParticleProperties(
                1, 1,
                ColorUtil.ToRgba(128, 110, 110, 110),
                new Vec3d(), new Vec3d(),
                new Vec3f(-0.2f, 0.3f, -0.2f),
                new Vec3f(0.2f, 0.3f, 0.2f),
                2f,
                0f,
                0.5f,
                1f,
                EnumParticleModel.Quad
            );
            smoke.SelfPropelled = true;
            smoke.OpacityEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -255);
            smoke.SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, 2);
        }

        #endregion

        private ILoadedSound? ambientSound;
        private OreCoalMixRenderer? renderer;

        public const int OreCapacity = 24;
        public const int OrePerLitre = 4;

        internal InventoryGeneric inventory;
        public float distillProgress = 0;
        /// <summary>
        /// Calendar hours at the last server tick. Each tick subtracts it from the current time to
        /// get in-game time elapsed.
        /// </summary>
        private double lastTickTotalHours = 0;

        public ItemSlot OreSlot => inventory[0];
        public ItemStack? OreStack => OreSlot?.Itemstack;
        /// <summary>
        /// Fuel rounds up per started litre. For example, 9 ore needs (9 + 3) / 4 = 3 fuel.
        /// </summary>
        public int RequiredFuel => (OreSlot.StackSize + OrePerLitre - 1) / OrePerLitre;

        private BlockFacing? ownFacing;

        private SmallSmelterRecipeRegistry? DistillationRecipeRegistry =>
            Api.ModLoader.GetModSystem<IndustrialStoryModSystem>(true)?.DistillationRecipeRegistry;

        public BlockEntityDistillationSmelter()
        {
            inventory = new InventoryGeneric(1, "distillationsmelter-1", null, null);
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            inventory.LateInitialize("distillationsmelter-1", api);
            RegisterGameTickListener(OnGameTick, 100);
            // The facing comes from the last part of the block's code, and GetJugPos depends on it
            // being set.
            ownFacing = BlockFacing.FromCode(api.World.BlockAccessor.GetBlock(Pos).LastCodePart());
            // Starting from the current time keeps the first tick from counting every hour since
            // the world began as progress.
            lastTickTotalHours = api.World.Calendar.TotalHours;

            if (api.Side == EnumAppSide.Client)
            {
                var capi = (ICoreClientAPI)api;
                capi.Event.RegisterRenderer(renderer = new OreCoalMixRenderer(Pos, capi), EnumRenderStage.Opaque, "distillationsmelter");
                UpdateRenderer();
            }

            updateSoundState();
        }

        private void UpdateRenderer()
        {
            if (renderer == null) return;

            // The fill level scales with ore from 0 to 8. For example, 12 ore gives 8 * 12 / 24 =
            // 4.
            renderer.SetFillLevel(MathF.Min(14f, 8f * OreSlot.StackSize / OreCapacity));

            var smelter = GetSmelterBelow();
            bool lit = smelter?.IsBurning == true;
            float temp = smelter?.furnaceTemperature ?? 20f;
            // The glow is a quarter of the temperature, capped at 250. For example, 600°C gives
            // 150, and an unlit smelter gives 0.
            renderer.glowLevel = lit ? (int)Math.Min(250f, temp / 4f) : 0;
        }

        private BlockEntitySmallSmelter? GetSmelterBelow()
        {
            if (Api?.World?.BlockAccessor == null) return null;
            return Api.World.BlockAccessor.GetBlockEntity(Pos.DownCopy()) as BlockEntitySmallSmelter;
        }

        public bool IsStructureValid()
        {
            var below = Api.World.BlockAccessor.GetBlock(Pos.DownCopy());
            var above = Api.World.BlockAccessor.GetBlock(Pos.UpCopy());

            // Checks block code paths only: the block below must start with "smallsmelter" and the
            // block above must contain "brickfurnacechimney".
            return below.Code.Path.StartsWith("smallsmelter")
                && above.Code.Path.Contains("brickfurnacechimney");
        }

        public BlockPos GetJugPos()
        {
            // One block down and one step clockwise from the facing, which puts it beside the
            // smelter base.
            return Pos.DownCopy().AddCopy(ownFacing!.GetCW());
        }

        /// <summary>
        /// Returns the first liquid container that is empty or holds the requested fluid and has
        /// room for litres. The groundStorage output is set whenever a ground storage entity is
        /// there, even if no slot fits. GetBlockInfo uses that to tell "jug full" apart from "no
        /// jug".
        /// </summary>
        public ItemSlot? FindJugSlot(float litres, string? fluidCode, out BlockEntityGroundStorage? groundStorage)
        {
            groundStorage = Api.World.BlockAccessor.GetBlockEntity(GetJugPos()) as BlockEntityGroundStorage;
            if (groundStorage == null) return null;

            for (int i = 0; i < groundStorage.Inventory.Count; i++)
            {
                var slot = groundStorage.Inventory[i];
                if (slot.Itemstack?.Collectible is not BlockLiquidContainerBase container) continue;

                var current = container.GetContent(slot.Itemstack);
                // If fluidCode is null, any container with room matches, whatever it already
                // holds.
                if (current != null && fluidCode != null && !current.Collectible.Code.Equals(new AssetLocation(fluidCode))) continue;

                // The 0.001 tolerance absorbs float rounding, for example 0.25 L free against a
                // 0.25 L batch.
                if (container.CapacityLitres - container.GetCurrentLitres(slot.Itemstack) + 0.001f >= litres)
                {
                    return slot;
                }
            }
            return null;
        }

        /// <summary>
        /// Litres the next batch yields. A full batch of 4 ore gives 1 L, and a remainder of 3 ore
        /// gives 0.75 L.
        /// </summary>
        public float NextBatchLitres => MathF.Min(OrePerLitre, OreSlot.StackSize) / (float)OrePerLitre;

        /// <summary>
        /// Checks ore, fuel count and jug room only. Temperature and structure are checked
        /// separately in OnGameTick.
        /// </summary>
        public bool CanBeginDistilling(int fuelCount)
        {
            if (OreSlot.StackSize <= 0) return false;
            if (fuelCount < RequiredFuel) return false;

            var recipe = DistillationRecipeRegistry?.GetMatchingRecipe(OreStack);
            return FindJugSlot(NextBatchLitres, recipe?.OutputFluidCode, out _) != null;
        }

        private void OnGameTick(float dt)
        {
            // Client ticks only refresh visuals. All state changes happen on the server.
            if (Api.Side == EnumAppSide.Client)
            {
                UpdateRenderer();
                var smelter = GetSmelterBelow();
                if (smelter != null && smelter.IsBurning)
                {
                    EmitParticles();
                }
                return;
            }

            bool dirty = false;

            // Progress gains the in-game hours since the last tick, so one batch completes per
            // in-game hour.
            double hoursPassed = Api.World.Calendar.TotalHours - lastTickTotalHours;
            lastTickTotalHours = Api.World.Calendar.TotalHours;

            var smelterBelow = GetSmelterBelow();
            float temperature = smelterBelow?.furnaceTemperature ?? 20f;
            bool burning = smelterBelow?.IsBurning == true && IsStructureValid();

            if (OreSlot.StackSize > 0 && burning && DistillationRecipeRegistry != null)
            {
                var recipe = DistillationRecipeRegistry.GetMatchingRecipe(OreStack);
                if (recipe != null && temperature >= recipe.GetMeltingPoint(OreStack))
                {
                    // Progress grows only while a jug has room, but progress already stored is
                    // still spent in the loop below.
                    if (FindJugSlot(NextBatchLitres, recipe.OutputFluidCode, out _) != null)
                    {
                        distillProgress += (float)hoursPassed;
                        dirty = true;
                    }
                    // A long gap converts several batches in one tick. For example, 2.5
                    // accumulated hours makes two deposits and keeps 0.5. The loop stops at the
                    // first failed deposit and keeps the remaining progress.
                    while (distillProgress >= 1f && OreSlot.StackSize > 0)
                    {
                        int batch = Math.Min(OrePerLitre, OreSlot.StackSize);
                        if (TryDepositFluid(recipe, batch))
                        {
                            distillProgress -= 1f;
                            dirty = true;
                        }
                        else break;
                    }
                    // Running out of ore resets progress and puts out the smelter. smelterBelow is
                    // non-null here because burning required it.
                    if (OreSlot.StackSize <= 0)
                    {
                        distillProgress = 0f;
                        smelterBelow!.ExtinguishFire();
                        updateSoundState();
                        dirty = true;
                    }
                }
            }

            if (dirty) MarkDirty();
        }

        private bool TryDepositFluid(SmallSmelterRecipe recipe, int batchOre)
        {
            if (recipe.OutputFluidCode == null) return false;

            var fluidItem = Api.World.GetItem(new AssetLocation(recipe.OutputFluidCode));
            if (fluidItem == null) return false;

            // A batch of 4 ore is 1 L. batchItems is that amount times the fluid's ItemsPerLitre,
            // rounded, so with 100 items per litre it is 100.
            float batchLitres = batchOre / (float)OrePerLitre;
            var slot = FindJugSlot(batchLitres, recipe.OutputFluidCode, out var groundStorage);
            if (slot == null) return false;

            var container = (BlockLiquidContainerBase)slot.Itemstack!.Collectible;
            var props = BlockLiquidContainerBase.GetContainableProps(new ItemStack(fluidItem));
            // Falls back to one item per litre when the fluid has no containable properties.
            float itemsPerLitre = props != null ? props.ItemsPerLitre : 1f;
            int batchItems = (int)Math.Round(batchLitres * itemsPerLitre);

            int accepted = container.TryPutLiquid(
                slot.Itemstack,
                new ItemStack(fluidItem, batchItems),
                batchLitres
            );

            // Ore is taken out only after the container has accepted some liquid.
            if (accepted <= 0) return false;

            OreSlot.TakeOut(batchOre);
            slot.MarkDirty();
            // Passing true asks clients to redraw the ground storage, so the jug's contents show
            // the change.
            groundStorage!.MarkDirty(true);
            return true;
        }

        /// <summary>
        /// Accepts only the held stack when it matches a distillation recipe and equals the stored
        /// ore, ignoring the ignored stack attributes. It moves at most quantity and never more
        /// than the room left. For example, with 22 stored and quantity 5, it moves 2.
        /// </summary>
        public bool TryAdd(IPlayer byPlayer, int quantity = 1)
        {
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (slot.Itemstack == null) return false;

            var recipe = DistillationRecipeRegistry?.GetMatchingRecipe(slot.Itemstack);
            if (recipe != null)
            {
                if (OreSlot.StackSize >= OreCapacity)
                    return false;
                if (!OreSlot.Empty && !OreStack!.Equals(Api.World, slot.Itemstack, GlobalConstants.IgnoredStackAttributes))
                    return false;
                int move = Math.Min(quantity, OreCapacity - OreSlot.StackSize);
                if (slot.TryPutInto(Api.World, OreSlot, move) > 0)
                {
                    MarkDirty();
                    Api.World.PlaySoundAt(new AssetLocation("sounds/block/loosestone"), Pos, 0, byPlayer);
                    return true;
                }
                return false;
            }
            return false;
        }

        public void OnBlockBroken(IPlayer? byPlayer = null)
        {
            // Drops the contents at the centre of the block.
            inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }

        public void updateSoundState()
        {
            var smelter = GetSmelterBelow();
            if (smelter != null && smelter.IsBurning)
            {
                startSound();
            }
            else
            {
                stopSound();
            }
        }

        public void startSound()
        {
            // Loads the sound only once and only on the client, so repeated calls do not stack
            // loops.
            if (ambientSound == null && Api?.Side == EnumAppSide.Client)
            {
                ambientSound = (Api as ICoreClientAPI)!.World.LoadSound(new SoundParams()
                {
                    Location = new AssetLocation("sounds/environment/fire.ogg"),
                    ShouldLoop = true,
                    Position = Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
                    DisposeOnFinish = false,
                    Volume = 0.3f,
                    Range = 8
                });
                ambientSound.Start();
            }
        }

        public void stopSound()
        {
            if (ambientSound != null)
            {
                // Clearing the field after disposing lets startSound create a new sound later.
                ambientSound.Stop();
                ambientSound.Dispose();
                ambientSound = null;
            }
        }

        private void EmitParticles()
        {
            // Next(5) returns 0 one time in five, so about one tick in five emits no smoke.
            if (Api.World.Rand.Next(5) <= 0) return;

            // Spawns in a 0.25-block square centred on the block, 1.625 blocks above its base.
            smoke.MinPos.Set(Pos.X + 0.5 - 0.125, Pos.Y + 1 + 0.625f, Pos.Z + 0.5 - 0.125);
            smoke.AddPos.Set(0.25, 0, 0.25);
            Api.World.SpawnParticles(smoke);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            inventory.FromTreeAttributes(tree);
            distillProgress = tree.GetFloat("distillProgress", 0);
            // Resyncs the fire sound with the smelter's state after every load, including client
            // updates.
            updateSoundState();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            inventory.ToTreeAttributes(tree);
            tree.SetFloat("distillProgress", distillProgress);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            if (!IsStructureValid())
            {
                dsc.AppendLine(Lang.Get("Requires smelter base below and chimney above"));
            }

            if (OreStack != null)
            {
                float oreLitres = OreSlot.StackSize / (float)OrePerLitre;
                dsc.AppendLine(Lang.Get("Ore: {0}x {1} ({2:0.##}L)", OreSlot.StackSize, OreStack.GetName(), oreLitres));
            }

            var recipe = OreStack == null ? null : DistillationRecipeRegistry?.GetMatchingRecipe(OreStack);
            // With no ore, it checks room for a single ore's share, 0.25 L.
            float neededLitres = OreSlot.StackSize > 0 ? NextBatchLitres : 1f / OrePerLitre;
            var jugSlot = FindJugSlot(neededLitres, recipe?.OutputFluidCode, out var storage);

            if (jugSlot == null)
            {
                bool hasJug = false;
                if (storage != null)
                {
                    for (int i = 0; i < storage.Inventory.Count; i++)
                    {
                        if (storage.Inventory[i].Itemstack?.Collectible is BlockLiquidContainerBase)
                        {
                            hasJug = true;
                            break;
                        }
                    }
                }
                if (hasJug)
                {
                    dsc.AppendLine(Lang.Get("Receiving jug is full"));
                }
                else
                {
                    dsc.AppendLine(Lang.Get("Place a glassware jug on the ground beside the smelter base, to the right when facing the assembly"));
                }
            }

            float temp = GetSmelterBelow()?.furnaceTemperature ?? 20f;
            dsc.AppendLine(Lang.Get("Temperature: {0}°C", (int)temp));

            if (distillProgress > 0f && OreStack != null)
            {
                // The shown percentage is capped at 100 even when several hours of progress are
                // stored.
                dsc.AppendLine(Lang.Get("Distilling: {0}%", (int)(MathF.Min(distillProgress, 1f) * 100f)));
            }
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            // Removal and unload both release the renderer and the sound.
            renderer?.Dispose();
            stopSound();
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            renderer?.Dispose();
            stopSound();
        }
    }
}
