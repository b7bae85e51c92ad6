/*
 * Runs a multiblock furnace block entity that burns fuel, heats the crucible and output slots, and
 * smelts the crucible's contents. The server drives the process through three tick listeners. The
 * 100 ms smelt tick burns fuel down and refuels from slot 0, heats slots 1 and 2, and smelts once
 * cooking progress passes the item's melting duration. The 1 s tick moves the furnace temperature
 * toward its goal and rechecks the structure. The 500 ms tick queues syncs. The client side only
 * plays sound, spawns particles, renders contents and keeps the dialog's tree in step with each
 * synced tree. Nothing burns unless IsFormed is set through the multiblock callbacks, and
 * dismantling puts the fire out at once.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    /// Multiblock furnace. While fuel burns, the furnace temperature rises toward
    /// 1600 °C and heats the crucible slot; otherwise it cools back to 20 °C.
    public class BlockEntityWindFurnace : BlockEntityOpenableContainer, ISlotProvider, IMultiblockCore, IHeatSource
    {
        /// <summary>
        /// Shared by every furnace instance; EmitParticles sets the position and velocity before
        /// each spawn, so values left over from another furnace never carry over.
        /// </summary>
        private static SimpleParticleProperties smallMetalSparks;
        private static SimpleParticleProperties smoke;
        /// <summary>
        /// Loaded only on the client. It stays null while no loop is playing, which lets startSound
        /// tell whether a sound is already running.
        /// </summary>
        private ILoadedSound ambientSound;

        /// <summary>
        /// The crucible's smelt logic receives this entity as its slot provider, so these are the
        /// slots it reads and clears.
        /// </summary>
        public ItemSlot[] Slots => inventory.CookingSlots;
        internal InventoryWindFurnace inventory;

        /// <summary>
        /// Set from the BurnTemperature of the last fuel item Refuel took, and persisted. The
        /// heating goal in OnAirTempTick uses MaxTempCap instead.
        /// </summary>
        public int maxTemperature;
        /// <summary>
        /// Seconds of progress, gained in heatInput while the input is at or above its melting
        /// point. It is reset to 0 after a smelt or whenever the input can't be heated.
        /// </summary>
        public float inputStackCookingTime;
        /// <summary>
        /// Remaining seconds of the current fuel item, counted down by dt each smelt tick.
        /// maxFuelBurnTime holds that item's full duration so the dialog can show progress.
        /// </summary>
        public float fuelBurnTime;
        public float maxFuelBurnTime;
        public const int MaxTempCap = 1600;

        private bool isDeviceOpen;

        private GuiDialogBrickFurnace clientDialog;
        private WindFurnaceContentsRenderer renderer;
        /// <summary>
        /// Starts at 0, so the first formed 1 s tick checks the structure at once; after that it
        /// checks every fifth tick.
        /// </summary>
        private int structureCheckCountdown;
        /// <summary>
        /// Not persisted, so the legacy retrofit runs once per load of this entity on the server.
        /// </summary>
        private bool legacyDummiesRetrofitted;

        static BlockEntityWindFurnace()
        {
            // The constructor's lifetime, quantity, size and gravity values are replaced by the
            // assignments below.
            smallMetalSparks = new SimpleParticleProperties(
                2, 5,
                ColorUtil.ToRgba(255, 255, 233, 83),
                new Vec3d(), new Vec3d(),
                new Vec3f(-3, 8, -3), new Vec3f(3, 12, 3),
                0.1f, 1f,
                0.25f, 0.25f
            );
            smallMetalSparks.WithTerrainCollision = false;
            smallMetalSparks.VertexFlags = 128;
            smallMetalSparks.AddPos.Set(1 / 16.0, 0 / 16.0, 1 / 16.0);
            smallMetalSparks.SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.QUADRATIC, -0.5f);
            // This replaces the AddPos set two lines up, so the sparks spread over 4/16 by 3/16 by
            // 4/16 of a block.
            smallMetalSparks.AddPos.Set(4 / 16.0, 3 / 16.0, 4 / 16.0);
            smallMetalSparks.ParticleModel = EnumParticleModel.Cube;
            smallMetalSparks.LifeLength = 0.04f;
            smallMetalSparks.MinQuantity = 1;
            smallMetalSparks.AddQuantity = 1;
            smallMetalSparks.MinSize = 0.2f;
            smallMetalSparks.MaxSize = 0.2f;
            smallMetalSparks.GravityEffect = 0f;

            // One quad per spawn with zero gravity and a slight upward drift; it fades out over
            // its 2 s life while growing.
            smoke = new SimpleParticleProperties(1, 1, ColorUtil.ToRgba(128, 110, 110, 110), new Vec3d(), new Vec3d(), new Vec3f(-0.2f, 0.3f, -0.2f), new Vec3f(0.2f, 0.3f, 0.2f), 2, 0, 0.5f, 1, EnumParticleModel.Quad);
            smoke.SelfPropelled = true;
            smoke.OpacityEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -255);
            smoke.SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, 2);
        }

        public BlockEntityWindFurnace()
        {
            // The Api is null here and Pos isn't known yet, so the real inventory id and api are
            // supplied later in Initialize.
            inventory = new InventoryWindFurnace("windfurnace", "windfurnace-0", null);
        }

        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "windfurnace";
        public bool IsBurning => fuelBurnTime > 0;
        public bool IsFormed { get; private set; }

        public ItemStack CrucibleStack => inventory[1].Itemstack;
        public bool HasFuel => !inventory[0].Empty;

        /// <summary>
        /// Degrees Celsius, starting at ambient 20. prevFurnaceTemperature is the value seen at the
        /// previous 500 ms tick, used to detect change worth syncing.
        /// </summary>
        public float furnaceTemperature = 20;
        public float prevFurnaceTemperature = 20;
        /// <summary>
        /// Filled by the server whenever it serializes, and from the synced tree on the client, so
        /// client dialogs never compute the text themselves.
        /// </summary>
        private string cachedOutputText = "";

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            inventory.pos = Pos;
            // The id includes the block coordinates, so each furnace's inventory is distinct. It
            // must follow base.Initialize so that Pos and Api are set.
            inventory.LateInitialize("windfurnace-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
            // Any slot change marks the entity dirty so that clients receive the new contents.
            inventory.SlotModified += OnSlotModified;

            // These listeners run on both sides; each handler checks the side itself.
            RegisterGameTickListener(OnSmeltTick, 100);
            RegisterGameTickListener(OnAirTempTick, 1000);
            RegisterGameTickListener(On500msTick, 500);

            if (api.Side == EnumAppSide.Client)
            {
                renderer = new WindFurnaceContentsRenderer(this, (ICoreClientAPI)api);
                ((ICoreClientAPI)api).Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, "windfurnace-contents");
                RegisterGameTickListener(OnFireTick50ms, 50);
            }

            // Starts the loop if the furnace is already burning when it initializes; startSound
            // does nothing on the server.
            updateSoundState();
        }

        private void OnSlotModified(int slotid)
        {
            MarkDirty();
        }

        public void updateSoundState()
        {
            if (fuelBurnTime > 0)
                startSound();
            else
                stopSound();
        }

        public void startSound()
        {
            // Guards against loading a second loop while one plays and against loading on the
            // server.
            if (ambientSound == null && Api is { Side: EnumAppSide.Client })
            {
                ambientSound = (Api as ICoreClientAPI).World.LoadSound(new SoundParams()
                {
                    Location = new AssetLocation("sounds/environment/fire.ogg"),
                    ShouldLoop = true,
                    Position = Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
                    DisposeOnFinish = false,
                    Volume = 0.3f,
                    Range = 8,
                });
                ambientSound.Start();
            }
        }

        public void stopSound()
        {
            if (ambientSound != null)
            {
                ambientSound.Stop();
                // The sound is disposed and nulled so that the next startSound loads a fresh one.
                ambientSound.Dispose();
                ambientSound = null;
            }
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            stopSound();
            // The renderer exists only on the client, hence the null-conditional call.
            renderer?.Dispose();
            renderer = null;
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            stopSound();
            renderer?.Dispose();
            renderer = null;
        }

        public void OnMultiblockFormed()
        {
            IsFormed = true;
            // MarkDirty(true) also asks clients to redraw the block.
            MarkDirty(true);
        }

        /// <summary>
        /// Puts the fire out immediately; the fuel item already taken by Refuel is not returned.
        /// </summary>
        public void OnMultiblockDismantled()
        {
            IsFormed = false;
            fuelBurnTime = 0;
            maxFuelBurnTime = 0;
            furnaceTemperature = 20f;
            MarkDirty(true);
        }

        /// <summary>
        /// Every key here must match one read in FromTreeAttributes. outputText is written only by
        /// the server, which holds the inventory state needed to compute it.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            tree.SetBool("isFormed", IsFormed);
            tree.SetFloat("furnaceTemperature", furnaceTemperature);
            tree.SetInt("maxTemperature", maxTemperature);
            tree.SetFloat("inputStackCookingTime", inputStackCookingTime);
            tree.SetFloat("fuelBurnTime", fuelBurnTime);
            tree.SetFloat("maxFuelBurnTime", maxFuelBurnTime);
            tree.SetBool("isDeviceOpen", isDeviceOpen);
            // The server computes the output text and syncs it to the client dialog.
            if (Api is { Side: EnumAppSide.Server })
            {
                cachedOutputText = inventory.GetOutputText();
                tree.SetString("outputText", cachedOutputText ?? "");
            }
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);

            IsFormed = tree.GetBool("isFormed");
            furnaceTemperature = tree.GetFloat("furnaceTemperature");
            maxTemperature = tree.GetInt("maxTemperature");
            inputStackCookingTime = tree.GetFloat("inputStackCookingTime");
            fuelBurnTime = tree.GetFloat("fuelBurnTime");
            maxFuelBurnTime = tree.GetFloat("maxFuelBurnTime");
            isDeviceOpen = tree.GetBool("isDeviceOpen");

            // Defaults to an empty string when the tree carries no text.
            cachedOutputText = tree.GetString("outputText", "");

            // Refresh an open client dialog with the synced values.
            if (Api is { Side: EnumAppSide.Client } && clientDialog != null)
            {
                SetDialogValues(clientDialog.Attributes);
                inventory[0].MarkDirty();
            }
        }

        /// <summary>
        /// Fills the tree shown by GuiDialogBrickFurnace. It runs when the dialog is created and
        /// after every synced tree on the client. oreTemperature comes from InputStackTemp, which
        /// is the lowest temperature among the container's contents when a cooking container is
        /// present.
        /// </summary>
        private void SetDialogValues(ITreeAttribute dialogTree)
        {
            dialogTree.SetFloat("fuelBurnTime", fuelBurnTime);
            dialogTree.SetFloat("maxFuelBurnTime", maxFuelBurnTime);
            dialogTree.SetFloat("inputStackCookingTime", inputStackCookingTime);
            dialogTree.SetFloat("maxCookTime", maxCookingTime());
            dialogTree.SetFloat("furnaceTemperature", furnaceTemperature);
            dialogTree.SetFloat("oreTemperature", InputStackTemp);
            dialogTree.SetInt("haveCookingContainer", inventory.HaveCookingContainer ? 1 : 0);
            dialogTree.SetInt("quantityCookingSlots", inventory.CookingSlots.Length);
            // The server recomputes the text; the client uses what was last synced.
            if (Api is { Side: EnumAppSide.Server })
            {
                cachedOutputText = inventory.GetOutputText();
            }
            dialogTree.SetString("outputText", cachedOutputText ?? "");
        }

        public bool CanIgnite()
        {
            return IsFormed && !IsBurning && !inventory[0].Empty;
        }

        /// <summary>
        /// Unlike CanIgnite, this does not check IsBurning: if called while burning, Refuel takes
        /// another item and restarts the timer at that item's full duration. It also returns false
        /// when the fuel has no BurnTemperature.
        /// </summary>
        public bool TryIgnite()
        {
            if (!IsFormed || inventory[0].Empty) return false;
            if (Refuel())
            {
                MarkDirty();
                return true;
            }
            return false;
        }

        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            if (Api.Side == EnumAppSide.Client)
            {
                // The click toggles the dialog, so the device counts as open when no dialog was
                // open before it.
                isDeviceOpen = invDialog == null;
                MarkDirty(true);
                // The builder fills a new tree through SetDialogValues and keeps the dialog in
                // clientDialog, so later synced trees can update it.
                toggleInventoryDialogClient(byPlayer, () =>
                {
                    SyncedTreeAttribute dtree = new SyncedTreeAttribute();
                    SetDialogValues(dtree);
                    clientDialog = new GuiDialogBrickFurnace(Lang.Get("industrialstory:windfurnace-title"), Inventory, Pos, dtree, (ICoreClientAPI)Api);
                    return clientDialog;
                });
            }
            // Returns true on both sides so that the click counts as handled.
            return true;
        }

        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
        {
            // The base class handles its own packet ids first; packets 1000 and 1001 then track
            // the dialog's open and closed state on the server.
            base.OnReceivedClientPacket(player, packetid, data);

            if (packetid == 1000)
            {
                isDeviceOpen = true;
                MarkDirty();
            }

            if (packetid == 1001)
            {
                isDeviceOpen = false;
                MarkDirty();
            }
        }

        /// <summary>
        /// A fixed strength of 7 while fuel burns and 0 otherwise, whatever the positions involved.
        /// </summary>
        public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos)
        {
            return IsBurning ? 7 : 0;
        }

        private void On500msTick(float dt)
        {
            if (Api is ICoreServerAPI)
            {
                // Syncs every 500 ms while burning or while the temperature is still drifting, so
                // clients see it change gradually rather than only at fuel changes.
                if (IsBurning || prevFurnaceTemperature != furnaceTemperature)
                {
                    MarkDirty();
                }
            }

            // Updated on both sides after the comparison, so the next tick compares against this
            // one's value.
            prevFurnaceTemperature = furnaceTemperature;
        }

        private void OnAirTempTick(float dt)
        {
            if (Api.Side != EnumAppSide.Server) return;

            if (!legacyDummiesRetrofitted)
            {
                legacyDummiesRetrofitted = true;
                // The block's MultiblockBehavior, if present, converts legacy dummy blocks around
                // this position.
                var legacyCore = Block.GetBehavior<MultiblockBehavior>();
                legacyCore?.RetrofitLegacyDummies(Api.World, Pos);
            }

            if (!IsFormed) return;

            if (--structureCheckCountdown <= 0)
            {
                structureCheckCountdown = 5;
                var mb = Block.GetBehavior<MultiblockBehavior>();
                // If any block of the structure is missing, the furnace is dismantled and this
                // tick's temperature update is skipped.
                if (mb?.Structure != null && mb.Structure.InCompleteBlockCount(Api.World, Pos) > 0)
                {
                    mb.DismantleMultiblock(Api.World, Pos);
                    return;
                }
            }

            // The goal is always either the cap or ambient. Fuel type does not change the goal; it
            // only changes how long the fuel burns.
            float goal = IsBurning ? MaxTempCap : 20;
            float temp = changeTemperature(furnaceTemperature, goal, dt);
            // Steps under 0.01 °C are ignored, so the value settles instead of changing by tiny
            // amounts.
            if (Math.Abs(furnaceTemperature - temp) > 0.01f)
            {
                furnaceTemperature = temp;
            }
        }

        private void OnSmeltTick(float dt)
        {
            if (Api.Side == EnumAppSide.Client)
            {
                // The client only shows burning state; the timers and temperatures it sees come
                // from the server's synced trees.
                if (IsBurning && IsFormed)
                {
                    EmitParticles();
                    // Called every tick while burning; startSound returns at once if a loop is
                    // already loaded.
                    updateSoundState();
                }
                else
                {
                    stopSound();
                }
                return;
            }

            // This also covers a furnace that was still burning when its structure broke before
            // the dismantle callback.
            if (!IsFormed)
            {
                if (IsBurning)
                {
                    fuelBurnTime = 0;
                    maxFuelBurnTime = 0;
                    furnaceTemperature = 20f;
                    MarkDirty();
                }
                return;
            }

            bool doMarkDirty = false;

            if (fuelBurnTime > 0)
            {
                fuelBurnTime -= dt;

                if (fuelBurnTime <= 0)
                {
                    // When one item burns out, the next one is pulled immediately, so a stocked
                    // fuel slot burns without a gap. The timer only goes to 0 when no usable fuel
                    // is left.
                    if (!Refuel())
                    {
                        fuelBurnTime = 0;
                        maxFuelBurnTime = 0;
                    }
                    doMarkDirty = true;
                }
            }

            // Heating continues after the fuel runs out, as long as the furnace is still hotter
            // than the stack, because furnaceTemperature cools gradually.
            if (canHeatInput())
            {
                heatInput(dt);
            }
            else
            {
                // Taking out or swapping the input loses all cooking progress.
                inputStackCookingTime = 0;
            }

            if (canHeatOutput())
            {
                heatOutput(dt);
            }

            // Uses a strict comparison, so progress must exceed the duration. With an empty slot
            // and the default of 30, canSmeltInput is false anyway.
            if (canSmeltInput() && inputStackCookingTime > maxCookingTime())
            {
                smeltItems();
                doMarkDirty = true;
            }

            if (doMarkDirty)
            {
                MarkDirty();
            }
        }

        /// <summary>
        /// Takes exactly one item per burn and only if its CombustibleProps give a positive
        /// BurnTemperature. Other items stay in the fuel slot and the furnace stays out.
        /// </summary>
        private bool Refuel() {
            ItemSlot fuelSlot = inventory[0];
            if (fuelSlot.Empty) return false;
            CombustibleProperties props = fuelSlot.Itemstack.Collectible.CombustibleProps;
            if (props != null && props.BurnTemperature > 0)
            {
                fuelSlot.TakeOut(1);
                fuelSlot.MarkDirty();
                ProduceAsh();
                maxTemperature = props.BurnTemperature;
                fuelBurnTime = props.BurnDuration;
                maxFuelBurnTime = props.BurnDuration;
                return true;
            }
            return false;
        }

        // Each consumed fuel item adds one wood ash to the ash slot. A full ash slot
        // produces no more ash until the player empties it.
        private void ProduceAsh()
        {
            if (Api is not { Side: EnumAppSide.Server }) return;
            Item woodAsh = Api.World.GetItem(new AssetLocation("industrialstory:woodash"));
            if (woodAsh == null) return;

            // Slot 8 is the ash slot. A different item already in it also blocks ash.
            var ashSlot = inventory[8];
            if (ashSlot.Empty)
            {
                ashSlot.Itemstack = new ItemStack(woodAsh, 1);
                ashSlot.MarkDirty();
                return;
            }
            if (ashSlot.Itemstack.Collectible.Id == woodAsh.Id
                && ashSlot.Itemstack.StackSize < ashSlot.Itemstack.Collectible.MaxStackSize)
            {
                ashSlot.Itemstack.StackSize++;
                ashSlot.MarkDirty();
            }
        }

        /// <summary>
        /// The step grows with the gap: step = dt × (1 + gap/28), and it snaps to the target when
        /// the gap is below the step or below 1. Example with dt 1 from 20 toward 1600: gap 1580
        /// gives step 1 + 1580/28 ≈ 57.4, so 77.4. The next step is about 55.4, reaching 132.8.
        /// Heating slows as the target nears and never overshoots.
        /// </summary>
        public float changeTemperature(float fromTemp, float toTemp, float dt)
        {
            float diff = Math.Abs(fromTemp - toTemp);
            dt += dt * (diff / 28);
            if (diff < dt) return toTemp;
            if (fromTemp > toTemp) dt = -dt;
            if (Math.Abs(fromTemp - toTemp) < 1f) return toTemp;
            return fromTemp + dt;
        }

        public void heatInput(float dt)
        {
            ItemSlot inputSlot = inventory[1];
            ItemStack stack = inputSlot.Itemstack;
            if (stack == null) return;

            float oreTemp = InputStackTemp;
            float newTemp = oreTemp;

            var meltingPoint = stack.Collectible.GetMeltingPoint(Api.World, inventory, inputSlot);
            var quantity = stack.StackSize;

            if (oreTemp < furnaceTemperature)
            {
                // The factor runs from 1 (same temperature) to 2.6 (a gap of 48 or more).
                float temperatureFactor = 1 + GameMath.Clamp((furnaceTemperature - oreTemp) / 30f, 0, 1.6f);
                float toHeat = temperatureFactor * dt;
                if (newTemp >= meltingPoint)
                {
                    // Once the stack has reached its melting point, it heats 11 times slower.
                    toHeat = toHeat / 11f;
                }
                float stackTemp = changeTemperature(oreTemp, furnaceTemperature, toHeat);
                // Only one item's worth of the step is applied and the rest is averaged in, so
                // bigger stacks heat more slowly. Example: furnace 1600, ore 20, dt 0.1 gives
                // toHeat 0.26, step ≈ 14.9 and single-item temperature 34.9. For 4 items the
                // result is (34.9 + 3 × 20) / 4 ≈ 23.7.
                stackTemp = (stackTemp + (quantity - 1) * oreTemp) / quantity;
                var combustibleProps = stack.Collectible.GetCombustibleProperties(Api.World, stack, null);
                var jsonMaxTemp = stack.ItemAttributes?["maxTemperature"];
                // The larger of the combustible MaxTemperature and the item attribute is the cap;
                // 0 means no cap.
                int matMaxTemp = Math.Max(combustibleProps?.MaxTemperature ?? 0, jsonMaxTemp == null ? 0 : jsonMaxTemp.AsInt());
                if (matMaxTemp > 0) stackTemp = Math.Min(matMaxTemp, stackTemp);

                if (oreTemp != stackTemp)
                {
                    InputStackTemp = stackTemp;
                    newTemp = stackTemp;
                }
            }

            if (newTemp >= meltingPoint)
            {
                // Hotter input cooks faster: the multiplier is the whole number of times the
                // melting point is exceeded, clamped to 1–30. Example: 1500 °C against a melting
                // point of 743 gives 2, so 0.2 s of progress per 0.1 s tick.
                float heatable = newTemp / meltingPoint;
                inputStackCookingTime += GameMath.Clamp((int)heatable, 1, 30) * dt;

            }
            else if (inputStackCookingTime > 0)
            {
                // Below the melting point, progress falls by a fixed 1 per tick regardless of dt.
                inputStackCookingTime -= 1;
            }
        }

        public void smeltItems()
        {
            // Hands this entity in as the slot provider, with slot 1 as the input and slot 2 as
            // the output.
            inventory[1].Itemstack.Collectible.DoSmelt(Api.World, this, inventory[1], inventory[2]);
            inputStackCookingTime = 0;
            MarkDirty();
        }

        public float InputStackTemp
        {
            get { return GetTemp(inventory[1].Itemstack); }
            set { SetTemp(inventory[1].Itemstack, value); }
        }

        /// <summary>
        /// With a cooking container, the lowest temperature among its filled slots counts, so the
        /// coldest ingredient decides melting. An empty container reports its own temperature.
        /// </summary>
        private float GetTemp(ItemStack stack)
        {
            if (stack == null) return 20;
            if (inventory.HaveCookingContainer) {
                bool found = false;
                float temp = 0;
                for (int i = 0; i < inventory.CookingSlots.Length; i++)
                {
                    ItemStack bstack = inventory.CookingSlots[i].Itemstack;
                    if (bstack != null)
                    {
                        var itemstorageTemp = bstack.Collectible.GetTemperature(Api.World, bstack);
                        temp = found ? Math.Min(temp, itemstorageTemp) : itemstorageTemp;
                        found = true;
                    }
                }
                
                if (!found) {
                    return stack.Collectible.GetTemperature(Api.World, stack);
                }

                return temp;
            }

            return stack.Collectible.GetTemperature(Api.World, stack);
        }

        /// <summary>
        /// Sets every filled cooking slot and the container itself to the same value, keeping the
        /// contents and container in step.
        /// </summary>
        private void SetTemp(ItemStack stack, float value)
        {
            if (stack == null) return;
            if (inventory.HaveCookingContainer)
            {
                for (int i = 0; i < inventory.CookingSlots.Length; i++)
                {
                    if (inventory.CookingSlots[i].Itemstack != null)
                    {
                        inventory.CookingSlots[i].Itemstack.Collectible.SetTemperature(Api.World, inventory.CookingSlots[i].Itemstack, value);
                    }
                }
                stack.Collectible.SetTemperature(Api.World, stack, value);
                return;
            }

            stack.Collectible.SetTemperature(Api.World, stack, value);
        }

        public float maxCookingTime()
        {
            // Returns 30 when the slot is empty; otherwise the collectible's melting duration.
            if (inventory[1].Empty) return 30;
            return inventory[1].Itemstack.Collectible.GetMeltingDuration(Api.World, inventory, inventory[1]);
        }

        public bool canHeatInput()
        {
            ItemSlot inputSlot = inventory[1];
            if (inputSlot.Empty) return false;
            // Cooked containers and meals are never heated. Items that can't be smelted are heated
            // only if their attributes set allowHeating.
            if (inputSlot.Itemstack.Collectible is BlockCookedContainer || inputSlot.Itemstack.Collectible is BlockMeal) return false;
            if (!canSmeltInput())
            {
                return inputSlot.Itemstack.ItemAttributes?["allowHeating"]?.AsBool(false) ?? false;
            }
            return true;
        }

        public bool canSmeltInput()
        {
            ItemSlot inputSlot = inventory[1];
            ItemSlot outputSlot = inventory[2];
            if (inputSlot.Empty) return false;
            // OnSmeltAttempt runs on every call, and may change the inventory, which is then
            // marked dirty. This method is reached both from canHeatInput and from the smelt check
            // in the same tick.
            if (inputSlot.Itemstack.Collectible.OnSmeltAttempt(inventory)) {
                MarkDirty();
            }

            return inputSlot.Itemstack.Collectible.CanSmelt(Api.World, this, inputSlot.Itemstack, outputSlot.Itemstack)
                && (inputSlot.Itemstack.Collectible.CombustibleProps == null || !inputSlot.Itemstack.Collectible.CombustibleProps.RequiresContainer);
        }

        public bool canHeatOutput()
        {
            ItemSlot outputSlot = inventory[2];
            if (outputSlot.Empty) return false;
            // Only output items whose attributes allow heating are kept warm.
            return outputSlot.Itemstack.ItemAttributes?["allowHeating"]?.AsBool(false) ?? false;
        }

        /// <summary>
        /// Uses the same curve as heatInput, but without the per-item averaging or the slowdown
        /// above the melting point.
        /// </summary>
        public void heatOutput(float dt)
        {
            ItemStack stack = inventory[2].Itemstack;
            if (stack == null) return;
            float oldTemperature = stack.Collectible.GetTemperature(Api.World, stack);
            if (oldTemperature < furnaceTemperature)
            {
                float temperatureFactor = 1 + GameMath.Clamp((furnaceTemperature - oldTemperature) / 30f, 0, 1.6f);
                float toHeat = temperatureFactor * dt;
                float newTemperature = changeTemperature(oldTemperature, furnaceTemperature, toHeat);
                var propsOut = stack.Collectible.CombustibleProps;
                var attrOut = stack.ItemAttributes?["maxTemperature"];
                int matMaxTempOut = Math.Max(propsOut?.MaxTemperature ?? 0, attrOut == null ? 0 : attrOut.AsInt());
                if (matMaxTempOut > 0) newTemperature = Math.Min(matMaxTempOut, newTemperature);
                if (oldTemperature != newTemperature)
                {
                    stack.Collectible.SetTemperature(Api.World, stack, newTemperature);
                }
            }
        }

        // Smoke rises from the top of the stack; sparks fly once the furnace
        // is past 500 °C.
        private void EmitParticles()
        {
            // Smoke appears on about four ticks in five, at the top of the stack.
            if (Api.World.Rand.Next(5) > 0)
            {
                // Local (0, 7, -1) is seven blocks up and one block behind the core, rotated by
                // GetRotatedPos.
                BlockPos pos = GetRotatedPos(0, 7, -1);
                smoke.MinPos.Set(pos.X + 0.3, pos.Y + 0.2, pos.Z + 0.3);
                smoke.AddPos.Set(0.4, 0.2, 0.4);
                Api.World.SpawnParticles(smoke);
            }

            if (furnaceTemperature > 500 && Api.World.Rand.Next(3) == 0)
            {
                smallMetalSparks.MinPos.Set(Pos.X + 0.5, Pos.Y + 0.4, Pos.Z + 0.5);
                smallMetalSparks.MinVelocity = new Vec3f(-0.5f, 0.3f, -0.5f);
                smallMetalSparks.AddVelocity = new Vec3f(1f, 0.6f, 1f);

                Api.World.SpawnParticles(smallMetalSparks);
            }
        }

        // Fire columns at the firebox and along the stack, every 50 ms while burning.
        private void OnFireTick50ms(float _)
        {
            // Five columns: the core itself, then points one block behind at heights 1, 3, 5 and
            // 7. The top one gets the largest values.
            if (!IsFormed || !IsBurning) return;

            FurnaceFireParticles.SpawnFireColumn(
                Api.World, Pos,
                1.5f, 1.0f);
            FurnaceFireParticles.SpawnFireColumn(
                Api.World, GetRotatedPos(0, 1, -1),
                1.0f, 1.0f);
            FurnaceFireParticles.SpawnFireColumn(
                Api.World, GetRotatedPos(0, 3, -1),
                1.0f, 1.0f);
            FurnaceFireParticles.SpawnFireColumn(
                Api.World, GetRotatedPos(0, 5, -1),
                1.0f, 1.0f);
            FurnaceFireParticles.SpawnFireColumn(
                Api.World, GetRotatedPos(0, 7, -1),
                2.0f, 1.5f);
        }

        private int GetRotationY()
        {
            // A missing side variant counts as north, which means no rotation.
            string side = Block.Variant["side"] ?? "north";
            return side switch
            {
                "east" => 270,
                "south" => 180,
                "west" => 90,
                _ => 0
            };
        }

        /// Rotated local (x,y,z) -> world BlockPos, following the block's side variant.
        private BlockPos GetRotatedPos(int x, int y, int z)
        {
            // Example for local (0, 7, -1): north gives +(0, 7, -1), east +(1, 7, 0), south +(0,
            // 7, 1) and west +(-1, 7, 0).
            return GetRotationY() switch
            {
                90 => Pos.AddCopy(z, y, -x),
                180 => Pos.AddCopy(-x, y, -z),
                270 => Pos.AddCopy(-z, y, x),
                _ => Pos.AddCopy(x, y, z)
            };
        }

    }
}
