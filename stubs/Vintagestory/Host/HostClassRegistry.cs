// Stand-in for the Vintage Story game's class registry: the block, item, block entity and behavior classes that mods register by name.
using Vintagestory.API.Common;

namespace Vintagestory.Host
{
    public class HostClassRegistry : IClassRegistryAPI
    {
        public readonly Dictionary<string, Type> BlockClasses = new() { ["Block"] = typeof(Block) };
        public readonly Dictionary<string, Type> ItemClasses = new() { ["Item"] = typeof(Item) };
        public readonly Dictionary<string, Type> BlockEntityClasses = new();
        public readonly Dictionary<string, Type> BlockBehaviorClasses = new();
        public readonly Dictionary<string, Type> BlockEntityBehaviorClasses = new();
        public readonly Dictionary<string, Type> CollectibleBehaviorClasses = new();

        public BlockEntity CreateBlockEntity(string blockEntityClass)
        {
            if (!BlockEntityClasses.TryGetValue(blockEntityClass, out Type type))
            {
                throw new InvalidOperationException("No block entity class '" + blockEntityClass + "' registered");
            }
            return (BlockEntity)Activator.CreateInstance(type);
        }

        public BlockEntityBehavior CreateBlockEntityBehavior(BlockEntity blockentity, string blockEntityBehaviorName)
        {
            if (!BlockEntityBehaviorClasses.TryGetValue(blockEntityBehaviorName, out Type type))
            {
                throw new InvalidOperationException("No block entity behavior '" + blockEntityBehaviorName + "' registered");
            }
            return (BlockEntityBehavior)Activator.CreateInstance(type, blockentity);
        }

        public Type GetBlockEntityType(string className) => BlockEntityClasses.GetValueOrDefault(className);
        public string GetBlockEntityClass(Type type) => BlockEntityClasses.FirstOrDefault(p => p.Value == type).Key;
        public Type GetBlockClass(string className) => BlockClasses.GetValueOrDefault(className);
        public Type GetItemClass(string className) => ItemClasses.GetValueOrDefault(className);
        public Type GetBlockBehaviorClass(string className) => BlockBehaviorClasses.GetValueOrDefault(className);
        public Type GetCollectibleBehaviorClass(string className) => CollectibleBehaviorClasses.GetValueOrDefault(className);
    }
}
