using Vintagestory.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IndustrialStory.Tests;

/// <summary>Starts the mod in the game's stand-in, as the game loads it.</summary>
public static class Game
{
    /// <summary>Starts the game; test asset folders (copied beside the tests) load as the mods' assets do.</summary>
    public static GameHost Start(params string[] assetRoots)
    {
        // Loads both mod assemblies: the one with BlockNetworkModSystem and the one with
        // GasSystem.
        var host = new GameHost(typeof(ExpandedLib.Blocks.Networks.BlockNetworkModSystem).Assembly, typeof(GasSystem).Assembly);
        // Roots resolve against the test output folder.
        foreach (string root in assetRoots) host.Assets.AddRoot(Path.Combine(AppContext.BaseDirectory, root));
        return host.Start();
    }
}
