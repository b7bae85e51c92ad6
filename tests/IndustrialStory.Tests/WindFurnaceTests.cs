/*
 * Tests for the wind furnace multiblock and its dialog inventory. Built places a firebox and its
 * eight-block stack, optionally leaving one part out. Formed forms the structure and opens its
 * dialog, and Charged then loads coke, a crucible and a charge and lights it. Put and
 * ClientScreen.MoveSlot move stacks between the held slot and furnace slots. The tests cover
 * forming and dismantling, fuel and ash, firing and smelting in crucibles, pouring into casting
 * sand, the dialog text and slot rules.
 */
using System.Text.RegularExpressions;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;

namespace IndustrialStory.Tests;

/// <summary>The wind furnace, and through it the multiblock rules that its five fellow machines share.</summary>
public class WindFurnaceTests
{
    /// <summary>
    /// Stack is the part block as placed. Dummy is what each part becomes while the furnace is
    /// formed.
    /// </summary>
    private const string Stack = "industrialstory:windfurnacestack", Dummy = "industrialstory:multiblock-dummy";
    private static readonly BlockPos Core = new(0, 1, 0);

    /// <summary>
    /// The stack rises from height 1 + y, where y runs from 0 to 7. An east-facing furnace puts it
    /// in the column at x + 1, and any other side puts it at z - 1, next to the firebox at Core.
    /// </summary>
    private static BlockPos Part(int y, string side = "north") => side == "east" ? new(1, 1 + y, 0) : new(0, 1 + y, -1);

    /// <summary>The firebox facing the side and its eight stack parts, all but the one at the given height.</summary>
    private static GameHost Built(string side = "north", int missing = -1)
    {
        GameHost game = Game.Start();
        game.Place("industrialstory:windfurnacefirebox-" + side, Core);
        // The default missing value of -1 matches no height, so all eight parts are placed.
        for (int y = 0; y < 8; y++) if (y != missing) game.Place(Stack, Part(y, side));
        return game;
    }

    /// <summary>A formed furnace with its dialog open.</summary>
    private static GameHost Formed()
    {
        GameHost game = Built();
        game.Use(Core);
        // The first use forms the furnace and the second opens its dialog.
        game.Use(Core);
        return game;
    }

    /// <summary>A formed furnace burning coke, with the crucible and its charge in the first cooking slot.</summary>
    private static GameHost Charged(string crucible, string charge, int quantity)
    {
        GameHost game = Formed();
        Put(game, 0, "game:coke", 8);
        Put(game, 1, crucible);
        // Slot 0 holds fuel, slot 1 the crucible, and slot 3 is the first cooking slot.
        Put(game, 3, charge, quantity);
        game.Ignite(Core);
        return game;
    }

    private static void Put(GameHost game, int slot, string code, int quantity = 1)
    {
        game.Give(code, quantity);
        // Passing true moves the quantity from the held slot into the furnace slot. The calls with
        // false below take from the furnace slot into the held one.
        ClientScreen.MoveSlot(game, slot, true, quantity);
    }

    private static BlockEntityWindFurnace Furnace(GameHost game) => (BlockEntityWindFurnace)game.Server.World.BlockAccessor.GetBlockEntity(Core);
    private static string Code(GameHost game, BlockPos pos) => game.Server.World.BlockAccessor.GetBlock(pos).Code.ToString();
    /// <summary>
    /// Returns null for an empty slot.
    /// </summary>
    private static string Code(ItemSlot slot) => slot.Itemstack?.Collectible.Code.ToString();

    [Fact]
    public void BuiltFurnaceFormsOnRightClickAndItsPartsPassUseToTheCore()
    {
        using GameHost game = Built();
        Assert.Contains("right-click to form", game.Info(Core).client);
        game.Use(Core);
        Assert.Contains("Formed", game.Info(Core).server);
        Assert.Contains("Formed", game.Info(Core).client);
        // Once formed, every one of the eight stack positions holds the dummy block.
        Assert.All(Enumerable.Range(0, 8), y => Assert.Equal(Dummy, Code(game, Part(y))));
        // Using a dummy part opens the core's dialog.
        game.Use(Part(5));
        Assert.StartsWith("== Wind furnace", ClientScreen.Dialogs(game));
    }

