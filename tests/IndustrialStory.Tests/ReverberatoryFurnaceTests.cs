/*
 * Tests the reverberatory furnace in a running game. The hatch's own multiblockStructure attribute
 * is used to lay out every part, after which the furnace forms a three by three hearth of heap
 * blocks that lit coal piles heat. Items go into heaps by player uses or directly through
 * TryAddProcessable. Heat comes from waiting or from calling ReceiveHeat with game hours, and the
 * tests read heap counts, categories, temperatures and info text. Taps pour molten metal into
 * casting sand below, and ctrl-using the hatch reports missing, wrong or damaged bricks.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common.Collectible.Block;
using Vintagestory.GameContent;
using Vintagestory.Host;

namespace IndustrialStory.Tests;

/// <summary>The reverberatory furnace: a hearth of nine heaps behind its hatch, fired by three fuel piles in front of it.</summary>
public class ReverberatoryFurnaceTests
{
    private const string Hatch = "industrialstory:reverbhatch-closed-north", Bricks = "industrialstory:refractorybricks-normal";
    private const string Galena = "industrialstory:roastablenugget-galena", Cassiterite = "game:nugget-cassiterite", PigIron = "industrialstory:ingot-pigiron";
    /// <summary>
    /// Core is where the hatch stands. Tap is one of the hearth's two tap points, and BelowTap is
    /// one block west of it and one below, where the casting sand goes.
    /// </summary>
    internal static readonly BlockPos Core = new(0, 2, 0), Tap = new(-2, 2, -4), BelowTap = new(-3, 1, -4);

    /// <summary>The hatch and the parts its own multiblockStructure names, all but those at the given positions.</summary>
    private static GameHost Built(params BlockPos[] skip)
    {
        GameHost game = Game.Start();
        game.Place(Hatch, Core);
        // Reads the layout from the hatch block's own attributes, so the placed parts follow the
        // structure definition.
        var structure = game.Server.World.GetBlock(new AssetLocation(Hatch)).Attributes["multiblockStructure"].AsObject<MultiblockStructure>();
        // Maps each block number to a code to place; codes whose path starts with '@' are placed
        // as the normal refractory bricks.
        var codes = structure.BlockNumbers.ToDictionary(p => p.Value, p => p.Key.Path.StartsWith('@') ? Bricks : p.Key.ToString());
        foreach (BlockOffsetAndNumber o in structure.Offsets)
        {
            // Offsets are relative to the hatch. Any position in skip is left empty, so a test can
            // put something else there.
            if (!skip.Contains(Core.AddCopy(o.X, o.Y, o.Z))) game.Place(codes[o.W], Core.AddCopy(o.X, o.Y, o.Z));
        }
        return game;
    }

    /// <summary>The furnace with its hearth formed.</summary>
    internal static GameHost Formed()
    {
        GameHost game = Built();
        // The furnace needs a few seconds to form its hearth; before this wait, the heap positions
        // are still air.
        game.Wait(3);
        return game;
    }

    /// <summary>A formed furnace with its three charcoal piles lit.</summary>
    private static GameHost Fired()
    {
        GameHost game = Formed();
        // Three coal piles at z -1, x -1 to 1. Each gets 40 charcoal by one use and is then lit.
        for (int dx = -1; dx <= 1; dx++)
        {
            BlockPos pile = Core.AddCopy(dx, 0, -1);
            game.Place("game:coalpile", pile);
            game.Give("game:charcoal", 40);
            game.Use(pile);
            game.Ignite(pile);
        }
        return game;
    }

    /// <summary>
    /// Numbers the heaps row by row: x is i % 3 - 1 and z is i / 3 - 5, one block above the core.
    /// So heap 0 is at (-1, 3, -5), heap 4 in the middle at (0, 3, -4), and heap 8 at (1, 3, -3).
    /// </summary>
    internal static BlockPos HeapAt(int i) => Core.AddCopy(i % 3 - 1, 1, i / 3 - 5);
    internal static BlockEntityHearthHeap Heap(GameHost game, int i) => Heap(game, HeapAt(i));
    private static BlockEntityHearthHeap Heap(GameHost game, BlockPos pos) => (BlockEntityHearthHeap)game.Server.World.BlockAccessor.GetBlockEntity(pos);
    private static string Code(GameHost game, BlockPos pos) => game.Server.World.BlockAccessor.GetBlock(pos).Code.ToString();
    private static ItemStack Stack(GameHost game, string code, int quantity) => new(game.FindCollectible(game.Server.World, code), quantity);

    /// <summary>Puts the items into the heap by shift-ctrl-right-clicks, five at a time.</summary>
    private static void Load(GameHost game, int heap, string code, int quantity)
    {
        game.Give(code, quantity);
        // One use for each started group of five: 5 items take one use, 2 items also one, and 12
        // would take three.
        for (int i = 0; i < quantity; i += 5) game.Use(HeapAt(heap), shift: true, ctrl: true);
    }

    [Fact]
    public void CompleteFurnaceFormsItsHearthOfNineHeapsOverFloorPartsWithTwoTapsAndBreakingTheHatchUnformsIt()
    {
        using GameHost game = Built();
        Assert.Equal("game:air", Code(game, HeapAt(4)));
        game.Wait(3);
        Assert.All(Enumerable.Range(0, 9), i => Assert.Equal("industrialstory:hearthheap", Code(game, HeapAt(i))));
        Assert.All(Enumerable.Range(0, 9), i => Assert.Equal("industrialstory:multiblock-dummy", Code(game, HeapAt(i).DownCopy())));
        // The block at (2, 2, -4) and Tap are the two taps. Both have become dummies, like the
        // floor under each heap.
        Assert.Equal("industrialstory:multiblock-dummy", Code(game, new BlockPos(2, 2, -4)));
        Assert.Equal("industrialstory:multiblock-dummy", Code(game, Tap));
        Assert.Contains("Ready: light the fuel piles", game.Info(Core).client);

        Load(game, 0, Galena, 5);
        // Breaking a heap block keeps its contents: the heap still holds the five nuggets.
        game.Break(HeapAt(0));
        Assert.Equal(5, Heap(game, 0).Count);
        // Breaking the hatch unforms the furnace. The heaps vanish, the floor and tap turn back
        // into bricks, and the five galena fall out as items.
        game.Break(Core);
        Assert.Equal("game:air", Code(game, HeapAt(0)));
        Assert.Equal(Bricks, Code(game, HeapAt(0).DownCopy()));
        Assert.Equal(Bricks, Code(game, Tap));
        Assert.Equal(5, game.Server.WorldImpl.LoadedEntities.OfType<EntityItem>().Where(e => e.Itemstack.Collectible.Code.ToString() == Galena).Sum(e => e.Itemstack.StackSize));
    }

    [Fact]
    public void HeapTakesOneByShiftRightClickFiveWithCtrlAndGivesThemBackByRightClick()
    {
        using GameHost game = Formed();
        game.Give(Galena, 8);
        // Shift alone adds one and shift with ctrl adds five, so 6 are taken from 8, leaving 2 in
        // hand.
        game.Use(HeapAt(0), shift: true);
        game.Use(HeapAt(0), shift: true, ctrl: true);
        Assert.Equal(6, Heap(game, 0).Count);
        Assert.Equal(2, game.HeldSlot().StackSize);
        Assert.Contains("6x Galena nugget", game.Info(HeapAt(0)).client);
        game.Select(1);
        // After switching to hotbar slot 1, a plain use hands one nugget back.
        game.Use(HeapAt(0));
        Assert.Equal(5, Heap(game, 0).Count);
        Assert.Equal(Galena, game.HeldSlot().Itemstack.Collectible.Code.ToString());
    }

    [Fact]
    public void FiredFuelHeatsTheHeapsRoastingSmeltingAndPuddlingAndInfoShowsTheirContentsAndTemperatures()
    {
        using GameHost game = Fired();
        Load(game, 0, Galena, 5);
        Load(game, 1, Cassiterite, 5);
        Load(game, 2, PigIron, 2);
        // Two minutes of waiting are one game hour here, so the second wait must add exactly one
        // hour's gain.
        game.Wait(120);
        float first = Heap(game, 0).RenderTemperature;
        game.Wait(120);
        Assert.Equal(first + BlockEntityHearthHeap.ItemTemperatureGainPerHour, Heap(game, 0).RenderTemperature);
        Assert.Contains("Receiving heat", game.Info(Core).client);
        // The shown temperature is RenderTemperature truncated to whole degrees.
        Assert.Matches($@"5x Galena nugget \({(int)Heap(game, 0).RenderTemperature}°C\)\nRoasting: \d+%", game.Info(HeapAt(0)).client);
        Assert.Matches(@"5x Cassiterite nugget \(\d+°C\)\nSmelting: 2\d%", game.Info(HeapAt(1)).client);
        Assert.Contains("2 molten pig iron", game.Info(HeapAt(2)).client);
        // After the long wait, all three heaps have reached the 1400 °C ceiling and finished. The
        // 5 galena have roasted, the 5 cassiterite give 25 units of tin (5 per nugget), and the 2
        // pig iron have puddled into rough wrought iron.
        game.Wait(1300);
        Assert.Contains("5x Roasted lead ore (1400°C)", game.Info(HeapAt(0)).client);
        Assert.Contains("25 units of molten Tin (1400°C)", game.Info(HeapAt(1)).client);
        Assert.Contains("2x Rough wrought iron ingot (1400°C)", game.Info(HeapAt(2)).client);
    }

    [Fact]
    public void TappingAtATapPoursTheHeapsMoltenMetalIntoTheCastingSandMoldBelowIt()
    {
        using GameHost game = Formed();
        Load(game, 0, Cassiterite, 5);
        Load(game, 1, Cassiterite, 5);
        // Giving each heap its whole smelting time at once melts its tin without waiting.
        Heap(game, 0).ReceiveHeat(BlockEntityHearthHeap.SmeltHours);
        Heap(game, 1).ReceiveHeat(BlockEntityHearthHeap.SmeltHours);
        game.Select(1);
        game.Use(Tap);
        Assert.Equal("[error] No casting sand or mold below the tap", game.Client.ShownMessages.Last());
        // Bare casting sand below the tap is found but takes no metal. Using a copper ingot on it
        // next lets the pour succeed.
        game.Place("industrialstory:castingsand", BelowTap);
        game.Use(Tap);
        Assert.Equal("[error] The casting sand below the tap takes no more metal", game.Client.ShownMessages.Last());

        game.Give("game:ingot-copper");
        game.Use(BelowTap);
        // Both heaps drain through the one tap: 25 units each make the 50 in the mold, and the
        // emptied heap reads as Empty.
        Assert.True(game.Use(Tap));
        Assert.Contains("50/200 units of liquid Tin bit", game.Info(BelowTap).client);
        Assert.False(Heap(game, 0).HasTappableMetal || Heap(game, 1).HasTappableMetal);
        Assert.Equal(HearthSlotCategory.Empty, Heap(game, 0).Category);
    }

    [Fact]
    public void HatchOpensAndClosesByRightClickAndStaysTheFurnacesCore()
    {
        using GameHost game = Formed();
        // Right-click swaps the hatch between its closed and opened blocks, and the furnace keeps
        // its hearth formed through both.
        game.Use(Core);
        Assert.Equal("industrialstory:reverbhatch-opened-north", Code(game, Core));
        Assert.Contains("Ready: light the fuel piles", game.Info(Core).client);
        game.Use(Core);
        Assert.Equal(Hatch, Code(game, Core));
        Assert.True(game.Server.World.BlockAccessor.GetBlockEntity<BlockEntityReverberatoryFurnace>(Core).HearthFormed);
    }

    [Fact]
    public void CtrlRightClickOnTheHatchOfAnIncompleteFurnaceTellsMissingOrWrongBlocksFromDamagedOnes()
    {
        using GameHost game = Built(new BlockPos(-1, 3, 0), new BlockPos(0, 5, -7));
        game.Place("industrialstory:refractorybricks-damaged", new BlockPos(-1, 3, 0));
        game.Use(Core, ctrl: true);
        Assert.Equal("[error] Structure incomplete: 1 blocks missing or wrong, 1 damaged blocks to replace", game.Client.ShownMessages.Last());
        game.Place(Bricks, new BlockPos(0, 5, -7));
        game.Use(Core, ctrl: true);
        // Once the missing block is placed, only the damaged one is reported, and the hearth still
        // does not form.
        Assert.Equal("[error] Structure incomplete: 1 damaged blocks to replace", game.Client.ShownMessages.Last());
        game.Wait(3);
        Assert.Contains("Structure incomplete", game.Info(Core).client);
        Assert.Equal("game:air", Code(game, HeapAt(4)));
    }

    [Fact]
    public void IncompleteFurnaceBurnsItsFuelButHeatsNoHeapAndAWeekOfHeatDamagesSomeBricks()
    {
        using GameHost game = Fired();
        Load(game, 0, Galena, 1);
        game.Wait(60);
        float hot = Heap(game, 0).RenderTemperature;
        // A minute of lit fuel, half a game hour, takes the heap past 100 °C.
        Assert.True(hot > 100);
        // Removing one wall brick leaves the furnace incomplete: the piles still burn, but the
        // heap cools.
        game.Break(new BlockPos(2, 3, -3));
        game.Wait(60);
        Assert.Contains("Structure incomplete", game.Info(Core).client);
        Assert.True(Heap(game, 0).RenderTemperature < hot);

        game.Place(Bricks, new BlockPos(2, 3, -3));
        // Sets the furnace's total heat hours straight to the wear threshold instead of waiting a
        // game week. Afterwards some bricks count as damaged; the pattern leaves their number
        // open.
        game.Server.World.BlockAccessor.GetBlockEntity<BlockEntityReverberatoryFurnace>(Core).TotalHoursHeatReceived = BlockEntityReverberatoryFurnace.FurnaceWearHours;
        game.Wait(3);
        game.Use(Core, ctrl: true);
        Assert.Matches(@"^\[error\] Structure incomplete: \d+ damaged blocks to replace$", game.Client.ShownMessages.Last());
    }

    [Fact]
    public void HeapTakesOnlyRoastablesReverbOresOrPigIronOneKindAndOneMetalAtATimeUpToItsCapacity()
    {
        using GameHost game = Game.Start();
        BlockPos[] at = { new(0, 1, 0), new(1, 1, 0), new(2, 1, 0) };
        foreach (BlockPos pos in at) game.Place("industrialstory:hearthheap", pos);
        BlockEntityHearthHeap roast = Heap(game, at[0]), smelt = Heap(game, at[1]), puddle = Heap(game, at[2]);
        // TryAddProcessable returns how many items it accepted; charcoal is not processable here,
        // so none go in.
        Assert.Equal(0, roast.TryAddProcessable(Stack(game, "game:charcoal", 5), 5));
        Assert.Equal(1, roast.TryAddProcessable(Stack(game, Galena, 1)));
        // Cassiterite is a smelting ore, refused by a heap that is already roasting.
        Assert.Equal(0, roast.TryAddProcessable(Stack(game, Cassiterite, 1)));
        // Only 23 of 30 fit beside the galena, so a roasting heap holds 24.
        Assert.Equal(23, roast.TryAddProcessable(Stack(game, "industrialstory:roastablenugget-tetrahedrite", 30), 30));
        Assert.Equal(HearthSlotCategory.Roast, roast.Category);
        Assert.Equal(1, smelt.TryAddProcessable(Stack(game, PigIron, 1)));
        // Taking the item out empties the heap and resets its category, so it accepts a smelting
        // ore next.
        smelt.TakeItem();
        Assert.Equal(HearthSlotCategory.Empty, smelt.Category);
        Assert.Equal(1, smelt.TryAddProcessable(Stack(game, Cassiterite, 1)));
        // Malachite is a different metal from the tin already held, so it is refused.
        Assert.Equal(0, smelt.TryAddProcessable(Stack(game, "game:nugget-malachite", 1)));
        // Another 19 tin fit beside the first, so a smelting heap holds 20; a puddling heap takes
        // 8 pig iron.
        Assert.Equal(19, smelt.TryAddProcessable(Stack(game, Cassiterite, 30), 30));
        Assert.Equal(8, puddle.TryAddProcessable(Stack(game, PigIron, 10), 10));
        Assert.Equal(HearthSlotCategory.Puddle, puddle.Category);
    }

    [Fact]
    public void HeapGainsFiveHundredDegreesPerHourOfHeatUpTo1400AndCoolsAsFastOnceTheHeatStops()
    {
        using GameHost game = Game.Start();
        game.Place("industrialstory:hearthheap", new BlockPos(0, 1, 0));
        BlockEntityHearthHeap heap = Heap(game, new BlockPos(0, 1, 0));
        // One game hour of heat reads 500 °C.
        heap.ReceiveHeat(1);
        Assert.Equal(500, heap.RenderTemperature);
        double now = game.Server.World.Calendar.TotalHours;
        // One cool tick at the current hour and another half an hour later: cooling at 500 °C an
        // hour leaves 250 °C.
        heap.RunCoolTickForChecks(now);
        heap.RunCoolTickForChecks(now + 0.5);
        Assert.Equal(250, heap.RenderTemperature, 1);
        // Three more hours would add 1500 to 250, but the temperature stops at 1400 °C.
        heap.ReceiveHeat(3);
        Assert.Equal(1400, heap.RenderTemperature);
    }

    [Fact]
    public void OreRoastsInEightHoursAtItsRoastTemperatureOreSmeltsInEightAndPigIronMeltsInTwoThenPuddlesInTen()
    {
        using GameHost game = Game.Start();
        BlockPos[] at = { new(0, 1, 0), new(1, 1, 0), new(2, 1, 0) };
        foreach (BlockPos pos in at) game.Place("industrialstory:hearthheap", pos);
        BlockEntityHearthHeap roast = Heap(game, at[0]), smelt = Heap(game, at[1]), puddle = Heap(game, at[2]);
        roast.TryAddProcessable(Stack(game, Galena, 2), 2);
        smelt.TryAddProcessable(Stack(game, "game:nugget-malachite", 2), 2);
        puddle.TryAddProcessable(Stack(game, PigIron, 2), 2);
        void Heat(float hours) { foreach (BlockEntityHearthHeap heap in new[] { roast, smelt, puddle }) heap.ReceiveHeat(hours); }

        Heat(1);
        Heat(0.5f);
        // At 1.5 h, 6% is half an hour of an 8 h roast. This fits roasting counted from the first
        // hour, when the heap reached 500 °C.
        Assert.Contains("Roasting: 6%", game.Info(at[0]).server);
        Assert.Contains("2x Pig iron ingot", game.Info(at[2]).server);
        Heat(0.5f);
        // At 2 h the pig iron has melted.
        Assert.Contains("2 molten pig iron", game.Info(at[2]).server);
        Heat(5.5f);
        Assert.Contains("2x Malachite nugget", game.Info(at[1]).server);
        Heat(0.5f);
        // At 8 h the malachite has smelted: two nuggets give 10 units of copper.
        Assert.Contains("10 units of molten Copper", game.Info(at[1]).server);
        Assert.Contains("2x Galena nugget", game.Info(at[0]).server);
        Heat(1);
        // The galena finishes at 9 h, 8 h after its roast began.
        Assert.Contains("2x Roasted lead ore", game.Info(at[0]).server);
        Heat(2.5f);
        // Puddling began at 2 h, when the iron melted. At 11.5 h it is 9.5 of its 10 hours, 95%,
        // and it is done at 12 h.
        Assert.Contains("Puddling: 95%", game.Info(at[2]).server);
        Heat(0.5f);
        Assert.Contains("2x Rough wrought iron ingot", game.Info(at[2]).server);
    }
}
