/*
 * Starts a game host with a server side and a client side and checks how apparatus, crucible alloy
 * and plate glass recipes load. The tests look at three things: the messages each side's
 * HostLogger recorded, the recipe registries of each side's IndustrialStoryModSystem, and the
 * handbook text the client renders. Each test starts and disposes its own game. The tests started
 * with "RecipeRules" expect malformed, disabled and unresolvable recipe files to be present.
 */
using Vintagestory.API.Common;
using Vintagestory.Host;

namespace IndustrialStory.Tests;

public class ApparatusAndAlloyTests
{
    /// <summary>
    /// GetModSystem returns the first loaded system of that type or null, so a side without the mod
    /// fails with a NullReferenceException rather than an assertion.
    /// </summary>
    private static IndustrialStoryModSystem Mod(GameSide side) => side.ModLoader.GetModSystem<IndustrialStoryModSystem>();

    /// <summary>
    /// Messages filters the side's in-memory log by exact type and keeps recording order, which the
    /// sequence assertions below rely on.
    /// </summary>
    private static IEnumerable<string> Log(GameSide side, EnumLogType type) => side.Log.Messages(type);

    [Fact]
    public void TheServerLoadsEachRecipeKindAndLogsWhatItLoaded()
    {
        using var game = Game.Start();
        // Only Event messages mentioning apparatus are kept, and they must be exactly these two in
        // this order: the load count first, then the registration count, with no third.
        Assert.Equal(["[IS] 1 apparatus recipes loaded", "[IS] 1/1 apparatus recipes registered"], Log(game.Server, EnumLogType.Event).Where(m => m.Contains("apparatus")));
        Assert.Contains("[CrucibleAlloy] Loaded 1 crucible alloy recipes", Log(game.Server, EnumLogType.Notification));
        Assert.Contains("[PlateGlass] Loaded 1 plate glass recipes", Log(game.Server, EnumLogType.Notification));
        // Assert.Single fails unless exactly one alloy recipe loaded, and returns it for the code
        // check.
        Assert.Equal("brass", Assert.Single(Mod(game.Server).CrucibleAlloyRegistry.Recipes).Code);
    }

    [Fact]
    public void AJoiningClientReceivesTheRecipesAndTheHandbookPagesShowTheReactionAndAlloySectionsOnce()
    {
        using var game = Game.Start();
        Assert.Contains("[IS] 1/1 apparatus recipes registered", Log(game.Client, EnumLogType.Event));
        CrucibleAlloyRecipe brass = Assert.Single(Mod(game.Client).CrucibleAlloyRegistry.Recipes);
        // Assert.Same requires the output to resolve to the very item object the client world
        // holds, not merely one with the same code.
        Assert.Same(game.Client.World.GetItem(new AssetLocation("game:ingot-brass")), brass.Output.ResolvedItemstack.Collectible);

        // The ingredient list is left open after "Zinc sulfate, " so the same prefix fits both
        // pages, while the volume is checked on its own as "10L]".
        string reaction = "[Sulfuric acid, Zinc bit, Zinc sulfate, ";
        string sulfate = ClientScreen.Handbook(game, "industrialstory:zincsulfate");
        Assert.Contains("Made in a reaction vessel\n" + reaction, sulfate);
        Assert.Contains("10L]", sulfate);
        string zinc = ClientScreen.Handbook(game, "game:metalbit-zinc");
        // This Assert.Single overload counts lines equal to the heading, so each section must
        // appear exactly once on the page.
        Assert.Single(zinc.Split('\n'), "Used in a reaction vessel");
        Assert.Single(zinc.Split('\n'), "Used in crucible alloys");
        Assert.Contains("Used in a reaction vessel\n" + reaction, zinc);
        Assert.Contains("Alloyed in a crucible from\n60-70% [Copper bit]  + 30-40% [Zinc bit]  = [Brass ingot]", ClientScreen.Handbook(game, "game:ingot-brass"));
    }

    [Fact]
    public void APlaceholderPlateGlassRecipeGivesTheBlockOfTheGlassVariantIfItExists()
    {
        using var game = Game.Start();
        PlateGlassRecipe recipe = Assert.Single(Mod(game.Server).PlateGlassRegistry.Recipes);
        Assert.Equal("game:glass-green", recipe.ResolveOutput(game.Server.World, new AssetLocation("green")).Collectible.Code.ToString());
        // No blue glass block exists, so the output resolves to null.
        Assert.Null(recipe.ResolveOutput(game.Server.World, new AssetLocation("blue")));
    }

    [Fact]
    public void MalformedCrucibleAlloyAndPlateGlassFilesAreRefusedAndTheOthersLoad()
    {
        using var game = Game.Start("RecipeRules");
        // Messages of every log type are gathered, so the check does not depend on the level the
        // failure is logged at. StartsWith leaves the error detail after the file name free.
        string[] logged = Enum.GetValues<EnumLogType>().SelectMany(type => Log(game.Server, type)).ToArray();
        Assert.Contains(logged, m => m.StartsWith("[CrucibleAlloy] Failed to load istest:recipes/crucible/broken.json"));
        Assert.Contains(logged, m => m.StartsWith("[PlateGlass] Failed to load istest:recipes/plateglass/broken.json"));
    }

    [Fact]
    public void RecipesLoadByTheirDomainAndLeaveOutDisabledUnresolvableAndMissingModOnes()
    {
        using var game = Game.Start("RecipeRules");
        // Apparatus codes resolve in their file's domain: "zincsulfate" of the test domain does not exist; the client gets the same.
        Assert.Contains("[IS] 3 apparatus recipes loaded", Log(game.Server, EnumLogType.Event));
        Assert.Contains("[IS] 2/3 apparatus recipes registered", Log(game.Client, EnumLogType.Event));
        // RecipesByCode is read on the type, not through a side's mod system. Its keys are sorted
        // because dictionary order is not guaranteed.
        Assert.Equal(["hydrogen", "tin"], ApparatusRecipeSystem.RecipesByCode.Keys.Order());
        // Crucible codes resolve in their file's domain: "ingot-pigiron" of the test domain does not exist; a required mod must be loaded.
        foreach (GameSide side in new GameSide[] { game.Server, game.Client })
        {
            Assert.Equal(["brass", "tin"], Mod(side).CrucibleAlloyRegistry.Recipes.Select(r => r.Code));
        }
        Assert.Equal("industrialstory:ingot-pigiron", Mod(game.Client).CrucibleAlloyRegistry.Recipes[1].Output.ResolvedItemstack.Collectible.Code.ToString());
        string[] warnings = Log(game.Server, EnumLogType.Warning).ToArray();
        Assert.Contains("[CrucibleAlloy] Recipe 'lost': output 'istest:ingot-pigiron' not found, recipe disabled", warnings);
        // Unlike the crucible warning, this one has no "recipe disabled" suffix, yet the recipe is
        // still left out, leaving only "glass".
        Assert.Contains("[PlateGlass] Recipe 'lost': output 'game:glass-blue' not found", warnings);
        Assert.Equal("glass", Assert.Single(Mod(game.Server).PlateGlassRegistry.Recipes).Code);
    }
}
