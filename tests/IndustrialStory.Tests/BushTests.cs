/*
 * Each test starts a game with a bush planted on medium soil and a copper knife given, then works
 * the bush through the host. Count adds up the stacks of one item across the hotbar, which is how
 * cutting yields are measured. The tests cover what a cutting yields, which saved growth states a
 * henna bush keeps when its data is reloaded, and what its info text shows.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;
using static Vintagestory.GameContent.EnumFruitingBushGrowthState;

namespace IndustrialStory.Tests;

public class BushTests
{
    /// <summary>
    /// The bush sits at y 1 so the soil can go in the block below it, found with DownCopy.
    /// </summary>
    static readonly BlockPos Bush = new(0, 1, 0);

    static GameHost Planted(string bush)
    {
        GameHost game = Game.Start();
        game.Place("game:soil-medium", Bush.DownCopy());
        game.Place(bush, Bush);
        game.Give("game:knife-generic-copper");
        return game;
    }

    /// <summary>
    /// Stack sizes are summed over every hotbar slot, so a yield split across slots still counts;
    /// empty slots have no itemstack, give a null code and never match.
    /// </summary>
    static int Count(GameHost game, string code)
        => game.ServerPlayer.InventoryManagerImpl.Hotbar.Where(s => s.Itemstack?.Collectible.Code.ToString() == code).Sum(s => s.StackSize);

    [Fact]
    public void CuttingALeafyBushWithAKnifeGivesTheCuttingAndTwoToFourLeaves()
    {
        using var game = Planted("industrialstory:leafybush");
        // Using for two seconds lets the cut complete, and the test requires the use to succeed.
        Assert.True(game.Use(Bush, seconds: 2));
        Assert.Equal(1, Count(game, "industrialstory:leafybush"));
        Assert.InRange(Count(game, "industrialstory:leaves-leafy"), 2, 4);
    }

    [Fact]
    public void AHennaBushAdvancesOnlyWhenFruitingOrDrySuppressedAndOtherwiseStaysVegetative()
    {
        using var game = Planted("industrialstory:hennabush");
        var bush = game.Server.World.BlockAccessor.GetBlockEntity(Bush).GetBehavior<BEBehaviorHennaBush>();
        Assert.Equal(Vegetative, bush.BState.Growthstate);
        // Load round-trips the bush's own tree attributes with only growthState replaced and
        // transitionHoursLeft set to 1, then reloads them, so it returns whatever state the
        // behavior keeps after loading.
        EnumFruitingBushGrowthState Load(EnumFruitingBushGrowthState saved)
        {
            var tree = new TreeAttribute();
            bush.Blockentity.ToTreeAttributes(tree);
            tree.SetInt("growthState", (int)saved);
            tree.SetDouble("transitionHoursLeft", 1);
            bush.Blockentity.FromTreeAttributes(tree, game.Server.World);
            return bush.BState.Growthstate;
        }

        Assert.Equal(Fruiting, Load(Fruiting));
        // With 120 seconds to a game hour, 240 seconds covers the one hour left, so a kept
        // Fruiting state moves on to Ripe.
        game.Wait(240);
        Assert.Equal(Ripe, bush.BState.Growthstate);

        // A saved Flowering state is not kept: it reads back as Vegetative.
        Assert.Equal(Vegetative, Load(Flowering));
        Assert.Equal(DrySuppressed, Load(DrySuppressed));
        game.Wait(240);
        Assert.Equal(Vegetative, bush.BState.Growthstate);
        // 80 × 120 = 9600 seconds, about 80 game hours, and the bush must still be vegetative.
        game.Wait(80 * 120);
        Assert.Equal(Vegetative, bush.BState.Growthstate);
    }

    [Fact]
    public void HennaBushInfoShowsHealthSoilAndTheCuttingTimer()
    {
        using var game = Planted("industrialstory:hennabush");
        // No cutting has been taken yet, so the info has no cutting timer.
        Assert.DoesNotContain("cutting", game.Info(Bush).client);
        Assert.True(game.Use(Bush, seconds: 2));
        Assert.Equal(1, Count(game, "industrialstory:hennabush"));
        string info = game.Info(Bush).client;
        Assert.Contains("Health: Healthy", info);
        Assert.Contains("Soil nutrients: N 50%, P 50%, K 50%", info);
        Assert.Contains("Soil moisture: 50%", info);
        Assert.Contains("A cutting can be taken in 12 months", info);
    }
}
