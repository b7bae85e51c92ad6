/*
 * Tests the gas and liquid pipe network in a running game. Pipes placed along x at y 1 join into
 * networks, and /amgasfill and the gas injector put media into them. The tests read network
 * objects from the block network mod system and snapshots from the pipe network service. They
 * cover leaks from open ends, splitting and joining networks, burst pressure, wall brackets, flow
 * and pressure limits on ports, and the refusal of unknown media, using game.Wait to let
 * time-based effects happen.
 */
using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork;
using IndustrialStory.PipeNetwork.Contracts;
using IndustrialStory.PipeNetwork.ExLib;
using IndustrialStory.PipeNetwork.Model;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Host;

namespace IndustrialStory.Tests;

public class PipeNetworkTests
{
    const string Pipe = "industrialstory:pipe-plain-ns", Cap = "industrialstory:pipe-cap-n", Valve = "industrialstory:pipe-valve-ns";
    const string Hydrogen = "industrialstory:hydrogen";

    /// <summary>
    /// All blocks sit at y 1; a second row is laid at z 2 when a test needs two separate networks.
    /// </summary>
    static BlockPos At(int x, int z = 0) => new(x, 1, z);

    /// <summary>Places the blocks in a row along x from 0 (null leaves a gap).</summary>
    static void Place(GameHost game, int z, params string[] codes)
    {
        // Place returns null on success and a reason code otherwise, so any refused placement
        // fails the test at once.
        for (int x = 0; x < codes.Length; x++) if (codes[x] != null) Assert.Null(game.Place(codes[x], At(x, z)));
    }

    /// <summary>
    /// Hands the started game to the caller, which must dispose it.
    /// </summary>
    static GameHost Row(params string[] codes)
    {
        GameHost game = Game.Start();
        Place(game, 0, codes);
        return game;
    }

    static BlockNetwork Net(GameHost game, int x, int z = 0) => game.Server.ModLoader.GetModSystem<BlockNetworkModSystem>().GetNetworkAt(At(x, z));

    static PipeNetworkSnapshot State(int x, int z = 0) => PipeNetworkSystem.Service!.Inspect(At(x, z));

    static TextCommandResult Fill(GameHost game, BlockPos pos, string gas, int litres)
    {
        game.Look(pos);
        return game.Command($"/amgasfill {gas} {litres}");
    }

    [Fact]
    public void PipesInARowFormOneNetworkThatAmgasfillFillsAndEachPipeShows()
    {
        using var game = Row(Pipe, Pipe, Pipe);
        Assert.Same(Net(game, 0), Net(game, 2));
        Assert.Equal(EnumCommandStatus.Success, Fill(game, At(1), "hydrogen", 50).Status);
        // The network is filled past its capacity: 50 L in three 10 L pipes gives a pressure of 50
        // / 30 = 1.67, shown alike on server and client.
        foreach (string info in new[] { game.Info(At(0)).server, game.Info(At(2)).client })
        {
            Assert.Contains("Medium: Hydrogen", info);
            Assert.Contains("Volume: 50 / 30 L", info);
            Assert.Contains("Pressure: 1.67", info);
        }
    }

    [Fact]
    public void OpenEndsLoseTwoLitresASecondEachWhileCappedEndsHoldTheGas()
    {
        using var game = Row(Pipe, Pipe, Pipe);
        Place(game, 2, Cap, Pipe, Cap);
        Fill(game, At(0), "hydrogen", 50);
        Fill(game, At(1, 2), "hydrogen", 10);
        // Three seconds at 2 L a second from each of the row's two open ends take 12 L, leaving 38
        // of 50. The second row is capped at both ends and keeps all 10 L.
        game.Wait(3);
        Assert.Equal(38, State(0).VolumeLitres, 3);
        Assert.Contains("Leaking from 2 open end(s)", game.Info(At(2)).server);
        Assert.Equal(10, State(1, 2).VolumeLitres, 3);
    }

    [Fact]
    public void BreakingAMiddlePipeSplitsTheNetworkAndItsVolumeByCapacity()
    {
        using var game = Row(Pipe, Pipe, Pipe, Pipe, Pipe);
        Fill(game, At(0), "coalgas", 50);
        // The broken pipe's share is not lost: the 50 L is divided between the two remaining
        // halves by capacity, 20 L each, so each holds 25 L.
        game.Break(At(2));
        Assert.NotSame(Net(game, 1), Net(game, 3));
        foreach (int x in new[] { 1, 4 })
        {
            Assert.Equal(25, State(x).VolumeLitres, 3);
            Assert.Equal(20, State(x).CapacityLitres, 3);
        }
    }

