using Vintagestory.API.Common;

namespace IndustrialStory.Tests;

public class ModStartTests
{
    [Fact]
    public void TheGameLoadsTheModsAssets()
    {
        using var game = Game.Start();
        Assert.Contains("industrialstory", game.Domains);
    }
}
