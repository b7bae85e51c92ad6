/*
 * Drives a game host through a player's actions: placing and using blocks, giving and dropping
 * items, igniting, pumping bellows and waiting. Each test then reads the server's furnace block
 * entity, the loose item entities and the info text each side shows. Built lays out the multiblock
 * around Core and forms it, and Charge drops whole charges over Top and waits for the furnace to
 * take them. Blow and Smelted build on these two, so most tests start from one of those states.
 * SetPool and LoadFromSync skip play, setting the pool or the recipes directly.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;

namespace IndustrialStory.Tests;

/// <summary>The blast furnace: charging from its column and hopper, burning, bellows, smelting, tapping, its recipes and rules.</summary>
public class BlastFurnaceTests
{
    private const string Hematite = "game:nugget-hematite", Magnetite = "game:nugget-magnetite";
    /// <summary>
    /// The column runs from (0,2,-1) to (0,7,-1), one block north of Core: six cells, the "/6" of
    /// the charge info. Top is the cell just above it, Tuyere the easternmost tuyere, and Sand lies
    /// south of Core and one block lower.
    /// </summary>
    private static readonly BlockPos Core = new(0, 1, 0), Top = new(0, 8, -1), Tuyere = new(2, 2, -1), Sand = new(0, 0, 1);

    /// <summary>A north-facing furnace: the core, a brick base, four tuyeres and the brick walls of its six-block column.</summary>
    private static GameHost Built(bool form = true)
    {
        GameHost game = Game.Start();
        game.Place("industrialstory:blastfurnace-north", Core);
        game.Place("game:claybricks-fire", new(0, 1, -1));
        // At level 2 the tuyeres at x -1 and 1 are the column's west and east walls, so only the
        // north and south bricks go at that level.
        foreach (int x in new[] { -2, -1, 1, 2 }) game.Place("industrialstory:blastfurnacetuyere-north", new(x, 2, -1));
        for (int y = 2; y <= 7; y++)
        {
            // Each level from 2 to 7 gets bricks around (x 0, z -1): south at z 0 and north at z
            // -2, plus west and east from level 3 up.
            foreach (var (x, z) in y == 2 ? new[] { (0, 0), (0, -2) } : new[] { (0, 0), (0, -2), (-1, -1), (1, -1) })
                game.Place("game:claybricks-fire", new(x, y, z));
        }
        // Using the core forms the furnace; Built(form: false) leaves it unformed.
        if (form) game.Use(Core);
        return game;
    }

    private static void Drop(GameHost game, string code, int quantity)
    {
        game.Select(game.ServerPlayer.InventoryManagerImpl.Hotbar.GetSlotId(game.ServerPlayer.InventoryManagerImpl.Hotbar.First(s => s.Empty)));
        game.Give(code, quantity);
        game.Drop(Top, quantity);
    }

    /// <summary>Drops the ore, coke and lime of charges into the column and lets the furnace take them.</summary>
    private static void Charge(GameHost game, int charges = 1, string ore = Hematite)
    {
        // One charge is 20 ore, 2 coke and 1 lime. Charge(game, 2) drops 40, 4 and 2, the counts
        // the break test finds loose.
        Drop(game, ore, 20 * charges);
        Drop(game, "game:coke", 2 * charges);
        Drop(game, "game:lime", charges);
        game.Wait(1.5);
    }

    /// <summary>Pumps a bellows into a tuyere once a second.</summary>
    private static void Blow(GameHost game, int seconds)
    {
        for (int i = 0; i < seconds; i++)
        {
            game.Bellows(Tuyere, BlockFacing.EAST, 1);
            game.Wait(1);
        }
    }

    /// <summary>A furnace whose one charge has smelted into its pool.</summary>
    private static GameHost Smelted()
    {
        GameHost game = Built();
        Charge(game);
        game.Ignite(Core);
        // 110 seconds is what smelts one charge: the smelting test sees its first pool after 50
        // plus 60 seconds of blowing.
        Blow(game, 110);
        return game;
    }

    private static BlockEntityBlastFurnace Furnace(GameHost game) => (BlockEntityBlastFurnace)game.Server.World.BlockAccessor.GetBlockEntity(Core);
    private static BlastFurnaceRecipeRegistry Registry(GameHost game) => game.Server.ModLoader.GetModSystem<IndustrialStoryModSystem>().BlastFurnaceRecipeRegistry;
    private static string Code(GameHost game, BlockPos pos) => game.Server.World.BlockAccessor.GetBlock(pos).Code.ToString();
    /// <summary>
    /// Sums the stack sizes of live item entities with that code anywhere in the loaded world.
    /// Entities no longer alive are not counted.
    /// </summary>
    private static int Loose(GameHost game, string code) => game.Server.WorldImpl.LoadedEntities.OfType<EntityItem>().Where(e => e.Alive && e.Itemstack?.Collectible.Code.ToString() == code).Sum(e => e.Itemstack.StackSize);

    /// <summary>A recipe of one ore code, one fuel and one flux, as the recipe files write it.</summary>
    private static string Recipe(string code, string ore = "game:nugget-malachite", int units = 50, string fuel = "game:coke", string flux = "game:lime", string metal = "copper", int priority = 0, bool enabled = true)
        => $$"""[{"code":"{{code}}","priority":{{priority}},"enabled":{{enabled.ToString().ToLowerInvariant()}},"meltingPoint":1100,"oreInputs":[{"codes":["{{ore}}"],"units":{{units}},"unitsPerItem":5}],"fuel":{"codes":["{{fuel}}"],"quantity":2},"fluxes":[{"codes":["{{flux}}"],"quantity":1}],"outputMetal":"{{metal}}"}]""";

    /// <summary>Sets the furnace's molten pool as a saved furnace would hold it.</summary>
    private static void SetPool(GameHost game, int units)
    {
        // Saving the furnace to its own tree and loading it back keeps every other field, so only
        // the pool's units and metal change.
        var tree = new TreeAttribute();
        Furnace(game).ToTreeAttributes(tree);
        tree.SetInt("moltenUnits", units);
        tree.SetString("moltenMetal", "pigiron");
        Furnace(game).FromTreeAttributes(tree, game.Server.World);
    }

    [Fact]
    public void OreCokeAndLimeDroppedIntoTheColumnBecomeChargeBlocksOfTheRecipeAndTheRestWaitsOnTop()
    {
        using GameHost game = Built();
        Drop(game, Hematite, 12);
        Drop(game, Magnetite, 18);
        Drop(game, "game:coke", 2);
        game.Wait(1.5);
        // Twelve hematite, eighteen magnetite and two coke are there, but without lime no charge
        // forms.
        Assert.Equal(0, Furnace(game).ChargeBlockCount);
        Drop(game, "game:lime", 1);
        game.Wait(1.5);

        Assert.Equal(1, Furnace(game).ChargeBlockCount);
        Assert.Equal(0, Loose(game, Hematite) + Loose(game, "game:coke") + Loose(game, "game:lime"));
        // The charge takes 20 ore across both codes: all 12 hematite and 8 magnetite, leaving 10
        // magnetite loose.
        Assert.Equal(10, Loose(game, Magnetite));
        // The charge fills the lowest column cell; the cell above stays air.
        Assert.Equal("industrialstory:blastfurnacecontents-cold", Code(game, new(0, 2, -1)));
        Assert.Equal("game:air", Code(game, new(0, 3, -1)));
        Assert.Contains("Charge: 1/6 blocks, 100 units of Pig iron", game.Info(Core).client);
    }

    [Fact]
    public void AFurnaceLoadedFromDiskKeepsTakingChargeAndAnOldSavesChargeBecomesChargeBlocks()
    {
        using GameHost game = Built();
        Charge(game);
        // ReloadBlockEntity saves the furnace to a tree, unloads it and loads a new one from that
        // tree. Flush runs before the client's info is read.
        game.Server.WorldImpl.Blocks_.ReloadBlockEntity(Core);
        game.Flush();
        Assert.Contains("Charge: 1/6 blocks, 100 units of Pig iron", game.Info(Core).client);
        Charge(game);
        Assert.Equal(2, Furnace(game).ChargeBlockCount);

        // This tree holds the charge as item counts and a recipe code instead of charge blocks. On
        // reload it must become one block of 100 units: 20 hematite at 5 units each.
        var old = new TreeAttribute();
        old.SetBool("isFormed", true);
        var ore = new TreeAttribute();
        ore.SetInt(Hematite, 20);
        old["oreItems"] = ore;
        old.SetString("fuelCode", "game:coke");
        old.SetInt("fuelCount", 2);
        old.SetInt("fluxCount", 1);
        old.SetString("chargeRecipeCode", "pigiron");
        game.Server.WorldImpl.Blocks_.ReloadBlockEntity(Core, old);
        Assert.Equal((1, 100), (Furnace(game).ChargeBlockCount, Furnace(game).OreUnits));
    }

    [Fact]
    public void AnUnformedFurnaceTakesNoCharge()
    {
        using GameHost game = Built(form: false);
        Charge(game);
        Assert.Equal(0, Furnace(game).ChargeBlockCount);
        // The unformed furnace leaves all 20 hematite lying loose.
        Assert.Equal(20, Loose(game, Hematite));
    }

    [Fact]
    public void HopperSlotsTakeOnlyTheirRolesItemsAndTheFurnaceChargesFromThem()
    {
        using GameHost game = Built();
        game.Place("industrialstory:blastfurnacehopper", Top);
        game.Use(Top);
        string Put(int slot) => ClientScreen.MoveSlot(game, slot, true, 20);
        game.Give(Hematite, 20);
        // Each item kind is first refused by slots of the other roles (seen as ": empty" in the
        // result), then put into its own.
        Assert.All(new[] { Put(2), Put(3) }, moved => Assert.Contains(": empty", moved));
        Put(0);
        game.Select(1);
        game.Give("game:coke", 2);
        Assert.All(new[] { Put(1), Put(3) }, moved => Assert.Contains(": empty", moved));
        Put(2);
        game.Select(2);
        game.Give("game:lime");
        Assert.Contains(": empty", Put(1));
        Put(3);
        Assert.Contains("Ore: 20x Hematite nugget\nFuel: 2x Coke\nFlux: 1x Lime", game.Info(Top).client);

        game.Wait(1.5);
        Assert.Equal(1, Furnace(game).ChargeBlockCount);
        Assert.Contains("Empty", game.Info(Top).client);
    }

    [Fact]
    public void ItIgnitesOnlyWithFuelInItsFrontChargeAndThenBurnsLit()
    {
        using GameHost game = Built();
        // With no charge there is no fuel in the front charge, so ignition fails.
        game.Ignite(Core);
        Assert.False(Furnace(game).IsBurning);
        Charge(game);
        game.Ignite(Core);
        game.Wait(1.5);
        Assert.True(Furnace(game).IsBurning);
        Assert.Equal("industrialstory:blastfurnacecontents-lit", Code(game, new(0, 2, -1)));
        Assert.Contains("Temperature:", game.Info(Core).client);
    }

    [Fact]
    public void BellowsAirThroughATuyereHeatsTheBurningFurnaceBeyondItsCapWithoutAir()
    {
        using GameHost game = Built();
        Charge(game);
        Assert.True(game.Bellows(Tuyere, BlockFacing.EAST, 1));
        game.Ignite(Core);
        game.Wait(100);
        float withoutAir = Furnace(game).FurnaceTemperature;
        // Without air, 100 seconds heat the furnace to at least 850 but not past BaseTempCap,
        // short of pig iron's 1150 melting point, so nothing smelts.
        Assert.InRange(withoutAir, 850, BlockEntityBlastFurnace.BaseTempCap);
        Assert.DoesNotContain("Smelting", game.Info(Core).server);
        Blow(game, 30);
        Assert.True(Furnace(game).FurnaceTemperature > 1150);
    }

    [Fact]
    public void AtItsMeltingPointTheChargeSmeltsIntoTheMoltenPoolAndInfoShowsItOnTheClient()
    {
        using GameHost game = Built();
        Charge(game, 2);
        game.Ignite(Core);
        Blow(game, 50);
        string client = game.Info(Core).client;
        // After 50 seconds of air the first charge is partly smelted, between 1 and 99 percent,
        // and both charges are still counted.
        Assert.Matches(@"Smelting: [1-9]\d?%", client);
        Assert.Contains("Charge: 2/6 blocks, 200 units of Pig iron", client);
        Assert.Matches(@"Temperature: 1[2-5]\d\d°C", client);

        // Sixty more seconds finish one charge: 100 units reach the pool, one charge block remains
        // and the upper cell is air again.
        Blow(game, 60);
        Assert.Contains("Molten pool: 100 units of Pig iron", game.Info(Core).client);
        Assert.Contains("Charge: 1/6 blocks", game.Info(Core).client);
        Assert.Equal("game:air", Code(game, new(0, 3, -1)));
    }

    [Fact]
    public void TappingWithAHammerPoursThePoolIntoCastingSandInFrontAndBelowOrShowsAnError()
    {
        using GameHost game = Smelted();
        game.Select(5);
        game.Give("game:hammer-copper");
        // Shift-using the core's south face with the hammer taps it. Without sand below the tap,
        // this fails, shows the error and keeps the pool.
        Assert.False(game.Use(Core, BlockFacing.SOUTH, shift: true));
        Assert.Equal("[error] No casting sand or mold below the tap", game.Client.ShownMessages.Last());
        Assert.Equal(100, Furnace(game).MoltenUnits);

        game.Place("industrialstory:castingsand", Sand);
        game.Select(6);
        game.Give("industrialstory:ingot-pigiron");
        game.Use(Sand);
        game.Select(5);
        // After the sand is used with a pig iron ingot in hand, the tap moves all 100 units into
        // it, half of its 200.
        Assert.True(game.Use(Core, BlockFacing.SOUTH, shift: true));
        Assert.Equal(0, Furnace(game).MoltenUnits);
        Assert.Contains("100/200 units of liquid Pig iron bit", game.Info(Sand).client);
        Assert.DoesNotContain("Molten pool", game.Info(Core).client);
    }

    [Fact]
    public void BreakingTheCoreDropsTheChargeAndEmptiesTheColumn()
    {
        using GameHost game = Built();
        Charge(game, 2);
        game.Break(Core);
        // Two charges come back loose as 40 hematite, 4 coke and 2 lime; the charge cell is
        // cleared and the walls stay.
        Assert.Equal((40, 4, 2), (Loose(game, Hematite), Loose(game, "game:coke"), Loose(game, "game:lime")));
        Assert.Equal("game:air", Code(game, new(0, 2, -1)));
        Assert.Equal("game:claybricks-fire", Code(game, new(0, 4, 0)));
    }

    [Fact]
    public void HandbookPagesOfTheOreFluxAndPigIronShowTheFurnaceSectionOnTheClient()
    {
        using GameHost game = Game.Start();
        Assert.Matches(@"Used in a blast furnace\n.*\[Lime\].*= \[20x Pig iron bit\]  at 1150°C", ClientScreen.Handbook(game, "game:lime"));
        Assert.Contains("Smelted in a blast furnace from", ClientScreen.Handbook(game, "industrialstory:ingot-pigiron"));
        Assert.Contains("Used in a blast furnace", ClientScreen.Handbook(game, Hematite));
    }

    [Fact]
    public void RecipesResolveWithWholeItemsDistinctIngredientsAndAMetalBitAndTheirItemsTakeOneRole()
    {
        using GameHost game = Game.Start();
        BlastFurnaceRecipeRegistry registry = Registry(game);
        // With 5 units per item, 50 units means 10 ore items. Only b, a, h and i survive. b leads
        // on priority 5, and the first "a" (copper) is kept over the second. c's 52 units cannot
        // be made of whole items, d burns its own ore, e has no metal bit, f is disabled, and g is
        // refused too.
        registry.LoadFromSync([
            Recipe("a"), Recipe("b", metal: "pigiron", priority: 5), Recipe("h", ore: "game:nugget-*", flux: "game:powder-borax", metal: "lead"),
            Recipe("c", units: 52), Recipe("d", fuel: "game:nugget-malachite"), Recipe("e", metal: "nosuchmetal"), Recipe("f", enabled: false),
            Recipe("a", metal: "tin"), Recipe("g", units: 1605), Recipe("i", flux: "game:nugget-galena", metal: "tin")]);

        Assert.Equal(["b", "a", "h", "i"], registry.Recipes.Select(r => r.Code));
        Assert.Equal("industrialstory:metalbit-pigiron", MetalResolve.BitItem(game.Server.World, registry.Recipes[0].OutputMetal).Code.ToString());
        Assert.Equal("copper", registry.GetRecipeByCode("a").OutputMetal);
        ItemStack Stack(string code) => new(game.FindCollectible(game.Server.World, code));
        // Galena is an ore under h's nugget-* and i's flux, yet it classifies only as Ore.
        // Charcoal is in no kept recipe, so it is None.
        Assert.Equal([EnumBlastFurnaceIngredient.Ore, EnumBlastFurnaceIngredient.Fuel, EnumBlastFurnaceIngredient.Flux, EnumBlastFurnaceIngredient.None],
            new[] { "game:nugget-galena", "game:coke", "game:powder-borax", "game:charcoal" }.Select(c => BlastFurnaceIngredientCategory.Classify(registry, Stack(c))));
    }

    [Fact]
    public void AChargeTakesItsOreAcrossCodesButItsFuelAndEachFluxFromOneCode()
    {
        using GameHost game = Game.Start();
        BlastFurnaceRecipe pigIron = Registry(game).GetRecipeByCode("pigiron");
        // The pig iron charge needs 20 ore items: all 12 hematite and 8 of the 30 magnetite. Of
        // the 3 coke it takes 2.
        Assert.True(pigIron.TryAllocate(new Dictionary<string, int> { [Hematite] = 12, [Magnetite] = 30, ["game:coke"] = 3, ["game:lime"] = 1 }, out var charge));
        Assert.Equal(new Dictionary<string, int> { [Hematite] = 12, [Magnetite] = 8 }, charge.OreItems);
        Assert.Equal((2, 1), (charge.FuelItems["game:coke"], charge.FluxItems["game:lime"]));
        // Twelve plus seven is 19 ore items, one short, so nothing is allocated.
        Assert.False(pigIron.TryAllocate(new Dictionary<string, int> { [Hematite] = 12, [Magnetite] = 7, ["game:coke"] = 2, ["game:lime"] = 1 }, out _));

        BlastFurnaceRecipeRegistry registry = Registry(game);
        // The fuel text closes and reopens the JSON string, so the recipe lists coke and charcoal
        // as two fuel codes.
        registry.LoadFromSync([Recipe("a", fuel: "game:coke\",\"game:charcoal")]);
        var available = new Dictionary<string, int> { ["game:nugget-malachite"] = 10, ["game:coke"] = 1, ["game:charcoal"] = 1, ["game:lime"] = 1 };
        // One coke plus one charcoal is two fuel items but from two codes, so allocation fails;
        // two charcoal succeed.
        Assert.False(registry.Recipes[0].TryAllocate(available, out _));
        available["game:charcoal"] = 2;
        Assert.True(registry.Recipes[0].TryAllocate(available, out charge));
        Assert.Equal(2, charge.FuelItems.Single(f => f.Key == "game:charcoal").Value);
    }

    [Fact]
    public void APoolAndItsChargesHoldOneMetal()
    {
        using GameHost game = Built();
        Registry(game).LoadFromSync([Registry(game).SyncJsons[0], Recipe("copper")]);
        Charge(game);
        Drop(game, "game:nugget-malachite", 10);
        Drop(game, "game:coke", 2);
        Drop(game, "game:lime", 1);
        game.Wait(1.5);
        Assert.Equal(1, Furnace(game).ChargeBlockCount);
        // With a pig iron charge in the column, the copper charge is refused and its 10 malachite
        // stay loose.
        Assert.Equal(10, Loose(game, "game:nugget-malachite"));

        game.Break(Core);
        game.Place("industrialstory:blastfurnace-north", Core);
        game.Use(Core);
        // The rebuilt furnace starts with 100 units of pig iron in its pool, so the charge taken
        // next is pig iron.
        SetPool(game, 100);
        Charge(game);
        Assert.Equal(1, Furnace(game).ChargeBlockCount);
        Assert.Equal("pigiron", Furnace(game).ChargeRecipe.OutputMetal);
    }

    [Fact]
    public void NoBatchStartsThatWouldOverfillThePool()
    {
        using GameHost game = Built();
        Charge(game);
        // This leaves room for 50 units, less than one charge's 100. The pool stays at 1550, which
        // puts the capacity at 1600.
        SetPool(game, BlockEntityBlastFurnace.MoltenUnitCapacity - 50);
        game.Ignite(Core);
        Blow(game, 60);
        Assert.True(Furnace(game).FurnaceTemperature > 1150);
        Assert.DoesNotContain("Smelting", game.Info(Core).server);
        Assert.Equal(1550, Furnace(game).MoltenUnits);
    }

    [Fact]
    public void EachCokeBurnsAnHourAndTheFurnaceGoesOutWhenItsFrontChargeHasNoneLeft()
    {
        using GameHost game = Built();
        Charge(game, 2);
        game.Ignite(Core);
        game.Wait(230);
        // The front charge's two coke still burn at 230 seconds and are gone by 250. The second
        // charge's coke does not keep the fire going, and nothing smelted without air, so both
        // charge blocks remain.
        Assert.True(Furnace(game).IsBurning);
        game.Wait(20);
        Assert.False(Furnace(game).IsBurning);
        Assert.False(Furnace(game).CanIgnite());
        Assert.Equal(2, Furnace(game).ChargeBlockCount);
    }
}