    [Fact]
    public void TheGasInjectorPicksItsVolumeByToolModeItsMediumWithShiftAndInjects()
    {
        using var game = Row(Cap, Pipe, Cap);
        game.Give("industrialstory:gasinjector");
        Assert.Equal("Inject 1 L", game.SetToolMode(0));
        // Two shift-uses step the selected medium until it is hydrogen. The plain use then injects
        // 1 L, the amount chosen by tool mode 0.
        game.Use(At(1), shift: true);
        game.Use(At(1), shift: true);
        Assert.Equal("Selected medium: " + Hydrogen, game.ServerPlayer.Messages.Last());
        game.Use(At(1));
        Assert.StartsWith("Injected 1 L of " + Hydrogen, game.ServerPlayer.Messages.Last());
        Assert.Equal(Hydrogen, State(1).MediumCode);
        Assert.Equal(1, State(1).VolumeLitres, 3);
    }

    [Fact]
    public void ANetworkHeldAtTheBurstPressureOfItsWeakestPipeBreaksThatPipeAfterThirtySeconds()
    {
        using var game = Row(Cap, Pipe, Valve, Cap);
        // Only 68 of the 100 L go in. That brings the network to a pressure of 4, so cap, pipe,
        // valve and cap hold 17 L together.
        Assert.StartsWith("Injected 68 L", Fill(game, At(2), "hydrogen", 100).StatusMessage);
        Assert.Equal(4, State(2).Pressure, 3);
        // At 29 s the pipe still stands. By 31 s it has burst into air (block id 0), and the valve
        // beside it now has its we variant.
        game.Wait(29);
        Assert.IsType<PipeNetwork.Blocks.BlockPipe>(game.Server.World.BlockAccessor.GetBlock(At(1)), false);
        game.Wait(2);
        Assert.Equal(0, game.Server.World.BlockAccessor.GetBlock(At(1)).Id);
        Assert.Equal(Valve.Replace("ns", "we"), game.Server.World.BlockAccessor.GetBlock(At(2)).Code.ToString());
    }

    [Fact]
    public void ABracketedPipeNeedsAWallAndFallsWhenTheWallGoes()
    {
        using var game = Game.Start();
        const string bracketed = "industrialstory:pipe-bracketed-d-ns-x";
        // Without a wall, the bracketed pipe is refused with the requireattachable reason.
        Assert.Equal("requireattachable", game.Place(bracketed, At(0), BlockFacing.UP));
        game.Place("game:claybricks-fire", At(0));
        // Placed against the east face of the brick at x 0, the pipe at x 1 records its mount on
        // the west.
        Assert.Null(game.Place(bracketed, At(1), BlockFacing.EAST));
        Assert.Equal("w", game.Server.World.BlockAccessor.GetBlock(At(1)).Variant["mount"]);
        game.Break(At(0));
        // Removing the wall removes the pipe with it.
        Assert.Equal(0, game.Server.World.BlockAccessor.GetBlock(At(1)).Id);
    }

    [Fact]
    public void BracketedPassthroughsOnBothSidesOfAWallLinkIntoOneSealedNetwork()
    {
        using var game = Row(null, "game:claybricks-fire");
        const string passthrough = "industrialstory:pipe-bracketedpassthrough-d-n";
        // One passthrough goes on each side of the brick wall at x 1, and they link through it
        // into one network.
        game.Place(passthrough, At(0), BlockFacing.WEST);
        game.Place(passthrough, At(2), BlockFacing.EAST);
        Assert.Same(Net(game, 0), Net(game, 2));
        game.Place(Cap, At(-1));
        game.Place(Cap, At(3));
        Fill(game, At(0), "towngas", 10);
        game.Wait(2);
        // Two seconds later, the cap at x 3 still reads all 10 L and no openings, so nothing has
        // leaked.
        Assert.Equal(10, State(3).VolumeLitres, 3);
        Assert.Equal(0, State(3).OpeningsCount);
    }

