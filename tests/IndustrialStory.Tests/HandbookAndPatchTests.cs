/*
 * The handbook tests read page text through ClientScreen.Handbook and check which sections appear,
 * how often, and the wording of the crushing sections. A theory checks the smashing requirement
 * table directly. The silver test follows an ore through a roasting heap, a smelting heap and a
 * tap into casting sand; it reuses Formed, HeapAt, Heap, Tap and BelowTap from
 * ReverberatoryFurnaceTests, pulled in by the static using. The last tests check leather
 * substitution in a grid recipe, whole portions in stove cooking and a chisel message on an anvil.
 */
using System.Text.RegularExpressions;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using static IndustrialStory.Tests.ReverberatoryFurnaceTests;

namespace IndustrialStory.Tests;

/// <summary>The industrial handbook sections, the crushing sections, silver carried from ore to bits and the patches of the game.</summary>
public class HandbookAndPatchTests
{
    /// <summary>
    /// Rounding to nine places keeps small floating-point drift from breaking exact comparison with
    /// 0.3.
    /// </summary>
    private static double Silver(ItemStack stack) => Math.Round(stack.Attributes.GetDouble("silverGrade"), 9);

    [Fact]
    public void HandbookPagesShowTheRoastingSmelterMachineAndBlastFurnaceSectionsOfTheItemsTheyInvolveOnce()
    {
        using GameHost game = Game.Start();
        foreach (var (code, headings) in new[] {
            ("industrialstory:roastablenugget-galena", new[] { "Roasts at high temperature into" }),
            ("industrialstory:roasted-lead", new[] { "Roasted at high temperature from", "Smelts in a small smelter into" }),
            ("game:coke", new[] { "Made in an industrial machine", "Used in a blast furnace" }) })
        {
            string page = ClientScreen.Handbook(game, code);
            // Each heading is used as a regex pattern, and Single requires exactly one match, so a
            // duplicated section fails.
            foreach (string heading in headings) Assert.Single(Regex.Matches(page, heading));
        }
    }

    [Fact]
    public void CrushedOrePagesGroupTheirSourcesUnderTheHammerTheyNeedAndOrePagesRestateTheirRolledOutput()
    {
        using GameHost game = Game.Start();
        Assert.EndsWith("Created by\n• Pulverizing\n[Galena nugget]\n• Pulverizing, or smashing with any hammer\n[Galena nugget]", ClientScreen.Handbook(game, "game:crushed-galena"));
        Assert.Contains("• Pulverizing, or smashing with a metal hammer\n[Tetrahedrite nugget]", ClientScreen.Handbook(game, "game:crushed-tetrahedrite"));
        Assert.Contains("Pulverizes, or smashes with any hammer, into\n[3x Crushed galena]", ClientScreen.Handbook(game, "industrialstory:roastablenugget-galena"));
        Assert.Contains("Pulverizes, or smashes with a metal hammer, into\n[3x Crushed tetrahedrite]", ClientScreen.Handbook(game, "industrialstory:roastablenugget-tetrahedrite"));
        Assert.EndsWith("Pulverizes into\n[Crushed galena]", ClientScreen.Handbook(game, "game:nugget-galena"));
    }

    /// <summary>
    /// Cases in order: a stone-tier ore within the ceiling needs any hammer; tier 1 needs a metal
    /// hammer; hardness 4 over the ceiling of 3, a tier of 2, or a tool that is not a hammer each
    /// give None.
    /// </summary>
    [Theory]
    [InlineData(true, 1, 3, 0, OreSmashRequirement.AnyHammer)]
    [InlineData(true, 3, 3, 1, OreSmashRequirement.MetalHammer)]
    [InlineData(true, 4, 3, 0, OreSmashRequirement.None)]
    [InlineData(true, 1, 3, 2, OreSmashRequirement.None)]
    [InlineData(false, 1, 3, 0, OreSmashRequirement.None)]
    public void AHammerSmashesOresUpToItsHardnessCeilingFromTheStoneOrMetalTierOn(bool hammer, int hardness, int ceiling, int minToolTier, OreSmashRequirement expected)
        => Assert.Equal(expected, HandbookCrushingSections.RequirementFor(hammer, hardness, ceiling, minToolTier));

