/*
 * Runs a fuel-fired stove whose top carries stations, each holding a pot or reaction vessel plus
 * ingredients in an InventoryStove. A half-second server tick burns fuel from the fuel slot and
 * moves the temperature toward the fuel's burn temperature, or back to 20. The tick also hands
 * each exposed station's StovePot the temperature and that station's cook-time counter.
 * Right-clicks route by selection box to the fuel slot or a station, and a seated reaction vessel
 * enables a separate vessel ignition flag. All this state is saved in the tree and read back.
 */
using System.Text;
using IndustrialStory.Apparatus.Reaction;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>A block entity that takes gas; a stove placed beside one faces its top toward it.</summary>
public interface IGasConsumer { }

/// <summary>
/// The stove: fuel burns inside and heats the stations on top. A cooking pot
/// seated on a station cooks its ingredients once the stove is hot enough; a
/// seated reaction vessel puts the stove in reaction mode, where the vessel
/// can be ignited. Selection index 0 is the body, i+1 is station i.
/// </summary>
public class BlockEntityStove : BlockEntity
{
    /// <summary>
    /// The placeholder id is replaced in Initialize by one built from the block position.
    /// </summary>
    readonly InventoryStove inventory = new("stove-0", null);
    /// <summary>
    /// One counter per possible station, passed by ref into StovePot.Tick, so the counter lives
    /// here and is saved with the stove.
    /// </summary>
    readonly float[] cookTimes = new float[InventoryStove.MaxStations];
    StovePot[] pots = [];
    float fuelBurnTime, fuelTemperature, temperature = 20;
    bool vesselIgnited;

    public bool IsBurning => fuelBurnTime > 0;
    /// <summary>
    /// The stations attribute is clamped: missing gives 1, 0 becomes 1, and values above
    /// MaxStations become MaxStations.
    /// </summary>
    public int ExposedStations => Math.Clamp(Block?.Attributes?["stations"].AsInt(1) ?? 1, 1, InventoryStove.MaxStations);
    float DurationMultiplier => Block?.Attributes?["cookDurationMultiplier"].AsFloat(1) ?? 1;

    /// <summary>Station centres on the top, in block units: one in the middle, else two per row.</summary>
    public (float x, float z)[] StationCenters
    {
        get
        {
            // For n = 3: cols is 2 and rows is 2, giving centres (0.25, 0.25), (0.75, 0.25) and
            // (0.25, 0.75). For n = 1 the single centre is (0.5, 0.5).
            int n = ExposedStations, cols = n == 1 ? 1 : 2, rows = (n + 1) / 2;
            return Enumerable.Range(0, n).Select(i => ((i % cols + 0.5f) / cols, (i / cols + 0.5f) / rows)).ToArray();
        }
    }

    /// <summary>The pot or vessel on the station, raw or cooked; null when the station is bare.</summary>
    public ItemStack? SeatedPot(int station) => inventory.InputSlot(station).Itemstack ?? inventory.OutputSlot(station).Itemstack;

