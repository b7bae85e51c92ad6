/*
 * Drives a running game through the industrial machines and checks what the server and client
 * report. Blocks are stacked in columns and items are moved into dialog slots. Gas is poured into
 * pipes with the /amgasfill command, and time is advanced before reading machine inventories, pipe
 * snapshots, dropped items and info or dialog text. Each test starts its own game and disposes it
 * at the end. The helpers go through the pipe network service and the server block accessor, so
 * they only work while the game a test started is running.
 */
using IndustrialStory.IndustrialMachines;
using IndustrialStory.PipeNetwork;
using IndustrialStory.PipeNetwork.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Host;

namespace IndustrialStory.Tests;

/// <summary>The industrial machines: the retort chamber over its firebox, the condenser, the dry scrubber and the packed-bed tower.</summary>
public class IndustrialMachineTests
{
    const string UpPipe = "industrialstory:pipe-plain-ud", CapU = "industrialstory:pipe-cap-u", CapD = "industrialstory:pipe-cap-d", CoalGas = "industrialstory:coalgas", TownGas = "industrialstory:towngas";
    const string Scrubber = "industrialstory:dryscrubber", Tubing = "industrialstory:condensertubing";
    /// <summary>
    /// The three paused reasons a machine's client info can show; tests match them as substrings,
    /// so they must keep the machine's exact wording.
    /// </summary>
    const string NotHot = "Paused: not hot enough", Unfit = "Paused: not formed or not fired", NoRoom = "Paused: input missing or no room for output";

    /// <summary>
    /// Takes y first, since most tests build straight up a column at x 0 and z 0: At(3, 2) is x 2,
    /// y 3, z 0.
    /// </summary>
    static BlockPos At(int y, int x = 0, int z = 0) => new(x, y, z);

    /// <summary>
    /// Gives the items to the player, then moves that many into the given slot of the open dialog,
    /// so a dialog must already be open through game.Use.
    /// </summary>
    static void Put(GameHost game, int slot, string code, int quantity)
    {
        game.Give(code, quantity);
        ClientScreen.MoveSlot(game, slot, true, quantity);
    }

    /// <summary>
    /// Aims the player at the block first, so the command acts on the block being looked at.
    /// </summary>
    static void Fill(GameHost game, BlockPos pos, string gas, int litres)
    {
        game.Look(pos);
        game.Command($"/amgasfill {gas} {litres}");
    }

    static PipeNetwork.Model.PipeNetworkSnapshot Pipe(BlockPos pos) => PipeNetworkSystem.Service!.Inspect(pos);

    /// <summary>
    /// Formats a slot as "Nx code", or as an empty string when it is empty, so a whole inventory
    /// compares as one array, e.g. ["", "2x game:coke"].
    /// </summary>
    static string Code(ItemSlot slot) => slot.Empty ? "" : slot.StackSize + "x " + slot.Itemstack.Collectible.Code;

    /// <summary>
    /// Lists the living dropped item entities in sorted order, so assertions do not depend on the
    /// order in which they were spawned.
    /// </summary>
    static string[] Ground(GameHost game) => game.Server.WorldImpl.LoadedEntities.OfType<EntityItem>().Where(e => e.Alive).Select(e => e.Itemstack.StackSize + "x " + e.Itemstack.Collectible.Code).Order().ToArray();

    /// <summary>Places the blocks upwards from y 0 in column x (null leaves a gap).</summary>
    static void Column(GameHost game, int x, params string[] codes)
    {
        for (int y = 0; y < codes.Length; y++) if (codes[y] != null) game.Place(codes[y], At(y, x));
    }

    static BlockEntityIndustrialMachine Machine(GameHost game, BlockPos pos) => game.Server.World.BlockAccessor.GetBlockEntity<BlockEntityIndustrialMachine>(pos);

    [Fact]
    public void TheFireboxTakesFuelInItsDialogIgnitesAndHeats()
    {
        using GameHost game = Game.Start();
        game.Place("industrialstory:retortfirebox", At(1));
        game.Use(At(1));
        // The coal is offered after the charcoal, yet the dialog then shows only the 4 charcoal:
        // the firebox slot refuses the ore.
        Put(game, 0, "game:charcoal", 4);
        Put(game, 0, "game:ore-bituminouscoal", 1);
        Assert.Equal("== Retort firebox\nslot 0: 4x game:charcoal\nFurnace: 20 °C\nFuel: 0/0 s", ClientScreen.Dialogs(game));
        // Ignition reports success. After 30 s one charcoal has gone into the fire, leaving 3,
        // with 84 of its 100 s of burn left.
        Assert.True(game.Ignite(At(1)));
        game.Wait(30);
        Assert.Contains("Burning", game.Info(At(1)).client);
        Assert.Contains("slot 0: 3x game:charcoal\nFurnace: 438 °C\nFuel: 84/100 s", ClientScreen.Dialogs(game));
    }

