/*
 * Burns fuel one item at a time from a single slot that accepts only items with positive burn
 * temperature and duration, acting as a heat source for the block above. On the server, each tick
 * turns the calendar time since the last tick into seconds, spends burn time, takes the next item
 * whenever the remaining time runs out, and eases FurnaceTemperature toward the fuel's burn
 * temperature capped by the block's maximum. On the client, ticks only spawn particles, and the
 * looping fire sound follows the burning state. Temperature and burn times are saved and synced
 * through tree attributes, which also refresh an open stove dialog.
 */
using ProtoBuf;
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// Burns conventional fuel beneath a retort chamber. Its output follows the fuel's own
/// combustion temperature and lasts for the fuel's combustion duration.
/// </summary>
public class BlockEntityRetortFirebox : BlockEntityOpenableContainer, IHeatSource
{
    /// <summary>
    /// Particle templates are static and shared by every firebox, so EmitParticles sets their
    /// positions right before each spawn.
    /// </summary>
    private static readonly SimpleParticleProperties Smoke = new(
        1, 1, ColorUtil.ToRgba(128, 110, 110, 110), new Vec3d(), new Vec3d(),
        new Vec3f(-0.2f, 0.3f, -0.2f), new Vec3f(0.2f, 0.3f, 0.2f),
        2, 0, 0.5f, 1, EnumParticleModel.Quad)
    {
        SelfPropelled = true,
        OpacityEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -255),
        SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, 2),
    };
    private static readonly SimpleParticleProperties Fire = new(
        1, 2, ColorUtil.ToRgba(255, 255, 233, 83), new Vec3d(), new Vec3d(),
        new Vec3f(-0.1f, 0.1f, -0.1f), new Vec3f(0.1f, 0.4f, 0.1f),
        0.25f, 0, 0.3f, 0.4f, EnumParticleModel.Quad)
    {
        VertexFlags = 128,
        OpacityEvolve = new EvolvingNatFloat(EnumTransformFunction.QUADRATIC, -16),
        SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, 0.25f),
        WindAffectednes = 0.5f,
    };
    private static readonly SimpleParticleProperties Embers = new(
        1, 1, ColorUtil.ToRgba(255, 255, 145, 41), new Vec3d(), new Vec3d(),
        new Vec3f(-0.15f, 0.1f, -0.15f), new Vec3f(0.15f, 0.5f, 0.15f),
        1.5f, -0.1f, 0.4f, 0.4f, EnumParticleModel.Cube)
    {
        VertexFlags = 128,
        SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.QUADRATIC, -0.7f),
        WindAffectednes = 0.2f,
    };

    private readonly InventoryGeneric inventory;
    private ILoadedSound? ambientSound;
    private GuiDialogBlockEntity? clientDialog;
    /// <summary>
    /// Burning state as last announced with a full MarkDirty(true), so each lit or unlit change
    /// triggers exactly one re-render sync.
    /// </summary>
    private bool lastLitState;

    public override InventoryBase Inventory => inventory;
    public override string InventoryClassName => "industrialstoryretortfirebox";
    public ItemSlot FuelSlot => inventory[0];
    public ItemStack? FuelStack => FuelSlot.Itemstack;
    /// <summary>
    /// Starts at 20 °C, the same ambient value the fire cools back to.
    /// </summary>
    public float FurnaceTemperature { get; private set; } = 20;
    public double LastTickTotalHours { get; private set; }
    public int MaxFuelTemperature { get; private set; }
    public float FuelBurnTime { get; private set; }
    public float MaxFuelBurnTime { get; private set; }
    public bool IsBurning => FuelBurnTime > 0;
    /// <summary>
    /// Read from the block's attributes, defaulting to 1000 °C when absent.
    /// </summary>
    private int MaximumTemperature => Block?.Attributes?["maximumTemperature"].AsInt(1000) ?? 1000;
    /// <summary>
    /// Multiplies each item's burn duration, e.g. with the default 2.5 a fuel lasting 40 seconds
    /// burns for 100.
    /// </summary>
    private float BurnDurationModifier => Block?.Attributes?["burnDurationModifier"].AsFloat(2.5f) ?? 2.5f;

    public BlockEntityRetortFirebox()
    {
        inventory = new InventoryGeneric(1, "industrialstoryretortfirebox-0", null, NewSlot);
        // Slot changes can fire before Initialize, such as while loading, when Api is still null,
        // so MarkDirty is skipped then.
        inventory.SlotModified += _ =>
        {
            if (Api is not null) MarkDirty();
        };
    }

    private static ItemSlot NewSlot(int slotId, InventoryGeneric self)
    {
        return new RetortFuelSlot(self);
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        inventory.Pos = Pos;
        // The inventory id includes the position so every firebox has its own id.
        inventory.LateInitialize($"{InventoryClassName}-{Pos.X}/{Pos.Y}/{Pos.Z}", api);
        // A fresh firebox starts counting from now, while a loaded nonzero value is kept so time
        // passed while unloaded is caught up, within the cap in OnGameTick.
        if (LastTickTotalHours == 0) LastTickTotalHours = api.World.Calendar.TotalHours;
        // Combustion and particles run every 100 ms, and the periodic sync runs every 500 ms.
        RegisterGameTickListener(OnGameTick, 100);
        RegisterGameTickListener(OnSyncTick, 500);
        UpdateSoundState();
    }

    /// <summary>Whether an item has the combustion properties needed to burn.</summary>
    public static bool IsValidFuel(ItemStack? stack)
    {
        var fuel = stack?.Collectible?.CombustibleProps;
        return fuel is not null && fuel.BurnTemperature > 0 && fuel.BurnDuration > 0;
    }

    /// <summary>Whether the firebox is unlit and holds valid fuel.</summary>
    public bool CanIgnite()
    {
        return !IsBurning && IsValidFuel(FuelStack);
    }

    /// <summary>Lights the firebox from its fuel slot.</summary>
    public bool TryIgnite()
    {
        // TryRefuel runs only after CanIgnite succeeds, and it consumes one fuel item.
        if (!CanIgnite() || !TryRefuel()) return false;
        MarkDirty(true);
        UpdateSoundState();
        return true;
    }

    private bool TryRefuel()
    {
        var fuel = FuelStack?.Collectible?.CombustibleProps;
        if (FuelSlot.Empty || fuel is null || fuel.BurnTemperature <= 0 || fuel.BurnDuration <= 0)
        {
            return false;
        }

        FuelSlot.TakeOut(1);
        FuelSlot.MarkDirty();
        MaxFuelTemperature = fuel.BurnTemperature;
        var duration = fuel.BurnDuration * BurnDurationModifier;
        // A negative remainder carries over into the next item, e.g. -3 seconds left with a 100
        // second duration leaves 97.
        FuelBurnTime = FuelBurnTime < 0 ? FuelBurnTime + duration : duration;
        MaxFuelBurnTime = duration;
        return true;
    }

    private void OnGameTick(float dt)
    {
        if (Api.Side == EnumAppSide.Client)
        {
            if (IsBurning) EmitParticles();
            return;
        }

        var totalHours = Api.World.Calendar.TotalHours;
        // Game hours are turned into real seconds, e.g. 0.01 hours at SpeedOfTime 60 gives 36 / 60
        // = 0.6 seconds.
        var elapsedSeconds = (float)((totalHours - LastTickTotalHours) * 3600 / Api.World.Calendar.SpeedOfTime);
        LastTickTotalHours = totalHours;
        // If the calendar went backwards, the tick's own interval is used instead.
        if (elapsedSeconds < 0) elapsedSeconds = dt;
        // Caps catch-up at one in-game day, e.g. 86400 / 60 = 1440 seconds at SpeedOfTime 60.
        elapsedSeconds = Math.Min(elapsedSeconds, 86400 / Api.World.Calendar.SpeedOfTime);

        RunCombustionStep(elapsedSeconds);
    }

    /// <summary>Advances fuel consumption and temperature by the elapsed time.</summary>
    public void RunCombustionStep(float elapsedSeconds)
    {
        var dirty = false;
        if (IsBurning)
        {
            FuelBurnTime -= elapsedSeconds;
            // Long steps can use up several items in one call, each refuel adding its duration to
            // the negative remainder until it is positive again.
            while (FuelBurnTime <= 0)
            {
                if (!TryRefuel())
                {
                    // With no usable fuel left, the fire goes out with zero burn time, so
                    // IsBurning becomes false.
                    FuelBurnTime = 0;
                    MaxFuelTemperature = 0;
                    UpdateSoundState();
                    dirty = true;
                    break;
                }

                dirty = true;
            }
        }

        // Burning heads for the fuel temperature capped by the block maximum, otherwise back to 20
        // °C.
        var target = IsBurning ? Math.Min(MaxFuelTemperature, MaximumTemperature) : 20;
        var temperature = ChangeTemperature(FurnaceTemperature, target, elapsedSeconds);
        // Changes of 0.5 °C or less are discarded rather than stored, so they never dirty the
        // block.
        if (Math.Abs(FurnaceTemperature - temperature) > 0.5f)
        {
            FurnaceTemperature = temperature;
            dirty = true;
        }

        // A change of lit state forces a re-render sync, while other changes send only a data
        // sync.
        if (IsBurning != lastLitState)
        {
            lastLitState = IsBurning;
            MarkDirty(true);
        }
        else if (dirty)
        {
            MarkDirty(false);
        }
    }

    private void OnSyncTick(float dt)
    {
        // While burning, the state is pushed to clients every 500 ms even if nothing was marked
        // dirty.
        if (Api.Side == EnumAppSide.Server && IsBurning) MarkDirty(false);
    }

    // Eases toward the target temperature, faster the further away it is.
    private static float ChangeTemperature(float from, float to, float dt)
    {
        var difference = Math.Abs(from - to);
        // The step grows with the gap: dt × (1 + gap / 28), e.g. going from 20 to 1000 with dt 0.1
        // gives 0.1 + 3.5 = 3.6, so the result is 23.6.
        dt += dt * difference / 28;
        if (difference < dt) return to;
        var result = from + (from > to ? -dt : dt);
        // Snaps to the target instead of overshooting it.
        return (from < to && result > to) || (from > to && result < to) ? to : result;
    }

    public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
    {
        if (Api.Side == EnumAppSide.Client)
        {
            // Only the client opens the dialog, seeding it with current values; both sides return
            // true.
            toggleInventoryDialogClient(byPlayer, () =>
            {
                var tree = new SyncedTreeAttribute();
                SetDialogValues(tree);
                clientDialog = new GuiDialogStove(Lang.Get("industrialstory:retort-firebox-title"),
                    Inventory, Pos, tree, (ICoreClientAPI)Api);
                return clientDialog;
            });
        }
        return true;
    }

    private void SetDialogValues(ITreeAttribute tree)
    {
        tree.SetFloat("furnaceTemperature", FurnaceTemperature);
        tree.SetFloat("fuelBurnTime", FuelBurnTime);
        tree.SetFloat("maxFuelBurnTime", MaxFuelBurnTime);
    }

    public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos)
    {
        // Heat strength is a flat 7 while burning, whatever the temperature.
        return IsBurning ? 7 : 0;
    }

    private void UpdateSoundState()
    {
        if (IsBurning) StartSound();
        else StopSound();
    }

    private void StartSound()
    {
        // The null check keeps a second looping sound from starting, and only the client creates
        // one.
        if (ambientSound is null && Api is ICoreClientAPI clientApi)
        {
            ambientSound = clientApi.World.LoadSound(new SoundParams
            {
                Location = new AssetLocation("sounds/environment/fire.ogg"),
                ShouldLoop = true, Position = Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
                DisposeOnFinish = false, Volume = 0.3f, Range = 8,
            });
            ambientSound.Start();
        }
    }

    private void StopSound()
    {
        if (ambientSound is not null)
        {
            ambientSound.Stop();
            // Disposal is done here because the sound is created with DisposeOnFinish off.
            ambientSound.Dispose();
            ambientSound = null;
        }
    }

    private void EmitParticles()
    {
        // Particles spawn from a 0.25-wide square centred on the block, a quarter block above its
        // base; smoke starts higher, at 0.75.
        var x = Pos.X + 0.5 - 0.125;
        var z = Pos.Z + 0.5 - 0.125;
        var y = Pos.Y + 0.25;
        Fire.MinPos.Set(x, y, z);
        Fire.AddPos.Set(0.25, 0.0625, 0.25);
        Api.World.SpawnParticles(Fire);
        // Embers spawn on about one tick in four, and smoke on about one in two.
        if (Api.World.Rand.Next(4) == 0)
        {
            Embers.MinPos.Set(x, y, z);
            Embers.AddPos.Set(0.25, 0.0625, 0.25);
            Api.World.SpawnParticles(Embers);
        }
        if (Api.World.Rand.Next(2) == 0)
        {
            Smoke.MinPos.Set(x, Pos.Y + 0.75, z);
            Smoke.AddPos.Set(0.25, 0, 0.25);
            Api.World.SpawnParticles(Smoke);
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetDouble("lastTickTotalHours", LastTickTotalHours);
        tree.SetFloat("furnaceTemperature", FurnaceTemperature);
        tree.SetInt("maxFuelTemperature", MaxFuelTemperature);
        tree.SetFloat("fuelBurnTime", FuelBurnTime);
        tree.SetFloat("maxFuelBurnTime", MaxFuelBurnTime);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        LastTickTotalHours = tree.GetDouble("lastTickTotalHours");
        FurnaceTemperature = tree.GetFloat("furnaceTemperature", 20);
        MaxFuelTemperature = tree.GetInt("maxFuelTemperature");
        FuelBurnTime = tree.GetFloat("fuelBurnTime");
        MaxFuelBurnTime = tree.GetFloat("maxFuelBurnTime");
        // Taking the loaded state as already announced keeps the first tick from forcing a
        // re-render.
        lastLitState = IsBurning;
        // Api is null during the first load, before Initialize; on later syncs the client
        // refreshes the sound and any open dialog.
        if (Api is not null)
        {
            UpdateSoundState();
            if (clientDialog?.Attributes is { } attributes) SetDialogValues(attributes);
        }
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        dsc.AppendLine(Lang.Get("Temperature: {0}\u00B0C", (int)FurnaceTemperature));
        if (IsBurning) dsc.AppendLine(Lang.Get("Burning"));
        else if (!FuelSlot.Empty) dsc.AppendLine(Lang.Get("Fuel: {0}x {1}", FuelSlot.StackSize, FuelStack?.GetName()));
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        // Stops the looping sound so it does not keep playing after the block is gone.
        StopSound();
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        StopSound();
    }

    /// <summary>Accepts only items that are valid fuel.</summary>
    private sealed class RetortFuelSlot : ItemSlot
    {
        public RetortFuelSlot(InventoryBase inventory) : base(inventory) { }

        public override bool CanHold(ItemSlot sourceSlot)
        {
            // Non-fuel items are rejected before the base slot checks run.
            return IsValidFuel(sourceSlot?.Itemstack) && base.CanHold(sourceSlot);
        }
    }
}
