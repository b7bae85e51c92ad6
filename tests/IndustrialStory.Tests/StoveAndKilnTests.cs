/*
 * Tests for the stove and its stovetop, for cooking pots on the stations of the top, and for the
 * stack kiln. WithStove places a stove body and returns its block entity. UseWith gives a stack
 * and uses it on a block, choosing a station by selection box index. Fire loads charcoal and
 * lights the body. The tests walk through placement, burning time and light, pot cooking and
 * taking items back, reaction mode, and forming, filling and burning the stack kiln.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Host;

namespace IndustrialStory.Tests;

/// <summary>The stove, its top, stations and pots, and the stack kiln.</summary>
public class StoveAndKilnTests
{
    /// <summary>
    /// The burned clay pot is the empty cooking vessel that the stations accept.
    /// </summary>
    private const string Pot = "game:claypot-burned";
    /// <summary>
    /// The top always goes one block above the body, and the tests read both positions.
    /// </summary>
    private static readonly BlockPos Body = new(0, 1, 2), Top = new(0, 2, 2);

    private static GameHost WithStove(out BlockEntityStove stove)
    {
        GameHost game = Game.Start();
        game.Place("industrialstory:stove", Body);
        // The block entity is read once, right after placing. The tests keep using that same
        // reference, so they see later state changes through it.
        stove = (BlockEntityStove)game.Server.World.BlockAccessor.GetBlockEntity(Body);
        return game;
    }

    /// <summary>Gives the stack and right-clicks with it (the top's box N is station N).</summary>
    private static bool UseWith(GameHost game, string code, int quantity, BlockPos pos, int box = 0)
    {
        game.Give(code, quantity);
        // The result reports whether the use was accepted, which several tests assert on.
        return game.Use(pos, selectionBoxIndex: box);
    }

    private static void Fire(GameHost game, int charcoal = 1)
    {
        // Charcoal is only accepted by the body, and ignition is done on the body.
        UseWith(game, "game:charcoal", charcoal, Body);
        game.Ignite(Body);
    }

    private static string Code(GameHost game, BlockPos pos) => game.Server.World.BlockAccessor.GetBlock(pos).Code.ToString();
    /// <summary>
    /// Returns null for an empty seat, so assertions on an empty station can compare against null.
    /// </summary>
    private static string Code(ItemStack stack) => stack?.Collectible.Code.ToString();
    /// <summary>
    /// Only block light is counted, so daylight cannot make the stove look lit.
    /// </summary>
    private static int Light(GameHost game) => game.Server.World.BlockAccessor.GetLightLevel(Body, EnumLightLevelType.OnlyBlockLight);

    [Fact]
    public void PlacedStovePutsItsTopAboveFacingThePlayerOrAGasConsumerBesideItNeedsRoomForItAndGoesWithIt()
    {
        using GameHost game = WithStove(out _);
        Assert.Equal("industrialstory:stovetop-north", Code(game, Top));
        game.Place("industrialstory:stove", new BlockPos(3, 1, 0));
        Assert.Equal("industrialstory:stovetop-west", Code(game, new BlockPos(3, 2, 0)));
        // The gas lamp is placed one block east of where the next stove goes. The null result
        // shows the placement succeeded, since a failed placement returns an error code such as
        // "notenoughspace".
        Assert.Null(game.Place("industrialstory:gaslamp-unlit-up-x", new BlockPos(7, 1, 0)));
        game.Place("industrialstory:stove", new BlockPos(6, 1, 0));
        // With the gas consumer to its east, the stovetop faces east.
        Assert.Equal("industrialstory:stovetop-east", Code(game, new BlockPos(6, 2, 0)));

        game.Place("game:claybricks-fire", new BlockPos(0, 2, -3));
        // A brick in the space above stops the stove from being placed, because its top has
        // nowhere to go.
        Assert.Equal("notenoughspace", game.Place("industrialstory:stove", new BlockPos(0, 1, -3)));
        game.Break(Top);
        // Breaking the top also removes the body.
        Assert.Equal("game:air", Code(game, Body));
        Assert.Equal("game:air", Code(game, Top));
    }

    [Fact]
    public void FuelledStoveBurnsWhenIgnitedGivesLightAndGoesOutWhenItsFuelIsSpent()
    {
        using GameHost game = WithStove(out BlockEntityStove stove);
        // Without fuel, ignition does nothing.
        game.Ignite(Body);
        Assert.False(stove.IsBurning);
        Fire(game, 2);
        Assert.True(stove.IsBurning);
        Assert.True(Light(game) > 0);
        game.Wait(60);
        Assert.True(stove.IsBurning);
        game.Wait(25);
        // Two charcoal are still burning at 60 s and are spent by 85 s, and the light goes out
        // with them.
        Assert.False(stove.IsBurning);
        Assert.Equal(0, Light(game));
    }

    [Fact]
    public void SeatedPotCooksItsIngredientsIntoTheirMealOnceTheStoveIsHotAndIsTakenBack()
    {
        using GameHost game = WithStove(out BlockEntityStove stove);
        UseWith(game, Pot, 1, Top);
        UseWith(game, "game:grain-spelt", 2, Top);
        UseWith(game, "game:vegetable-carrot", 2, Top);
        // The meal is predicted from two spelt and two carrots before any heat is applied.
        Assert.Contains("Will create 2 servings of porridge", game.Info(Body).client);
        game.Wait(30);
        // An unlit stove leaves the pot uncooked.
        Assert.Equal(Pot, Code(stove.SeatedPot(0)));

        Fire(game);
        game.Wait(30);
        ItemStack meal = stove.SeatedPot(0);
        Assert.Equal("game:claypot-cooked", Code(meal));
        Assert.Equal("porridge", meal.Attributes.GetString("recipeCode"));
        Assert.Equal(2, meal.Attributes.GetFloat("quantityServings"));
        // A pot that has finished cooking refuses more ingredients.
        Assert.False(UseWith(game, "game:grain-spelt", 1, Top));
        game.Select(1);
        game.Use(Top);
        Assert.Equal("game:claypot-cooked", Code(game.HeldSlot().Itemstack));
        // Taking the meal back frees station 0.
        Assert.Null(stove.SeatedPot(0));
    }

    [Fact]
    public void BodyTakesOnlyFuelStationsTakeOnePotEachIngredientsNeedAPotAndComeBackLastFirst()
    {
        using GameHost game = WithStove(out BlockEntityStove stove);
        // The body takes only fuel, so a pot and selection box 3 are both refused there.
        Assert.False(UseWith(game, Pot, 1, Body));
        Assert.False(game.Use(Body, selectionBoxIndex: 3));
        game.Select(1);
        Assert.False(UseWith(game, "game:grain-spelt", 1, Top));
        game.Select(0);
        Assert.True(game.Use(Body, selectionBoxIndex: 1));
        game.Give(Pot);
        // The default box is refused here, and the pot is seated only through box 1, which is
        // station 1.
        Assert.False(game.Use(Top));
        Assert.True(game.Use(Top, selectionBoxIndex: 1));
        Assert.Equal(Pot, Code(stove.SeatedPot(1)));

        game.Select(1);
        game.Use(Top);
        UseWith(game, "game:vegetable-carrot", 1, Top);
        // Items come back in reverse order of insertion: the carrot added last, then the grain,
        // then the pot.
        string[] back = { "game:vegetable-carrot", "game:grain-spelt", Pot };
        for (int i = 0; i < 3; i++)
        {
            game.Select(2 + i);
            game.Use(Top);
            Assert.Equal(back[i], Code(game.HeldSlot().Itemstack));
        }
        Assert.Null(stove.SeatedPot(0));
    }

    [Fact]
    public void IngredientsOfNoRecipeNeverCook()
    {
        using GameHost game = WithStove(out BlockEntityStove stove);
        Fire(game, 3);
        game.Select(1);
        UseWith(game, Pot, 1, Top);
        UseWith(game, "game:vegetable-carrot", 1, Top);
        game.Wait(30);
        // A single carrot matches no recipe, so the pot stays raw even on a lit stove.
        Assert.Equal(Pot, Code(stove.SeatedPot(0)));
        UseWith(game, "game:vegetable-carrot", 1, Top);
        game.Wait(20);
        // A second carrot completes the soup recipe, and it cooks within 20 s.
        Assert.Equal("soup", stove.SeatedPot(0).Attributes.GetString("recipeCode"));
    }

    [Fact]
    public void SeatedReactionVesselPutsTheStoveInReactionModeWhereTheTopIgnitesItOnce()
    {
        using GameHost game = WithStove(out BlockEntityStove stove);
        game.Ignite(Top);
        // Igniting the top with no vessel seated does not turn on reaction mode.
        Assert.False(stove.InReactionMode);
        UseWith(game, "industrialstory:reactionvessel", 1, Top, 1);
        Assert.True(stove.CanIgniteVessel());
        game.Ignite(Top);
        Assert.Contains("Reaction vessel: ignited", game.Info(Body).client);
        // After one ignition the vessel cannot be ignited again.
        Assert.False(stove.CanIgniteVessel());
        game.Use(Top, selectionBoxIndex: 1);
        // Using station 1 again takes the vessel off and ends reaction mode.
        Assert.False(stove.InReactionMode);
    }

    [Fact]
    public void StackKilnFormsTakesCharcoalAndDaubToTheirLimitsBurnsWhenIgnitedAndGoesOutWhenSpent()
    {
        using GameHost game = Game.Start();
        game.Place("industrialstory:stackkiln", Body);
        var kiln = (BlockEntityStackKiln)game.Server.World.BlockAccessor.GetBlockEntity(Body);
        UseWith(game, "game:charcoal", 13, Body);
        // The kiln is not formed while the two blocks above it are empty.
        Assert.False(kiln.IsFormed);
        game.Place("game:claybricks-fire", Top);
        game.Place("game:claybricks-fire", Top.UpCopy());
        game.Use(Body);
        Assert.True(kiln.IsFormed);
        // Forming uses up none of the held charcoal, so all 13 are still in hand.
        Assert.Equal(13, game.HeldSlot().StackSize);

        for (int i = 0; i < 13; i++) game.Use(Body);
        // Fuel is capped at 12, so one of the 13 charcoal stays in hand.
        Assert.Equal((12, 1), (kiln.FuelCount, game.HeldSlot().StackSize));
        game.Select(1);
        for (int i = 0; i < 5; i++) UseWith(game, "industrialstory:refractorydaub", 1, Body);
        // Daub is capped at 4, so the fifth is left in hand.
        Assert.Equal((4, 1), (kiln.CatalystCount, game.HeldSlot().StackSize));

        game.Ignite(Body);
        Assert.True(kiln.IsBurning);
        game.Wait(470);
        Assert.True(kiln.IsBurning);
        game.Wait(20);
        // 12 charcoal burn for more than 470 s and are spent by 490 s.
        Assert.False(kiln.IsBurning);
        Assert.Equal(0, kiln.FuelCount);
    }

    [Fact]
    public void KilnIgnitesOnlyWithFuelRefusesFuelWhileBurningAndABrokenPartPutsItOut()
    {
        using GameHost game = Game.Start();
        game.Place("industrialstory:stackkiln", Body);
        game.Place("game:claybricks-fire", Top);
        game.Place("game:claybricks-fire", Top.UpCopy());
        game.Use(Body);
        var kiln = (BlockEntityStackKiln)game.Server.World.BlockAccessor.GetBlockEntity(Body);
        game.Ignite(Body);
        Assert.False(kiln.IsBurning);
        UseWith(game, "game:charcoal", 2, Body);
        game.Ignite(Body);
        game.Use(Body);
        // While burning the fuel count reads 0, so the charcoal went into the fire, and using the
        // kiln again does not add the second piece.
        Assert.Equal((true, 0), (kiln.IsBurning, kiln.FuelCount));
        game.Break(Top.UpCopy());
        // Breaking the upper brick unforms the kiln and puts out its fire.
        Assert.False(kiln.IsFormed || kiln.IsBurning);
    }
}
