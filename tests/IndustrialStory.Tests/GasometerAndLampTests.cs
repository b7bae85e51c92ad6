/*
 * Gas blocks are placed in a row along x at y 1, and every placement must report no error. Fill
 * aims the player at a block and runs /amgasfill. InPipe reads the pipe network through the static
 * PipeNetworkSystem service, and InBell reads the gasometer's stored volume. Together the tests
 * cover gas moving between a pipe and a gasometer, venting, mismatched gases, direct filling,
 * lamps turning towards their feed and burning gas, and the bell renderer.
 */
using IndustrialStory.PipeNetwork;
using IndustrialStory.PipeNetwork.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Host;

namespace IndustrialStory.Tests;

public class GasometerAndLampTests
{
    const string Cap = "industrialstory:pipe-cap-n", Pipe = "industrialstory:pipe-plain-ns", Gasometer = "industrialstory:gasometer";

    static BlockPos At(int x, int y = 1) => new(x, y, 0);

    static GameHost Row(params string[] codes)
    {
        GameHost game = Game.Start();
        // Place returns null when the block goes down without a problem.
        for (int x = 0; x < codes.Length; x++) Assert.Null(game.Place(codes[x], At(x)));
        return game;
    }

    static TextCommandResult Fill(GameHost game, BlockPos pos, string gas, int litres)
    {
        game.Look(pos);
        return game.Command($"/amgasfill {gas} {litres}");
    }

    /// <summary>
    /// No game is passed because the network is reached through a static service that the running
    /// game sets up.
    /// </summary>
    static double InPipe(int x) => PipeNetworkSystem.Service!.Inspect(At(x)).VolumeLitres;

    static double InBell(GameHost game, int x = 2) => ((BlockEntityGasometer)game.Server.World.BlockAccessor.GetBlockEntity(At(x))).VolumeLitres;

    static string Code(GameHost game, BlockPos pos) => game.Server.World.BlockAccessor.GetBlock(pos).Code.ToString();

    [Fact]
    public void AGasometerOnAPipeTakesGasOverItsHoldPressureAndGivesItBackBelow()
    {
        using var game = Row(Cap, Pipe, Gasometer);
        // 30 L go into the pipe between a cap and the gasometer.
        Fill(game, At(1), "coalgas", 30);
        game.Wait(1);
        Assert.Equal(20, InPipe(1), 3);
        game.Wait(2);
        // The total of 30 L is kept, and the pipe settles at 11 L, the gasometer's hold level for
        // this pipe.
        Assert.Equal((11, 19), (InPipe(1), InBell(game)));
        // Drawing 8 L leaves 3 L in the pipe, so the bell gives back 8 L and both read 11.
        PipeNetworkSystem.Service!.FindPort(At(1))!.TryConsume("industrialstory:coalgas", 8);
        game.Wait(1);
        Assert.Equal((11, 11), (InPipe(1), InBell(game)));
        // 11 of 500 L is 2.2%, which the info shows as 2%.
        Assert.EndsWith("Medium: Coal gas\nVolume: 11 / 500 L (2% full)", game.Info(At(2)).client);
    }

    [Fact]
    public void AFullGasometerVentsWhatItCannotHoldAndStopsOnceThePipeIsBackAtItsHoldPressure()
    {
        using var game = Row(Cap, Pipe, Gasometer);
        // The bell starts 5 L short of its 500 L.
        Fill(game, At(2), "coalgas", 495);
        Fill(game, At(1), "coalgas", 30);
        game.Wait(1);
        // The bell takes the 5 L it has room for and shows that it is venting while the pipe is
        // above 11 L.
        Assert.Equal((20, 500), (InPipe(1), InBell(game)));
        Assert.EndsWith("Volume: 500 / 500 L (100% full)\nVenting", game.Info(At(2)).client);
        game.Wait(3);
        // Once the pipe is back to 11 L, venting stops.
        Assert.Equal((11, 499), (InPipe(1), InBell(game)));
        Assert.DoesNotContain("Venting", game.Info(At(2)).client);
    }

    [Fact]
    public void AGasometerNeitherTakesNorVentsNorGivesIntoAPipeOfAnotherGas()
    {
        // The pipes on both sides hold hydrogen and the bell holds coal gas, so no volume changes.
        using var game = Row(Cap, Pipe, Gasometer, Pipe, Cap);
        Fill(game, At(2), "coalgas", 500);
        Fill(game, At(1), "hydrogen", 30);
        Fill(game, At(3), "hydrogen", 5);
        game.Wait(2);
        Assert.Equal((30, 500, 5), (InPipe(1), InBell(game), InPipe(3)));
        Assert.DoesNotContain("Venting", game.Info(At(2)).server);
    }