    [Fact]
    public void FurnaceWithAPartMissingRefusesToFormAndNamesThePart()
    {
        using GameHost game = Built(missing: 7);
        game.Use(Core);
        Assert.False(Furnace(game).IsFormed);
        // With the top part missing, the message counts one missing part of the stack kind.
        Assert.Contains("missing or wrong: 1 " + Stack, game.Client.ShownMessages.Last());
        Assert.Contains("1 parts missing", game.Info(Core).server);
        // A failed attempt leaves the placed parts as they are, not turned into dummies.
        Assert.Equal(Stack, Code(game, Part(0)));
    }

    [Fact]
    public void BreakingTheCoreOfATurnedFurnaceRestoresItsParts()
    {
        using GameHost game = Built("east");
        game.Use(Core);
        Assert.Equal(Dummy, Code(game, Part(3, "east")));
        game.Break(Core);
        // Breaking the core puts the original stack block back at each of the eight positions of
        // the east-facing layout.
        Assert.All(Enumerable.Range(0, 8), y => Assert.Equal(Stack, Code(game, Part(y, "east"))));
    }

    [Fact]
    public void BreakingAPartDismantlesTheFurnaceAndPutsTheFireOutAndOnlyAFormedFurnaceWithCokeIgnites()
    {
        using GameHost game = Formed();
        BlockEntityWindFurnace furnace = Furnace(game);
        game.Ignite(Core);
        // Igniting without coke fails.
        Assert.False(furnace.IsBurning);
        Put(game, 0, "game:coke", 2);
        game.Ignite(Core);
        game.Wait(5);
        Assert.True(furnace.IsBurning);

        game.Break(Part(4));
        Assert.Equal("game:air", Code(game, Part(4)));
        // Only the broken part is gone, and the other parts go back to stack blocks.
        Assert.Equal(Stack, Code(game, Part(3)));
        Assert.Contains("parts missing", game.Info(Core).client);
        Assert.False(furnace.IsBurning);
        // Dismantling puts out the fire and resets the furnace temperature to 20.
        Assert.Equal(20, furnace.furnaceTemperature);
        game.Ignite(Core);
        Assert.False(furnace.IsBurning);
        // One of the two coke was used during the 5 s of burning, and the unformed furnace will
        // not light again.
        Assert.Equal(1, furnace.Inventory[0].StackSize);
    }

    [Fact]
    public void CokeBurnsEverHotterAndEachCokeLeavesWoodAsh()
    {
        using GameHost game = Formed();
        BlockEntityWindFurnace furnace = Furnace(game);
        Put(game, 0, "game:coke", 3);
        game.Ignite(Core);
        game.Wait(10);
        float early = furnace.furnaceTemperature;
        Assert.True(early > 100);
        game.Wait(50);
        Assert.True(furnace.furnaceTemperature > early);
        Assert.Equal(1, furnace.Inventory[0].StackSize);
        Assert.Equal("industrialstory:woodash", Code(furnace.Inventory[8]));
        // Two coke burned and one remains, and slot 8 holds one wood ash for each coke burned.
        Assert.Equal(2, furnace.Inventory[8].StackSize);
    }

    [Theory]
    [InlineData(4, "fired")]
    [InlineData(3, "unseasoned")]
    public void FourBoraxPowderFireAnUnseasonedCrucible(int borax, string crucible)
    {
        using GameHost game = Charged("industrialstory:graphitecrucible-unseasoned", "game:powder-borax", borax);
        game.Wait(200);
        BlockEntityWindFurnace furnace = Furnace(game);
        Assert.Equal("industrialstory:graphitecrucible-" + crucible, Code(furnace.Inventory[1]));
        // Four borax are used up in firing the crucible. With three, the crucible stays unseasoned
        // and the powder stays in slot 3.
        Assert.Equal(borax == 4, furnace.Inventory[3].Empty);
    }

