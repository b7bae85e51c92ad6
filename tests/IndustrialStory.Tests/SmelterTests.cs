/*
 * Integration tests for a distillation smelter stacked on a small smelter. The ore goes into the
 * top block, the fuel into the base, and the mercury collects in a jug standing beside the base.
 * Build and Load set up a world through GameHost. Build has to run before Load, because Load
 * clicks the block positions that Build fills. The other tests check ignition rules, distilling
 * over time, client info text, rendering, block help, the handbook and recipe lookups.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;

namespace IndustrialStory.Tests;

public class SmelterTests
{
    /// <summary>
    /// The distiller sits directly above the base, and the jug stands one block east of the base at
    /// ground level.
    /// </summary>
    static readonly BlockPos Base = new(0, 1, 0), Top = new(0, 2, 0), JugAt = new(1, 1, 0);

    /// <summary>A distillation smelter on a small smelter, with the chimney put on by right-click and a jug set down on the ground beside the base.</summary>
    static GameHost Build(bool chimney = true, bool jug = true)
    {
        var game = Game.Start();
        // The base must be placed before the top block, which reports "Requires smelter base
        // below" when it has no base under it.
        game.Place("industrialstory:smallsmelter-north", Base);
        game.Place("industrialstory:distillationsmelter-north", Top);
        // The chimney is added by using it on the top block, not by placing it at a position.
        if (chimney) { game.Give("industrialstory:brickfurnacechimney"); game.Use(Top); }
        // Shift-using the east face of the base with the jug sets the jug down as ground storage
        // at JugAt, which is where At<BlockEntityGroundStorage> later looks for it.
        if (jug) { game.Give("game:jug"); game.Use(Base, BlockFacing.EAST, shift: true); }
        return game;
    }

    /// <summary>
    /// Each ctrl-use moves five items, so each loop runs ceiling(count / 5) times. For ore 6 the
    /// loop runs at i = 0 and i = 5, which is two clicks. Ore is kept in hotbar slot 1 and fuel in
    /// slot 2, so the two stacks never mix.
    /// </summary>
    static void Load(GameHost game, int ore, int fuel)
    {
        game.Select(1);
        game.Give("game:nugget-cinnabar", ore);
        for (int i = 0; i < ore; i += 5) game.Use(Top, ctrl: true);
        game.Select(2);
        game.Give("game:charcoal", fuel);
        for (int i = 0; i < fuel; i += 5) game.Use(Base, ctrl: true);
    }

    /// <summary>
    /// The cast goes through object so that any T compiles. A block entity of another type throws
    /// InvalidCastException.
    /// </summary>
    static T At<T>(GameHost game, BlockPos pos) => (T)(object)game.Server.World.BlockAccessor.GetBlockEntity(pos);

    static ItemSlot Jug(GameHost game) => At<BlockEntityGroundStorage>(game, JugAt).Inventory[0];

    /// <summary>
    /// The jug slot is read again on each call, so the result follows the live stack.
    /// </summary>
    static float Litres(GameHost game) => ((BlockLiquidContainerBase)Jug(game).Itemstack.Collectible).GetCurrentLitres(Jug(game).Itemstack);

    [Fact]
    public void DistillationSmelterTakesOneOreByRightClickFiveWithCtrlUpToItsCapacityAndOnlyOre()
    {
        using var game = Build();
        game.Give("game:charcoal");
        game.Use(Top);
        // Charcoal is refused by the top block, so its ore slot stays empty.
        Assert.Equal(0, At<BlockEntityDistillationSmelter>(game, Top).OreSlot.StackSize);
        game.Give("game:nugget-cinnabar", 30);
        game.Select(1);
        game.Use(Top);
        Assert.Equal(1, At<BlockEntityDistillationSmelter>(game, Top).OreSlot.StackSize);
        for (int i = 0; i < 6; i++) game.Use(Top, ctrl: true);
        // One plain use adds 1 nugget and the ctrl-uses add 23 more before the slot stops at its
        // capacity of 24. That leaves 30 - 24 = 6 nuggets in hand.
        Assert.Equal(24, At<BlockEntityDistillationSmelter>(game, Top).OreSlot.StackSize);
        Assert.Equal(6, game.HeldSlot().StackSize);
        // The volume in the info text works out to 24 nuggets = 6 L, which is 0.25 L per nugget.
        Assert.Contains("Ore: 24x Cinnabar nugget (6L)", game.Info(Top).client);
    }

    [Fact]
    public void BurningSmelterHeatsDistilsOreBatchesIntoTheJugAtTheMeltingPointAndGoesOutWhenTheOreIsUsedUp()
    {
        using var game = Build();
        Load(game, ore: 6, fuel: 5);
        Assert.True(game.Ignite(Base));
        var smelter = At<BlockEntitySmallSmelter>(game, Base);
        var distiller = At<BlockEntityDistillationSmelter>(game, Top);
        game.Wait(20);
        // After 20 s the furnace is hot but below the melting point, so distilling has not started
        // yet.
        Assert.InRange(smelter.furnaceTemperature, 100, 579);
        Assert.Equal(0, distiller.distillProgress);
        game.Wait(140);
        // 6 - 2 = 4 nuggets have been distilled, and the jug holds 1 L, which is 0.25 L per
        // nugget.
        Assert.Equal(2, distiller.OreSlot.StackSize);
        Assert.Equal(1f, Litres(game), 3);
        string info = game.Info(Top).client;
        Assert.Contains("Ore: 2x Cinnabar nugget (0.5L)", info);
        Assert.Contains("Temperature: " + (int)smelter.furnaceTemperature + "°C", info);
        game.Wait(140);
        Assert.True(distiller.OreSlot.Empty);
        Assert.Equal(1.5f, Litres(game), 3);
        // The fire goes out once the ore is gone, even though 5 charcoal cover far more than the 2
        // fuel that 6 ore need.
        Assert.False(smelter.IsBurning);
        Assert.Contains("Contents: 1.5 litres of Mercury", game.Info(JugAt).client);
    }

    [Fact]
    public void LoneSmallSmelterBurnsItsFuelAndGoesOutWhenItEnds()
    {
        using var game = Game.Start();
        game.Place("industrialstory:smallsmelter-north", Base);
        game.Give("game:charcoal");
        game.Use(Base);
        Assert.True(game.Ignite(Base));
        game.Wait(150);
        // The smelter is still burning after 150 s and is out by 210 s, so one charcoal lasts
        // between those two times.
        Assert.Contains("Burning", game.Info(Base).client);
        game.Wait(60);
        Assert.False(At<BlockEntitySmallSmelter>(game, Base).IsBurning);
    }

    [Fact]
    public void MissingChimneyIsReportedAndNothingDistilsMissingJugIsReportedAndTheFireIsRefused()
    {
        using (var game = Build(chimney: false))
        {
            Load(game, ore: 4, fuel: 1);
            Assert.Contains("Requires smelter base below and chimney above", game.Info(Top).client);
            game.Ignite(Base);
            game.Wait(180);
            // Without a chimney the fire can be lit, but the ore is still there after 180 s and
            // the jug stays empty.
            Assert.Equal(4, At<BlockEntityDistillationSmelter>(game, Top).OreSlot.StackSize);
            Assert.Equal(0f, Litres(game));
        }
        using (var game = Build(jug: false))
        {
            Load(game, ore: 4, fuel: 1);
            Assert.Contains("Place a glassware jug on the ground beside the smelter base", game.Info(Top).client);
            game.Ignite(Base);
            Assert.False(At<BlockEntitySmallSmelter>(game, Base).IsBurning);
        }
    }

    [Fact]
    public void SmelterIgnitesOnlyWithOneFuelPerFourOreAndWhenTheJugHasRoomForTheNextBatch()
    {
        using var game = Build();
        Load(game, ore: 5, fuel: 1);
        // The required fuel rounds up at one per four ore: 5 ore need 2 fuel, and only 1 was
        // loaded.
        Assert.Contains("Fuel needed for the ore above: 2", game.Info(Base).client);
        game.Ignite(Base);
        Assert.False(At<BlockEntitySmallSmelter>(game, Base).IsBurning);

        var jug = (BlockLiquidContainerBase)Jug(game).Itemstack.Collectible;
        var mercury = game.Server.World.GetItem(new AssetLocation("industrialstory:mercuryportion"));
        // 250 mercury portions fill the jug so that the next batch has no room. Charcoal is added
        // next so that the refusal can only come from the jug.
        jug.SetContent(Jug(game).Itemstack, new ItemStack(mercury, 250));
        game.Give("game:charcoal");
        game.Use(Base);
        Assert.Contains("Receiving jug is full", game.Info(Top).server);
        game.Ignite(Base);
        Assert.False(At<BlockEntitySmallSmelter>(game, Base).IsBurning);

        // With 200 portions there is room for the next batch, and the fuel is already enough, so
        // ignition succeeds.
        jug.SetContent(Jug(game).Itemstack, new ItemStack(mercury, 200));
        game.Ignite(Base);
        Assert.True(At<BlockEntitySmallSmelter>(game, Base).IsBurning);
    }

    [Fact]
    public void TheOreCoalMixIsDrawnFilledToTheOreAndGlowsWithTheFireBelow()
    {
        using var game = Build();
        var shader = (HostRender.HostShader)game.Client.Render.StandardShader;
        game.Wait(0.2);
        // With nothing loaded, no model matrix is recorded, which means the mix was not drawn.
        Assert.Null(shader.ModelMatrix);

        Load(game, ore: 5, fuel: 10);
        game.Wait(0.2);
        (float low, int unlit) = (shader.ModelMatrix[13], shader.ExtraGlow);
        Load(game, ore: 10, fuel: 0);
        game.Wait(0.2);
        // Adding 10 more ore raises the drawn mix.
        Assert.True(shader.ModelMatrix[13] > low);
        Assert.Equal(0, unlit);
        game.Ignite(Base);
        game.Wait(10);
        int warm = shader.ExtraGlow;
        game.Wait(20);
        // The glow ten seconds after ignition is above zero and below the glow at thirty seconds,
        // so it grows as the fire heats.
        Assert.InRange(warm, 1, shader.ExtraGlow - 1);
    }

    [Fact]
    public void DistillationSmelterHelpListsTheOresOfTheSyncedRecipesOnTheClient()
    {
        using var game = Build();
        // The help text lists the distillation ores that the client has received, here only
        // cinnabar.
        Assert.Equal("Right click: Add ore [Cinnabar nugget]", ClientScreen.BlockHelp(game, Top));
    }

    [Fact]
    public void HandbookShowsSmelterBloomeryAndRetortSectionsOnTheClient()
    {
        using var game = Game.Start();
        Assert.Contains("Smelts in a small smelter into\n 5 units of molten Copper at 1084°C", ClientScreen.Handbook(game, "game:nugget-malachite"));
        Assert.Contains("20 per bloom: [Hematite nugget]  = [Iron bloom]", ClientScreen.Handbook(game, "game:nugget-hematite"));
        Assert.Contains("Smelted in a small smelter from", ClientScreen.Handbook(game, "game:ironbloom"));
        Assert.Contains("Used in a retort\n4x [4x Sphalerite nugget]  =  20 units of [Zinc bit]", ClientScreen.Handbook(game, "game:nugget-sphalerite"));
    }

    [Fact]
    public void RecipesMatchTheirOreAndReverbOnlyOnesOnlyGiveReverbRecipes()
    {
        using var game = Game.Start();
        var mod = game.Client.ModLoader.GetModSystem<IndustrialStoryModSystem>();
        ItemStack Stack(string code) => new(game.Client.World.GetItem(new AssetLocation(code)));
        // The small-smelter lookup and the reverb lookup both resolve malachite. Cassiterite,
        // below, resolves only through the reverb lookup.
        Assert.Equal("copper", mod.SmelterRecipeRegistry.GetMatchingRecipe(Stack("game:nugget-malachite")).OutputMetal);
        Assert.Equal("copper", mod.SmelterRecipeRegistry.GetReverbRecipe(Stack("game:nugget-malachite")).OutputMetal);
        Assert.Null(mod.SmelterRecipeRegistry.GetMatchingRecipe(Stack("game:nugget-cassiterite")));
        Assert.Equal("tin", mod.SmelterRecipeRegistry.GetReverbRecipe(Stack("game:nugget-cassiterite")).OutputMetal);
        Assert.NotNull(mod.BloomeryRecipeRegistry.GetMatchingRecipe(Stack("game:nugget-hematite")).ResolvedOutputStack);
        // Hematite has a bloomery recipe but no bloomery reverb recipe.
        Assert.Null(mod.BloomeryRecipeRegistry.GetReverbRecipe(Stack("game:nugget-hematite")));
        Assert.Null(mod.DistillationRecipeRegistry.GetMatchingRecipe(Stack("game:nugget-malachite")));
    }
}
