/*
 * Starts a game and checks how the mod is set up: its mod system and class registrations on both
 * server and client, its Harmony patch on GridRecipe.Resolve while the game runs and after the
 * game is disposed, and the /amsilvergrade command on held items.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.Host;

namespace IndustrialStory.Tests;

public class ModStartTests
{
    [Fact]
    public void TheModStartsOnBothSidesAndEachRegisteredClassIsFoundByName()
    {
        using var game = Game.Start();
        foreach (GameSide side in new GameSide[] { game.Server, game.Client })
        {
            Assert.NotNull(side.ModLoader.GetModSystem<IndustrialStoryModSystem>());
            HostClassRegistry registry = side.ClassRegistry;
            Assert.Equal(typeof(BlockCastingSand), registry.GetBlockClass("BlockCastingSand"));
            Assert.Equal(typeof(ItemMeteoricIronDrawn), registry.GetItemClass("ItemMeteoricIronDrawn"));
            Assert.Equal(typeof(MultiblockBehavior), registry.GetBlockBehaviorClass("MultiblockBehavior"));
            Assert.Equal(typeof(BehaviorAdvancedGroundProcessable), registry.GetCollectibleBehaviorClass("AdvancedGroundProcessable"));
            // Every registered block entity name must create an instance of exactly the type
            // registered under it.
            foreach (string name in registry.BlockEntityClasses.Keys)
            {
                Assert.IsType(registry.GetBlockEntityType(name), registry.CreateBlockEntity(name));
            }
        }
    }

    [Fact]
    public void ThePatchesAreAppliedWhileTheModRunsAndRemovedAfter()
    {
        var resolve = AccessTools.Method(typeof(GridRecipe), nameof(GridRecipe.Resolve));
        using (Game.Start())
        {
            Assert.Contains("industrialstory", Harmony.GetPatchInfo(resolve).Owners);
        }
        // After the game is disposed, the method may have no patch info at all, so a null result
        // counts as an empty owner list.
        Assert.DoesNotContain("industrialstory", Harmony.GetPatchInfo(resolve)?.Owners ?? []);
    }

    [Fact]
    public void SilverGradeCommandSetsTheSilverOfHeldOreAndRefusesOtherItems()
    {
        using var game = Game.Start();
        game.Give("game:nugget-galena", 4);
        Assert.Equal(EnumCommandStatus.Success, game.Command("/amsilvergrade 30").Status);
        // The command takes a percentage: 30 is stored as 0.3.
        Assert.Equal(0.3, game.HeldSlot().Itemstack.Attributes.GetDouble("silverGrade"), 6);

        game.Select(1);
        game.Give("game:coke");
        // Coke is not an ore the command grades, so it fails and adds no attribute.
        Assert.Equal(EnumCommandStatus.Error, game.Command("/amsilvergrade 30").Status);
        Assert.False(game.HeldSlot().Itemstack.Attributes.HasAttribute("silverGrade"));
    }
}