    [Fact]
    public void AFormedRetortOverItsFireboxWaitsForFireAndHeatHoldsItsBatchCokesCoalAndPushesItsGasUp()
    {
        using GameHost game = Game.Start();
        // From the bottom: a gap at y 0, the firebox at y 1, the chamber on it, then a pipe and a
        // down-facing cap above to take the gas.
        Column(game, 0, null, "industrialstory:retortfirebox", "industrialstory:retortchamber", UpPipe, CapD);
        game.Use(At(1));
        Put(game, 0, "game:charcoal", 4);
        ClientScreen.CloseDialogs(game);
        game.Use(At(2));
        game.Use(At(2));
        Assert.StartsWith("== Retort chamber\nslot 0: empty\nslot 1: empty", ClientScreen.Dialogs(game));
        Put(game, 0, "game:ore-bituminouscoal", 4);
        game.Wait(2);
        // Fuel alone is not enough: while the firebox is unlit, the chamber reports that it is not
        // formed or not fired.
        Assert.Contains(Unfit, game.Info(At(2)).client);
        game.Ignite(At(1));
        game.Wait(5);
        // Lit but still heating, the chamber pauses for heat, and its dialog shows this as an idle
        // condition.
        Assert.Contains(NotHot, game.Info(At(2)).client);
        Assert.Contains("Idle (condition)", ClientScreen.Dialogs(game));
        game.Wait(55);
        // The handbook recipe turns 2 coal into 1 coke per 10 s batch at 600 C or more. So the
        // first batch has used 2 of the 4 coal, and the second is 2 s, or 20%, in.
        Assert.Contains("Running\nRunning: 20%", game.Info(At(2)).client);
        Assert.Contains("slot 0: 2x game:ore-bituminouscoal\nslot 1: 1x game:coke\nRunning", ClientScreen.Dialogs(game));
        // Trying to take the remaining two coal back out while the chamber runs leaves them in the
        // slot.
        ClientScreen.MoveSlot(game, 0, false, 2);
        Assert.Equal("2x game:ore-bituminouscoal", Code(Machine(game, At(2)).Inventory[0]));
        game.Wait(20);
        // Twenty seconds later both batches are done, and the 4 coal have become 2 coke.
        Assert.Equal(["", "2x game:coke"], Machine(game, At(2)).Inventory.Select(Code));
        // The coal gas from the batches has been pushed up into the pipe above the chamber.
        Assert.Equal(CoalGas, Pipe(At(3)).MediumCode);
        Assert.Equal(11, Pipe(At(3)).VolumeLitres, 3);
    }

    [Fact]
    public void AnEmptyRetortGivenItsFireTellsTheClientItIsIdleNoLongerPaused()
    {
        using GameHost game = Game.Start();
        Column(game, 0, null, "industrialstory:retortfirebox", "industrialstory:retortchamber");
        game.Use(At(1));
        Put(game, 0, "game:charcoal", 4);
        ClientScreen.CloseDialogs(game);
        game.Use(At(2));
        game.Wait(2);
        Assert.Contains(Unfit, game.Info(At(2)).client);
        game.Ignite(At(1));
        game.Wait(5);
        var (server, client) = game.Info(At(2));
        // Compares two pairs at once: the client text must equal the expected idle text, and the
        // server text must equal the client text.
        Assert.Equal(("industrialstory:retortchamber\nIdle\nFormed", server), (client, client));
    }