    [Fact]
    public void JoiningTwoFilledNetworksAddsTheirVolumesUnlessTheirMediaDiffer()
    {
        using var game = Row(Cap, Pipe, null, Pipe, Cap);
        Place(game, 2, Cap, Pipe, null, Pipe, Cap);
        Fill(game, At(0), "hydrogen", 10);
        Fill(game, At(4), "hydrogen", 6);
        Fill(game, At(0, 2), "hydrogen", 10);
        // The lower row gets coal gas at x 4 against hydrogen at x 0, so its two halves must stay
        // apart.
        Fill(game, At(4, 2), "coalgas", 6);
        game.Place(Pipe, At(2));
        game.Place(Pipe, At(2, 2));
        Assert.Same(Net(game, 0), Net(game, 4));
        // Volumes add, 10 + 6 = 16, and so do capacities: three 10 L pipes and two caps make 32 L,
        // so each cap holds 1 L.
        Assert.Equal(16, State(4).VolumeLitres, 3);
        Assert.Equal(32, State(4).CapacityLitres, 3);
        Assert.NotSame(Net(game, 0, 2), Net(game, 4, 2));
        Assert.Equal(10, State(0, 2).VolumeLitres, 3);
        Assert.Equal(6, State(4, 2).VolumeLitres, 3);
    }

    [Fact]
    public void ProducersAndConsumersAreHeldToTheFlowLimitEachSecondAndProducersToTheirPressure()
    {
        using var game = Row(Cap, Pipe, Cap);
        // The port of the middle pipe, whose network is capped at both ends and holds 12 L.
        IPipePort port = PipeNetworkSystem.Service!.FindPort(At(1))!;
        // 1200 L per game hour, and a game hour lasts 120 real seconds: 10 L a second.
        Assert.Equal(10, port.TryProduce(Hydrogen, PipeMediumPhase.Gas, 25, 20, 1).TransferredLitres, 3);
        // This second's budget is already spent, so any further production is refused.
        Assert.Equal(PipeTransferRejection.FlowLimited, port.TryProduce(Hydrogen, PipeMediumPhase.Gas, 5, 20, 1).Rejection);
        game.Wait(1);
        // A second later the budget is back, but a pressure cap of 1 allows only 2 L: 10 L are
        // already in the 12 L of capacity.
        Assert.Equal(2, port.TryProduce(Hydrogen, PipeMediumPhase.Gas, 5, 20, 1, maximumOutputPressure: 1).TransferredLitres, 3);
        Assert.Equal(PipeTransferRejection.PressureLimited, port.TryProduce(Hydrogen, PipeMediumPhase.Gas, 5, 20, 1, 1).Rejection);
        // Consuming a medium other than the one the network holds is refused.
        Assert.Equal(PipeTransferRejection.IncompatibleMedium, port.TryConsume("industrialstory:coalgas", 5).Rejection);
        Assert.Equal(7, port.TryConsume(Hydrogen, 7).TransferredLitres, 3);
        // Consumers get their own 10 L a second, so 7 L and then only 3 L come out, even though 2
        // L were produced in this second. That leaves 12 - 10 = 2 L.
        Assert.Equal(3, port.TryConsume(Hydrogen, 7).TransferredLitres, 3);
        Assert.Equal(2, State(1).VolumeLitres, 3);
    }

    [Fact]
    public void AnUnknownMediumIsRefusedAndASavedNetworkHoldingOneIsCleared()
    {
        using var game = Row(Pipe);
        // "steam" is not a registered medium, so the fill command fails.
        Assert.Equal(EnumCommandStatus.Error, Fill(game, At(0), "steam", 5).Status);
        IPipePort port = PipeNetworkSystem.Service!.FindPort(At(0))!;
        Assert.Equal(PipeTransferRejection.UnknownMedium, port.TryProduce("industrialstory:steam", PipeMediumPhase.Gas, 5, 20, 1).Rejection);
        // Coal tar is known, but as a liquid, so producing it as a gas is refused for its phase.
        Assert.Equal(PipeTransferRejection.WrongPhase, port.TryProduce("industrialstory:coaltarportion", PipeMediumPhase.Gas, 5, 20, 1).Rejection);
        var network = (IndustrialPipeNetwork)Net(game, 0);
        // Restoring a saved state whose medium is unknown clears the network instead of keeping 5
        // L of that medium.
        network.RestoreState(new PipeNetworkState { MediumCode = "industrialstory:steam", VolumeLitres = 5 });
        Assert.False(network.State.IsMeaningful);
        network.RestoreState(new PipeNetworkState { MediumCode = "industrialstory:coaltarportion", Phase = PipeMediumPhase.Liquid, VolumeLitres = 5 });
        Assert.Equal(5, network.State.VolumeLitres);
    }
}