    [Fact]
    public void OreMeltsInAFiredCrucibleIntoACrucibleOfMoltenMetalThatPoursOutIntoAMoldLeavingTheFiredCrucible()
    {
        using GameHost game = Charged("industrialstory:graphitecrucible-fired", "game:nugget-malachite", 10);
        game.Wait(150);
        BlockEntityWindFurnace furnace = Furnace(game);
        Assert.True(furnace.Inventory[1].Empty && furnace.Inventory[3].Empty);
        ItemStack smelted = furnace.Inventory[2].Itemstack;
        Assert.Equal("industrialstory:graphitecrucible-smelted", smelted.Collectible.Code.ToString());
        var (metal, units) = ((BlockSmeltedContainer)smelted.Collectible).GetContents(game.Server.World, smelted);
        Assert.Equal("game:ingot-copper", metal.Collectible.Code.ToString());
        // Ten malachite nuggets give 50 units of copper, 5 per nugget, and the crucible and charge
        // slots are both left empty.
        Assert.Equal(50, units);

        BlockPos mold = new(3, 1, 3);
        game.Place("industrialstory:castingsand", mold);
        game.Give("game:ingot-copper");
        // Using a copper ingot on the casting sand prepares the mold before the pour.
        game.Use(mold);
        game.Select(1);
        ClientScreen.MoveSlot(game, 2, false, 1);
        // Holding use for 5 s pours the whole 50 units, and the hand then holds the fired crucible
        // again.
        game.Use(mold, seconds: 5);
        Assert.Equal(50, ((BlockEntityCastingSand)game.Server.World.BlockAccessor.GetBlockEntity(mold)).FillLevel);
        Assert.Equal("industrialstory:graphitecrucible-fired", Code(game.HeldSlot()));
    }

    [Fact]
    public void DialogShowsTheTemperaturesFuelAndSmeltingProgress()
    {
        using GameHost game = Charged("industrialstory:graphitecrucible-fired", "game:nugget-malachite", 10);
        game.Wait(20);
        string dialog = ClientScreen.Dialogs(game);
        // After 20 s the furnace reads above 500 °C and the crucible above 100 °C. The crucible
        // heats more slowly than the furnace.
        Assert.True(int.Parse(Regex.Match(dialog, @"Furnace: (\d+) °C").Groups[1].Value) > 500);
        Assert.True(int.Parse(Regex.Match(dialog, @"Crucible: (\d+) °C").Groups[1].Value) > 100);
        Assert.Matches(@"Fuel: \d+/40 s", dialog);
        // Smelting has not started yet, so it reads 0 of its 15 s.
        Assert.Contains("Smelting: 0/15 s", dialog);
        Assert.Contains("Will create 50 units of Copper ingot", dialog);
    }

    [Fact]
    public void FuelSlotTakesOnlyCokeCrucibleSlotOnlyGraphiteCruciblesAndCookingSlotsNeedACrucible()
    {
        using GameHost game = Formed();
        InventoryBase inventory = Furnace(game).Inventory;
        game.Select(1);
        game.Give("game:charcoal");
        // Charcoal is refused by the fuel slot, the crucible slot and the ash slot 8.
        foreach (int slot in new[] { 0, 1, 8 }) ClientScreen.MoveSlot(game, slot, true, 1);
        Assert.True(inventory[0].Empty && inventory[1].Empty && inventory[8].Empty);
        game.Select(0);

        var ore = new DummySlot(new ItemStack(game.Server.World.GetItem(new AssetLocation("game:nugget-malachite")), 5));
        // A cooking slot offers no room for ore until a crucible is seated.
        Assert.Null(inventory.GetBestSuitedSlot(ore).slot);
        Put(game, 1, "industrialstory:graphitecrucible-fired");
        Assert.Equal(inventory[3], inventory.GetBestSuitedSlot(ore).slot);
        Put(game, 3, "game:nugget-malachite", 5);
        game.Select(5);
        // Taking the crucible out of slot 1 empties the cooking slot.
        ClientScreen.MoveSlot(game, 1, false, 1);
        Assert.True(inventory[3].Empty);
        // The 5 nuggets come out as one dropped item entity in the world.
        Assert.Contains(game.Server.WorldImpl.LoadedEntities, e => e is EntityItem { Itemstack.StackSize: 5 });
    }
}
