// Stand-in for the Vintage Story API (Vintagestory.API.Common): the world, block access, calendar and players, written from the mod's callers.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Only Survival and Creative exist here, with the game's numbers. The game's enum also has
    /// Guest and Spectator.
    /// </summary>
    public enum EnumGameMode { Survival = 1, Creative = 2 }

    public class SoundParams
    {
        public AssetLocation Location;
        public bool ShouldLoop;
        public Vec3f Position;
        public bool DisposeOnFinish = true;
        public float Volume = 1;
        public float Range = 32;
    }

    public interface ILoadedSound : IDisposable
    {
        void Start();
        void Stop();
    }

    public interface IGameCalendar
    {
        double TotalHours { get; }
        double TotalDays { get; }
        int DaysPerYear { get; }
        float SpeedOfTime { get; }
        float CalendarSpeedMul { get; }
    }

    public interface IClassRegistryAPI
    {
        BlockEntity CreateBlockEntity(string blockEntityClass);
        BlockEntityBehavior CreateBlockEntityBehavior(BlockEntity blockentity, string blockEntityBehaviorName);
    }

    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        IClassRegistryAPI ClassRegistry { get; }
        IGameCalendar Calendar { get; }
        Random Rand { get; }
        IList<Block> Blocks { get; }
        IList<Item> Items { get; }
        IEnumerable<CollectibleObject> Collectibles { get; }

        Block GetBlock(int blockId);
        Block GetBlock(AssetLocation blockCode);
        Item GetItem(int itemId);
        Item GetItem(AssetLocation itemCode);
        Block[] SearchBlocks(AssetLocation wildcard);
        IPlayer PlayerByUid(string playerUid);

        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        void UnregisterGameTickListener(long listenerId);

        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        Entity SpawnItemEntity(ItemStack itemstack, BlockPos pos, Vec3d velocity = null);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);

        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null);
    }

    /// <summary>
    /// This is empty here, while the game's interface gives the particles' quantity, colour,
    /// position and other properties.
    /// </summary>
    public interface IParticlePropertiesProvider
    {
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        Block GetBlock(AssetLocation code);
        int GetBlockId(BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos position);
        T GetBlockEntity<T>(BlockPos position) where T : BlockEntity;
        void SetBlock(int blockId, BlockPos pos);
        void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack);
        void ExchangeBlock(int blockId, BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
        void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null);
        void RemoveBlockEntity(BlockPos position);
        void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null);
        void MarkBlockEntityDirty(BlockPos pos);
        void TriggerNeighbourBlockUpdate(BlockPos pos);
        int GetLightLevel(BlockPos pos, EnumLightLevelType type);
        int[] GetLightRGBs(BlockPos pos);
        /// <summary>The light at a position as red, green, blue and sun brightness from 0 to 1 (full light: nothing is lit here).</summary>
        Vec4f GetLightRGBs(int posX, int posY, int posZ) => new Vec4f(1, 1, 1, 1);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
    }

    /// <summary>
    /// Only OnlyBlockLight exists here. The game's enum also has other kinds, such as OnlySunLight
    /// and MaxLight.
    /// </summary>
    public enum EnumLightLevelType { OnlyBlockLight }

    /// <summary>
    /// This is empty here, while the game's chunk interface gives access to the chunk's blocks and
    /// data.
    /// </summary>
    public interface IWorldChunk
    {
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; set; }
        EntityControls EntityControls { get; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        IInventory GetHotbarInventory();
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
    }

    public interface IInventory : IEnumerable<ItemSlot>
    {
        string InventoryID { get; }
        int Count { get; }
        ItemSlot this[int slotId] { get; set; }
    }

    public interface IPlayer
    {
        EntityPlayer Entity { get; }
        IWorldPlayerData WorldData { get; }
        IPlayerInventoryManager InventoryManager { get; }
        BlockSelection CurrentBlockSelection { get; }
    }
}