    [Fact]
    public void AmgasfillAndTheInjectorFillAGasometerDirectlyAndRefuseALiquid()
    {
        using var game = Row(Gasometer);
        Assert.Equal("Stored 100 L of industrialstory:coalgas; bell now 100 / 500 L", Fill(game, At(0), "coalgas", 100).StatusMessage);
        // Coal tar portion is a liquid, so the command refuses it.
        Assert.Equal(EnumCommandStatus.Error, Fill(game, At(0), "coaltarportion", 5).Status);
        game.Give("industrialstory:gasinjector");
        // In tool mode 1, each use of the injector stores 10 L of coal gas in the bell.
        game.SetToolMode(1);
        game.Use(At(0));
        Assert.Equal("Stored 10 L of industrialstory:coalgas; bell now 110 / 500 L", game.ServerPlayer.Messages.Last());
        // After the shift-use, the injector tries coal tar portion, which is refused, and the bell
        // stays at 110 L.
        game.Use(At(0), shift: true);
        game.Use(At(0));
        Assert.Equal("A gasometer stores gas only, and industrialstory:coaltarportion is a liquid", game.ServerPlayer.Messages.Last());
        Assert.Equal(110, InBell(game, 0), 3);
    }

    [Fact]
    public void AHangingLampPlacedBesideABracketedPipeTurnsItsFeedToItAndBackWhenThePipeGoes()
    {
        using var game = Game.Start();
        // The brick at y 3 carries the bracketed pipe below it.
        game.Place("game:claybricks-fire", At(0, 3));
        Assert.Null(game.Place("industrialstory:pipe-bracketed-u-ns-x", At(0, 2), BlockFacing.DOWN));
        Assert.Null(game.Place("industrialstory:gaslamp-unlit-down-x", At(1, 2)));
        // The lamp ends in -x when placed, then turns its feed to -w, towards the pipe at the
        // lower x.
        Assert.Equal("industrialstory:gaslamp-unlit-down-w", Code(game, At(1, 2)));
        Fill(game, At(0, 2), "coalgas", 5);
        game.Wait(1);
        Assert.Equal("industrialstory:gaslamp-lit-down-w", Code(game, At(1, 2)));
        game.Break(At(0, 2));
        // Once the pipe is broken the feed turns back to -x, and the lamp stays lit.
        Assert.Equal("industrialstory:gaslamp-lit-down-x", Code(game, At(1, 2)));
    }

    [Fact]
    public void AStandingLampBurnsItsFuelAtItsRateGoesOutWhenItRunsOutAndNeverLightsOnAGasItDoesNotBurn()
    {
        using var game = Row(Cap, Pipe, Cap);
        // The standing lamp sits on the pipe at (1,1).
        game.Place("industrialstory:gaslamp-unlit-up-x", At(1, 2));
        Fill(game, At(1), "towngas", 10);
        game.Wait(1);
        Assert.Equal("industrialstory:gaslamp-lit-up-x", Code(game, At(1, 2)));
        // A lit lamp gives block light level 14.
        Assert.Equal(14, game.Server.World.BlockAccessor.GetLightLevel(At(1, 2), EnumLightLevelType.OnlyBlockLight));
        Assert.EndsWith("Lit\nGas: 1 / 2 L of Town gas", game.Info(At(1, 2)).client);
        game.Wait(3);
        // 2 L to fill its buffer, then 120 L a game hour: 1 L a second.
        Assert.Equal(5, InPipe(1), 3);
        game.Wait(10);
        // After ten more seconds at 1 L a second, the 5 L left in the pipe is gone and the lamp
        // goes out.
        Assert.Equal("industrialstory:gaslamp-unlit-up-x", Code(game, At(1, 2)));
        Fill(game, At(1), "sulfurtrioxide", 10);
        game.Wait(2);
        Assert.Equal("industrialstory:gaslamp-unlit-up-x", Code(game, At(1, 2)));
        // The lamp does not burn sulfur trioxide, so it stays unlit and the pipe keeps all 10 L.
        Assert.Equal(10, InPipe(1), 3);
    }

    [Fact]
    public void TheBellRendererRisesWithTheFillOnTheClientAndGoesWithTheBlock()
    {
        using var game = Row(Gasometer);
        var shader = (HostRender.HostShader)game.Client.Render.StandardShader;
        game.Wait(0.1);
        float empty = shader.ModelMatrix[13];
        Fill(game, At(0), "coalgas", 250);
        game.Wait(2);
        // 250 of 500 L is half full, which must raise the bell's y translation by half of 0.8125.
        Assert.Equal(0.5f * 0.8125f, shader.ModelMatrix[13] - empty, 3);
        game.Break(At(0));
        // Breaking the gasometer must remove its bell renderer.
        Assert.DoesNotContain(game.Client.Events.Renderers, r => r.renderer is GasometerBellRenderer);
    }
}
