using Vintagestory.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IndustrialStory.Tests;

/// <summary>Starts the mod in the game's stand-in, as the game loads it.</summary>
public static class Game
{
    public static GameHost Start() => new GameHost(typeof(ExpandedLib.Blocks.Networks.BlockNetworkModSystem).Assembly, typeof(GasSystem).Assembly).Start();
}
