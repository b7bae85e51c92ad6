// Stand-in for the Vintage Story game's world on one side: blocks and items, block entities, entities, time and calendar.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.Host
{
    public class HostCalendar : IGameCalendar
    {
        public double TotalHours { get; set; } = 24 * 9 + 8;
        public double TotalDays => TotalHours / HoursPerDay;
        /// <summary>
        /// These calendar lengths and speeds are fixed values here, while the game takes days per
        /// month from world settings and lets the speed of time change while it runs.
        /// </summary>
        public float HoursPerDay => 24;
        public int DaysPerYear => 12 * DaysPerMonth;
        public int DaysPerMonth => 9;
        public float SpeedOfTime => 60;
        public float CalendarSpeedMul => 0.5f;

        /// <summary>Game hours pass at SpeedOfTime x CalendarSpeedMul game seconds per real second.</summary>
        public void Advance(float realSeconds) => TotalHours += realSeconds * SpeedOfTime * CalendarSpeedMul / 3600.0;
    }

    public class HostWorld : IServerWorldAccessor, IClientWorldAccessor
    {
        private sealed class Timer
        {
            public long Id;
            public Action<float> Handler;
            public int Interval;
            public long Next;
            public long Last;
            public bool Repeat;
        }

        private readonly GameSide side;
        private readonly SortedDictionary<long, Timer> timers = new();
        private long nextTimerId = 1;

        public HostWorld(GameSide side, HostCalendar calendar)
        {
            this.side = side;
            Calendar = calendar;
            BlockAccessor = new HostBlockAccessor(this);
        }

        public ICoreAPI Api => side;
        public EnumAppSide Side => side.Side;
        public ILogger Logger => side.Logger;
        public IBlockAccessor BlockAccessor { get; }
        public HostBlockAccessor Blocks_ => (HostBlockAccessor)BlockAccessor;
        public IClassRegistryAPI ClassRegistry => side.ClassRegistry;
        public IGameCalendar Calendar { get; }
        /// <summary>
        /// The fixed seed makes every run draw the same random numbers.
        /// </summary>
        public Random Rand { get; } = new Random(1234);
        public long ElapsedMilliseconds { get; set; }
        public List<Block> BlockList { get; } = new();
        public List<Item> ItemList { get; } = new();
        public IList<Block> Blocks => BlockList;
        public IList<Item> Items => ItemList;
        public IEnumerable<CollectibleObject> Collectibles => BlockList.Cast<CollectibleObject>().Concat(ItemList).Where(c => c != null);
        public List<Entity> LoadedEntities { get; } = new();
        public List<HostPlayer> Players { get; } = new();
        public IClientPlayer Player => Players.FirstOrDefault();

        private Dictionary<string, Block> blocksByCode;
        private Dictionary<string, Item> itemsByCode;

        /// <summary>
        /// GetBlock and GetItem by code read these maps, so this must run after the lists are
        /// filled and before any lookup by code, or those lookups throw; where codes repeat, the
        /// first block or item wins.
        /// </summary>
        public void IndexCodes()
        {
            blocksByCode = BlockList.Where(b => b?.Code != null).GroupBy(b => b.Code.ToString()).ToDictionary(g => g.Key, g => g.First());
            itemsByCode = ItemList.Where(i => i?.Code != null).GroupBy(i => i.Code.ToString()).ToDictionary(g => g.Key, g => g.First());
        }

        public Block GetBlock(int blockId) => blockId >= 0 && blockId < BlockList.Count ? BlockList[blockId] : null;
        public Block GetBlock(AssetLocation blockCode) => blockCode != null && blocksByCode.TryGetValue(blockCode.ToString(), out Block b) ? b : null;
        public Item GetItem(int itemId) => itemId >= 0 && itemId < ItemList.Count ? ItemList[itemId] : null;
        public Item GetItem(AssetLocation itemCode) => itemCode != null && itemsByCode.TryGetValue(itemCode.ToString(), out Item i) ? i : null;
        public Block[] SearchBlocks(AssetLocation wildcard) => BlockList.Where(b => b?.Code != null && API.Util.WildcardUtil.Match(wildcard, b.Code)).ToArray();
        public IPlayer PlayerByUid(string playerUid) => Players.FirstOrDefault(p => p.PlayerUID == playerUid);

        /// <summary>
        /// Listeners and callbacks fire only when Advance moves this side's clock on, never from a
        /// running game loop or real time.
        /// </summary>
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            var timer = new Timer { Id = nextTimerId++, Handler = onGameTick, Interval = Math.Max(1, millisecondInterval), Repeat = true, Last = ElapsedMilliseconds };
            timer.Next = ElapsedMilliseconds + timer.Interval + initialDelayOffsetMs;
            timers[timer.Id] = timer;
            return timer.Id;
        }

        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
        {
            var timer = new Timer { Id = nextTimerId++, Handler = onDelayedCallback, Interval = millisecondDelay, Next = ElapsedMilliseconds + millisecondDelay, Last = ElapsedMilliseconds };
            timers[timer.Id] = timer;
            return timer.Id;
        }

        public void UnregisterGameTickListener(long listenerId) => timers.Remove(listenerId);

        /// <summary>Moves this side's clock on and runs every listener and callback that falls due, in order.</summary>
        public void Advance(int milliseconds)
        {
            ElapsedMilliseconds += milliseconds;
            foreach (Timer timer in timers.Values.Where(t => t.Next <= ElapsedMilliseconds).ToList())
            {
                if (!timers.ContainsKey(timer.Id)) continue;
                float dt = (ElapsedMilliseconds - timer.Last) / 1000f;
                timer.Last = ElapsedMilliseconds;
                if (timer.Repeat) timer.Next = ElapsedMilliseconds + timer.Interval;
                else timers.Remove(timer.Id);
                timer.Handler(dt);
            }
            LoadedEntities.RemoveAll(e => !e.Alive);
        }

        /// <summary>
        /// The velocity argument is ignored and the entity is given no motion, whereas the game
        /// sets the spawned item moving with it.
        /// </summary>
        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            if (itemstack == null || itemstack.StackSize <= 0) return null;
            var entity = new EntityItem { World = this };
            entity.Itemstack = itemstack;
            entity.TeleportToDouble(position.X, position.Y, position.Z);
            LoadedEntities.Add(entity);
            return entity;
        }

        public Entity SpawnItemEntity(ItemStack itemstack, BlockPos pos, Vec3d velocity = null) => SpawnItemEntity(itemstack, pos.ToVec3d().Add(0.5, 0.5, 0.5), velocity);

        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
        {
            return LoadedEntities.Concat(Players.Select(p => (Entity)p.Entity))
                .Where(e => e.Alive && Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange && Math.Abs(e.Pos.Y - position.Y) <= vertRange)
                .Where(e => matches == null || matches(e))
                .ToArray();
        }

        /// <summary>
        /// Sound and particle calls do nothing in this stub, whereas the game plays the sound or
        /// spawns the particles for nearby players.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) { }
        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) { }
        public void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null) { }

        public ILoadedSound LoadSound(SoundParams param) => side.Side == EnumAppSide.Client ? new SilentSound() : null;

        /// <summary>Sounds are not played.</summary>
        private sealed class SilentSound : ILoadedSound
        {
            public void Start() { }
            public void Stop() { }
            public void Dispose() { }
        }
    }
}