    [Fact]
    public void TheCondenserFormsWithItsTubingTakesCoalGasFromItsPipeAndDrainsTarIntoItsOutlet()
    {
        using GameHost game = Game.Start();
        // Stands the player at z -5, clear of the structure built at z 0 and the outlet at z -1
        // and -2.
        game.Teleport(0.5, 1, -5);
        // The drain sits at x 0, y 1, with its outlet pipe to the north at z -1, capped at z -2.
        // Tubing fills the columns above and beside it, and gas goes in through a west-east pipe
        // with a west cap at y 3.
        game.Place("industrialstory:condenserdrain-north", At(1));
        Column(game, 0, null, null, Tubing, Tubing);
        Column(game, 1, null, Tubing, Tubing, Tubing, null);
        Column(game, 2, null, null, null, "industrialstory:pipe-plain-we");
        game.Place("industrialstory:pipe-cap-w", At(3, 3));
        game.Place("industrialstory:pipe-plain-ns", At(1, 0, -1));
        game.Place("industrialstory:pipe-cap-s", At(1, 0, -2));
        Fill(game, At(3, 2), "coalgas", 40);
        game.Wait(2);
        Assert.Contains(Unfit, game.Info(At(1)).client);
        // Until this use on the drain, the formed condenser reports the paused text; after it, it
        // runs.
        game.Use(At(1));
        game.Wait(12);
        // Ten litres of gas make 1 L of tar per 5 s batch, so in 12 s two batches finish and the
        // third is 2 s, or 40%, in. The inlet pipe is drawn down to 0 L, and 2 L of tar have
        // reached the outlet.
        Assert.Contains("Running\nCondensate: 0/50 L\nRunning: 40%", game.Info(At(1)).client);
        Assert.Equal(0, Pipe(At(3, 2)).VolumeLitres, 3);
        Assert.Equal("industrialstory:coaltarportion", Pipe(At(1, 0, -1)).MediumCode);
        Assert.Equal(2, Pipe(At(1, 0, -1)).VolumeLitres, 3);
    }

    [Fact]
    public void TheDryScrubberTurnsCoalGasIntoTownGasAndSpendsEachIronOxideChargeOverAHundredBatches()
    {
        using GameHost game = Game.Start();
        // From the bottom: an up-facing cap, the inlet pipe, the scrubber and its outlet pipe at y
        // 3.
        Column(game, 0, CapU, UpPipe, Scrubber, UpPipe);
        game.Use(At(2));
        // Two iron oxide powders are two charges, each lasting 100 batches.
        Put(game, 0, "game:powder-iron-oxide", 2);
        var scrubber = (BlockEntityDryScrubber)Machine(game, At(2));
        Fill(game, At(1), "coalgas", 40);
        game.Wait(3);
        Assert.Contains("Running", game.Info(At(2)).client);
        game.Wait(67);
        Assert.Equal(TownGas, Pipe(At(3)).MediumCode);
        Assert.Equal(["1x game:powder-iron-oxide", ""], scrubber.Inventory.Select(Code));
        // One charge has left slot 0 for the machine, and TreatmentCount shows 35 batches on it.
        Assert.Equal(35, scrubber.TreatmentCount);
        for (int i = 0; i < 2; i++)
        {
            Fill(game, At(1), "coalgas", 40);
            game.Wait(70);
        }
        // After three fills the totals fit 105 batches: one full charge of 100, now spent oxide in
        // slot 1, plus 5 on the second charge taken from slot 0.
        Assert.Equal(["", "1x industrialstory:spentoxide"], scrubber.Inventory.Select(Code));
        Assert.Equal(5, scrubber.TreatmentCount);
    }

    [Fact]
    public void AScrubberWhoseGasOutletIsFullPausesUntilAPipeTakesItsGas()
    {
        using GameHost game = Game.Start();
        // No pipe sits above the scrubber, so its gas-out buffer has nowhere to empty.
        Column(game, 0, CapU, UpPipe, Scrubber);
        game.Use(At(2));
        Put(game, 0, "game:powder-iron-oxide", 1);
        Fill(game, At(1), "coalgas", 40);
        game.Wait(50);
        // Sixty litres in all: 50 L fill the gas-out buffer as town gas, and the other 10 L wait
        // in gas-in, so the scrubber pauses for lack of room.
        Fill(game, At(1), "coalgas", 20);
        game.Wait(60);
        Assert.Contains(NoRoom, game.Info(At(2)).client);
        Assert.Contains("gas-in: 10 L " + CoalGas + "\ngas-out: 50 L " + TownGas, ClientScreen.Dialogs(game));
        // A pipe placed on top takes the buffered town gas, and the scrubber resumes.
        game.Place(UpPipe, At(3));
        game.Wait(6);
        Assert.Contains("Running", game.Info(At(2)).client);
    }