    /// <summary>
    /// Only the input slots of exposed stations are checked.
    /// </summary>
    public bool InReactionMode => Enumerable.Range(0, ExposedStations).Any(i => inventory.InputSlot(i).Itemstack?.Block is ApparatusReactionVessel);

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        inventory.LateInitialize($"stove-{Pos.X}/{Pos.Y}/{Pos.Z}", api);
        // A StovePot is built for every possible station, but OnTick only ticks the exposed ones.
        pots = Enumerable.Range(0, InventoryStove.MaxStations).Select(i => new StovePot(api.World, inventory, i)).ToArray();
        if (api.Side == EnumAppSide.Server) RegisterGameTickListener(OnTick, 500);
    }

    /// <summary>
    /// A stack counts as fuel only when both its burn temperature and its burn duration are
    /// positive.
    /// </summary>
    static bool IsFuel(ItemStack? stack) => stack?.Collectible?.CombustibleProps is { BurnTemperature: > 0, BurnDuration: > 0 };

    static bool IsPot(ItemStack stack) => stack.Collectible is BlockCookingContainer || stack.Block is ApparatusReactionVessel;

    public bool CanIgnite() => !IsBurning && IsFuel(inventory.FuelSlot.Itemstack);

    public bool TryIgnite()
    {
        // CanIgnite is checked first, so Refuel never takes an item while the stove is already
        // burning.
        if (!CanIgnite() || !Refuel()) return false;
        MarkDirty(true);
        return true;
    }

    bool Refuel()
    {
        var fuel = inventory.FuelSlot.Itemstack;
        if (!IsFuel(fuel)) return false;
        fuelTemperature = fuel.Collectible.CombustibleProps.BurnTemperature;
        // The duration is added rather than assigned, so a remainder left by the tick carries into
        // the new burn.
        fuelBurnTime += fuel.Collectible.CombustibleProps.BurnDuration;
        inventory.FuelSlot.TakeOut(1);
        return true;
    }

    public bool CanIgniteVessel() => InReactionMode && !vesselIgnited;

    public bool TryIgniteVessel()
    {
        if (!CanIgniteVessel()) return false;
        vesselIgnited = true;
        MarkDirty(true);
        return true;
    }

    void OnTick(float dt)
    {
        // changed starts true while burning, so every burning tick marks the entity dirty.
        bool wasBurning = IsBurning, changed = IsBurning;
        // When burn time runs out, the next fuel item is taken; if there is none, burn time and
        // fuel temperature both drop to 0 and the fire is out.
        if (IsBurning && (fuelBurnTime -= dt) <= 0 && !Refuel()) fuelBurnTime = fuelTemperature = 0;

        // The step grows with the gap: with dt 0.5 and diff 280, step is 0.5 + 0.5 * 280 / 28 =
        // 5.5 degrees. A gap no bigger than the step snaps straight to the target.
        float target = IsBurning ? fuelTemperature : 20, diff = Math.Abs(target - temperature), step = dt + dt * diff / 28;
        if (diff > 0) { temperature = diff <= step ? target : temperature + Math.Sign(target - temperature) * step; changed = true; }

        for (int i = 0; i < ExposedStations; i++)
            changed |= pots[i].Tick(dt, temperature, DurationMultiplier, ref cookTimes[i]);
        // The argument to MarkDirty is true only when the burning state flipped during this tick.
        if (changed) MarkDirty(wasBurning != IsBurning);
    }

    public bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
    {
        // Selection box 0 (the body) gives station -1, which stands for the fuel slot.
        int station = blockSel.SelectionBoxIndex - 1;
        var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (station >= ExposedStations) return false;
        // The body accepts only fuel. The client returns true once the checks pass, and only the
        // server moves items.
        if (station < 0 && !IsFuel(slot.Itemstack)) return false;
        if (Api.Side == EnumAppSide.Client) return true;

        // For the fuel slot, the whole held stack is offered.
        bool done = station < 0 ? slot.TryPutInto(Api.World, inventory.FuelSlot, slot.StackSize) > 0
            : slot.Empty ? TakeFromStation(byPlayer, station)
            : PutOnStation(slot, station);
        if (done) { slot.MarkDirty(); MarkDirty(true); }
        return done;
    }

    bool PutOnStation(ItemSlot slot, int station)
    {
        var input = inventory.InputSlot(station);
        if (IsPot(slot.Itemstack))
            return SeatedPot(station) == null && slot.TryPutInto(Api.World, input, 1) > 0;
        // Ingredients need a raw pot seated in the input slot and an empty output slot.
        if (input.Empty || !inventory.OutputSlot(station).Empty) return false;
        var ingredients = inventory.IngredientSlots(station);
        // Merging into a non-empty slot that can take more of the held item is tried first, then
        // the first empty slot.
        var target = ingredients.FirstOrDefault(s => !s.Empty && s.CanTakeFrom(slot) && s.GetRemainingSlotSpace(slot.Itemstack) > 0)
            ?? ingredients.FirstOrDefault(s => s.Empty);
        return target != null && slot.TryPutInto(Api.World, target, slot.StackSize) > 0;
    }

    /// <summary>Takes back the cooked pot, else the last ingredient put in, else the pot itself.</summary>
    bool TakeFromStation(IPlayer byPlayer, int station)
    {
        var from = new[] { inventory.OutputSlot(station) }
            .Concat(inventory.IngredientSlots(station).Reverse())
            .Append(inventory.InputSlot(station))
            .FirstOrDefault(s => !s.Empty);
        if (from == null) return false;
        var stack = from.TakeOutWhole();
        // Taking the pot off resets that station's cook time. Vessel ignition is cleared unless
        // another station still holds a vessel.
        if (from == inventory.InputSlot(station)) { cookTimes[station] = 0; if (!InReactionMode) vesselIgnited = false; }
        byPlayer.InventoryManager.TryGiveItemstack(stack, true);
        // Whatever the player's inventory could not take is dropped just above the stove.
        if (stack.StackSize > 0) Api.World.SpawnItemEntity(stack, Pos.UpCopy().ToVec3d().Add(0.5, 0.5, 0.5));
        return true;
    }

    public override void OnBlockBroken(IPlayer? byPlayer = null)
    {
        base.OnBlockBroken(byPlayer);
        if (Api.Side == EnumAppSide.Server) inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        var invTree = new TreeAttribute();
        inventory.ToTreeAttributes(invTree);
        tree["inventory"] = invTree;
        tree.SetFloat("fuelBurnTime", fuelBurnTime);
        tree.SetFloat("fuelTemperature", fuelTemperature);
        tree.SetFloat("temperature", temperature);
        tree.SetBool("vesselIgnited", vesselIgnited);
        // Keys run cookTime0 to cookTime(MaxStations-1), covering every station, exposed or not.
        for (int i = 0; i < cookTimes.Length; i++) tree.SetFloat("cookTime" + i, cookTimes[i]);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
        fuelBurnTime = tree.GetFloat("fuelBurnTime");
        fuelTemperature = tree.GetFloat("fuelTemperature");
        // A missing temperature reads as 20, the resting value OnTick aims for.
        temperature = tree.GetFloat("temperature", 20);
        vesselIgnited = tree.GetBool("vesselIgnited");
        for (int i = 0; i < cookTimes.Length; i++) cookTimes[i] = tree.GetFloat("cookTime" + i);
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        dsc.AppendLine(Lang.Get("Temperature: {0}\u00B0C", (int)temperature));
        if (IsBurning) dsc.AppendLine(Lang.Get("Burning"));
        if (!inventory.FuelSlot.Empty) dsc.AppendLine(Lang.Get("Fuel: {0}x {1}", inventory.FuelSlot.StackSize, inventory.FuelSlot.Itemstack.GetName()));
        for (int i = 0; i < ExposedStations; i++)
        {
            // Bare stations are left out of the info text.
            if (SeatedPot(i) is not { } pot) continue;
            var contents = string.Join(", ", inventory.IngredientSlots(i).Where(s => !s.Empty).Select(s => s.StackSize + "x " + s.Itemstack.GetName()));
            dsc.AppendLine(Lang.Get("industrialstory:stove-station", i + 1, pot.GetName(), contents));
            if (pots[i].GetOutputText() is { Length: > 0 } text) dsc.AppendLine(text);
        }
        if (InReactionMode) dsc.AppendLine(Lang.Get(vesselIgnited ? "industrialstory:stove-vessel-ignited" : "industrialstory:stove-vessel-unlit"));
    }
}
