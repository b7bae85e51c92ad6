/*
 * Casting sand blocks are laid at y 1, and each may be worked into a shape by holding an item and
 * using it on the block. Afterwards the hand is emptied so later empty-handed uses behave the same
 * in every test. Pour hands the player a 1200°C crucible, uses it on a block for ten seconds and
 * reads what is left. Sand fetches the block entity from the server or the client world, so the
 * tests can check that both sides agree. Together the tests cover stamping through a dialog, metal
 * running along channels into molds, taking castings out, breaking molds, the renderer and the
 * export command.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;

namespace IndustrialStory.Tests;

public class CastingSandTests
{
    /// <summary>
    /// The held items that work blank sand: an ingot makes a double ingot mold, an axe head an axe
    /// mold and a shovel a channel.
    /// </summary>
    const string Shovel = "game:shovel-copper", Ingot = "game:ingot-copper", AxeHead = "game:axehead-copper";

    static BlockPos P(int x, int z) => new(x, 1, z);

    /// <summary>Starts the game with casting sand at each position, worked with the item given (none leaves it blank).</summary>
    static GameHost Laid(params (int x, int z, string with)[] sand)
    {
        GameHost game = Game.Start();
        foreach (var (x, z, with) in sand)
        {
            game.Place("industrialstory:castingsand", P(x, z));
            // A null item leaves that block blank.
            if (with == null) continue;
            game.HeldSlot().Itemstack = new ItemStack(game.FindCollectible(game.Server.World, with));
            game.Use(P(x, z));
        }
        // Tests such as the shift-click stamping expect an empty hand once laying is done.
        EmptyHand(game);
        return game;
    }

    /// <summary>
    /// The cast fails if the block at that position has no casting sand entity.
    /// </summary>
    static BlockEntityCastingSand Sand(GameHost game, int x, int z, bool client = false)
        => (BlockEntityCastingSand)(client ? game.Client.WorldImpl : game.Server.WorldImpl).BlockAccessor.GetBlockEntity(P(x, z));

    /// <summary>Pours a crucible of the metal at 1200°C into the block; returns the units left in the crucible.</summary>
    static int Pour(GameHost game, int x, int z, int units, string metal = Ingot, double silver = 0)
    {
        game.GiveCrucible(metal, units, 1200, silver);
        game.Use(P(x, z), seconds: 10);
        ItemStack held = game.HeldSlot().Itemstack;
        EmptyHand(game);
        // If the held item is still a smelted container, the unit count of its contents is what
        // was left unpoured; any other item counts as 0.
        return held.Collectible is BlockSmeltedContainer crucible ? crucible.GetContents(game.Server.World, held).Value : 0;
    }

    static void EmptyHand(GameHost game)
    {
        game.HeldSlot().Itemstack = null;
        game.Flush();
    }

    /// <summary>
    /// Only living item entities count, so dropped stacks already picked up or despawned are left
    /// out; the silver test in the handbook tests reuses this.
    /// </summary>
    internal static ItemStack[] Ground(GameHost game) => game.Server.WorldImpl.LoadedEntities.OfType<EntityItem>().Where(e => e.Alive).Select(e => e.Itemstack).ToArray();

    [Fact]
    public void ShiftRightClickWithAnEmptyHandOnBlankSandListsTheMoldsAndAPickStampsIt()
    {
        using GameHost game = Laid((0, 0, null), (1, 0, null));
        // Shift-using the top face with an empty hand opens a dialog listing the molds; the copper
        // knife blade appears as choice 9.
        game.Use(P(0, 0), BlockFacing.UP, shift: true);
        Assert.Contains("choice 9: Copper knife blade", ClientScreen.Dialogs(game));
        ClientScreen.Pick(game, "game:knifeblade-copper");
        // The stamped state names the ceramic mold it copies and must match on the server and the
        // client.
        Assert.Equal("ceramicmold-game:toolmold-burned-knife", Sand(game, 0, 0).BlockState);
        Assert.Equal("ceramicmold-game:toolmold-burned-knife", Sand(game, 0, 0, client: true).BlockState);

        game.Use(P(1, 0), BlockFacing.UP, shift: true);
        ClientScreen.Pick(game, "game:axehead-copper");
        // Picking the axe head gives the same "axe" state as working the sand with a held axe
        // head.
        Assert.Equal("axe", Sand(game, 1, 0).BlockState);
        // Shift-using a shaped block again clears it back to blank.
        game.Use(P(1, 0), BlockFacing.UP, shift: true);
        Assert.True(Sand(game, 1, 0).IsBlank);
    }

    [Theory]
    [InlineData(Ingot, "doubleingot")]
    [InlineData(AxeHead, "axe")]
    [InlineData(Shovel, "channel")]
    public void AHeldIngotToolHeadOrShovelWorksBlankSand(string held, string state)
    {
        using GameHost game = Laid((0, 0, held));
        Assert.Equal(state, Sand(game, 0, 0).BlockState);
    }

    [Fact]
    public void PouredMetalRunsAlongTheChannelIntoTheConnectedMoldsKeepingTemperatureAndSilver()
    {
        using GameHost game = Laid((0, 0, Shovel), (1, 0, Shovel), (0, 1, Ingot), (1, 1, AxeHead));
        // 250 units go into the channel at (0,0), which joins the channel at (1,0). The ingot mold
        // at (0,1) takes 200 and the axe mold at (1,1) takes the other 50, so nothing is left in
        // the crucible.
        Assert.Equal(0, Pour(game, 0, 0, 250, silver: 0.3));
        Assert.Equal((200, 50), (Sand(game, 0, 1).FillLevel, Sand(game, 1, 1).FillLevel));
        // The metal read on the client must have cooled only a little from the 1200°C pour.
        Assert.InRange(Sand(game, 1, 1, client: true).Temperature, 1100, 1200);
        Assert.Equal(0.3, Sand(game, 1, 1).MetalContent.Attributes.GetDouble("silverGrade"));
        Assert.False(Sand(game, 0, 0).IsPourActive);
    }

    [Fact]
    public void ChannelsPassOverMoldsOfAnotherMetalAndFullOnesAndFeedOnlyMoldsBesideThem()
    {
        using GameHost game = Laid((0, 0, Shovel), (1, 0, Shovel), (0, 1, Ingot), (1, 1, AxeHead), (2, 1, Ingot), (5, 5, null));
        // The axe mold is filled with lead first, then the ingot mold is filled with 200 units of
        // copper.
        Assert.Equal(0, Pour(game, 1, 1, 50, "game:ingot-lead"));
        Assert.Equal(0, Pour(game, 0, 1, 200));
        // Both molds beside the channel are either full or hold lead, so all 100 units come back.
        Assert.Equal(100, Pour(game, 0, 0, 100));
        Assert.Equal(50, Sand(game, 1, 1).FillLevel);
        // The ingot mold at (2,1) touches only the axe mold, not a channel, so it gets nothing.
        Assert.Equal(0, Sand(game, 2, 1).FillLevel);
        // Blank sand takes no metal: all 100 units come back and the block stays empty.
        Assert.Equal(100, Pour(game, 5, 5, 100));
        Assert.True(Sand(game, 5, 5).IsEmpty);
    }

    [Fact]
    public void CooledMoldsGiveTheirCastingsOnRightClickAndAFewIngotsNeedAHundredUnitsEach()
    {
        using GameHost game = Laid((0, 0, Ingot), (1, 0, Ingot), (2, 0, AxeHead));
        // 200 units fill two ingots, 150 fill one and a half, and the axe mold gets 50.
        Pour(game, 0, 0, 200, silver: 0.3);
        Pour(game, 1, 0, 150);
        Pour(game, 2, 0, 50);
        // Straight after pouring, the metal is too hot to take out, and the fill stays at 200.
        game.Use(P(0, 0));
        Assert.Contains("[error] The metal is still too hot to handle.", game.Client.ShownMessages);
        Assert.Equal(200, Sand(game, 0, 0).FillLevel);

        // 400 seconds is enough for the metal to harden, and hardening is checked on the client.
        game.Wait(400);
        Assert.True(Sand(game, 0, 0, client: true).IsHardened);
        Assert.True(game.Use(P(0, 0)));
        Assert.Equal(Ingot, game.HeldSlot().Itemstack.Collectible.Code.ToString());
        // At 100 units an ingot, 200 units give 2 ingots, and they keep the 0.3 silver grade.
        Assert.Equal((2, 0.3), (game.HeldSlot().StackSize, game.HeldSlot().Itemstack.Attributes.GetDouble("silverGrade")));
        Assert.True(Sand(game, 0, 0).IsEmpty);
        EmptyHand(game);
        // 150 units give one ingot and leave 50 units in the mold.
        Assert.True(game.Use(P(1, 0)));
        Assert.Equal(1, game.HeldSlot().StackSize);
        Assert.Equal(50, Sand(game, 1, 0).FillLevel);
        EmptyHand(game);
        // The partly filled axe mold gives nothing and keeps its 50 units.
        Assert.False(game.Use(P(2, 0)));
        Assert.Equal(50, Sand(game, 2, 0).FillLevel);
    }

    [Fact]
    public void BreakingAHardenedMoldDropsBitsAndAnAnvilMoldMustBeExcavated()
    {
        using GameHost game = Laid((0, 0, AxeHead), (1, 0, "game:anvil-copper"));
        // The anvil mold takes all 900 units.
        Pour(game, 0, 0, 60);
        Assert.Equal(0, Pour(game, 1, 0, 900));
        game.Wait(400);
        game.Use(P(1, 0));
        Assert.Contains("[error] The anvil must be excavated - break the casting sand to recover it.", game.Client.ShownMessages);
        game.Break(P(0, 0));
        game.Break(P(1, 0));
        // 60 units break out as 12 bits, and 10 units give 2 bits in the silver test, so each bit
        // is 5 units. The anvil drops whole, and the sand's own drops are filtered out.
        Assert.Equal(new[] { "12x game:metalbit-copper", "1x game:anvil-copper" }, Ground(game).Select(s => s.ToString()).Where(s => !s.Contains("castingsand")));
    }

    [Fact]
    public void TheRendererDrawsTheMetalInAStampedMoldRisingWithTheFillGlowingWithItsHeatAndGoesWithTheBlock()
    {
        using GameHost game = Laid((0, 0, null));
        game.Use(P(0, 0), BlockFacing.UP, shift: true);
        ClientScreen.Pick(game, "game:knifeblade-copper");
        // The host shader keeps the last model matrix and glow it was given, so the test can read
        // what was drawn.
        var shader = (HostRender.HostShader)game.Client.Render.StandardShader;
        game.Wait(0.1);
        // A stamped mold with no metal draws nothing, so no model matrix has been set.
        Assert.Null(shader.ModelMatrix);

        Pour(game, 0, 0, 20);
        game.Wait(0.1);
        (float low, int hot) = (shader.ModelMatrix[13], shader.ExtraGlow);
        Pour(game, 0, 0, 60);
        game.Wait(0.1);
        Assert.True(shader.ModelMatrix[13] > low);
        // Metal poured at 1200°C glows above 200.
        Assert.True(hot > 200);
        game.Wait(60);
        // After a minute the metal has cooled: the glow is lower but has not reached zero.
        Assert.InRange(shader.ExtraGlow, 1, hot - 1);
        game.Break(P(0, 0));
        // Breaking the block must also remove its renderer.
        Assert.Empty(game.Client.Events.Renderers.Select(r => r.renderer).OfType<CastingSandRenderer>());
    }

    [Fact]
    public void CastExportWritesTheStampedMoldsShapeFileAndSaysSoWhenThereIsNone()
    {
        using GameHost game = Laid((0, 0, null));
        // A blank block is not stamped, so the command finds nothing within its 4-block search.
        TextCommandResult none = game.Command("/amcastexport");
        Assert.Equal((EnumCommandStatus.Error, "No dynamically stamped casting sand block found within 4 blocks"), (none.Status, none.StatusMessage));
        game.Use(P(0, 0), BlockFacing.UP, shift: true);
        ClientScreen.Pick(game, "game:knifeblade-copper");
        TextCommandResult result = game.Command("/amcastexport");
        // The second line of the status message holds the path of the written file.
        string path = result.StatusMessage.Split('\n')[1];
        Assert.EndsWith("stamp-game_toolmold-burned-knife-none.json", path);
        Assert.Contains("\"elements\"", File.ReadAllText(path));
    }

    [Fact]
    public void TheGamesCeramicToolAndTablewareMoldClayformingRecipesAreGone()
    {
        using GameHost game = Game.Start();
        // No clayforming recipe may have an output path containing "mold".
        Assert.DoesNotContain(game.Server.GetClayformingRecipes(), r => r.Output.Code.Path.Contains("mold"));
    }
}