    [Fact]
    public void EachMachineRunsTheRecipeWhoseInputsItHoldsAndARecipeWithTheSameInputsAsAnotherIsRefused()
    {
        using GameHost game = Game.Start("RecipeRules");
        Assert.Contains("[IS] Ambiguous industrial machine recipe 'istest:towngas-twin' was skipped", game.Server.Log.Messages(EnumLogType.Warning));
        Column(game, 0, CapU, UpPipe, Scrubber, UpPipe, CapD);
        // A second scrubber at x 3 gets town gas instead; neither scrubber holds iron oxide.
        Column(game, 3, CapU, UpPipe, Scrubber, UpPipe, CapD);
        Fill(game, At(1), "coalgas", 10);
        Fill(game, At(1, 3), "towngas", 10);
        game.Wait(10);
        // Without its iron oxide charge the coal gas recipe cannot start; town gas needs none.
        Assert.Equal(0, Pipe(At(3)).VolumeLitres, 3);
        Assert.Equal(CoalGas, Machine(game, At(2)).MachineRuntime.MediumBuffer("gas-in").MediumCode);
        // Town gas needs no charge, so the second scrubber runs its recipe and has sent 5 L of
        // hydrogen up from the 10 L fed in.
        Assert.Equal("industrialstory:hydrogen", Pipe(At(3, 3)).MediumCode);
        Assert.Equal(5, Pipe(At(3, 3)).VolumeLitres, 3);
    }

    [Fact]
    public void ThePackedBedTowerFormsOverItsBaseAndAbsorbsSulfurTrioxideIntoAcid()
    {
        using GameHost game = Game.Start();
        Column(game, 0, null, null, "industrialstory:smallpackedbedtower", UpPipe, CapD);
        game.Use(At(2));
        // Before its base is placed, the tower reports one missing part.
        Assert.Contains("Not formed: 1 parts missing", game.Info(At(2)).client);
        // The base under the tower and a capped outlet pipe to its north complete the structure.
        game.Place("industrialstory:smallpackedbedtowerbase", At(1));
        game.Place("industrialstory:pipe-plain-ns", At(1, 0, -1));
        game.Place("industrialstory:pipe-cap-s", At(1, 0, -2));
        Fill(game, At(3), "sulfurtrioxide", 20);
        game.Wait(2);
        Assert.Contains(Unfit, game.Info(At(2)).client);
        // This use takes the formed tower out of its paused state.
        game.Use(At(2));
        game.Wait(7);
        Assert.Contains("Running", game.Info(At(2)).client);
        // The recipe is 10 L of sulfur trioxide for 1 L of acid, so 1 L in the outlet is one
        // finished batch of the 20 L.
        Assert.Equal("industrialstory:sulfuricacidportion", Pipe(At(1, 0, -1)).MediumCode);
        Assert.Equal(1, Pipe(At(1, 0, -1)).VolumeLitres, 3);
    }

    [Fact]
    public void BreakingAMachineGivesBackItsHeldChargeAndItsInventory()
    {
        using GameHost game = Game.Start();
        Column(game, 0, CapU, UpPipe, Scrubber);
        game.Use(At(2));
        Put(game, 0, "game:powder-iron-oxide", 3);
        Fill(game, At(1), "coalgas", 10);
        game.Wait(5);
        // Three charges go in. After 5 s of gas, one has moved out of slot 0 into the machine.
        Assert.Equal(2, Machine(game, At(2)).Inventory[0].StackSize);
        game.Break(At(2));
        // The drop holds all three powders: the two left in the slot and the charge the machine
        // held.
        Assert.Equal(["1x industrialstory:dryscrubber", "3x game:powder-iron-oxide"], Ground(game));
    }

    [Fact]
    public void TheHandbookShowsEachMachinesRecipesOnTheClient()
    {
        using GameHost game = Game.Start();
        // Each entry reads inputs -> outputs, followed by the minimum temperature and the time per
        // batch.
        Assert.Contains("Recipes of this machine\n2 x Bituminous coal -> 1 x Coke + 20 L Coal gas\nminimum 600 C\n10 s per batch", ClientScreen.Handbook(game, "industrialstory:retortchamber"));
        string gas = ClientScreen.Handbook(game, "industrialstory:coalgas");
        Assert.Contains("Made in an industrial machine\n2 x Bituminous coal", gas);
        Assert.Contains("Used in an industrial machine\n10 L Coal gas -> 1 L Coal tar\n5 s per batch", gas);
        // A held ingredient is listed with how many batches it lasts and what it leaves behind.
        Assert.Contains("1 L Coal gas -> 1 L Town gas\n1 x Iron oxide powder held for 100 batches, then 1 x Spent oxide", gas);
        Assert.Contains("10 L Sulfur trioxide -> 1 L Sulfuric acid", ClientScreen.Handbook(game, "industrialstory:smallpackedbedtower"));
    }
}