    [Fact]
    public void SilverSetOnAnOreIsTheSilverOfItsRoastedOreItsMetalAndTheBitsCastFromIt()
    {
        using GameHost game = Formed();
        game.Give("industrialstory:roastablenugget-galena", 2);
        // A grade of 30 is stored on the held ore as 0.3.
        Assert.Equal(EnumCommandStatus.Success, game.Command("/amsilvergrade 30").Status);
        // Shift and ctrl together put the held galena into the first heap.
        game.Use(HeapAt(0), shift: true, ctrl: true);
        Heap(game, 0).ReceiveHeat(BlockEntityHearthHeap.RoastHours);
        // Each pass takes one roasted nugget out, checks its silver and puts it into the second
        // heap, once for each of the two nuggets.
        for (int i = 0; i < 2; i++)
        {
            game.Use(HeapAt(0));
            Assert.Equal(0.3, Silver(game.HeldSlot().Itemstack));
            game.Use(HeapAt(1), shift: true);
        }
        Heap(game, 1).ReceiveHeat(BlockEntityHearthHeap.SmeltHours);
        game.Place("industrialstory:castingsand", BelowTap);
        game.Give("game:ingot-copper");
        // The held ingot works the sand under the tap into an ingot mold before the tap is used.
        game.Use(BelowTap);
        game.Select(1);
        Assert.True(game.Use(Tap));
        var sand = (BlockEntityCastingSand)game.Server.World.BlockAccessor.GetBlockEntity(BelowTap);
        // 10 units reach the mold, with the ore's 0.3 silver grade.
        Assert.Equal((10, 0.3), (sand.FillLevel, Silver(sand.MetalContent)));
        game.Wait(500);
        game.Break(BelowTap);
        ItemStack bits = CastingSandTests.Ground(game).Single(s => s.Collectible.Code.Path == "metalbit-lead");
        // The 10 units break out as 2 lead bits, still at 0.3.
        Assert.Equal((2, 0.3), (bits.StackSize, Silver(bits)));
    }

    [Fact]
    public void AGridRecipeAskingForPlainLeatherTakesSumacLeatherToo()
    {
        using GameHost game = Game.Start();
        game.Give("industrialstory:leather-sumac");
        // Sumac leather alone crafts nothing. Adding one plain leather gives a sling, so the sumac
        // piece counts toward the recipe's plain leather.
        Assert.Null(game.Craft());
        game.Give("game:leather-normal-plain");
        Assert.Equal("game:sling", game.Craft().Collectible.Code.ToString());
    }

    [Fact]
    public void ACookingRecipeCooksOnlyWholePortionsOfItsIngredients()
    {
        using GameHost game = Game.Start();
        BlockPos top = new(0, 2, 2);
        game.Place("industrialstory:stove", top.DownCopy());
        game.Give("game:claypot-burned");
        game.Use(top);
        game.Give("game:vegetable-carrot", 3);
        game.Use(top);
        // Three carrots make no recipe, while four make two servings, so only whole portions
        // count.
        Assert.DoesNotContain("Will create", game.Info(top.DownCopy()).client);
        game.Give("game:vegetable-carrot");
        game.Use(top);
        Assert.Contains("Will create 2 servings of soup", game.Info(top.DownCopy()).client);
    }

    [Fact]
    public void ShiftUsingAChiselOnAnAnvilHoldingDrawnMeteoricIronNeedsAHammerInTheHotbar()
    {
        using GameHost game = Game.Start();
        BlockPos anvil = new(0, 1, 0);
        game.Place("game:anvil-copper", anvil);
        game.Give("industrialstory:meteoriciron-drawn");
        game.Use(anvil);
        game.Give("game:chisel-copper");
        game.Use(anvil, shift: true);
        Assert.Equal("[error] Needs a hammer in the hotbar to work drawn meteoric iron", Assert.Single(game.Client.ShownMessages));
        game.Give("game:hammer-copper");
        game.Use(anvil, shift: true);
        // With a hammer in the hotbar, no further message is shown.
        Assert.Single(game.Client.ShownMessages);
    }
}
