/*
 * Connects the pipe network to the game. Register maps block, block-entity and item class names to
 * their types and registers the "industrialstory-pipe" network type, whose factory receives the
 * shared static MediumRegistry. RegisterService runs on the server only: it creates the service
 * for the world and clears it at shutdown. ConfigureMedia rebuilds the registry, adding gases
 * first and then every item or block whose liquid-container properties mark it containable with a
 * positive ItemsPerLitre. Because Register replaces entries by code, a liquid whose code matches a
 * gas overwrites that gas with the Liquid phase.
 */
using ExpandedLib.Blocks.Networks;
using IndustrialStory.PipeNetwork.BlockEntities;
using IndustrialStory.PipeNetwork.Blocks;
using IndustrialStory.PipeNetwork.Contracts;
using IndustrialStory.PipeNetwork.ExLib;
using IndustrialStory.PipeNetwork.Items;
using IndustrialStory.PipeNetwork.Model;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IndustrialStory.PipeNetwork;

public static class PipeNetworkSystem
{
    public static PipeMediumRegistry MediumRegistry { get; } = new();
    public static IPipeNetworkService? Service { get; private set; }

    public static void Register(ICoreAPI api)
    {
        api.RegisterBlockClass("IndustrialPipe", typeof(BlockPipe));
        api.RegisterBlockClass("IndustrialPipeBracketed", typeof(BlockPipeBracketed));
        api.RegisterBlockClass("IndustrialPipeBracketedPassthrough", typeof(BlockPipeBracketedPassthrough));
        api.RegisterBlockClass("IndustrialPipeBracketedRiser", typeof(BlockPipeBracketedRiser));
        api.RegisterBlockClass("IndustrialPipeCap", typeof(BlockPipeCap));
        api.RegisterBlockClass("IndustrialPipePassthrough", typeof(BlockPipePassthrough));
        api.RegisterBlockClass("IndustrialPipeValve", typeof(BlockPipeValve));
        api.RegisterBlockClass("IndustrialPipePressureValve", typeof(BlockPipePressureValve));
        api.RegisterBlockClass("IndustrialGasometer", typeof(BlockGasometer));
        api.RegisterBlockClass("IndustrialGasLamp", typeof(BlockGasLamp));
        api.RegisterBlockEntityClass("IndustrialPipe", typeof(BlockEntityPipe));
        api.RegisterBlockEntityClass("IndustrialPipeValve", typeof(BlockEntityPipeValve));
        api.RegisterBlockEntityClass("IndustrialPipePressureValve", typeof(BlockEntityPipePressureValve));
        api.RegisterBlockEntityClass("IndustrialGasometer", typeof(BlockEntityGasometer));
        api.RegisterBlockEntityClass("IndustrialGasLamp", typeof(BlockEntityGasLamp));
        api.RegisterItemClass("IndustrialGasInjector", typeof(ItemGasInjector));
        var manager = api.ModLoader.GetModSystem<BlockNetworkModSystem>(true);
        // The factory runs once for each network, and every network gets the same registry
        // instance, so media added later by ConfigureMedia are visible to networks created
        // earlier.
        manager.RegisterNetworkType("industrialstory-pipe", () => new IndustrialPipeNetwork(manager, MediumRegistry));
    }

    public static void RegisterService(ICoreServerAPI sapi)
    {
        var manager = sapi.ModLoader.GetModSystem<BlockNetworkModSystem>(true);
        Service = new ExLibPipeNetworkService(sapi.World, manager);
        // Nulling the property at shutdown means callers after shutdown find no service, not one
        // tied to a stopped world.
        sapi.Event.ServerRunPhase(EnumServerRunPhase.Shutdown, () => Service = null);
    }

    public static void ConfigureMedia(ICoreAPI api, GasRegistry gasRegistry)
    {
        // Clearing first stops repeated calls from keeping media that are no longer in the gas
        // registry or world.
        MediumRegistry.Clear();
        foreach (var gas in gasRegistry.All)
            MediumRegistry.Register(new PipeMediumDefinition(gas.Code, PipeMediumPhase.Gas));

        foreach (var item in api.World.Items.Cast<CollectibleObject>().Concat(api.World.Blocks.Cast<CollectibleObject>()))
        {
            // Entries with a null code or marked missing are skipped before any stack is built
            // from them.
            if (item?.Code is not { } code || item.IsMissing) continue;
            var props = BlockLiquidContainerBase.GetContainableProps(new ItemStack(item, 1));
            // Register throws if the code string has no colon, so this relies on the code text
            // being domain-qualified.
            if (props?.Containable == true && props.ItemsPerLitre > 0f)
                MediumRegistry.Register(new PipeMediumDefinition(code.ToString(), PipeMediumPhase.Liquid));
        }
    }
}
